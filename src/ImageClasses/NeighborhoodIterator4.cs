/*
 * Walks the four in-plane neighbours of an origin in the order -x, +x, -y, +y. Neighbours outside
 * the volume are skipped, and dist is set to the absolute voxel size along the step's axis.
 */
using System;
using Interfaces;
using Geometry;

namespace ImageClasses
{
    public class NeighborhoodIterator4: NeighborhoodIterator
    {
		double xdist, ydist, zdist;

		public NeighborhoodIterator4(IImageVolume image)
		{
			this.nNeighborhood = 4;
			this.image = image;
			xdist = Math.Abs(image.VoxelSizeX);
			ydist = Math.Abs(image.VoxelSizeY);
			zdist = Math.Abs(image.VoxelSizeZ);
		}

		public override IntPoint3D first(IntPoint3D pp)
		{
			iter = 0;
			pOrigin.x = pp.x;
			pOrigin.y = pp.y;
			pOrigin.z = pp.z;
			return next();
		}
        public override IntPoint3D first(GrowPoint pp)
        {
            IntPoint3D p;
            p.x = pp.x;
            p.y = pp.y;
            p.z = pp.z;
            return first(p);
        }
        /// <summary>
        /// This retries until a neighbour lies inside the volume or all four are used. For example,
        /// with the origin at x = 0, the -x attempt fails and +x is returned. If the last attempt
        /// also fails, the point comes back with isValid false, which ends the walk.
        /// </summary>
        public override IntPoint3D next()
		{
			IntPoint3D p;
			do
				p = tryNext();
			while (!isValid && iter < nNeighborhood);
			return p;
		}
		private IntPoint3D tryNext()
		{
			IntPoint3D p = pOrigin;
			isValid = true;
			switch (iter)
			{
				case 0:
					p.x--;
					if (p.x < 0)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return p;
				case 1:
					p.x++;
					if (p.x >= image.NrOfVoxelsX)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return p;
				case 2:
					p.y--;
					if (p.y < 0)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return p;
				case 3:
					p.y++;
					if (p.y >= image.NrOfVoxelsY)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return p;
				default:
					// Any call after the four neighbours are exhausted returns the origin with
					// isValid false.
					isValid = false;
					return pOrigin;
			}
		}


    }
}
