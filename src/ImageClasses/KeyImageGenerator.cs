/*
 * Builds key images as System.Drawing bitmaps from a 16-bit intensity volume and an 8-bit label
 * volume, both indexed [z, y, x]. The MaxSlice methods scan the label volume for the plane that
 * best matches chosen label values, then pass that plane's index to a full-plane renderer. Each
 * renderer maps intensities through a level/window ramp to grey and can tint pixels where two
 * labels meet. The Extract methods render a square of roiSize + 1 pixels around a given voxel in
 * the same way. Smaller helpers turn a projection or a three-channel volume into a bitmap, mirror
 * a bitmap, or join two side by side.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using Interfaces;
using Geometry;

namespace ImageClasses
{
    public class KeyImageGenerator
    {
        /// <summary>
        /// Copies the projection into a new volume with the y and z axes swapped: voxel (x, y, z)
        /// goes to (x, z, y), and the counts and voxel sizes are swapped to match. The copy is then
        /// rendered with toBitmap(0, 0, 10). The loops visit every source voxel once, so both
        /// volumes hold the same number of voxels.
        /// </summary>
        public static Bitmap MIPImage2BMP(ImageRWslices16 projectedImage)
        {
            // making bitmap for axial MIP workaroud (flip z, y)

            ImageRWslices16 im = new ImageRWslices16(projectedImage.NrOfVoxelsX, projectedImage.NrOfVoxelsZ,
                projectedImage.NrOfVoxelsY, projectedImage.VoxelSizeX, projectedImage.VoxelSizeZ,
                projectedImage.VoxelSizeY, false);

            for (int z = 0; z < projectedImage.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < projectedImage.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < projectedImage.NrOfVoxelsX; x++)
                    {
                        im.SetVoxel(x, z, y, projectedImage.GetVoxel(x, y, z));
                    }
                }
            }

            return im.toBitmap(0, 0, 10);
        }


        /// <summary>
        /// Packs a three-channel byte volume, read as colorMIP[channel, y, x], into a 24-bit bitmap
        /// sized by its x and y counts. It writes straight into the locked pixel buffer, so the
        /// project must allow unsafe code.
        /// </summary>
        public static unsafe Bitmap makeBitmapFromColorMIP(IImageVolume8bitSlices colorMIP)
        {
            Bitmap bmp = new Bitmap(colorMIP.NrOfVoxelsX, colorMIP.NrOfVoxelsY);
            // In memory, Format24bppRgb stores each pixel as blue, green, red, so channel 0
            // becomes blue and channel 2 becomes red. ReadWrite makes UnlockBits copy the written
            // bytes back into the bitmap.
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* ptr = (byte*)(void*)data.Scan0;
            for (int y = 0; y < data.Height; y++)
            {
                for (int x = 0; x < data.Width; x++)
                {
                    // Write: here orientation is z planes, y_width, x_height, hence use offset for x_width, y_height
                    *ptr++ = colorMIP[0, y, x];
                    *ptr++ = colorMIP[1, y, x];
                    *ptr++ = colorMIP[2, y, x];
                }
                // Each row is padded to Stride, a multiple of four bytes. For a width of 5 the
                // pixels take 15 bytes and Stride is 16, so one padding byte is skipped before the
                // next row begins.
                ptr += (data.Stride - (data.Width * 3));
            }
            // Must run before the bitmap is used or returned; until then the written bytes are not
            // committed and the bitmap stays locked.
            bmp.UnlockBits(data);
            return bmp;
        }



        /// <summary>
        /// Picks the sagittal plane (fixed x) with the most voxels labelled 4 or 6 and renders it
        /// with makeIsoKeySliceSagittalRight. The comparison is a strict greater-than, so on a tie
        /// the lowest x wins. If no voxel has either label, the index stays 0. Every voxel of the
        /// label volume is visited.
        /// </summary>
        public static Bitmap makeKeyLungLobeImMaxSliceSagittalRight(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int level, int window, bool drawContours)
        {
            double maxCount = 0;
            int maxCountIndex = 0;
            for (int x = 0; x < im.NrOfVoxelsX; x++)
            {
                double labelCount = 0;
                for (int z = 0; z < im.NrOfVoxelsZ; z++)
                {
                    for (int y = 0; y < im.NrOfVoxelsY; y++)
                    {
                        int val = labelIm[z, y, x];
                        switch (val)
                        {
                            case 4:
                            case 6:
                                labelCount++;
                                break;
                        }
                    }
                }
                if (labelCount > maxCount)
                {
                    maxCount = labelCount;
                    maxCountIndex = x;
                }
            }
            if (maxCountIndex < 0)
            {
                return null;
            }
            return makeIsoKeySliceSagittalRight(im, labelIm, maxCountIndex, level, window, drawContours);
        }


        /// <summary>
        /// Places bmp2 to the right of bmp1 in a new bitmap. The width is the sum of both widths,
        /// and the height comes from bmp1 alone. bmp2 must be at least as tall as bmp1, because its
        /// rows up to bmp1.Height are read: extra rows of a taller bmp2 are dropped, and a shorter
        /// one makes GetPixel throw. Each pixel is copied with GetPixel/SetPixel.
        /// </summary>
        public static Bitmap combineBitmaps(Bitmap bmp1, Bitmap bmp2)
        {
            int h = bmp1.Height;
            Bitmap tot = new Bitmap(bmp1.Width + bmp2.Width, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < bmp1.Width; x++)
                {
                    tot.SetPixel(x, y, bmp1.GetPixel(x, y));
                }
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < bmp2.Width; x++)
                {
                    // bmp2's columns are shifted by bmp1.Width. With widths 300 and 200, bmp2's
                    // column 0 lands at column 300 and its last column at 499.
                    tot.SetPixel(bmp1.Width + x, y, bmp2.GetPixel(x, y));
                }
            }
            return tot;
        }

        /// <summary>
        /// Mirrors the bitmap left to right into a new bitmap of the same size. Pixel (x, y) moves
        /// to (w - 1 - x, y); with w = 4, column 0 goes to 3 and column 3 to 0.
        /// </summary>
        public static Bitmap flipBitmap(Bitmap bmp)
        {
            int h = bmp.Height;
            int w = bmp.Width;
            Bitmap flipped = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    flipped.SetPixel(w - 1 - x, y, bmp.GetPixel(x, y));
                }
            }
            return flipped;
        }

        /// <summary>
        /// Renders a (roiSize + 1)-pixel square of axial plane zPos centred on (xPos, yPos). Column
        /// iy + roiSize/2 shows x = xPos + iy, and row ix + roiSize/2 shows y = yPos + ix. With
        /// roiSize 10 the offsets run from -5 to 5 and fill columns and rows 0 to 10. Positions
        /// outside the volume in x or y are painted black; zPos is not range checked.
        /// </summary>
        public static Bitmap makeIsoKeySliceAxialRightExtract(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);

            for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
            {
                int x = xPos + iy;
                for (int ix = -roiSize / 2; ix <= roiSize / 2; ix++)
                {
                    int y = yPos + ix;
                    if (x < 0 || x > im.NrOfVoxelsX - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[zPos, y, x];
                        // Level/window ramp: values at or below level - window/2 map to 0, values
                        // at or above that bound plus window map to 255, with a straight line in
                        // between that the byte cast truncates. With level 40 and window 400 the
                        // lower bound is -160, so a value of 40 gives 255 * 200 / 400 = 127.5,
                        // stored as 127. window/2 is integer division.
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        // Color.FromArgb takes alpha, red, green, blue, so red and green carry val
                        // and blue carries valg. The two start equal, which gives grey.
                        Color col = Color.FromArgb(255, val, val, valg);

                        if (drawContours)
                        {
                            // The neighbour index is clamped to the last column. On the last
                            // column a voxel is therefore compared with itself, and no edge is
                            // marked there.
                            int xNext = Math.Min(im.NrOfVoxelsX - 1, x+1);
                            int val1 = labelIm[zPos, y, x];
                            int val2 = labelIm[zPos, y, xNext];
                            int val3 = 0;
                            // An edge is marked only where two different labels, both above 1,
                            // meet, so borders against labels 0 and 1 are never drawn. Marking
                            // sets blue to 255 and caps red and green at 100: grey 180 becomes
                            // (100, 100, 255).
                            if (val1 != val2 && val1 > 1 && val2 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }


                            int yNext = Math.Min(im.NrOfVoxelsY - 1, y + 1);
                            if (yNext >= 0)
                            {
                                val3 = labelIm[zPos, yNext, x];
                                if (val1 != val3 && val1 > 1 && val3 > 1)
                                {
                                    valg = 255;
                                    val = (byte)Math.Min(100, (int)val);
                                }
                            }
                            col = Color.FromArgb(255, val, val, valg);

                            // If label 7 is the largest of the three compared labels, red and blue
                            // swap, so an edge turns red, (255, 100, 100). Without an edge valg
                            // equals val, so the pixel stays grey.
                            if (Math.Max(Math.Max(val1, val2), val3) == 7)
                            {
                                col = Color.FromArgb(255, valg, val, val);
                            }
                        }

                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, col);
                    }
                }
            }
            return bmp;
        }

        public static Bitmap makeIsoKeySliceAxialRight(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int z, int level, int window, bool drawContours)
        {
            return null;
        }
        /// <summary>
        /// Renders a (roiSize + 1)-pixel square of sagittal plane xPos centred on (yPos, zPos),
        /// without a label overlay. Horizontal steps are single y voxels. Vertical steps cover the
        /// length VoxelSizeX, converted to a fractional slice position, so the square keeps its
        /// proportions when the x and y voxel sizes match.
        /// </summary>
        public static Bitmap makeIsoKeySliceSagittalExtract(IImageVolume16bitSlices im, int xPos, int yPos, int zPos, int roiSize, int level, int window)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);


            for (int iz = -roiSize / 2; iz <= roiSize / 2; iz++)
            {
                // Each vertical step covers VoxelSizeX / VoxelSizeZ slices. With an x size of 0.7
                // and a z size of 2.5, iz = 5 gives z = zPos + 1.4. z stays fractional and is
                // passed to the intensity indexer as is.
                double z = zPos + iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);

                for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
                {
                    int y = yPos + iy;
                    // Positions with z or y outside the volume are painted black; xPos is not
                    // checked.
                    if (z < 0 || z > im.NrOfVoxelsZ - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        // Row height - 1 - iz - roiSize/2 puts higher z at the top. With roiSize
                        // 10, iz = -5 lands on row 10 and iz = 5 on row 0.
                        bmp.SetPixel(iy + roiSize/2, height-1-iz-roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[z, y, xPos];
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        Color col = Color.FromArgb(255, val, val, valg);
                        bmp.SetPixel(iy + roiSize/2, height-1-iz-roiSize/2, col);
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Uses the same sampling and layout as makeIsoKeySliceSagittalExtract and adds the
        /// right-side label overlay. Edges between labels above 1 are tinted blue, or red when
        /// label 7 is the largest label involved.
        /// </summary>
        public static Bitmap makeIsoKeySliceSagittalRightExtract(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);


            for (int iz = -roiSize / 2; iz <= roiSize / 2; iz++)
            {
                double z = zPos + iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);

                for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
                {
                    int y = yPos + iy;
                    if (z < 0 || z > im.NrOfVoxelsZ - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        bmp.SetPixel(iy + roiSize/2, height-1-iz-roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[z, y, xPos];
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        Color col = Color.FromArgb(255, val, val, valg);
                        if (drawContours)
                        {
                            int yNext = Math.Min(im.NrOfVoxelsY - 1, y + 1);

                            // Labels are read at z0, the floor of the fractional z. Each is
                            // compared with the next slice z1 (clamped to the last slice) and with
                            // row y + 1 (clamped to the last row), so edges are found across z and
                            // across y.
                            int val0 = labelIm[z0, y, xPos];
                            int val0x1 = labelIm[z1, y, xPos];
                            int val0y1 = labelIm[z0, yNext, xPos];
                            if (val0 != val0x1 && val0 > 1 && val0x1 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                            if (val0 != val0y1 && val0 > 1 && val0y1 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                            col = Color.FromArgb(255, val, val, valg);

                            if (Math.Max(Math.Max(val0, val0x1), val0y1) == 7)
                            {
                                col = Color.FromArgb(255, valg, val, val);
                            }
                        }
                        bmp.SetPixel(iy + roiSize/2, height-1-iz-roiSize/2, col);
                    }
                }
            }
            return bmp;
        }
        /// <summary>
        /// Renders the whole sagittal plane xSag with one column per y voxel, resampling z so each
        /// row spans VoxelSizeY and pixels come out square. The row count is the volume's z extent
        /// divided by VoxelSizeY, rounded: 100 slices of 2.5 over a y size of 0.7 give 357.14, so
        /// 357 rows. The overlay works as in makeIsoKeySliceAxialRightExtract, with edges found
        /// across z and y.
        /// </summary>
        static Bitmap makeIsoKeySliceSagittalRight(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xSag, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeY;
            int width = im.NrOfVoxelsY;
            int height = (int)Math.Round(im.NrOfVoxelsZ * im.VoxelSizeZ / voxSize);
            Bitmap bmp = new Bitmap(width, height);


            for (int iz = 0; iz < height; iz++)
            {
                // In the example above, row iz samples z = iz * 0.28. For iz = 10, z = 2.8, so z0
                // = 2, z1 = 3, and the weights are 0.2 and 0.8.
                double z = iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                // Clamping z1 keeps the top rows from reading past the last slice; there z0 and z1
                // can be the same slice.
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);
                double zw1 = 1 - zw0;

                for (int iy = 0; iy < width; iy++)
                {
                    // Linear interpolation between slices z0 and z1; the two weights always add up
                    // to 1.
                    double imageValue = zw0 * im[z0, iy, xSag] + zw1 * im[z1, iy, xSag];
                    byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                    byte valg = val;
                    Color col = Color.FromArgb(255,val, val, valg);

                    if (drawContours)
                    {
                        int val0 = labelIm[z0, iy, xSag];
                        int val0x1 = labelIm[z1, iy, xSag];

                        // y + 1 is clamped to the last row, so the last column of the bitmap
                        // compares a label with itself and shows no y edge.
                        int val0y1 = labelIm[z0, Math.Min(im.NrOfVoxelsY - 1, iy + 1), xSag];

                        if (val0 != val0x1 && val0 > 1 && val0x1 > 1)
                        {
                            valg = 255;
                            val = (byte)Math.Min(100, (int)val);
                        }
                        if (val0 != val0y1 && val0 > 1 && val0y1 > 1)
                        {
                            valg = 255;
                            val = (byte)Math.Min(100, (int)val);
                        }
                        col = Color.FromArgb(255, val, val, valg);
                        if (Math.Max(Math.Max(val0, val0x1), val0y1) == 7)
                        {
                            col = Color.FromArgb(255, valg, val, val);
                        }
                    }
                    // Rows are filled from the bottom, so slice 0 ends up on the bitmap's bottom
                    // row.
                    bmp.SetPixel(iy, height - 1 - iz, col);
                }
            }

            return bmp;
        }
        /// <summary>
        /// Picks the coronal plane (fixed y) where the smallest of the counts of labels 4, 6 and 7
        /// is largest, which favours a plane where all three appear. It then renders that plane
        /// with makeIsoKeySliceCoronal. A plane missing any of the three scores 0. On a tie the
        /// lowest y wins, and if no plane scores above 0, plane 0 is used.
        /// </summary>
        public static Bitmap makeKeyImMaxSliceCoronal(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int level, int window)
        {
            double max = 0;
            int maxIndex = 0;
            for (int y = 0; y < im.NrOfVoxelsY; y++)
            {
                // Counts are stored by label value, so every nonzero label here must be below 10
                // to fit the array. Label 0 is skipped.
                double[] labelCount = new double[10];
                for (int z = 0; z < im.NrOfVoxelsZ; z++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        int val = labelIm[z, y, x];
                        if (val > 0)
                        {
                            labelCount[val]++;
                        }
                    }
                }
                // Taking the minimum means a plane with 500, 300 and 40 voxels of labels 4, 6 and
                // 7 scores 40. That plane loses to one with 100, 100 and 90, which scores 90.
                double combVal = Math.Min(Math.Min(labelCount[4], labelCount[6]), labelCount[7]);
                if (combVal > max)
                {
                    max = combVal;
                    maxIndex = y;
                }
            }
            if (maxIndex < 0)
            {
                return null;
            }

            return makeIsoKeySliceCoronal(im, labelIm, maxIndex, level, window);
        }

        /// <summary>
        /// Grey-only version of makeIsoKeySliceAxialRightExtract. It uses the same square layout,
        /// paints black outside the x and y bounds and applies the same level/window ramp, with no
        /// label input.
        /// </summary>
        public static Bitmap makeIsoKeySliceAxialExtract(IImageVolume16bitSlices im, int xPos, int yPos, int zPos, int roiSize, int level, int window)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);

            for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
            {
                int x = xPos + iy;
                for (int ix = -roiSize / 2; ix <= roiSize / 2; ix++)
                {
                    int y = yPos + ix;
                    if (x < 0 || x > im.NrOfVoxelsX - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[zPos, y, x];
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        Color col = Color.FromArgb(255, val, valg, val);
                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, col);
                    }
                }
            }
            return bmp;
        }
        /// <summary>
        /// Counterpart of makeKeyLungLobeImMaxSliceSagittalRight that counts labels 3 and 5 instead
        /// of 4 and 6 and renders with makeIsoKeySliceSagittalLeft. Ties and the empty case behave
        /// the same way.
        /// </summary>
        public static Bitmap makeKeyLungLobeImMaxSliceSagittalLeft(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int level, int window, bool drawContours)
        {
            double maxCount = 0;
            int maxCountIndex = 0;
            for (int x = 0; x < im.NrOfVoxelsX; x++)
            {
                double labelCount = 0;
                for (int z = 0; z < im.NrOfVoxelsZ; z++)
                {
                    for (int y = 0; y < im.NrOfVoxelsY; y++)
                    {
                        int val = labelIm[z, y, x];
                        switch (val)
                        {
                            case 3:
                            case 5:
                                labelCount++;
                                break;
                        }
                    }
                }
                if (labelCount > maxCount)
                {
                    maxCount = labelCount;
                    maxCountIndex = x;
                }
            }
            if (maxCountIndex < 0)
            {
                return null;
            }
            return makeIsoKeySliceSagittalLeft(im, labelIm, maxCountIndex, level, window, drawContours);
        }


        /// <summary>
        /// Same layout and level/window ramp as makeIsoKeySliceAxialRightExtract, but edges are
        /// tinted green. Color.FromArgb(255, val, valg, val) puts the raised valg into green, so an
        /// edge over grey 180 becomes (100, 255, 100). Label 7 gets no colour of its own.
        /// </summary>
        public static Bitmap makeIsoKeySliceAxialLeftExtract(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);

            for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
            {
                int x = xPos + iy;
                for (int ix = -roiSize / 2; ix <= roiSize / 2; ix++)
                {
                    int y = yPos + ix;
                    if (x < 0 || x > im.NrOfVoxelsX - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[zPos, y, x];
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        Color col;

                        if (drawContours)
                        {
                            // Both neighbours are clamped to the last index, so the last column
                            // and row show no edge in that direction.
                            int xNext = Math.Min(im.NrOfVoxelsX - 1, x+1);
                            int yNext = Math.Min(im.NrOfVoxelsY - 1, y+1);
                            int val1 = labelIm[zPos, y, x];
                            int val2 = labelIm[zPos, y, xNext];
                            int val3 = labelIm[zPos, yNext, x];
                            if (val1 != val2 && val1 > 1 && val2 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                            if (val1 != val3 && val1 > 1 && val3 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                        }
                        col = Color.FromArgb(255, val, valg, val);
                        bmp.SetPixel(iy + roiSize/2, ix + roiSize/2, col);
                    }
                }
            }
            return bmp;
        }
        public static Bitmap makeIsoKeySliceAxialLeft(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int z, int level, int window, bool drawContours)
        {
            return null;
        }

        /// <summary>
        /// Left counterpart of makeIsoKeySliceSagittalRightExtract. It uses the same z sampling,
        /// layout and edge test (slice z0 against z1, row y against y + 1), tints edges green and
        /// gives label 7 no colour of its own.
        /// </summary>
        public static Bitmap makeIsoKeySliceSagittalLeftExtract(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xPos, int yPos, int zPos, int roiSize, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeX;
            int width = roiSize + 1;
            int height = roiSize + 1;
            Bitmap bmp = new Bitmap(width, height);


            for (int iz = -roiSize / 2; iz <= roiSize / 2; iz++)
            {
                double z = zPos + iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);

                for (int iy = -roiSize / 2; iy <= roiSize / 2; iy++)
                {
                    int y = yPos + iy;
                    if (z < 0 || z > im.NrOfVoxelsZ - 1 || y < 0 || y > im.NrOfVoxelsY - 1) // transparent if outside dataset
                    {
                        bmp.SetPixel(iy + roiSize/2, height - 1 - iz - roiSize/2, Color.Black);
                    }
                    else
                    {
                        double imageValue = im[z, y, xPos];
                        byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                        byte valg = val;
                        Color col;
                        if (drawContours)
                        {
                            int yNext = Math.Min(im.NrOfVoxelsY - 1, y + 1);

                            int val0 = labelIm[z0, y, xPos];
                            int val0x1 = labelIm[z1, y, xPos];
                            int val0y1 = 0;

                            if (yNext >= 0)
                            {
                                val0y1 = labelIm[z0, yNext, xPos];
                            }
                            if (val0 != val0x1 && val0 > 1 && val0x1 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                            if (val0 != val0y1 && val0 > 1 && val0y1 > 1)
                            {
                                valg = 255;
                                val = (byte)Math.Min(100, (int)val);
                            }
                        }
                        col = Color.FromArgb(255, val, valg, val);
                        bmp.SetPixel(iy + roiSize/2, height - 1 - iz - roiSize/2, col);
                    }
                }
            }
            return bmp;
        }
        /// <summary>
        /// Left counterpart of makeIsoKeySliceSagittalRight. It uses the same plane size, z
        /// interpolation and bottom-up rows, with label edges tinted green.
        /// </summary>
        static Bitmap makeIsoKeySliceSagittalLeft(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int xSag, int level, int window, bool drawContours)
        {
            double voxSize = im.VoxelSizeY;
            int width = im.NrOfVoxelsY;
            int height = (int)Math.Round(im.NrOfVoxelsZ * im.VoxelSizeZ / voxSize);
            Bitmap bmp = new Bitmap(width, height);

            for (int iz = 0; iz < height; iz++)
            {
                double z = iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);
                double zw1 = 1 - zw0;

                for (int iy = 0; iy < width; iy++)
                {
                    double imageValue = zw0 * im[z0, iy, xSag] + zw1 * im[z1, iy, xSag];
                    byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                    byte valg = val;
                    Color col = Color.FromArgb(255, val, valg, val);
                    if (drawContours)
                    {

                        int val0 = labelIm[z0, iy, xSag];
                        int val0x1 = labelIm[z1, iy, xSag];
                        int val0y1 = labelIm[z0, Math.Min(im.NrOfVoxelsY - 1, iy + 1), xSag];
                        if (val0 != val0x1 && val0 > 1 && val0x1 > 1)
                        {
                            valg = 255;
                            val = (byte)Math.Min(100, (int)val);
                        }
                        if (val0 != val0y1 && val0 > 1 && val0y1 > 1)
                        {
                            valg = 255;
                            val = (byte)Math.Min(100, (int)val);
                        }
                        col = Color.FromArgb(255, val, valg, val);
                    }
                    bmp.SetPixel(iy, height - 1 - iz, col);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Renders the whole coronal plane yCor with one column per x voxel, resampling z to steps
        /// of VoxelSizeX as the sagittal renderers do. Labels are always overlaid. Each pixel
        /// checks the label at (z0, x), at the next slice z1, and at the next column x + 1 (clamped
        /// to the last column), and colours certain label pairs found among those three.
        /// </summary>
        public static Bitmap makeIsoKeySliceCoronal(IImageVolume16bitSlices im, IImageVolume8bitSlices labelIm, int yCor, int level, int window)
        {
            double voxSize = im.VoxelSizeX;
            int width = im.NrOfVoxelsX;
            int height = (int)Math.Round(im.NrOfVoxelsZ * im.VoxelSizeZ / voxSize);
            Bitmap bmp = new Bitmap(width, height);


            for (int iz = 0; iz < height; iz++)
            {
                double z = iz * voxSize / im.VoxelSizeZ;
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(im.NrOfVoxelsZ - 1, z0 + 1);
                double zw0 = 1 - (z - z0);
                double zw1 = 1 - zw0;

                for (int ix = 0; ix < width; ix++)
                {
                    // Linear interpolation between slices z0 and z1; the weights add up to 1, as
                    // in the sagittal renderer.
                    double imageValue = zw0 * im[z0, yCor, ix] + zw1 * im[z1, yCor, ix];
                    byte val = (byte)(255.0 * Math.Min(1, Math.Max(0,imageValue - (level - window/2)) / window));
                    byte valr = val;
                    byte valg = val;
                    byte valb = val;

                    int val0 = labelIm[z0, yCor, ix];
                    int val0x1 = labelIm[z1, yCor, ix];
                    int val0y1 = labelIm[z0, yCor, Math.Min(im.NrOfVoxelsX - 1, ix + 1)];
                    // Only the first matching branch applies. If any of the three labels is 3,
                    // only a 3 meeting a 5 is tinted (green), even when 7 is also present.
                    // Otherwise a 7 meeting a 4 or a 6 is tinted red, and failing that, a 6
                    // meeting a 4 is tinted blue. The tinted channel is set to 255 and the other
                    // two are capped at 100.
                    if (val0 == 3 || val0x1 == 3 || val0y1 == 3)
                    {
                        if (val0 == 5 || val0x1 == 5 || val0y1 == 5)
                        {
                            valg = 255;
                            val = (byte)Math.Min(100, (int)val);
                            valr = val;
                            valb = val;
                        }
                    }
                    else if (val0 == 7 || val0x1 == 7 || val0y1 == 7)
                    {
                        if (val0 == 4 || val0x1 == 4 || val0y1 == 4 ||
                            val0 == 6 || val0x1 == 6 || val0y1 == 6)
                        {
                            valr = 255;
                            val = (byte)Math.Min(100, (int)val);
                            valg = val;
                            valb = val;
                        }


                    }
                    else if (val0 == 6 || val0x1 == 6 || val0y1 == 6)
                    {
                        if (val0 == 4 || val0x1 == 4 || val0y1 == 4)
                        {
                            valb = 255;
                            val = (byte)Math.Min(100, (int)val);
                            valr = val;
                            valg = val;
                        }
                    }
                    Color col = Color.FromArgb(255, valr, valg, valb);
                    // Rows are filled from the bottom, so slice 0 ends up on the bitmap's bottom
                    // row, matching the sagittal renderers.
                    bmp.SetPixel(ix, height - 1 - iz, col);
                }
            }
            return bmp;
        }
    }
}
