/*
 * Holds a floating-point 3-D volume as one [y, x] array per z slice. It can be built from explicit
 * sizes, from a 16-bit slice volume (raw, intercept/slope or offset/scale conversion), or from
 * .ics or .mhd files on disk. Every voxel accessor and indexer reads or writes the same
 * sliceData32 jagged array. Its length must therefore equal NrOfVoxelsZ, and each slice must be
 * NrOfVoxelsY by NrOfVoxelsX. Fractional positions are resolved by getBilinear inside a slice and
 * by linear blending between two neighbouring slices for fractional z. WriteIdsImage32 stores the
 * voxels as raw floats plus a tab-separated .ics header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Timers;
using System.Windows;
using System.Windows.Interop;

using Geometry;
using Interfaces;
using System.Threading.Tasks;

namespace ImageClasses
{
    public class ImageRWfloatSlices : ImageRWfloat
    {
        /// <summary>
        /// Storage indexed [z][y, x]: the outer array holds one slice per z, and each slice is
        /// row-major with y first. Slices are separate objects, so they can be replaced or appended
        /// without copying the others.
        /// </summary>
        public float[][,] sliceData32;

        /// <summary>
        /// Adopts the given slice arrays by reference rather than copying them, so later changes by
        /// the caller show up in this image. The sizes are read from slice 0, so all slices are
        /// assumed to share its shape, and an empty array throws.
        /// </summary>
        public ImageRWfloatSlices(float[][,] slicePixels, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            sliceData32 = slicePixels;
            NrOfVoxelsX = slicePixels[0].GetLength(1);
            NrOfVoxelsY = slicePixels[0].GetLength(0);
            NrOfVoxelsZ = slicePixels.Length;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            imageType = ImageType.floatSlices;
        }

        /// <summary>
        /// Only names ending in "ics" or "mhd" fill the object; any other name leaves it without
        /// voxel data.
        /// </summary>
        public ImageRWfloatSlices(string fileName)
        {
            if (fileName.EndsWith("ics")) {
                // The cast requires readIdsImage to return an ImageRWfloatSlices; the fields of
                // that temporary image are then copied one by one into this one.
                ImageRWfloatSlices im = (ImageRWfloatSlices)readIdsImage(fileName);

                sliceData32 = im.sliceData32;
                NrOfVoxelsX = im.NrOfVoxelsX;
                NrOfVoxelsY = im.NrOfVoxelsY;
                NrOfVoxelsZ = im.NrOfVoxelsZ;
                VoxelSizeX = im.VoxelSizeX;
                VoxelSizeY = im.VoxelSizeY;
                VoxelSizeZ = im.VoxelSizeZ;
                imageType = ImageType.floatSlices;
            }
            else if (fileName.EndsWith("mhd")) {
                readMhdImage(fileName);
            }
        }

        /// <summary>
        /// Allocates zero-filled slices. An OutOfMemoryException is logged and rethrown. Any other
        /// allocation failure is logged and the constructor returns before the dimensions and voxel
        /// sizes are set.
        /// </summary>
        public ImageRWfloatSlices(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            try {
                sliceData32 = new float[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++) {
                    sliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException e) {
                Console.WriteLine("DEFINITELY out of memory" + e.Message);
                throw;
            }
            catch (Exception e) {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }
            this.NrOfVoxelsX = NrOfVoxelsX;
            this.NrOfVoxelsY = NrOfVoxelsY;
            this.NrOfVoxelsZ = NrOfVoxelsZ;
            this.VoxelSizeX = VoxelSizeX;
            this.VoxelSizeY = VoxelSizeY;
            this.VoxelSizeZ = VoxelSizeZ;
            imageType = ImageType.floatSlices;
        }

        /// <summary>
        /// Copies the 16-bit values into a new float slice image without any rescaling. Slices are
        /// filled in parallel, and each task writes only its own z slice, so the tasks never touch
        /// the same array.
        /// </summary>
        public static ImageRWfloat rawCopy(IImageVolume16bitSlices im16)
        {
            ImageRWfloat floatIm = ImageVolumeUtilities.newFloatSlicesImageLikeThis(im16);
            Parallel.For(0, im16.NrOfVoxelsZ, zz => {
                for (int yy = 0; yy < im16.NrOfVoxelsY; yy++) {
                    for (int xx = 0; xx < im16.NrOfVoxelsX; xx++) {
                        floatIm[zz, yy, xx] = (float)im16[zz, yy, xx];
                    }
                }
            });

            return floatIm;
        }

        /// <summary>
        /// Converts a 16-bit volume to floats after copying its dimensions and voxel sizes. Non-OOM
        /// allocation failures return early, leaving the dimensions set but the slices missing or
        /// partly allocated.
        /// </summary>
        public ImageRWfloatSlices(IImageVolume16bitSlices im16, bool usingInterceptAndSlope = false)
        {
            NrOfVoxelsX = im16.NrOfVoxelsX;
            NrOfVoxelsY = im16.NrOfVoxelsY;
            NrOfVoxelsZ = im16.NrOfVoxelsZ;
            VoxelSizeX = im16.VoxelSizeX;
            VoxelSizeY = im16.VoxelSizeY;
            VoxelSizeZ = im16.VoxelSizeZ;
            try {
                this.sliceData32 = new float[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++) {
                    sliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException e) {
                Console.WriteLine("DEFINITELY out of memory" + e.Message);
                throw;
            }
            catch (Exception e) {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            // The flag selects the conversion: by default each value goes through
            // ImageVolumeUtilities.toHUVal; otherwise the volume's own Slope and Intercept are
            // applied directly.
            if (!usingInterceptAndSlope) {
                Parallel.For(0, NrOfVoxelsZ, zz => {
                    for (int yy = 0; yy < NrOfVoxelsY; yy++) {
                        for (int xx = 0; xx < NrOfVoxelsX; xx++) {
                            this[zz, yy, xx] = (float)ImageVolumeUtilities.toHUVal(im16, im16[zz, yy, xx]);
                        }
                    }
                });
            }
            else {
                Parallel.For(0, NrOfVoxelsZ, zz => {
                    for (int yy = 0; yy < NrOfVoxelsY; yy++) {
                        for (int xx = 0; xx < NrOfVoxelsX; xx++) {
                            // Example: a raw value of 1024 with Slope 1 and Intercept -1024
                            // becomes 0.
                            this[zz, yy, xx] = (float)(im16[zz, yy, xx] * im16.Slope + im16.Intercept);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Applies a fixed linear map to every 16-bit voxel, adding the offset before multiplying
        /// by the scale. The allocation follows the same failure rules as the other converting
        /// constructor.
        /// </summary>
        public ImageRWfloatSlices(IImageVolume16bitSlices im16, float offset, float scale)
        {
            NrOfVoxelsX = im16.NrOfVoxelsX;
            NrOfVoxelsY = im16.NrOfVoxelsY;
            NrOfVoxelsZ = im16.NrOfVoxelsZ;
            VoxelSizeX = im16.VoxelSizeX;
            VoxelSizeY = im16.VoxelSizeY;
            VoxelSizeZ = im16.VoxelSizeZ;
            try {
                this.sliceData32 = new float[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++) {
                    sliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException e) {
                Console.WriteLine("DEFINITELY out of memory" + e.Message);
                throw;
            }
            catch (Exception e) {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            Parallel.For(0, NrOfVoxelsZ, zz => {
                for (int yy = 0; yy < NrOfVoxelsY; yy++) {
                    for (int xx = 0; xx < NrOfVoxelsX; xx++) {
                        // Example: raw 1000 with offset -1000 and scale 0.5 gives 0.5 * 0 = 0; raw
                        // 3000 gives 1000.
                        this[zz, yy, xx] = (float)(scale*(im16[zz, yy, xx] + offset));
                    }
                }
            });
        }

        /// <summary>
        /// Stores the array by reference without checking its shape, so a slice whose size differs
        /// from NrOfVoxelsY by NrOfVoxelsX breaks the indexers and Clear.
        /// </summary>
        public void SetSlice(int sliceIndex, float[,] sliceData)
        {
            sliceData32[sliceIndex] = sliceData;
        }
        /// <summary>
        /// Returns the live storage, not a copy; writes through it change this image.
        /// </summary>
        public override float[][,] GetImageVolume()
        {
            return sliceData32;
        }
        /// <summary>
        /// Grows the volume in z by n zero-filled slices placed after the existing ones. Example:
        /// 10 slices with n = 3 gives 13, with new indices 10 to 12. The old slice arrays are
        /// reused by reference, and NrOfVoxelsZ is updated only after the new array is in place.
        /// </summary>
        public void appendSlices(int n)
        {
            float[][,] tempSliceData32 = new float[NrOfVoxelsZ + n][,];
            for (int i = 0; i < NrOfVoxelsZ; i++) {
                tempSliceData32[i] = sliceData32[i];
            }
            for (int i = NrOfVoxelsZ; i < NrOfVoxelsZ + n; i++) {
                tempSliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
            }
            this.sliceData32 = tempSliceData32;
            NrOfVoxelsZ += n;
        }

        /// <summary>
        /// Factory used through the ImageRWfloat base, so that generic code can create a new image
        /// of the same sliced float kind.
        /// </summary>
        public override ImageRWfloat newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ, double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
        {
            return new ImageRWfloatSlices(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
        }

        /// <summary>
        /// Takes arguments in x, y, z order, while the indexers take z, y, x; both reach the same
        /// element with no bounds check beyond the array's own.
        /// </summary>
        public override float GetVoxel(int x, int y, int z)
        {
            return sliceData32[z][y, x];
        }
        public override bool SetVoxel(int x, int y, int z, float val)
        {
            sliceData32[z][y, x] = val;
            return true;
        }

        /// <summary>
        /// Whole-voxel indexer in z, y, x order, matching the storage layout.
        /// </summary>
        public override float this[int z, int y, int x]
        {
            get
            {
                return sliceData32[z][y, x];
            }
            set
            {
                sliceData32[z][y, x] = value;
            }
        }
        public override float this[IntPoint3D p]
        {
            get
            {
                return sliceData32[p.z][p.y, p.x];
            }
            set
            {
                sliceData32[p.z][p.y, p.x] = value;
            }
        }

        /// <summary>
        /// Integer slice with fractional in-plane position; delegates to getBilinear, which returns
        /// 0 outside the slice.
        /// </summary>
        public override float this[int z, double y, double x]
        {
            get
            {
                return getBilinear(x, y, z);
            }
        }
        /// <summary>
        /// Linear blend between slice floor(z) and the next one, clamped to the last slice.
        /// Example: z = 2.25 gives z0 = 2, z1 = 3 and ff = 0.75, so the result is 0.75 * slice 2 +
        /// 0.25 * slice 3. At or beyond the last slice, z0 and z1 are equal, so the weights still
        /// sum to one and the value of that slice is returned.
        /// </summary>
        public override float this[double z, int y, int x]
        {
            get {
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(NrOfVoxelsZ - 1, z0 + 1);
                float ff = (float)(z1 - z);
                return ff * sliceData32[z0][y, x] + (1f-ff) * sliceData32[z1][y, x];
            }
        }
        /// <summary>
        /// Full trilinear lookup: bilinear inside slices z0 and z1, then the same z weighting as
        /// the indexer above.
        /// </summary>
        public override float this[double z, double y, double x]
        {
            get {
                int z0 = (int)Math.Floor(z);
                int z1 = Math.Min(NrOfVoxelsZ - 1, z0 + 1);
                float ff = (float)(z1 - z);
                return ff * getBilinear(x, y, z0) + (1f - ff) * getBilinear(x, y, z1);
            }
        }

        /// <summary>
        /// Array.Clear on a 2-D array counts elements across both dimensions, so NrOfVoxelsX *
        /// NrOfVoxelsY clears the whole slice.
        /// </summary>
        public override void Clear()
        {
            for (int i = 0; i < NrOfVoxelsZ; i++) {
                Array.Clear(sliceData32[i], 0, NrOfVoxelsX * NrOfVoxelsY);
            }
        }
        
        /// <summary>
        /// Bilinear interpolation within slice z. Example: x = 3.25 and y = 5.5 give xf = 3, xc =
        /// 4, rx = 0.25, yf = 5, yc = 6 and ry = 0.5. The result is 0.5 * (0.75 * v(3,5) + 0.25 *
        /// v(4,5)) + 0.5 * (0.75 * v(3,6) + 0.25 * v(4,6)). Positions past the last column or row,
        /// and slices outside range, yield 0.
        /// </summary>
        public float getBilinear(double xd, double yd, int z)
        {
            float x = (float)xd;
            float y = (float)yd;
            int xf = (int)x;
            if (xf >= NrOfVoxelsX) {
                return 0;
            }
            int xc = xf + 1;
            // On the last column the upper neighbour is clamped to the same column, so both x
            // weights apply to one voxel and the value is not blended with anything outside the
            // row.
            if (xc >= NrOfVoxelsX) {
                xc = NrOfVoxelsX - 1;
            }
            int yf = (int)y;
            if (yf>= NrOfVoxelsY) {
                return 0;
            }
            int yc = yf + 1;
            if (yc >= NrOfVoxelsY) {
                yc = NrOfVoxelsY - 1;
            }
            float rx = x - xf;
            float rrx = 1 - rx;
            float ry = y - yf;
            float rry = 1 - ry;
            float res;
                        
            // Final range check also covers negative indices and z, returning 0 instead of letting
            // the array throw.
            if (xf >= 0 && xc < NrOfVoxelsX && yf >= 0 && yc < NrOfVoxelsY && z >= 0 && z < NrOfVoxelsZ) {
                res = (rrx * GetVoxel(xf, yf, z) + rx * GetVoxel(xc, yf, z)) * rry + 
                      (rrx * GetVoxel(xf, yc, z) + rx * GetVoxel(xc, yc, z)) * ry;
            }
            else {
                res = 0.0f;
            }
            return res;
        }
        
        /// <summary>
        /// Loads a MetaImage header and its float raw data. The header is reopened and scanned once
        /// for each key: DimSize, ElementSpacing, ElementType and ElementDataFile. Any extension of
        /// ".mhd" or ".raw" is stripped so that both names lead to the same header. Tokens are
        /// split on single tabs or spaces, so each key is expected as "Key = a b c".
        /// </summary>
        private void readMhdImage(string fileName)
        {
            if (fileName.EndsWith(".mhd")) {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            if (fileName.EndsWith(".raw")) {
                fileName = fileName.Remove(fileName.Length - 4);
            }
            FileInfo fi = new FileInfo(fileName + ".mhd");

            if (!fi.Exists) {
                return;
            }

            TextReader tr = fi.OpenText();
            string line;
            string[] parts;
            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;
            using (tr)
            while ((line = tr.ReadLine()) != null) {
                parts = line.Split('\t', ' ');
                if (parts[0] == "DimSize" && parts[1] == "=") {
                    sizeX = Convert.ToInt32(parts[2]);
                    sizeY = Convert.ToInt32(parts[3]);
                    sizeZ = Convert.ToInt32(parts[4]);
                    break;
                }
            }

            // Spacing defaults to 1 in each axis when the header has no ElementSpacing line;
            // numbers are parsed with the en-US culture so that '.' is the decimal separator.
            double voxelSizeX = 1; // default value
            double voxelSizeY = 1; // default value
            double voxelSizeZ = 1; // default value
            tr.Close();
            tr = fi.OpenText();
            using (tr)
            while ((line = tr.ReadLine()) != null) {
                parts = line.Split('\t', ' ');
                if (parts[0] == "ElementSpacing" && parts[1] == "=") {
                    voxelSizeX = Double.Parse(parts[2], ImageRW.culture_en_US);
                    voxelSizeY = Double.Parse(parts[3], ImageRW.culture_en_US);
                    voxelSizeZ = Double.Parse(parts[4], ImageRW.culture_en_US);
                    break;
                }
            }
            VoxelSizeX = voxelSizeX;
            VoxelSizeY = voxelSizeY;
            VoxelSizeZ = voxelSizeZ;

            this.NrOfVoxelsX = sizeX;
            this.NrOfVoxelsY = sizeY;
            this.NrOfVoxelsZ = sizeZ;

            int bitsPerPixel = 0;
            tr.Close();
            tr = fi.OpenText();
            using (tr)
            while ((line = tr.ReadLine()) != null) {
                parts = line.Split('\t', ' ');
                if(parts[0] == "ElementType") {
                    // Only MET_FLOAT data is loaded; any other element type returns with the sizes
                    // set but no slices allocated.
                    if (parts[2].IndexOf("MET_FLOAT") >= 0) {
                        bitsPerPixel = 32;
                    }
                    break;
                }
            }
            if (bitsPerPixel != 32) {
                tr.Close();
                return;
            }

            String theReconFileName = null;
            tr.Close();
            tr = fi.OpenText();
            while ((line = tr.ReadLine()) != null) {
                parts = line.Split('\t', ' ');
                if (parts[0] == "ElementDataFile") {
                    if (parts.Length > 2) {
                        // ElementDataFile is taken relative to the header's directory; if the line
                        // is absent, the base name plus ".raw" is tried, then ".ids".
                        theReconFileName = fi.DirectoryName + "/" + parts[2];
                    }
                    break;
                }
            }
            tr.Close();

            this.fileName = fi.Name;
            fullFileName = fi.FullName;

            if (theReconFileName == null) {
                theReconFileName = fileName + ".raw";
            }
            FileInfo fiIds = new FileInfo(theReconFileName);
            if (!fiIds.Exists) {
                fiIds = new FileInfo(fileName + ".ids");
            }
            // Returns without allocating when the data file exists but is too short. Example: 64 x
            // 64 x 10 floats needs 163840 bytes, and 163839 bytes gives 9 whole slices, which is
            // less than 10.
            if (fiIds.Exists && sizeX > 0 && sizeY > 0 && sizeZ > 0 &&
                fiIds.Length / sizeof(float) / sizeX / sizeY < sizeZ) {
                return;
            }

            // On OutOfMemoryException, a full collection plus finalizers is forced and the
            // allocation is retried once; a second failure is rethrown.
            try {
                this.sliceData32 = new float[NrOfVoxelsZ][,];
                for (int i = 0; i < NrOfVoxelsZ; i++) {
                    sliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
                }
            }
            catch (OutOfMemoryException e) {
                Console.WriteLine("probably not enough memory" + e.Message);
                // try and collect some garbage and retry
                try {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
                catch { }
                try {
                    this.sliceData32 = new float[NrOfVoxelsZ][,];
                    for (int i = 0; i < NrOfVoxelsZ; i++) {
                        sliceData32[i] = new float[NrOfVoxelsY, NrOfVoxelsX];
                    }
                }
                catch (OutOfMemoryException e2) {
                    Console.WriteLine("DEFINITELY out of memory" + e2.Message);
                    Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
                    throw;
                }
            }
            catch (Exception e) {
                Console.WriteLine("probably not enough memory" + e.Message);
                return;
            }

            // With no data file the image keeps its zero-filled slices.
            if (!fiIds.Exists) {
                return;
            }
            BinaryReader br = new BinaryReader(fiIds.OpenRead());
            // File order is x fastest, then y, then z, with one 4-byte float per voxel and no
            // header or padding.
            for (int z = 0; z < sizeZ; z++) {
                for (int j = 0; j < sizeY; j++) {
                    for (int i = 0; i < sizeX; i++) {
                        sliceData32[z][j, i] = br.ReadSingle();
                    }
                }
            }
            br.Close();
        }

        /// <summary>
        /// Writes fileName.ids with raw floats slice by slice, then a matching fileName.ics text
        /// header. Any existing .ids is deleted first, so the opened stream starts from an empty
        /// file.
        /// </summary>
        public void WriteIdsImage32(string fileName)
        {
            FileInfo fi = new FileInfo(fileName + ".ids");
            if (fi.Exists) {
                fi.Delete();
            }
            BinaryWriter bw;
            try {
                bw = new BinaryWriter(fi.OpenWrite());
            }
            catch {
                throw;
            }

            if (this == null) {
                return;
            }
            int nx = this.NrOfVoxelsX;
            int ny = this.NrOfVoxelsY;
            int nz = this.NrOfVoxelsZ;
            double sx = this.VoxelSizeX;
            double sy = this.VoxelSizeY;
            double sz = this.VoxelSizeZ;

            // One reusable buffer holds a whole slice (4 bytes per voxel), so each slice is
            // written in a single call.
            byte[] buf = new byte[nx * ny * 4];

            for (int z = 0; z < nz; z++) {
                int bufInd = 0;
                for (int y = 0; y < ny; y++) {
                    for (int x = 0; x < nx; x++) {
                        float word = GetVoxel(x, y, z);
                        // BitConverter uses the machine's byte order, so the byte layout of the
                        // .ids file follows the host.
                        Buffer.BlockCopy(BitConverter.GetBytes(word), 0, buf, bufInd, 4);
                        bufInd += 4;
                    }
                }
                bw.Write(buf);
            }
            bw.Close();
            CultureInfo ci = ImageRW.culture_en_US;
            // The header is tab-separated, and sizes and scales are formatted with the en-US
            // culture. The scale line supplies the voxel sizes in x, y and z order.
            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("\t");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\t" + "unknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t32\t" + nx.ToString(ci) + "\t" + ny.ToString(ci) + "\t" + nz.ToString(ci));
            sw.WriteLine("layout\tcoordinates\tvideo");
            sw.WriteLine("layout\tsignificant_bits\t32");
            sw.WriteLine("representation\tformat\tfloat");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1\t2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("parameter\tscale\t1\t" + sx.ToString(ci) + "\t" + sy.ToString(ci) + "\t" + sz.ToString(ci));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }
    }
}
