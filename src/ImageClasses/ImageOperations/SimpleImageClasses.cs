/*
 * Extension methods for 8-bit and 16-bit slice-based image volumes, indexed as [z, y, x]. They
 * crop slabs and sub-volumes, compute volume-wide statistics, fill, clamp and replace values, copy
 * volumes, find label bounding boxes, reverse slice order, and give pointwise Laplacian and
 * gradient values. Most volume-wide loops run Parallel.For over z, and each iteration writes only
 * its own slice or its own element of a per-slice array (sums, minima, maxima, boxes), so no two
 * iterations share an element; the per-slice results are then combined sequentially. New volumes
 * are built with the source's dimensions and voxel sizes, either through the
 * newImageSlices8LikeThis / newImageSlices16LikeThis helpers or directly with the
 * ImageRWslices8/16 constructors; getVoi, the 16-bit Copy and newImageSlices16LikeThis also carry
 * over Intercept. Clear, the clamps, Replace and the two slice inversions modify the volume they
 * are given in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Interfaces;

using Geometry;
using System.Windows;
using System.Windows.Media.Media3D;


namespace ImageClasses
{
    public static partial class ImageVolumeUtilities
    {

        //****************************************************************************************************
        public static IImageVolume8bitSlices getSlab(this IImageVolume8bitSlices image, double[] zRangeMM)
        {
          // Converts the millimetre range to slice indices, widening outward: floor for the start
          // and ceiling for the end. With VoxelSizeZ 2.5 and range [3, 11], z0 = floor(1.2) = 1
          // and z1 = ceil(4.4) = 5, so the integer overload copies slices 1 to 4.
          int  z0 = (int)Math.Floor(zRangeMM[0] / image.VoxelSizeZ);
          int z1 = (int)Math.Ceiling(zRangeMM[1] / image.VoxelSizeZ);
            return getSlab(image, z0, z1);
        }

        //****************************************************************************************************
        public static IImageVolume8bitSlices getSlab(this IImageVolume8bitSlices image, int z0, int z1)
        {
            // The slice range is half-open [z0, z1), and clamping keeps both ends inside the
            // volume; for example, z0 = -3 and z1 = 500 on a 100-slice volume become 0 and 100.
            z0 = Math.Max(0, z0);
            z1 = Math.Min(image.NrOfVoxelsZ, z1);
            // The slab keeps the full x/y extent and all three voxel sizes; only its slice count
            // shrinks to z1 - z0.
            IImageVolume8bitSlices slabIm = new ImageRWslices8(
                image.NrOfVoxelsX, image.NrOfVoxelsY, z1 - z0,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

            // Output slice zz is read from source slice zz + z0; each iteration writes only its
            // own output slice, so the parallel writes never overlap.
            Parallel.For(0, slabIm.NrOfVoxelsZ,    zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        slabIm[zz, yy, xx] = image[zz + z0, yy, xx];
                    }
                }
            });
            return slabIm;
        }
        //****************************************************************************************************
        public static IImageVolume16bitSlices getVoi(this IImageVolume16bitSlices image, int x0, int x1, int y0, int y1, int z0, int z1)
        {
            // All three ranges are half-open and clamped to the volume, so the result is at most
            // the full volume. For example, x0 = 10 and x1 = 20 give an output width of 10, and
            // output x 0 maps to source x 10.
            x0 = Math.Max(0, x0);
            x1 = Math.Min(image.NrOfVoxelsX, x1);
            y0 = Math.Max(0, y0);
            y1 = Math.Min(image.NrOfVoxelsY, y1);
            z0 = Math.Max(0, z0);
            z1 = Math.Min(image.NrOfVoxelsZ, z1);

            IImageVolume16bitSlices slabIm = new ImageRWslices16(
                x1 - x0, y1 - y0, z1 - z0,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

            // Copying Intercept keeps the stored values of the sub-volume meaning the same as in
            // the source.
            slabIm.Intercept = image.Intercept;
            Parallel.For(0, slabIm.NrOfVoxelsZ, zz =>
              {
                  for (int yy = 0; yy < slabIm.NrOfVoxelsY; yy++)
                  {
                      for (int xx = 0; xx < slabIm.NrOfVoxelsX; xx++)
                      {
                          // The loops run over the output extents and shift each index by the
                          // clamped lower corner to address the source.
                          slabIm[zz, yy, xx] = image[zz + z0, yy + y0, xx + x0];
                      }
                  }
              });
            return slabIm;
        }
        //****************************************************************************************************
        public static double Mean(this IImageVolume16bitSlices image)
        {
            // Each slice gets its own sum and count slot, so the parallel iterations accumulate
            // without locks; the slots are added up after the loop.
            double[] sumV = new double[image.NrOfVoxelsZ];
            double[] sumN = new double[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
              {
                  for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                  {
                      for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                      {
                          sumV[zz] += image[zz, yy, xx];
                          // The voxel count is kept as a double so that the final division is done
                          // in floating point.
                          sumN[zz] += 1;
                      }
                  }
              });
            // finalize mean 
            double sumValue = sumV[0];
            // Sequential merge of the per-slice sums; it starts from slice 0 and adds the others.
            for (int zz = 1; zz < image.NrOfVoxelsZ; zz++)
            {
                sumValue += sumV[zz];
            }
            double sumNum = sumN[0];
            for (int zz = 1; zz < image.NrOfVoxelsZ; zz++)
            {
                sumNum += sumN[zz];
            }
            // The count is zero only when a slice has no voxels in x or y; in that case 0.0 is
            // returned instead of dividing by zero.
            if (sumNum > 0.0)
            {
                return (sumValue / sumNum);
            }
            return 0.0;

        }
        //****************************************************************************************************
        public static double MeanAboveThresh(this IImageVolume16bitSlices image, double thresh = 0.0)
        {
            // The same per-slice sum and count layout as Mean, but only voxels above the threshold
            // are counted.
            double[] sumV = new double[image.NrOfVoxelsZ];
            double[] sumN = new double[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
              {
                  for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                  {
                      for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                      {
                          int val = image[zz, yy, xx];
                          // The comparison is strict, so with the default threshold 0, zero-valued
                          // voxels are excluded. For example, values {0, 4, 8} give (4 + 8) / 2 =
                          // 6.
                          if (val > thresh)
                          {
                              sumV[zz] += val;
                              sumN[zz] += 1;
                          }
                      }
                  }
              });
            // finalize mean 
            double sumValue = sumV[0];
            for (int zz = 1; zz < image.NrOfVoxelsZ; zz++)
            {
                sumValue += sumV[zz];
            }
            double sumNum = sumN[0];
            for (int zz = 1; zz < image.NrOfVoxelsZ; zz++)
            {
                sumNum += sumN[zz];
            }
            // If no voxel exceeds the threshold, the result is 0.0, the same value as a true mean
            // of zero.
            if (sumNum > 0.0)
            {
                return (sumValue / sumNum);
            }
            return 0.0;
        }
        //****************************************************************************************************
        public static int Max(this IImageVolume16bitSlices image)
        {
            // One running maximum per slice, which the LINQ Max over the array merges after the
            // parallel pass.
            int[] maxZ = new int[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                // Starting at int.MinValue lets the first voxel of the slice replace it; a slice
                // with no voxels leaves this value in place.
                maxZ[zz] = int.MinValue;
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        int val = image[zz, yy, xx];
                        if (val > maxZ[zz])
                        {
                            maxZ[zz] = val;
                        }
                    }
                }
            });
            return maxZ.Max();
        }
        //****************************************************************************************************
        public static int Max(this IImageVolume8bitSlices image)
        {
            // The same per-slice maximum scheme as the 16-bit overload; the byte voxels are
            // widened to int.
            int[] maxZ = new int[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                maxZ[zz] = int.MinValue;
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        int val = image[zz, yy, xx];
                        if (val > maxZ[zz])
                        {
                            maxZ[zz] = val;
                        }
                    }
                }
            });
            return maxZ.Max();
        }
        //****************************************************************************************************
        public static int Min(this IImageVolume16bitSlices image)
        {
            // One running minimum per slice, starting at int.MaxValue so that any voxel replaces
            // it, merged by the LINQ Min.
            int[] minZ = new int[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                minZ[zz] = int.MaxValue;
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        int val = image[zz, yy, xx];
                        if (val < minZ[zz])
                        {
                            minZ[zz] = val;
                        }
                    }
                }
            });
            return minZ.Min();
        }        //****************************************************************************************************
        public static int Min(this IImageVolume8bitSlices image)
        {
            // The same per-slice minimum scheme as the 16-bit overload, applied to byte voxels.
            int[] minZ = new int[image.NrOfVoxelsZ];

            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                minZ[zz] = int.MaxValue;
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        int val = image[zz, yy, xx];
                        if (val < minZ[zz])
                        {
                            minZ[zz] = val;
                        }
                    }
                }
            });
            return minZ.Min();
        }
        //****************************************************************************************************
        public static void Clear(this IImageVolume16bitSlices image, int val = 0)
        {
            // MaxDegreeOfParallelism caps the fill at 8 slices at a time; every voxel receives
            // val.
            Parallel.For(0, image.NrOfVoxelsZ, new ParallelOptions { MaxDegreeOfParallelism = 8 }, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        image[zz, yy, xx] = val;
                    }
                }
            });
        }
        //****************************************************************************************************
        public static void Clear(this IImageVolume8bitSlices image, byte val = 0)
        {
            // The byte overload of the fill; it is also capped at 8 concurrent slices.
            Parallel.For(0, image.NrOfVoxelsZ, new ParallelOptions { MaxDegreeOfParallelism = 8 }, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        image[zz, yy, xx] = val;
                    }
                }
            });
        }
        //****************************************************************************************************
        public static void ClearZ(this IImageVolume8bitSlices image, int zz, byte val = 0)
        {
            // Fills the whole x/y plane of slice zz sequentially; zz is not range-checked here.
            for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                {
                    image[zz, yy, xx] = val;
                }
            }
        }

        //****************************************************************************************************
        public static void ClearY(this IImageVolume8bitSlices image, int yy, byte val = 0)
        {
            // Fills row yy in every slice, which is the x/z plane at that y.
            for (int zz = 0; zz < image.NrOfVoxelsZ; zz++)
            {
                for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                {
                    image[zz, yy, xx] = val;
                }
            }
        }
        //****************************************************************************************************
        public static void ClearX(this IImageVolume8bitSlices image, int xx, byte val = 0)
        {
            // Fills column xx in every slice and row, which is the y/z plane at that x.
            for (int zz = 0; zz < image.NrOfVoxelsZ; zz++)
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    image[zz, yy, xx] = val;
                }
            }
        }
        //****************************************************************************************************
        public static void clampUpper(this IImageVolume8bitSlices image, byte thresh)
        {
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        // Lowers every voxel above thresh to thresh. With thresh 200, 250 becomes
                        // 200 and 100 is unchanged.
                        image[zz, yy, xx] = Math.Min(image[zz, yy, xx], thresh);
                    }
                }
            });
        }
        //****************************************************************************************************
        public static void clampLower(this IImageVolume8bitSlices image, byte thresh)
        {
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        // Raises every voxel below thresh to thresh. With thresh 10, 3 becomes 10
                        // and 50 is unchanged.
                        image[zz, yy, xx] = Math.Max(image[zz, yy, xx], thresh);
                    }
                }
            });
        }
        //****************************************************************************************************
        public static void Replace(this IImageVolume8bitSlices image,  byte valOld, byte valNew)
        {
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        // Only exact matches are rewritten, in a single pass, so values written as
                        // valNew are never tested again.
                        if( image[zz, yy, xx] == valOld)
                        {
                            image[zz, yy, xx] = valNew;
                        }
                    }
                }
            });
        }
        //****************************************************************************************************
        public static void Replace(this IImageVolume16bitSlices image, int valOld, int valNew)
        {
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        // The int overload for 16-bit volumes, with the same exact-match rule.
                        if (image[zz, yy, xx] == valOld)
                        {
                            image[zz, yy, xx] = valNew;
                        }
                    }
                }
            });
        }
        //****************************************************************************************************
        public static IImageVolume8bitSlices clampTo8bit(this IImageVolume16bitSlices image)
        {
            // The result has the same dimensions and voxel sizes, but it is 8-bit and has no
            // Intercept.
            IImageVolume8bitSlices cpIm = image.newImageSlices8LikeThis();
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        // Values above 255 saturate at 255 instead of wrapping; for example, 300
                        // becomes 255 and 42 stays 42.
                        cpIm[zz, yy, xx] = (byte)Math.Min(255, image[zz, yy, xx]);
                    }
                }
            });
            return cpIm;
        }
        //****************************************************************************************************
        public static IntPoint3D[] getBB(this IImageVolume8bitSlices labelIm, byte[] labels, int marginPix = 0)
        {
            // Per-slice minimum and maximum corners; each parallel iteration scans one slice and
            // fills only its own entry.
            IntPoint3D[] bbmin = new IntPoint3D[labelIm.NrOfVoxelsZ];
            IntPoint3D[] bbmax = new IntPoint3D[labelIm.NrOfVoxelsZ];
            Parallel.For(0, labelIm.NrOfVoxelsZ, it =>
            {
                int xm, xM, ym, yM, zm, zM;
                // These centre values are placeholders; the first matching voxel overwrites all
                // six bounds through wasSet.
                xm = xM = labelIm.NrOfVoxelsX / 2;
                ym = yM = labelIm.NrOfVoxelsY / 2;
                zm = zM = labelIm.NrOfVoxelsZ / 2;
                bool wasSet = false;
                // This loop runs exactly once with z = it, so for a slice with hits, zm and zM
                // both end up equal to that slice index.
                for (int z = it; z <= it; z++)
                {
                    for (int y = 0; y < labelIm.NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < labelIm.NrOfVoxelsX; x++)
                        {
                            byte lab = labelIm[z, y, x];
                            // A voxel counts if it equals any entry in labels; a label listed
                            // twice only repeats the same bound update.
                            foreach (byte lb in labels)
                            {
                                if (lab == lb)
                                {
                                    if (!wasSet)
                                    {
                                        xm = x; ym = y; zm = z;
                                        xM = x; yM = y; zM = z;
                                        wasSet = true;
                                    }
                                    else
                                    {
                                        if (x < xm)
                                        {
                                            xm = x;
                                        }
                                        if (x > xM)
                                        {
                                            xM = x;
                                        }
                                        if (y < ym)
                                        {
                                            ym = y;
                                        }
                                        if (y > yM)
                                        {
                                            yM = y;
                                        }
                                        if (z < zm)
                                        {
                                            zm = z;
                                        }
                                        if (z > zM)
                                        {
                                            zM = z;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A slice with no hits gets an inverted box (min at int.MaxValue, max at
                // int.MinValue), so it never wins the merge below.
                bbmin[it] = wasSet ? new IntPoint3D(xm, ym, zm) : new IntPoint3D(int.MaxValue, int.MaxValue, int.MaxValue);
                bbmax[it] = wasSet ? new IntPoint3D(xM, yM, zM) : new IntPoint3D(int.MinValue, int.MinValue, int.MinValue);
            });
            // get the max over all slices
            IntPoint3D p0 = bbmin[0];
            // The merge starts from slice 0's box and takes the minimum of all minima and the
            // maximum of all maxima per axis; revisiting slice 0 in the loop changes nothing.
            IntPoint3D p1 = bbmax[0];
            for (int it = 0; it < labelIm.NrOfVoxelsZ; it++)
            {
                if (bbmin[it].x < p0.x)
                {
                    p0.x = bbmin[it].x;
                }
                if (bbmax[it].x > p1.x)
                {
                    p1.x = bbmax[it].x;
                }
                if (bbmin[it].y < p0.y)
                {
                    p0.y = bbmin[it].y;
                }
                if (bbmax[it].y > p1.y)
                {
                    p1.y = bbmax[it].y;
                }
                if (bbmin[it].z < p0.z)
                {
                    p0.z = bbmin[it].z;
                }
                if (bbmax[it].z > p1.z)
                {
                    p1.z = bbmax[it].z;
                }
            }
            // If no slice had a matching label, p0.x is still int.MaxValue, which exceeds p1.x, so
            // both corners collapse to the volume centre.
            if (p0.x > p1.x)
                p0 = p1 = new IntPoint3D(labelIm.NrOfVoxelsX / 2, labelIm.NrOfVoxelsY / 2, labelIm.NrOfVoxelsZ / 2);
            // add margin
            p1.x = Math.Min(labelIm.NrOfVoxelsX - 1, p1.x + marginPix);
            // The max corner is pushed out by marginPix and clamped to the last valid index on
            // each axis; the corners are inclusive voxel indices.
            p1.y = Math.Min(labelIm.NrOfVoxelsY - 1, p1.y + marginPix);
            p1.z = Math.Min(labelIm.NrOfVoxelsZ - 1, p1.z + marginPix);

            // The min corner is pulled in by marginPix and clamped at 0. For example, a box from x
            // 5 to 20 with margin 10 and width 25 becomes 0 to 24.
            p0.x = Math.Max(0, p0.x - marginPix);
            p0.y = Math.Max(0, p0.y - marginPix);
            p0.z = Math.Max(0, p0.z - marginPix);

            // Returns [min corner, max corner].
            return new IntPoint3D[] { p0, p1 };
        }
        //****************************************************************************************************
        public static double pointDist(this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp)
        {
            // Scales each index difference by its axis voxel size to get a physical offset, then
            // takes the Euclidean length. For example, a difference (2, 0, 1) with sizes (0.5,
            // 0.5, 3) gives (1, 0, 3) and a length of sqrt(10) ≈ 3.16.
            DoubleVector3D dd = new Geometry.DoubleVector3D(
                (double)(p.x - pp.x) * image.VoxelSizeX,
                (double)(p.y - pp.y) * image.VoxelSizeY,
                (double)(p.z - pp.z) * image.VoxelSizeZ);
            return dd.Length();
        }
        //****************************************************************************************************
        public static DoubleVector3D distVec(this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp)
        {
            // The same physically scaled offset as pointDist, pointing from pp to p, returned
            // without taking its length.
            return new Geometry.DoubleVector3D(
                (double)(p.x - pp.x) * image.VoxelSizeX,
                (double)(p.y - pp.y) * image.VoxelSizeY,
                (double)(p.z - pp.z) * image.VoxelSizeZ);
        }
        //****************************************************************************************************
        public static IImageVolume16bitSlices Copy(this IImageVolume16bitSlices image)
        {
            // The copy gets its dimensions, voxel sizes and Intercept from the helper, then the
            // voxels are copied slice by slice in parallel.
            IImageVolume16bitSlices cpIm = image.newImageSlices16LikeThis();
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        cpIm[zz, yy, xx] = image[zz, yy, xx];
                    }
                }
            });
            cpIm.Intercept = image.Intercept;
            return cpIm;
        }
        //****************************************************************************************************
        public static bool sliceHasNonZeroEntry(this IImageVolume8bitSlices image, int sliceNr)
        {
            // Returns as soon as a voxel above 0 is found; only an all-zero slice is scanned
            // completely.
            for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                {
                    if (image[sliceNr, yy, xx] > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        //****************************************************************************************************
        public static IImageVolume8bitSlices Copy(this IImageVolume8bitSlices image)
        {
            IImageVolume8bitSlices cpIm = image.newImageSlices8LikeThis();
            // Reads the raw per-slice 2D arrays of both volumes, so each slice is copied with one
            // Array.Copy instead of going through the indexer voxel by voxel.
            byte[][,] src = image.GetImageVolume(); // avoid function calls in loops
            byte[][,] dst = cpIm.GetImageVolume();

            Parallel.For(0, image.NrOfVoxelsZ, new ParallelOptions { MaxDegreeOfParallelism = 8 }, zz =>
            {
                // Array.Copy walks a 2D array in row-major order, so Y*X elements cover the whole
                // slice; this depends on the source and destination slices having the same shape,
                // which newImageSlices8LikeThis provides.
                Array.Copy(src[zz], dst[zz], image.NrOfVoxelsY * image.NrOfVoxelsX);
            });
            return cpIm;
        }
        //****************************************************************************************************
        public static void CopyTo(this IImageVolume8bitSlices image, IImageVolume8bitSlices otherIm)
        {
            // If the dimensions differ, the method returns without copying anything and gives the
            // caller no signal.
            if( !image.HasEqualDimensionsTo(otherIm))
            {
                return;
            }
            Parallel.For(0, image.NrOfVoxelsZ, zz =>
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        otherIm[zz, yy, xx] = image[zz, yy, xx];
                    }
                }
            });
        }

        //****************************************************************************************************
        public static bool CheckIfEqual(this IImageVolume16bitSlices image, IImageVolume16bitSlices otherIm)
        {
            // A sequential scan that stops at the first differing voxel; it iterates over this
            // image's extents and compares stored values only, not Intercept.
            for (int zz = 0; zz < image.NrOfVoxelsZ; zz++)
            {
                for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                    {
                        if (image[zz, yy, xx] != otherIm[zz, yy, xx])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        //****************************************************************************************************
        public static void invertSlicesByPointers(this IImageVolume16bitSlices image) 
        {
            // Only ImageRWslices16 instances are reordered; any other implementation is left
            // unchanged.
            if (image is ImageRWslices16)
            {
                // switch slices
                Int32 zdim = image.NrOfVoxelsZ;
                ImageRWslices16 imSlices = (image as ImageRWslices16);
                // All slice arrays are collected before any is written back, because writing in
                // place would overwrite slices that have not been read yet. For example, with zdim
                // 3, the slice from position 0 moves to position 2.
                UInt16[][,] zLayers = new UInt16[zdim][,];
                for (int layer = 0; layer < zdim; layer++)
                {
                    zLayers[layer] = imSlices.GetSlice(layer);
                }
                for (int layer = 0; layer < zdim; layer++)
                {
                    imSlices.SetSlice(zdim - 1 - layer, zLayers[layer]);
                }
            }
        }
        //****************************************************************************************************
        public static void invertSlices(this IImageVolume16bitSlices image)
        {
            // Like the method above, this acts only on ImageRWslices16, but it swaps voxel values
            // instead of moving whole slices.
            if (image is ImageRWslices16)
            {
                // switch slices
                Int32 zdim = image.NrOfVoxelsZ;
                // Iterates over the first half only, and each iteration swaps slice z with slice
                // zdim-1-z; the pairs are disjoint, so the parallel swaps do not interfere. With
                // zdim 5, the pairs are (0,4) and (1,3), and slice 2 stays in place.
                Parallel.For( 0, zdim/2, z =>
                {
                    // A per-iteration one-slice buffer holds slice z during the swap; its unit
                    // voxel sizes do not matter because it is only used for storage.
                    ImageRWslices16 layerTemp = new ImageRWslices16(
                        image.NrOfVoxelsX, image.NrOfVoxelsY, 1,
                        1.0, 1.0, 1.0, false);
                    for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                    {
                        for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                        {
                            layerTemp[0, yy, xx] = image[z, yy, xx];
                        }
                    }
                    for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                    {
                        for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                        {
                            image[z, yy, xx] = image[zdim-1-z, yy, xx];
                        }
                    }
                    for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
                    {
                        for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                        {
                            image[zdim - 1 - z, yy, xx] = layerTemp[0,yy,xx];
                        }
                    }
                });
            }
        }
        //****************************************************************************************************
        public static ImageRWfloat newFloatSlicesImageLikeThis(this IImageVolume image)
        {
            // Creates a float volume with the same dimensions and voxel sizes and sets imageType
            // on it; no voxel values are copied.
            return new ImageRWfloatSlices(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
               image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ)
            { imageType = ImageType.floatCubes };
        }
        //****************************************************************************************************
        public static ImageRWslices16 newImageSlices16LikeThis(this IImageVolume image)
        {
            // Creates an empty 16-bit volume with the source's geometry.
            ImageRWslices16 iim = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            // Intercept is carried over only when the source is itself a 16-bit slice volume;
            // otherwise it stays as the constructor sets it.
            if (image is IImageVolume16bitSlices)
            {
                iim.Intercept = (image as IImageVolume16bitSlices).Intercept;
            }
            return iim;
        }
        //****************************************************************************************************
        public static ImageRWslices8 copyOneSlice8(this IImageVolume8bitSlices image, int sliceNr)
        {
            // Builds a one-slice volume that keeps all of the source's voxel sizes, including z,
            // and copies slice sliceNr into its slice 0.
            ImageRWslices8 slice0 = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, 1,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                {
                    slice0[0, yy, xx] = image[sliceNr, yy, xx];
                }
            }
            return slice0;
        }
        //****************************************************************************************************
        public static ImageRWslices16 copyOneSlice16(this IImageVolume8bitSlices image, int sliceNr)
        {
            ImageRWslices16 slice0 = new ImageRWslices16(image.NrOfVoxelsX, image.NrOfVoxelsY, 1,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
            for (int yy = 0; yy < image.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < image.NrOfVoxelsX; xx++)
                {
                    // Widens each byte into the 16-bit slice, so the stored values stay in the
                    // range 0 to 255; no Intercept is set.
                    slice0[0, yy, xx] = (int)image[sliceNr, yy, xx];
                }
            }
            return slice0;
        }
        //****************************************************************************************************
        public static ImageRWslices8 newImageSlices8LikeThis(this IImageVolume image)
        {
            // Creates an empty 8-bit volume with the source's geometry; voxels are not copied.
            return new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ,
                image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
        }
        //****************************************************************************************************
        public static int GetLaplaceSimple(this IImageVolume16bitSlices image, IntPoint3D p)
        {
            return image.GetLaplaceSimple(p.x, p.y, p.z);
        }
        //****************************************************************************************************
        public static int GetLaplaceSimple(this IImageVolume16bitSlices image, int x, int y, int z)
        {
            // Voxels on any outer face, or outside the volume, return 0, because the six-neighbour
            // stencil would read past the edge.
            if (x <= 0 || x >= image.NrOfVoxelsX - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1 || z <= 0 || z >= image.NrOfVoxelsZ - 1)
            {
                return 0;
            }
            // The sum of the six face neighbours is divided by 6 in integer arithmetic, which
            // truncates, and the centre is then subtracted. The result is positive where the
            // centre is below its neighbours' mean: neighbours 10,10,10,10,10,11 give 61/6 = 10,
            // and with centre 7 the result is 3.
            return ((image[z, y, x - 1] + image[z, y, x + 1] + image[z, y - 1, x] + image[z, y + 1, x] + image[z - 1, y, x] + image[z + 1, y, x]) / 6 - image[z, y, x]);
        }
        //****************************************************************************************************
        public static int GetLaplaceSimpleClamped(this IImageVolume16bitSlices image, IntPoint3D p, int clampValHigh)
        {
            return image.GetLaplaceSimpleClamped(p.x, p.y, p.z, clampValHigh);
        }
        //****************************************************************************************************
        public static int GetLaplaceSimpleClamped(this IImageVolume16bitSlices image, int x, int y, int z, int clampValHigh)
        {
            // The same border rule as GetLaplaceSimple: voxels on any outer face return 0.
            if (x <= 0 || x >= image.NrOfVoxelsX - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1 || z <= 0 || z >= image.NrOfVoxelsZ - 1)
            {
                return 0;
            }
            // Each of the seven values is capped at clampValHigh before the same truncating
            // formula, which limits the effect of bright voxels. With a cap of 100, a centre of
            // 500 is treated as 100.
            return ((Math.Min(clampValHigh, image[z, y, x - 1]) + Math.Min(clampValHigh, image[z, y, x + 1]) +
                Math.Min(clampValHigh, image[z, y-1, x]) + Math.Min(clampValHigh, image[z, y+1, x]) +
                Math.Min(clampValHigh, image[z-1, y, x]) + Math.Min(clampValHigh, image[z+1, y, x])) / 6 - Math.Min(clampValHigh, image[z, y, x])  );
        }
        //****************************************************************************************************
        public static double GetGradMagNonMaxSuppressed(this IImageVolume16bitSlices image, IntPoint3D p, double minGradMag = 0.0)
        {
            return image.GetGradMagNonMaxSuppressed(p.x, p.y, p.z, minGradMag);
        }
        //****************************************************************************************************
        public static double GetGradMagNonMaxSuppressed(this IImageVolume16bitSlices image, int x, int y, int z, double minGradMag = 0.0)
        {
            // The gradient comes from GetGradVectorSimple; magnitudes at or below minGradMag
            // return 0 immediately.
            DoubleVector3D grad = image.GetGradVectorSimple(x, y, z);
            double gradMag = grad.Length();
            if (gradMag <= minGradMag)
            {
                return 0;
            }
            // else setup neighbours to test for
            double scale = Math.Max(Math.Max(Math.Abs(grad.x), Math.Abs(grad.y)), Math.Abs(grad.z));
            grad = grad / scale;
            IntPoint3D p = new IntPoint3D(x + grad.x, y + grad.y, z + grad.z);
            IntPoint3D pp = new IntPoint3D(x - grad.x, y - grad.y, z - grad.z);
            double gradMagTest;
            // If either neighbour along the gradient line has a strictly larger magnitude, this
            // voxel is not a local maximum and 0 is returned.
            if ((gradMagTest = image.GetGradVectorSimple(p).Length()) > gradMag)
            {
                return 0;
            }
            if ((gradMagTest = image.GetGradVectorSimple(pp).Length()) > gradMag)
            {
                return 0;
            }
            // After the second test, gradMagTest holds the magnitude at pp, so an exact tie with
            // that neighbour also returns 0.
            if (gradMagTest == gradMag)
            {
                return 0;
            }
            return gradMag;
        }
        //****************************************************************************************************
        public static DoubleVector3D GetMaxGradVectorSimpleClamped(this IImageVolume16bitSlices image, int x, int y, int z, int clampVal)
        {
            // Evaluates the clamped gradient at the voxel and at its six face neighbours and keeps
            // the longest one; boundary handling is left to GetGradVectorSimpleClamped.
            DoubleVector3D cc = image.GetGradVectorSimpleClamped(x, y, z, clampVal);
            DoubleVector3D cCand = image.GetGradVectorSimpleClamped(x - 1, y, z, clampVal);
            // Comparing squared lengths avoids square roots and gives the same ordering. Because
            // the test is strict, a tie keeps the earlier candidate, in the order centre, -x, +x,
            // -y, +y, -z, +z.
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            cCand = image.GetGradVectorSimpleClamped(x + 1, y, z, clampVal);
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            cCand = image.GetGradVectorSimpleClamped(x, y-1, z, clampVal);
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            cCand = image.GetGradVectorSimpleClamped(x , y+1, z, clampVal);
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            cCand = image.GetGradVectorSimpleClamped(x, y, z-1, clampVal);
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            cCand = image.GetGradVectorSimpleClamped(x, y, z+1, clampVal);
            if (cCand.LengthSquared() > cc.LengthSquared())
            {
                cc = cCand;
            }
            return cc;
        }

    }
}
