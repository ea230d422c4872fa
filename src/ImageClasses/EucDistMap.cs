/*
 * Computes Euclidean distance maps for image volumes indexed [z, y, x]: every voxel that passes
 * the threshold test gets its distance to the nearest voxel that fails it. Each overload marks
 * passing voxels with a large value in a LongIm whose other entries stay 0, runs phaseSaitoX and
 * then phaseSaitoY on each z slice in parallel, and stores squared in-slice distances. The 3D
 * overloads then run phaseSaitoZ in parallel over y, once all slices are done. The result is the
 * square root, rounded after multiplying by voxelDistScale for 16-bit outputs and left unscaled
 * for float outputs.
 */
using System;
using System.Threading.Tasks;

namespace ImageClasses
{
	/// <summary>
	/// Holds only static entry points, the LongIm work buffer and the integer helpers shared by the
	/// three Saito passes.
	/// </summary>
	public class EucDistMap
	{
		//<summary>
		//2D distance map, after the algorithm by Saito and Toriwaki.
		//</summary>
		public static ImageRWslices16 EucDist2D(Interfaces.IImageVolume16bitSlices isoIm, int threshold,
		                                        int threshSign = 1, bool boundaryVanishing = false, double voxelDistScale = 10.0)
		{
			// input is binary 2d image, 2 possible values, e.g. 0 and 255.
			LongIm distImLong = new ImageClasses.EucDistMap.LongIm(isoIm.NrOfVoxelsX, isoIm.NrOfVoxelsY,
			                                                        isoIm.NrOfVoxelsZ);
			// EucDist2D has no z pass, so each slice is an independent 2D map written straight
			// into this new image of the input's shape.
			ImageRWslices16 distImOut = ImageVolumeUtilities.newImageSlices16LikeThis(isoIm);

			// Marker for passing voxels; it exceeds xdim-1, so phaseSaitoX can tell it from any
			// distance measured inside a row.
			long maxDist = isoIm.NrOfVoxelsX + isoIm.NrOfVoxelsY + isoIm.NrOfVoxelsZ;

			//do slices in parallel:
			Parallel.For(0, distImLong.zdim, zz => {
				for (int yy = 0; yy < distImLong.ydim; yy++) {
					for (int xx=0; xx < distImLong.xdim; xx++) {
						// With threshSign 1 and threshold 128, a voxel of 200 gives 72 and is
						// marked; with threshSign -1, a voxel of 100 gives 28 and is marked. A
						// voxel equal to threshold is marked in both cases.
						if (((isoIm[zz, yy, xx] - threshold) * threshSign) >= 0) {
							distImLong[zz, yy, xx] = maxDist;
						}
					}
				}
				// Y must follow X because phaseSaitoY squares and combines the per-row distances
				// that phaseSaitoX leaves in the buffer.
				phaseSaitoX(distImLong, zz, boundaryVanishing);
				phaseSaitoY(distImLong, zz, boundaryVanishing);
				for (int yy = 0; yy < distImLong.ydim; yy++) {
					for (int xx=0; xx < distImLong.xdim; xx++) {
						// The buffer holds squared distances, so a voxel 3 columns and 4 rows from
						// background holds 25 and is written as sqrt(25) * 10 = 50.
						distImOut[zz, yy, xx] =
							(int)System.Math.Round(System.Math.Sqrt(distImLong[zz, yy, xx]) * voxelDistScale);
					}
				}
			});
			return distImOut;
		}

		//<summary>
		//Id. as above, except for the threshold sign: isoIm >= threshold
		//will be counted. Faster.
		//</summary>
		public static Interfaces.IImageVolume16bitSlices EucDist3D(Interfaces.IImageVolume8bitSlices isoIm,
		                                                           byte byteThresh, int threshSign = 1,
		                                                           bool boundaryVanishing = false,
		                                                           Interfaces.IImageVolume16bitSlices distImOut = null, double voxelDistScale = 10.0)
		{
			EucDistMap.LongIm distImLong = new ImageClasses.EucDistMap.LongIm(isoIm.NrOfVoxelsX, isoIm.NrOfVoxelsY,
			                                                                  isoIm.NrOfVoxelsZ);

			long maxDist = isoIm.NrOfVoxelsX + isoIm.NrOfVoxelsY + isoIm.NrOfVoxelsZ;

			//do slices in parallel:
			Parallel.For(0, distImLong.zdim, zz => {
				// A threshSign of zero counts as positive here, and with a negative sign the test
				// is strictly below byteThresh, so a voxel equal to it is not marked.
				if (threshSign >= 0) {
					for (int yy = 0; yy < distImLong.ydim; yy++) {
						for (int xx = 0; xx < distImLong.xdim; xx++) {
							if (isoIm[zz, yy, xx] >= byteThresh) {
								distImLong[zz, yy, xx] = maxDist;
							}
						}
					}
				} else {
					for (int yy = 0; yy < distImLong.ydim; yy++) {
						for (int xx = 0; xx < distImLong.xdim; xx++) {
							if (isoIm[zz, yy, xx] < byteThresh) {
								distImLong[zz, yy, xx] = maxDist;
							}
						}
					}
				}
				phaseSaitoX(distImLong, zz, boundaryVanishing);
				phaseSaitoY(distImLong, zz, boundaryVanishing);
			});

			// A caller-supplied image is overwritten in place and returned; only a null argument
			// allocates a new one.
			if (distImOut == null) {
				distImOut = ImageVolumeUtilities.newImageSlices16LikeThis(isoIm);
			}
			// Runs only after the slice loop has finished, since each column along z reads results
			// from every slice; different y values touch disjoint entries, so they can run
			// concurrently.
			Parallel.For(0, distImLong.ydim, yy => {
				phaseSaitoZ(distImLong, yy, distImOut, voxelDistScale, boundaryVanishing);
			});
			return distImOut;
		}

		//<summary>
		//Same as above (although it does not contain the boundary option), except
		//thresholding is on an interval state tranisiton: foreground in between
		//two thresholds.
		//</summary>
		public static Interfaces.IImageVolume16bitSlices EucDist3D(Interfaces.IImageVolume16bitSlices isoIm,
		                                                           int[] thresholdInterval,
		                                                           Interfaces.IImageVolume16bitSlices distImOut = null,
		                                                           double voxelDistScale = 10.0)
		{
			// This overload always runs without the boundary option.
			bool boundaryVanishing = false;
			EucDistMap.LongIm distImLong = new ImageClasses.EucDistMap.LongIm(isoIm.NrOfVoxelsX, isoIm.NrOfVoxelsY,
			                                                                  isoIm.NrOfVoxelsZ);

			long maxDist = isoIm.NrOfVoxelsX + isoIm.NrOfVoxelsY + isoIm.NrOfVoxelsZ;

			//do slices in parallel:
			Parallel.For(0, distImLong.zdim, zz => {
				for (int yy = 0; yy < distImLong.ydim; yy++) {
					for (int xx = 0; xx < distImLong.xdim; xx++) {
						// The interval is half-open: with {100, 200}, a voxel of 100 is marked and
						// a voxel of 200 is not.
						if ((isoIm[zz, yy, xx] >= thresholdInterval[0]) && (isoIm[zz, yy, xx] < thresholdInterval[1])) {
							distImLong[zz, yy, xx] = maxDist;
						}
					}
				}
				phaseSaitoX(distImLong, zz, boundaryVanishing);
				phaseSaitoY(distImLong, zz, boundaryVanishing);
			});

			if (distImOut == null) {
				distImOut = ImageVolumeUtilities.newImageSlices16LikeThis(isoIm);
			}
			Parallel.For(0, distImLong.ydim, yy => {
				phaseSaitoZ(distImLong, yy, distImOut, voxelDistScale, boundaryVanishing);
			});
			return distImOut;
		}

		public static ImageRWfloat EucDist3D(ImageRWfloat isoIm, float threshold, int threshSign = 1,
		                                     bool boundaryVanishing = false, ImageRWfloat distImOut = null)
		{
			EucDistMap.LongIm distImLong = new ImageClasses.EucDistMap.LongIm(isoIm.NrOfVoxelsX, isoIm.NrOfVoxelsY,
			                                                                  isoIm.NrOfVoxelsZ);

			long maxDist = isoIm.NrOfVoxelsX + isoIm.NrOfVoxelsY + isoIm.NrOfVoxelsZ;

			//do slices in parallel:
			Parallel.For(0, distImLong.zdim, zz => {
				for (int yy = 0; yy < distImLong.ydim; yy++) {
					for (int xx=0; xx < distImLong.xdim; xx++) {
						if ((( isoIm[zz, yy, xx] - threshold) * threshSign) >= 0) {
							distImLong[zz, yy, xx] = maxDist;
						}
					}
				}
				phaseSaitoX(distImLong, zz, boundaryVanishing);
				phaseSaitoY(distImLong, zz, boundaryVanishing);
			});

			if (distImOut == null) {
				// The float output is a new image shaped like the input unless one is passed in.
				distImOut = isoIm.newImageLikeThis();
			}
			Parallel.For(0, distImLong.ydim, yy => {
				phaseSaitoZ(distImLong, yy, distImOut, boundaryVanishing);
			});
			return distImOut;
		}

		public static Interfaces.IImageVolume16bitSlices EucDist3D(Interfaces.IImageVolume16bitSlices isoIm, int threshold,
		                                        int threshSign = 1, bool boundaryVanishing = false,
		                                        Interfaces.IImageVolume16bitSlices distImOut = null, double voxelDistScale = 10.0)
		{
			EucDistMap.LongIm distImLong = new ImageClasses.EucDistMap.LongIm(isoIm.NrOfVoxelsX, isoIm.NrOfVoxelsY,
			                                                                  isoIm.NrOfVoxelsZ);

			long maxDist = isoIm.NrOfVoxelsX + isoIm.NrOfVoxelsY + isoIm.NrOfVoxelsZ;

			//do slices in parallel:
			Parallel.For(0, distImLong.zdim, zz => {
				for (int yy = 0; yy < distImLong.ydim; yy++) {
					for (int xx=0; xx < distImLong.xdim; xx++) {
						if ((( isoIm[zz, yy, xx] - threshold) * threshSign) >= 0) {
							distImLong[zz, yy, xx] = maxDist;
						}
					}
				}
				phaseSaitoX(distImLong, zz, boundaryVanishing);
				phaseSaitoY(distImLong, zz, boundaryVanishing);
			});

			if (distImOut == null) {
				distImOut = ImageVolumeUtilities.newImageSlices16LikeThis(isoIm);
			}
			Parallel.For(0, distImLong.ydim, yy => {
				phaseSaitoZ(distImLong, yy, distImOut, voxelDistScale, boundaryVanishing);
			});
			return distImOut;
		}


		/// <summary>
		/// Work buffer of long values, one flat row-major array per z slice, so parallel workers on
		/// different slices write to separate arrays.
		/// </summary>
		public class LongIm
		{
			public int xdim, ydim, zdim;
			long[][] data;

			public LongIm(int xdim, int ydim, int zdim)
			{
				this.xdim = xdim;
				this.ydim = ydim;
				this.zdim = zdim;
				data = new long[zdim][];
				for (int zz=0; zz<zdim; zz++) {
					data[zz] = new long[xdim*ydim];
				}
			}

			public long this[long z, long y, long x] {
				// Row-major offset within the slice: y * xdim + x.
				get { return data[z][y*xdim + x]; }
				set { data[z][y*xdim + x] = value; }
			}
		}

		//<summary>
		//Distance along x, for every line of slice z. Modifies distIm in place.
		//</summary>
		public static void phaseSaitoX(LongIm distIm, int z, bool boundaryVanishing)
		{
			long tmp;
			// Turns each row's markers into the distance, in voxels and not yet squared, to the
			// nearest zero entry in that row.
			for (int lineNr = 0; lineNr < distIm.ydim; lineNr++) {
				if (boundaryVanishing) {
					// Zeroing both ends of the row makes the image edge count as background.
					distIm[z, lineNr, 0] = 0;
					distIm[z, lineNr, distIm.xdim-1] = 0;
				}
				//first pass up:
				for (int x = 1; x < distIm.xdim; x++) {
					// Forward pass: a marked entry becomes one more than its left neighbour. Row
					// [0, M, M, M, 0] becomes [0, 1, 2, 3, 0].
					if (distIm[z, lineNr, x] > 0) {
						distIm[z, lineNr, x] = 1L + distIm[z, lineNr, x - 1];
					}
				}
				//second pass down:
				for (int x = distIm.xdim - 2; x >= 0; x--) {
					// Backward pass takes the nearer zero on the right: [0, 1, 2, 3, 0] becomes
					// [0, 1, 2, 1, 0]. A row with no zero entry keeps values of M or more.
					tmp = distIm[z, lineNr, x + 1];
					if (tmp < distIm[z, lineNr, x]) {
						distIm[z, lineNr, x] = 1L + tmp;
					}
				}
			}
		}

		//<summary>
		//Algorithm 3 in Saito and Toriwaki article.
		//</summary>
		public static void phaseSaitoY(LongIm distIm, int z, bool boundaryVanishing)
		{
			// For each column, every output row becomes the minimum over rows i of (row - i)² +
			// g(i)², where g is the row distance left by phaseSaitoX, which gives the squared
			// in-slice distance.
			int ydim = distIm.ydim;
			// ss is a stack of rows whose parabola lies on the lower envelope; tt[q] is the first
			// row where ss[q] becomes the minimum. tt[0] stays 0.
			int[] ss = new int[ydim];
			long[] tt = new long[ydim];
			long[] lineSaitoF = new long[ydim];
			for (int xx = 0; xx < distIm.xdim; xx++) {
				int qq=0;
				ss[0] = 0;
				tt[0] = 0;
				if (boundaryVanishing) {
					distIm[z, 0, xx] = 0;
					distIm[z, ydim-1, xx] = 0;
				}
				// Pops every parabola that the new row u beats at the point where that parabola
				// would start to be the minimum.
				for (int u = 1; u < ydim; u++) {
					//while q >= 0 and F(t[q],s[q],x,y[q])>F(t[q],u,x,y[u]):
					while ((qq >= 0) && F(tt[qq], ss[qq], prod2(distIm[z, ss[qq], xx])) >
					       F(tt[qq], u, prod2(distIm[z, u, xx]))) {
						qq--;
					}
					// If every parabola was popped, u is the minimum from row 0 onward.
					if (qq < 0) {
						qq = 0;
						ss[0] = u;
					} else {
						// Sep gives the last row where the stacked parabola is still no higher.
						// For i = 0 and u = 2, both with g 0, Sep = 4 / 4 = 1, so u takes over at
						// w = 2.
						long w = 1L + Sep(ss[qq], u, prod2(distIm[z, ss[qq], xx]), prod2(distIm[z, u, xx]));
						// When w falls past the last row, u never becomes the minimum, so it is
						// not pushed.
						if (w < ydim) {
							qq++;
							ss[qq] = u;
							tt[qq] = w;
						}
					}
				} //line ydim-1, end
				// Walks rows from the bottom, reading the parabola on top of the stack and popping
				// it once its starting row tt[qq] has been reached.
				for (int uu = ydim - 1; uu >= 0; uu--) {
					lineSaitoF[uu] = F(uu, ss[qq], prod2(distIm[z, ss[qq], xx]));
					if (uu == tt[qq]) {
						qq--;
					}
				}
				// The results are buffered because the backward walk still reads the column's
				// original values at ss[qq].
				for (int uuu = 0; uuu < ydim; uuu++) {
					distIm[z, uuu, xx] = lineSaitoF[uuu];
				}
			}
		}
		
		private static void copyXYdist(LongIm distIm, int y, 
		                               Interfaces.IImageVolume16bitSlices distImOut, double voxelDistScale)
		{
			for (int z = 0; z < distIm.zdim; z++) {
				for (int x = 0; x < distIm.xdim; x++) {
					distImOut[z, y, x] =
						(int)System.Math.Round(System.Math.Sqrt(distIm[z, y, x]) * voxelDistScale);
				}
			}
		}

		//<summary>
		//At a given (x,y), this function modifies all z positions. 
		//</summary>
		private static void phaseSaitoZ(LongIm distIm, int y,
		                                Interfaces.IImageVolume16bitSlices distImOut,
		                                double voxelDistScale, bool boundaryVanishing)
		{
			// Same envelope scan as phaseSaitoY, along z for every x of row y, but the stored
			// values are already squared, so they are not passed through prod2.
			int zdim = distIm.zdim;
			int[] ss = new int[zdim];
			long[] tt = new long[zdim];
			long[] lineSaitoF = new long[zdim];
			for (int xx = 0; xx < distIm.xdim; xx++) {
				int qq=0;
				ss[0] = 0;
				tt[0] = 0;
				if (boundaryVanishing) {
					distIm[0, y, xx] = 0;
					distIm[zdim-1, y, xx] = 0;
				}
				for (int u = 1; u < zdim; u++) {
					//while q >= 0 and F(t[q],s[q],x,y[q])>F(t[q],u,x,y[u]):
					while ((qq >= 0) && F(tt[qq], ss[qq], distIm[ss[qq], y, xx]) >
					       F(tt[qq], u, distIm[u, y, xx])) {
						qq--;
					}
					if (qq < 0) {
						qq = 0;
						ss[0] = u;
					} else {
						long w = 1L + Sep(ss[qq], u, distIm[ss[qq], y, xx], distIm[u, y, xx]);
						if (w < zdim) {
							qq++;
							ss[qq] = u;
							tt[qq] = w;
						}
					}
				} //line zdim-1, end
				for (int uu = zdim - 1; uu >= 0; uu--) {
					lineSaitoF[uu] = F(uu, ss[qq], distIm[ss[qq], y, xx]);
					if (uu == tt[qq]) {
						qq--;
					}
				}
				// Only this pass writes the output; the square root is rounded after scaling.
				for (int uuu = 0; uuu < zdim; uuu++) {
					distImOut[uuu, y, xx] =
						(int)System.Math.Round(System.Math.Sqrt(lineSaitoF[uuu]) * voxelDistScale);
				}
			}
		}
		
		private static void phaseSaitoZ(LongIm distIm, int y,
		                                ImageRWfloat distImOut, bool boundaryVanishing)
		{
			// Float-output twin of the pass above; identical except for the final write.
			int zdim = distIm.zdim;
			int[] ss = new int[zdim];
			long[] tt = new long[zdim];
			long[] lineSaitoF = new long[zdim];
			for (int xx = 0; xx < distIm.xdim; xx++) {
				int qq=0;
				ss[0] = 0;
				tt[0] = 0;
				if (boundaryVanishing) {
					distIm[0, y, xx] = 0;
					distIm[zdim-1, y, xx] = 0;
				}
				for (int u = 1; u < zdim; u++) {
					while ((qq >= 0) && F(tt[qq], ss[qq], distIm[ss[qq], y, xx]) >
					       F(tt[qq], u, distIm[u, y, xx])) {
						qq--;
					}
					if (qq < 0) {
						qq = 0;
						ss[0] = u;
					} else {
						long w = 1L + Sep(ss[qq], u, distIm[ss[qq], y, xx], distIm[u, y, xx]);
						if (w < zdim) {
							qq++;
							ss[qq] = u;
							tt[qq] = w;
						}
					}
				} //line zdim-1, end
				for (int uu = zdim - 1; uu >= 0; uu--) {
					lineSaitoF[uu] = F(uu, ss[qq], distIm[ss[qq], y, xx]);
					if (uu == tt[qq]) {
						qq--;
					}
				}
				for (int uuu = 0; uuu < zdim; uuu++) {
					// Unscaled: the output is the plain distance in voxels.
					distImOut[uuu, y, xx] = (float)System.Math.Sqrt(lineSaitoF[uuu]);
				}
			}
		}


		/// <summary>
		/// Squares a value but leaves long.MaxValue unchanged, treating it as infinity.
		/// </summary>
		private static long prod2(long a)
		{
			if (a == long.MaxValue) {
				return a;
			} else {
				return a * a;
			}
		}

		/// <summary>
		/// Negates a value, leaving long.MaxValue unchanged.
		/// </summary>
		private static long opp(long a)
		{
			if (a == long.MaxValue) {
				return long.MaxValue;
			} else {
				return -a;
			}
		}

		/// <summary>
		/// Integer division that returns long.MaxValue for a zero divisor or a long.MaxValue
		/// dividend.
		/// </summary>
		private static long intdivint(long divid, long divis)
		{
			if (divis == 0) {
				return long.MaxValue;
			} else if (divid == long.MaxValue) {
				return long.MaxValue;
			} else {
				return divid / divis;
			}
		}

		/// <summary>
		/// Height of the parabola with apex at position i and offset gi2, evaluated at x.
		/// </summary>
		private static long F(long x, long i, long gi2)
		{
			return ((x - i) * (x - i)) + gi2;
		}

		/// <summary>
		/// Computes (u² - i² + gu2 - gi2) / (2(u - i)) with integer division, which is where the
		/// parabolas from i and u cross.
		/// </summary>
		private static long Sep(int i, int u, long gi2, long gu2)
		{
			return intdivint(u * u - i * i + gu2 + opp(gi2), 2 * (u - i));
		}
	}
}
