/*
 * Holds an 8-bit voxel volume as one 2D byte array per slice, indexed [z][y, x], and moves it to
 * and from disk in several formats. The string constructor picks a reader by file extension: a VSR
 * bitmask, a MetaImage .mhd/.raw pair, a .bm text mask, or an ICS header with .ids data. Each
 * reader sets the voxel counts and spacing, then allocates and fills the slice arrays that every
 * accessor and writer later indexes. The double-valued indexer samples between voxels according to
 * interpolationMode, reusing a cached neighbourhood while successive reads stay in one cell.
 * Writers emit ICS/IDS, MetaImage and VSR files, and calcMapFastDT runs a two-pass distance
 * propagation over this mask into a float volume.
 */
using System;
using System.IO;
using Geometry;
using MathUtil;

using System.Threading.Tasks;


namespace ImageClasses
{
    public class ImageRWslices8 : Interfaces.IImageVolume8bitSlices
    {
        /// <summary>
        /// Voxel storage: one [y, x] array per slice, so no single allocation is larger than one
        /// slice. Null means no voxel data. GetVoxel, SetVoxel and HasVoxelData check for that;
        /// Clear, GetSlice, SetSlice, WriteVSRImage and calcMapFastDT index it without checking.
        /// </summary>
        byte[][,] sliceData8;
        /// <summary>
        /// Value GetVoxel returns while no slices are held.
        /// </summary>
        public const int nonDefVal = 0;

        /// <summary>
        /// Set only by readMhdImage, to the name and full path of the .mhd header it read.
        /// </summary>
        public string fileName;
        public string fullFileName;
        public DoublePoint3D bbOffsetMM;
        /// <summary>
        /// Voxel spacing per axis. The writers label it as millimetres, and calcMapFastDT uses it
        /// to weight the distances to neighbouring voxels.
        /// </summary>
        double voxelSizeX;
        double voxelSizeY;
        double voxelSizeZ;

        /// <summary>
        /// Voxel counts per axis. They have to match the shapes in sliceData8, because the loops
        /// bounded by them index the slices without range checks.
        /// </summary>
        int nrOfVoxelsX;
        int nrOfVoxelsY;
        int nrOfVoxelsZ;

        bool signed;

        int[] instanceNumber;
        double[] sliceLocation;
        string description;

        public override string ToString()
        {
            // Formats the counts and spacings. For example, 256 x 256 x 100 voxels of 0.5 x 0.5 x
            // 1.25 give "[256 256 100]{0.50 0.50 1.25}". The spacing uses the current culture's
            // decimal separator, while the file writers use ImageRW.culture_en_US.
            return "[" + nrOfVoxelsX + " " + nrOfVoxelsY + " " + nrOfVoxelsZ + "]{" + voxelSizeX.ToString("0.00") + " " + voxelSizeY.ToString("0.00") + " " + voxelSizeZ.ToString("0.00") + "}";
        }

        #region properties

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

        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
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

        public bool HasEqualDimensionsTo(Interfaces.IImageVolume imageVolume)
        {
            // Only the voxel counts are compared, so two grids of equal size but different spacing
            // still count as equal.
            return imageVolume.NrOfVoxelsX == NrOfVoxelsX &&
            imageVolume.NrOfVoxelsY == NrOfVoxelsY &&
            imageVolume.NrOfVoxelsZ == NrOfVoxelsZ;
        }

        #endregion

        #region constructors

        /// <summary>
        /// Allocates a zero-filled volume one slice at a time. If memory runs out, it forces a full
        /// collection and retries once. The sizes are stored only after allocation succeeds.
        /// </summary>
        public ImageRWslices8(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            try
            {
                // A 512 x 512 x 300 volume becomes 300 arrays of 262,144 bytes each, rather than
                // one block of 78,643,200 bytes (about 75 MiB).
                sliceData8 = new byte[NrOfVoxelsZ][,];

                for (int z = 0; z < NrOfVoxelsZ; z++)
                {
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (System.OutOfMemoryException ooe)
            {
                // On the first OutOfMemoryException it runs collect, waits for finalizers, then
                // collects again, so objects freed by finalizers are reclaimed before the retry.
                System.Console.WriteLine("probably not enough memory" + ooe.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }

                //reallocate
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];

                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                    }

                }
                catch (System.OutOfMemoryException ooe2)
                {
                    //definitely not enough memory
                    System.Console.WriteLine("DEFINITELY out of memory" + ooe2.Message);
                    System.Console.WriteLine("ImageRWslices8 allocation OutOfMemoryException");
                    // Returning here skips the size assignments at the end, so the voxel counts
                    // and spacings keep their default of 0.
                    return;
                }

            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                // Any other exception, such as one raised by a negative size, also returns before
                // the sizes are set.
                return;
            }


            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;

            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;

        }

        /// <summary>
        /// Wraps the caller's jagged array by reference, so writes through either the caller's
        /// array or this object show up in both. X comes from GetLength(1), the columns of slice 0,
        /// and Y from GetLength(0), its rows; the remaining slices are taken to have the same
        /// shape. An empty array leaves everything unset and HasVoxelData false.
        /// </summary>
        public ImageRWslices8(byte[][,] slicewiseByteArr, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            if (slicewiseByteArr.Length > 0)
            {
                NrOfVoxelsX = slicewiseByteArr[0].GetLength(1);
                NrOfVoxelsY = slicewiseByteArr[0].GetLength(0);
                NrOfVoxelsZ = slicewiseByteArr.Length;

                this.VoxelSizeX = VoxelSizeX;
                this.VoxelSizeY = VoxelSizeY;
                this.VoxelSizeZ = VoxelSizeZ;

                sliceData8 = slicewiseByteArr;
            }
        }


        /// <summary>
        /// Chooses a reader by the name's ending. ".raw" also goes to the MetaImage reader, which
        /// strips the extension and opens the matching .mhd. Any other name is treated as the base
        /// of an ICS header (.ics) plus data (.ids) pair.
        /// </summary>
        public ImageRWslices8(string fileName)
        {
            if (fileName.EndsWith(".vsr"))
            {
                readVsrImage(fileName);
            }
            else if (fileName.EndsWith(".mhd") || fileName.EndsWith(".raw"))
            {
                readMhdImage(fileName);
            }
            else if (fileName.EndsWith(".bm"))
            {
                readBmFile(fileName);
            }
            else
            {
                // When the name contains ".ics" or ".ids", the last four characters are dropped,
                // so "scan.ids" becomes "scan". A bare base name is used as it is.
                if ((fileName.IndexOf(".ics") > 0) || (fileName.IndexOf(".ids") > 0))
                {
                    fileName = fileName.Substring(0, fileName.Length - 4);
                }

                FileInfo fi = new FileInfo(fileName + ".ics");
                // Without a header file the object stays empty, with HasVoxelData false.
                if (!fi.Exists) return;

                ICSHeader header = new ICSHeader(fileName);

                // Only 8-bit ICS data is loaded. Any other bit depth returns with no slices
                // allocated.
                if (header.NrOfBits != 8) return;

                int NrOfVoxelsX = header.NrOfVoxelsX;
                int NrOfVoxelsY = header.NrOfVoxelsY;
                int NrOfVoxelsZ = header.NrOfVoxelsZ;

                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (System.OutOfMemoryException ooe)
                {
                    System.Console.WriteLine("probably not enough memory" + ooe.Message);
                    try
                    {
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                        System.GC.Collect();
                    }
                    catch { }

                    //reallocate
                    try
                    {
                        sliceData8 = new byte[NrOfVoxelsZ][,];
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                        }
                    }
                    catch (System.OutOfMemoryException ooe2)
                    {
                        //definitely not enough memory
                        System.Console.WriteLine("DEFINITELY out of memory" + ooe2.Message);
                        System.Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                        return;
                    }
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine("probably not enough memory" + e.Message);
                    return;
                }
                // The spacing and counts are taken from the header only after the slices were
                // allocated, matching the order in the size-based constructor.
                this.VoxelSizeX = header.VoxelSizeX;
                this.VoxelSizeY = header.VoxelSizeY;
                this.VoxelSizeZ = header.VoxelSizeZ;

                this.NrOfVoxelsX = NrOfVoxelsX;
                this.NrOfVoxelsY = NrOfVoxelsY;
                this.NrOfVoxelsZ = NrOfVoxelsZ;

                // The data file shares the base name with the header.
                FileInfo fiIDS = new FileInfo(fileName + ".ids");

                // Gzip-compressed data is decompressed as a stream and copied one slice buffer at
                // a time.
                if (header.ComType == ICSHeader.CompressionType.GZIP)
                {
                    //GZIP compressed:
                    System.IO.Compression.GZipStream zipStream;
                    zipStream = new System.IO.Compression.GZipStream(fiIDS.OpenRead(),
                            System.IO.Compression.CompressionMode.Decompress);
                    byte[] tmpByteArray;
                    // Holds exactly one slice, X*Y bytes in row-major order.
                    tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        int cnt = 0;
                        int filled = 0, read;
                        // GZipStream.Read may return fewer bytes than asked for, so the loop reads
                        // until the slice buffer is full or the stream reports no more data.
                        while (filled < tmpByteArray.Length && (read = zipStream.Read(tmpByteArray, filled, tmpByteArray.Length - filled)) > 0)
                            filled += read;
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            for (int x = 0; x < NrOfVoxelsX; x++)
                            {
                                sliceData8[z][y, x] = tmpByteArray[cnt];
                                cnt++;
                            }//x
                        }//y
                    }//z
                    zipStream.Close();
                }
                else
                {
                    //uncompressed:
                    using BinaryReader br = new BinaryReader(fiIDS.OpenRead());
                    // Uncompressed data is sized by the file length. If the file holds at least
                    // two bytes per voxel, it is read as 16-bit data; for example, 100 x 100 x 10
                    // voxels with a 200,000-byte file take the 16-bit path, and with a
                    // 100,000-byte file the 8-bit path.
                    if (fiIDS.Length >= 2 * NrOfVoxelsX * NrOfVoxelsY * NrOfVoxelsZ)
                    {
                        //2 bytes per pixel:
                        byte[] tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY * 2];
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            int cnt = 0;
                            // ReadBytes returns a new array of at most the requested length, and
                            // that array replaces tmpByteArray for this slice.
                            tmpByteArray = br.ReadBytes(tmpByteArray.Length);
                            for (int y = 0; y < NrOfVoxelsY; y++)
                            {
                                for (int x = 0; x < NrOfVoxelsX; x++)
                                {
                                    // Little-endian pair: the low byte comes first. Bytes 0x2C
                                    // 0x01 give 300, which the next line clamps to 255.
                                    int val = (int)tmpByteArray[cnt + 1] * 256 + (int)tmpByteArray[cnt];
                                    sliceData8[z][y, x] = (byte)Math.Min(255, val);
                                    cnt += 2;
                                }//x
                            }//y
                        }//z
                    }
                    else
                    {
                        //1 byte per pixel
                        byte[] tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY];
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            int cnt = 0;
                            tmpByteArray = br.ReadBytes(tmpByteArray.Length);
                            for (int y = 0; y < NrOfVoxelsY; y++)
                            {
                                for (int x = 0; x < NrOfVoxelsX; x++)
                                {
                                    sliceData8[z][y, x] = tmpByteArray[cnt];
                                    cnt++;
                                }//x
                            }//y
                        }//z
                    }

                    br.Close();

                }

            }
            


        }

        /// <summary>
        /// Reads a binary VSR file: a fixed-order header whose fields are echoed to the console,
        /// then one bit-packed slice after another. Only the dimensions and extents are kept; each
        /// voxel size is the extent divided by the count. WriteVSRImage produces the same layout.
        /// </summary>
        private void readVsrImage(string vsrFileName)
        {
            FileInfo fi = new FileInfo(vsrFileName);
            using BinaryReader br = new BinaryReader(fi.OpenRead());

            //Read Header:
            int Type = br.ReadInt32();
            System.Console.WriteLine("Type " + Type);
            int Xd = br.ReadInt32();
            System.Console.WriteLine("Xd " + Xd);
            int Yd = br.ReadInt32();
            System.Console.WriteLine("Yd " + Yd);
            int Zd = br.ReadInt32();
            System.Console.WriteLine("Zd " + Zd);

            // The name is a length-prefixed byte run. It is printed as byte values and then
            // discarded.
            int nameLength = br.ReadInt32();
            System.Console.WriteLine("NameLength " + nameLength);
            byte[] vector = br.ReadBytes(nameLength);
            for (int i = 0; i < nameLength; i++)
                System.Console.Write((int)vector[i]);
            System.Console.WriteLine();

            int physicalDepth = br.ReadInt32();
            System.Console.WriteLine("PhysicalDepth " + physicalDepth);
            int logicalDepth = br.ReadInt32();
            System.Console.WriteLine("LogicalDepth " + logicalDepth);
            long MaxVal = br.ReadInt64();
            System.Console.WriteLine("MaxVal " + MaxVal);
            long MinVal = br.ReadInt64();
            System.Console.WriteLine("MinVal " + MinVal);
            int MinMaxValidFlag = br.ReadInt32();
            System.Console.WriteLine("MinMaxValidFlag " + MinMaxValidFlag);
            int rowLengthInPixels = br.ReadInt32();
            System.Console.WriteLine("rowLengthInPixels " + rowLengthInPixels);
            double xOrigin = br.ReadDouble();
            double yOrigin = br.ReadDouble();
            double zOrigin = br.ReadDouble();
            System.Console.WriteLine("Origin " + xOrigin + " " + yOrigin + " " + zOrigin);

            double fXr = br.ReadDouble();
            double fXg = br.ReadDouble();
            double fXb = br.ReadDouble();
            System.Console.WriteLine("AxisX " + fXr + " " + fXg + " " + fXb);

            double fYr = br.ReadDouble();
            double fYg = br.ReadDouble();
            double fYb = br.ReadDouble();
            System.Console.WriteLine("AxisY " + fYr + " " + fYg + " " + fYb);

            double fZr = br.ReadDouble();
            double fZg = br.ReadDouble();
            double fZb = br.ReadDouble();
            System.Console.WriteLine("AxisZ " + fZr + " " + fZg + " " + fZb);

            double xExtent = br.ReadDouble();
            double yExtent = br.ReadDouble();
            double zExtent = br.ReadDouble();
            System.Console.WriteLine("Extent" + xExtent + " " + yExtent + " " + zExtent);

            NrOfVoxelsX = Xd;
            NrOfVoxelsY = Yd;
            NrOfVoxelsZ = Zd;
            // Example: an x extent of 100 with 200 voxels gives a spacing of 0.5.
            VoxelSizeX = xExtent / Xd;
            VoxelSizeY = yExtent / Yd;
            VoxelSizeZ = zExtent / Zd;

            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                {
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (System.OutOfMemoryException ooe)
            {
                System.Console.WriteLine("probably not enough memory" + ooe.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }

                //reallocate
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (System.OutOfMemoryException ooe2)
                {
                    //definitely not enough memory
                    System.Console.WriteLine("DEFINITELY out of memory" + ooe2.Message);
                    System.Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            // Words per row: one 32-bit word per 32 pixels, rounded up, plus one trailing word.
            // For Xd = 100 this is 131 / 32 = 4, plus 1, giving 5. sizeInWords adds a padding row
            // above and below the image rows: Yd = 50 gives 52 * 5 = 260 words.
            int rowLengthInWords = ((Xd + 31) / 32 + 1);
            int sizeInWords = (Yd + 2) * rowLengthInWords;
            System.Console.WriteLine(rowLengthInWords);
            System.Console.WriteLine(sizeInWords);

            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                // Each slice starts with a 32-bit size, which WriteVSRImage fills with sizeInWords
                // * 4 bytes. Here it is only logged, and only for the first ten slices.
                int rlServed = (int)br.ReadUInt32();
                if (z < 10)
                    System.Console.WriteLine(z + "/" + NrOfVoxelsZ + " Size" + rlServed);
                // Skips the leading padding row.
                for (int rlP = 0; rlP < rowLengthInWords; rlP++)
                {
                    br.ReadInt32();
                }//rlP
                for (int y = 0; y < Yd; y++)
                {
                    for (int wd = 0; wd < (rowLengthInWords - 1); wd++)
                    {
                        // Bits are packed most significant first: bit 31 is column wd*32 and bit 0
                        // is column wd*32+31. A set bit stores voxel value 1, and a clear bit
                        // leaves the allocated 0. For example, word 0x40000001 at wd = 1 sets
                        // columns 33 and 63.
                        int pixelsUn = (int)br.ReadUInt32();
                        for (int i = 0; i < 32; i++)
                        {
                            if (((0x80000000u >> i) & (uint)pixelsUn) != 0)
                            {
                                sliceData8[z][y, wd * 32 + i] = 1;
                            }
                        }//i
                    }//wd
                    // The trailing word of each row is read and ignored.
                    int guBits = br.ReadInt32();
                }//y
                // Skips the trailing padding row of the slice.
                for (int guBits = 0; guBits < rowLengthInWords; guBits++)
                {
                    br.ReadInt32();
                }
            }//z

            br.Close();

        }//ReadVSR

        /// <summary>
        /// Reads a MetaImage header with one pass per key, reopening the text file each time. The
        /// DimSize, ElementSpacing and ElementType passes stop at their first match. The
        /// CompressedData pass scans to the end, so the last such line decides. The raw voxels are
        /// then read as 8-bit or 16-bit values.
        /// </summary>
        private void readMhdImage(string fileName)
        {
            if (fileName.EndsWith(".mhd"))
            {
                // Either extension is stripped, so "vol.mhd" and "vol.raw" both lead to the base
                // "vol".
                fileName = fileName.Remove(fileName.Length - 4);
            }
            if (fileName.EndsWith(".raw"))
            {
                fileName = fileName.Remove(fileName.Length - 4);
            }

            FileInfo fiMHD = new FileInfo(fileName + ".mhd");
            if (!fiMHD.Exists) return;

            TextReader tr = fiMHD.OpenText();
            string str;
            string[] strArray;

            // A sentinel of -1: with no DimSize line, the sizes stay -1, the slice allocation
            // below throws, and the general catch logs it and returns without data.
            int sizeX = -1, sizeY = -1, sizeZ = -1;

            while ((str = tr.ReadLine()) != null)
            {
                // Splits on single tabs and spaces, so "DimSize = 64 64 32" yields DimSize, =, 64,
                // 64, 32, and the sizes sit at indices 2 to 4.
                strArray = str.Split(new char[] { '\t', ' ' });


                if (strArray[0] == "DimSize" && strArray[1] == "=")
                {
                    sizeX = Convert.ToInt32(strArray[2]);
                    sizeY = Convert.ToInt32(strArray[3]);
                    sizeZ = Convert.ToInt32(strArray[4]);


                    break;
                }
            }

            // Spacing defaults to 1 on every axis when the header has no ElementSpacing line.
            voxelSizeX = voxelSizeY = voxelSizeZ = 1;

            tr.Close();
            tr = fiMHD.OpenText();

            while ((str = tr.ReadLine()) != null)
            {
                strArray = str.Split(new char[] { '\t', ' ' });



                if (strArray[0] == "ElementSpacing" && strArray[1] == "=")
                {

                    // Parsed with the en-US culture, so "0.5" reads the same on any machine
                    // locale.
                    voxelSizeX = double.Parse(strArray[2], ImageRW.culture_en_US);
                    voxelSizeY = double.Parse(strArray[3], ImageRW.culture_en_US);
                    voxelSizeZ = double.Parse(strArray[4], ImageRW.culture_en_US);


                    break;
                }
            }

            // Data is read as 16-bit unless an ElementType line contains MET_UCHAR. A missing
            // ElementType line also leaves 16 bits.
            int noOfBits = 16;

            tr.Close();
            tr = fiMHD.OpenText();

            while ((str = tr.ReadLine()) != null)
            {
                strArray = str.Split(new char[] { '\t', ' ' });



                if (strArray[0] == "ElementType")
                {

                    if (strArray[2].IndexOf("MET_UCHAR") < 0)
                        break; //only uchar supported

                    noOfBits = 8;
                    break;
                }
            }
            bool dataIsCompressed = false;
            tr.Close();
            tr = fiMHD.OpenText();
            while ((str = tr.ReadLine()) != null)
            {
                strArray = str.Split(new char[] { '\t', ' ' });
                // Matches "true" case-insensitively, so the "CompressedData = True" written by
                // WriteMhdIcsImage8bit is recognised.
                if (strArray[0] == "CompressedData" && strArray.Length > 2)
                    dataIsCompressed = strArray[2].ToLower().IndexOf("true") >= 0;
            }
            tr.Close();



            // The fields are set directly; the allocation below reads them back through the
            // properties.
            nrOfVoxelsX = sizeX;
            nrOfVoxelsY = sizeY;
            nrOfVoxelsZ = sizeZ;


            this.fileName = fiMHD.Name;
            this.fullFileName = fiMHD.FullName;



            try
            {
                sliceData8 = new byte[NrOfVoxelsZ][,];
                for (int z = 0; z < NrOfVoxelsZ; z++)
                {
                    sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (System.OutOfMemoryException ooe)
            {
                System.Console.WriteLine("probably not enough memory" + ooe.Message);
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }

                //reallocate
                try
                {
                    sliceData8 = new byte[NrOfVoxelsZ][,];
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (System.OutOfMemoryException ooe2)
                {
                    //definitely not enough memory
                    System.Console.WriteLine("DEFINITELY out of memory" + ooe2.Message);
                    System.Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    return;
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }



            // The ElementDataFile entry is not consulted. The data file is the base name plus
            // ".raw", falling back to ".ids", which is the name WriteMhdIcsImage8bit gives it.
            FileInfo fiRAW = new FileInfo(fileName + ".raw");
            if (!fiRAW.Exists) fiRAW = new FileInfo(fileName + ".ids");
            using BinaryReader br = new BinaryReader(dataIsCompressed ? (Stream)new System.IO.Compression.GZipStream(fiRAW.OpenRead(), System.IO.Compression.CompressionMode.Decompress) : fiRAW.OpenRead());
            if (noOfBits == 8)
            {
                for (int z = 0; z < sizeZ; z++)
                {
                    for (int y = 0; y < sizeY; y++)
                    {
                        for (int x = 0; x < sizeX; x++)
                        {

                            sliceData8[z][y, x] = (byte)Math.Max(0, (int)br.ReadByte());
                        }
                    }

                }
            }
            else
            {
                for (int z = 0; z < sizeZ; z++)
                {
                    for (int y = 0; y < sizeY; y++)
                    {
                        for (int x = 0; x < sizeX; x++)
                        {
                            // Each 16-bit little-endian value is clamped to the byte range: 42
                            // stays 42 and 1000 becomes 255.
                            sliceData8[z][y, x] = (byte)Math.Min(255, (int)br.ReadUInt16());
                        }
                    }

                }
            }

            br.Close();


        }

        /// <summary>
        /// Reads a line-based text mask. A keyword line (NUMVOX, VOXEXT or BITMASK) is followed by
        /// its data, and lines starting with "#" are skipped. BITMASK uses the counts set by
        /// NUMVOX, so NUMVOX has to come earlier in the file.
        /// </summary>
        private void readBmFile(string fileName)
        {

            FileInfo fi = new FileInfo(fileName);


            TextReader tr = fi.OpenText();
            string str;

            while ((str = tr.ReadLine()) != null)
            {
                if (str.StartsWith("#")) continue; //ignore comments

                if (str.StartsWith("NUMVOX"))
                {
                    str = tr.ReadLine();
                    // Splits on single spaces; the first three tokens are the X, Y and Z counts.
                    string[] numArr = str.Split(new char[] { ' ' });
                    nrOfVoxelsX = Convert.ToInt32(numArr[0]);
                    nrOfVoxelsY = Convert.ToInt32(numArr[1]);
                    nrOfVoxelsZ = Convert.ToInt32(numArr[2]);
                }
                else if (str.StartsWith("VOXEXT"))
                {
                    str = tr.ReadLine();
                    string[] numArr = str.Split(new char[] { ' ' });

                    // Spacing is parsed with the en-US culture, like the MetaImage reader.
                    voxelSizeX = double.Parse(numArr[0], ImageRW.culture_en_US);
                    voxelSizeY = double.Parse(numArr[1], ImageRW.culture_en_US);
                    voxelSizeZ = double.Parse(numArr[2], ImageRW.culture_en_US);

                }
                else if (str.StartsWith("BITMASK"))
                {

                    // After the BITMASK line, the rest of the file is read as raw characters, X*Y
                    // per slice, one row after another.
                    sliceData8 = new byte[NrOfVoxelsZ][,];
                    int NumSamplesInSlice = nrOfVoxelsZ;
                    int chunkSize = nrOfVoxelsY * nrOfVoxelsX;

                    char[] buf = new char[chunkSize];

                    for (int z = 0; z < nrOfVoxelsZ; z++)
                    {
                        sliceData8[z] = new byte[nrOfVoxelsY, nrOfVoxelsX];
                        // Reads up to chunkSize characters of the next slice into buf.
                        tr.Read(buf, 0, chunkSize);

                        for (int RowIndex = 0; RowIndex < nrOfVoxelsY; RowIndex++)
                            for (int ColumnIndex = 0; ColumnIndex < nrOfVoxelsX; ColumnIndex++)
                            {
                                sliceData8[z][RowIndex, ColumnIndex] = (byte)Math.Max(0, (int)buf[ColumnIndex + RowIndex * nrOfVoxelsX]);
                            }

                    }
                }


            }

            tr.Close();

        }



        /// <summary>
        /// Factory used through the volume interface: it returns a new zero-filled ImageRWslices8
        /// of the given size and spacing.
        /// </summary>
        public Interfaces.IImageVolume newImage(int xdim, int ydim, int zdim, double xdist, double ydist, double zdist)
        {
            return new ImageRWslices8(xdim, ydim, zdim, xdist, ydist, zdist);
        }

        #endregion


        public virtual bool HasVoxelData
        {
            // False before a reader or constructor has allocated slices, after an allocation error
            // that returned early, and after Dispose.
            get { return sliceData8 != null; }
        }

        #region accessors


        /// <summary>
        /// Writes without bounds checks, so an out-of-range index throws IndexOutOfRangeException.
        /// It returns false only when no slices are held.
        /// </summary>
        public bool SetVoxel(int x, int y, int z, byte val)
        {
            if (sliceData8 != null)
            {
                sliceData8[z][y, x] = val;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Reads without bounds checks. With no slices held, it returns nonDefVal (0).
        /// </summary>
        public byte GetVoxel(int x, int y, int z)
        {
            if (sliceData8 != null)
            {
                return sliceData8[z][y, x];
            }
            else return nonDefVal;
        }
        /// <summary>
        /// The integer indexer takes z, y, x, the reverse of the GetVoxel and SetVoxel parameter
        /// order.
        /// </summary>
        public byte this[int z, int y, int x]
        {
            get { return GetVoxel(x, y, z); }
            set { SetVoxel(x, y, z, value); }
        }


        /// <summary>
        /// Selects the branch of the double-valued indexer; the default is trilinear. Any mode not
        /// named there falls through to nearest-neighbour lookup.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;

        /// <summary>
        /// Each interpolator is evaluated on the cached sample cubes below, using the fractional
        /// offset within the cell.
        /// </summary>
        private TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
        private TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();
        private TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
        private TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();

        /// <summary>
        /// Anchors of the cached neighbourhoods. They start at -1, which no accepted coordinate
        /// floors or rounds to, so the first read always fills the cache.
        /// </summary>
        private IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
        private IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);

        /// <summary>
        /// sample4 is a 4x4x4 cube and sample3 a 3x3x3 cube, both indexed [x][y][z]. They are
        /// allocated on first use and refilled only when the anchor voxel changes. They are
        /// per-instance state shared by every call.
        /// </summary>
        private double[][][] sample4, sample3;

        public virtual byte this[double zd, double yd, double xd]
        {
            get
            {
                // The trilinear and nearest branches work on these float copies; the cubic and
                // quadratic branches use the double arguments.
                float x = (float)xd;
                float y = (float)yd;
                float z = (float)zd;

                if (interpolationMode == InterpolationType.trilinear)
                {
                    // The cast truncates toward zero. A lower index at or beyond the count returns
                    // 0. At the last voxel the upper index is clamped, so x1 == x0 and both
                    // weights apply to that one voxel.
                    int x0 = (int)x;
                    if (x0 >= NrOfVoxelsX)
                        return 0;
                    int x1 = x0 + 1;
                    if (x1 >= NrOfVoxelsX)
                        x1 = NrOfVoxelsX - 1;

                    int y0 = (int)y;
                    if (y0 >= NrOfVoxelsY)
                        return 0;
                    int y1 = y0 + 1;
                    if (y1 >= NrOfVoxelsY)
                        y1 = NrOfVoxelsY - 1;

                    int z0 = (int)z;
                    if (z0 >= NrOfVoxelsZ)
                        return 0;
                    int z1 = z0 + 1;
                    if (z1 >= NrOfVoxelsZ)
                        z1 = NrOfVoxelsZ - 1;
                    float dx = x - x0;

                    float dxc = 1 - dx;
                    float dy = y - y0;

                    float dyc = 1 - dy;
                    float dz = z - z0;

                    float dzc = 1 - dz;
                    float ret = 0;

                    // Only cells whose eight corners are all inside are blended; otherwise the
                    // result stays 0. Example: at x = 2.25 between values 100 and 200, with
                    // integer y and z, this gives 0.75*100 + 0.25*200 = 125.
                    if (x0 >= 0 && x1 < NrOfVoxelsX && y0 >= 0 && y1 < NrOfVoxelsY && z0 >= 0 && z1 < NrOfVoxelsZ)
                        ret = ((dxc * GetVoxel(x0, y0, z0) + dx * GetVoxel(x1, y0, z0)) * dyc + (dxc * GetVoxel(x0, y1, z0)
                            + dx * GetVoxel(x1, y1, z0)) * dy) * dzc + ((dxc * GetVoxel(x0, y0, z1) + dx * GetVoxel(x1, y0, z1)) * dyc
                            + (dxc * GetVoxel(x0, y1, z1) + dx * GetVoxel(x1, y1, z1)) * dy) * dz;

                    // The cast truncates, so 125.9 becomes 125. Math.Max floors the result at 0.
                    return (byte)Math.Max(0f, ret);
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
                                sample4[i][j] = new double[4];
                        }
                    }
                        

                    // Unlike the trilinear branch, negative coordinates are rejected outright
                    // here.
                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // The anchor is the floor voxel, and the neighbourhood covers p-1 to p+2 on
                    // each axis, clamped to the edges so that near 0 the first layer repeats layer
                    // 0. Example: xd = 5.3 gives p.x = 5, columns 4 to 7, and an offset of 0.3.
                    IntPoint3D p = new IntPoint3D((int)Math.Floor(xd), (int)Math.Floor(yd), (int)Math.Floor(zd));
                    if (p.x != samplePoint4.x || p.y != samplePoint4.y || p.z != samplePoint4.z)
                    {
                        samplePoint4 = p;
                        for (int kk = 0; kk < 4; kk++)
                        {
                            int zp = Math.Min(Math.Max(0, p.z - 1 + kk), nrOfVoxelsZ - 1);
                            for (int jj = 0; jj < 4; jj++)
                            {
                                int yp = Math.Min(Math.Max(0, p.y - 1 + jj), nrOfVoxelsY - 1);
                                for (int ii = 0; ii < 4; ii++)
                                {
                                    int xp = Math.Min(Math.Max(0, p.x - 1 + ii), nrOfVoxelsX - 1);
                                    sample4[ii][jj][kk] = GetVoxel(xp, yp, zp);
                                }
                            }
                        }
                    }

                    double tcVal;
                    // Both cubic kernels share the same cached samples. The offsets lie in [0, 1),
                    // measured from the second sample along each axis.
                    if (interpolationMode == InterpolationType.tricubic)
                        tcVal = tricubicInterpolator.getValue(sample4, xd - p.x, yd - p.y, zd - p.z);
                    else
                        tcVal = triCatmullRomInterpolator.getValue(sample4, xd - p.x, yd - p.y, zd - p.z);
                    // Rounded, then clamped to 0..255 before the cast, so -3.2 gives 0 and 260.6
                    // gives 255.
                    return (byte)Math.Max(0, Math.Min(255, Math.Round(tcVal)));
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
                                sample3[i][j] = new double[3];
                        }
                    }

                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // The anchor is the nearest voxel. Math.Round sends halves to the even
                    // integer, so 4.5 gives 4 and 5.5 gives 6. The 3-wide neighbourhood spans p-1
                    // to p+1, and the offsets fall in [-0.5, 0.5]; for example, xd = 4.6 gives p.x
                    // = 5 and an offset of -0.4.
                    IntPoint3D p = new IntPoint3D((int)Math.Round(xd), (int)Math.Round(yd), (int)Math.Round(zd));
                    if (p.x != samplePoint3.x || p.y != samplePoint3.y || p.z != samplePoint3.z)
                    {
                        samplePoint3 = p;
                        for (int kk = 0; kk < 3; kk++)
                        {
                            int zp = Math.Min(Math.Max(0, p.z - 1 + kk), nrOfVoxelsZ - 1);
                            for (int jj = 0; jj < 3; jj++)
                            {
                                int yp = Math.Min(Math.Max(0, p.y - 1 + jj), nrOfVoxelsY - 1);
                                for (int ii = 0; ii < 3; ii++)
                                {
                                    int xp = Math.Min(Math.Max(0, p.x - 1 + ii), nrOfVoxelsX - 1);
                                    sample3[ii][jj][kk] = GetVoxel(xp, yp, zp);
                                }
                            }
                        }
                    }
                    double tcVal;
                    if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
                        tcVal = triFranzQuadraticCubicInterpolator.getValue(sample3, xd - p.x, yd - p.y, zd - p.z);
                    else
                        tcVal = triQuadraticInterpolator.getValue(sample3, xd - p.x, yd - p.y, zd - p.z);
                    // Same rounding and clamping as the cubic branch.
                    return (byte)Math.Max(0, Math.Min(255, Math.Round(tcVal)));
                }
                else
                {
                    // Nearest-neighbour lookup through the integer indexer. Positions that round
                    // outside the grid return 0.
                    int xr = (int)Math.Round(x);
                    int yr = (int)Math.Round(y);
                    int zr = (int)Math.Round(z);

                    if (xr >= 0 && xr < NrOfVoxelsX && yr >= 0 && yr < NrOfVoxelsY && zr >= 0 && zr < NrOfVoxelsZ)
                        return this[zr, yr, xr];
                    return 0;
                }
            }

        }

        public void Clear()
        {
            // Zeroes each slice on a separate parallel iteration. Array.Clear counts elements
            // across both dimensions, so a length of X*Y covers the whole 2D slice.
            Parallel.For(0, NrOfVoxelsZ, delegate(int z)
            {
                Array.Clear(sliceData8[z], 0, NrOfVoxelsX * NrOfVoxelsY);
            });
        }

        public void Dispose()
        {
            // Only drops the reference and keeps the sizes. Afterwards GetVoxel returns 0 and
            // SetVoxel returns false.
            sliceData8 = null;
        }

        #endregion


        public void SetSlice(int sliceIndex, byte[,] sliceData)
        {
            // Stores the caller's array by reference, without checking its shape against the
            // counts.
            sliceData8[sliceIndex] = sliceData;
        }

        public byte[,] GetSlice(int sliceIndex)
        {
            // Returns the live slice, so writes into it change this volume.
            return sliceData8[sliceIndex];
        }

        public byte[][,] GetImageVolume()
        {
            // Returns the live jagged array itself, not a copy.
            return sliceData8;
        }


        /// <summary>
        /// Writes the volume as 16-bit little-endian .ids data plus a hand-written .ics header
        /// declaring 16 bits, 12 of them significant, together with the spacing and
        /// ImagePositionPatient as the position. Exceptions from opening the file propagate to the
        /// caller.
        /// </summary>
        public void WriteIdsImage(string fileName)
        {
            FileInfo idsFile = new FileInfo(fileName + ".ids");
            if (idsFile.Exists)
            {
                // Deleted first because OpenWrite does not truncate, so a longer old file would
                // otherwise leave stale bytes at the end.
                idsFile.Delete();
            }

            BinaryWriter idsWriter;
            try
            {
                idsWriter = new BinaryWriter(idsFile.OpenWrite());

            }
            catch
            {
                throw;
            }

            if (this == null)
            {
                return;
            }

            int nrOfVoxelsX = NrOfVoxelsX;
            int nrOfVoxelsY = NrOfVoxelsY;
            int nrOfVoxelsZ = NrOfVoxelsZ;
            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;

            //write to .ids binary file
            byte[] tmpByteArray = new byte[nrOfVoxelsX * nrOfVoxelsY * 2];

            for (int z = 0; z < nrOfVoxelsZ; z++)
            {
                int cnt = 0;
                for (int y = 0; y < nrOfVoxelsY; y++)
                {
                    for (int x = 0; x < nrOfVoxelsX; x++)
                    {
                        int val = GetVoxel(x, y, z);
                        // Low byte first, then high byte. Since voxels are at most 255, the high
                        // byte is always 0: 200 is written as C8 00.
                        tmpByteArray[cnt] = (byte)(val % 256);
                        tmpByteArray[cnt + 1] = (byte)(val / 256);

                        cnt += 2;
                    }//x
                }//y
                idsWriter.Write(tmpByteArray);
            }//z



            idsWriter.Close();


            StreamWriter icsWriter = new StreamWriter(fileName + ".ics", false);

            //write to .ics file -----------------------------	    	
            //Write ICS header:  	    	
            icsWriter.WriteLine("\t");
            icsWriter.WriteLine("ics_version\t1.0");
            icsWriter.WriteLine("filename\tunknown");
            icsWriter.WriteLine("layout\tparameters\t4");
            icsWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            // The bit depth comes first, followed by the X, Y and Z counts, in the order given by
            // the "layout order" line.
            icsWriter.WriteLine("layout\tsizes\t16\t" + nrOfVoxelsX + "\t" + nrOfVoxelsY + "\t" + nrOfVoxelsZ);
            icsWriter.WriteLine("layout\tcoordinates\tvideo");
            icsWriter.WriteLine("layout\tsignificant_bits\t12");
            icsWriter.WriteLine("representation\tformat\tinteger");
            icsWriter.WriteLine("representation\tsign\tunsigned");
            icsWriter.WriteLine("representation\tcompression\tuncompressed");
            // Byte order 1 2 marks the low byte first, matching the pairs written above.
            icsWriter.WriteLine("representation\tbyte_order\t1\t2");
            icsWriter.WriteLine("representation\tSCIL_TYPE\tg3d");
            icsWriter.WriteLine("parameter\tscale\t1\t" + voxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + voxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + voxelSizeZ.ToString(ImageRW.culture_en_US));
            icsWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            DoublePoint3D idp = ImagePositionPatient;
            // The position is written with three decimals in the en-US culture.
            icsWriter.WriteLine("parameter\tImagePositionPatient\t1\t" + idp.x.ToString("0.000", ImageRW.culture_en_US) + "\t" + idp.y.ToString("0.000", ImageRW.culture_en_US) + "\t" + idp.z.ToString("0.000", ImageRW.culture_en_US));

            icsWriter.Close();

        }

        /// <summary>
        /// Origin written by WriteIdsImage, WriteIdsImage8bit and WriteIdsImage8bitGZIP. None of
        /// the readers in this class assign it.
        /// </summary>
        public DoublePoint3D ImagePositionPatient;


        /// <summary>
        /// Writes one byte per voxel to .ids, optionally gzips that file, and then writes both an
        /// ICS header and a MetaImage header describing the same data, each declaring the
        /// compression that was applied.
        /// </summary>
        public void WriteMhdIcsImage8bit(string fileName, bool compress = false)
        {
            FileInfo idsFile = new FileInfo(fileName + ".ids");
            if (idsFile.Exists)
            {
                idsFile.Delete();
            }

            BinaryWriter idsWriter;
            try
            {
                idsWriter = new BinaryWriter(idsFile.OpenWrite());

            }
            catch
            {
                throw;
            }

            if (this == null)
            {
                return;
            }

            int nrOfVoxelsX = NrOfVoxelsX;
            int nrOfVoxelsY = NrOfVoxelsY;
            int nrOfVoxelsZ = NrOfVoxelsZ;
            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;

            //write to .ids binary file
            byte[] tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY];

            for (int z = 0; z < nrOfVoxelsZ; z++)
            {
                int cnt = 0;
                for (int y = 0; y < nrOfVoxelsY; y++)
                {
                    for (int x = 0; x < nrOfVoxelsX; x++)
                    {
                        int val = GetVoxel(x, y, z);
                        tmpByteArray[cnt] = (byte)Math.Min(255, val);
                        cnt++;
                    }//x
                }//y
                idsWriter.Write(tmpByteArray);
            }//z
            idsWriter.Close();

            string filenameWithoutPath = idsFile.Name;

            if (compress == true)
            {
                // Runs only after idsWriter.Close, so the raw file is complete before it is
                // compressed. The headers below then declare gzip.
                ImageRWslices16.CompressIdsButLeaveName(idsFile);
            }

            StreamWriter icsWriter = new StreamWriter(fileName + ".ics", false);


            //write to .ics file -----------------------------	    	
            icsWriter.WriteLine("\t");
            icsWriter.WriteLine("ics_version\t1.0");
            icsWriter.WriteLine("filename\tunknown");
            icsWriter.WriteLine("layout\tparameters\t4");
            icsWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            icsWriter.WriteLine("layout\tsizes\t8\t" + nrOfVoxelsX + "\t" + nrOfVoxelsY + "\t" + nrOfVoxelsZ);
            icsWriter.WriteLine("layout\tcoordinates\tvideo");
            icsWriter.WriteLine("representation\tformat\tinteger");
            icsWriter.WriteLine("representation\tsign\tunsigned");
            if (compress == true)
            {
                icsWriter.WriteLine("representation\tcompression\tgzip");
            }
            else
            {
                icsWriter.WriteLine("representation\tcompression\tuncompressed");
            }
            icsWriter.WriteLine("representation\tSCIL_TYPE\tl3d");
            icsWriter.WriteLine("parameter\tscale\t1\t" + voxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + voxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + voxelSizeZ.ToString(ImageRW.culture_en_US));
            icsWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");

            icsWriter.Close();

            // The writer variable is reused for the .mhd file. readMhdImage reads DimSize,
            // ElementSpacing, ElementType and CompressedData back from these lines.
            icsWriter = new StreamWriter(fileName + ".mhd", false);

            icsWriter.WriteLine("ObjectType = Image");
            icsWriter.WriteLine("NDims = 3");
            icsWriter.WriteLine("BinaryData = True");
            // BinaryDataByteOrderMSB is False, so multi-byte values would be little-endian; with
            // MET_UCHAR each voxel is a single byte.
            icsWriter.WriteLine("BinaryDataByteOrderMSB = False");
            if (compress == true)
            {
                icsWriter.WriteLine("CompressedData = True");
            }
            else
            {
                icsWriter.WriteLine("CompressedData = False");
            }
            icsWriter.WriteLine("TransformMatrix = 1 0 0 0 1 0 0 0 1");
            icsWriter.WriteLine("Offset = 0 0 0");
            icsWriter.WriteLine("CenterOfRotation = 0 0 0");
            icsWriter.WriteLine("AnatomicalOrientation = RAI");
            icsWriter.WriteLine("ElementSpacing = " + voxelSizeX.ToString(ImageRW.culture_en_US) + " " + voxelSizeY.ToString(ImageRW.culture_en_US) + " " + voxelSizeZ.ToString(ImageRW.culture_en_US));
            icsWriter.WriteLine("DimSize = " + nrOfVoxelsX + " " + nrOfVoxelsY + " " + nrOfVoxelsZ);
            icsWriter.WriteLine("ElementType = MET_UCHAR");
            // Names the data file without its directory, as the base name plus .ids next to the
            // header.
            icsWriter.WriteLine("ElementDataFile = " + (new FileInfo(fileName)).Name + ".ids");

            icsWriter.Close();
        }

        /// <summary>
        /// Writes one byte per voxel to .ids and leaves the header to ICSHeader.writeICS, marked
        /// uncompressed, with the spacing and ImagePositionPatient as origin. Reading this back
        /// through the string constructor takes the one-byte path, because the file length equals
        /// the voxel count.
        /// </summary>
        public void WriteIdsImage8bit(string fileName)
        {
            FileInfo idsFile = new FileInfo(fileName + ".ids");
            if (idsFile.Exists)
            {
                idsFile.Delete();
            }

            BinaryWriter idsWriter;
            try
            {
                idsWriter = new BinaryWriter(idsFile.OpenWrite());

            }
            catch
            {
                throw;
            }

            if (this == null)
            {
                return;
            }

            int nrOfVoxelsX = NrOfVoxelsX;
            int nrOfVoxelsY = NrOfVoxelsY;
            int nrOfVoxelsZ = NrOfVoxelsZ;
            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;

            //write to .ids binary file
            byte[] tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY];

            for (int z = 0; z < nrOfVoxelsZ; z++)
            {
                int cnt = 0;
                for (int y = 0; y < nrOfVoxelsY; y++)
                {
                    for (int x = 0; x < nrOfVoxelsX; x++)
                    {
                        int val = GetVoxel(x, y, z);
                        tmpByteArray[cnt] = (byte)Math.Min(255, val);
                        cnt++;
                    }//x
                }//y
                idsWriter.Write(tmpByteArray);
            }//z
            idsWriter.Close();


            ICSHeader icsHeader = new ICSHeader();

            icsHeader.NrOfVoxelsX = this.NrOfVoxelsX;
            icsHeader.NrOfVoxelsY = this.NrOfVoxelsY;
            icsHeader.NrOfVoxelsZ = this.NrOfVoxelsZ;

            icsHeader.ComType = ICSHeader.CompressionType.Uncompressed;

            icsHeader.VoxelSizeX = this.VoxelSizeX;
            icsHeader.VoxelSizeY = this.VoxelSizeY;
            icsHeader.VoxelSizeZ = this.VoxelSizeZ;


            DoublePoint3D idp = ImagePositionPatient;
            icsHeader.OriginX = idp.x;
            icsHeader.OriginY = idp.y;
            icsHeader.OriginZ = idp.z;

            icsHeader.writeICS(fileName);

        }

        /// <summary>
        /// Streams each slice through a GZipStream into the .ids file and writes a header marked
        /// GZIP, which the string constructor's gzip branch reads back one slice buffer at a time.
        /// </summary>
        public void WriteIdsImage8bitGZIP(string fileName)
        {

            FileInfo idsFile = new FileInfo(fileName + ".ids");
            if (idsFile.Exists)
            {
                idsFile.Delete();
            }

            System.IO.Compression.GZipStream zipStream;
            try
            {
                zipStream = new System.IO.Compression.GZipStream(File.Create(idsFile.FullName), System.IO.Compression.CompressionMode.Compress);

            }
            catch
            {
                throw;
            }

            if (this == null)
            {
                return;
            }

            double voxelSizeX = VoxelSizeX;
            double voxelSizeY = VoxelSizeY;
            double voxelSizeZ = VoxelSizeZ;

            //write to .ids binary file
            byte[] tmpByteArray = new byte[NrOfVoxelsX * NrOfVoxelsY]; //for zipping

            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                int cnt = 0;
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        int val = GetVoxel(x, y, z);

                        tmpByteArray[cnt] = (byte)Math.Min(255, val);

                        cnt++;
                    }//x
                }//y
                zipStream.Write(tmpByteArray, 0, tmpByteArray.Length);
            }//z
            // Closing flushes the final compressed block; the file is incomplete until this runs.
            zipStream.Close();


            ICSHeader icsHeader = new ICSHeader();

            icsHeader.NrOfVoxelsX = this.NrOfVoxelsX;
            icsHeader.NrOfVoxelsY = this.NrOfVoxelsY;
            icsHeader.NrOfVoxelsZ = this.NrOfVoxelsZ;

            icsHeader.ComType = ICSHeader.CompressionType.GZIP;

            icsHeader.VoxelSizeX = this.VoxelSizeX;
            icsHeader.VoxelSizeY = this.VoxelSizeY;
            icsHeader.VoxelSizeZ = this.VoxelSizeZ;

            DoublePoint3D idp = ImagePositionPatient;
            icsHeader.OriginX = idp.x;
            icsHeader.OriginY = idp.y;
            icsHeader.OriginZ = idp.z;

            icsHeader.writeICS(fileName);

        }

        /// <summary>
        /// Writes the layout readVsrImage expects: a fixed header, then per slice a byte count, a
        /// zero padding row, the bit-packed rows each ending in a zero word, and a closing zero
        /// padding row.
        /// </summary>
        public void WriteVSRImage(string fileName)
        {
            FileInfo vsrFile = new FileInfo(fileName + ".vsr");

            if (vsrFile.Exists)
            {
                vsrFile.Delete();
            }

            BinaryWriter vsrWriter;
            try
            {
                vsrWriter = new BinaryWriter(vsrFile.OpenWrite());

            }
            catch
            {
                throw;
            }

            if (this == null)
            {
                return;
            }

            #region write header
            //write header
            int headertype = 6;

            // The header type is printed by readVsrImage and otherwise ignored.
            vsrWriter.Write(headertype);

            vsrWriter.Write(NrOfVoxelsX);
            vsrWriter.Write(NrOfVoxelsY);
            vsrWriter.Write(NrOfVoxelsZ);

            string name = "none";
            char[] nameArray = name.ToCharArray();
            // Length 4, then "none". BinaryWriter's default UTF-8 encoding writes these ASCII
            // characters as 4 bytes, which matches the reader's ReadBytes(nameLength).
            vsrWriter.Write(name.Length);
            vsrWriter.Write(nameArray);


            // Physical and logical depth, both written as 1.
            vsrWriter.Write(1);
            vsrWriter.Write(1);

            // The maximum and minimum value fields, followed by the 32-bit valid flag, here 0.
            vsrWriter.Write(long.MaxValue);
            vsrWriter.Write((long)0);


            vsrWriter.Write(0);
            // Row length in pixels equals the X count.
            vsrWriter.Write(NrOfVoxelsX);

            // The origin is zero and the axes below form the identity basis.
            vsrWriter.Write(0.0);
            vsrWriter.Write(0.0);
            vsrWriter.Write(0.0);

            vsrWriter.Write(1.0);
            vsrWriter.Write(0.0);
            vsrWriter.Write(0.0);

            vsrWriter.Write(0.0);
            vsrWriter.Write(1.0);
            vsrWriter.Write(0.0);

            vsrWriter.Write(0.0);
            vsrWriter.Write(0.0);
            vsrWriter.Write(1.0);

            // Extent is spacing times count, and the reader divides it back: 0.5 mm x 200 voxels
            // gives 100, and 100 / 200 gives 0.5.
            vsrWriter.Write(VoxelSizeX * NrOfVoxelsX); // extent: world length x in correct orientation
            vsrWriter.Write(VoxelSizeY * NrOfVoxelsY);
            vsrWriter.Write(VoxelSizeZ * NrOfVoxelsZ);

            #endregion


            // Same row and slice sizing as readVsrImage: X = 100 gives 5 words per row, 4 of them
            // holding pixels.
            int rowLengthInWords = ((NrOfVoxelsX + 31) / 32 + 1);
            int sizeInWords = (NrOfVoxelsY + 2) * rowLengthInWords;
            System.Console.WriteLine(rowLengthInWords);
            System.Console.WriteLine(sizeInWords);

            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                // The slice size in bytes: with X = 100 and Y = 50, 260 words give 1040.
                vsrWriter.Write((uint)sizeInWords * 4);
                for (int rlP = 0; rlP < rowLengthInWords; rlP++)
                {
                    vsrWriter.Write(0);
                }
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int wd = 0; wd < (rowLengthInWords - 1); wd++)
                    {
                        uint thirtyTwoPixels = 0;
                        for (int i = 0; i < 32; i++)
                        {
                            // Bits past the image width stay clear. Any nonzero voxel sets its
                            // bit, so every nonzero value reads back as 1.
                            if ((wd * 32 + i) < NrOfVoxelsX && sliceData8[z][y, (wd * 32 + i)] != 0)
                                thirtyTwoPixels = (0x80000000u >> i) | thirtyTwoPixels;
                        }//i
                        vsrWriter.Write(thirtyTwoPixels);
                    }
                    int remainingBits = 0;
                    // The trailing word of each row, matching the one the reader skips.
                    vsrWriter.Write((uint)remainingBits);
                }//y
                for (int guBits = 0; guBits < rowLengthInWords; guBits++)
                {
                    vsrWriter.Write((uint)0);
                }
            }//z
            vsrWriter.Close();
        }//WriteVSR


        /// <summary>
        /// Propagates distances into dMap over this mask with a 3x3x3 neighbourhood, in one forward
        /// and one backward raster pass. Voxels where the mask is nonzero are never written, so
        /// their incoming dMap values act as seeds. Each zero-mask voxel takes the smallest
        /// neighbour value plus the spacing-weighted step to that neighbour. The outermost layer on
        /// every side is left untouched.
        /// </summary>
        public void calcMapFastDT(ImageRWfloatSlices dMap)
        {
            int maskSize = 3;

            // Euclidean step lengths in spacing units from the centre to each of the 27 positions.
            // With spacings 1, 1, 2, a face step in z is 2, an in-plane diagonal is about 1.414,
            // and a corner is √6 ≈ 2.449; the centre is 0.
            double[,,] maskDistances = new double[maskSize, maskSize, maskSize];

            int mid = 1;

            int ai = mid;
            int aj = mid;
            int ak = mid;

            int aii;
            int ajj;
            int akk;

            for (aii = 0; aii < maskSize; aii++)
            {
                for (ajj = 0; ajj < maskSize; ajj++)
                {
                    for (akk = 0; akk < maskSize; akk++)
                    {
                        double dx = voxelSizeX * (aii - ai);
                        double dy = VoxelSizeY * (ajj - aj);
                        double dz = voxelSizeZ * (akk - ak);

                        maskDistances[aii, ajj, akk] = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    }
                }
            }


            // Forward pass in increasing z, y, x order, skipping border voxels so every neighbour
            // index stays inside the volume.
            for (int km = 1; km < NrOfVoxelsZ - 1; km++)
            {
                for (int jm = 1; jm < NrOfVoxelsY - 1; jm++)
                {
                    for (int im = 1; im < NrOfVoxelsX - 1; im++)
                    {
                        if (sliceData8[km][jm, im] == 0)
                        {
                            double minTmp = Double.MaxValue;

                            for (int kk = -1; kk <= 1; kk++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    for (int ii = -1; ii <= 1; ii++)
                                    {
                                        // The centre offset adds 0, so a voxel keeps its current
                                        // value when no neighbour offers a smaller one; values can
                                        // only decrease.
                                        double tmp = dMap.GetVoxel(im + ii, jm + jj, km + kk) + maskDistances[ii + 1, jj + 1, kk + 1];
                                        if (tmp < minTmp)
                                        {
                                            minTmp = tmp;
                                        }
                                    }
                                }
                            }

                            dMap.SetVoxel(im, jm, km, Convert.ToSingle(minTmp));

                        }
                    }//i
                }//j
            }//k

            // Backward pass in decreasing order, carrying distances from the far side that the
            // forward pass could not reach.
            for (int k = NrOfVoxelsZ - 2; k >= 1; k--)
            {
                for (int j = NrOfVoxelsY - 2; j >= 1; j--)
                {
                    for (int i = NrOfVoxelsX - 2; i >= 1; i--)
                    {
                        if (sliceData8[k][j, i] == 0)
                        {
                            double min = double.MaxValue;

                            for (int kk = -1; kk <= 1; kk++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    for (int ii = -1; ii <= 1; ii++)
                                    {
                                        double tmp = dMap.GetVoxel(i + ii, j + jj, k + kk) + maskDistances[ii + 1, jj + 1, kk + 1];
                                        if (tmp < min)
                                        {
                                            min = tmp;
                                        }
                                    }
                                }
                            }
                            dMap.SetVoxel(i, j, k, Convert.ToSingle(min));
                        }
                    }//i
                }//j
            }//k


        }
    }//end of ImageRWslices8
}
