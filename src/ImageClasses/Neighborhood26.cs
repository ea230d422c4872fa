/*
 * Enumerates the up to 26 voxels around an origin, clipped to the volume, and publishes the
 * physical distance from the origin to each one in the dist field. The caller sets the origin with
 * origin() and then runs foreach. The enumerator stores its x/y/z bounds back on the
 * Neighborhood26 object, and dist is also updated there on every step, so the neighbourhood and
 * its enumerator share state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Interfaces;
using Geometry;

namespace ImageClasses
{
	public class Neighborhood26 : IEnumerable
	{
		private IImageVolume image = null;
		private int xmin;
		private int ymin;
		private int zmin;
		private int xmax;
		private int ymax;
		private int zmax;
		IntPoint3D pOrigin;
		/// <summary>
		/// Holds the physical distance from the origin to the voxel most recently returned by
		/// MoveNext.
		/// </summary>
		public double dist = 0;

        /// <summary>
        /// Indexed [dx+1, dy+1, dz+1] for offsets dx, dy, dz in -1..1.
        /// </summary>
        double[,,] distMatrix = new double[3, 3, 3];

		public Neighborhood26(IImageVolume im)
		{
			this.image = im;

			for (int z = -1; z <= 1; z++)
				for (int y = -1; y <= 1; y++)
					for (int x = -1; x <= 1; x++)
					{
						double xx = x * image.VoxelSizeX;
						double yy = y * image.VoxelSizeY;
						double zz = z * image.VoxelSizeZ;
						// Voxel sizes are squared, so their sign does not matter; for example,
						// sizes 0.5, 0.5, 2 give 0.5 for an x face neighbour and sqrt(0.25+0.25+4)
						// ≈ 2.12 for a corner.
						distMatrix[x+1, y+1, z+1] = Math.Sqrt(xx*xx + yy*yy + zz*zz);
					}

			this.dist = 0;
		}
		/// <summary>
		/// This must be called before GetEnumerator, because the enumerator's constructor calls
		/// Reset, which reads pOrigin.
		/// </summary>
		public void origin(IntPoint3D p)
		{
			this.pOrigin = p;
		}

		/// <summary>
		/// This strongly typed overload is the one that foreach picks, so loop variables come out
		/// as IntPoint3D.
		/// </summary>
		public MyEnumerator GetEnumerator()
		{
			return new MyEnumerator(this);
		}

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
		public class MyEnumerator : IEnumerator
		{
			private IntPoint3D p;
			Neighborhood26 neighborhood;

			public MyEnumerator(Neighborhood26 neighborhood)
			{
				this.neighborhood = neighborhood;
				Reset();
			}

            #region IEnumerator Members

            public void Reset()
            {
                // The bounds are clipped to the volume, so for an origin at (0,0,0) only 7
                // neighbours are produced.
                neighborhood.xmin = Math.Max(0, neighborhood.pOrigin.x - 1);
                neighborhood.ymin = Math.Max(0, neighborhood.pOrigin.y - 1);
                neighborhood.zmin = Math.Max(0, neighborhood.pOrigin.z - 1);
                neighborhood.xmax = Math.Min(neighborhood.image.NrOfVoxelsX - 1, neighborhood.pOrigin.x + 1);
                neighborhood.ymax = Math.Min(neighborhood.image.NrOfVoxelsY - 1, neighborhood.pOrigin.y + 1);
                neighborhood.zmax = Math.Min(neighborhood.image.NrOfVoxelsZ - 1, neighborhood.pOrigin.z + 1);


                // The start is placed one step before xmin so the first MoveNext lands on the
                // first voxel.
                p.x = neighborhood.xmin - 1;
                p.y = neighborhood.ymin;
                p.z = neighborhood.zmin;
            }

            public bool MoveNext()
            {
                p.x++;

                if (p.x > neighborhood.xmax)
                {
                    p.x = neighborhood.xmin;
                    p.y++;
                    if (p.y > neighborhood.ymax)
                    {
                        p.y = neighborhood.ymin;
                        p.z++;
                        if (p.z > neighborhood.zmax)
                        {
                            return false;
                        }
                    }
                }
                // The origin is skipped by recursing once; it can occur at most once in the box.
                if ((p.x == neighborhood.pOrigin.x) && (p.y == neighborhood.pOrigin.y) && (p.z == neighborhood.pOrigin.z))
                    return MoveNext();
                neighborhood.dist = neighborhood.distMatrix[(p.x - neighborhood.pOrigin.x + 1), (p.y - neighborhood.pOrigin.y + 1), (p.z - neighborhood.pOrigin.z + 1)];
                return true;
            }

            #endregion
            #region IEnumerator Members

            public IntPoint3D Current
            {
                get
                {
                    return p;
                }
            }

            #endregion
            #region IEnumerator Members

            object IEnumerator.Current
            {
                get { return Current; }
            }

            #endregion
        }
	}

}
