/*
 * Applies binary-style erosion and label-preserving dilation to an 8-bit label volume in place.
 * The slice-wise methods work on one z slice at a time with the four in-plane neighbours. The
 * erode method uses the six face neighbours in 3D. Every method runs times + 1 passes, and each
 * pass reads only the result of the previous pass. The outermost row, column or slice is never
 * examined as a centre voxel.
 */
using System;

namespace ImageClasses
{
    public class MorphologicalOperations
    {
        /// <summary>
        /// A zero pixel takes the label of its non-zero 4-neighbours only when they all carry the
        /// same label, so touching regions with different labels never merge; each pass grows
        /// regions by one pixel.
        /// </summary>
        public static void dilateSliceWise(ImageRWslices8 image, int times)
        {
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int i = 0; i < times + 1; i++)
                {
                    // The clone keeps this pass's reads on the previous state and leaves border
                    // pixels as they were.
                    byte[,] n = (byte[,])image.GetSlice(z).Clone();

                    for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                        for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                            if (image[z, y, x] == 0)
                            {
                                Int32 value = 0;
                                if (image[z, y, x + 1] != 0)
                                { value = image[z, y, x + 1]; }
                                if (image[z, y, x - 1] != 0)
                                {
                                    if (value != 0 && image[z, y, x - 1] != value)
                                        continue;
                                    value = image[z, y, x - 1];
                                }
                                if (image[z, y + 1, x] != 0)
                                {
                                    if (value != 0 && image[z, y + 1, x] != value)
                                        continue;
                                    value = image[z, y + 1, x];
                                }
                                if (image[z, y - 1, x] != 0)
                                {
                                    if (value != 0 && image[z, y - 1, x] != value)
                                        continue;
                                    value = image[z, y - 1, x];
                                }
                                n[y, x] = (byte)value;
                            }
                            else
                                n[y, x] = image[z, y, x];
                    image.SetSlice(z, n);
                }
            }
        }
        /// <summary>
        /// A non-zero pixel survives only if all four in-plane neighbours are non-zero. Because n
        /// starts all zero, the border rows and columns of each slice become 0 on every pass.
        /// </summary>
        public static void erodeSliceWise(ImageRWslices8 image, int times)
        {
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int i = 0; i < times + 1; i++)
                {
                    byte[,] n = new byte[image.NrOfVoxelsY, image.NrOfVoxelsX];

                    for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                        for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                            if (image[z, y, x] != 0)
                            {
                                if ((image[z, y, x + 1] == 0) ||
                                    (image[z, y, x - 1] == 0) || (image[z, y + 1, x] == 0) || (image[z, y - 1, x] == 0))
                                {
                                    n[y, x] = 0;
                                }
                                else
                                    n[y, x] = image[z, y, x];
                            }

                    image.SetSlice(z, n);
                }
            }
        }

        public static void erode(ImageRWslices8 image, int times)
        {
            // The scratch volume is allocated once and reused by every pass.
            ImageRWslices8 newImg = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

            // With times = 0 one pass still runs; each pass strips one layer of voxels that touch
            // a zero along x, y or z.
            for (int t = 0; t < times + 1; t++)
            {
                for (int z = 1; z < image.NrOfVoxelsZ - 1; z++)
                    for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                        for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                        {
                            newImg[z, y, x] = 0;
                            if (image[z, y, x] != 0 &&
                                image[z, y, x + 1] != 0 && image[z, y, x - 1] != 0 && image[z, y + 1, x] != 0 && image[z, y - 1, x] != 0 && image[z + 1, y, x] != 0 && image[z - 1, y, x] != 0)
                                newImg[z, y, x] = image[z, y, x];
                        }

                // The copy back happens only after the whole pass is computed, so results within a
                // pass do not feed into each other; the outer shell of image is never written.
                for (int z = 1; z < image.NrOfVoxelsZ - 1; z++)
                    for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                        for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                            image[z, y, x] = newImg[z, y, x];
            }
        }
    }
}
