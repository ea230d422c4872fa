/*
 * Extension methods on the image-volume interfaces cover three jobs: bounds tests for voxel
 * coordinates, maximum-intensity projections that collapse a volume into a one-slice image, and
 * separable Gaussian smoothing. The smoothing entry points build 1-D kernels with KernelX, KernelY
 * and KernelZ. They then run the in-slice X and Y passes in parallel, one slice per task, followed
 * by a single Z pass over the whole volume. Every convolution pass first fills a per-line float
 * buffer and only then writes the line back, so the same volume can serve as both source and
 * target. The boundary handling of a pass is taken from the boundaryMode stored on the volume
 * object, which some entry points set before convolving. makeScaledBitMap turns slice 0 of a
 * volume, such as a projection result, into a grey Bgr32 bitmap using a window and level.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.IO;
using Interfaces;
using Geometry;

namespace ImageClasses
{
    public static partial class ImageVolumeUtilities
    {



        /// <summary>
        /// True when the index triple lies in [0, NrOfVoxels) on every axis, so it can be used to
        /// index the volume directly.
        /// </summary>
        public static bool isInside(this IImageVolume image, int x, int y, int z)
        {
            if (x >= 0 && x < image.NrOfVoxelsX && y >= 0 && y < image.NrOfVoxelsY && z >= 0 && z < image.NrOfVoxelsZ)
            {
                return true;
            }
            return false;
        }

        // test the neighbourhood
        public static bool isInside1(this IImageVolume image, IntPoint3D p)
        {
            // Requires a one-voxel margin on every side, so all 26 neighbours of p (the 3x3x3
            // block around it) are valid indices as well.
            if (p.x >= 1 &&
                p.x < image.NrOfVoxelsX - 1 &&
                p.y >= 1 &&
                p.y < image.NrOfVoxelsY - 1 &&
                p.z >= 1 &&
                p.z < image.NrOfVoxelsZ - 1)
            {
                return true;
            }
            return false;
        }

        // test distance r to the boundary
        public static bool isInside(this IImageVolume image, IntPoint3D p, int r)
        {
            // Generalises the margin to r: with NrOfVoxelsX = 10 and r = 2, x must be 2..7. With r
            // = 1 this equals isInside1, and with r = 0 it equals the plain range test.
            if (p.x >= r &&
                p.x < image.NrOfVoxelsX - r &&
                p.y >= r &&
                p.y < image.NrOfVoxelsY - r &&
                p.z >= r &&
                p.z < image.NrOfVoxelsZ - r)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Projects along y. For each (x, z) it keeps the largest voxel value over all y whose mask
        /// value is at most 100. The result is an xdim by zdim single-slice image whose rows are
        /// the source z positions. Both arguments are cast to ImageRWslices16, so other
        /// implementations of the interface throw InvalidCastException here.
        /// </summary>
        public static IImageVolume16bitSlices MIPmaskedCoronal(this IImageVolume image, IImageVolume maskIm)
        {
            // With no mask the image acts as its own mask, so only voxels with intensity 100 or
            // less take part in the maximum.
            if (maskIm == null)
                maskIm = image;
            ImageRWslices16 im = (ImageRWslices16)image;
            ImageRWslices16 labelIm = (ImageRWslices16)maskIm;

            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;

            // The output's y axis is the source z axis, so its voxel sizes are passed as X, Z, Y
            // to keep the physical spacing of each output axis.
            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, im.VoxelSizeX, im.VoxelSizeZ, im.VoxelSizeY);

            // Progress is printed only for volumes with at least 100 slices.
            if (zdim >= 100) Console.WriteLine("MIPmaskedCoronal");
            // Each task owns one source slice j and writes only row j of mipSlice, so the tasks
            // never write to the same output voxel.
            Parallel.For(0, zdim, j =>
            {
                double d;
                for (int i = 0; i < xdim; i++)
                {
                    // Starting the maximum at 0 means a ray with no qualifying voxel, or only
                    // values of 0 or below, yields 0.
                    d = 0;
                    for (int k = 0; k < ydim; k++)
                    {
                        // A voxel is skipped when it lies outside the mask volume, when its mask
                        // value exceeds 100, or when it does not beat the current maximum.
                        if (!labelIm.isInside(i, k, j) || labelIm[(double)j, (double)k, (double)i] > 100 || im[(double)j, (double)k, (double)i] <= d)
                            continue;
                        d = im[(double)j, (double)k, (double)i];
                    }
                    // Adding 0.5 before the integer cast rounds to the nearest value; for example,
                    // 812.6 becomes 813.
                    mipSlice[0, j, i] = (int)(ushort)(d + 0.5);
                }
            });
            if (zdim >= 100) Console.WriteLine("MIPmaskedCoronal ... done ");
            return mipSlice;
        }


        /// <summary>
        /// Like MIPcoronal, but projects the voxel-wise difference image minus vesselImage along y.
        /// Both volumes are read with the same indices, so they need the same dimensions.
        /// </summary>
        public static IImageVolume16bitSlices MIPsubtractedCoronal(this IImageVolume16bitSlices image, IImageVolume16bitSlices vesselImage)
        {
            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;

            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, image.VoxelSizeX, image.VoxelSizeZ, image.VoxelSizeY);

            if (zdim >= 100)
                Console.WriteLine("MIPsubtractedCoronal");
            Parallel.For(0, zdim, j =>
            {
                double d;
                for (int i = 0; i < xdim; i++)
                {
                    d = 0;
                    for (int k = 0; k < ydim; k++)
                    {
                        // Because d starts at 0, differences of 0 or below never win, and a ray
                        // where vesselImage is everywhere at least as bright gives 0.
                        if (image[j, k, i] - vesselImage[j, k, i] <= d)
                            continue;
                        d = image[j, k, i] - vesselImage[j, k, i];
                    }
                    mipSlice[0, j, i] = (int)(ushort)(d + 0.5);
                }
            });
            if (zdim >= 100)
                Console.WriteLine("MIPsubtractedCoronal ... done ");
            return mipSlice;
        }

        /// <summary>
        /// Sagittal counterpart of MIPmaskedCoronal. It projects along x instead of y, with the
        /// same mask rule (mask value 100 or less) and the same fallback to the image as its own
        /// mask.
        /// </summary>
        public static IImageVolume16bitSlices MIPmaskedSagittal(this IImageVolume image, IImageVolume maskIm)
        {
            if (maskIm == null)
                maskIm = image;
            ImageRWslices16 im = (ImageRWslices16)image;
            ImageRWslices16 labelIm = (ImageRWslices16)maskIm;

            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;

            // The output is ydim by zdim: its x axis is the source y axis and its y axis is the
            // source z axis, so the voxel sizes are passed as Y, Z, X.
            ImageRWslices16 mipSlice = new ImageRWslices16(ydim, zdim, 1, im.VoxelSizeY, im.VoxelSizeZ, im.VoxelSizeX);

            if (zdim >= 100)
                Console.WriteLine("MIPmaskedSagittal");
            Parallel.For(0, zdim, j =>
            {
                double d;
                for (int i = 0; i < ydim; i++)
                {
                    d = 0;
                    for (int k = 0; k < xdim; k++)
                    {
                        // Here k runs along x and i along y, so the bounds test gets (k, i, j)
                        // while the indexers take (z, y, x) = (j, i, k).
                        if (!labelIm.isInside(k, i, j) || labelIm[(double)j, (double)i, (double)k] > 100 || im[(double)j, (double)i, (double)k] <= d)
                            continue;
                        d = im[(double)j, (double)i, (double)k];
                    }
                    mipSlice[0, j, i] = (int)(ushort)(d + 0.5);
                }
            });
            if (zdim >= 100)
                Console.WriteLine("MIPmaskedSagittal ... done ");
            return mipSlice;
        }



        /// <summary>
        /// Unmasked coronal projection over the full y range 0..NrOfVoxelsY-1.
        /// </summary>
        public static IImageVolume16bitSlices MIPcoronal(this IImageVolume16bitSlices image)
        {
            int ymin = 0;
            int ymax = image.NrOfVoxelsY;
            return MIPcoronal(image, ymin, ymax);
        }
        /// <summary>
        /// Projects along y but only over the half-open slab ymin &lt;= y &lt; ymax. The bounds are
        /// not clamped, so they must lie within 0..NrOfVoxelsY. If ymin &gt;= ymax, every output
        /// pixel is 0.
        /// </summary>
        public static IImageVolume16bitSlices MIPcoronal(this IImageVolume16bitSlices image, int ymin, int ymax)
        {

            int xdim = image.NrOfVoxelsX;
            int ydim = image.NrOfVoxelsY;
            int zdim = image.NrOfVoxelsZ;

            ImageRWslices16 mipSlice = new ImageRWslices16(xdim, zdim, 1, image.VoxelSizeX, image.VoxelSizeZ, image.VoxelSizeY);

            if (zdim >= 100)
                Console.WriteLine("MIPcoronal");
            Parallel.For(0, zdim, j =>
            {
                double d;
                for (int i = 0; i < xdim; i++)
                {
                    d = 0;
                    // ymax is exclusive, so MIPcoronal(image, 10, 20) covers the ten rows 10..19.
                    for (int k = ymin; k < ymax; k++)
                    {
                        if (image[j, k, i] <= d)
                            continue;
                        d = image[j, k, i];
                    }
                    mipSlice[0, j, i] = (int)(ushort)(d + 0.5);
                }
            });
            if (zdim >= 100)
                Console.WriteLine("MIPcoronal ... done ");
            return mipSlice;
        }


        /// <summary>
        /// Renders slice 0 as a grey image. Width is one pixel per voxel in x; height is rescaled
        /// so that pixels come out square. window and level map intensities linearly onto 0..255.
        /// </summary>
        public static BitmapSource makeScaledBitMap(this IImageVolume16bitSlices image, double window, double level)
        {
            double voxelSize = image.VoxelSizeX;
            PixelFormat pf = PixelFormats.Bgr32;
            int width = image.NrOfVoxelsX;
            // Converts the y extent into x-voxel units; for example, 100 rows of 2.0 with
            // VoxelSizeX 1.0 give a height of 200 pixels.
            int height = (int)Math.Round(image.NrOfVoxelsY * image.VoxelSizeY / voxelSize);
            // Bgr32 has 32 bits per pixel, so the stride is width * 4 bytes and pixelDepth becomes
            // 4.
            int rawStride = (width * pf.BitsPerPixel + 7) / 8;
            int pixelDepth = rawStride / width;

            byte[] rawImage = new byte[rawStride * height];

            // Intensities from level - window/2 up to level + window/2 map onto 0..1. With window
            // 400 and level 40, the value -160 maps to 0, 40 maps to 0.5 and 240 maps to 1.
            double minIntensity = level - window / 2;
            double factor = 1 / window;

            for (int h = 0; h < height; h++)
            {
                // Maps output row h onto a fractional source row between 0 and NrOfVoxelsY-1. The
                // next line flips it so that the highest y ends up in the top bitmap row.
                double hh = (double)h / (double)(height - 1) * (image.NrOfVoxelsY - 1);
                hh = image.NrOfVoxelsY - 1 - hh;
                for (int w = 0; w < width; w++)
                {
                    double intensity = image[0, hh, w];
                    intensity = factor * (intensity - minIntensity);
                    // Values outside the window saturate to black or white instead of wrapping
                    // when they are cast to byte.
                    if (intensity < 0) intensity = 0;
                    else if (intensity > 1) intensity = 1;

                    intensity *= 255;

                    // Byte offset of pixel (w, h) in the row-major buffer. The following writes
                    // store B, G and R with the same grey value, truncated, so 0.5 * 255 = 127.5
                    // becomes 127.
                    int id = w * pixelDepth + h * rawStride;
                    byte bb = (byte)intensity;
                    rawImage[id] = bb; id++;
                    rawImage[id] = bb; id++;
                    rawImage[id] = bb; id++;
                    // The fourth byte of each Bgr32 pixel is set to 255.
                    rawImage[id] = 255;
                }
            }
            // The bitmap is created at 96 dpi with no palette, since Bgr32 needs none.
            return BitmapSource.Create(width, height, 96, 96, pf, null, rawImage, rawStride);
        }


        #region Gaussian smoothing 

        /// <summary>
        /// Smooths a single slice in x and then in y. The boundary mode is stored on the image
        /// object and stays set after the call. A non-positive sigma leaves the image unchanged.
        /// </summary>
        public static void SmoothGaussXY(this IImageVolume16bitSlices image, double sigma, BoundaryType boundaryMode, int sliceNr )
        {
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            if (image is ImageRWslices16) (image as ImageRWslices16).boundaryMode = boundaryMode;

            // Both passes read and write the same slice; the per-line buffers inside the
            // convolution methods make this in-place use work.
            convolveSliceX(sliceNr, image, image, kernelX);
            convolveSliceY(sliceNr, image, image, kernelY);
        }

        /// <summary>
        /// Applies the in-plane Gaussian to every slice. It defaults to the zero boundary, where
        /// samples past the edge count as 0 and edge voxels come out darker.
        /// </summary>
        public static void SmoothGaussXY(this IImageVolume16bitSlices image, double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            Console.WriteLine("SmoothGaussXY ...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            if (image is ImageRWslices16) (image as ImageRWslices16).boundaryMode = boundaryMode;

            // The X and Y passes touch only slice z, so slices can be smoothed in parallel without
            // sharing voxels.
            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            });
            Console.WriteLine("SmoothGaussXY ... done ");
        }


        /// <summary>
        /// Full 3-D smoothing that changes only voxels whose mask value is non-zero. Neighbours
        /// under the kernel are read whether or not they are masked. The boundary mode is not set
        /// here; whatever the image already holds is used.
        /// </summary>
        public static void SmoothGaussXYZ(this IImageVolume16bitSlices image, IImageVolume8bitSlices mask, double sigma)
        {

            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);

            // Each slice gets its masked X pass and then its masked Y pass before the Z pass below
            // mixes slices. Running Z inside this loop would read neighbouring slices that other
            // tasks are still writing.
            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, image, image, mask, kernelX);
                convolveSliceY(z, image, image, mask, kernelY);
            });
            // The Z pass runs after Parallel.For has returned, so every slice has finished its X
            // and Y passes by then.
            convolveZ(image, image, mask, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }

        /// <summary>
        /// Unmasked 3-D smoothing of a 16-bit volume: parallel per-slice X and Y passes, then one
        /// sequential Z pass. The boundary behaviour comes from the image's existing boundaryMode.
        /// </summary>
        public static void SmoothGaussXYZ(this IImageVolume16bitSlices image, double sigma)
        {

            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);

            // The kernels are built once and shared read-only by all tasks; each task allocates
            // its own line buffer inside the convolution call.
            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            });
            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }


        /// <summary>
        /// Same X, Y, Z sequence for an 8-bit volume. Results are rounded and stored as bytes.
        /// </summary>
        public static void SmoothGaussXYZ(this IImageVolume8bitSlices image, double sigma)
        {

            Console.WriteLine("SmoothGaussXYZ ...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);

            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, image, image, kernelX);
                convolveSliceY(z, image, image, kernelY);
            });
            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussXYZ ... done ");
        }

        /// <summary>
        /// Smooths only the voxels inside an inclusive box. Kernel taps still read voxels outside
        /// the box, clamped to the image edges rather than to the box, so the box border blends
        /// with its surroundings.
        /// </summary>
        public static void SmoothGaussXYZ_BB(this IImageVolume8bitSlices image, double sigma,int minX,int maxX,int minY,int maxY,int minZ, int maxZ)
        {

            Console.WriteLine("SmoothGaussXYZ BB...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);

            // maxZ + 1 because Parallel.For's upper bound is exclusive while the box bounds are
            // inclusive.
            Parallel.For(minZ, maxZ + 1, z =>
            {
                convolveSliceX_BB(z, image, image, kernelX, minX, maxX, minY, maxY);
                convolveSliceY_BB(z, image, image, kernelY, minX, maxX, minY, maxY);
            });
            convolveZ_BB(image, image, kernelZ, minX, maxX, minY, maxY, minZ, maxZ);
            Console.WriteLine("SmoothGaussXYZ BB done ");
        }

        /// <summary>
        /// Smooths in y and z only, leaving x unsmoothed; the Y pass still runs per slice in
        /// parallel before the Z pass.
        /// </summary>
        public static void SmoothGaussYZ(this IImageVolume16bitSlices image, double sigma)
        {

            Console.WriteLine("SmoothGaussYZ ...  ");
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);

            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                convolveSliceY(z, image, image, kernelY);
            });
            convolveZ(image, image, kernelZ);
            Console.WriteLine("SmoothGaussYZ ... done ");
        }


        /// <summary>
        /// Writes the smoothed volume into smoothedIm and leaves the voxel values of image
        /// untouched. It returns without doing anything if smoothedIm is null or its dimensions
        /// differ.
        /// </summary>
        public static void SmoothGaussXYZintoCopy(this IImageVolume16bitSlices image, IImageVolume16bitSlices smoothedIm, double sigma, BoundaryType boundaryMode)
        {
            Console.WriteLine("SmoothGaussXYZintoCopy ...  ");
            if (smoothedIm == null || !smoothedIm.HasEqualDimensionsTo(image))
                return;
            if (sigma <= 0) return;
            int derivative = 0;
            double support = GaussSupport;
            float[] kernelX = KernelX(image, sigma, support, derivative);
            float[] kernelY = KernelY(image, sigma, support, derivative);
            float[] kernelZ = KernelZ(image, sigma, support, derivative);
            // Both volumes get the mode: the X pass checks the source's mode, while the Y and Z
            // passes read smoothedIm and check its mode.
            if (image is ImageRWslices16) (image as ImageRWslices16).boundaryMode = boundaryMode;
            if (smoothedIm is ImageRWslices16) (smoothedIm as ImageRWslices16).boundaryMode = boundaryMode;

            Parallel.For(0, image.NrOfVoxelsZ, z =>
            {
                // Only this pass reads the source. The Y pass then works in place on smoothedIm,
                // and so does the Z pass.
                convolveSliceX(z, image, smoothedIm, kernelX);
                convolveSliceY(z, smoothedIm, smoothedIm, kernelY);
            });
            convolveZ(smoothedIm, smoothedIm, kernelZ);
            Console.WriteLine("SmoothGaussXYZintoCopy ... done ");


        }

        #region auxilary
        //derivative = 0: function
        //           = 1: derivative
        //           = 2: second derivative
        public static float[] KernelX(this IImageVolume image, double sigma, double support, int derivative)
        {
            // Half-width in voxels is the physical support (support * sigma) divided by the voxel
            // size, rounded. With support 3, sigma 2.0 and voxel size 0.5 this gives 12 voxels, so
            // n = 25. When sigma is small next to the voxel size, n can be 1.
            int n3sigma = (int)Math.Round(support * sigma / image.VoxelSizeX);
            int n = 2 * n3sigma + 1;
            float[] kern = new float[n];

            for (int i = 0; i < n; i++)
            {
                double d = (i - n3sigma) * image.VoxelSizeX;
                switch (derivative)
                {
                    case 0:
                    // Sampled Gaussian at physical offset d. A derivative value other than 0, 1 or
                    // 2 leaves the kernel all zeros.
                    kern[i] = (float)(Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                    kern[i] = (float)(-d * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                    // (d - sigma)(d + sigma) = d² - sigma², which gives the second derivative of
                    // the Gaussian.
                    kern[i] = (float)((d - sigma) * (d + sigma) * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            // Only the smoothing kernel is rescaled to sum 1, so flat regions keep their value. A
            // one-tap kernel becomes [1] and leaves the data unchanged. Derivative kernels keep
            // their analytic scale.
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < n; i++)
                    sum += kern[i];
                for (int i = 0; i < n; i++)
                    kern[i] /= sum;
            }
            return kern;
        }


        //derivative = 0: function
        //           = 1: derivative
        //           = 2: second derivative
        public static float[] KernelY(this IImageVolume image, double sigma, double support, int derivative)
        {
            // Same construction as KernelX but with VoxelSizeY, so anisotropic voxels get kernels
            // of different lengths for the same physical sigma.
            int n3sigma = (int)Math.Round(support * sigma / image.VoxelSizeY);
            int n = 2 * n3sigma + 1;
            float[] kern = new float[n];

            for (int i = 0; i < n; i++)
            {
                double d = (i - n3sigma) * image.VoxelSizeY;
                switch (derivative)
                {
                    case 0:
                        kern[i] = (float)(Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        kern[i] = (float)(-d * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        kern[i] = (float)((d - sigma) * (d + sigma) * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < n; i++)
                    sum += kern[i];
                for (int i = 0; i < n; i++)
                    kern[i] /= sum;
            }
            return kern;
        }

        /// <summary>
        /// Same construction along z with VoxelSizeZ. Unlike the X and Y versions it is not an
        /// extension method.
        /// </summary>
        public static float[] KernelZ(IImageVolume image, double sigma, double support, int derivative)
        {
            int n3sigma = (int)Math.Round(support * sigma / image.VoxelSizeZ);
            int n = 2 * n3sigma + 1;
            float[] kern = new float[n];
            // Prints the full kernel length n.
            Console.WriteLine("kernelZ n(3sigma) " + n);

            for (int i = 0; i < n; i++)
            {
                double d = (i - n3sigma) * image.VoxelSizeZ;
                switch (derivative)
                {
                    case 0:
                        kern[i] = (float)(Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        kern[i] = (float)(-d * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        kern[i] = (float)((d - sigma) * (d + sigma) * Math.Exp(-d * d / (2 * sigma * sigma)) / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            if (derivative == 0)
            {
                float sum = 0;
                for (int i = 0; i < n; i++)
                    sum += kern[i];
                for (int i = 0; i < n; i++)
                    kern[i] /= sum;
            }
            return kern;
        }

        /// <summary>
        /// Convolves every x-row of slice z with the kernel. The kernel length is assumed odd, as
        /// KernelX produces, so tap kf aligns with offset k - x.
        /// </summary>
        public static void convolveSliceX(int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel)
        {
            // Half-width of the kernel; a 25-tap kernel gives fil = 12.
            int fil = (kernel.Length - 1) / 2;
            // A whole row is computed into this buffer before any voxel is written. Without it,
            // in-place use (image == smoothIm) would feed already-smoothed values into later sums.
            float[] helpArray = new float[image.NrOfVoxelsX];

            // The zero boundary applies only to ImageRWslices16 with that mode; every other case
            // uses clamped edges.
            if (image is ImageRWslices16 && (image as ImageRWslices16).boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        helpArray[x] = 0;
                        for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                        {
                            // Taps past either end are skipped, so they contribute 0 and the
                            // kernel weight there is lost.
                            if (k >= 0 && k < image.NrOfVoxelsX)
                                helpArray[x] += image[z, y, k] * kernel[kf];
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Negative sums, which are possible with derivative kernels, are floored
                        // to 0 before rounding and the cast to ushort.
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[x]));
                    }
                }
            }
            else
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        helpArray[x] = 0;
                        for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                        {
                            // Clamping repeats the edge voxel; for x = 0 and fil = 2, the taps
                            // read columns 0, 0, 0, 1, 2.
                            helpArray[x] += image[z, y, Math.Min(image.NrOfVoxelsX - 1, Math.Max(0, k))] * kernel[kf];
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[x]));
                    }
                }
            }
        }

        /// <summary>
        /// 8-bit version of the x-row convolution. Here the zero boundary is chosen when the image
        /// is an ImageRW with that mode.
        /// </summary>
        public static void convolveSliceX(int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel)
        {
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[image.NrOfVoxelsX];

            if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        helpArray[x] = 0;
                        for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                        {
                            if (k >= 0 && k < image.NrOfVoxelsX)
                                helpArray[x] += image[z, y, k] * kernel[kf];
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Results are floored at 0, rounded and stored as bytes.
                        smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(helpArray[x]));
                    }
                }
            }
            else
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        helpArray[x] = 0;
                        for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                        {
                            helpArray[x] += image[z, y, Math.Min(image.NrOfVoxelsX - 1, Math.Max(0, k))] * kernel[kf];
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(helpArray[x]));
                    }
                }
            }
        }

        /// <summary>
        /// x-row convolution limited to the inclusive box minX..maxX, minY..maxY in slice z. Edges
        /// are always clamped to the full image, whatever the boundary mode.
        /// </summary>
        public static void convolveSliceX_BB(int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel, int minX, int maxX, int minY, int maxY)
        {
            int fil = (kernel.Length - 1) / 2;
            // The buffer covers only the box width, so it is indexed with x - minX.
            float[] helpArray = new float[maxX - minX + 1];

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    helpArray[x - minX] = 0;
                    for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                    {
                        // Taps may fall outside the box; they read real image voxels and are
                        // clamped only at the image edges.
                        helpArray[x - minX] += image[z, y, Math.Min(image.NrOfVoxelsX - 1, Math.Max(0, k))] * kernel[kf];
                    }
                }
                for (int x = minX; x <= maxX; x++)
                {
                    // No floor at 0 is applied. With a smoothing kernel from KernelX, which is
                    // positive and sums to 1, the sum is a weighted mean of bytes and stays within
                    // 0..255.
                    smoothIm[z, y, x] = (byte)Math.Round(helpArray[x - minX]);
                }
            }
        }


        /// <summary>
        /// Convolves every y-column of slice z, using the same buffering and boundary rules as
        /// convolveSliceX.
        /// </summary>
        public static void convolveSliceY(int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel)
        {
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[image.NrOfVoxelsY];

            // The zero boundary is taken from the object passed as image, which in
            // SmoothGaussXYZintoCopy is smoothedIm.
            if (image is ImageRWslices16 && (image as ImageRWslices16).boundaryMode == BoundaryType.zero)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        helpArray[y] = 0;
                        for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                        {
                            if (k >= 0 && k < image.NrOfVoxelsY)
                                helpArray[y] += image[z, k, x] * kernel[kf];
                        }
                    }
                    // The whole column is buffered before write-back, so in-place use is correct
                    // here as well.
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[y]));
                    }
                }
            }
            else
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        helpArray[y] = 0;
                        for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                        {
                            helpArray[y] += image[z, Math.Min(image.NrOfVoxelsY - 1, Math.Max(0, k)), x] * kernel[kf];
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[y]));
                    }
                }
            }
        }


        // smooths along x inside the mask only; voxels outside the mask are kept
        public static void convolveSliceX(int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, IImageVolume8bitSlices mask, float[] kernel)
        {
            // Half-width of the kernel, as in the unmasked passes.
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[image.NrOfVoxelsX];
            // Zero-boundary mode is used only when the image is an ImageRW set to zero; otherwise
            // taps are clamped to the edges.
            bool zeroBoundary = image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero;

            for (int y = 0; y < image.NrOfVoxelsY; y++)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    // Unmasked voxels are neither computed nor written, so they keep their
                    // previous value in smoothIm.
                    if (mask[z, y, x] == 0)
                        continue;
                    helpArray[x] = 0;
                    for (int k = x - fil, kf = 0; k <= x + fil; k++, kf++)
                    {
                        // In zero mode out-of-range taps are dropped. Otherwise the clamp inside
                        // the index repeats the edge voxel.
                        if (!zeroBoundary || (k >= 0 && k < image.NrOfVoxelsX))
                            helpArray[x] += image[z, y, Math.Min(image.NrOfVoxelsX - 1, Math.Max(0, k))] * kernel[kf];
                    }
                }
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    // The write-back repeats the mask test because buffer entries for unmasked
                    // voxels were not filled in this row.
                    if (mask[z, y, x] != 0)
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[x]));
                }
            }
        }

        // smooths along y inside the mask only; voxels outside the mask are kept
        public static void convolveSliceY(int z, IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, IImageVolume8bitSlices mask, float[] kernel)
        {
            // Half-width of the kernel, as in the unmasked passes.
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[image.NrOfVoxelsY];
            // Same boundary rule as the masked x pass: zero mode only for an ImageRW set to zero.
            bool zeroBoundary = image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero;

            for (int x = 0; x < image.NrOfVoxelsX; x++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    // Voxels with mask value 0 are left as they are; only masked voxels get a new
                    // y-smoothed value.
                    if (mask[z, y, x] == 0)
                        continue;
                    helpArray[y] = 0;
                    for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                    {
                        if (!zeroBoundary || (k >= 0 && k < image.NrOfVoxelsY))
                            helpArray[y] += image[z, Math.Min(image.NrOfVoxelsY - 1, Math.Max(0, k)), x] * kernel[kf];
                    }
                }
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    if (mask[z, y, x] != 0)
                        smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[y]));
                }
            }
        }


        /// <summary>
        /// 8-bit y-column convolution, with the same zero-versus-clamp choice based on ImageRW.
        /// </summary>
        public static void convolveSliceY(int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel)
        {
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[image.NrOfVoxelsY];

            // The zero mode is read from the image argument, which is the volume being read.
            if (image is ImageRW && (image as ImageRW).boundaryMode == BoundaryType.zero)
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        helpArray[y] = 0;
                        for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                        {
                            if (k >= 0 && k < image.NrOfVoxelsY)
                                helpArray[y] += image[z, k, x] * kernel[kf];
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(helpArray[y]));
                    }
                }
            }
            else
            {
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        helpArray[y] = 0;
                        for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                        {
                            helpArray[y] += image[z, Math.Min(image.NrOfVoxelsY - 1, Math.Max(0, k)), x] * kernel[kf];
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(helpArray[y]));
                    }
                }
            }
        }

        /// <summary>
        /// y-column convolution limited to the inclusive box, always using clamped image edges,
        /// with the buffer indexed by y - minY.
        /// </summary>
        public static void convolveSliceY_BB(int z, IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel, int minX, int maxX, int minY, int maxY)
        {
            int fil = (kernel.Length - 1) / 2;
            float[] helpArray = new float[maxY - minY + 1];

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    helpArray[y - minY] = 0;
                    for (int k = y - fil, kf = 0; k <= y + fil; k++, kf++)
                    {
                        helpArray[y - minY] += image[z, Math.Min(image.NrOfVoxelsY - 1, Math.Max(0, k)), x] * kernel[kf];
                    }
                }
                for (int y = minY; y <= maxY; y++)
                {
                    // Stored without a floor at 0, which holds for the positive, normalised
                    // smoothing kernel used by SmoothGaussXYZ_BB.
                    smoothIm[z, y, x] = (byte)Math.Round(helpArray[y - minY]);
                }
            }
        }

        /// <summary>
        /// Convolves every (x, y) voxel column along z across all slices. It runs sequentially and
        /// must be called after the per-slice passes have finished.
        /// </summary>
        public static void convolveZ(IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, float[] kernel)
        {
            int fil = (kernel.Length - 1) / 2;
            // Holds one full z-column, so a column can be smoothed in place before any of its
            // voxels are overwritten.
            float[] helpArray = new float[image.NrOfVoxelsZ];

            // Zero boundary only for ImageRWslices16 in that mode; otherwise the first and last
            // slices are repeated.
            if (image is ImageRWslices16 && (image as ImageRWslices16).boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            helpArray[z] = 0;
                            for (int k = z - fil, kf = 0; k <= z + fil; k++, kf++)
                            {
                                if (k >= 0 && k < image.NrOfVoxelsZ)
                                    helpArray[z] += image[k, y, x] * kernel[kf];
                            }
                        }
                        // The buffer is written back only after the whole column has been
                        // computed.
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[z]));
                        }
                    }
                }
            }
            else
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            helpArray[z] = 0;
                            for (int k = z - fil, kf = 0; k <= z + fil; k++, kf++)
                            {
                                // Clamping the slice index repeats the first and last slice; for z
                                // = 0 and fil = 3, slice 0 is read four times.
                                helpArray[z] += image[Math.Min(image.NrOfVoxelsZ - 1, Math.Max(0, k)), y, x] * kernel[kf];
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(helpArray[z]));
                        }
                    }
                }        
            }
        }
#endregion
        #endregion
    }

}
