/*
 * Smooths 3D voxel volumes in place with separable binomial and 1,10,1 filters, computes simple
 * intensity gradients, converts between voxel indices, millimetres and raw or HU values, and tests
 * voxel neighbourhoods for extrema and borders. Volumes are indexed [z, y, x] throughout. The
 * composite smoothers chain per-axis passes, XY before Z, with each pass working on what the
 * previous one left. The parallel passes split work over z slices (XY passes) or y rows (Z
 * passes), so no two tasks write the same voxel. Neighbourhood tests scan a cube of half-width r
 * clipped to the volume, and gradients return a zero vector on the outer faces.
 */
using Interfaces;
using Geometry;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;

namespace ImageClasses
{
    public static partial class ImageVolumeUtilities
    {


        /// <summary>
        /// Forward-difference gradient: each component is the clamped value one voxel ahead on that
        /// axis minus the clamped centre value. Voxels on any face get the zero vector, which also
        /// keeps x + 1, y + 1 and z + 1 in range. Example with clampVal 500: centre 400 and x + 1
        /// neighbour 900 give v.x = 500 - 400 = 100.
        /// </summary>
        public static DoubleVector3D GradVectorOneSided(this IImageVolume16bitSlices image, int x, int y, int z, int clampVal)
        {
            DoubleVector3D v = new DoubleVector3D();
            if( x <= 0 || x >= image.NrOfVoxelsX - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1 || z <= 0 || z >= image.NrOfVoxelsZ - 1)
                return v;

            // The centre is capped once, so all three differences share the same capped baseline.
            int c = image[z, y, x];
            c = Math.Min(clampVal, c);

            v.x =  Math.Min(clampVal, image[z, y, x + 1]) - c;
            v.y =  Math.Min(clampVal, image[z, y + 1, x]) - c;
            v.z =  Math.Min(clampVal, image[z + 1, y, x]) - c;

            return v;
        }

        /// <summary>
        /// Central difference across two voxels, not halved. Every sample is capped at clampVal
        /// first, so all voxels brighter than clampVal look equal. Example with clampVal 1000: x +
        /// 1 holds 3000 and x - 1 holds 200, giving v.x = 1000 - 200 = 800 rather than 2800.
        /// </summary>
        public static DoubleVector3D GetGradVectorSimpleClamped(this IImageVolume16bitSlices image, int x, int y, int z, int clampVal)
        {
            DoubleVector3D v = new DoubleVector3D();
            // Zero vector on the outer face, where one of the ±1 neighbours would fall outside the
            // volume.
            if( x <= 0 || x >= image.NrOfVoxelsX - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1 || z <= 0 || z >= image.NrOfVoxelsZ - 1)
                return v;

            v.x =  Math.Min(clampVal, image[z, y, x + 1]) - Math.Min(clampVal, image[z, y, x - 1]);
            v.y =  Math.Min(clampVal, image[z, y + 1, x]) - Math.Min(clampVal, image[z, y - 1, x]);
            v.z =  Math.Min(clampVal, image[z + 1, y, x]) - Math.Min(clampVal, image[z - 1, y, x]);

            return v;
        }
        /// <summary>
        /// Point overload that unpacks p and gives the same result as the x, y, z form.
        /// </summary>
        public static DoubleVector3D GetGradVectorSimple(this IImageVolume16bitSlices image, IntPoint3D p)
        {
            return GetGradVectorSimple(image, p.x, p.y, p.z);
        }


        /// <summary>
        /// Unclamped central difference: each component is the next voxel minus the previous one on
        /// that axis, so a ramp rising 10 per voxel gives 20. Face voxels return the zero vector.
        /// </summary>
        public static DoubleVector3D GetGradVectorSimple(this IImageVolume16bitSlices image, int x, int y, int z)
        {
            DoubleVector3D v = new DoubleVector3D();
            if( x <= 0 || x >= image.NrOfVoxelsX - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1 || z <= 0 || z >= image.NrOfVoxelsZ - 1)
                return v;


            v.x = image[z, y, x + 1] - image[z, y, x - 1];
            v.y = image[z, y + 1, x] - image[z, y - 1, x];
            v.z = image[z + 1, y, x] - image[z - 1, y, x];

            return v;
        }

        /// <summary>
        /// Applies iter rounds of the in-place pairwise-average smoothing within each slice, then
        /// iter rounds along z. A non-positive iter returns before either pass, leaving the image
        /// unchanged.
        /// </summary>
        public static void smoothBinomialXYZ(this IImageVolume16bitSlices image, int iter)
        {
            if( iter <= 0 )
                return ;
            smoothBinomialXY(image ,iter) ;
            smoothBinomialZ(image ,iter) ;
        }

       /// <summary>
       /// Within each z slice, runs iter rounds along x on every row, then iter rounds along y on
       /// the whole slice, writing in place. A round is a forward sweep that averages each voxel
       /// with its not-yet-updated successor, then a backward sweep that averages it with its
       /// already-updated predecessor. For interior voxels this works out to about (a + 2b + c) /
       /// 4, with integer truncation at each step. Example on the row 0,4,0: forward gives 2,2,0
       /// and backward gives 2,2,1.
       /// </summary>
       public static void smoothBinomialXY(this IImageVolume16bitSlices image, int iter)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            // Progress lines are printed only for volumes with at least 100 slices.
            if( zdim >= 100 )
                System.Console.WriteLine("smoothBinomialXY iter " + iter);
            for( int z = 0 ; z < zdim ; z++ ) {
                for( int y = 0 ; y < ydim ; y++ ) {
                    for (int i=0; i < iter; i++) {
                        // Forward sweep: x stops at xdim - 2 so that x + 1 stays in range, and the
                        // last voxel is left for the backward sweep.
                        for (int x = 0; x < xdim - 1; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z, y, x + 1]) / 2;
                        }
                        // The backward sweep reads x - 1 before rewriting it, so each voxel is
                        // averaged with the forward-swept value of its predecessor. Voxel 0 keeps
                        // its forward-swept value.
                        for (int x = xdim - 1; x > 0; x--) {
                            image[z, y, x] = (image[z, y, x] + image[z, y, x - 1]) / 2;
                        }
                    }
                }
                // The y rounds run only after every row of this slice has finished its x rounds,
                // so y smoothing acts on x-smoothed data.
                for (int i = 0; i < iter; i++) {
                    for (int y = 0; y < ydim - 1; y++) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z, y + 1, x]) / 2;
                        }
                    }
                    for (int y = ydim - 1; y > 0; y--) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z, y - 1, x]) / 2;
                        }
                    }
                }
            }
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomialXY ... done ");
        }

        /// <summary>
        /// Same per-row forward and backward averaging as the x part of smoothBinomialXY, applied
        /// iter times to every row of every slice, with no y or z smoothing.
        /// </summary>
        public static void smoothBinomialX(this IImageVolume16bitSlices image, int iter)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            System.Console.WriteLine("smoothBinomialXY iter " + iter);
            for( int z = 0 ; z < zdim ; z++ ) {
                for (int y = 0; y < ydim; y++) {
                    for (int i = 0; i < iter; i++) {
                       for (int x = 0 ; x < xdim - 1 ; x++){
                        image[z, y, x] = (image[z, y, x] + image[z, y, x + 1] ) / 2;
                   }
                       for (int x = xdim- 1 ; x > 0 ; x--){
                        image[z, y, x] = (image[z, y, x] + image[z, y, x - 1] ) / 2;
                   }
               }
              }
           }
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomialXY ... done ");

        }

        /// <summary>
        /// Same forward and backward averaging as the y part of smoothBinomialXY. Each slice gets
        /// iter rounds, and each round sweeps the whole slice down and then up along y.
        /// </summary>
        public static void smoothBinomialY(this IImageVolume16bitSlices image, int iter)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomialXY iter " + iter);
            for( int z = 0 ; z < zdim ; z++ ) {
                for( int i=0; i < iter; i++) {
                    for (int y = 0; y < ydim - 1; y++) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z, y + 1, x]) / 2;
                        }
                    }
                    for (int y = ydim - 1; y > 0; y--) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z, y - 1, x]) / 2;
                        }
                    }
                }
            }
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomialXY ... done ");
           }

        /// <summary>
        /// Pairwise-average smoothing along z. Each round sweeps the whole volume from z = 0
        /// upward, averaging each slice with the next, then sweeps back down, averaging each slice
        /// with the previous one. Because each sweep spans all slices, the iteration loop is
        /// outermost here rather than per slice. With iter 0 or less the loop body never runs.
        /// </summary>
        public static void smoothBinomialZ(this IImageVolume16bitSlices image, int iter)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;

            for( int i=0; i < iter; i++) {
                for (int z = 0; z < zdim - 1; z++) {
                    for (int y = 0; y < ydim; y++) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z + 1, y, x]) / 2;
                        }
                    }
                }
                for (int z = zdim - 1; z > 0; z--) {
                    for (int y = 0; y < ydim; y++) {
                        for (int x = 0; x < xdim; x++) {
                            image[z, y, x] = (image[z, y, x] + image[z - 1, y, x]) / 2;
                        }
                    }
                }

            }
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomialZ ... done ");
        }

        /// <summary>
        /// Smooths the volume returned by Copy(image) with the 5-tap XY pass and then the 5-tap Z
        /// pass, and returns that volume. The passes themselves only touch whatever Copy returned,
        /// never the image argument directly.
        /// </summary>
        public static IImageVolume16bitSlices smoothBinomial5ParallelXYZ_copy(this IImageVolume16bitSlices image)
        {
            IImageVolume16bitSlices newImage = Copy(image);
            smoothBinomial5ParallelXY(newImage);
            smoothBinomial5ParallelZ(newImage);
            return newImage;
        }

        /// <summary>
        /// Approximates a 5×5×5 binomial filter as three separable [1,4,6,4,1]/16 passes, x and y
        /// per slice and then z, all in place. Prints the elapsed wall-clock milliseconds measured
        /// with DateTime.Now.
        /// </summary>
        public static void smoothBinomial5ParallelXYZ(this IImageVolume16bitSlices image)
        {
            DateTime start = System.DateTime.Now;
            smoothBinomial5ParallelXY(image);
            smoothBinomial5ParallelZ(image);
            System.Console.WriteLine("smoothBinomial5ParallelXYZ millisec " + (System.DateTime.Now - start).TotalMilliseconds);
        }

        /// <summary>
        /// One [1,4,6,4,1]/16 pass along x on every row, in place. The cast accepts only volumes
        /// whose runtime type is ImageRWslices16; any other implementation throws
        /// InvalidCastException. Slices are processed in parallel, and each row is written only by
        /// the task that owns its slice.
        /// </summary>
        public static void smoothBinomial5ParallelX(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial5ParallelX");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0; y < ydim ; ++y) {
                    // Results go to a row buffer and are copied back afterwards, so every tap
                    // reads unsmoothed neighbours. Writing in place would feed already-smoothed
                    // values into the voxels that follow.
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    // Edge voxels replicate the nearest in-range sample for missing taps; at x = 0
                    // the two taps to the left both read im[0]. Together the four edge formulas
                    // need xdim of at least 4 so that x + 2 and x - 2 stay in range. Example: the
                    // row 16,0,0,0 gives col[0] = (16 + 64 + 96 + 0 + 0) / 16 = 11.
                    col[x] = (ushort)((im[z,y,x] + 4 * im[z, y, x] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);

                    x = 1;
                    // At x = 1 only the x - 2 tap is missing, and it is replaced by im[0], the
                    // same value as the x - 1 tap.
                    col[x] = (ushort)((im[z, y, x - 1] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    x = xdim - 1;
                    // At the last voxel the two taps to the right repeat the voxel itself,
                    // mirroring the x = 0 case.
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x] + im[z, y, x]) / 16);

                    x = xdim - 2;
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 1]) / 16);

                    // Interior voxels use the full kernel. The weights sum to 16, so a constant
                    // row stays unchanged, and integer division truncates: 1,1,2,1,1 sums to 22
                    // and gives 1.
                    for (x = 2; x < xdim - 2; x++) {
                        col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    }
                    for (x = 0; x < xdim; x++) {
                        im[z, y, x] = col[x];
                    }

                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelX ... done ");

        }

        /// <summary>
        /// Per slice, runs a [1,4,6,4,1]/16 pass along x on every row, then the same pass along y
        /// on every column, both in place. Slices run in parallel and each task touches only its
        /// own slice, so the y pass reads x-smoothed values written by the same task. Requires an
        /// ImageRWslices16 at runtime and at least 4 voxels along x.
        /// </summary>
        public static void smoothBinomial5ParallelXY(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial5ParallelXY");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0 ; y < ydim ; y++) {
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    col[x] = (ushort)((im[z, y, x] + 4 * im[z, y, x] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);

                    x = 1;
                    col[x] = (ushort)((im[z, y, x - 1] + 4 * im[z, y, x - 1]  + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    x = xdim - 1;
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x] + im[z, y, x]) / 16);

                    x = xdim - 2;
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 1]) / 16);

                    for (x = 2; x < xdim - 2; x++) {
                        col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    }
                    for (x = 0; x < xdim; x++){
                        im[z, y, x] = col[x];
                    }
                }

                // The y pass clamps indices with Math.Max and Math.Min instead of using separate
                // edge formulas. This replicates the first and last rows just as the x pass does,
                // and it works for any ydim of at least 1. Example at y = 0: the y - 2 and y - 1
                // taps both read row 0.
                for (int x = 0; x < xdim; x++) {
                    // A fresh buffer for each column is filled completely before any write-back,
                    // so all of the column's taps see values from before this pass.
                    ushort[] row = new ushort[ydim];
                    for (int y = 0; y < ydim; y++)
                        row[y] = (ushort)((im[z, Math.Max(0, y - 2), x] + 4 * im[z, Math.Max(0, y - 1), x] + 6 * im[z, y, x] + 4 * im[z, Math.Min(ydim - 1, y + 1), x] + im[z, Math.Min(ydim - 1, y + 2), x]) / 16);
                    for (int y = 0; y < ydim; y++)
                        im[z, y, x] = row[y];
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelXY ... done ");

        }


        /// <summary>
        /// A [1,4,6,4,1]/16 pass along z, in place and parallel over y. The task for row y rewrites
        /// that row in every slice, so tasks never write the same voxel. Needs at least 4 slices,
        /// by the same edge-formula arithmetic as the x pass, and an ImageRWslices16 at runtime.
        /// </summary>
        public static void smoothBinomial5ParallelZ(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial5ParallelZ");
            
            Parallel.For(0, ydim, y => 
            {
                // One z buffer per task, reused for every x because each column refills all zdim
                // entries before copying them back.
                ushort[] col = new ushort[zdim];
               {
                   for (int x = 0; x < xdim ; ++x) {
                        int z = 0;
                        // Same edge replication as the x pass: slice 0 stands in for the missing
                        // slices below it, and the last slice for those above.
                        col[z] = (ushort)((im[z, y, x] + 4 * im[z, y, x] + 6 * im[z, y, x] + 4 * im[z + 1, y, x] + im[z + 2, y, x]) / 16);

                        z = 1;
                        col[z] = (ushort)((im[z - 1, y, x] + 4 * im[z - 1, y, x] + 6 * im[z, y, x] + 4 * im[z + 1, y, x] + im[z + 2, y, x]) / 16);
                        z = zdim - 1;
                        col[z] = (ushort)((im[z - 2, y, x] + 4 * im[z - 1, y, x] + 6 * im[z, y, x] + 4 * im[z, y, x] + im[z, y, x]) / 16);

                        z = zdim - 2;
                        col[z] = (ushort)((im[z - 2, y, x] + 4 * im[z - 1, y, x] + 6 * im[z, y, x] + 4 * im[z + 1, y, x] + im[z + 1, y, x]) / 16);

                        for (z = 2; z < zdim - 2; ++z) {
                            col[z] = (ushort)((im[z - 2, y, x] + 4 * im[z - 1, y, x] + 6 * im[z, y, x] + 4 * im[z + 1, y, x] + im[z + 2, y, x]) / 16);
                        }
                        for (z = 0; z < zdim; z++) {
                            im[z, y, x] = col[z];
                        }
                    }
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelZ ... done ");

        }

        /// <summary>
        /// 8-bit counterpart of the 16-bit composite: x and y per slice, then z, and prints the
        /// elapsed milliseconds.
        /// </summary>
        public static void smoothBinomial5ParallelXYZ(this IImageVolume8bitSlices image)
        {
            DateTime start = System.DateTime.Now;
            smoothBinomial5ParallelXY(image);
            smoothBinomial5ParallelZ(image);
 
            System.Console.WriteLine("smoothBinomial5ParallelXYZ millisec " + (System.DateTime.Now - start).TotalMilliseconds);
        }

        /// <summary>
        /// 8-bit [1,4,6,4,1]/16 x-then-y pass per slice, with the same edge replication and
        /// buffering as the 16-bit version, working on the interface directly without a cast.
        /// Results are buffered as ushort and cast to byte on write-back. Because the weights sum
        /// to 16, inputs from 0 to 255 give results of at most 255.
        /// </summary>
        public static void smoothBinomial5ParallelXY(this IImageVolume8bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            IImageVolume8bitSlices im = image;
            System.Console.WriteLine("smoothBinomial5ParallelXY");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0; y < ydim ; ++y) {
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    col[x] = (ushort)((im[z, y, x] + 4 * im[z, y, x] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);

                    x = 1;
                    col[x] = (ushort)((im[z, y, x - 1] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    x = xdim - 1;
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x] + im[z, y, x]) / 16);

                    x = xdim - 2;
                    col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 1]) / 16);

                    for (x = 2; x < xdim - 2; x++) {
                        col[x] = (ushort)((im[z, y, x - 2] + 4 * im[z, y, x - 1] + 6 * im[z, y, x] + 4 * im[z, y, x + 1] + im[z, y, x + 2]) / 16);
                    }
                    for (x = 0; x < xdim; x++) {
                        im[z, y, x] = (byte)col[x];
                    }

                }
                for (int x = 0; x < xdim; x++) {
                    ushort[] row = new ushort[ydim];
                    for (int y = 0; y < ydim; y++)
                        row[y] = (ushort)((im[z, Math.Max(0, y - 2), x] + 4 * im[z, Math.Max(0, y - 1), x] + 6 * im[z, y, x] + 4 * im[z, Math.Min(ydim - 1, y + 1), x] + im[z, Math.Min(ydim - 1, y + 2), x]) / 16);
                    for (int y = 0; y < ydim; y++)
                        im[z, y, x] = (byte)row[y];
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelXY ... done ");

        }

         /// <summary>
         /// 8-bit z pass that bypasses the indexer. Each slice array from GetSlice is pinned with a
         /// GCHandle so that its address stays fixed while parallel tasks read and write it through
         /// raw byte pointers. Each slice is treated as a flat byte array with x varying fastest,
         /// so voxel (x, y) sits at y * xdim + x. Requires an ImageRWslices8 at runtime, at least 4
         /// slices, and compilation with unsafe code enabled.
         /// </summary>
         public unsafe static void smoothBinomial5ParallelZ(this IImageVolume8bitSlices image)
        {
            ImageRWslices8 im = (ImageRWslices8)image;

            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            System.Console.WriteLine("smoothBinomial5ParallelZ");
           


            IntPtr[] slicePointers = new IntPtr[zdim];
            GCHandle[] slices = new GCHandle[zdim];
            for (int z = 0; z < zdim; ++z) {
                // Pinned handles must be released. The finally block below frees all zdim of them
                // once the parallel loop ends, whether or not it throws.
                slices[z] = GCHandle.Alloc(im.GetSlice(z), GCHandleType.Pinned);
                slicePointers[z] = slices[z].AddrOfPinnedObject();
            }

            try {
            // Parallel over y: the task for row yy touches only offsets yy * xdim through yy *
            // xdim + xdim - 1 in each slice, so tasks write disjoint bytes.
            Parallel.For(0, ydim, yy =>
                {
                    unsafe {
                        ushort[] col = new ushort[zdim];
                        for (int x = 0; x < xdim; ++x) {
                            int idx = yy * xdim + x;
                            int z = 0;
                            // Same replicated-edge [1,4,6,4,1] formulas as the indexer-based z
                            // pass, here reading slice z through its pinned pointer at offset idx.
                            col[z] = (ushort)((((byte*)slicePointers[z])[idx] + 4 * ((byte*)slicePointers[z])[idx] + 6 * ((byte*)slicePointers[z])[idx] + 4 *
                                                        ((byte*)slicePointers[z + 1])[idx] + ((byte*)slicePointers[z + 2])[idx]) / 16);

                            z = 1;
                            col[z] = (ushort)((((byte*)slicePointers[z - 1])[idx] + 4 * ((byte*)slicePointers[z - 1])[idx] + 6 * ((byte*)slicePointers[z])[idx] + 4 *
                                                        ((byte*)slicePointers[z + 1])[idx] + ((byte*)slicePointers[z + 2])[idx]) / 16);
                            z = zdim - 1;
                            col[z] = (ushort)((((byte*)slicePointers[z - 2])[idx] + 4 * ((byte*)slicePointers[z - 1])[idx] + 6 * ((byte*)slicePointers[z])[idx] + 4 *
                                                        ((byte*)slicePointers[z])[idx] + ((byte*)slicePointers[z])[idx]) / 16);

                            z = zdim - 2;
                            col[z] = (ushort)((((byte*)slicePointers[z - 2])[idx] + 4 * ((byte*)slicePointers[z - 1])[idx] + 6 * ((byte*)slicePointers[z])[idx] + 4 *
                                                        ((byte*)slicePointers[z + 1])[idx] + ((byte*)slicePointers[z + 1])[idx]) / 16);
                            for (z = 2; z < zdim - 2; ++z) {
                                col[z] = (ushort)((((byte*)slicePointers[z - 2])[idx] + 4 * ((byte*)slicePointers[z - 1])[idx] + 6 * ((byte*)slicePointers[z])[idx] + 4 *
                                                                    ((byte*)slicePointers[z + 1])[idx] + ((byte*)slicePointers[z + 2])[idx]) / 16);
                            }
                            // Write-back happens only after the whole column is computed, so no
                            // tap reads a value already smoothed in this pass.
                            for (z = 0; z < zdim; ++z) {
                                ((byte*)slicePointers[z])[idx] = (byte)col[z];
                            }
                        }

                    }
                });
            }
            finally {
                for (int i = 0; i < zdim; i++)
                    slices[i].Free();
            }

            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelZ ... done ");
        }
           

        /// <summary>
        /// [1,2,1]/4 smoothing along x and y per slice, then along z, all in place, and prints the
        /// elapsed milliseconds.
        /// </summary>
        public static void smoothBinomial3ParallelXYZ(this IImageVolume16bitSlices image)
        {
            DateTime start = System.DateTime.Now;
            smoothBinomial3ParallelXY(image);
            smoothBinomial3ParallelZ(image);
          ;
            System.Console.WriteLine("smoothBinomial3ParallelXYZ millisec " + (System.DateTime.Now - start).TotalMilliseconds);
        }



        /// <summary>
        /// [1,2,1]/4 pass along x on every row, in place through a row buffer, and parallel over
        /// slices. Missing taps at the ends repeat the edge voxel, so a row starting 8,0 gives (8 +
        /// 16 + 0) / 4 = 6 at x = 0. Needs at least 2 voxels along x and an ImageRWslices16 at
        /// runtime.
        /// </summary>
        public static void smoothBinomial3ParallelX(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial3ParallelX");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0; y < ydim ; ++y) {
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    col[x] = (ushort)((im[z, y, x] + 2 * im[z, y, x] + im[z, y, x + 1]) / 4);
                    x = xdim - 1;
                    col[x] = (ushort)((im[z, y, x - 1] + 2 * im[z, y, x] + im[z, y, x]) / 4);
                    for (x = 1; x < xdim - 1; x++) {
                        col[x] = (ushort)((im[z, y, x - 1] + 2 * im[z, y, x] + im[z, y, x + 1]) / 4);
                    }
                    for (x = 0; x < xdim; x++) {
                        im[z, y, x] = col[x];
                    }

                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial5ParallelX ... done ");

        }

        /// <summary>
        /// Per slice, runs the [1,2,1]/4 pass along x on every row, then along y on every column,
        /// with y indices clamped to replicate the edge rows. Each parallel task owns one slice.
        /// </summary>
        public static void smoothBinomial3ParallelXY(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial3ParallelXY");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0; y < ydim ; ++y) {
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    col[x] = (ushort)((im[z, y, x] + 2 * im[z, y, x] + im[z, y, x + 1]) / 4);
                    x = xdim - 1;
                    col[x] = (ushort)((im[z, y, x - 1] + 2 * im[z, y, x] + im[z, y, x]) / 4);
                    for (x = 1; x < xdim - 1; x++){
                        col[x] = (ushort)((im[z, y, x - 1] + 2 * im[z, y, x] + im[z, y, x + 1]) / 4);
                    }
                    for (x = 0; x < xdim; x++){
                        im[z, y, x] = col[x];
                    }
                }

                for (int x = 0; x < xdim; x++) {
                    ushort[] row = new ushort[ydim];
                    for (int y = 0; y < ydim; y++)
                        row[y] = (ushort)((im[z, Math.Max(0, y - 1), x] + 2 * im[z, y, x] + im[z, Math.Min(ydim - 1, y + 1), x]) / 4);
                    for (int y = 0; y < ydim; y++)
                        im[z, y, x] = row[y];
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial3ParallelXY ... done ");

        }

        /// <summary>
        /// Light smoothing with weights 1,10,1 over 12, along x and then y within each slice, in
        /// place and parallel over slices. The centre keeps most of its value: the row 0,12,0
        /// becomes 1,10,1. Edge taps repeat the edge voxel, and a constant row stays constant
        /// because the weights sum to 12.
        /// </summary>
        public static void smooth11XY(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smooth11XY");
            Parallel.For(0, zdim, z =>
            {
                for (int y = 0; y < ydim ; ++y) {
                    ushort[] col = new ushort[xdim];

                    int x = 0;
                    col[x] = (ushort)((im[z, y, x] + 10 * im[z, y, x] + im[z, y, x + 1]) / 12);
                    x = xdim - 1;
                    col[x] = (ushort)((im[z, y, x - 1] + 10 * im[z, y, x] + im[z, y, x]) / 12);
                    for (x = 1; x < xdim - 1; x++) {
                        col[x] = (ushort)((im[z, y, x - 1] + 10 * im[z, y, x] + im[z, y, x + 1]) / 12);
                    }
                    for (x = 0; x < xdim; x++) {
                        im[z, y, x] = col[x];
                    }

                }
                for (int x = 0; x < xdim; x++) {
                    ushort[] row = new ushort[ydim];
                    for (int y = 0; y < ydim; y++)
                        row[y] = (ushort)((im[z, Math.Max(0, y - 1), x] + 10 * im[z, y, x] + im[z, Math.Min(ydim - 1, y + 1), x]) / 12);
                    for (int y = 0; y < ydim; y++)
                        im[z, y, x] = row[y];
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smooth11XY ... done ");

        }

        /// <summary>
        /// [1,2,1]/4 pass along z, in place and parallel over y rows. The first and last slices are
        /// repeated for their missing taps, so at least 2 slices are needed.
        /// </summary>
        public static void smoothBinomial3ParallelZ(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smoothBinomial3ParallelZ");

            Parallel.For(0, ydim, y =>
            {
                ushort[] col = new ushort[zdim];
                {
                    for (int x = 0; x < xdim ; ++x) {
                        int z = 0;
                        col[z] = (ushort)((im[z, y, x] + 2 * im[z, y, x] + im[z + 1, y, x]) / 4);
                        z = zdim - 1;
                        col[z] = (ushort)((im[z - 1, y, x] + 2 * im[z, y, x] + im[z, y, x]) / 4);
                        for (z = 1; z < zdim - 1; ++z) {
                            col[z] = (ushort)((im[z - 1, y, x] + 2 * im[z, y, x] + im[z + 1, y, x]) / 4);
                        }
                        for (z = 0; z < zdim; z++) {
                            im[z, y, x] = col[z];
                        }
                    }
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smoothBinomial3ParallelZ ... done ");

        }
        /// <summary>
        /// Pass along z with weights 1,10,1 over 12, structured like smoothBinomial3ParallelZ:
        /// parallel over y, with one z buffer per task reused for each x.
        /// </summary>
        public static void smooth11Z(this IImageVolume16bitSlices image)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;
            ImageRWslices16 im = (ImageRWslices16)image;
            System.Console.WriteLine("smooth11Z");

            Parallel.For(0, ydim, y =>
            {
                ushort[] col = new ushort[zdim];
                {
                    for (int x = 0; x < xdim ; ++x) {
                        int z = 0;
                        col[z] = (ushort)((im[z, y, x] + 10* im[z, y, x] + im[z + 1, y, x]) / 12);
                        z = zdim - 1;
                        col[z] = (ushort)((im[z - 1, y, x] + 10 * im[z, y, x] + im[z, y, x]) / 12);
                        for (z = 1; z < zdim - 1; ++z) {
                            col[z] = (ushort)((im[z - 1, y, x] + 10 * im[z, y, x] + im[z + 1, y, x]) / 12);
                        }
                        for (z = 0; z < zdim; z++) {
                            im[z, y, x] = col[z];
                        }
                    }
                }
            });
            if (zdim >= 100)
                System.Console.WriteLine("smooth11Z ... done ");

        }

        /// <summary>
        /// Converts an HU value to the stored raw value by subtracting Intercept and rounding; no
        /// slope is applied. Example with Intercept -1024: 40 HU gives 1064. Math.Round rounds
        /// halves to even, so with Intercept 0 the value 2.5 becomes 2.
        /// </summary>
        public static int toRawVal(this IImageVolume16bitSlices image, double HUval)
        {
            return (int)Math.Round(HUval - image.Intercept);
        }

        /// <summary>
        /// Inverse of toRawVal: adds Intercept back, so with Intercept -1024 a raw 1064 gives 40.
        /// </summary>
        public static double toHUVal(this IImageVolume16bitSlices image, int rawVal)
        {
            return rawVal + image.Intercept;
        }

        /// <summary>
        /// Clamps each coordinate into 0..N-1 on its axis. With 512 voxels along x, -3 becomes 0
        /// and 600 becomes 511.
        /// </summary>
        public static IntPoint3D clampPos(this IImageVolume image, int x, int y, int z)
        {
            return new IntPoint3D(Math.Min(Math.Max(0, x), image.NrOfVoxelsX - 1),
                                  Math.Min(Math.Max(0, y), image.NrOfVoxelsY - 1),
                                  Math.Min(Math.Max(0, z), image.NrOfVoxelsZ - 1));
        }

        /// <summary>
        /// Point form of clampPos, with the same clamping.
        /// </summary>
        public static IntPoint3D clampPos(this IImageVolume image,  IntPoint3D p)
        {
            return new IntPoint3D(Math.Min(Math.Max(0, p.x), image.NrOfVoxelsX - 1),
                                  Math.Min(Math.Max(0, p.y), image.NrOfVoxelsY - 1),
                                  Math.Min(Math.Max(0, p.z), image.NrOfVoxelsZ - 1));
        }

        /// <summary>
        /// Scales voxel indices by the voxel size on each axis. No origin offset is added, so voxel
        /// (0,0,0) maps to (0,0,0) mm. Example: x = 10 with VoxelSizeX 0.5 gives 5 mm.
        /// </summary>
        public static DoublePoint3D toMM(this IImageVolume image, int x, int y, int z)
        {
            return new DoublePoint3D(x * image.VoxelSizeX, y * image.VoxelSizeY, z * image.VoxelSizeZ);
        }

        public static DoublePoint3D toMM(this IImageVolume image, IntPoint3D p)
        {
            return new DoublePoint3D(p.x * image.VoxelSizeX, p.y * image.VoxelSizeY, p.z * image.VoxelSizeZ);
        }

        /// <summary>
        /// Same scaling, for fractional voxel coordinates.
        /// </summary>
        public static DoublePoint3D toMM(this IImageVolume image, DoublePoint3D p)
        {
            return new DoublePoint3D(p.x * image.VoxelSizeX, p.y * image.VoxelSizeY, p.z * image.VoxelSizeZ);
        }

        /// <summary>
        /// Divides millimetres by the voxel size on each axis. How the fractional quotients become
        /// integers depends on the IntPoint3D constructor.
        /// </summary>
        public static IntPoint3D toVox(this IImageVolume image, DoublePoint3D p)
        {
            return new IntPoint3D(p.x / image.VoxelSizeX, p.y / image.VoxelSizeY, p.z / image.VoxelSizeZ);
        }
           

        /// <summary>
        /// Size of the volume in millimetres, counted as whole voxels times voxel size: 512 voxels
        /// of 0.5 mm give 256.
        /// </summary>
        public static DoublePoint3D extentMM(this IImageVolume image)
        {
            return new DoublePoint3D(image.NrOfVoxelsX * image.VoxelSizeX, image.NrOfVoxelsY * image.VoxelSizeY, image.NrOfVoxelsZ * image.VoxelSizeZ);
        }

        /// <summary>
        /// Lists every voxel in the cube of half-width r around p, clipped to the volume, except p
        /// itself. With r = 1 that is 26 points for an interior voxel and fewer at the faces, for
        /// example 7 at a corner; in general up to (2r + 1)^3 - 1. Points are ordered with z
        /// outermost, then y, then x.
        /// </summary>
        public static List<IntPoint3D> neighbors26(this IImageVolume8bitSlices image, IntPoint3D p, int r = 1)
        {
            List<IntPoint3D> neighbors = new List<IntPoint3D>();
            IntPoint3D np = p;
            for (np.z = Math.Max(0, p.z - r); np.z <= Math.Min(image.NrOfVoxelsZ - 1, p.z + r); np.z++)
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        // Only the centre is skipped; every other clipped position is added.
                        if (np.x != p.x || np.y != p.y || np.z != p.z)
                            neighbors.Add(np);
                    }
            return neighbors;
        }
        /// <summary>
        /// True when p is non-zero and no voxel in the clipped cube around p is strictly greater.
        /// Ties do not disqualify, so every voxel of a flat non-zero plateau counts as a maximum,
        /// while zero voxels never do.
        /// </summary>
        public static bool isLocalMax(this IImageVolume16bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return false;
            IntPoint3D np = p;
            for (np.z = Math.Max(0, p.z - r); np.z <= Math.Min(image.NrOfVoxelsZ - 1, p.z + r); np.z++)
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        // The cube includes p itself, which never fails the strict comparison.
                        if (image[np.z, np.y, np.x] > val)
                            return false;
                    }
            return true;
        }
        /// <summary>
        /// Same test as isLocalMax, but only over the square in slice p.z, since z is never varied.
        /// </summary>
        public static bool isLocalMaxInSlice(this IImageVolume16bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return false;
            IntPoint3D np = p;
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        if (image[np.z, np.y, np.x] > val)
                            return false;
                    }
            return true;
        }

        /// <summary>
        /// True when no voxel in the clipped square of slice p.z is strictly smaller than p. A zero
        /// voxel is reported as a minimum without scanning.
        /// </summary>
        public static bool isLocalMinInSlice(this IImageVolume16bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return true ;
            IntPoint3D np = p;

                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        if (image[np.z, np.y, np.x] < val)
                            return false;
                    }
            return true;
        }

        /// <summary>
        /// 3D form of isLocalMinInSlice: a zero voxel returns true at once; otherwise any strictly
        /// smaller voxel in the clipped cube returns false.
        /// </summary>
        public static bool isLocalMin(this IImageVolume16bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return true;
            IntPoint3D np = p;

            for (np.z = Math.Max(0, p.z - r); np.z <= Math.Min(image.NrOfVoxelsZ - 1, p.z + r); np.z++)
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        if (image[np.z, np.y, np.x] < val)
                            return false;
                    }
            return true;
        }
        /// <summary>
        /// Coordinate overload that wraps x, y, z in an IntPoint3D.
        /// </summary>
        public static bool hasLowerNeighbors(this IImageVolume16bitSlices image, int x, int y, int z, int r = 1)
        {
            return hasLowerNeighbors(image, new IntPoint3D(x, y, z), r );
        }
    
         /// <summary>
         /// True as soon as any voxel in the clipped cube is strictly smaller than p; a zero voxel
         /// returns false without scanning. For the same p and r this is always the negation of
         /// isLocalMin, including at zero voxels.
         /// </summary>
         public static bool hasLowerNeighbors(this IImageVolume16bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return false;
            IntPoint3D np = p;

            for (np.z = Math.Max(0, p.z - r); np.z <= Math.Min(image.NrOfVoxelsZ - 1, p.z + r); np.z++)
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        if (image[np.z, np.y, np.x] < val)
                            return true ;
                    }
            return false;
        }

        public static bool hasLowerNeighbors(this IImageVolume8bitSlices image, int x, int y, int z, int r = 1)
        {
            return hasLowerNeighbors(image, new IntPoint3D(x, y, z), r);
        }

         /// <summary>
         /// 8-bit version, with the same logic as the 16-bit one.
         /// </summary>
         public static bool hasLowerNeighbors(this IImageVolume8bitSlices image, IntPoint3D p, int r = 1)
        {
            int val = image[p.z, p.y, p.x];
            if (val == 0)
                return false;
            IntPoint3D np = p;

            for (np.z = Math.Max(0, p.z - r); np.z <= Math.Min(image.NrOfVoxelsZ - 1, p.z + r); np.z++)
                for (np.y = Math.Max(0, p.y - r); np.y <= Math.Min(image.NrOfVoxelsY - 1, p.y + r); np.y++)
                    for (np.x = Math.Max(0, p.x - r); np.x <= Math.Min(image.NrOfVoxelsX - 1, p.x + r); np.x++) {
                        if (image[np.z, np.y, np.x] < val)
                            return true ;
                    }
            return false;
        }

        /// <summary>
        /// Reads the voxel nearest to p inside the volume by clamping each coordinate, so
        /// out-of-range points repeat the edge value; for example, z = -2 reads slice 0.
        /// </summary>
        public static byte boundaryClampedValue(this IImageVolume8bitSlices im8, IntPoint3D p)
        {
            return im8[Math.Min(im8.NrOfVoxelsZ - 1, Math.Max(0, p.z)), Math.Min(im8.NrOfVoxelsY - 1, Math.Max(0, p.y)), Math.Min(im8.NrOfVoxelsX - 1, Math.Max(0, p.x))];
        }

        public static int boundaryClampedValue(this IImageVolume16bitSlices im16, IntPoint3D p)
         {
             return im16[Math.Min(im16.NrOfVoxelsZ - 1, Math.Max(0, p.z)), Math.Min(im16.NrOfVoxelsY - 1, Math.Max(0, p.y)), Math.Min(im16.NrOfVoxelsX - 1, Math.Max(0, p.x))];
         }

        /// <summary>
        /// True when any coordinate is at most m or at least N - 1 - m on its axis. With 10 voxels
        /// along x and m = 1, the positions x = 0, 1, 8 and 9 count as boundary. With m = 0 these
        /// are exactly the voxels for which the gradient functions return the zero vector.
        /// </summary>
        public static bool isBoundary(this IImageVolume image, IntPoint3D p, int m = 0)
        {
            if (p.x <= m || p.x >= image.NrOfVoxelsX - 1 - m ||
                p.y <= m || p.y >= image.NrOfVoxelsY - 1 - m ||
                p.z <= m || p.z >= image.NrOfVoxelsZ - 1 - m)
                return true;
            return false;
        }

        /// <summary>
        /// True when every coordinate lies in 0..N-1 on its axis. Unlike isBoundary, points on the
        /// faces count as inside.
        /// </summary>
        public static bool isInside(this IImageVolume image, IntPoint3D p)
        {
            if ( p.x >= 0 && p.x < image.NrOfVoxelsX && 
                 p.y >= 0 && p.y < image.NrOfVoxelsY && 
                 p.z >= 0 && p.z < image.NrOfVoxelsZ )
                return true;
            return false; 
        }

    }
}
