/*
 * Walks the six face neighbours of an origin, skipping any outside the volume, and sets dist to
 * the absolute voxel size along the step's axis. NeighborhoodIterator6 visits -x, +x, -y, +y, -z,
 * +z; NeighborhoodIterator6inv visits the same voxels with each axis's pair swapped. Both keep the
 * base protocol: first() resets and returns the first in-volume neighbour, next() keeps returning
 * neighbours, and isValid false marks the end.
 */
using System;
using Interfaces;
using Geometry;

namespace ImageClasses
{
	public class NeighborhoodIterator6 : NeighborhoodIterator
	{
		double xdist, ydist, zdist;
		public NeighborhoodIterator6(IImageVolume image)
		{
			this.nNeighborhood = 6;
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
            IntPoint3D q;
            q.x = pp.x;
            q.y = pp.y;
            q.z = pp.z;
			return first(q);
		}
		/// <summary>
		/// This retries until a neighbour is inside the volume or all six have been tried. For an
		/// origin at z = 0, the -z attempt is skipped and +z follows.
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
			// isValid is reset on every attempt, so it only ever reflects the most recent
			// neighbour.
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
				case 4:
					p.z--;
					if (p.z < 0)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return p;
				case 5:
					p.z++;
					if (p.z >= image.NrOfVoxelsZ)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return p;
				default:
					// After the sixth neighbour, any further call returns the origin with isValid
					// false.
					isValid = false;
					return pOrigin;
			}
		}
	}
	/// <summary>
	/// Same as NeighborhoodIterator6, except that the positive step comes first on each axis: +x,
	/// -x, +y, -y, +z, -z.
	/// </summary>
	public class NeighborhoodIterator6inv : NeighborhoodIterator
	{
		double xdist, ydist, zdist;
		public NeighborhoodIterator6inv(IImageVolume image)
		{
			this.nNeighborhood = 6;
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
		/// A final out-of-volume attempt leaves isValid false with iter at 6, which ends the walk.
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
					p.x++;
					if (p.x >= image.NrOfVoxelsX)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return p;
				case 1:
					p.x--;
					if (p.x < 0)
					{
						isValid = false;
					}
					iter++;
					dist = xdist;
					return p;
				case 2:
					p.y++;
					if (p.y >= image.NrOfVoxelsY)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return p;
				case 3:
					p.y--;
					if (p.y < 0)
					{
						isValid = false;
					}
					iter++;
					dist = ydist;
					return p;
				case 4:
					p.z++;
					if (p.z >= image.NrOfVoxelsZ)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return p;
				case 5:
					p.z--;
					if (p.z < 0)
					{
						isValid = false;
					}
					iter++;
					dist = zdist;
					return p;
				default:
					isValid = false;
					return pOrigin;
			}
		}
	}
}
