/*
 * Steps from an origin along a fixed set of 42 direction rows. Each row is scaled by the voxel
 * size and by the step length in dist, then rounded to whole voxel offsets, and offsets that fall
 * outside the volume are skipped. The class also paints a ball of a label into an 8-bit volume
 * around a point, optionally returning all painted voxels or only those near the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interfaces;
using Geometry;

namespace ImageClasses
{
	public class NeighborhoodIterator42 : NeighborhoodIterator
	{
		/// <summary>
		/// Each row holds x, y, z components. The constructor divides the rows in place, so each
		/// instance holds its own rows converted to voxel units.
		/// </summary>
		double[,] rays = new double[,]
			{  
			  {0.000000, 0.850651, 0.525711},
				{0.000000, 0.850651, -0.525711},
				{0.850651, 0.525711, 0.000000},
				{0.850651, -0.525711, 0.000000}, 
				{0.000000, -0.850651, -0.525711},
				{0.000000, -0.850651, 0.525711}, 
				{0.525711, 0.000000, 0.850651},
				{-0.525711, 0.000000, 0.850651},
				{0.525711, 0.000000, -0.850651},
				{-0.525711, 0.000000, -0.850651}, 
				{-0.850651, 0.525711, 0.000000}, 
				{-0.850651, -0.525711, 0.000000},
				{0.309009, 0.500007, 0.809016},
				{0.500007, 0.809016, 0.309009}, 
				{0.809016, 0.309009, 0.500007},
				{0.809016, -0.309009, 0.500007},
				{1.000000, 0.000000, 0.000000}, 
				{0.500007, -0.809016, 0.309009}, 
				{0.309009, -0.500007, 0.809016},
				{-0.309009, -0.500007, 0.809016},
				{0.000000, 0.000000, 1.000000}, 
				{-0.309009, 0.500007, 0.809016},
				{0.809016, 0.309009, -0.500007},
				{0.809016, -0.309009, -0.500007},
				{0.500007, 0.809016, -0.309009}, 
				{0.309009, 0.500007, -0.809016},
				{0.000000, 1.000000, 0.000000}, 
				{-0.500007, 0.809016, 0.309009},
				{-0.500007, 0.809016, -0.309009},
				{-0.309009, 0.500007, -0.809016}, 
				{-0.809016, 0.309009, -0.500007}, 
				{0.000000, 0.000000, -1.000000},
				{0.309009, -0.500007, -0.809016}, 
				{0.500007, -0.809016, -0.309009},
				{0.000000, -1.000000, 0.000000}, 
				{-0.500007, -0.809016, 0.309009},
				{-0.500007, -0.809016, -0.309009}, 
				{-0.809016, -0.309009, 0.500007},
				{-0.809016, 0.309009, 0.500007}, 
				{-1.000000, 0.000000, 0.000000},
				{-0.809016, -0.309009, -0.500007},
				{-0.309009, -0.500007, -0.809016}                      
			};
		double VoxelSizeX;
		double VoxelSizeY;
		double VoxelSizeZ;

		public NeighborhoodIterator42(IImageVolume im)
		{
			image = im;
			VoxelSizeX = Math.Abs(image.VoxelSizeX);
			VoxelSizeY = Math.Abs(image.VoxelSizeY);
			VoxelSizeZ = Math.Abs(image.VoxelSizeZ);
			iter = 0;
			nNeighborhood = 42;
			// The step length is in physical units; changing dist after construction changes every
			// later offset.
			dist = 3.0;
			for (int i = 0; i < nNeighborhood; i++)
			{
				// This divides by the signed voxel size, so a negative size mirrors that axis. For
				// example, row {1,0,0} with x size 0.5 becomes 2.0, and with dist 3 the step is 6
				// voxels along x.
				rays[i, 0] /= image.VoxelSizeX;
				rays[i, 1] /= image.VoxelSizeY;
				rays[i, 2] /= image.VoxelSizeZ;
			}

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
			this.iter = 0;
			pOrigin.x = pp.x;
			pOrigin.y = pp.y;
			pOrigin.z = pp.z;
			return next();
		}
		/// <summary>
		/// Out-of-volume rays are skipped until one fits or all 42 are used; a final failure
		/// returns the origin with isValid false.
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
			if (iter >= nNeighborhood)
			{
				isValid = false;
				return pOrigin;
			}

			// Rounding can map several rays to the same offset when dist is small compared with
			// the voxel size, so the same voxel can be returned more than once.
			p.x += (int)Math.Round(rays[iter, 0] * dist);
			p.y += (int)Math.Round(rays[iter, 1] * dist);
			p.z += (int)Math.Round(rays[iter, 2] * dist);
			iter++;

			if (p.x < 0 || p.y < 0 || p.z < 0 || p.x >= image.NrOfVoxelsX || p.y >= image.NrOfVoxelsY || p.z >= image.NrOfVoxelsZ)
			{
				isValid = false;
				return pOrigin;
			}
			isValid=true;
			return p;
		}
		/// <summary>
		/// The bounding box in voxels is radius / voxel size, rounded up and clipped to the volume.
		/// Inside it, each voxel whose physical distance from p is at most radius gets the label.
		/// </summary>
		public void fillSphere(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			// For example, radius 1.0 with 0.5 voxels gives ±2 voxels, and the voxels at exactly
			// ±2 are included, because the comparison below is inclusive.
			int xmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeX));
			int ymax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeY));
			int zmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeZ));
			
			double r2 = radius * radius;

			for (int z = Math.Max(0, p.z - zmax); z <= Math.Min(labelIm.NrOfVoxelsZ - 1, p.z + zmax); z++)
			{
				double zz = (z - p.z) * labelIm.VoxelSizeZ;
				for (int y = Math.Max(0, p.y - ymax); y <= Math.Min(labelIm.NrOfVoxelsY - 1, p.y + ymax); y++)
				{
					double yy = (y - p.y) * labelIm.VoxelSizeY;
					for (int x = Math.Max(0, p.x - xmax); x <= Math.Min(labelIm.NrOfVoxelsX - 1, p.x + xmax); x++)
					{
						double xx = (x - p.x) * labelIm.VoxelSizeX;
						if (xx * xx + yy * yy + zz * zz <= r2)
						{
							labelIm[z, y, x] = label;
						}
					}
				}
			}
		}

		/// <summary>
		/// This works the same as fillSphere, but also returns every voxel it labelled, in z, y, x
		/// scan order.
		/// </summary>
		public List<IntPoint3D> fillSphereGiveList(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			int xmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeX));
			int ymax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeY));
			int zmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeZ));
			List<IntPoint3D> getpoints = new List<IntPoint3D>();
			double r2 = radius * radius;

			for (int z = Math.Max(0, p.z - zmax); z <= Math.Min(labelIm.NrOfVoxelsZ - 1, p.z + zmax); z++)
			{
				double zz = (z - p.z) * labelIm.VoxelSizeZ;
				for (int y = Math.Max(0, p.y - ymax); y <= Math.Min(labelIm.NrOfVoxelsY - 1, p.y + ymax); y++)
				{
					double yy = (y - p.y) * labelIm.VoxelSizeY;
					for (int x = Math.Max(0, p.x - xmax); x <= Math.Min(labelIm.NrOfVoxelsX - 1, p.x + xmax); x++)
					{
						double xx = (x - p.x) * labelIm.VoxelSizeX;
						if (xx * xx + yy * yy + zz * zz <= r2)
						{
							labelIm[z, y, x] = label;
                            getpoints.Add(new IntPoint3D(x, y, z));
						}
					}
				}
			}
			return getpoints;
		}

		/// <summary>
		/// Labels the whole ball but returns only voxels whose distance from p is at least radius
		/// minus the voxel diagonal.
		/// </summary>
		public List<IntPoint3D> fillSphereGiveShellList(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
		{
			int xmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeX));
			int ymax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeY));
			int zmax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeZ));
			List<IntPoint3D> getpoints = new List<IntPoint3D>();
			double vdist = Math.Sqrt(labelIm.VoxelSizeX * labelIm.VoxelSizeX + labelIm.VoxelSizeY * labelIm.VoxelSizeY + labelIm.VoxelSizeZ * labelIm.VoxelSizeZ);
			double r2 = radius * radius;
			// For example, 1x1x1 voxels give a diagonal ≈ 1.732, so radius 3 returns voxels at
			// distance ≥ 1.268. When radius does not exceed the diagonal, r2min is 0 and every
			// labelled voxel is returned.
			double r2min = Math.Max(0, radius - vdist)*Math.Max(0, radius-vdist);
			for (int z = Math.Max(0, p.z - zmax); z <= Math.Min(labelIm.NrOfVoxelsZ - 1, p.z + zmax); z++)
			{
				double zz = (z - p.z) * labelIm.VoxelSizeZ;
				for (int y = Math.Max(0, p.y - ymax); y <= Math.Min(labelIm.NrOfVoxelsY - 1, p.y + ymax); y++)
				{
					double yy = (y - p.y) * labelIm.VoxelSizeY;
					for (int x = Math.Max(0, p.x - xmax); x <= Math.Min(labelIm.NrOfVoxelsX - 1, p.x + xmax); x++)
					{
						double xx = (x - p.x) * labelIm.VoxelSizeX;

						double r2t = xx * xx + yy * yy + zz * zz;
						if (r2t <= r2)
						{
							labelIm[z, y, x] = label;
							if (r2t >= r2min)
							{
								getpoints.Add(new IntPoint3D(x, y, z));
							}
						}
					}
				}
			}
			return getpoints;
		}
	}
}
