/*
 * Resizes 3D slice volumes with cubic interpolation along one axis at a time. Each pass reads four
 * neighbouring samples along an axis, blends them with getCubicValue at the fractional position,
 * clamps to the output pixel range and writes an intermediate volume that the next pass reads, so
 * the x, y and z passes must run in that order. The 16-bit methods split work over z slices with
 * Parallel.For, giving each worker its own four-sample buffer, and round before clamping, while
 * the 8-bit ones run serially and truncate. The isotropic resamplers rebuild only the z axis so
 * that slice spacing matches VoxelSizeX.
 */
namespace ImageClasses;

using System;
using System.Linq;
using System.Threading.Tasks;
using Geometry;
using Interfaces;


public static class Upsampling
{
	/// <summary>
	/// Reads a 16-bit volume but stores bytes, so source intensities above 255 saturate at 255;
	/// bigIm's size sets the output grid.
	/// </summary>
	public static void upsampling8(this IImageVolume16bitSlices smallIm, ImageRWslices8 bigIm, InterpolationType interpolationType)
	{
		// First intermediate volume: already wide in x but still small in y and z; the y pass
		// widens it in y.
		var xIm = new ImageRWslices8(bigIm.NrOfVoxelsX, smallIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);
		var p = new double[4];
		var ti = DateTime.Now;

		// scalingfactors
		var fac = new DoublePoint3D((double)(smallIm.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
									(double)(smallIm.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1),
									(double)(smallIm.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1)
		);

		// in x
		for (var z = 0; z < smallIm.NrOfVoxelsZ; z++)
		{
			for (var y = 0; y < smallIm.NrOfVoxelsY; y++)
			{
				for (var x0 = 0; x0 < bigIm.NrOfVoxelsX; x0++)
				{
					// fac.x = (small-1)/(big-1) maps the first and last output columns onto the
					// first and last source columns; e.g. 5 source and 9 output columns give 0.5,
					// so x0 = 3 lands at xx 1.5 and uses source columns 0,1,2,3 with fraction 0.5.
					var xx = x0 * fac.x;
					var xsmall = (int)Math.Floor(xx);
					// Neighbour indices are clamped to the volume, so at the edges the end sample
					// is repeated instead of being read outside the array.
					var xmin = Math.Max(0, xsmall - 1);
					var xmax = Math.Min(smallIm.NrOfVoxelsX - 1, xsmall + 1);
					var xmax2 = Math.Min(smallIm.NrOfVoxelsX - 1, xsmall + 2);

					p[0] = smallIm[z, y, xmin];
					p[1] = smallIm[z, y, xsmall];
					p[2] = smallIm[z, y, xmax];
					p[3] = smallIm[z, y, xmax2];

					xx -= xsmall;
					// The cubic can overshoot its neighbours, so the result is clamped to 0..255
					// before the byte cast, and the cast truncates the fraction.
					xIm[z, y, x0] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, xx)));
				}
			}
		}

		// in y
		var yIm = new ImageRWslices8(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);
		// Reads xIm, so it must follow the x pass; yIm then has the full x and y size but keeps
		// the source's z count.
		for (var z = 0; z < smallIm.NrOfVoxelsZ; z++)
		{
			for (var y0 = 0; y0 < bigIm.NrOfVoxelsY; y0++)
			{
				for (var x = 0; x < bigIm.NrOfVoxelsX; x++)
				{
					var yy = y0 * fac.y;
					var ysmall = (int)Math.Floor(yy);
					var ymin = Math.Max(0, ysmall - 1);
					var ymax = Math.Min(smallIm.NrOfVoxelsY - 1, ysmall + 1);
					var ymax2 = Math.Min(smallIm.NrOfVoxelsY - 1, ysmall + 2);

					p[0] = xIm[z, ymin, x];
					p[1] = xIm[z, ysmall, x];
					p[2] = xIm[z, ymax, x];
					p[3] = xIm[z, ymax2, x];

					yy -= ysmall;

					yIm[z, y0, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, yy)));
				}
			}
		}

		// in z
		for (var z0 = 0; z0 < bigIm.NrOfVoxelsZ; z0++)
		{
			// The z pass writes straight into bigIm, reading the fully widened yIm slices.
			for (var y = 0; y < bigIm.NrOfVoxelsY; y++)
			{
				for (var x = 0; x < bigIm.NrOfVoxelsX; x++)
				{
					var zz = z0 * fac.z;
					var zsmall = (int)Math.Floor(zz);
					var zmin = Math.Max(0, zsmall - 1);
					var zmax = Math.Min(smallIm.NrOfVoxelsZ - 1, zsmall + 1);
					var zmax2 = Math.Min(smallIm.NrOfVoxelsZ - 1, zsmall + 2);

					p[0] = yIm[zmin, y, x];
					p[1] = yIm[zsmall, y, x];
					p[2] = yIm[zmax, y, x];
					p[3] = yIm[zmax2, y, x];

					zz -= zsmall;
					bigIm[z0, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, zz)));
				}
			}
		}

		Console.WriteLine("upsampling8 done {0} {1} {2}  lapsedTime {3} sec",
								  bigIm.NrOfVoxelsX,
								  bigIm.NrOfVoxelsY,
								  bigIm.NrOfVoxelsZ,
								  (DateTime.Now - ti).TotalSeconds.ToString("0.0")
		);
	}

	/// <summary>
	/// Casts smallIm to ImageRWslices16, so any other implementation of the interface throws
	/// InvalidCastException here.
	/// </summary>
	public static void upsampling16_tricubic(this IImageVolume16bitSlices smallIm, ImageRWslices16 bigIm)
	{
		//evaluates tricubic upsampling, slice-wise first in x, then in y finaly in z
		var smallIm16 = (ImageRWslices16)smallIm;
		// Intermediate volume wide in x only, filled by the first parallel pass.
		var xIm = new ImageRWslices16(bigIm.NrOfVoxelsX, smallIm16.NrOfVoxelsY, smallIm16.NrOfVoxelsZ, 1, 1, 1, false);
		var ti = DateTime.Now;

		// scalingfactors
		var fac = new DoublePoint3D((double)(smallIm16.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
									(double)(smallIm16.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1),
									(double)(smallIm16.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1)
		);

		// in x

		var xdim = smallIm.NrOfVoxelsX;
		var xdimBig = bigIm.NrOfVoxelsX;

		var ydim = smallIm.NrOfVoxelsY;
		var ydimBig = bigIm.NrOfVoxelsY;

		var zdim = smallIm.NrOfVoxelsZ;
		var zdimBig = bigIm.NrOfVoxelsZ;

		// Last valid source index per axis, used to clamp the upper neighbours.
		var xmax = xdim - 1;
		var ymax = ydim - 1;
		var zmax = zdim - 1;

		// Each iteration owns one source slice z and writes only xIm slice z, so parallel
		// iterations never write the same voxel.
		System.Threading.Tasks.Parallel.For(0, zdim, z =>
		{
			for (var y = 0; y < ydim; y++)
			{
				// A separate buffer per row keeps parallel workers from sharing the four samples.
				var p = new double[4];

				for (var x0 = 0; x0 < xdimBig; x0++)
				{
					var xx = x0 * fac.x;
					var xsmall = (int)Math.Floor(xx);
					var xmin = Math.Max(0, xsmall - 1);
					var xmax1 = Math.Min(xmax, xsmall + 1);
					var xmax2 = Math.Min(xmax, xsmall + 2);

					p[0] = smallIm16[z, y, xmin];
					p[1] = smallIm16[z, y, xsmall];
					p[2] = smallIm16[z, y, xmax1];
					p[3] = smallIm16[z, y, xmax2];

					xx -= xsmall;
					var val = getCubicValue(p, xx);
					// Rounded to the nearest integer and clamped to 0..65535 before storing, since
					// the cubic can dip below zero or exceed the 16-bit range near sharp edges.
					xIm[z, y, x0] = (int)Math.Max(0, Math.Min(65535, Math.Round(val)));

				}
			}
		});

		// in y
		var xyIm = new ImageRWslices16(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm16.NrOfVoxelsZ, 1, 1, 1, false);

		// Starts only after the x pass's Parallel.For has returned, so all of xIm is filled before
		// any of it is read.
		System.Threading.Tasks.Parallel.For(0, zdim, z =>
		{
			var p = new double[4];

			for (var y0 = 0; y0 < ydimBig; y0++)
			{
				for (var x = 0; x < xdimBig; x++)
				{
					var yy = y0 * fac.y;
					var ysmall = (int)Math.Floor(yy);
					var ymin = Math.Max(0, ysmall - 1);
					var ymax1 = Math.Min(ymax, ysmall + 1);
					var ymax2 = Math.Min(ymax, ysmall + 2);

					p[0] = xIm[z, ymin, x];
					p[1] = xIm[z, ysmall, x];
					p[2] = xIm[z, ymax1, x];
					p[3] = xIm[z, ymax2, x];

					yy -= ysmall;

					var val = getCubicValue(p, yy);
					xyIm[z, y0, x] = (int)Math.Max(0, Math.Min(65535, Math.Round(val)));
				}
			}
		});

		// soooo memory inefficient
		// in z
		System.Threading.Tasks.Parallel.For(0, zdimBig, z0 =>
		{
			var p = new double[4];

			// The z position and its neighbours depend only on the output slice, so they are
			// computed once per z0; e.g. 10 source and 19 output slices give fac.z 0.5, and z0 = 7
			// reads slices 2,3,4,5 with fraction 0.5.
			var zz = z0 * fac.z;
			var zsmall = (int)Math.Floor(zz);

			var zmin = Math.Max(0, zsmall - 1);

			var zmax1 = Math.Min(zmax, zsmall + 1);
			var zmax2 = Math.Min(zmax, zsmall + 2);

			zz -= zsmall;

			for (var y = 0; y < ydimBig; y++)
			{
				for (var x = 0; x < xdimBig; x++)
				{
					// Different z0 iterations may read the same xyIm slices, but each writes only
					// its own bigIm slice.
					p[0] = xyIm[zmin, y, x];
					p[1] = xyIm[zsmall, y, x];
					p[2] = xyIm[zmax1, y, x];
					p[3] = xyIm[zmax2, y, x];

					var val = getCubicValue(p, zz);
					bigIm[z0, y, x] = (int)Math.Max(0, Math.Min(65535, Math.Round(val)));
				}
			}
		});

		Console.WriteLine("upsampling16_tricubic done {0} {1} {2}  lapsedTime {3} sec",
								  bigIm.NrOfVoxelsX,
								  bigIm.NrOfVoxelsY,
								  bigIm.NrOfVoxelsZ,
								  (DateTime.Now - ti).TotalSeconds.ToString("0.0")
		);
	}

	/// <summary>
	/// Only z is interpolated: x and y are taken index for index, reading smallIm16 at bigIm's x
	/// and y positions, so the source must be at least as large as bigIm in x and y.
	/// </summary>
	public static void upsampling16_tricubic_slicewiseOnly(this IImageVolume16bitSlices smallIm, ImageRWslices16 bigIm)
	{
		//evaluates tricubic upsampling, slice-wise only in z-direction, in x and y just linear
		var smallIm16 = (ImageRWslices16)smallIm;
		var ti = DateTime.Now;

		// scalingfactors
		var fac = (double)(smallIm16.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1);

		// in z
		var xdim = smallIm.NrOfVoxelsX;
		var xdimBig = bigIm.NrOfVoxelsX;

		var ydim = smallIm.NrOfVoxelsY;
		var ydimBig = bigIm.NrOfVoxelsY;

		var zdim = smallIm.NrOfVoxelsZ;
		var zdimBig = bigIm.NrOfVoxelsZ;

		var zmax = zdim - 1;

		// Each parallel iteration computes and writes one whole output slice z0.
		System.Threading.Tasks.Parallel.For(0, zdimBig, z0 =>
		{
			var p = new double[4];

			var zz = z0 * fac;
			var zsmall = (int)Math.Floor(zz);

			var zmin = Math.Max(0, zsmall - 1);
			var zmax1 = Math.Min(zmax, zsmall + 1);
			var zmax2 = Math.Min(zmax, zsmall + 2);

			zz -= zsmall;

			for (var x = 0; x < xdimBig; x++)
			{
				for (var y = 0; y < ydimBig; y++)
				{
					p[0] = smallIm16[zmin, y, x];
					p[1] = smallIm16[zsmall, y, x];
					p[2] = smallIm16[zmax1, y, x];
					p[3] = smallIm16[zmax2, y, x];

					var val = getCubicValue(p, zz);
					// Same rounding and 0..65535 clamp as the tricubic pass.
					bigIm[z0, y, x] = (int)Math.Max(0, Math.Min(65535, Math.Round(val)));
				}
			}
		});

		Console.WriteLine("upsampling16_tricubic_slicewiseOnly done {0} {1} {2}  lapsedTime {3} sec",
								  bigIm.NrOfVoxelsX,
								  bigIm.NrOfVoxelsY,
								  bigIm.NrOfVoxelsZ,
								  (DateTime.Now - ti).TotalSeconds.ToString("0.0")
		);
	}

	// another approach incremental evaluating cubic values
	public static void upsampling8_1(this IImageVolume16bitSlices smallIm, ImageRWslices8 bigIm,
									 InterpolationType interpolationType)
	{
		// Same intermediate layout as upsampling8: wide in x, small in y and z.
		var xIm = new ImageRWslices8(bigIm.NrOfVoxelsX, smallIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);
		var p = new double[4];
		var ti0 = DateTime.Now;

		// scalingfactors
		var fac = new DoublePoint3D((double)(smallIm.NrOfVoxelsX - 1) / (bigIm.NrOfVoxelsX - 1),
									(double)(smallIm.NrOfVoxelsY - 1) / (bigIm.NrOfVoxelsY - 1),
									(double)(smallIm.NrOfVoxelsZ - 1) / (bigIm.NrOfVoxelsZ - 1)
		);

		// in x
		for (var z = 0; z < smallIm.NrOfVoxelsZ; z++) // go along z -> incremental update possible
		{
			for (var y = 0; y < smallIm.NrOfVoxelsY; y++)
			{
				// maxcalc holds the last xsmall whose samples are loaded in p, and starting at -1
				// forces a load for the first column. Because fac.x is non-negative and x0 rises,
				// xsmall never decreases, so p is reloaded only when a new source column is
				// reached and is reused for the output columns in between.
				int maxcalc = -1;

				for (var x0 = 0; x0 < bigIm.NrOfVoxelsX; x0++)
				{
					var xx = x0 * fac.x;
					var xsmall = (int)Math.Floor(xx);

					if (xsmall > maxcalc)
					{
						maxcalc = xsmall;

						var xmin = Math.Max(0, xsmall - 1);
						var xmax = Math.Min(smallIm.NrOfVoxelsX - 1, xsmall + 1);
						var xmax2 = Math.Min(smallIm.NrOfVoxelsX - 1, xsmall + 2);

						p[0] = smallIm[z, y, xmin];
						p[1] = smallIm[z, y, xsmall];
						p[2] = smallIm[z, y, xmax];
						p[3] = smallIm[z, y, xmax2];
					}

					xx -= xsmall;
					// Clamped to 0..255 and truncated by the byte cast, as in upsampling8.
					xIm[z, y, x0] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, xx)));
				}
			}
		}

		// in y
		var yIm = new ImageRWslices8(bigIm.NrOfVoxelsX, bigIm.NrOfVoxelsY, smallIm.NrOfVoxelsZ, 1, 1, 1);
		// The y and z passes match upsampling8 and reload all four samples for every voxel.
		for (var z = 0; z < smallIm.NrOfVoxelsZ; z++)
		{
			for (var y0 = 0; y0 < bigIm.NrOfVoxelsY; y0++)
			{
				for (var x = 0; x < bigIm.NrOfVoxelsX; x++)
				{
					var yy = y0 * fac.y;  // along y
					var ysmall = (int)Math.Floor(yy);
					var ymin = Math.Max(0, ysmall - 1);

					var ymax = Math.Min(smallIm.NrOfVoxelsY - 1, ysmall + 1);
					var ymax2 = Math.Min(smallIm.NrOfVoxelsY - 1, ysmall + 2);

					p[0] = xIm[z, ymin, x];
					p[1] = xIm[z, ysmall, x];
					p[2] = xIm[z, ymax, x];
					p[3] = xIm[z, ymax2, x];

					yy -= ysmall;

					yIm[z, y0, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, yy)));
				}
			}
		}

		// in z
		for (var z0 = 0; z0 < bigIm.NrOfVoxelsZ; z0++)
		{
			for (var y = 0; y < bigIm.NrOfVoxelsY; y++)
			{
				for (var x = 0; x < bigIm.NrOfVoxelsX; x++)
				{
					var zz = z0 * fac.z;  // along z
					var zsmall = (int)Math.Floor(zz);
					var zmin = Math.Max(0, zsmall - 1);

					var zmax = Math.Min(smallIm.NrOfVoxelsZ - 1, zsmall + 1);
					var zmax2 = Math.Min(smallIm.NrOfVoxelsZ - 1, zsmall + 2);

					p[0] = yIm[zmin, y, x];
					p[1] = yIm[zsmall, y, x];
					p[2] = yIm[zmax, y, x];
					p[3] = yIm[zmax2, y, x];

					zz -= zsmall;
					bigIm[z0, y, x] = (byte)Math.Max(0, Math.Min(255, getCubicValue(p, zz)));
				}
			}
		}

		// Prints the same label as upsampling8, timed from ti0.
		Console.WriteLine("upsampling8 done {0} {1} {2}  lapsedTime {3} sec",
								  bigIm.NrOfVoxelsX,
								  bigIm.NrOfVoxelsY,
								  bigIm.NrOfVoxelsZ,
								  (DateTime.Now - ti0).TotalSeconds.ToString("0.0")
		);
	}

	/// <summary>
	/// Catmull-Rom cubic through p[1] and p[2] in nested form, with p[0] and p[3] setting the
	/// slopes; x runs from 0 to 1 and gives p[1] at 0 and p[2] at 1. E.g. p = 0,0,10,10 at x = 0.5
	/// gives 5.
	/// </summary>
	private static double getCubicValue(double[] p, double x)
	{
		//evaluates tricubic upsampling value from given parameters
		return p[1] + .5 * x * (p[2] - p[0] + x *
								(2 * p[0] - 5 * p[1] + 4 * p[2] - p[3] + x * (3 * (p[1] - p[2]) + p[3] - p[0])));
	}

	/// <summary>
	/// Same polynomial as getCubicValue written out as a·x³+b·x²+c·x+d, so for equal p and x both
	/// give the same value up to rounding.
	/// </summary>
	private static double getCatmullRomValue(double[] p, double x)
	{
		//evaluates tricubic upsampling value from given parameters
		var a = -.5 * p[0] + 1.5 * p[1] - 1.5 * p[2] + .5 * p[3];
		var b = p[0] - 2.5 * p[1] + 2 * p[2] - .5 * p[3];
		var c = -.5 * p[0] + .5 * p[2];
		var d = p[1];

		return a * x * x * x + b * x * x + c * x + d;
	}

	/// <summary>
	/// Only z is resampled: the x and y voxel counts and the y voxel size stay as they are, and the
	/// new slice spacing becomes VoxelSizeX.
	/// </summary>
	public static ImageRWslices16 resamplingIso16_CatmullRomSpline(this IImageVolume16bitSlices im)
	{
		// resamples ImageVolume to images with equal voxelsize in all three directions
		// keeps sizeX direction and resamples sizeY and sizeZ direction according to sizeX value

		var isoRes = im.VoxelSizeX;
		// The new slice count keeps the physical depth; e.g. 100 slices at 2.5 with VoxelSizeX 0.5
		// give 500.
		var zDim = (int)Math.Round(im.NrOfVoxelsZ * im.VoxelSizeZ / isoRes);
		var isoIm = new ImageRWslices16(im.NrOfVoxelsX, im.NrOfVoxelsY, zDim, isoRes, im.VoxelSizeY, isoRes, false);

		System.Threading.Tasks.Parallel.For(0, isoIm.NrOfVoxelsZ, z =>
		{
			// Maps output slice z to a source position; for non-negative zz the int cast equals
			// floor, e.g. z = 7 at spacing ratio 0.2 gives 1.4, so slices 0,1,2,3 are used with
			// fraction 0.4.
			var zz = z * isoRes / im.VoxelSizeZ;
			var zsmall = (int)zz;
			var zmin = Math.Max(0, zsmall - 1);
			var zmax = Math.Min(im.NrOfVoxelsZ - 1, zsmall + 1);
			var zmax2 = Math.Min(im.NrOfVoxelsZ - 1, zsmall + 2);
			zz = zz - zsmall;

			for (var y = 0; y < isoIm.NrOfVoxelsY; y++)
			{
				for (var x = 0; x < isoIm.NrOfVoxelsX; x++)
				{
					var p0 = im[zmin, y, x];
					var p1 = im[zsmall, y, x];
					var p2 = im[zmax, y, x];
					var p3 = im[zmax2, y, x];

					// Same Catmull-Rom coefficients as getCatmullRomValue, computed inline.
					var a = -0.5 * p0 + 1.5 * p1 - 1.5 * p2 + 0.5 * p3;
					var b = p0 - 2.5 * p1 + 2 * p2 - 0.5 * p3;
					var c = -0.5 * p0 + 0.5 * p2;
					var d = p1;

					isoIm[z, y, x] = (int)Math.Max(0, Math.Min(65535, Math.Round(a * zz * zz * zz + b * zz * zz + c * zz + d)));
				}
			}
		});
		return isoIm;
	}

	public static ImageRWslices8 resamplingIso8_NearestNeighbor(this IImageVolume8bitSlices im)
	{
		// resamples ImageVolume to images with equal voxelsize in all three directions
		// keeps sizeX direction and resamples sizeY and sizeZ direction according to sizeX value
		var isoRes = im.VoxelSizeX;
		// The slice count is derived the same way as in the 16-bit version.
		var zDim = (int)Math.Round(im.NrOfVoxelsZ * im.VoxelSizeZ / isoRes);

		var isoIm = new ImageRWslices8(im.NrOfVoxelsX, im.NrOfVoxelsY, zDim, isoRes, im.VoxelSizeY, isoRes);

		System.Threading.Tasks.Parallel.For(0, isoIm.NrOfVoxelsZ, z =>
		{
			//defines sizeZ position in the original image
			double zz = z * isoRes / im.VoxelSizeZ;
			// Picks the nearest source slice by rounding, clamped to the valid range so that
			// rounding past the end reads the last slice; e.g. ratio 0.2 and z = 8 give 1.6 and
			// slice 2. Math.Round sends exact halves to the even slice.
			var zsmall = (int)Math.Max(0, Math.Min(im.NrOfVoxelsZ - 1, Math.Round(zz)));

			for (var y = 0; y < isoIm.NrOfVoxelsY; y++)
			{
				for (var x = 0; x < isoIm.NrOfVoxelsX; x++)
				{
					// puts corresponding image value in new image volume (no interpolation !)
					isoIm[z, y, x] = im[zsmall, y, x];
				}
			}
		});

		return isoIm;
	}
}
