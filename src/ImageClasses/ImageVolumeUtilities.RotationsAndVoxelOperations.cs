/*
 * Extension methods on slice-based voxel volumes, indexed [z, y, x]: plane rotations about one of
 * three axes, gradient estimates at a voxel, sub-volume extraction and in-place voxel arithmetic.
 * Each rotation first rotates the corners of the affected plane forward to size a new volume, then
 * walks every output voxel, rotates it back into the source and samples there, by nearest
 * neighbour or by a 4×4 cubic. Output voxels that map outside the source keep whatever value the
 * new ImageRWslices16 starts with. Most loops run in parallel over one axis, and each iteration
 * writes only its own plane of the target, so no two threads write the same voxel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Geometry;
using Interfaces;

namespace ImageClasses
{
	public static partial class ImageVolumeUtilities
	{
		// rotate around C-C axis
		public static IImageVolume rotateCubicSplineAx (this IImageVolume16bitSlices isoIm, double alpha, bool cubic) {
			// Rotates by alpha in the x-y plane, leaving z alone. This forward rotation only sizes
			// the output: the four corners of one slice are rotated and rounded up, and their min
			// and max give the rotated extent. With alpha = 0 the corners stay put, min = (0,0)
			// and max = (X-1, Y-1), so the output keeps the input's size.
			double sina = Math.Sin(alpha);
			double cosa = Math.Cos(alpha);
			List<IntPoint3D> corners = new List<IntPoint3D>();
			corners.Add(new IntPoint3D(0, 0, 0));
			corners.Add(new IntPoint3D(0, isoIm.NrOfVoxelsY - 1, 0));
			corners.Add(new IntPoint3D(isoIm.NrOfVoxelsX - 1, isoIm.NrOfVoxelsY - 1, 0));
			corners.Add(new IntPoint3D(isoIm.NrOfVoxelsX - 1, 0, 0));
			IntPoint3D min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
			IntPoint3D max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
			foreach (IntPoint3D c in corners) {
				int xx = (int)Math.Ceiling(cosa * c.x + sina * c.y);
				int yy = (int)Math.Ceiling(-sina * c.x + cosa * c.y);
				min.x = Math.Min(min.x, xx);
				min.y = Math.Min(min.y, yy);
				max.x = Math.Max(max.x, xx);
				max.y = Math.Max(max.y, yy);
			}
			// Extent is inclusive, hence +1 per axis, and the slice count is unchanged.
			IntPoint3D size = new IntPoint3D(max.x - min.x + 1, max.y - min.y + 1, isoIm.NrOfVoxelsZ);
			// All three spacings of the result are set to the input's X spacing.
			double vs = isoIm.VoxelSizeX;
			ImageRWslices16 rotIm = new ImageRWslices16(size.x, size.y, size.z, vs, vs, vs, false);

			// The inverse angle maps each output position (xx, yy), in rotated coordinates from
			// min to max, back to a source position. The output index is the position minus min.
			sina = Math.Sin(-alpha);
			cosa = Math.Cos(-alpha);
			if (cubic) {
				// One task per output slice, so writes never overlap, and temp is allocated per
				// voxel, not shared.
				Parallel.For(0, rotIm.NrOfVoxelsZ, zz =>
				{
					for (int yy = min.y; yy <= max.y; yy++) {
						for (int xx = min.x; xx <= max.x; xx++) {
							double x = cosa * xx + sina * yy;
							double y = -sina * xx + cosa * yy;
							// Bounds test uses the rounded source position, so points up to half a
							// voxel outside the edge are still sampled. The Max/Min clamps below
							// repeat the edge voxel for neighbours outside the image, and also for
							// xl = -1.
							if (Math.Round(x) >= 0 && Math.Round(x) < isoIm.NrOfVoxelsX && Math.Round(y) >= 0 && Math.Round(y) < isoIm.NrOfVoxelsY) {
								int xl = (int)Math.Floor(x);
								double dx = x - xl;
								int yl = (int)Math.Floor(y);
								double dy = y - yl;
								double[] temp = new double[4];
								// First pass: in each of the four rows yl-1 … yl+2, with rows
								// clamped to the image, fit a cubic in x through the samples at
								// xl-1, xl, xl+1, xl+2 and evaluate it at dx.
								for (int j = 0; j <= 3; j++) {
									int yy2 = Math.Min(isoIm.NrOfVoxelsY - 1, Math.Max(0, yl - 1 + j));
									double v1 = (double)isoIm[zz, yy2, Math.Max(0, xl)];
									double d1 = (double)isoIm[zz, yy2, Math.Max(0, xl - 1)] - v1;
									double d2 = (double)isoIm[zz, yy2, Math.Min(isoIm.NrOfVoxelsX - 1, xl + 1)] - v1;
									double d3 = (double)isoIm[zz, yy2, Math.Min(isoIm.NrOfVoxelsX - 1, xl + 2)] - v1;
									// These coefficients give the cubic through the offsets -1, 0,
									// 1, 2, relative to v1 at offset 0. For samples 0, 10, 20, 30
									// they give a1 = 10, a2 = a3 = 0, so at dx = 0.25 the value is
									// 12.5.
									double a1 = (-1.0 / 3.0) * d1 + d2 - (1.0 / 6.0) * d3;
									double a2 = 0.5 * d1 + 0.5 * d2;
									double a3 = -(1.0 / 6.0) * d1 - 0.5 * d2 + (1.0 / 6.0) * d3;
									temp[j] = v1 + a1 * dx + a2 * dx * dx + a3 * dx * dx * dx;
								}
								// Second pass applies the same four-point cubic along y to the
								// four row results, evaluated at dy.
								double dt1 = temp[0] - temp[1];
								double dt2 = temp[2] - temp[1];
								double dt3 = temp[3] - temp[1];
								double vt1 = temp[1];
								double at1 = (-1.0 / 3.0) * dt1 + dt2 - (1.0 / 6.0) * dt3;
								double at2 = 0.5 * dt1 + 0.5 * dt2;
								double at3 = -(1.0 / 6.0) * dt1 - 0.5 * dt2 + (1.0 / 6.0) * dt3;
								// Overshoot below zero near sharp edges is set to 0 before the
								// store.
								int v = (int)Math.Round(vt1 + at1 * dy + at2 * dy * dy + at3 * dy * dy * dy);
								rotIm[zz, yy - min.y, xx - min.x] = Math.Max(0, v);
							}
						}
					}
				});
			}
			else {
				// Nearest-neighbour branch: the rounded inverse-rotated position is copied
				// directly when it falls inside the source.
				Parallel.For(0, rotIm.NrOfVoxelsZ, zz =>
				{
					for (int yy = min.y; yy <= max.y; yy++) {
						for (int xx = min.x; xx <= max.x; xx++) {
							int xrt = (int)Math.Round(cosa * xx + sina * yy);
							int yrt = (int)Math.Round(-sina * xx + cosa * yy);
							if (xrt >= 0 && xrt < isoIm.NrOfVoxelsX && yrt >= 0 && yrt < isoIm.NrOfVoxelsY) {
								rotIm[zz, yy - min.y, xx - min.x] = isoIm[zz, yrt, xrt];
							}
						}
					}
				});
			}
			return rotIm;
		}

		// rotate around A-P axis
		public static IImageVolume rotateCubicSplineCor (this IImageVolume16bitSlices isoIm, double alpha, bool cubic) {
			// Same scheme as the x-y rotation, but in the x-z plane. The corners lie in the y = 0
			// plane, y passes through unchanged, and the parallel split is over output rows y.
			double sina = Math.Sin(alpha);
			double cosa = Math.Cos(alpha);
			List<IntPoint3D> corners = new List<IntPoint3D>();
			corners.Add(new IntPoint3D(0, 0, 0));
			corners.Add(new IntPoint3D(isoIm.NrOfVoxelsX - 1, 0, 0));
			corners.Add(new IntPoint3D(isoIm.NrOfVoxelsX - 1, 0, isoIm.NrOfVoxelsZ - 1));
			corners.Add(new IntPoint3D(0, 0, isoIm.NrOfVoxelsZ - 1));
			IntPoint3D min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
			IntPoint3D max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
			foreach (IntPoint3D c in corners) {
				int xx = (int)Math.Ceiling(cosa * c.x + sina * c.z);
				int zz = (int)Math.Ceiling(-sina * c.x + cosa * c.z);
				min.x = Math.Min(min.x, xx);
				min.z = Math.Min(min.z, zz);
				max.x = Math.Max(max.x, xx);
				max.z = Math.Max(max.z, zz);
			}
			// Only x and z extents change, and the y count is copied from the input.
			IntPoint3D size = new IntPoint3D(max.x - min.x + 1, isoIm.NrOfVoxelsY, max.z - min.z + 1);
			double vs = isoIm.VoxelSizeX;
			ImageRWslices16 rotIm = new ImageRWslices16(size.x, size.y, size.z, vs, vs, vs, false);

			sina = Math.Sin(-alpha);
			cosa = Math.Cos(-alpha);
			if (cubic) {
				Parallel.For(0, rotIm.NrOfVoxelsY, yy =>
				{
					// Both output loops run over the rotated z and x ranges, and the write
					// subtracts min to index into the new volume.
					for (int zz = min.z; zz <= max.z; zz++) {
						for (int xx = min.x; xx <= max.x; xx++) {
							double x = cosa * xx + sina * zz;
							double z = -sina * xx + cosa * zz;
							if (Math.Round(x) >= 0 && Math.Round(x) < isoIm.NrOfVoxelsX && Math.Round(z) >= 0 && Math.Round(z) < isoIm.NrOfVoxelsZ) {
								int xl = (int)Math.Floor(x);
								double dx = x - xl;
								int zl = (int)Math.Floor(z);
								double dz = z - zl;
								double[] temp = new double[4];
								// Interpolates along x inside each of four neighbouring slices
								// zl-1 … zl+2, then along z across those four results.
								for (int j = 0; j <= 3; j++) {
									int zz2 = Math.Min(isoIm.NrOfVoxelsZ - 1, Math.Max(0, zl - 1 + j));
									double v1 = (double)isoIm[zz2, yy, Math.Max(0, xl)];
									double d1 = (double)isoIm[zz2, yy, Math.Max(0, xl - 1)] - v1;
									double d2 = (double)isoIm[zz2, yy, Math.Min(isoIm.NrOfVoxelsX - 1, xl + 1)] - v1;
									double d3 = (double)isoIm[zz2, yy, Math.Min(isoIm.NrOfVoxelsX - 1, xl + 2)] - v1;
									double a1 = (-1.0 / 3.0) * d1 + d2 - (1.0 / 6.0) * d3;
									double a2 = 0.5 * d1 + 0.5 * d2;
									double a3 = -(1.0 / 6.0) * d1 - 0.5 * d2 + (1.0 / 6.0) * d3;
									temp[j] = v1 + a1 * dx + a2 * dx * dx + a3 * dx * dx * dx;
								}
								double dt1 = temp[0] - temp[1];
								double dt2 = temp[2] - temp[1];
								double dt3 = temp[3] - temp[1];
								double vt1 = temp[1];
								double at1 = (-1.0 / 3.0) * dt1 + dt2 - (1.0 / 6.0) * dt3;
								double at2 = 0.5 * dt1 + 0.5 * dt2;
								double at3 = -(1.0 / 6.0) * dt1 - 0.5 * dt2 + (1.0 / 6.0) * dt3;
								int v = (int)Math.Round(vt1 + at1 * dz + at2 * dz * dz + at3 * dz * dz * dz);
								rotIm[zz - min.z, yy, xx - min.x] = Math.Max(0, v);
							}
						}
					}
				});
			}
			else {
				// Nearest-neighbour variant for the x-z rotation.
				Parallel.For(0, rotIm.NrOfVoxelsY, yy =>
				{
					for (int zz = min.z; zz <= max.z; zz++) {
						for (int xx = min.x; xx <= max.x; xx++) {
							int xrt = (int)Math.Round(cosa * xx + sina * zz);
							int zrt = (int)Math.Round(-sina * xx + cosa * zz);
							if (xrt >= 0 && xrt < isoIm.NrOfVoxelsX && zrt >= 0 && zrt < isoIm.NrOfVoxelsZ) {
								rotIm[zz - min.z, yy, xx - min.x] = isoIm[zrt, yy, xrt];
							}
						}
					}
				});
			}
			return rotIm;
		}

		// rotate around left-right axis
		public static IImageVolume16bitSlices rotateCubicSplineSag (this IImageVolume16bitSlices isoIm, double alpha, bool cubic, out Transform3D transMat) {
			// Rotation in the y-z plane, with x unchanged. transMat is also filled with the
			// forward coefficients cos, sin, -sin, cos at entries (0,0), (0,1), (1,0) and (1,1).
			// Any other entries keep what new Transform3D() gives them.
			double sina = Math.Sin(alpha);
			double cosa = Math.Cos(alpha);
			transMat = new Transform3D();
			transMat.set(0, 0, cosa);
			transMat.set(0, 1, sina);
			transMat.set(1, 0, -sina);
			transMat.set(1, 1, cosa);
			List<IntPoint3D> corners = new List<IntPoint3D>();
			corners.Add(new IntPoint3D(0, 0, 0));
			corners.Add(new IntPoint3D(0, isoIm.NrOfVoxelsY - 1, 0));
			corners.Add(new IntPoint3D(0, isoIm.NrOfVoxelsY - 1, isoIm.NrOfVoxelsZ - 1));
			corners.Add(new IntPoint3D(0, 0, isoIm.NrOfVoxelsZ - 1));
			IntPoint3D min = new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
			IntPoint3D max = new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
			// Corners lie in the x = 0 plane, and only their y and z are rotated to find the
			// output extent.
			foreach (IntPoint3D c in corners) {
				int yy = (int)Math.Ceiling(cosa * c.y + sina * c.z);
				int zz = (int)Math.Ceiling(-sina * c.y + cosa * c.z);
				min.y = Math.Min(min.y, yy);
				min.z = Math.Min(min.z, zz);
				max.y = Math.Max(max.y, yy);
				max.z = Math.Max(max.z, zz);
			}
			IntPoint3D size = new IntPoint3D(isoIm.NrOfVoxelsX, max.y - min.y + 1, max.z - min.z + 1);
			double vs = isoIm.VoxelSizeX;
			ImageRWslices16 rotIm = new ImageRWslices16(size.x, size.y, size.z, vs, vs, vs, false);

			sina = Math.Sin(-alpha);
			cosa = Math.Cos(-alpha);
			if (cubic) {
				// Parallel over x columns, and each column is a separate y-z image, so writes do
				// not overlap.
				Parallel.For(0, rotIm.NrOfVoxelsX, xx =>
				{
					for (int zz = min.z; zz <= max.z; zz++) {
						for (int yy = min.y; yy <= max.y; yy++) {
							double y = cosa * yy + sina * zz;
							double z = -sina * yy + cosa * zz;
							if (Math.Round(y) >= 0 && Math.Round(y) < isoIm.NrOfVoxelsY && Math.Round(z) >= 0 && Math.Round(z) < isoIm.NrOfVoxelsZ) {
								int yl = (int)Math.Floor(y);
								double dy = y - yl;
								int zl = (int)Math.Floor(z);
								double dz = z - zl;
								double[] temp = new double[4];
								// Here the inner pass runs along y within four neighbouring
								// slices, and the outer pass runs along z.
								for (int j = 0; j <= 3; j++) {
									int zz2 = Math.Min(isoIm.NrOfVoxelsZ - 1, Math.Max(0, zl - 1 + j));
									double v1 = (double)isoIm[zz2, Math.Max(0, yl), xx];
									double d1 = (double)isoIm[zz2, Math.Max(0, yl - 1), xx] - v1;
									double d2 = (double)isoIm[zz2, Math.Min(isoIm.NrOfVoxelsY - 1, yl + 1), xx] - v1;
									double d3 = (double)isoIm[zz2, Math.Min(isoIm.NrOfVoxelsY - 1, yl + 2), xx] - v1;
									double a1 = (-1.0 / 3.0) * d1 + d2 - (1.0 / 6.0) * d3;
									double a2 = 0.5 * d1 + 0.5 * d2;
									double a3 = -(1.0 / 6.0) * d1 - 0.5 * d2 + (1.0 / 6.0) * d3;
									temp[j] = v1 + a1 * dy + a2 * dy * dy + a3 * dy * dy * dy;
								}
								double dt1 = temp[0] - temp[1];
								double dt2 = temp[2] - temp[1];
								double dt3 = temp[3] - temp[1];
								double vt1 = temp[1];
								double at1 = (-1.0 / 3.0) * dt1 + dt2 - (1.0 / 6.0) * dt3;
								double at2 = 0.5 * dt1 + 0.5 * dt2;
								double at3 = -(1.0 / 6.0) * dt1 - 0.5 * dt2 + (1.0 / 6.0) * dt3;
								int v = (int)Math.Round(vt1 + at1 * dz + at2 * dz * dz + at3 * dz * dz * dz);
								rotIm[zz - min.z, yy - min.y, xx] = Math.Max(0, v);
							}
						}
					}
				});
			}
			else {
				// Nearest-neighbour variant for the y-z rotation.
				Parallel.For(0, rotIm.NrOfVoxelsX, xx =>
				{
					for (int zz = min.z; zz <= max.z; zz++) {
						for (int yy = min.y; yy <= max.y; yy++) {
							int yrt = (int)Math.Round(cosa * yy + sina * zz);
							int zrt = (int)Math.Round(-sina * yy + cosa * zz);
							if (yrt >= 0 && yrt < isoIm.NrOfVoxelsY && zrt >= 0 && zrt < isoIm.NrOfVoxelsZ) {
								rotIm[zz - min.z, yy - min.y, xx] = isoIm[zrt, yrt, xx];
							}
						}
					}
				});
			}
			return rotIm;
		}

		/// <summary>
		/// Central difference along direction gn over a total span of 2·rMM millimetres. The mm
		/// offset becomes a voxel offset per axis, so gn = (1,0,0), rMM = 2 and X spacing 0.5 give
		/// dg.x = 4, and the result is value(x+4) − value(x−4). The offsets can be fractional, and
		/// the indexer takes them as doubles. The difference is not divided by the distance.
		/// </summary>
		public static double gradientDirectional (this IImageVolume16bitSlices image, IntPoint3D p, DoubleVector3D gn, double rMM) {
			DoubleVector3D dg = new DoubleVector3D(gn.x * rMM / image.VoxelSizeX, gn.y * rMM / image.VoxelSizeY, gn.z * rMM / image.VoxelSizeZ);
			return image[p.z + dg.z, p.y + dg.y, p.x + dg.x] - image[p.z - dg.z, p.y - dg.y, p.x - dg.x];
		}

		/// <summary>
		/// Like gradientDirectional, but the direction is the local gradient from gradientSimple,
		/// scaled to length rMM before the mm-to-voxel conversion.
		/// </summary>
		public static double gradientLong (this IImageVolume16bitSlices image, IntPoint3D p, double rMM) {
			DoubleVector3D dg = rMM * gradientSimple(image, p).Normalized();
			dg.x /= image.VoxelSizeX;
			dg.y /= image.VoxelSizeY;
			dg.z /= image.VoxelSizeZ;
			return image[p.z + dg.z, p.y + dg.y, p.x + dg.x] - image[p.z - dg.z, p.y - dg.y, p.x - dg.x];
		}

		/// <summary>
		/// Unscaled central differences in voxel units, with no division by 2 or by spacing.
		/// Neighbours 10 at x-1 and 30 at x+1 give n.x = 20. A component is 0 on the first or last
		/// voxel of its axis, where one neighbour would fall outside.
		/// </summary>
		public static DoubleVector3D gradientSimple (this IImageVolume16bitSlices image, IntPoint3D p) {
			DoubleVector3D n = default(DoubleVector3D);
			if (p.x > 0 && p.x < image.NrOfVoxelsX - 1)
				n.x = image[p.z, p.y, p.x + 1] - image[p.z, p.y, p.x - 1];
			else
				n.x = 0.0;
			if (p.y > 0 && p.y < image.NrOfVoxelsY - 1)
				n.y = image[p.z, p.y + 1, p.x] - image[p.z, p.y - 1, p.x];
			else
				n.y = 0.0;
			if (p.z > 0 && p.z < image.NrOfVoxelsZ - 1)
				n.z = image[p.z + 1, p.y, p.x] - image[p.z - 1, p.y, p.x];
			else
				n.z = 0.0;
			return n;
		}

		/// <summary>
		/// Like gradientSimple, but each neighbour is clamped into [vLow, vHigh] before
		/// differencing. With the window 0–100, neighbours 500 and 50 give 100 − 50 = 50.
		/// </summary>
		public static DoubleVector3D gradientSimpleClamped (this IImageVolume16bitSlices image, IntPoint3D p, int vLow, int vHigh) {
			DoubleVector3D n = default(DoubleVector3D);
			if (p.x > 0 && p.x < image.NrOfVoxelsX - 1)
				n.x = Math.Min(Math.Max(image[p.z, p.y, p.x + 1], vLow), vHigh) - Math.Min(Math.Max(image[p.z, p.y, p.x - 1], vLow), vHigh);
			else
				n.x = 0.0;
			if (p.y > 0 && p.y < image.NrOfVoxelsY - 1)
				n.y = Math.Min(Math.Max(image[p.z, p.y + 1, p.x], vLow), vHigh) - Math.Min(Math.Max(image[p.z, p.y - 1, p.x], vLow), vHigh);
			else
				n.y = 0.0;
			if (p.z > 0 && p.z < image.NrOfVoxelsZ - 1)
				n.z = Math.Min(Math.Max(image[p.z + 1, p.y, p.x], vLow), vHigh) - Math.Min(Math.Max(image[p.z - 1, p.y, p.x], vLow), vHigh);
			else
				n.z = 0.0;
			return n;
		}

		/// <summary>
		/// Writes only when the volume is an ImageRWslices16. Any other implementation returns
		/// without writing anything.
		/// </summary>
		public static void writeIdsImage (this IImageVolume16bitSlices image, string fileName) {
			if (image is ImageRWslices16) {
				(image as ImageRWslices16).WriteIdsImage(fileName);
			}
		}

		/// <summary>
		/// 8-bit counterpart: writes only for ImageRWslices8, and otherwise does nothing.
		/// </summary>
		public static void writeIdsImage (this IImageVolume8bitSlices image, string fileName) {
			if (image is ImageRWslices8) {
				(image as ImageRWslices8).WriteIdsImage(fileName);
			}
		}

		/// <summary>
		/// Converts the millimetre centre to a voxel index with toVox, then uses the voxel
		/// overload.
		/// </summary>
		public static IImageVolume16bitSlices getVoi (this IImageVolume16bitSlices image, DoublePoint3D cMM, double radMM) {
			return getVoi(image, image.toVox(cMM), radMM);
		}

		public static IImageVolume16bitSlices getVoi (this IImageVolume16bitSlices image, IntPoint3D c, double radMM) {
			// Radius in voxels per axis, rounded up. radMM = 5 with spacing 2 gives 3, so the box
			// is 7 voxels wide unless clipped.
			IntPoint3D rad = new IntPoint3D((int)Math.Ceiling(radMM / image.VoxelSizeX), (int)Math.Ceiling(radMM / image.VoxelSizeY), (int)Math.Ceiling(radMM / image.VoxelSizeZ));
			// The box [c − rad, c + rad] is clipped to the image, with exclusive upper bounds. The
			// result is a cuboid, and it may be smaller than 2·rad+1 at the edges.
			int xmin = Math.Max(0, c.x - rad.x);
			int xmax = Math.Min(image.NrOfVoxelsX, c.x + rad.x + 1);
			int ymin = Math.Max(0, c.y - rad.y);
			int ymax = Math.Min(image.NrOfVoxelsY, c.y + rad.y + 1);
			int zmin = Math.Max(0, c.z - rad.z);
			int zmax = Math.Min(image.NrOfVoxelsZ, c.z + rad.z + 1);
			// Keeps the source spacing, and the Intercept is not copied here.
			IImageVolume16bitSlices voiIm = new ImageRWslices16(xmax - xmin, ymax - ymin, zmax - zmin, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ, false);
			Parallel.For(0, voiIm.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < voiIm.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < voiIm.NrOfVoxelsX; xx++) {
						voiIm[zz, yy, xx] = image[zz + zmin, yy + ymin, xx + xmin];
					}
				}
			});
			return voiIm;
		}

		/// <summary>
		/// Sets every voxel in place, one parallel task per slice.
		/// </summary>
		public static void fill (this IImageVolume16bitSlices image, int fillVal) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = fillVal;
					}
				}
			});
		}

		/// <summary>
		/// Sets everything lower than thresh to 0
		/// </summary>
		public static void thresh (this IImageVolume16bitSlices image, int thresh) {
			// thresh is compared directly with indexer values, and no Intercept is applied, unlike
			// copyClampUpper.
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						if (image[zz, yy, xx] < thresh)
							image[zz, yy, xx] = 0;
					}
				}
			});
		}

		/// <summary>
		/// Floors results at 0: value 5 minus 8 stores 0.
		/// </summary>
		public static void subtract (this IImageVolume16bitSlices image, int subVal) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = Math.Max(0, image[zz, yy, xx] - subVal);
					}
				}
			});
		}

		/// <summary>
		/// Voxelwise difference floored at 0. The loops use this image's sizes, so subIm must be at
		/// least as large on every axis.
		/// </summary>
		public static void subtract (this IImageVolume16bitSlices image, IImageVolume16bitSlices subIm) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = Math.Max(0, image[zz, yy, xx] - subIm[zz, yy, xx]);
					}
				}
			});
		}

		/// <summary>
		/// A negative addVal can drive values below zero, and those are stored as 0.
		/// </summary>
		public static void add (this IImageVolume16bitSlices image, int addVal) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = Math.Max(0, image[zz, yy, xx] + addVal);
					}
				}
			});
		}

		public static IImageVolume16bitSlices copyClampUpper (this IImageVolume16bitSlices image, double maxValHU) {
			// Converts the HU limit to stored units by subtracting Intercept, floored at 0 and
			// truncated to ushort. With maxValHU = 1000 and Intercept = -1024 the stored limit is
			// 2024.
			ushort shortThresh = (ushort)Math.Max(0, maxValHU - image.Intercept);
			// New volume with the same size and spacing. The source is left untouched, and the
			// Intercept is carried over so the copy reads the same HU.
			ImageRWslices16 copyIm = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ, false);
			copyIm.Intercept = image.Intercept;
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						copyIm[zz, yy, xx] = Math.Min(image[zz, yy, xx], shortThresh);
					}
				}
			});

			return copyIm;
		}

		/// <summary>
		/// In-place upper clamp in indexer units, with no Intercept conversion.
		/// </summary>
		public static void clampUpper (this IImageVolume16bitSlices image, int thresh) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = Math.Min(image[zz, yy, xx], thresh);
					}
				}
			});
		}

		/// <summary>
		/// In-place lower clamp, also in indexer units.
		/// </summary>
		public static void clampLower (this IImageVolume16bitSlices image, int thresh) {
			Parallel.For(0, image.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						image[zz, yy, xx] = Math.Max(image[zz, yy, xx], thresh);
					}
				}
			});
		}

		/// <summary>
		/// Copies the half-open box [x0,x1) × [y0,y1) × [z0,z1) with no clipping, so the caller
		/// must keep it inside the image. No Intercept is set on this 8-bit copy.
		/// </summary>
		public static IImageVolume8bitSlices getBox (this IImageVolume8bitSlices image, int x0, int x1, int y0, int y1, int z0, int z1) {
			IImageVolume8bitSlices boxIm = new ImageRWslices8(x1 - x0, y1 - y0, z1 - z0, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
			Parallel.For(0, boxIm.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < boxIm.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < boxIm.NrOfVoxelsX; xx++) {
						boxIm[zz, yy, xx] = image[zz + z0, yy + y0, xx + x0];
					}
				}
			});
			return boxIm;
		}

		/// <summary>
		/// 16-bit box copy with the same half-open, unclipped ranges, and this one also carries the
		/// Intercept.
		/// </summary>
		public static IImageVolume16bitSlices getBox (this IImageVolume16bitSlices image, int x0, int x1, int y0, int y1, int z0, int z1) {
			IImageVolume16bitSlices boxIm = new ImageRWslices16(x1 - x0, y1 - y0, z1 - z0, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ, false);
			boxIm.Intercept = image.Intercept;
			Parallel.For(0, boxIm.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < boxIm.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < boxIm.NrOfVoxelsX; xx++) {
						boxIm[zz, yy, xx] = image[zz + z0, yy + y0, xx + x0];
					}
				}
			});
			return boxIm;
		}

		public static IImageVolume16bitSlices getSlab (this IImageVolume16bitSlices image, double[] zRangeMM) {
			// Millimetre range to slice indices: floor on the start and ceil on the end, so partly
			// covered slices are included. With spacing 2, [3.2, 7.9] gives z0 = 1 and z1 = 4,
			// which is slices 1 to 3.
			int z0 = (int)Math.Floor(zRangeMM[0] / image.VoxelSizeZ);
			int z1 = (int)Math.Ceiling(zRangeMM[1] / image.VoxelSizeZ);
			return getSlab(image, z0, z1);
		}

		public static IImageVolume16bitSlices getSlab (this IImageVolume16bitSlices image, int z0, int z1) {
			// Clips the range to the volume, and z1 is exclusive.
			z0 = Math.Max(0, z0);
			z1 = Math.Min(image.NrOfVoxelsZ, z1);
			IImageVolume16bitSlices slabIm = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, z1 - z0, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ, false);
			slabIm.Intercept = image.Intercept;
			// Each task copies one whole slice, offset by z0, and x and y are unchanged.
			Parallel.For(0, slabIm.NrOfVoxelsZ, zz =>
			{
				for (int yy = 0; yy < image.NrOfVoxelsY; yy++) {
					for (int xx = 0; xx < image.NrOfVoxelsX; xx++) {
						slabIm[zz, yy, xx] = image[zz + z0, yy, xx];
					}
				}
			});
			return slabIm;
		}
	}
}
