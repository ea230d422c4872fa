using System;
using System.Linq;
using System.Drawing;
using Interfaces;

namespace ImageClasses
{
    /// <summary>
    /// Supports list representaion of volumes
    /// </summary>
    public class ListVolRW
    {
        public const int longShift = 6;
        /// <summary>
        /// Contains volume information as run length encoded lines
        /// </summary>
        private short[][] lines;
        /// <summary>
        /// Size of dimensions
        /// </summary>
        private int[] dim = new int[3];
        /// <summary>
        /// Dimensions X
        /// </summary>
        public int X
        {
            get
            {
                return dim[0];
            }
        }
        /// <summary>
        /// Dimension Y
        /// </summary>
        public int Y
        {
            get
            {
                return dim[1];
            }
        }
        /// <summary>
        /// Dimension Z
        /// </summary>
        public int Z
        {
            get
            {
                return dim[2];
            }
        }

        /// <summary>
        /// Returns value of ith line
        /// </summary>
        /// <param name="i">Index of the line</param>
        /// <returns>Returns value of ith line</returns>
        internal short[] this[int i]
        {
            get
            {
                return lines[i];
            }
        }

        /// <summary>
        /// Construct volume from list of short numbers. The encoding is run length
        /// </summary>
        /// <param name="buffer">Sequence of short numbers</param>
        /// <param name="dimensions">Dimensions of the volume</param>
        public ListVolRW(short[] buffer, int[] dimensions)
        {
            // Buffer layout: Y*Z line lengths first (0 means an empty line, kept as null), then
            // every non-empty line's data back to back.
            dim = dimensions;
            int len = dim[1] * dim[2];
            lines = new short[len][];
            int i, k;
            for (k = 0; k < len; k++)
            {
                int val = buffer[k];
                if (val != 0)
                {
                    lines[k] = new short[val];
                }
                else
                {
                    lines[k] = null;
                }
            }
            for (i = 0; i < len; i++)
            {
                if (lines[i] != null)
                {
                    int size = lines[i].Length;
                    // k equals len here, so line data is read straight after the length header, in
                    // the same line order.
                    Array.Copy(buffer, k, lines[i], 0, size);
                    k += size;
                }
            }
        }

        public IImageVolume8bitSlices createImageFromList(double[] voxelSpacing, byte byteFillVal)
        {
            ListVolRW listVol = this;
            IImageVolume8bitSlices im = new ImageRWslices8(listVol.X, listVol.Y, listVol.Z, voxelSpacing[0], voxelSpacing[1], voxelSpacing[2]);
            int listLin = 0;
            // Line index runs Y fastest within each slice (z*Y + y), matching the order the
            // constructor read them.
            for (int i = 0; i < listVol.Z; i++)
            {
                for (int j = 0; j < listVol.Y; j++, listLin++)
                {
                    if (listVol[listLin] != null)
                    {
                        createLineFromListVol(im, listVol[listLin], i, j, byteFillVal);
                    }
                }
            }
            return im;
        }

        private void createLineFromListVol(IImageVolume8bitSlices im, short[] row, int slice_num, int row_num, byte fillVal)
        {
            int last = -1;
            for (int j = 0; j < row.Length; j++)
            {
                short val = row[j];
                // Each entry packs a 10-bit position (bits 0-9) and a 5-bit count (bits 10-14); a
                // negative value opens a run that a later non-negative value closes.
                ushort nbr_pts = (ushort)((val >> 0xa) & 0x1f);
                if (last < 0)
                {
                    last = (val & 0x3ff) + 1;
                }
                if (val >= 0)
                {
                    // Example: val = (3 << 10) | 20 alone gives last = 21, num = 4, filling X =
                    // 21..24.
                    int num = ((val & 0x3ff) + nbr_pts) + 2 - last;
                    // The end is clamped to the image width, so runs past the edge are cut off.
                    for (int k = last; k < Math.Min(im.NrOfVoxelsX, last + num); k++)
                    {
                        im[slice_num, row_num, k] = fillVal;
                    }
                    last = -1;
                }
            }
        }
    }
}
