/*
 * Smooths 3D voxel images in place with a separable Gaussian, one axis at a time, for both 16-bit
 * slice images and float images. A smoothInPlace method first stores the boundary mode on the
 * image. It then builds one 1D kernel per axis from sigma, GaussSupport and that axis's voxel
 * size, and runs the per-axis convolutions with the same image as source and target. X and Y
 * passes run slice by slice. The Z pass exists only for 16-bit images and runs once over the whole
 * volume after the slice passes. Each convolution buffers a full line before writing it back,
 * which is what lets source and target be the same image.
 */
using System;
using System.Linq;

using ImageClasses;
using Geometry;

namespace ImageClasses.Filters
{
    /// <summary>
    /// Holds no state besides GaussSupport. The kernel builders are static, while the smoothing and
    /// convolution methods are virtual, so a subclass can replace a single pass.
    /// </summary>
    public class GaussFilter
    {
        /// <summary>
        /// Half-width of every kernel in units of sigma; with 2.0 a kernel reaches two sigma each
        /// side of its centre before rounding to whole voxels. All smoothing calls on this instance
        /// read it, so changing it changes the kernel length of later calls.
        /// </summary>
        public double GaussSupport = 2.0 ;
        public GaussFilter()
        {
        }

        /// <summary>
        /// convolves in the x-direction
        /// workes for intensity slices and distance images.
        /// </summary>
        public virtual void smoothInPlaceX(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("smoothInPlaceX {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            // The convolution methods read the mode from the image, so it has to be set before the
            // first pass. A mode matching none of the four handled cases writes nothing, leaving
            // the image as it was.
            image.boundaryMode = boundaryMode;
            // 0 asks the kernel builder for the plain Gaussian, normalized to sum 1.
            int derivative = 0;

            // Built once and reused for every slice, since sigma and voxel size are the same
            // throughout the volume.
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);

            // Slices are convolved independently along x, so the order of z makes no difference to
            // the result.
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                // The image is passed as both source and target; convolveSliceX fills a row buffer
                // from unchanged input before writing, so this is valid.
                convolveSliceX(z, image,image, kernelX);
            }
            Console.WriteLine("smoothInPlaceX ... done ");
        }

        /// <summary>
        /// Float version of the same pass; results are stored unrounded and negative values are
        /// kept.
        /// </summary>
        public virtual void smoothInPlaceX(ImageRWfloat image, double sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("smoothInPlaceX {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;

            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, image, image, kernelX);
            }
            Console.WriteLine("smoothInPlaceX ... done ");
        }

        public virtual void smoothInPlaceXY(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;
            // Both kernels use the same sigma but each uses its own axis's voxel size. Anisotropic
            // voxels therefore get kernels of different tap counts but the same physical width.
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                // Within a slice the x pass finishes before the y pass reads it, so y works on
                // x-smoothed values. Because the 2D Gaussian is separable, the two 1D passes give
                // the 2D smoothing of the slice.
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            }
            Console.WriteLine("smoothInPlaceXY ... done ");
        }

        /// <summary>
        /// Float version of the 16-bit XY smoothing, with the same pass order.
        /// </summary>
        public virtual void smoothInPlaceXY(ImageRWfloat image, double sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            }
            Console.WriteLine("smoothInPlaceXY ... done ");
        }

        /// <summary>
        /// Per-axis sigma for non-isotropic smoothing; only the x and y components are read, since
        /// no z pass runs here.
        /// </summary>
        public virtual void smoothInPlaceXY(ImageRWfloat image, DoublePoint3D sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("smoothInPlaceXY {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma.x, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma.y, GaussSupport, derivative);

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            }
            Console.WriteLine("smoothInPlaceXY ... done ");
        }

        /// <summary>
        /// Smooths along y and z only; x neighbours are never mixed.
        /// </summary>
        public virtual void smoothInPlaceYZ(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
        {
            // Wall-clock start time, used only for the log line at the end.
            DateTime startTime = DateTime.Now;
            Console.WriteLine("smoothInPlaceYZ {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);

            // Every slice gets its y pass before convolveZ runs. convolveZ reads whole z columns,
            // so it must follow the loop rather than run inside it.
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, image, image, kernelY);
            }
            convolveZ(image, image, kernelZ);
            TimeSpan lapsedTime = DateTime.Now - startTime;
            Console.WriteLine("smoothInPlaceYZ done lapsedTime " + lapsedTime);
        }

        /// <summary>
        /// Same order as smoothInPlaceYZ, with an x pass added for each slice ahead of its y pass.
        /// </summary>
        public virtual void smoothInPlaceXYZ(ImageRWslices16 image, double sigma, BoundaryType boundaryMode)
        {
            DateTime startTime = DateTime.Now;
            Console.WriteLine("smoothInPlaceXYZ {0} {1} {2}  ", image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
            image.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(image, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(image, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(image, sigma, GaussSupport, derivative);

            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            }
            // Runs once after all slices are x and y smoothed, so each z column it reads is
            // already smoothed in-plane.
            convolveZ(image, image, kernelZ);
            TimeSpan lapsedTime = DateTime.Now - startTime;
            Console.WriteLine("smoothInPlaceXYZ done lapsedTime " + lapsedTime);
        }

        /// <summary>
        /// Convolves every row of slice z along x and writes rounded, non-negative 16-bit results
        /// to smoothIm. The kernel is centred on each voxel: m runs from 0 to kernel.Length-1 while
        /// the source position n runs from x-n2 to x+n2, so kernel[n2] weights the voxel itself.
        /// The kernel length is expected to be odd, as the Kernel builders make it.
        /// </summary>
        public virtual void convolveSliceX(int z, ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
        {
            // Half-width of the kernel; a 13-tap kernel gives n2 = 6.
            int n2 = (kernel.Length - 1) / 2;

            // Holds one row of results. Every entry is computed from unchanged input before any is
            // written, which keeps the pass correct when image and smoothIm are the same object.
            // The buffer is reused for each row.
            float[] array = new float[image.NrOfVoxelsX];

            // Reflected mode mirrors about the edge voxel without repeating it. With 5 voxels, n =
            // -2 reads voxel 2, n = 5 reads 3 and n = 6 reads 2.
            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        float energy = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = -n;
                            }
                            else if (n >= image.NrOfVoxelsX)
                            {
                                nn = image.NrOfVoxelsX - 2 - (n - image.NrOfVoxelsX);
                            }


                            // Only one reflection is made. When the kernel reaches past the
                            // mirrored copy (n = -6 with 5 voxels gives 6), that tap is left out
                            // of the sum.
                            if ((nn >= 0) && (nn < image.NrOfVoxelsX))
                            {
                                energy += image[z, y, nn] * kernel[m];
                            }
                        }
                        array[x] = energy;
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Negative sums become 0, and the rest are rounded before the cast to 16
                        // bits. Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes
                        // 4.
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[x])));
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                // Zero mode treats voxels outside the row as 0 by skipping those taps. Near the
                // edges the weights in use therefore sum to less than one, and results fall toward
                // 0. With a 5-tap kernel at x = 0, the two left taps are dropped.
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Reset needed because the buffer is reused row after row and accumulated
                        // with +=.
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            if ((n >= 0) && (n < image.NrOfVoxelsX))
                            {
                                array[x] += image[z, y, n] * kernel[m];
                            }
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[x])));
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                // Continued mode repeats the edge voxel: positions before 0 read voxel 0, and
                // positions at or past the end read the last voxel. Every tap contributes, so a
                // normalized kernel keeps a flat edge flat.
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = 0;
                            }
                            else if (n >= image.NrOfVoxelsX)
                            {
                                nn = image.NrOfVoxelsX - 1;
                            }

                            // Clamping always yields a valid index, so no range check is needed
                            // here.
                            array[x] += image[z, y, nn] * kernel[m];
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[x])));
                    }
                }
            }
            else  if (image.boundaryMode == BoundaryType.periodic)
            {
                //periodic spatial domain
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    // Periodic mode wraps the index around the row. With 5 voxels, n = -2 reads
                    // voxel 3 and n = 6 reads voxel 1.
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {

                            int nn = n;
                            // Loops rather than a single step let a kernel longer than the row
                            // wrap more than once. After both loops nn lies in 0..NrOfVoxelsX-1.
                            while (nn < 0)
                            {
                                nn += image.NrOfVoxelsX;
                            }
                            while (nn >= image.NrOfVoxelsX)
                            {
                                nn -= image.NrOfVoxelsX;
                            }

                            array[x] += image[z, y, nn] * kernel[m];
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[x])));
                    }
                }
            }
        }

        /// <summary>
        /// Float counterpart of the 16-bit x pass, with the same four boundary modes and the same
        /// row buffering. Results are stored as computed, so negative values survive.
        /// </summary>
        public virtual void convolveSliceX(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int n2 = (kernel.Length - 1) / 2;

            float[] array = new float[image.NrOfVoxelsX];

            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        float energy = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = -n;
                            }
                            else if (n >= image.NrOfVoxelsX)
                            {
                                // Same one-step mirror as the 16-bit version: with 5 voxels, n = 5
                                // reads 3. Taps reflected beyond the row are skipped below.
                                nn = image.NrOfVoxelsX - 2 - (n - image.NrOfVoxelsX);
                            }


                            if ((nn >= 0) && (nn < image.NrOfVoxelsX))
                            {
                                energy += image[z, y, nn] * kernel[m];
                            }
                        }
                        array[x] = energy;
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Stored without rounding or clamping.
                        smoothIm[z, y, x] = (array[x]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            if ((n >= 0) && (n < image.NrOfVoxelsX))
                            {
                                // Out-of-row taps are simply skipped, as in the 16-bit zero mode.
                                array[x] += image[z, y, n] * kernel[m];
                            }
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (array[x]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = 0;
                            }
                            else if (n >= image.NrOfVoxelsX)
                            {
                                nn = image.NrOfVoxelsX - 1;
                            }

                            // Clamped index is always valid.
                            array[x] += image[z, y, nn] * kernel[m];
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (array[x]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                //periodic spatial domain
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        array[x] = 0;
                        for (int n = x - n2, m = 0; n <= x + n2; n++, m++)
                        {

                            int nn = n;
                            // Wraps as in the 16-bit periodic case; with 8 voxels, n = -1 reads 7.
                            while (nn < 0)
                            {
                                nn += image.NrOfVoxelsX;
                            }
                            while (nn >= image.NrOfVoxelsX)
                            {
                                nn -= image.NrOfVoxelsX;
                            }

                            array[x] += image[z, y, nn] * kernel[m];
                        }
                    }

                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (array[x]);
                    }
                }
            }
        }

        /// <summary>
        /// Convolves slice z along y, one column at a time. For each x, all y results are buffered
        /// and then written back, so the pass is also valid in place. Boundary handling matches
        /// convolveSliceX, with NrOfVoxelsY as the length; voxels are indexed [z, y, x].
        /// </summary>
        public virtual void convolveSliceY(int z, ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
        {
            int n2 = (kernel.Length - 1) / 2;

            float[] array = new float[image.NrOfVoxelsY];

            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        float energy = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = -n;
                            }
                            else if (n >= image.NrOfVoxelsY)
                            {
                                // Example with 8 rows: n = 8 reads row 6 and n = 9 reads row 5.
                                nn = image.NrOfVoxelsY - 2 - (n - image.NrOfVoxelsY);
                            }

                            if ((nn >= 0) && (nn < image.NrOfVoxelsY))
                            {
                                energy += image[z, nn, x] * kernel[m];
                            }
                        }
                        array[y] = energy;
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        // Written only after the whole column's y values are known, so later taps
                        // in this column never see smoothed values.
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[y])));
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            // Taps above or below the slice are dropped, so edge rows lose weight
                            // and move toward 0.
                            if ((n >= 0) && (n < image.NrOfVoxelsY))
                            {
                                array[y] += image[z, n, x] * kernel[m];
                            }
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[y])));
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = 0;
                            }
                            else if (n >= image.NrOfVoxelsY)
                            {
                                // Clamps to the last row; a kernel reaching 3 rows past the edge
                                // weights that row 3 extra times.
                                nn = image.NrOfVoxelsY - 1;
                            }

                            array[y] += image[z, nn, x] * kernel[m];
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[y])));
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                //periodic spatial domain
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {

                            int nn = n;
                            // With 8 rows, n = -3 wraps to 5 and n = 10 wraps to 2.
                            while (nn < 0)
                            {
                                nn += image.NrOfVoxelsY;
                            }
                            while (nn >= image.NrOfVoxelsY)
                            {
                                nn -= image.NrOfVoxelsY;
                            }

                            array[y] += image[z, nn, x] * kernel[m];
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[y])));
                    }
                }
            }
        }


        /// <summary>
        /// Float counterpart of the 16-bit y pass, with the same column buffering and boundary
        /// cases. Results are stored unrounded and may be negative.
        /// </summary>
        public virtual void convolveSliceY(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int n2 = (kernel.Length - 1) / 2;

            float[] array = new float[image.NrOfVoxelsY];

            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        float energy = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = -n;
                            }
                            else if (n >= image.NrOfVoxelsY)
                            {
                                // Mirrors without repeating the edge row, as in the 16-bit
                                // version; doubly reflected taps are skipped.
                                nn = image.NrOfVoxelsY - 2 - (n - image.NrOfVoxelsY);
                            }

                            if ((nn >= 0) && (nn < image.NrOfVoxelsY))
                            {
                                energy += image[z, nn, x] * kernel[m];
                            }
                        }
                        array[y] = energy;
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (array[y]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            if ((n >= 0) && (n < image.NrOfVoxelsY))
                            {
                                array[y] += image[z, n, x] * kernel[m];
                            }
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        // No rounding for float images.
                        smoothIm[z, y, x] = (array[y]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {
                            int nn = n;
                            if (n < 0)
                            {
                                nn = 0;
                            }
                            else if (n >= image.NrOfVoxelsY)
                            {
                                // Any position past the end reads the last row.
                                nn = image.NrOfVoxelsY - 1;
                            }

                            array[y] += image[z, nn, x] * kernel[m];
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (array[y]);
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                //periodic spatial domain
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        array[y] = 0;
                        for (int n = y - n2, m = 0; n <= y + n2; n++, m++)
                        {

                            int nn = n;
                            // Wraps until nn lies in 0..NrOfVoxelsY-1.
                            while (nn < 0)
                            {
                                nn += image.NrOfVoxelsY;
                            }
                            while (nn >= image.NrOfVoxelsY)
                            {
                                nn -= image.NrOfVoxelsY;
                            }

                            array[y] += image[z, nn, x] * kernel[m];
                        }
                    }

                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (array[y]);
                    }
                }
            }
        }

        /// <summary>
        /// Convolves the whole volume along z. For each (y, x) it buffers the full z column and
        /// then writes it back, so when image and smoothIm are the same object every column is read
        /// unchanged before being overwritten. It reaches across slices, so it runs as a separate
        /// pass after the per-slice passes.
        /// </summary>
        public virtual void convolveZ(ImageRWslices16 image, ImageRWslices16 smoothIm, float[] kernel)
        {
            int n2 = (kernel.Length - 1) / 2;

            Console.WriteLine("convolveZ ...");
            DateTime startTime = DateTime.Now;

            // Holds one z column, reused for every (y, x).
            float[] array = new float[image.NrOfVoxelsZ];

            // Loop order is y, then x, then z; each column is completed before the next starts.
            if (image.boundaryMode == BoundaryType.reflected)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            float energy = 0;
                            for (int n = z - n2, m = 0; n <= z + n2; n++, m++)
                            {
                                int nn = n;
                                if (n < 0)
                                {
                                    nn = -n;
                                }
                                else if (n >= image.NrOfVoxelsZ)
                                {
                                    // Example with 4 slices: n = 4 reads slice 2 and n = -1 reads
                                    // slice 1. Taps reflected beyond the volume are skipped just
                                    // below.
                                    nn = image.NrOfVoxelsZ - 2 - (n - image.NrOfVoxelsZ);
                                }

                                if ((nn >= 0) && (nn < image.NrOfVoxelsZ))
                                {
                                    energy += image[nn, y, x] * kernel[m];
                                }
                            }
                            array[z] = energy;
                        }

                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            // Negative sums become 0 and the rest are rounded to the nearest
                            // integer, halves to even.
                            smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[z])));
                        }
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            array[z] = 0;
                            for (int n = z - n2, m = 0; n <= z + n2; n++, m++)
                            {
                                // Slices outside the volume count as zero, so the first and last
                                // slices lose weight.
                                if ((n >= 0) && (n < image.NrOfVoxelsZ))
                                {
                                    array[z] += image[n, y, x] * kernel[m];
                                }
                            }
                        }

                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[z])));
                        }
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.continued)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            array[z] = 0;
                            for (int n = z - n2, m = 0; n <= z + n2; n++, m++)
                            {
                                int nn = n;
                                // Clamps to the first or last slice, so every tap contributes.
                                if (n < 0)
                                {
                                    nn = 0;
                                }
                                else if (n >= image.NrOfVoxelsZ)
                                {
                                    nn = image.NrOfVoxelsZ - 1;
                                }

                                array[z] += image[nn, y, x] * kernel[m];
                            }
                        }

                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = (UInt16)(Math.Max(0 , Math.Round(array[z])));
                        }
                    }
                }
            }
            else if (image.boundaryMode == BoundaryType.periodic)
            {
                //periodic spatial domain
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            array[z] = 0;
                            for (int n = z - n2, m = 0; n <= z + n2; n++, m++)
                            {

                                int nn = n;
                                // Wraps the slice index: with 4 slices, n = -1 reads 3 and n = 5
                                // reads 1.
                                while (nn < 0)
                                {
                                    nn += image.NrOfVoxelsZ;
                                }
                                while (nn >= image.NrOfVoxelsZ)
                                {
                                    nn -= image.NrOfVoxelsZ;
                                }

                                array[z] += image[nn, y, x] * kernel[m];
                            }
                        }

                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = (UInt16)(Math.Max( 0 , Math.Round(array[z])));
                        }
                    }
                }
            }

            // Elapsed wall-clock time for the z pass, logged with the pass.
            TimeSpan lapsedTime = DateTime.Now - startTime;
            Console.WriteLine("convolveZ done lapsedTime " + lapsedTime);
        }


        /// <summary>
        /// Samples a 1D Gaussian, or its first or second derivative, at the x voxel spacing. The
        /// half-width is support*sigma in physical units, rounded to whole voxels: sigma 1.5, voxel
        /// size 0.5 and support 2 give n2 = 6 and 13 taps. Each tap's offset is (i - n2) *
        /// VoxelSizeX, so sigma is in the same units as VoxelSizeX.
        /// </summary>
        static public float[] KernelX(ImageRWslices16 image, double sigma, double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma / image.VoxelSizeX);
            // Always odd, so one tap sits exactly on the centre. If support*sigma is under half a
            // voxel, n2 is 0 and the single tap normalizes to 1, leaving the image unchanged.
            int kernelSize = 2 * n2 + 1;

            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelX n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                // Physical offset of tap i from the centre, running from -n2*VoxelSizeX to
                // +n2*VoxelSizeX.
                double expp = (i - n2) * image.VoxelSizeX;
                // Derivative values other than 0, 1 and 2 match no branch and leave the kernel all
                // zeros.
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    // First derivative of the Gaussian with respect to the offset: -x/sigma^2
                    // times the Gaussian, hence sigma cubed in the denominator. It is
                    // antisymmetric and sums to about zero, so it is not normalized.
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));

                }
                else if (derivative == 2)
                {
                    // Second derivative: (x^2 - sigma^2)/sigma^4 times the Gaussian, written as (x
                    // - sigma)(x + sigma) over sigma to the fifth.
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));

                }
            }

            // Only the smoothing kernel is rescaled to sum to 1, so cutting the tails at the
            // support doesn't shift the mean intensity. For example, taps 0.24, 0.40, 0.24 sum to
            // 0.88 and become about 0.27, 0.45, 0.27.
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }

        /// <summary>
        /// Same kernel as the 16-bit overload; only the image type supplying VoxelSizeX differs.
        /// </summary>
        static public float[] KernelX(ImageRWfloat image, double sigma, double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma / image.VoxelSizeX);
            int kernelSize = 2 * n2 + 1;

            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelX n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                double expp = (i - n2) * image.VoxelSizeX;
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));

                }
                else if (derivative == 2)
                {
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));

                }
            }
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }

        /// <summary>
        /// Same construction as KernelX, spaced by VoxelSizeY. For equal sigma, a y spacing twice
        /// the x spacing gives about half as many taps on each side.
        /// </summary>
        static public float[] KernelY(ImageRWslices16 image, double sigma, double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma / image.VoxelSizeY);
            int kernelSize = 2 * n2 + 1;

            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelY n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                double expp = (i - n2) * image.VoxelSizeY;
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));

                }
                else if (derivative == 2)
                {
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));

                }
            }

            // Normalizes the smoothing kernel to sum 1, as in KernelX.
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }

        /// <summary>
        /// Float-image version of KernelY with identical arithmetic.
        /// </summary>
        static public float[] KernelY(ImageRWfloat image, double sigma , double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma / image.VoxelSizeY);
            int kernelSize = 2 * n2 + 1;

            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelY n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                double expp = (i - n2) * image.VoxelSizeY;
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));

                }
                else if (derivative == 2)
                {
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));

                }
            }

            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }

        /// <summary>
        /// Same construction along z with VoxelSizeZ, so thick slices give short z kernels. For
        /// example, sigma 1, support 2 and slice spacing 3 round 0.67 to n2 = 1, giving three taps.
        /// </summary>
        static public float[] KernelZ(ImageRWslices16 image, double sigma, double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma/ image.VoxelSizeZ);
            int kernelSize = 2 * n2 + 1;
            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelZ n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                double expp = (i - n2) * image.VoxelSizeZ;
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                }
                else if (derivative == 2)
                {
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                }
            }
            // The rescale also matters for short z kernels: three samples of a Gaussian fall well
            // short of summing to 1 before this step.
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }

        /// <summary>
        /// Float-image version of KernelZ with identical arithmetic. None of the smoothing methods
        /// shown calls it, since no float z pass is offered.
        /// </summary>
        static public float[] KernelZ(ImageRWfloat image, double sigma, double support, int derivative)
        {
            int n2 = (int)Math.Round(support * sigma / image.VoxelSizeZ);
            int kernelSize = 2 * n2 + 1;
            float[] kernel = new float[kernelSize];
            Console.WriteLine("kernelZ n(3sigma) " + kernelSize);

            for (int i = 0; i < kernelSize; i++)
            {
                double expp = (i - n2) * image.VoxelSizeZ;
                if (derivative == 0)
                {
                    //gaussian
                    kernel[i] = (float)(Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                }
                else if (derivative == 1)
                {
                    kernel[i] = (float)((-expp) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                }
                else if (derivative == 2)
                {
                    kernel[i] = (float)(((expp)-sigma) * ((expp) + sigma) * Math.Exp(-expp * expp / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                }
            }
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < kernelSize; i++)
                {
                    sum += kernel[i];
                }
                for (int i = 0; i < kernelSize; i++)
                {
                    kernel[i] = kernel[i] / sum;
                }
            }
            return kernel;
        }
    }


}
