/*
 * Exercises the slice volumes and their file formats. In memory it covers the bit, byte, 16-bit,
 * RGB and 32-bit volumes. On disk it covers round trips through ICS/IDS pairs (plain and gzip),
 * MetaImage .mhd, VSR and bitmask text files, plus the ICS header class alone and the distance
 * transform and gradient methods. Each file test writes into a fresh folder from TempBase, reads
 * the result back through a constructor and compares dimensions, voxel sizes and chosen voxels.
 * The volumes' indexers take [z, y, x] while SetVoxel and GetVoxel take (x, y, z), so each
 * expectation follows the order of the accessor it uses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using Geometry;
using ImageClasses;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class VolumeFormatsTests
    {
        // a 3 x 2 x 1 ICS header with the given bit depth and extra lines
        static void WriteIcs(string b, int bits, string extra) =>
            File.WriteAllText(b + ".ics", "\t\nics_version\t1.0\nlayout\tsizes\t" + bits + "\t3\t2\t1\nparameter\tscale\t1\t1\t1\t1\n" + extra);

        /// <summary>
        /// Writes each value as two bytes, low byte first unless bigEndian: 500 = 0x01F4 gives F4
        /// 01 little endian and 01 F4 big endian, so a test can write raw IDS data in either byte
        /// order its header names.
        /// </summary>
        static byte[] Bytes16(ushort[] values, bool bigEndian)
        {
            var ms = new MemoryStream();
            foreach (ushort v in values)
            {
                byte lo = (byte)(v & 255), hi = (byte)(v >> 8);
                ms.WriteByte(bigEndian ? hi : lo);
                ms.WriteByte(bigEndian ? lo : hi);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Counts come back as x, y, z, so an expected {4, 3, 2} means 4 voxels per row, 3 rows and
        /// 2 slices.
        /// </summary>
        static int[] Dims(Interfaces.IImageVolume v) => new[] { v.NrOfVoxelsX, v.NrOfVoxelsY, v.NrOfVoxelsZ };

        static double[] Sizes(Interfaces.IImageVolume v) => new[] { v.VoxelSizeX, v.VoxelSizeY, v.VoxelSizeZ };

        // value v in the cube lo..hi-1 in x, y and z
        static void Fill(ImageRWslices16 im, int lo, int hi, int v)
        {
            // Indexes [z, y, x] like the volume's indexer; with lo = 1 and hi = 8 on a 9-voxel
            // cube it leaves a one-voxel frame of 0 around the filled block, which the distance
            // tests rely on.
            for (int z = lo; z < hi; z++)
                for (int y = lo; y < hi; y++)
                    for (int x = lo; x < hi; x++)
                        im[z, y, x] = v;
        }

        // the smallest ImageRW: an int per voxel, 1 mm voxels
        class IntVolume : ImageRW
        {
            /// <summary>
            /// Held as [z, y, x], so GetVoxel and SetVoxel reorder their (x, y, z) arguments and
            /// the constructor allocates nz first.
            /// </summary>
            readonly int[,,] v;
            public IntVolume(int nx, int ny, int nz) { v = new int[nz, ny, nx]; NrOfVoxelsX = nx; NrOfVoxelsY = ny; NrOfVoxelsZ = nz; VoxelSizeX = VoxelSizeY = VoxelSizeZ = 1; }
            public override bool SetVoxel(int x, int y, int z, int val) { v[z, y, x] = val; return true; }
            public override int GetVoxel(int x, int y, int z) => v[z, y, x];
            public override bool HasVoxelData => true;
        }

        /// <summary>
        /// One row at fixed z and y, x from 0 to NrOfVoxelsX - 1, so whole rows can be compared at
        /// once.
        /// </summary>
        static int[] Row(ImageRWslices16 im, int z, int y)
        {
            var r = new int[im.NrOfVoxelsX];
            for (int x = 0; x < r.Length; x++) r[x] = im[z, y, x];
            return r;
        }

        [Fact]
        public void SixteenBitVolumeInMemory()
        {
            // 4 x 3 x 2 voxels with voxel sizes 0.5, 0.25, 2.0 in x, y, z, as the Sizes check on
            // the copy confirms.
            var im = new ImageRWslices16(4, 3, 2, 0.5, 0.25, 2.0);
            // SetVoxel(3, 2, 1) and the indexer [1, 2, 3] name the same voxel.
            im.SetVoxel(3, 2, 1, 500);
            Assert.Equal(500, im[1, 2, 3]);
            // The copy must not share slices with im: after im's voxel becomes 1 the copy still
            // reads 500, and it keeps the voxel sizes.
            var copy = im.Copy();
            im[1, 2, 3] = 1;
            Assert.Equal(new[] { 500, 1 }, new[] { copy.GetVoxel(3, 2, 1), im.GetVoxel(3, 2, 1) });
            Assert.Equal(new[] { 0.5, 0.25, 2.0 }, Sizes(copy));

            im.GetSlice(1)[0, 0] = 9;   // the volume's own array
            // The new slice is [y, x], 3 rows of 4, so row 2, column 1 holds 10 and is read as
            // im[0, 2, 1].
            im.SetSlice(0, new ushort[,] { { 1, 2, 3, 4 }, { 5, 6, 7, 8 }, { 9, 10, 11, 12 } });
            Assert.Equal(new[] { 9, 10 }, new[] { im[1, 0, 0], im[0, 2, 1] });
            // Clear zeroes every voxel, including those written through the slice array and
            // SetSlice.
            im.Clear();
            Assert.Equal(0, im[0, 2, 1] + im[1, 0, 0] + im[1, 2, 3]);
            Assert.Equal(new[] { 2, 3, 4 }, Dims(im.newImage(2, 3, 4, 1, 2, 3)));

            // Voxel to mm multiplies by the voxel sizes: (2 * 0.5, 4 * 0.25, 3 * 2.0) = (1, 1, 6).
            DoublePoint3D mm = im.convertPointToMM(new IntPoint3D(2, 4, 3));
            Assert.Equal(new[] { 1.0, 1.0, 6.0 }, new[] { mm.x, mm.y, mm.z });
            // mm to voxel divides and rounds to the nearest voxel: 1.1 / 0.5 = 2.2 gives 2, 0.9 /
            // 0.25 = 3.6 gives 4, 3.1 / 2.0 = 1.55 gives 2.
            IntPoint3D v = im.convertPointToVoxel(new DoublePoint3D(1.1, 0.9, 3.1));
            Assert.Equal(new[] { 2, 4, 2 }, new[] { v.x, v.y, v.z });

            // Each slice array is [y, x], 2 rows of 3, so with two slices the volume is 3 x 2 x 2.
            var slices = new[] { new ushort[2, 3], new ushort[2, 3] };
            var fromSlices = new ImageRWslices16(slices, 1, 2, 3);
            // The volume wraps the given arrays, so a write through the indexer shows up in
            // slices[1][1, 2].
            fromSlices[1, 1, 2] = 11;
            Assert.Equal(new[] { 3, 2, 2 }, Dims(fromSlices));
            Assert.Equal(11, slices[1][1, 2]);
            // A 2-D int array becomes one slice with its rows as y: 3 x 2 x 1, and row y = 1 reads
            // 4, 5, 6.
            var fromInts = new ImageRWslices16(new int[,] { { 1, 2, 3 }, { 4, 5, 6 } });
            Assert.Equal(new[] { 3, 2, 1 }, Dims(fromInts));
            Assert.Equal(new[] { 4, 5, 6 }, Row(fromInts, 0, 1));
        }

        [Fact]
        public void EightBitVolumeInMemory()
        {
            var im = new ImageRWslices8(new[] { new byte[2, 3], new byte[2, 3] }, 1, 1, 2);
            // SetVoxel(2, 1, 1) and the slice write at [0, 1] are read back as [1, 1, 2] and
            // GetVoxel(1, 0, 0).
            im.SetVoxel(2, 1, 1, 200);
            im.GetSlice(0)[0, 1] = 3;
            Assert.Equal(new byte[] { 200, 3 }, new[] { im[1, 1, 2], im.GetVoxel(1, 0, 0) });
            im.Clear();
            Assert.Equal(0, im[1, 1, 2] + im[0, 0, 1]);
            Assert.Equal(new[] { 5, 4, 3 }, Dims(im.newImage(5, 4, 3, 1, 1, 0.5)));

            // After Dispose there is no voxel data: reads give 0 and SetVoxel returns false
            // instead of throwing.
            im.Dispose();
            Assert.False(im.HasVoxelData);
            Assert.Equal(0, im[1, 1, 2]);
            Assert.False(im.SetVoxel(0, 0, 0, 1));

            // cubic and quadratic interpolation overshoot beside an edge of 255: clipped to 255, not wrapped
            var edge = new ImageRWslices8(6, 1, 1, 1, 1, 1);
            // A step edge along x: 0 at x = 0 and 1, and 255 from x = 2 on.
            for (int x = 2; x < 6; x++) edge[0, 0, x] = 255;
            var modes = new[] { InterpolationType.tricubic, InterpolationType.Catmull_Rom, InterpolationType.triquadratic, InterpolationType.Franz_quadratic_cubic };
            // Each mode is set in turn on the same volume and sampled at x = 2.25, between two 255
            // voxels, with the 0 at x = 1 within the kernel's reach.
            Assert.All(modes, m => { edge.interpolationMode = m; Assert.Equal(255, edge[0.0, 0.0, 2.25]); });
        }

        [Fact]
        public void OneBitVolumeRoundTripsThroughIcsIds()
        {
            var im = new ImageRWslices1(40, 3, 2, 0.5, 0.5, 1.5);   // two words per row
            im.SetVoxel(0, 0, 0, 1);
            im.SetVoxel(33, 2, 1, 1);
            // Any non-zero value sets the bit, so 5 is read back as a set bit, not as 5.
            im.SetVoxel(39, 1, 1, 5);
            im[1, 1, 31] = 1;
            // Setting and then clearing x = 20 checks that 0 clears a bit again.
            im.SetVoxel(20, 0, 0, 1);
            im.SetVoxel(20, 0, 0, 0);
            string b = TempBase("mask1");
            // Writes the .ics and .ids pair under base b; the reader below is given the .ics name.
            im.WriteIdsImage1bit(b);

            // Row bits go into 32-bit words, with x at bit 1 << (31 - x % 32) of word x / 32. So x
            // = 0 reads 0x80000000, x = 33 reads 0x40000000, x = 39 reads 0x01000000 and x = 31
            // reads 1.
            var back = new ImageRWslices1(b + ".ics");
            Assert.Equal(new[] { 40, 3, 2 }, Dims(back));
            Assert.Equal(1.5, back.VoxelSizeZ);
            // the set bit itself is returned
            Assert.Equal(new uint[] { 0x80000000u, 0x40000000u, 0x01000000u, 1, 0, 0, 0 }, new[] { back.GetVoxel(0, 0, 0),
                back.GetVoxel(33, 2, 1), back.GetVoxel(39, 1, 1), back[1, 1, 31], back.GetVoxel(20, 0, 0), back.GetVoxel(1, 0, 0), back.GetVoxel(33, 1, 1) });

            File.WriteAllBytes(b + ".ids", new byte[10]);   // shorter than the header says
            // Read from the base name, 10 bytes are too few for a 40 x 3 x 2 header, and the
            // constructor gives a volume without voxel data rather than throwing.
            Assert.False(new ImageRWslices1(b).HasVoxelData);
            // The folder b + "_missing" is never created, so the write must end in an exception.
            Assert.ThrowsAny<Exception>(() => im.WriteIdsImage1bit(Path.Combine(b + "_missing", "mask1")));
            // 70000 * 32 voxels per row is 70000 words; over 70000 rows that is 4.9e9 words, and
            // the constructor itself is expected to throw OutOfMemoryException.
            Assert.Throws<OutOfMemoryException>(() => new ImageRWslices1(70000 * 32, 70000, 1, 1, 1, 1));   // too large: no half-built volume
        }

        [Fact]
        public void RgbVolumeAndTheWritersItInherits()
        {
            // 4 x 3 x 2 voxels with sizes 1, 2, 3, which the coronal and sagittal writers below
            // reorder.
            var im = new ImageRWslices24(4, 3, 2, 1, 2, 3);
            // Three bytes are R, G, B, returned by GetRGB in that order.
            im.SetVoxel(1, 1, 1, 10, 20, 30);
            Assert.Equal(new byte[] { 10, 20, 30 }, im.GetRGB(1, 1, 1));
            im.SetVoxel(0, 0, 0, 0x000305);   // int value is packed into R and G
            // Low byte 0x05 goes to R and 0x03 to G; for intensity G shifted by 8 is 0x300 = 768,
            // larger than R = 5, so the voxel reads 7680.
            Assert.Equal(new byte[] { 5, 3, 0 }, im.GetRGB(0, 0, 0));
            Assert.Equal(0x300 * 10, im[0, 0, 0]);   // intensity: ten times the largest shifted channel

            // red only: intensity is 10 * R = 10 * (1 + x + 4y + 12z)
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 4; x++)
                        im.SetVoxel(x, y, z, (byte)(1 + x + 4 * y + 12 * z), 0, 0);
            // At z = 1, y = 2 red is 21 + x, so the writers below are checked against 210, 220,
            // 230, 240 or a column of the same ramp.
            string b = TempBase("rgb");

            // Intensities are written as 16-bit data, read back with ImageRWslices16 from the base
            // name.
            im.WriteIdsImage(b);
            var q = new ImageRWslices16(b);
            Assert.Equal(new[] { 4, 3, 2 }, Dims(q));
            Assert.Equal(new[] { 210, 220, 230, 240 }, Row(q, 1, 2));

            // With y inverted, original row y = 2 becomes row 0.
            im.WriteIdsImageInvertedY(b);
            q = new ImageRWslices16(b);
            Assert.Equal(new[] { 210, 220, 230, 240 }, Row(q, 1, 0));

            // Dimensions become 4, 2, 3 and sizes 1, 3, 2; slice 2 is original y = 2 and row 0 is
            // the top z = 1, so it holds 210 to 240.
            im.WriteIdsImageCoronalInvertedZ(b);   // slices are y, rows are z from the top
            q = new ImageRWslices16(b);
            Assert.Equal(new[] { 4, 2, 3 }, Dims(q));
            Assert.Equal(new[] { 1.0, 3.0, 2.0 }, Sizes(q));
            Assert.Equal(new[] { 210, 220, 230, 240 }, Row(q, 2, 0));

            im.WriteIdsImageSagittal(b);   // slices are x, rows are z, columns are y
            q = new ImageRWslices16(b);
            // Dimensions 3, 2, 4 are y, z, x; slice x = 3, row z = 0 reads 10 * (1 + 3 + 4y) = 40,
            // 80, 120.
            Assert.Equal(new[] { 3, 2, 4 }, Dims(q));
            Assert.Equal(new[] { 40, 80, 120 }, Row(q, 3, 0));

            // With z inverted, row 0 is z = 1: 10 * (13 + 3 + 4y) = 160, 200, 240.
            im.WriteIdsImageSagittalInvertedZ(b);
            q = new ImageRWslices16(b);
            Assert.Equal(new[] { 160, 200, 240 }, Row(q, 3, 0));

            // R = 30 gives intensity 300, beyond the 8-bit range.
            im.SetVoxel(3, 2, 1, 30, 0, 0);
            im.WriteIdsImage8bit(b);   // 10 * R clipped to 255
            var q8 = new ImageRWslices8(b + ".ics");
            // (0, 0, 0) has R = 1 and reads 10, (3, 2, 0) R = 12 reads 120, (0, 2, 1) R = 21 reads
            // 210, and the 300 at (3, 2, 1) is clipped to 255.
            Assert.Equal(new byte[] { 10, 120, 210, 255 }, new[] { q8[0, 0, 0], q8[0, 2, 3], q8[1, 2, 0], q8[1, 2, 3] });

            // voxel sizes written under a decimal-comma culture read back the same
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 0.5 formats as 0,5; the finally block restores the thread's culture so
            // the read below runs under the original one.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { new ImageRWslices24(2, 2, 1, 0.5, 0.75, 1.5).WriteIdsImage(b); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(new[] { 0.5, 0.75, 1.5 }, Sizes(new ImageRWslices16(b)));
        }

        [Fact]
        public void ThirtyTwoBitVolumeAndItsIcsWithCavaLines()
        {
            // 32-bit voxels hold values past 16 bits and negative ones.
            var im = new ImageRWslices32(3, 2, 2, 1, 1, 1);
            im.SetVoxel(1, 1, 1, 70000);
            im[0, 0, 0] = -5;
            Assert.Equal(new[] { 70000, -5 }, new[] { im[1, 1, 1], (int)im.GetVoxel(0, 0, 0) });

            string b = TempBase("int32");
            // The scale line starts with a value for the bit axis, then sizes 0.5, 0.75, 2.5. The
            // last isoImDist line is not a number, and the earlier line's values are expected to
            // survive it.
            File.WriteAllText(b + ".ics", "\t\nics_version\t1.0\nlayout\tsizes\t32\t3\t2\t2\nparameter\tscale\t1\t0.5\t0.75\t2.5\n" +
                "Cava\tBBminMM\t1.5\t-2\t3.25\nCava\tisoImDim\t10\t20\t30\nCava\tisoImDist\t0.5\t0.5\t1\nCava\tisoImDist\tbroken\n");
            // BinaryWriter writes 12 little-endian ints in z, y, x order: -7 first, 100000 last,
            // 10 * i between.
            using (var bw = new BinaryWriter(File.Create(b + ".ids")))
                for (int i = 0; i < 12; i++) bw.Write(i == 0 ? -7 : i == 11 ? 100000 : 10 * i);

            // Read by the .ids name this time.
            var back = new ImageRWslices32(b + ".ids");
            Assert.Equal(new[] { 3, 2, 2 }, Dims(back));
            Assert.Equal(new[] { 0.5, 0.75, 2.5 }, Sizes(back));
            // Index i = 6z + 3y + x: [0, 1, 0] is i = 3 and reads 30, [1, 1, 2] is i = 11 and
            // reads 100000.
            Assert.Equal(new[] { -7, 30, 100000 }, new[] { back[0, 0, 0], back[0, 1, 0], back[1, 1, 2] });
            // The Cava lines fill bbOffsetMM, isoImDim and isoImDist.
            Assert.Equal(new[] { 1.5, -2, 3.25 }, new[] { back.bbOffsetMM.x, back.bbOffsetMM.y, back.bbOffsetMM.z });
            Assert.Equal(new[] { 10, 20, 30 }, new[] { back.isoImDim.x, back.isoImDim.y, back.isoImDim.z });
            Assert.Equal(new[] { 0.5, 0.5, 1.0 }, new[] { back.isoImDist.x, back.isoImDist.y, back.isoImDist.z });

            File.WriteAllBytes(b + ".ids", new byte[40]);   // 10 of the 12 values
            Assert.False(new ImageRWslices32(b).HasVoxelData);
        }

        [Fact]
        public void SixteenBitIcsSignedRescaledAndSagittal()
        {
            string b = TempBase("ics16");
            // signed (-100, 0, 500, -2000, 31800, 30000), big endian: raw + 1024, what falls outside 0..32767 becomes 0
            WriteIcs(b, 16, "representation\tsign\tsigned\nrepresentation\tbyte_order\t2\t1\n");
            // 65436 and 63536 are -100 and -2000 in 16-bit two's complement; the header's byte
            // order 2 1 pairs with bigEndian true.
            File.WriteAllBytes(b + ".ids", Bytes16(new ushort[] { 65436, 0, 500, 63536, 31800, 30000 }, true));
            var im = new ImageRWslices16(b);
            Assert.True(im.Signed);
            // Row 0: -100 + 1024 = 924, 0 + 1024 = 1024, 500 + 1024 = 1524.
            Assert.Equal(new[] { 924, 1024, 1524 }, Row(im, 0, 0));
            // -2000 + 1024 = -976 and 31800 + 1024 = 32824 both fall outside 0..32767 and become
            // 0; 30000 + 1024 = 31024.
            Assert.Equal(new[] { 0, 0, 31024 }, Row(im, 0, 1));
            // toHUVal takes the 1024 off again: 924 gives -100 and 1524 gives 500.
            Assert.Equal(new[] { -100.0, 500 }, new[] { im.toHUVal(im[0, 0, 0]), im.toHUVal(im[0, 0, 2]) });
            byte[] signedRaw = File.ReadAllBytes(b + ".ids");   // the same gzipped
            WriteIcs(b, 16, "representation\tsign\tsigned\nrepresentation\tbyte_order\t2\t1\nrepresentation\tcompression\tgzip\n");
            // Disposing the GZipStream at the end of using writes out the rest of the compressed
            // data before the reader opens the file.
            using (var gz = new GZipStream(File.Create(b + ".ids"), CompressionMode.Compress)) gz.Write(signedRaw, 0, signedRaw.Length);
            im = new ImageRWslices16(b);
            Assert.Equal(new[] { -100.0, 500 }, new[] { im.toHUVal(im[0, 0, 0]), im.toHUVal(im[0, 0, 2]) });

            // history rescale: raw * slope + intercept + 1024, stored with intercept -1024, plain and gzip
            string history = "history\trescale_slope\t2\nhistory\trescale_intercept\t-1000\n";
            // Little-endian raw values; row y = 1 is 100, 250, 2000.
            byte[] raw = Bytes16(new ushort[] { 0, 500, 1000, 100, 250, 2000 }, false);
            WriteIcs(b, 16, history);
            File.WriteAllBytes(b + ".ids", raw);
            im = new ImageRWslices16(b);
            // 100 * 2 - 1000 + 1024 = 224, 250 * 2 - 1000 + 1024 = 524, 2000 * 2 - 1000 + 1024 =
            // 4024.
            Assert.Equal(new[] { 224, 524, 4024 }, Row(im, 0, 1));
            Assert.Equal(new[] { 2.0, -1024 }, new[] { im.Slope, im.Intercept });
            WriteIcs(b, 16, "representation\tcompression\tgzip\n" + history);
            using (var gz = new GZipStream(File.Create(b + ".ids"), CompressionMode.Compress)) gz.Write(raw, 0, raw.Length);
            im = new ImageRWslices16(b);
            Assert.Equal(new[] { 224, 524, 4024 }, Row(im, 0, 1));
            Assert.Equal(-1024, im.Intercept);

            WriteIcs(b, 16, "");
            File.WriteAllBytes(b + ".ids", new byte[10]);   // too short: an empty volume
            // The reader is expected to give zero voxels in x rather than throw.
            Assert.Equal(0, new ImageRWslices16(b).NrOfVoxelsX);
            // The header now says 8 bits, and the 16-bit reader is expected to hold no voxel data.
            WriteIcs(b, 8, "");
            Assert.False(new ImageRWslices16(b).HasVoxelData);

            var vol = new ImageRWslices16(4, 3, 2, 0.5, 1, 2);
            vol[1, 2, 3] = 40000;
            vol[0, 0, 0] = 9;
            vol.WriteIdsImageSagittal(b);   // slices are x, rows are z from the top, columns are y
            im = new ImageRWslices16(b);
            // Sagittal dimensions y, z, x are 3, 2, 4, and sizes 1, 2, 0.5.
            Assert.Equal(new[] { 3, 2, 4 }, Dims(im));
            Assert.Equal(new[] { 1.0, 2.0, 0.5 }, Sizes(im));
            // Slice x = 3, row 0 is the top z = 1, and column y = 2 carries the 40000.
            Assert.Equal(new[] { 0, 0, 40000 }, Row(im, 3, 0));
            // Row 1 of slice x = 0 is z = 0, where 9 sits at y = 0.
            Assert.Equal(new[] { 9, 0, 0 }, Row(im, 0, 1));
        }

        [Fact]
        public void CompressedIcsPairsOfSeveralLargeSlicesReadBack()
        {
            // A fixed seed gives the same voxel values on every run.
            var rnd = new Random(5);
            var im16 = new ImageRWslices16(200, 200, 3, 0.5, 0.5, 2);   // 80 KB per slice
            var im8 = new ImageRWslices8(300, 250, 3, 1, 1, 1);          // 75 KB per slice
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 250; y++)
                    for (int x = 0; x < 300; x++)
                    {
                        // In the shared loop the 16-bit volume takes only x, y < 200, while the
                        // 8-bit one covers all 300 x 250.
                        if (x < 200 && y < 200) im16[z, y, x] = rnd.Next(5000);
                        im8[z, y, x] = (byte)rnd.Next(256);
                    }
            string b16 = TempBase("gz16"), b8 = TempBase("gz8"), g8 = TempBase("gzip8");
            // The first two writers are read back by their .ics names, the gzip writer by its
            // base.
            im16.WriteMhdIcsImage(b16, true);
            im8.WriteMhdIcsImage8bit(b8, true);
            im8.WriteIdsImage8bitGZIP(g8);

            var r16 = new ImageRWslices16(b16 + ".ics");
            var r8 = new ImageRWslices8(b8 + ".ics");
            var rg8 = new ImageRWslices8(g8);
            // Mismatches over every voxel of all three volumes are counted, so one Assert covers
            // the whole comparison.
            int wrong = 0;
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 250; y++)
                    for (int x = 0; x < 300; x++)
                    {
                        if (x < 200 && y < 200 && r16[z, y, x] != im16[z, y, x]) wrong++;
                        if (r8[z, y, x] != im8[z, y, x] || rg8[z, y, x] != im8[z, y, x]) wrong++;
                    }
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void EightBitIcsWritersReadBack()
        {
            var im = new ImageRWslices8(4, 3, 2, 0.5, 1, 2);
            im[1, 2, 3] = 200;
            im[0, 0, 0] = 9;
            // The position goes into the written headers and is read back as OriginZ 3 at the end.
            im.ImagePositionPatient = new DoublePoint3D(1, 2, 3);
            string b = TempBase("ics8");

            im.WriteIdsImage(b);   // 16-bit output
            var q = new ImageRWslices16(b);
            Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(q));
            // The 8-bit values 9 and 200 come back unchanged in 16 bits.
            Assert.Equal(new[] { 9, 200 }, new[] { q[0, 0, 0], q[1, 2, 3] });

            im.WriteIdsImage8bit(b);
            var q8 = new ImageRWslices8(b);
            Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(q8));
            // [1, 2, 2] was never set and stays 0.
            Assert.Equal(new byte[] { 9, 200, 0 }, new[] { q8[0, 0, 0], q8[1, 2, 3], q8[1, 2, 2] });
            Assert.Equal(3.0, new ICSHeader(b).OriginZ);

            // 8 bits in the header but two bytes per voxel in the data: clipped to 255
            WriteIcs(b, 8, "");
            // The header says 8 bits, but 12 bytes follow for 6 voxels; values above 255 are read
            // as 255, so 256 and 1000 become 255.
            File.WriteAllBytes(b + ".ids", Bytes16(new ushort[] { 7, 255, 256, 1000, 0, 3 }, false));
            q8 = new ImageRWslices8(b + ".ids");
            Assert.Equal(new byte[] { 7, 255, 255, 255, 0, 3 }, new[] { q8[0, 0, 0], q8[0, 0, 1], q8[0, 0, 2], q8[0, 1, 0], q8[0, 1, 1], q8[0, 1, 2] });
            WriteIcs(b, 16, "");
            // 16 bits in the header leaves the 8-bit reader without voxel data.
            Assert.False(new ImageRWslices8(b).HasVoxelData);

            // into a folder that does not exist: the 8- and 16-bit writers throw, not return as if written
            string missing = Path.Combine(b + "_missing", "x");
            Assert.ThrowsAny<Exception>(() => im.WriteIdsImage8bit(missing));
            // q is the 16-bit volume read earlier.
            Assert.ThrowsAny<Exception>(() => q.WriteIdsImage(missing));
        }

        [Fact]
        public void MetaImagePairsReadBack()
        {
            var im16 = new ImageRWslices16(4, 3, 2, 0.5, 1, 2);
            im16[1, 2, 3] = 40000;
            im16[0, 0, 1] = 9;
            var im8 = new ImageRWslices8(4, 3, 2, 0.5, 1, 2);
            im8[1, 2, 3] = 200;
            im8[0, 0, 1] = 9;
            // Each pass writes into fresh folders, because the data file is renamed at the end of
            // the loop body.
            foreach (bool compress in new[] { false, true })
            {
                string b16 = TempBase("mhd16"), b8 = TempBase("mhd8");
                // The writers leave a .mhd beside the .ics and .ids, and the reads below go
                // through the .mhd.
                im16.WriteMhdIcsImage(b16, compress);
                im8.WriteMhdIcsImage8bit(b8, compress);
                var q = new ImageRWslices16(b16 + ".mhd");
                Assert.Equal(new[] { 4, 3, 2 }, Dims(q));
                Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(q));
                // The 16-bit volume read from the .mhd carries intercept -1000.
                Assert.Equal(new[] { 9, 40000, -1000 }, new[] { q[0, 0, 1], q[1, 2, 3], (int)q.Intercept });
                q = new ImageRWslices16(b8 + ".mhd");   // MET_UCHAR
                Assert.Equal(new[] { 9, 200, 0 }, new[] { q[0, 0, 1], q[1, 2, 3], q[1, 2, 2] });
                var q8 = new ImageRWslices8(b8 + ".mhd");
                Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(q8));
                Assert.Equal(new byte[] { 9, 200, 0 }, new[] { q8[0, 0, 1], q8[1, 2, 3], q8[1, 2, 2] });
                q8 = new ImageRWslices8(b16 + ".mhd");   // MET_USHORT into 8 bits is clipped to 255
                Assert.Equal(new byte[] { 9, 255, 0 }, new[] { q8[0, 0, 1], q8[1, 2, 3], q8[1, 2, 2] });

                // ElementDataFile names the data file
                File.Move(b16 + ".ids", Path.Combine(Path.GetDirectoryName(b16), "data.bin"));
                // The header names its data file mhd16.ids; once that name points at data.bin,
                // 40000 must still be found at [1, 2, 3].
                File.WriteAllText(b16 + ".mhd", File.ReadAllText(b16 + ".mhd").Replace("mhd16.ids", "data.bin"));
                Assert.Equal(40000, new ImageRWslices16(b16 + ".mhd")[1, 2, 3]);
            }
        }

        [Fact]
        public void VsrFilesReadBack()
        {
            var mask = new ImageRWslices8(35, 2, 2, 0.5, 1, 2);   // two words per row
            mask[0, 0, 0] = 1;
            // The 7 is read back as 1, because the 8-bit VSR keeps only whether a voxel is set.
            mask[1, 1, 34] = 7;
            // Voxels 31 and 32 straddle the 32-voxel word boundary, and 33 must stay clear.
            mask[1, 0, 31] = 1;
            mask[1, 0, 32] = 1;
            string b = TempBase("vsr");
            mask.WriteVSRImage(b);
            var m = new ImageRWslices8(b + ".vsr");
            Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(m));
            Assert.Equal(new byte[] { 1, 1, 1, 1, 0, 0 }, new[] { m[0, 0, 0], m[1, 1, 34], m[1, 0, 31], m[1, 0, 32], m[1, 0, 33], m[0, 0, 1] });

            // The 16-bit VSR keeps full values, 40000 included.
            var im = new ImageRWslices16(3, 2, 2, 0.5, 1, 2);
            im[1, 1, 2] = 40000;
            im[0, 0, 1] = 3;
            string b16 = TempBase("vsr16");
            im.WriteVSRImage(b16);
            var q = new ImageRWslices16(b16 + ".vsr");
            Assert.Equal(new[] { 0.5, 1.0, 2.0 }, Sizes(q));
            Assert.Equal(new[] { 40000, 3, 0 }, new[] { q[1, 1, 2], q[0, 0, 1], q[1, 0, 0] });

            // A separate text header whose sizes 0.25, 0.5, 3 differ from the 0.5, 1, 2 in the
            // .vsr, so the test shows which source the reader takes.
            File.WriteAllText(b16 + ".txt", "name=x\nvoxels=[3,2,2]\nvoxelextent=[0.25,0.5,3]\n");
            // Given both names, dimensions and sizes come from the text file and voxels from the
            // .vsr.
            q = new ImageRWslices16(b16 + ".txt", b16 + ".vsr");
            Assert.Equal(new[] { 3, 2, 2 }, Dims(q));
            Assert.Equal(new[] { 0.25, 0.5, 3.0 }, Sizes(q));
            Assert.Equal(new[] { 40000, 3, 0 }, new[] { q[1, 1, 2], q[0, 0, 1], q[1, 0, 0] });
        }

        [Fact]
        public void BitmaskTextFile()
        {
            string name = TempBase("mask.bm");
            // Lines starting with # are skipped. NUMVOX and VOXEXT are followed by their values,
            // and after BITMASK come raw bytes, one per voxel.
            var text = new StringBuilder("# a bitmask\nNUMVOX\n3 2 2\n# voxel size\nVOXEXT\n0.5 0.75 2\nBITMASK\n");
            var bits = new byte[] { 1, 0, 0, 0, 1, 0, 0, 0, 0, 1, 1, 1 };
            // Each voxel is the character 0 or 1, not a digit; UTF-8 writes each as one byte.
            foreach (byte v in bits) text.Append((char)v);
            File.WriteAllText(name, text.ToString());
            var m = new ImageRWslices8(name);
            Assert.Equal(new[] { 3, 2, 2 }, Dims(m));
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, Sizes(m));
            // i runs x fastest: z = i / 6, y = i / 3 % 2, x = i % 3 for 3 x 2 x 2 voxels.
            Assert.Equal(bits, Enumerable.Range(0, 12).Select(i => m[i / 6, i / 3 % 2, i % 3]));
        }

        [Fact]
        public void IcsHeaderFieldsAndWriteIcs()
        {
            string b = TempBase("hdr");
            // The scale and origin lines start with a value for the bit axis before x, y, z.
            File.WriteAllText(b + ".ics", "\t\nics_version\t1.0\nlayout\tsizes\t16\t5\t4\t3\nparameter\tscale\t1\t0.5\t0.25\t3\n" +
                "representation\tsign\tsigned\nrepresentation\tbyte_order\t2\t1\nrepresentation\tcompression\tgzip\n" +
                "parameter\torigin\t0\t-10.5\t20\t30.25\nhistory\trescale_slope\t2\nhistory\trescale_intercept\t-1000\n");
            var h = new ICSHeader(b + ".ics");
            // Byte order 2 1 is read as 2.
            Assert.Equal(new[] { 16, 5, 4, 3, 2 }, new[] { h.NrOfBits, h.NrOfVoxelsX, h.NrOfVoxelsY, h.NrOfVoxelsZ, h.ByteOrder });
            Assert.Equal(new[] { 0.5, 0.25, 3, -10.5, 20, 30.25, 2, -1000 },
                new[] { h.VoxelSizeX, h.VoxelSizeY, h.VoxelSizeZ, h.OriginX, h.OriginY, h.OriginZ, h.Slope, h.Intercept });
            Assert.True(h.Signed);
            Assert.Equal(ICSHeader.CompressionType.GZIP, h.ComType);

            // space separated, little endian, uncompressed
            File.WriteAllText(b + ".ics", "layout sizes 8 5 4 3\nparameter scale 1 0.5 0.25 3\nrepresentation byte_order 1 2\nrepresentation compression uncompressed\n");
            // The header is found from the base name. Fields may be separated by spaces, byte
            // order 1 2 reads as 1, and uncompressed as compression type 0.
            h = new ICSHeader(b);
            Assert.Equal(new[] { 8, 5, 3, 1, 0 }, new[] { h.NrOfBits, h.NrOfVoxelsX, h.NrOfVoxelsZ, h.ByteOrder, (int)h.ComType });
            Assert.Equal(0.25, h.VoxelSizeY);

            // NrOfBits is never set and comes back as 8.
            var w = new ICSHeader { NrOfVoxelsX = 5, NrOfVoxelsY = 4, NrOfVoxelsZ = 3, VoxelSizeX = 0.5, VoxelSizeY = 0.25, VoxelSizeZ = 3,
                ComType = ICSHeader.CompressionType.GZIP, OriginX = 1, OriginY = -2, OriginZ = 3.5 };
            // writeICS takes the base name here and the .ics name below.
            w.writeICS(b);
            h = new ICSHeader(b);
            Assert.Equal(new[] { 8, 5, 4, 3, 1 }, new[] { h.NrOfBits, h.NrOfVoxelsX, h.NrOfVoxelsY, h.NrOfVoxelsZ, (int)h.ComType });
            Assert.Equal(new[] { 0.5, 0.25, 3, 1, -2, 3.5 }, new[] { h.VoxelSizeX, h.VoxelSizeY, h.VoxelSizeZ, h.OriginX, h.OriginY, h.OriginZ });
            w.OriginY = 0;   // an origin with one coordinate 0 is written too
            w.writeICS(b + ".ics");
            h = new ICSHeader(b);
            Assert.Equal(new[] { 1, 0, 3.5 }, new[] { h.OriginX, h.OriginY, h.OriginZ });

            // axes turned about z (axisZ stays 0 0 1) are written again
            File.WriteAllText(b + ".ics", "layout\tsizes\t8\t5\t4\t3\nparameter\taxisX\t0\t0\t1\t0\nparameter\taxisY\t0\t-1\t0\t0\nparameter\taxisZ\t0\t0\t0\t1\n");
            // Past the leading value, axisX reads (0, 1, 0), axisY (-1, 0, 0) and axisZ (0, 0, 1).
            new ICSHeader(b).writeICS(b);
            h = new ICSHeader(b);
            Assert.Equal(new[] { 0, 1, 0, -1, 0, 0, 0, 0, 1.0 }, new[] { h.AxisXx, h.AxisXy, h.AxisXz, h.AxisYx, h.AxisYy, h.AxisYz, h.AxisZx, h.AxisZy, h.AxisZz });

            // the volume writers' ImagePositionPatient line is read as the origin, and kept by reading and writing again
            var vol = new ImageRWslices16(2, 2, 1, 1, 1, 1) { ImagePositionPatient = new DoublePoint3D(10.5, -20, 30) };
            vol.WriteIdsImage(b);
            // The second write reads the file just written and writes it again, so the origin must
            // survive a read as well.
            new ImageRWslices16(b).WriteIdsImage(b);
            h = new ICSHeader(b);
            Assert.Equal(new[] { 10.5, -20, 30 }, new[] { h.OriginX, h.OriginY, h.OriginZ });
        }

        [Fact]
        public void DistanceTransforms()
        {
            // 16 bit, in place: distance to the nearest 0 voxel times DistScale; the border is left alone
            var im = new ImageRWslices16(9, 9, 9, 1, 1, 1);
            Fill(im, 1, 8, 30000);
            im.distanceTransform();
            // With 1 mm voxels each step adds 100: x = 4 is 4 mm from the frame and reads 400.
            Assert.Equal(new[] { 0, 100, 200, 300, 400, 300, 200, 100, 0 }, Row(im, 4, 4));
            // [1, 2, 2] is 1 mm from the z = 0 plane; [2, 2, 2] is 2 mm from the frame on every
            // axis.
            Assert.Equal(new[] { 100, 200 }, new[] { im[1, 2, 2], im[2, 2, 2] });
            var aniso = new ImageRWslices16(7, 7, 7, 0.5, 0.5, 2.0);
            Fill(aniso, 1, 6, 30000);
            // Scale 10 here, so each 0.5 mm step in x adds 5: 0.5, 1, 1.5 mm give 5, 10, 15.
            aniso.distanceTransform(10);
            Assert.Equal(new[] { 0, 5, 10, 15, 10, 5, 0 }, Row(aniso, 3, 3));
            Assert.Equal(15, aniso[1, 3, 3]);   // 1.5 mm in x is nearer than 2 mm in z
            var full = new ImageRWslices16(4, 4, 4, 1, 1, 1);
            Fill(full, 0, 4, 5000);
            // With no 0 voxel anywhere nothing changes, and 5000 stays.
            full.distanceTransform();
            Assert.Equal(new[] { 5000, 5000 }, new[] { full[0, 0, 0], full[1, 1, 1] });

            // 8 bit mask into a float map that holds 0 on the object and a large value elsewhere
            var mask = new ImageRWslices8(7, 7, 7, 1, 1, 2);
            mask[3, 3, 3] = 1;
            var map = new ImageRWfloatSlices(7, 7, 7, 1, 1, 2);
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                        map.SetVoxel(x, y, z, mask[z, y, x] != 0 ? 0f : 1e6f);
            // map takes distances in mm to the object voxel (3, 3, 3).
            mask.calcMapFastDT(map);
            // x = 2 and 4 are 1 mm away and x = 1 and 5 are 2 mm, while the border planes x = 0
            // and 6 keep 1e6.
            Assert.Equal(new[] { 1e6f, 2, 1, 0, 1, 2, 1e6f }, new[] { 0, 1, 2, 3, 4, 5, 6 }.Select(x => map.GetVoxel(x, 3, 3)));
            // One step in x and y gives sqrt(1 + 1); adding one 2 mm slice gives sqrt(1 + 1 + 4) =
            // sqrt 6.
            Assert.Equal(Math.Sqrt(2), map.GetVoxel(4, 4, 3), 5);
            Assert.Equal(Math.Sqrt(6), map.GetVoxel(4, 4, 4), 5);
            // Along z each slice adds 2 mm: 2 and 4.
            Assert.Equal(new[] { 2f, 4f }, new[] { map.GetVoxel(3, 3, 4), map.GetVoxel(3, 3, 5) });

            // ImageRW's, through the RGB volume: a one voxel thick plate, 2 mm slices
            var rgb = new ImageRWslices24(5, 5, 3, 1, 1, 2);
            // A 3 x 3 plate in slice z = 1, with 0 around it and in the 2 mm slices above and
            // below.
            for (int y = 1; y < 4; y++)
                for (int x = 1; x < 4; x++)
                    rgb.SetVoxel(x, y, 1, 3000);
            rgb.distanceTransform();
            // Red carries the result: x = 1 is 1 mm from x = 0 and reads 100, and x = 2 is 2 mm
            // from x = 0 and from the z planes and reads 200.
            Assert.Equal(new byte[] { 0, 100, 200, 100, 0 }, new[] { 0, 1, 2, 3, 4 }.Select(x => rgb.GetRGB(x, 2, 1)[0]));
            // and through a plain ImageRW, on the planes x, y, z = 0 too: all object but (5, 1, 1)
            var iv = new IntVolume(6, 3, 3);
            // i runs x fastest, and i = 29 is x = 5, y = 1, z = 1.
            for (int i = 0; i < 54; i++) iv.SetVoxel(i % 6, i / 6 % 3, i / 18, i == 29 ? 0 : 30000);
            iv.distanceTransform();
            // (0, 1, 1) is 5 voxels from (5, 1, 1) and reads 500; (4, 0, 0) is sqrt 3 away, 173 at
            // 100 per mm as above, so the planes at index 0 count as object here.
            Assert.Equal(new[] { 500, 173 }, new[] { iv.GetVoxel(0, 1, 1), iv.GetVoxel(4, 0, 0) });
        }

        [Fact]
        public void GradientsOnRamp()
        {
            // Voxel sizes 0.5, 2, 4 in x, y, z; the ramp rises by 10, 20 and 30 per voxel.
            var im = new ImageRWslices16(6, 6, 6, 0.5, 2, 4);
            for (int z = 0; z < 6; z++)
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 6; x++)
                        im[z, y, x] = 100 + 10 * x + 20 * y + 30 * z;
            var p = new IntPoint3D(2, 3, 4);
            // The difference of the two neighbours, not divided by voxel size: 2 * 10, 2 * 20, 2 *
            // 30.
            DoubleVector3D g = im.gradientSimple(p);
            Assert.Equal(new[] { 20.0, 40, 60 }, new[] { g.x, g.y, g.z });
            // Neighbours are clamped to 275..315 first: in y 320 becomes 315 and gives 35; in z
            // 270 becomes 275 and 330 becomes 315, which gives 40.
            g = im.gradientSimpleClamped(p, 275, 315);   // neighbours 290/310, 280/320, 270/330
            Assert.Equal(new[] { 20.0, 35, 40 }, new[] { g.x, g.y, g.z });
            // The same difference divided by one voxel size: 20 / 0.5 = 40, 40 / 2 = 20, 60 / 4 =
            // 15.
            g = im.gradient(p);
            Assert.Equal(new[] { 40.0, 20, 15 }, new[] { g.x, g.y, g.z });
            // On a linear ramp the interpolated gradient is the same anywhere inside, so a
            // fractional point gives 40, 20, 15 too.
            g = im.gradient(new DoublePoint3D(2.5, 1.25, 3.5));
            Assert.Equal(new[] { 40.0, 20, 15 }, new[] { g.x, g.y, g.z });
            // sqrt(1600 + 400 + 225).
            Assert.Equal(Math.Sqrt(40 * 40 + 20 * 20 + 15 * 15), im.gradientMag(new DoublePoint3D(2.5, 1.25, 3.5)), 9);

            // on the border the component across it is 0
            g = im.gradientSimple(new IntPoint3D(0, 5, 2));
            // x = 0 and y = 5 lie on the border, so only z keeps its 60.
            Assert.Equal(new[] { 0.0, 0, 60 }, new[] { g.x, g.y, g.z });
            // x on the border drops its 40, leaving sqrt(20 * 20 + 15 * 15) = 25.
            Assert.Equal(25, im.gradientMag(new DoublePoint3D(0, 2.5, 2.5)), 9);
        }
    }
}
