/*
 * Holds a 16-bit voxel volume as an array of Z slices, each a ushort[Y, X] array, together with
 * voxel counts, voxel sizes in mm and rescale slope and intercept. Constructors can allocate the
 * slices from sizes, wrap existing slices, or convert a 2D int array or a bitmap. They can also
 * read a volume from disk, choosing the VSR, MetaImage or ICS/IDS reader by file extension. Voxels
 * are read through integer indexers and through a double-coordinate indexer that interpolates
 * according to interpolationMode, caching its neighbourhood between calls. Gradients, a chamfer
 * distance transform, bitmap rendering and the VSR, MHD and ICS/IDS writers all work directly on
 * the same slice arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Media3D;

using Geometry;

using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using MathUtil;

using System.Threading.Tasks;
using Interfaces;

namespace ImageClasses
{
    public partial class ImageRWslices16 : Interfaces.IImageVolume16bitSlices
    {
        /// <summary>
        /// Voxel storage indexed as sliceData16[z][y, x]; each slice is a separate 2D array, so
        /// slices can be swapped or shared through GetSlice and SetSlice. It stays null when a
        /// reader returns before allocating, which HasVoxelData reports.
        /// </summary>
        private ushort[][,] sliceData16;

        public string fileName;
        public string fullFileName;

        /// <summary>
        /// Offset that readers store as a negative Intercept (-1000) when a file gives no
        /// intercept, so stored value plus Intercept gives the rescaled value, e.g. a stored 1000
        /// plus -1000 gives 0.
        /// </summary>
        public const int DefaultHUoffset = 1000;

        public double[] windowWidthSliceWise;
        public double[] windowCenterSliceWise;

        public DoublePoint3D bbOffsetMM;

        private double voxelSizeX;
        private double voxelSizeY;
        private double voxelSizeZ;
        private int nrOfVoxelsX;
        private int nrOfVoxelsY;
        private int nrOfVoxelsZ;
        private bool signed;
        /// <summary>
        /// Rescale parameters; the ICS reader leaves Intercept at -1024 whenever it shifted voxels
        /// by +1024 on load, so a stored 1024 maps back to 0.
        /// </summary>
        private double intercept;
        private double slope;

        private int[] instanceNumber;
        /// <summary>
        /// The ICS constructor fills this with a single entry taken from the header origin, and
        /// only when that origin is nonzero on some axis.
        /// </summary>
        private DoublePoint3D[] imagePositionPatientList;
        private double[] sliceLocation;
        private string description;

        public DoublePoint3D ImagePositionPatient;
        public IntPoint3D origin;

        /// <summary>
        /// Formats as "[X Y Z]{sx sy sz}" with sizes to two decimals, e.g. [512 512 100]{0.50 0.50
        /// 1.25}; no culture is passed, so the decimal separator follows the current thread
        /// culture.
        /// </summary>
        public override String ToString()
        {
            return "[" + NrOfVoxelsX + " " + NrOfVoxelsY + " " + NrOfVoxelsZ + "]{" + VoxelSizeX.ToString("0.00") + " " + VoxelSizeY.ToString("0.00") + " " + VoxelSizeZ.ToString("0.00") + "}";
        }

        public double VoxelSizeX
        {
            get { return voxelSizeX; }
            set { voxelSizeX = value; }
        }
        public double VoxelSizeY
        {
            get { return voxelSizeY; }
            set { voxelSizeY = value; }
        }
        public double VoxelSizeZ
        {
            get { return voxelSizeZ; }
            set { voxelSizeZ = value; }
        }
        public int NrOfVoxelsX
        {
            get { return nrOfVoxelsX; }
            set { nrOfVoxelsX = value; }
        }
        public int NrOfVoxelsY
        {
            get { return nrOfVoxelsY; }
            set { nrOfVoxelsY = value; }
        }
        public int NrOfVoxelsZ
        {
            get { return nrOfVoxelsZ; }
            set { nrOfVoxelsZ = value; }
        }
        public bool Signed
        {
            get { return signed; }
            set { signed = value; }
        }

        public double Intercept
        {
            get { return intercept; }
            set { intercept = value; }
        }

        public double Slope
        {
            get { return slope; }
            set { slope = value; }
        }
        public int NrBitsStored { get; set; }

        public int HighBitPosition { get; set; }
        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }
        public DoublePoint3D[] ImagePositionPatientList
        {
            get { return imagePositionPatientList; }
            set { imagePositionPatientList = value; }
        }
        public double[] SliceLocation
        {
            get { return sliceLocation; }
            set { sliceLocation = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        #region IImageVolume Members

        /// <summary>
        /// Compares only the three voxel counts, so volumes with different voxel sizes still count
        /// as equal.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return imageVolume.NrOfVoxelsX == NrOfVoxelsX && imageVolume.NrOfVoxelsY == NrOfVoxelsY && imageVolume.NrOfVoxelsZ == NrOfVoxelsZ;
        }

        #endregion

        /// <summary>
        /// Selects the path the double-coordinate indexer takes; trilinear is the default, and any
        /// value not matched there falls back to nearest-neighbour rounding.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;

        #region interpolation code
        private TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
        private TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();
        private TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
        private TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();
        /// <summary>
        /// Cached 4x4x4 neighbourhood for tricubic and Catmull-Rom sampling, indexed [x][y][z];
        /// samplePoint4 records the floor cell it was filled for, and its start of (-1,-1,-1) can
        /// never match because negative coordinates are rejected first, so the first call always
        /// fills it.
        /// </summary>
        double[][][] sample4;
        IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
        /// <summary>
        /// Cached 3x3x3 neighbourhood for the quadratic modes, keyed by the rounded sample point in
        /// samplePoint3; the same (-1,-1,-1) start forces a fill on first use.
        /// </summary>
        double[][][] sample3;
        IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);
        public BoundaryType boundaryMode = BoundaryType.reflected;

        #endregion
        /// <summary>
        /// Optional limits on the extent distanceTransform processes; -1 means unset, and
        /// distanceTransform replaces any negative value by the full voxel count on first use.
        /// </summary>
        public int NrOfVoxelsXValid = -1;
        public int NrOfVoxelsYValid = -1;
        public int NrOfVoxelsZValid = -1;

        // constructor for ImageRWslices16 with ushort data
        public ImageRWslices16(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ, bool empty = false)
        {
            // Allocates one ushort[Y, X] array per slice; with empty set only the outer array of Z
            // null slots is created, so slices must be supplied through SetSlice. On an
            // OutOfMemoryException it forces a full garbage collection and retries once, and that
            // retry allocates every slice whatever empty says. Any failure returns before counts
            // and sizes are assigned, leaving them at zero.
            try
            {
                sliceData16 = new ushort[NrOfVoxelsZ][,];
                if (!empty)
                {
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("out of memory" + ome.Message);
                Console.WriteLine("starting garbage collcection...");
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch { }
                try
                {
                    sliceData16 = new ushort[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (OutOfMemoryException ome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + ome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
        }

        // constructor for ImageRWslices16 with existing ushort slices
        public ImageRWslices16(ushort[][,] slicewiseShortArr, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            // Wraps the given slice array without copying, so later writes through this image
            // change the caller's arrays and the other way round. X and Y come from slice 0
            // (GetLength(1) is columns, GetLength(0) rows), so all slices are expected to share
            // that shape. An empty array leaves the image with zero dimensions and no voxel data.
            if (slicewiseShortArr.Length != 0)
            {
                NrOfVoxelsX = slicewiseShortArr[0].GetLength(1);
                NrOfVoxelsY = slicewiseShortArr[0].GetLength(0);
                NrOfVoxelsZ = slicewiseShortArr.Length;
                this.VoxelSizeX = VoxelSizeX;
                this.VoxelSizeY = VoxelSizeY;
                this.VoxelSizeZ = VoxelSizeZ;
                sliceData16 = slicewiseShortArr;
            }
        }

        /// <summary>
        /// Builds a single-slice image with 1 mm voxels from a [row, column] int array. The cast to
        /// ushort keeps only the low 16 bits, so -1 becomes 65535 and 70000 becomes 4464.
        /// </summary>
        public ImageRWslices16(Int32[,] intArr)
        {

            NrOfVoxelsX = intArr.GetLength(1);
            NrOfVoxelsY = intArr.GetLength(0);
            NrOfVoxelsZ = 1;

            VoxelSizeX = 1.0;
            VoxelSizeY = 1.0;
            VoxelSizeZ = 1.0;
            try
            {
                sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("not enough memory" + ome.Message);
                return;
            }

            // Only slice 0 exists, so j stays 0 for the whole copy.
            int j = 0;
            for (int y = 0; y < NrOfVoxelsY; y++)
            {
                for (int x = 0; x < NrOfVoxelsX; x++)
                {
                    sliceData16[j][y, x] = (ushort)(intArr[y, x]);
                }
            }
        }

        /// <summary>
        /// Builds NrOfVoxelsZ identical slices from a bitmap, each pixel converted to the integer
        /// mean of its red, green and blue bytes, e.g. (200, 100, 51) gives 351 / 3 = 117. Voxel
        /// sizes default to 1.
        /// </summary>
        public ImageRWslices16(System.Drawing.Bitmap bmp, int NrOfVoxelsZ)
        {
            NrOfVoxelsX = bmp.Width;
            NrOfVoxelsY = bmp.Height;
            this.NrOfVoxelsZ = NrOfVoxelsZ;

            VoxelSizeX = 1.0;
            VoxelSizeY = 1.0;
            VoxelSizeZ = 1.0;
            try
            {
                sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("not enough memory" + ome.Message);
                return;
            }

            // Locking as 24bpp RGB makes GDI+ present three bytes per pixel in blue, green, red
            // order whatever the bitmap's own format; Stride gives each row start because rows can
            // be padded beyond Width * 3.
            BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int count = 0;
            unsafe
            {
                byte* ptr = (byte*)(void*)bitmapData.Scan0;
                for (int i = 0; i < bitmapData.Height; ++i)
                {
                    byte* row = ptr + (i * bitmapData.Stride);
                    for (int j = 0; j < bitmapData.Width; ++j)
                    {
                        int bValue = *row;
                        int gValue = *(row + 1);
                        int rValue = *(row + 2);
                        // The same grey value goes into every slice, so the volume is the image
                        // repeated along Z.
                        for (count = 0; count < NrOfVoxelsZ; count++)
                            sliceData16[count][i, j] = (ushort)((rValue + gValue + bValue) / 3);
                        row += 3;
                    }
                }
            }
            bmp.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Chooses a reader by extension: .vsr and .mhd/.raw fill this instance and return;
        /// otherwise any .ics or .ids suffix is stripped, a float ICS volume is tried and
        /// converted, and last a 16-bit integer ICS/IDS pair is read. When the .ics file is missing
        /// or its header does not report 16 bits, the constructor returns with zero dimensions and
        /// no voxel data.
        /// </summary>
        public ImageRWslices16(string fileName)
        {
            if (fileName.EndsWith(".vsr"))
            {
                readVsrImage(this, fileName);
                return;
            }
            if (fileName.EndsWith(".mhd") || fileName.EndsWith(".raw"))
            {
                readMhdImage(this, fileName);
                return;
            }

            if (fileName.EndsWith(".ics")) fileName = fileName.Remove(fileName.Length - 4);
            if (fileName.EndsWith(".ids")) fileName = fileName.Remove(fileName.Length - 4);

            // ImageFromFloat32 returns null unless the header declares float format; on success
            // its slices are taken over by reference and only sizes are copied, so slope and
            // intercept stay at zero.
            ImageRWslices16 im32 = (ImageRWslices16)ImageFromFloat32(fileName);
            if (im32 != null)
            {
                sliceData16 = im32.sliceData16;
                NrOfVoxelsX = im32.NrOfVoxelsX;
                NrOfVoxelsY = im32.NrOfVoxelsY;
                NrOfVoxelsZ = im32.NrOfVoxelsZ;

                VoxelSizeX = im32.VoxelSizeX;
                VoxelSizeY = im32.VoxelSizeY;
                VoxelSizeZ = im32.VoxelSizeZ;
                return;
            }

            FileInfo fi = new FileInfo(fileName + ".ics");
            if (!fi.Exists) return;
            ICSHeader icsH = new ICSHeader(fileName);
            if (icsH.NrOfBits != 16) return;


            TextReader tri = fi.OpenText();
            tri.Close();
            tri = fi.OpenText();

            double slope = 1;
            double intercept = 0;
            string line;
            // Scans tab-separated lines for history entries naming the rescale slope and
            // intercept, in the form WriteIcsHeader writes them, e.g. history, rescale_slope, 1;
            // numbers parse in en-US culture, so a dot is the decimal separator.
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split('\t');
                if (str[0] == "history")
                {
                    if (str[1] == "rescale_slope")
                        slope = double.Parse(str[2], ImageRW.culture_en_US);
                    else if (str[1] == "rescale_intercept")
                        intercept = double.Parse(str[2], ImageRW.culture_en_US);
                }
            }
            // A zero slope would collapse every voxel to the intercept, so it is treated as 1.
            if (slope == 0.0) slope = 1.0;
            this.intercept = intercept;
            this.slope = slope;
            this.signed = icsH.Signed;

            tri.Close();

            this.Slope = slope;
            this.Intercept = intercept;
            this.NrOfVoxelsX = icsH.NrOfVoxelsX;
            this.NrOfVoxelsY = icsH.NrOfVoxelsY;
            this.NrOfVoxelsZ = icsH.NrOfVoxelsZ;
            this.VoxelSizeX = icsH.VoxelSizeX;
            this.VoxelSizeY = icsH.VoxelSizeY;
            this.VoxelSizeZ = icsH.VoxelSizeZ;

            // Allocation failure resets the counts to zero so callers see an empty image.
            try
            {
                sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                NrOfVoxelsX = 0;
                NrOfVoxelsY = 0;
                NrOfVoxelsZ = 0;
                return;
            }
            this.fileName = fi.Name;
            this.fullFileName = fi.FullName;
            // Intercept 0 here means the file gave none, and it becomes -DefaultHUoffset; the
            // decode below overrides it with -1024 whenever it shifts values.
            if (Slope == 0) Slope = 1;
            if (Intercept == 0) Intercept = -DefaultHUoffset;

            this.signed = icsH.Signed;

            // Patient position is recorded only when the header origin is nonzero on some axis;
            // otherwise ImagePositionPatient keeps its default.
            if (icsH.OriginX != 0.0 || icsH.OriginY != 0.0 || icsH.OriginZ != 0.0)
            {
                this.imagePositionPatientList = new DoublePoint3D[1];
                this.imagePositionPatientList[0] = this.ImagePositionPatient = new DoublePoint3D(icsH.OriginX, icsH.OriginY, icsH.OriginZ);
            }

            FileInfo ids_fi = new FileInfo(fileName + ".ids");
            // Both branches decode each slice the same way: two bytes per voxel, big-endian when
            // ByteOrder is 2 and little-endian otherwise. With a non-identity rescale each value
            // becomes round(raw * slope + intercept + 1024), e.g. raw 1000 with slope 1 and
            // intercept -1024 stays 1000; negative results are clamped to 0 on store.
            if (icsH.ComType == ICSHeader.CompressionType.GZIP)
            {
                bool slopeIsNot1OrInterceptIsNot0 = (slope != 1 || intercept != 0);

                GZipStream gzipStream = new GZipStream(ids_fi.OpenRead(), CompressionMode.Decompress);
                byte[] data = new byte[NrOfVoxelsX * NrOfVoxelsY * 2];
                for (int sliceNr = 0; sliceNr < NrOfVoxelsZ; sliceNr++)
                {
                    int cnt = 0;
                    int read, filled = 0;
                    // GZipStream.Read can return fewer bytes than requested, so reading repeats
                    // until the slice buffer is full or the stream ends.
                    while (filled < data.Length && (read = gzipStream.Read(data, filled, data.Length - filled)) > 0)
                        filled += read;
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < NrOfVoxelsX; x++)
                        {
                            int val;
                            if (icsH.ByteOrder == 2) val = data[cnt] * 256 + data[cnt + 1];
                            else val = data[cnt + 1] * 256 + data[cnt];
                            if (slopeIsNot1OrInterceptIsNot0)
                            {
                                val = (int)System.Math.Round(val * slope + intercept + 1024.0);
                            }
                            else if (icsH.Signed && intercept == 0.0)
                            {
                                // Reached only for slope 1 and intercept 0 on signed data, so this
                                // adds 1024 to the 16-bit pattern read as unsigned. Negatives then
                                // work out through the range test and the ushort cast: raw 0xFFFF
                                // (-1) gives 66559, outside 32768..65535, and wraps to 1023; raw
                                // 0xFC00 (-1024) gives 65536 and wraps to 0; raw 0x8000 (-32768)
                                // gives 33792 and is set to 0. Positive raw values up to 31743
                                // keep value plus 1024.
                                val = (int)System.Math.Round(val * slope + 1024.0);
                                if (val >= 32768 && val < 65536) val = 0;
                            }

                            sliceData16[sliceNr][y, x] = (ushort)(System.Math.Max(0, val));
                            cnt += 2;
                        }
                    }
                }
                // Whenever values were shifted by +1024, Intercept becomes -1024 so stored value
                // plus Intercept recovers the rescaled value; unsigned data without rescale keeps
                // its raw values and Intercept -1000.
                if (slopeIsNot1OrInterceptIsNot0 || icsH.Signed) Intercept = -1024;
                gzipStream.Close();
            }
            else
            {
                // The uncompressed .ids must hold at least two bytes per voxel; a shorter file
                // zeroes the counts and returns, leaving the allocated slices unread.
                if (ids_fi.Length < 2 * NrOfVoxelsX * NrOfVoxelsY * NrOfVoxelsZ)
                {
                    NrOfVoxelsX = 0;
                    NrOfVoxelsY = 0;
                    NrOfVoxelsZ = 0;
                    return;
                }
                BinaryReader res = new BinaryReader(ids_fi.OpenRead());
                bool slopeIsNot1OrInterceptIsNot0 = (slope != 1 || intercept != 0);


                byte[] data = new byte[NrOfVoxelsX * NrOfVoxelsY * 2];
                for (int sliceNr = 0; sliceNr < NrOfVoxelsZ; sliceNr++)
                {
                    int cnt = 0;
                    // ReadBytes returns a new array of at most the requested length for each
                    // slice, replacing the buffer.
                    data = res.ReadBytes(data.Length);
                    for (int y = 0; y < NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < NrOfVoxelsX; x++)
                        {
                            int val;
                            if (icsH.ByteOrder == 2) val = data[cnt] * 256 + data[cnt + 1];
                            else val = data[cnt + 1] * 256 + data[cnt];
                            if (slopeIsNot1OrInterceptIsNot0)
                            {
                                val = (int)System.Math.Round(val * slope + intercept + 1024.0);
                            }
                            else if (icsH.Signed && intercept == 0.0)
                            {
                                val = (int)System.Math.Round(val * slope + 1024.0);
                                if (val >= 32768 && val < 65536) val = 0;
                            }
                            sliceData16[sliceNr][y, x] = (ushort)(System.Math.Max(0, val));
                            cnt += 2;
                        }
                    }
                }
                if (slopeIsNot1OrInterceptIsNot0 || icsH.Signed) Intercept = -1024;
                res.Close();
            }
        }

        /// <summary>
        /// Reads sizes from a text description and voxels from a VSR file whose own header is
        /// skipped, so the text file decides the dimensions. Lines split on tab, brackets, comma
        /// and equals, so "voxels=[10,20,30]" yields voxels, an empty field, then 10, 20, 30, which
        /// is why the numbers start at index 2. Each key is searched in a fresh pass over the file.
        /// </summary>
        public ImageRWslices16(string txtFileName, string vsrFileName)
        {
            FileInfo txtFI = new FileInfo(txtFileName);
            // A missing text file leaves the image with zero dimensions and no voxel data.
            if (!txtFI.Exists) return;
            TextReader tri = txtFI.OpenText();

            string line;
            int dimx = -1;
            int dimy = -1;
            int dimz = -1;
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', '[', ']', ',', '=' });
                if (str[0] == "voxels")
                {
                    dimx = Convert.ToInt32(str[2]);
                    dimy = Convert.ToInt32(str[3]);
                    dimz = Convert.ToInt32(str[4]);
                    break;
                }
            }

            // Voxel sizes default to 1 mm when no voxelextent line exists; a missing voxels line
            // leaves the counts at -1, so the allocation below throws and the general handler
            // returns.
            double voxelSizeX = 1.0;
            double voxelSizeY = 1.0;
            double voxelSizeZ = 1.0;

            tri.Close();
            tri = txtFI.OpenText();
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', '[', ']', ',', '=' });
                if (str[0] == "voxelextent")
                {
                    voxelSizeX = double.Parse(str[2], ImageRW.culture_en_US);
                    voxelSizeY = double.Parse(str[3], ImageRW.culture_en_US);
                    voxelSizeZ = double.Parse(str[4], ImageRW.culture_en_US);
                    break;
                }
            }
            tri.Close();

            int NrOfVoxelsX = dimx;
            int NrOfVoxelsY = dimy;
            int NrOfVoxelsZ = dimz;
            try
            {
                sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("probably not enough memory" + ome.Message);
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch { }
                try
                {
                    sliceData16 = new ushort[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (OutOfMemoryException ome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + ome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;

            this.VoxelSizeX = voxelSizeX;
            this.VoxelSizeY = voxelSizeY;
            this.VoxelSizeZ = voxelSizeZ;

            // The VSR header is read and discarded field by field in the layout readVsrImage and
            // WriteVSRImage use, ending with the three extents, so the stream sits at the first
            // voxel; voxels follow as little-endian ushort values with x fastest, then y, then z.
            FileInfo vsr_fi = new FileInfo(vsrFileName);
            BinaryReader br = new BinaryReader(vsr_fi.OpenRead());
            br.ReadInt32(); // version 
            br.ReadInt32(); // nrOfVoxelsX
            br.ReadInt32(); // nrOfVoxelsY
            br.ReadInt32(); // nrOfVoxelsZ
            int nameLength = br.ReadInt32();
            br.ReadBytes(nameLength);
            br.ReadInt32();
            br.ReadInt32();
            br.ReadInt64();
            br.ReadInt64();
            br.ReadInt32();
            br.ReadInt32();
            br.ReadDouble(); // x0
            br.ReadDouble(); // x1
            br.ReadDouble(); // x2
            br.ReadDouble(); // y0
            br.ReadDouble(); // y1
            br.ReadDouble(); // y2
            br.ReadDouble(); // z0
            br.ReadDouble(); // z1
            br.ReadDouble(); // z2
            br.ReadDouble(); // t0
            br.ReadDouble(); // t1
            br.ReadDouble(); // t2
            br.ReadDouble(); // x1-x0
            br.ReadDouble(); // y1-y0
            br.ReadDouble(); // z1-z0

            for (int z = 0; z < NrOfVoxelsZ; z++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        sliceData16[z][y, x] = br.ReadUInt16();
                    }
            br.Close();
        }

        /// <summary>
        /// Fills im from a VSR file: a header with a format number, the three voxel counts, a
        /// length-prefixed name, integer and long fields, twelve doubles and the physical extent
        /// along each axis, followed by ushort voxels with x fastest. Voxel size is extent divided
        /// by count, e.g. 256 mm over 512 voxels gives 0.5 mm. Returns im, or null when allocation
        /// fails twice.
        /// </summary>
        private IImageVolume16bitSlices readVsrImage(ImageRWslices16 im, string vsrFileName)
        {
            FileInfo vsr_fi = new FileInfo(vsrFileName);
            BinaryReader br = new BinaryReader(vsr_fi.OpenRead());
            br.ReadInt32(); // version 
            int xDim = br.ReadInt32(); // nrOfVoxelsX
            int yDim = br.ReadInt32(); // nrOfVoxelsY
            int zDim = br.ReadInt32(); // nrOfVoxelsZ
            int nameLength = br.ReadInt32();
            br.ReadBytes(nameLength);
            br.ReadInt32();
            br.ReadInt32();
            br.ReadInt64();
            br.ReadInt64();
            br.ReadInt32();
            br.ReadInt32();
            br.ReadDouble(); // x0
            br.ReadDouble(); // x1
            br.ReadDouble(); // x2
            br.ReadDouble(); // y0
            br.ReadDouble(); // y1
            br.ReadDouble(); // y2
            br.ReadDouble(); // z0
            br.ReadDouble(); // z1
            br.ReadDouble(); // z2
            br.ReadDouble(); // t0
            br.ReadDouble(); // t1
            br.ReadDouble(); // t2
            double extentX = br.ReadDouble(); // x1-x0
            double extentY = br.ReadDouble(); // y1-y0
            double extentZ = br.ReadDouble(); // z1-z0

            // The counts are set on im before allocating because the allocation below reads this
            // instance's NrOfVoxels properties, which match im when the constructor passes itself.
            im.NrOfVoxelsX = xDim;
            im.NrOfVoxelsY = yDim;
            im.NrOfVoxelsZ = zDim;

            im.VoxelSizeX = extentX / xDim;
            im.VoxelSizeY = extentY / yDim;
            im.VoxelSizeZ = extentZ / zDim;
            try
            {
                im.sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("probably not enough memory" + ome.Message);
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch { }
                try
                {
                    im.sliceData16 = new ushort[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (OutOfMemoryException ome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + ome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return null;
            }
            for (int z = 0; z < zDim; z++)
                for (int y = 0; y < yDim; y++)
                    for (int x2 = 0; x2 < xDim; x2++)
                    {
                        im.sliceData16[z][y, x2] = br.ReadUInt16();
                    }
            br.Close();
            return im;
        }

        /// <summary>
        /// Writes this volume as VSR with format number 5, replacing any existing file and adding
        /// the .vsr extension when missing. The header follows the layout readVsrImage skips: the
        /// ASCII name "none" as four bytes after its length 4, fixed integer and long fields,
        /// NrOfVoxelsX in the last integer slot, twelve doubles, then the extents as voxel size
        /// times count, so reading back gives the same voxel sizes. Voxels follow in z, y, x order
        /// as little-endian ushorts.
        /// </summary>
        public void WriteVSRImage(string fileName)
        {
            if (!fileName.EndsWith(".vsr"))
                fileName += ".vsr";
            FileInfo fi = new FileInfo(fileName);
            if (fi.Exists)
                fi.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi.OpenWrite());
            }
            catch
            {
                throw;
            }
            if (this == null) return;

            int version = 5;
            bw.Write(version);
            bw.Write(NrOfVoxelsX);
            bw.Write(NrOfVoxelsY);
            bw.Write(NrOfVoxelsZ);
            string name = "none";
            char[] cs = name.ToCharArray();
            bw.Write(name.Length);
            bw.Write(cs);
            bw.Write(16);
            bw.Write(12);
            bw.Write(long.MaxValue);
            bw.Write((long)(0));
            bw.Write(0); //Version 2 -end
            bw.Write(NrOfVoxelsX);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(0.0);
            bw.Write(1.0);
            bw.Write(VoxelSizeX * NrOfVoxelsX);
            bw.Write(VoxelSizeY * NrOfVoxelsY);
            bw.Write(VoxelSizeZ * NrOfVoxelsZ);
            for (int i = 0; i < NrOfVoxelsZ; i++)
                for (int j = 0; j < NrOfVoxelsY; j++)
                    for (int k = 0; k < NrOfVoxelsX; k++)
                        bw.Write(sliceData16[i][j, k]);
            bw.Close();
        }


        /// <summary>
        /// Reads a MetaImage header and its data file into im. Header lines split on tab and space,
        /// so "DimSize = 10 20 30" gives DimSize, =, 10, 20, 30 and the values start at index 2.
        /// The file is reopened for each key (DimSize, ElementSpacing, ElementType,
        /// ElementDataFile, CompressedData), each matched on the first field of a line.
        /// </summary>
        private IImageVolume16bitSlices readMhdImage(ImageRWslices16 im, string fileName)
        {
            // A .raw name is accepted too; both suffixes are removed so the header is found as
            // name.mhd.
            if (fileName.EndsWith(".mhd")) fileName = fileName.Remove(fileName.Length - 4);
            if (fileName.EndsWith(".raw")) fileName = fileName.Remove(fileName.Length - 4);

            FileInfo fi = new FileInfo(fileName + ".mhd");
            if (!fi.Exists)
            {
                return null;
            }
            TextReader tri = fi.OpenText();
            string line;
            int dimx = -1;
            int dimy = -1;
            int dimz = -1;
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', ' ' });
                if (str[0] == "DimSize" && str[1] == "=")
                {
                    dimx = Convert.ToInt32(str[2]);
                    dimy = Convert.ToInt32(str[3]);
                    dimz = Convert.ToInt32(str[4]);
                    break;
                }
            }

            double voxelSizeX = 1.0;
            double voxelSizeY = 1.0;
            double voxelSizeZ = 1.0;

            tri.Close();
            tri = fi.OpenText();
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', ' ' });
                if (str[0] == "ElementSpacing" && str[1] == "=")
                {
                    voxelSizeX = double.Parse(str[2], ImageRW.culture_en_US);
                    voxelSizeY = double.Parse(str[3], ImageRW.culture_en_US);
                    voxelSizeZ = double.Parse(str[4], ImageRW.culture_en_US);
                    break;
                }
            }

            int nrBitsPerPixel = 16;
            tri.Close();
            tri = fi.OpenText();
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', ' ' });
                // Only an element type containing MET_UCHAR switches to 8-bit reading; every other
                // type is read as 16-bit.
                if (str[0] == "ElementType")
                {
                    if (str[2].IndexOf("MET_UCHAR") >= 0)
                    {
                        nrBitsPerPixel = 8;
                        break;
                    }
                    break;
                }
            }

            string rawFileName = null;
            tri.Close();
            tri = fi.OpenText();
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', ' ' });
                if (str[0] == "ElementDataFile")
                {
                    // ElementDataFile is resolved relative to the header's folder, and only the
                    // first space-separated token after the equals sign is used.
                    if (str.Length > 2) rawFileName = fi.DirectoryName + "/" + str[2];
                    break;
                }
            }

            bool dataIsCompressed = false;
            tri.Close();
            tri = fi.OpenText();
            while ((line = tri.ReadLine()) != null)
            {
                string[] str = line.Split(new char[] { '\t', ' ' });
                if (str[0] == "CompressedData")
                {
                    if (str.Length > 2)
                    {
                        if (str[2].ToLower().IndexOf("true") >= 0)
                            dataIsCompressed = true;
                    }
                    break;
                }
            }
            tri.Close();


            // Backing fields are set directly; the allocation below reads this instance's
            // properties, which are im's when the constructor passes itself.
            im.nrOfVoxelsX = dimx;
            im.nrOfVoxelsY = dimy;
            im.nrOfVoxelsZ = dimz;

            im.voxelSizeX = voxelSizeX;
            im.voxelSizeY = voxelSizeY;
            im.voxelSizeZ = voxelSizeZ;


            im.fileName = fi.Name;
            im.fullFileName = fi.FullName;
            try
            {
                im.sliceData16 = new ushort[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException ome)
            {
                Console.WriteLine("probably not enough memory" + ome.Message);
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch { }
                try
                {
                    im.sliceData16 = new ushort[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        im.sliceData16[i] = new ushort[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (OutOfMemoryException ome2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + ome2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return null;
            }

            // The data file falls back to name.raw and then name.ids; if none exists null is
            // returned, though im already has its counts and allocated slices.
            if (rawFileName == null) rawFileName = fileName + ".raw";
            FileInfo rawFi = new FileInfo(rawFileName);
            if (!rawFi.Exists) rawFi = new FileInfo(fileName + ".ids");
            if (!rawFi.Exists) return null;

            BinaryReader br = null;

            br = new BinaryReader(rawFi.OpenRead());
            GZipStream gzipStream = null;
            // With CompressedData true the first reader is closed and replaced by one over a GZip
            // decompression stream of the same file, so the read loops below need no special case.
            if (dataIsCompressed)
            {
                Console.WriteLine("dataIsCompressed");
                br.Close();
                gzipStream = new GZipStream(rawFi.OpenRead(), CompressionMode.Decompress);
                br = new BinaryReader(gzipStream);
            }

            // 16-bit voxels are read little-endian with x fastest; 8-bit voxels are widened into
            // the ushort slices unchanged.
            if (nrBitsPerPixel == 16)
            {
                for (int z = 0; z < dimz; z++)
                {
                    for (int y = 0; y < dimy; y++)
                    {
                        for (int x = 0; x < dimx; x++)
                        {
                            im.sliceData16[z][y, x] = br.ReadUInt16();
                        }
                    }
                }
            }
            else
            {
                for (int z = 0; z < dimz; z++)
                {
                    for (int y = 0; y < dimy; y++)
                    {
                        for (int x = 0; x < dimx; x++)
                        {
                            im.sliceData16[z][y, x] = br.ReadByte();
                        }
                    }
                }
            }
            br.Close();
            if (gzipStream != null)
                gzipStream.Close();
            // The intercept is always -1000 for MetaImage input, whatever the header says.
            im.Intercept = -DefaultHUoffset;
            return im;
        }

        #region methods specific for interface implementation

        // New ImageRWslices16 with grid
        public ImageRWslices16 newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            // Makes a new image of the given size; this image's voxels and metadata are not
            // copied.
            return new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
        }

        public bool HasVoxelData { get { return sliceData16 != null; } }

        /// <summary>
        /// Stores the low 16 bits of val, so 70000 is kept as 4464 and -1 as 65535, and the result
        /// is always true; coordinates outside the volume throw from the array access.
        /// </summary>
        public bool SetVoxel(int x, int y, int z, int val)
        {
            sliceData16[z][y, x] = (ushort)val;
            return true;
        }

        public int GetVoxel(int x, int y, int z)
        {
            return sliceData16[z][y, x];
        }

        public ushort GetVoxel16(int x, int y, int z)
        {
            return sliceData16[z][y, x];
        }

        /// <summary>
        /// Integer indexer takes coordinates in z, y, x order while GetVoxel and SetVoxel take x,
        /// y, z.
        /// </summary>
        public int this[int z, int y, int x]
        {
            get { return GetVoxel(x, y, z); }
            set { SetVoxel(x, y, z, value); }
        }

        /// <summary>
        /// Zeros every slice in parallel, one task per z; every slice must be allocated, so an
        /// image built with empty set needs its slices supplied first.
        /// </summary>
        public void Clear()
        {
            Parallel.For(0, NrOfVoxelsZ, z => {
                Array.Clear(sliceData16[z], 0, NrOfVoxelsX * NrOfVoxelsY);
            });
        }

        /// <summary>
        /// Copies voxels one by one into the image returned by
        /// ImageVolumeUtilities.newImageSlices16LikeThis, which must already have allocated slices
        /// of at least this size.
        /// </summary>
        public ImageRWslices16 Copy()
        {
            ImageRWslices16 imageCopy = ImageVolumeUtilities.newImageSlices16LikeThis(this);
            for (int z = 0; z < NrOfVoxelsZ; z++)
                for (int j = 0; j < NrOfVoxelsY; j++)
                    for (int i = 0; i < NrOfVoxelsX; i++)
                        imageCopy[z, j, i] = this[z, j, i];
            return imageCopy;
        }

        /// <summary>
        /// Samples at fractional voxel coordinates with the method chosen by interpolationMode,
        /// returning 0 outside the volume and never a negative value. The cubic and quadratic paths
        /// cache their neighbourhood in instance fields shared by every caller of this instance.
        /// </summary>
        public virtual int this[double zd, double yd, double xd]
        {
            get
            {
                // Coordinates are narrowed to float for the trilinear and nearest-neighbour paths;
                // the cubic and quadratic paths use the double values.
                float x = (float)xd;
                float y = (float)yd;
                float z = (float)zd;
                if (interpolationMode == InterpolationType.trilinear)
                {
                    int x0, x1;
                    int y0, y1;
                    int z0, z1;
                    // The cast truncates toward zero, so x = 2.25 gives x0 = 2, x1 = 3 and weights
                    // 0.75 and 0.25. At the last index x1 is clamped to x0, so both corners are
                    // the same voxel and the edge value is returned.
                    x0 = (int)x;
                    if (x0 >= NrOfVoxelsX) return 0;
                    x1 = x0 + 1;
                    if (x1 >= NrOfVoxelsX) x1 = NrOfVoxelsX - 1;
                    y0 = (int)y;
                    if (y0 >= NrOfVoxelsY) return 0;
                    y1 = y0 + 1;
                    if (y1 >= NrOfVoxelsY) y1 = NrOfVoxelsY - 1;
                    z0 = (int)z;
                    if (z0 >= NrOfVoxelsZ) return 0;
                    z1 = z0 + 1;
                    if (z1 >= NrOfVoxelsZ) z1 = NrOfVoxelsZ - 1;
                    float ox = x - x0;
                    float ix = 1.0f - ox;
                    float oy = y - y0;
                    float iy = 1.0f - oy;
                    float oz = z - z0;
                    float iz = 1.0f - oz;
                    float v;
                    // Blends the eight corners along x, then y, then z; the result is truncated to
                    // int, not rounded, so 99.9 becomes 99.
                    if (x0 >= 0 && x1 < NrOfVoxelsX && y0 >= 0 && y1 < NrOfVoxelsY && z0 >= 0 && z1 < NrOfVoxelsZ)
                        v = (((ix * GetVoxel(x0, y0, z0) + ox * GetVoxel(x1, y0, z0)) * iy + (ix * GetVoxel(x0, y1, z0) + ox * GetVoxel(x1, y1, z0)) * oy) * iz +
                           ((ix * GetVoxel(x0, y0, z1) + ox * GetVoxel(x1, y0, z1)) * iy + (ix * GetVoxel(x0, y1, z1) + ox * GetVoxel(x1, y1, z1)) * oy) * oz);
                    else
                        v = 0;
                    return (int)(Math.Max(0, v));
                }
                else if (interpolationMode == InterpolationType.tricubic || interpolationMode == InterpolationType.Catmull_Rom)
                {
                    if (sample4 == null)
                    {
                        sample4 = new double[4][][];
                        for (int i = 0; i < 4; i++)
                        {
                            sample4[i] = new double[4][];
                            for (int j = 0; j < 4; j++)
                            {
                                sample4[i][j] = new double[4];
                            }
                        }
                    }
                    // Points outside [0, count) on any axis give 0, which also keeps the floor
                    // below at 0 or more.
                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // The 4x4x4 block spans floor-1 to floor+2 on each axis, clamped to the edge,
                    // e.g. x = 5.3 uses columns 4..7 and x = 0.3 uses 0, 0, 1, 2. It is refilled
                    // only when the floor cell changes, so repeated samples inside one cell reuse
                    // it.
                    IntPoint3D sp = new IntPoint3D((int)Math.Floor(xd), (int)Math.Floor(yd), (int)Math.Floor(zd));
                    if (sp.x != samplePoint4.x || sp.y != samplePoint4.y || sp.z != samplePoint4.z)
                    {
                        samplePoint4 = sp;
                        for (int izz = 0; izz < 4; izz++)
                        {
                            int z2 = Math.Min(Math.Max(0, sp.z - 1 + izz), nrOfVoxelsZ - 1);
                            for (int iyy = 0; iyy < 4; iyy++)
                            {
                                int y2 = Math.Min(Math.Max(0, sp.y - 1 + iyy), nrOfVoxelsY - 1);
                                for (int ixx = 0; ixx < 4; ixx++)
                                {
                                    int x2 = Math.Min(Math.Max(0, sp.x - 1 + ixx), nrOfVoxelsX - 1);

                                    sample4[ixx][iyy][izz] = GetVoxel(x2, y2, z2);
                                }
                            }
                        }
                    }
                    double val;

                    // The interpolators receive the offset within the cell, in [0, 1) on each
                    // axis.
                    if (interpolationMode == InterpolationType.tricubic)
                        val = tricubicInterpolator.getValue(sample4, xd - sp.x, yd - sp.y, zd - sp.z);
                    else
                        val = triCatmullRomInterpolator.getValue(sample4, xd - sp.x, yd - sp.y, zd - sp.z);
                    return (int)Math.Max(0, Math.Round(val));
                }
                else if (interpolationMode == InterpolationType.Franz_quadratic_cubic || interpolationMode == InterpolationType.triquadratic)
                {
                    if (sample3 == null)
                    {
                        sample3 = new double[3][][];
                        for (int i = 0; i < 3; i++)
                        {
                            sample3[i] = new double[3][];
                            for (int j = 0; j < 3; j++)
                            {
                                sample3[i][j] = new double[3];
                            }
                        }
                    }
                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // The 3x3x3 block is centred on the nearest voxel, so the offset passed on
                    // lies in [-0.5, 0.5], e.g. x = 5.6 centres on 6 with offset -0.4 and uses
                    // columns 5..7.
                    IntPoint3D sp = new IntPoint3D((int)Math.Round(xd), (int)Math.Round(yd), (int)Math.Round(zd));
                    if (sp.x != samplePoint3.x || sp.y != samplePoint3.y || sp.z != samplePoint3.z)
                    {
                        samplePoint3 = sp;
                        for (int izz = 0; izz < 3; izz++)
                        {
                            int z2 = Math.Min(Math.Max(0, sp.z - 1 + izz), nrOfVoxelsZ - 1);
                            for (int iyy = 0; iyy < 3; iyy++)
                            {
                                int y2 = Math.Min(Math.Max(0, sp.y - 1 + iyy), nrOfVoxelsY - 1);
                                for (int ixx = 0; ixx < 3; ixx++)
                                {
                                    int x2 = Math.Min(Math.Max(0, sp.x - 1 + ixx), nrOfVoxelsX - 1);

                                    sample3[ixx][iyy][izz] = GetVoxel(x2, y2, z2);
                                }
                            }
                        }
                    }
                    double val;
                    if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
                        val = triFranzQuadraticCubicInterpolator.getValue(sample3, xd - sp.x, yd - sp.y, zd - sp.z);
                    else
                        val = triQuadraticInterpolator.getValue(sample3, xd - sp.x, yd - sp.y, zd - sp.z);

                    return (int)Math.Max(0, Math.Round(val));
                }
                else
                {
                    // Nearest-neighbour fallback: rounds each coordinate and reads through the
                    // integer indexer, or returns 0 outside the volume.
                    int xRound = (int)Math.Round(x);
                    int yRound = (int)Math.Round(y);
                    int zRound = (int)Math.Round(z);
                    if (xRound >= 0 && xRound < NrOfVoxelsX && yRound >= 0 && yRound < NrOfVoxelsY && zRound >= 0 && zRound < NrOfVoxelsZ)
                        return this[zRound, yRound, xRound];
                    else return 0;
                }
            }
        }
        #endregion

        #region static functions

        /// <summary>
        /// Reads a float ICS/IDS volume through ImageRWfloat and converts it to 16 bit by rounding
        /// and clamping to 0..65535, e.g. -3.7 becomes 0, 70000.2 becomes 65535 and 12.5 becomes 12
        /// because Math.Round rounds halves to even. Returns null when name.ics is missing or its
        /// text lacks the tab-separated float format line.
        /// </summary>
        public static IImageVolume16bitSlices ImageFromFloat32(string fileName)
        {
            FileInfo fi = new FileInfo(fileName + ".ics");
            if (!fi.Exists || !File.ReadAllText(fi.FullName).Contains("representation\tformat\tfloat"))
                return null;
            ImageRWfloat imFloat = ImageRWfloat.readIdsImage(fileName);
            ImageRWslices16 im = imFloat.newImageSlices16LikeThis();
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                        im[z, y, x] = (int)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(imFloat[z, y, x])));
            return im;
        }

        #endregion


        #region slice interface
        /// <summary>
        /// Returns the live slice array, not a copy, so writes through it change this image.
        /// </summary>
        public ushort[,] GetSlice(int sliceIndex)
        {
            return sliceData16[sliceIndex];
        }

        /// <summary>
        /// Replaces slice z by reference without checking that its size matches the volume's X and
        /// Y.
        /// </summary>
        public void SetSlice(int sliceIndex, ushort[,] sliceArr)
        {
            sliceData16[sliceIndex] = sliceArr;
        }
        public ushort[][,] GetImageVolume()
        {
            return sliceData16;
        }
        #endregion

        #region gradients
        /// <summary>
        /// Central difference of neighbouring voxel values without dividing by two or by voxel
        /// size, e.g. neighbours 100 and 140 along x give 40. Components on the first or last index
        /// of an axis are 0, so no neighbour outside the volume is read.
        /// </summary>
        public DoubleVector3D gradientSimple(IntPoint3D p)
        {
            DoubleVector3D res = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                res.x = GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z);
            }
            else res.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                res.y = GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z);
            }
            else res.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                res.z = GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1);
            }
            else res.z = 0.0;

            return res;
        }

        /// <summary>
        /// Same central difference after clamping both neighbours to [vLow, vHigh], e.g. with range
        /// 0..100 neighbours 140 and 60 give 100 - 60 = 40, which limits the weight of values
        /// outside the range of interest.
        /// </summary>
        public DoubleVector3D gradientSimpleClamped(IntPoint3D p, int vLow, int vHigh)
        {
            DoubleVector3D res = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                res.x = Math.Min(Math.Max(GetVoxel(p.x + 1, p.y, p.z), vLow), vHigh) - Math.Min(Math.Max(GetVoxel(p.x - 1, p.y, p.z), vLow), vHigh);
            }
            else res.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                res.y = Math.Min(Math.Max(GetVoxel(p.x, p.y + 1, p.z), vLow), vHigh) - Math.Min(Math.Max(GetVoxel(p.x, p.y - 1, p.z), vLow), vHigh);
            }
            else res.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                res.z = Math.Min(Math.Max(GetVoxel(p.x, p.y, p.z + 1), vLow), vHigh) - Math.Min(Math.Max(GetVoxel(p.x, p.y, p.z - 1), vLow), vHigh);
            }
            else res.z = 0.0;

            return res;
        }

        /// <summary>
        /// Central difference divided by voxel size but not by two, so neighbours 100 and 140 with
        /// 0.5 mm voxels give 80 per mm along x.
        /// </summary>
        public DoubleVector3D gradient(IntPoint3D p)
        {
            DoubleVector3D res = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
            {
                res.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z)) / VoxelSizeX;
            }
            else res.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
            {
                res.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z)) / VoxelSizeY;
            }
            else res.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
            {
                res.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1)) / VoxelSizeZ;
            }
            else res.z = 0.0;

            return res;
        }

        /// <summary>
        /// Neighbours one voxel away are sampled through the interpolating indexer, so the result
        /// depends on interpolationMode; the boundary test uses the fractional position, so a point
        /// at x = 0.5 already gets an x component.
        /// </summary>
        public DoubleVector3D gradient(DoublePoint3D pp)
        {
            DoubleVector3D res = new DoubleVector3D();

            if (pp.x > 0 && pp.x < NrOfVoxelsX - 1)
            {
                res.x = (this[pp.z, pp.y, pp.x + 1] - this[pp.z, pp.y, pp.x - 1]) / VoxelSizeX;
            }
            else res.x = 0.0;
            if (pp.y > 0 && pp.y < NrOfVoxelsY - 1)
            {
                res.y = (this[pp.z, pp.y + 1, pp.x] - this[pp.z, pp.y - 1, pp.x]) / VoxelSizeY;
            }
            else res.y = 0.0;
            if (pp.z > 0 && pp.z < NrOfVoxelsZ - 1)
            {
                res.z = (this[pp.z + 1, pp.y, pp.x] - this[pp.z - 1, pp.y, pp.x]) / VoxelSizeZ;
            }
            else res.z = 0.0;

            return res;
        }

        /// <summary>
        /// Magnitude of the fractional central-difference gradient; the point is narrowed to float
        /// precision first, and the float coordinates are widened again when passed to the
        /// interpolating indexer.
        /// </summary>
        public double gradientMag(DoublePoint3D pp)
        {
            FloatPoint3D rndP = new FloatPoint3D((float)pp.x, (float)pp.y, (float)pp.z);
            DoublePoint3D res = new DoublePoint3D();

            if (rndP.x > 0 && rndP.x < NrOfVoxelsX - 1)
            {
                res.x = (this[rndP.z, rndP.y, rndP.x + 1] - this[rndP.z, rndP.y, rndP.x - 1]) / VoxelSizeX;
            }
            else res.x = 0.0;
            if (rndP.y > 0 && rndP.y < NrOfVoxelsY - 1)
            {
                res.y = (this[rndP.z, rndP.y + 1, rndP.x] - this[rndP.z, rndP.y - 1, rndP.x]) / VoxelSizeY;
            }
            else res.y = 0.0;
            if (rndP.z > 0 && rndP.z < NrOfVoxelsZ - 1)
            {
                res.z = (this[rndP.z + 1, rndP.y, rndP.x] - this[rndP.z - 1, rndP.y, rndP.x]) / VoxelSizeZ;
            }
            else res.z = 0.0;

            return Math.Sqrt(res.x * res.x + res.y * res.y + res.z * res.z);
        }
        #endregion // gradients

        // Write .mhd/.ics/.ids image functions

        #region writing mhd images 

        // write mhd and binary raw data

        public void WriteMhdIcsImage(string fileName, bool compress = false)
        {
            // Writes the raw voxels once as name.ids and two headers pointing at it: name.mhd for
            // MetaImage readers and name.ics for ICS readers. Values are stored unchanged without
            // rescaling, low byte first, e.g. 1234 becomes bytes 210 and 4. With compress the .ids
            // is gzipped in place and both headers say so.
            FileInfo icsIds_fi = new FileInfo(fileName + ".ids");
            if (icsIds_fi.Exists)
                icsIds_fi.Delete();
            BinaryWriter icsIds_bw = null;
            try { icsIds_bw = new BinaryWriter(icsIds_fi.OpenWrite()); }
            catch { throw; }
            if (this == null) return;
            int dimx = NrOfVoxelsX;
            int dimy = NrOfVoxelsY;
            int dimz = NrOfVoxelsZ;

            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;
            byte[] data = new byte[dimx * dimy * 2];
            for (int sliceNr = 0; sliceNr < dimz; sliceNr++)
            {
                int cnt = 0;
                for (int y = 0; y < dimy; y++)
                {
                    for (int x = 0; x < dimx; x++)
                    {
                        int val = GetVoxel(x, y, sliceNr);
                        data[cnt] = (byte)(val % 256);
                        data[cnt + 1] = (byte)(val / 256);
                        cnt += 2;
                    }
                }
                icsIds_bw.Write(data);
            }
            icsIds_bw.Close();
            string rawFileName = icsIds_fi.Name;
            // The .mhd ElementDataFile names the .ids file by its bare name, so readMhdImage finds
            // it in the header's folder.
            if (compress) CompressIdsButLeaveName(icsIds_fi);

            CultureInfo ci = ImageRW.culture_en_US;
            System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName + ".mhd", false);
            sw.WriteLine("ObjectType = Image");
            sw.WriteLine("NDims = 3");
            sw.WriteLine("BinaryData = True");
            sw.WriteLine("BinaryDataByteOrderMSB = False");
            if (compress) sw.WriteLine("CompressedData = True");
            else sw.WriteLine("CompressedData = False");
            sw.WriteLine("TransformMatrix = 1 0 0 0 1 0 0 0 1");
            sw.WriteLine("Offset = 0 0 0");
            sw.WriteLine("CenterOfRotation = 0 0 0");
            sw.WriteLine("AnatomicalOrientation = RAI");
            sw.WriteLine("ElementSpacing = " + voxelSizeX.ToString(ci) + " " + voxelSizeY.ToString(ci) + " " + voxelSizeZ.ToString(ci));
            sw.WriteLine("DimSize = " + dimx.ToString(ci) + " " + dimy.ToString(ci) + " " + dimz.ToString(ci));
            sw.WriteLine("ElementType = MET_USHORT");
            sw.WriteLine("ElementDataFile = " + rawFileName);
            sw.Close();
            sw = new System.IO.StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + dimx.ToString(ci) + "\t" + dimy.ToString(ci) + "\t" + dimz.ToString(ci));
            sw.WriteLine("layout\tcoordinates\tvideo");
            // No rescale history is written to this ICS header, so the ICS constructor takes its
            // default intercept when the file is read back.
            sw.WriteLine("layout\tsignificant_bits\t12");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            if (compress) sw.WriteLine("representation\tcompression\tgzip");
            else sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1\t2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("parameter\tscale\t1\t" + voxelSizeX.ToString(ci) + "\t" + voxelSizeY.ToString(ci) + "\t" + voxelSizeZ.ToString(ci));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            DoublePoint3D pPat = ImagePositionPatient;
            sw.WriteLine("parameter\tImagePositionPatient\t1\t" + pPat.x.ToString("0.000", ci) + "\t" + pPat.y.ToString("0.000", ci) + "\t" + pPat.z.ToString("0.000", ci));
            sw.Close();
        }

        /// <summary>
        /// Gzips a file under its own name: the file is first moved to name.tmp, which also
        /// repoints the FileInfo there, then the .tmp is compressed into a new file with the
        /// original name and deleted. The FileInfo passed in therefore refers to the removed .tmp
        /// afterwards.
        /// </summary>
        public static void CompressIdsButLeaveName(FileInfo fileToCompress)
        {
            string sDocument = fileToCompress.FullName;
            string tmpDoc = sDocument + ".tmp";
            fileToCompress.Refresh();
            fileToCompress.MoveTo(tmpDoc);

            using (FileStream sourceFile = fileToCompress.OpenRead())
            using (FileStream destinationFile = File.Create(sDocument))
            using (GZipStream output = new GZipStream(destinationFile, CompressionMode.Compress))
            {
                sourceFile.CopyTo(output);
                Console.WriteLine("Compressed {0} from {1} to {2} bytes.", fileToCompress.Name, fileToCompress.Length.ToString(), destinationFile.Length.ToString());
            }
            fileToCompress.Delete();
        }

        // Write g3d file in sagittal orientation
        public void WriteIdsImageSagittal(string fileName)
        {
            // Writes the volume resliced along x: each output slice is the YZ plane at one x,
            // filled with y fastest and then z from the top slice down, so output z index 0 holds
            // input slice NrOfVoxelsZ - 1. Sizes and scale in the header are reordered to y, z, x
            // to match. Values are stored unchanged, low byte first.
            FileInfo ids_fi = new FileInfo(fileName + ".ids");
            if (ids_fi.Exists)
                ids_fi.Delete();
            BinaryWriter bw;
            try { bw = new BinaryWriter(ids_fi.OpenWrite()); }
            catch { throw; }

            if (this == null) return;

            int dimx = NrOfVoxelsX;
            int dimy = NrOfVoxelsY;
            int dimz = NrOfVoxelsZ;

            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;

            byte[] data = new byte[dimy * dimz * 2];
            for (int sliceYZ = 0; sliceYZ < dimx; sliceYZ++)
            {
                int cnt = 0;
                for (int z = 0; z < dimz; z++)
                {
                    for (int y = 0; y < dimy; y++)
                    {
                        int val = GetVoxel(sliceYZ, y, NrOfVoxelsZ - 1 - z);
                        data[cnt] = (byte)(val % 256);
                        data[cnt + 1] = (byte)(val / 256);
                        cnt += 2;
                    }
                }
                bw.Write(data);
            }
            bw.Close();

            CultureInfo ci = ImageRW.culture_en_US;


            System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + dimy.ToString(ci) + "\t" + dimz.ToString(ci) + "\t" + dimx.ToString(ci));
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("layout\tsignificant_bits\t12");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1\t2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("parameter\tscale\t1\t" + voxelSizeY.ToString(ci) + "\t" + voxelSizeZ.ToString(ci) + "\t" + voxelSizeX.ToString(ci));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            DoublePoint3D pPat = ImagePositionPatient;
            sw.WriteLine("parameter\tImagePositionPatient\t1\t" + pPat.x.ToString("0.000", ci) + "\t" + pPat.y.ToString("0.000", ci) + "\t" + pPat.z.ToString("0.000", ci));
            sw.Close();
        }
        #endregion

        // write g3d files

        #region g3d functions

        public void WriteIdsImage(string fileName)
        {
            // Writes voxels shifted to the file's fixed intercept of -1024: each value becomes
            // stored + Intercept + 1024, clamped at 0. With Intercept -1000 a stored 1000 is
            // written as 1024; the ICS constructor reads it as 1024 - 1024 + 1024 = 1024 with
            // Intercept -1024, so the rescaled value 0 is kept.
            FileInfo ids_fi = new FileInfo(fileName + ".ids");
            if (ids_fi.Exists)
                ids_fi.Delete();
            BinaryWriter bw;
            try { bw = new BinaryWriter(ids_fi.OpenWrite()); }
            catch { throw; }
            if (this == null) return;

            int dimx = NrOfVoxelsX;
            int dimy = NrOfVoxelsY;
            int dimz = NrOfVoxelsZ;

            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;
            byte[] data = new byte[dimx * dimy * 2];
            for (int sliceNr = 0; sliceNr < dimz; sliceNr++)
            {
                int cnt = 0;
                for (int y = 0; y < dimy; y++)
                {
                    for (int x = 0; x < dimx; x++)
                    {
                        int val = (int)(Math.Round(System.Math.Max(0, GetVoxel(x, y, sliceNr) + Intercept + 1024.0)));
                        data[cnt] = (byte)(val % 256);
                        data[cnt + 1] = (byte)(val / 256);
                        cnt += 2;
                    }
                }
                bw.Write(data);
            }
            bw.Close();
            WriteIcsHeader(fileName);
        }

        /// <summary>
        /// The history lines match what the ICS constructor scans for; the fixed -1024 intercept
        /// describes data shifted the way WriteIdsImage shifts it.
        /// </summary>
        public void WriteIcsHeader(string fileName)
        {
            CultureInfo ci = ImageRW.culture_en_US;

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + NrOfVoxelsX.ToString(ci) + "\t" + NrOfVoxelsY.ToString(ci) + "\t" + NrOfVoxelsZ.ToString(ci));
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("layout\tsignificant_bits\t12");
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1\t2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ci) + "\t" + VoxelSizeY.ToString(ci) + "\t" + VoxelSizeZ.ToString(ci));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            DoublePoint3D pPat = ImagePositionPatient;
            sw.WriteLine("parameter\tImagePositionPatient\t1\t" + pPat.x.ToString("0.000", ci) + "\t" + pPat.y.ToString("0.000", ci) + "\t" + pPat.z.ToString("0.000", ci));
            sw.WriteLine("history\trescale_slope\t1");
            sw.WriteLine("history\trescale_intercept\t-1024");
            sw.Close();
        }
        #endregion


        /// <summary>
        /// Renders one slice as grey RGB, mapping level to 128 and level plus or minus window/2 to
        /// about 255 and 1, with integer arithmetic and clamping to 0..255. With level 1024 and
        /// window 400, a voxel of 1224 gives 128 + 127 * 200 / 200 = 255 and 824 gives 1. Window
        /// must be at least 2, since window / 2 is used as an integer divisor.
        /// </summary>
        public Bitmap toBitmap(int sliceNr, int level, int window)
        {
            Bitmap res = new Bitmap(NrOfVoxelsX, NrOfVoxelsY);
            BitmapData bitmapData = res.LockBits(new Rectangle(0, 0, res.Width, res.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            unsafe
            {
                byte* ptr = (byte*)(void*)bitmapData.Scan0;
                for (int j = 0; j < bitmapData.Height; ++j)
                {
                    for (int i = 0; i < bitmapData.Width; ++i)
                    {
                        int val = 128 + 127 * (this[sliceNr, j, i] - level) / (window / 2);
                        if (val < 0) val = 0;
                        else if (val > 255) val = 255;
                        byte v = (byte)val;
                        *ptr = v;
                        *(ptr + 1) = v;
                        *(ptr + 2) = v;
                        ptr += 3;
                    }
                    // Skips the row padding so ptr starts the next row at Scan0 plus Stride times
                    // the row.
                    ptr += bitmapData.Stride - bitmapData.Width * 3;
                }
            }
            res.UnlockBits(bitmapData);
            return res;
        }

        /// <summary>
        /// Two-pass chamfer distance transform done in place: zero voxels act as sources and keep
        /// 0, and each nonzero voxel is replaced by the smallest of its own value and each
        /// neighbour's value plus the distance to that neighbour. The forward pass carries
        /// distances from low to high indices, the backward pass the other way. Results are in mm
        /// times DistScale, and a nonzero voxel can only decrease, so its start value is an upper
        /// bound.
        /// </summary>
        public void distanceTransform(double DistScale = 100)
        {
            ImageRWslices16 contours = this;

            // compute distance map weight filter
            int[,,] weightsInt = new int[3, 3, 3];
            for (int zMask = -1; zMask <= 1; zMask++)
            {
                for (int yMask = -1; yMask <= 1; yMask++)
                {
                    for (int xMask = -1; xMask <= 1; xMask++)
                    {
                        double xmm = xMask * contours.VoxelSizeX;
                        double ymm = yMask * contours.VoxelSizeY;
                        double zmm = zMask * contours.VoxelSizeZ;
                        // Weight is the mm distance to the neighbour times DistScale, truncated;
                        // with voxels 1 x 1 x 2 mm and DistScale 100 the x neighbour costs 100,
                        // the xy diagonal 141, the z neighbour 200 and the centre 0.
                        weightsInt[xMask + 1, yMask + 1, zMask + 1] = (int)(DistScale * Math.Sqrt(xmm * xmm + ymm * ymm + zmm * zmm));
                    }
                }
            }
            // Unset valid extents fall back to the full counts; the fallback is stored on the
            // instance, so later calls reuse it even if the counts change.
            if (contours.NrOfVoxelsXValid < 0) contours.NrOfVoxelsXValid = contours.NrOfVoxelsX;
            if (contours.NrOfVoxelsYValid < 0) contours.NrOfVoxelsYValid = contours.NrOfVoxelsY;
            if (contours.NrOfVoxelsZValid < 0) contours.NrOfVoxelsZValid = contours.NrOfVoxelsZ;
            int lastZ = contours.NrOfVoxelsZValid - 1;
            int lastY = contours.NrOfVoxelsYValid - 1;
            int lastX = contours.NrOfVoxelsXValid - 1;

            // One more is taken off so the loops run from 1 to count - 2, keeping every 3x3x3
            // neighbourhood inside the valid extent; border voxels are never updated.
            lastZ--;
            lastY--;
            lastX--;
            // perform the actual distance transform using the weight filter

            for (int zz = 1; zz <= lastZ; zz++)
            {
                ushort[,] sliceArr = contours.GetSlice(zz);
                for (int yy = 1; yy <= lastY; yy++)
                {
                    for (int xx = 1; xx <= lastX; xx++)
                    {
                        int v = sliceArr[yy, xx];
                        if (v > 0)
                        {
                            for (int zz2 = zz - 1, zMask = 0; zz2 <= zz + 1; zz2++, zMask++)
                            {
                                for (int yy2 = yy - 1, yMask = 0; yy2 <= yy + 1; yy2++, yMask++)
                                {
                                    for (int xx2 = xx - 1, xMask = 0; xx2 <= xx + 1; xx2++, xMask++)
                                    {
                                        // Neighbours already updated earlier in this pass are read
                                        // with their new values, which lets a distance spread
                                        // across the volume in one sweep.
                                        int vn = weightsInt[xMask, yMask, zMask] + contours.GetVoxel(xx2, yy2, zz2);
                                        if (vn < v) v = vn;
                                    }
                                }
                            }
                            // v never grows beyond the stored value, so the ushort cast keeps it
                            // intact.
                            sliceArr[yy, xx] = (ushort)v;
                        }
                    }
                }
            }
            // The reverse pass picks up paths coming from higher indices that the forward pass
            // could not see.
            for (int zz = lastZ; zz >= 1; zz--)
            {
                ushort[,] sliceArr = contours.GetSlice(zz);
                for (int yy = lastY; yy >= 1; yy--)
                {
                    for (int xx = lastX; xx >= 1; xx--)
                    {
                        int v = sliceArr[yy, xx];
                        if (v > 0)
                        {
                            for (int zz2 = zz - 1, zMask = 0; zz2 <= zz + 1; zz2++, zMask++)
                            {
                                for (int yy2 = yy - 1, yMask = 0; yy2 <= yy + 1; yy2++, yMask++)
                                {
                                    for (int xx2 = xx - 1, xMask = 0; xx2 <= xx + 1; xx2++, xMask++)
                                    {
                                        int vn = weightsInt[xMask, yMask, zMask] + contours.GetVoxel(xx2, yy2, zz2);
                                        if (vn < v) v = vn;
                                    }
                                }
                            }
                            sliceArr[yy, xx] = (ushort)v;
                        }
                    }
                }
            }
        }


        #region conversion methods for mm and voxel coords
        /// <summary>
        /// Voxel index times voxel size, measured from voxel 0 with no origin or patient position
        /// added.
        /// </summary>
        public DoublePoint3D convertPointToMM(IntPoint3D p)
        {
            return new DoublePoint3D(p.x * voxelSizeX, p.y * voxelSizeY, p.z * voxelSizeZ);
        }
        /// <summary>
        /// Divides by voxel size; how the fractional results become integers is decided by the
        /// IntPoint3D constructor.
        /// </summary>
        public IntPoint3D convertPointToVoxel(DoublePoint3D pMM)
        {
            return new IntPoint3D(pMM.x / voxelSizeX, pMM.y / voxelSizeY, pMM.z / voxelSizeZ);
        }
        #endregion // conversion methods for mm and voxel coords
    }
}
