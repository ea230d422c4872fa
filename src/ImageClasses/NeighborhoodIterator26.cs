/*
 * Walks the 3x3x3 box around an origin, clipped to the volume and without the origin itself, in
 * x-fastest order, and sets dist to the physical distance of each returned voxel from a
 * precomputed table.
 */
using System;
using System.Linq;
using Interfaces;
using Geometry;

namespace ImageClasses
{
    public class NeighborhoodIterator26 : NeighborhoodIterator
    {
		IntPoint3D pc;
		int xmin, ymin, zmin;
		int xmax, ymax, zmax;

		public NeighborhoodIterator26(IImageVolume image)
		{
			this.nNeighborhood = 26;
			this.image = image;
			for (int z = -1; z <= 1; z++)
				for (int y = -1; y <= 1; y++)
					for (int x = -1; x <= 1; x++)
					{
						double xx = x * this.image.VoxelSizeX;
						double yy = y * this.image.VoxelSizeY;
						double zz = z * this.image.VoxelSizeZ;
						distMatrix[x + 1, y + 1, z + 1] = Math.Sqrt(xx * xx + yy * yy + zz * zz);
					}
		}

		/// <summary>
		/// This resets the walk and returns the first neighbour. For an origin in a corner of the
		/// volume, the box shrinks to 2x2x2, giving 7 neighbours.
		/// </summary>
		public override IntPoint3D first(IntPoint3D origin)
		{
			pOrigin.x = origin.x;
			pOrigin.y = origin.y;
			pOrigin.z = origin.z;
			isValid = true;
			xmin = Math.Max(0, origin.x - 1);
			ymin = Math.Max(0, origin.y - 1);
			zmin = Math.Max(0, origin.z - 1);
			xmax = Math.Min(image.NrOfVoxelsX - 1, origin.x + 1);
			ymax = Math.Min(image.NrOfVoxelsY - 1, origin.y + 1);
			zmax = Math.Min(image.NrOfVoxelsZ - 1, origin.z + 1);
			pc.x = xmin - 1;
			pc.y = ymin;
			pc.z = zmin;
			return next();
		}
        public override IntPoint3D first(GrowPoint origin)
		{
            IntPoint3D p;
            p.x = origin.x;
            p.y = origin.y;
            p.z = origin.z;
            return first(p);
		}
		public override IntPoint3D next()
		{
			pc.x++;

			if (pc.x > xmax)
			{
				pc.x = xmin;
				pc.y++;
				if (pc.y > ymax)
				{
					pc.y = ymin;
					pc.z++;
					// Past the last z plane the walk ends; the returned point lies outside the
					// box, and only isValid = false marks the end.
					if (pc.z > zmax)
					{
						isValid = false;
						return pc;
					}
				}
			}
			if ((pc.x == pOrigin.x) && (pc.y == pOrigin.y) && (pc.z == pOrigin.z))
				return next();
			// The table is indexed [dx+1, dy+1, dz+1], and the voxel sizes are squared, so their
			// sign does not matter.
			dist = distMatrix[(pc.x - pOrigin.x + 1), (pc.y - pOrigin.y + 1), (pc.z - pOrigin.z + 1)];
			return pc;
		}
    }
}
