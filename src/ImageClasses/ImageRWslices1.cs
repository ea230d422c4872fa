/*
 * Stores a binary 3-D volume with one bit per voxel, packed into 32-bit words per row and kept as
 * one [y, word] array per z slice. Bits run most-significant first, so voxel x lives in word x /
 * 32 at bit 31 - x % 32. It can be built empty with given sizes or loaded from an .ics header plus
 * an .ids file of packed words. WriteIdsImage1bit writes data and header in the same layout. Each
 * row has one extra padding word that is allocated but never read from or written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Timers;
using System.Globalization;

using Geometry;
using Interfaces;

namespace ImageClasses
{
    /// <summary>
    /// When sliceData1 is null, HasVoxelData is false, GetVoxel returns 0 and SetVoxel returns
    /// false.
    /// </summary>
    public class ImageRWslices1 : IImageVolume1bitSlices
    {
        public uint[][,] sliceData1;

        double voxelSizeX;
        double voxelSizeY;
        double voxelSizeZ;
        int nrOfVoxelsX;
        int nrOfVoxelsY;
        int nrOfVoxelsZ;

        /// <summary>
        /// The cleared-voxel value; SetVoxel treats any other value as a set voxel.
        /// </summary>
        public const uint nonDefVal = 0;

        public string fileName;
        public string fullFileName;
        /// <summary>
        /// Words per row: enough to hold NrOfVoxelsX bits, plus one padding word. Example: 100
        /// voxels give (100 + 31) / 32 = 4 words, plus 1 = 5.
        /// </summary>
        protected internal int wordsPerRow;

        double[] sliceLocation;
        string description;
        int[] instanceNumber;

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

        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }
        #region IImageVolume Members

        /// <summary>
        /// Compares voxel counts only; voxel sizes are ignored.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return imageVolume.NrOfVoxelsX == NrOfVoxelsX &&
                 imageVolume.NrOfVoxelsY == NrOfVoxelsY &&
                 imageVolume.NrOfVoxelsZ == NrOfVoxelsZ;
        }

        #endregion

        /// <summary>
        /// Allocates zero-filled slices of wordsPerRow words per row. On OutOfMemoryException a
        /// full collection plus finalizers is forced and the allocation is retried once, and a
        /// second failure is rethrown. Other exceptions are only logged, and construction
        /// continues.
        /// </summary>
        public ImageRWslices1(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            try
            {
                sliceData1 = new uint[this.NrOfVoxelsZ][,];
                wordsPerRow = (NrOfVoxelsX + 31) / 32 + 1;

                for (int i = 0; i < NrOfVoxelsZ; i++)
                {
                    sliceData1[i] = new uint[this.NrOfVoxelsY, wordsPerRow];
                }
            }
            catch (OutOfMemoryException e)
            {
                Console.WriteLine("out of memory" + e.Message);
                Console.WriteLine("starting garbage collcection...");
                // try and collect some garbage and retry
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    sliceData1 = new uint[this.NrOfVoxelsZ][,];
                    wordsPerRow = (this.NrOfVoxelsX + 31) / 32 + 1;
                    for (int i = 0; i < NrOfVoxelsZ; i++)
                    {
                        sliceData1[i] = new uint[this.NrOfVoxelsY, wordsPerRow];
                    }
                }
                catch (OutOfMemoryException e2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException"); 
                    throw;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
            }
        }
        /// <summary>
        /// Loads an .ics/.ids pair; the name may be given with either extension or none. The header
        /// is read twice, once for "layout sizes" and once for "parameter scale", both split on
        /// tabs. The third field is skipped because it holds the bit count, so the sizes come from
        /// fields 3 to 5.
        /// </summary>
        public ImageRWslices1(string fileName)
        {
            if (fileName.EndsWith(".ics"))
            {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            if (fileName.EndsWith(".ids"))
            {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            FileInfo fi = new FileInfo(fileName + ".ics");
            if (!fi.Exists)
            {
                return;
            }
            TextReader tr = fi.OpenText();
            string line;
            string[] parts;
            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;
            using (tr)
            while ((line = tr.ReadLine()) != null)
            {
                parts = line.Split('\t');
                if (parts[0] == "layout" && parts[1] == "sizes")
                {
                    sizeX = Convert.ToInt32(parts[3]);
                    sizeY = Convert.ToInt32(parts[4]);
                    sizeZ = Convert.ToInt32(parts[5]);
                    break;
                }
            }

            // Voxel sizes stay 1 if no scale line is found, and are assigned only after allocation
            // succeeds.
            double voxelSizeX = 1; // default value
            double voxelSizeY = 1; // default value
            double voxelSizeZ = 1; // default value
            tr.Close();
            tr = fi.OpenText();
            using (tr)
            while ((line = tr.ReadLine()) != null)
            {
                parts = line.Split('\t');
                if (parts[0] == "parameter" && parts[1] == "scale")
                {
                    voxelSizeX = Double.Parse(parts[3], ImageRW.culture_en_US);
                    voxelSizeY = Double.Parse(parts[4], ImageRW.culture_en_US);
                    voxelSizeZ = Double.Parse(parts[5], ImageRW.culture_en_US);
                    break;
                }
            }
            tr.Close();
            tr = fi.OpenText();
            tr.Close();

            int nrOfSlices = sizeZ;
            
            this.NrOfVoxelsX = sizeX;
            this.NrOfVoxelsY = sizeY;
            this.NrOfVoxelsZ = sizeZ;

            FileInfo fiIds = new FileInfo(fileName + ".ids");
            // Returns before allocating when the .ids file is missing or holds too few words.
            // Example: 100 x 50 x 20 needs 4 words per row, so 4 * 4 * 50 * 20 = 16000 bytes. The
            // dimensions are already set at this point, but sliceData1 stays null.
            if (!fiIds.Exists || (sizeX > 0 && sizeY > 0 && sizeZ > 0 &&
                fiIds.Length / sizeof(uint) / ((sizeX + 31) / 32) / sizeY < sizeZ))
            {
                return;
            }
            try
            {
                wordsPerRow = (this.NrOfVoxelsX + 31) / 32 + 1;

                this.sliceData1 = new uint[this.NrOfVoxelsZ][,];
                for (int z = 0; z < nrOfSlices; z++)
                {
                    sliceData1[z] = new uint[this.NrOfVoxelsY, this.wordsPerRow];
                }
            }
            catch (OutOfMemoryException e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                // try and collect some garbage and retry
                try
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try
                {
                    this.sliceData1 = new uint[NrOfVoxelsZ][,];
                    wordsPerRow = (this.NrOfVoxelsX + 31) / 32 + 1;
                    for (int z = 0; z < nrOfSlices; z++)
                    {
                        sliceData1[z] = new uint[this.NrOfVoxelsY, this.wordsPerRow];
                    }
                }
                catch (OutOfMemoryException e2)
                {
                    Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                   throw;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }            
            this.VoxelSizeX = voxelSizeX;
            this.VoxelSizeY = voxelSizeY;
            this.VoxelSizeZ = voxelSizeZ;
            this.fileName = fi.Name;
            fullFileName = fi.FullName;

            BinaryReader br = new BinaryReader(fiIds.OpenRead());
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    // Only the data words are read; the padding word at the end of each row stays
                    // zero.
                    for (int x = 0; x < wordsPerRow - 1; x++)
                    {
                        sliceData1[z][y, x] = br.ReadUInt32();
                    }
                }
            }
            br.Close();
        }
        /// <summary>
        /// Writes the packed words to fileName.ids row by row, leaving out the padding word, then a
        /// tab-separated .ics header with a bit count of 1. This matches what the file constructor
        /// reads back.
        /// </summary>
        public void WriteIdsImage1bit(string fileName)
        {
            FileInfo fi = new FileInfo(fileName + ".ids");
            if (fi.Exists)
            {
                fi.Delete();
            }
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi.OpenWrite());
            }
            catch
            {
                throw;
            }
            if (this == null)
            {
                return;
            }
            int nx = this.NrOfVoxelsX;
            int ny = this.NrOfVoxelsY;
            int nz = this.NrOfVoxelsZ;
            double sx = this.VoxelSizeX;
            double sy = this.VoxelSizeY;
            double sz = this.VoxelSizeZ;

            using (bw)
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < wordsPerRow - 1; x++)
                    {
                        bw.Write(sliceData1[z][y, x]);
                    }
                }
            }
            bw.Close();
            CultureInfo ci = ImageRW.culture_en_US;
            using StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	");
            sw.WriteLine("ics_version	1.0");
            sw.WriteLine("filename	" + "unknown");
            sw.WriteLine("layout	parameters	4");
            sw.WriteLine("layout	order	bits	x	y	z");
            sw.WriteLine("layout	sizes	1	" + nx.ToString() + "	" + ny.ToString() + "	" + nz.ToString());
            sw.WriteLine("layout	coordinates	video");
            sw.WriteLine("representation	format	bit");
            sw.WriteLine("representation	sign	unsigned");
            sw.WriteLine("representation	compression	uncompressed");
            sw.WriteLine("representation	SCIL_TYPE	l3d");
            sw.WriteLine("parameter	scale	1	" + sx.ToString(ci) + "	" + sy.ToString(ci) + "	" + sz.ToString(ci));
            sw.WriteLine("parameter	units	relative	mm	mm	mm");
            sw.Close();
        }
        /// <summary>
        /// Returns a new 16-bit slice image of the given sizes rather than another 1-bit image.
        /// </summary>
        public IImageVolume16bitSlices newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            return new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ, false);
    
        }
        #region IImageVolume1bit Members
        public bool HasVoxelData
        {
            get { return sliceData1 != null; }
        }
        /// <summary>
        /// Example: x = 35 gives word 1, bit index 3 and mask 1 &lt;&lt; 28. A value of 0 clears
        /// that bit, and any other value sets it. When x is past the row nothing is written, but
        /// true is still returned while the storage exists.
        /// </summary>
        public bool SetVoxel(int x, int y, int z, uint val)
        {
            if (sliceData1 != null)
            {
                int wordIndex = x / 32;
                if (wordIndex < wordsPerRow)
                {
                    uint word = sliceData1[z][y, wordIndex];
                    int bitIndex = x % 32;
                    uint mask = (uint)1 << (32 - bitIndex - 1);
                    if (val == nonDefVal)
                    {
                        sliceData1[z][y, wordIndex] = word & ~mask;
                    }
                    else
                    {
                        sliceData1[z][y, wordIndex] = word | mask;
                    }
                }
                return true;
            }
            return false;
        }
        public uint GetVoxel(int x, int y, int z)
        {
            if (sliceData1 != null)
            {
                int wordIndex = x / 32;
                if (wordIndex < wordsPerRow)
                {
                    uint word = sliceData1[z][y, wordIndex];
                    int bitIndex = x % 32;
                    // Returns the masked bit itself rather than 1. For x = 35, a set voxel reads
                    // 0x10000000, so callers must compare against nonDefVal and not against 1.
                    return (0x80000000 >> bitIndex) & word;
                }
                return nonDefVal;
            }
            return nonDefVal;
        }
        public void Clear()
        {
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                // Clears every word of the slice, including the padding word.
                Array.Clear(sliceData1[z], 0, sliceData1[z].Length);
            }
        }
        #endregion

        #region IImageVolume1bitSlices Members
         /// <summary>
         /// Indexer in z, y, x order that forwards to GetVoxel and SetVoxel, so the same bit values
         /// and range rules apply.
         /// </summary>
         public uint this[int z, int y, int x]
        {
            get
            {
                return GetVoxel(x, y, z);
            }
            set
            {
                SetVoxel(x, y, z, value);
            }
        }

        /// <summary>
        /// Returns the live packed slice, including the padding column, not a copy.
        /// </summary>
        public uint[,] GetSlice(int sliceIndex)
        {
            return sliceData1[sliceIndex];
        }

        public uint[][,] GetImageVolume()
        {
            return sliceData1;
        }

        #endregion
    }
}
