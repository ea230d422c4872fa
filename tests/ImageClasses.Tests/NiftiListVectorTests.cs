/*
 * Tests that images written by the NIfTI writers read back with the same sizes, voxel sizes and
 * values, and that hand-built NIfTI files are read correctly: int16, int32, float64 and big-endian
 * data, scaling, templates and broken files. They also cover a run-coded mask list format and a
 * vector volume stored as three float files. The helpers build the inputs: Ramp makes a float
 * volume, Header and WriteNii assemble a raw file byte by byte, and RawValues gives voxel values
 * in file order. AssertSame checks what comes back. Every volume here is 3 x 2 x 2, except the 8 x
 * 3 x 2 mask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using Geometry;
using Interfaces;
using ImageClasses;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class NiftiListVectorTests
    {
        // 3 x 2 x 2 float ramp, voxel sizes 0.5 / 0.75 / 2
        static ImageRWfloatSlices Ramp(float offset, double vs = 0)
        {
            var f = new ImageRWfloatSlices(3, 2, 2, vs > 0 ? vs : 0.5, vs > 0 ? vs : 0.75, vs > 0 ? vs : 2.0);
            // Each voxel gets 10 * z + 3 * y + x + offset, so no two voxels share a value. For
            // example, [1, 1, 2] with offset -2.5 is 12.5.
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        f[z, y, x] = 10 * z + 3 * y + x + offset;
            return f;
        }

        /// <summary>
        /// The defaults are Ramp's default voxel sizes, so a volume made with Ramp(..., vs) only
        /// passes if its voxel sizes were replaced by the defaults on the way.
        /// </summary>
        static void AssertSame(ImageRWfloat expected, ImageRWfloat actual, double vx = 0.5, double vy = 0.75, double vz = 2.0)
        {
            Assert.Equal(new[] { 3, 2, 2 }, new[] { actual.NrOfVoxelsX, actual.NrOfVoxelsY, actual.NrOfVoxelsZ });
            Assert.Equal(new[] { vx, vy, vz }, new[] { actual.VoxelSizeX, actual.VoxelSizeY, actual.VoxelSizeZ });
            // Values are compared exactly, not within a tolerance, so any rounding or scaling by a
            // writer or reader fails here.
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        Assert.Equal(expected[z, y, x], actual[z, y, x]);
        }

        // a 352-byte NIfTI-1 header written by hand, in either byte order
        static byte[] Header(short datatype, short bitpix, short nChannels, float slope, float inter, bool bigEndian)
        {
            var h = new byte[352];
            // The bytes from BitConverter are in host order; reversing each field before copying
            // it gives the big-endian form, field by field.
            Action<int, byte[]> put = (o, b) => { if (bigEndian) Array.Reverse(b); Array.Copy(b, 0, h, o, b.Length); };
            put(0, BitConverter.GetBytes(348));
            // dim[0] is 4 only for more than one channel. With nChannels 0 the file says 3-D with
            // dim[4] 0, which some tests rely on.
            short[] dim = { (short)(nChannels > 1 ? 4 : 3), 3, 2, 2, nChannels, 0, 0, 0 };
            for (int i = 0; i < 8; i++) put(40 + 2 * i, BitConverter.GetBytes(dim[i]));
            put(70, BitConverter.GetBytes(datatype));
            put(72, BitConverter.GetBytes(bitpix));
            float[] pixdim = { 1f, 0.5f, 0.75f, 2f };
            for (int i = 0; i < 4; i++) put(76 + 4 * i, BitConverter.GetBytes(pixdim[i]));
            // vox_offset 352 means the voxel data begins right after the 352 header bytes.
            put(108, BitConverter.GetBytes(352f));
            put(112, BitConverter.GetBytes(slope));
            put(116, BitConverter.GetBytes(inter));
            // The magic is copied as plain bytes and never reversed, so it reads "n+1\0" in both
            // byte orders.
            Array.Copy(Encoding.ASCII.GetBytes("n+1\0"), 0, h, 344, 4);
            return h;
        }

        // header plus voxels (x fastest), each voxel's bytes reversed for big endian
        static string WriteNii(string name, byte[] header, bool bigEndian, IEnumerable<byte[]> voxels)
        {
            var all = new List<byte>(header);
            // Each voxel array is reversed in place, which is fine because every caller passes
            // fresh arrays from BitConverter.
            foreach (var v in voxels) { if (bigEndian) Array.Reverse(v); all.AddRange(v); }
            // Only a name ending in ".gz" is compressed; the readers are then handed the same
            // name.
            if (name.EndsWith(".gz"))
                using (var gz = new GZipStream(File.Create(name), CompressionMode.Compress))
                    gz.Write(all.ToArray(), 0, all.Count);
            else
                File.WriteAllBytes(name, all.ToArray());
            return name;
        }

        /// <summary>
        /// The order is x fastest, then y, then z, which matches the file layout. For example,
        /// voxel (z 1, y 1, x 1) is 111 + offset.
        /// </summary>
        static IEnumerable<int> RawValues(int offset) =>
            from z in Enumerable.Range(0, 2) from y in Enumerable.Range(0, 2) from x in Enumerable.Range(0, 3)
            select 100 * z + 10 * y + x + offset;

        [Fact]
        public void FloatWriterOneVolumeAndChannelListAreReadBackByTheReaders()
        {
            var a = Ramp(-2.5f);
            var b = Ramp(100f);
            string one = TempBase("one");
            // Here the writer gets a name without a suffix, and the file it makes ends in
            // ".nii.gz", as the next line shows.
            NiftiImageReader.writeNiftiVolume(one, a);
            one += ".nii.gz";
            AssertSame(a, NiftiImageReader.readNiftiVolumeFloat(one));
            // For a float file, only the float output is filled and the 16-bit output stays null.
            NiftiImageReader.readNiftiGeneric_chunk(one, out ImageRWfloat c32, out IImageVolume16bitSlices c16, out IImageVolume8bitSlices c8);
            AssertSame(a, c32);
            Assert.Null(c16);

            // to 16 bit: clamped to 0..16000 and rounded, or min..max scaled to 0..1000
            var conv = NiftiImageReader.readNiftiVolume16(one, convertFromFloatIfNecessary: true);
            // -2.5 is clamped to 0. 8.5 becomes 8 and 12.5 becomes 12, so ties go to the even
            // neighbour.
            Assert.Equal(new[] { 0, 8, 12 }, new[] { conv[0, 0, 0], conv[1, 0, 1], conv[1, 1, 2] });
            var scaled = NiftiImageReader.readNiftiVolume16(one, scaleFromFloatIfNecessary: true);
            // The minimum -2.5 maps to 0 and the maximum 12.5 to 1000. Voxel [0, 1, 0] is 0.5, and
            // (0.5 + 2.5) / 15 * 1000 = 200.
            Assert.Equal(new[] { 0, 200, 1000 }, new[] { scaled[0, 0, 0], scaled[0, 1, 0], scaled[1, 1, 2] });

            string two = TempBase("two");
            NiftiImageReader.writeNiftiVolume(two, new List<ImageRWfloat> { a, b });
            two += ".nii.gz";
            Assert.Equal(2, new NiftiHeader(two).nChannels);
            var all = NiftiImageReader.readNiftiFloatAllChannels(two);
            Assert.Equal(2, all.Count);
            AssertSame(a, all[0]);
            AssertSame(b, all[1]);
            // The second argument picks the channel by zero-based index, so 1 is b.
            AssertSame(b, NiftiImageReader.readNiftiVolumeFloat(two, 1));
            NiftiImageReader.writeNiftiVolume(two, a);   // a smaller file over it replaces it whole
            // Equal bytes show that the leftover second channel is gone and that writing the same
            // volume twice gives the same file.
            Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(two));
        }

        [Fact]
        public void EightAndSixteenBitWritersAreReadBackAsUint8AndUint16()
        {
            var m = new ImageRWslices8(3, 2, 2, 0.5, 0.75, 2.0);
            var m2 = new ImageRWslices8(3, 2, 2, 0.5, 0.75, 2.0);
            var s = new ImageRWslices16(3, 2, 2, 0.5, 0.75, 2.0);
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        // Values 1..113 fit a byte. m2 mirrors them, so channel values differ: 112
                        // against 143 at [1, 1, 1].
                        m[z, y, x] = (byte)(100 * z + 10 * y + x + 1);
                        m2[z, y, x] = (byte)(255 - m[z, y, x]);
                        s[z, y, x] = 30000 * z + 1000 * y + x + 5;
                    }

            string one = TempBase("mask.nii");
            NiftiImageReader.writeNiftiVolume(one, m);
            one += ".gz";
            // Datatype 2 is the NIfTI code for unsigned 8-bit. A name already ending in ".nii"
            // only gets ".gz" added by the writer.
            Assert.Equal(2, new NiftiHeader(one).datatype);
            var r8 = NiftiImageReader.readNiftiVolume8(one);
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { r8.VoxelSizeX, r8.VoxelSizeY, r8.VoxelSizeZ });
            Assert.Equal(new byte[] { 1, 13, 112 }, new[] { r8[0, 0, 0], r8[0, 1, 2], r8[1, 1, 1] });
            Assert.Equal(112f, NiftiImageReader.readNiftiVolumeFloat(one)[1, 1, 1]);
            // Converting 8-bit voxels for the 16-bit reader keeps their values.
            Assert.Equal(13, NiftiImageReader.readNiftiVolume16(one, convertFromFloatIfNecessary: true)[0, 1, 2]);

            string two = TempBase("masks");
            NiftiImageReader.writeNiftiVolume(two, new IImageVolume8bitSlices[] { m, m2 });
            // An 8-bit channel list fills only the 8-bit output.
            NiftiImageReader.readNiftiGenericAllChannels(two + ".nii.gz", out var l32, out var l16, out var l8);
            Assert.Null(l32);
            Assert.Null(l16);
            Assert.Equal(new byte[] { 112, 143 }, l8.Select(v => v[1, 1, 1]).ToArray());
            Assert.Equal(new byte[] { 3, 252 }, l8.Select(v => v[0, 0, 2]).ToArray());
            Assert.Equal(new[] { 112f, 143f }, NiftiImageReader.readNiftiFloatAllChannels(two + ".nii.gz").Select(v => v[1, 1, 1]).ToArray());

            string s16 = TempBase("s16");
            // The cast selects the 16-bit overload of writeNiftiVolume.
            NiftiImageReader.writeNiftiVolume(s16, (IImageVolume16bitSlices)s);
            s16 += ".nii.gz";
            // 512 is the NIfTI code for unsigned 16-bit. Values up to 31006 are stored unchanged,
            // as the next reads show.
            Assert.Equal(512, new NiftiHeader(s16).datatype);
            var r16 = NiftiImageReader.readNiftiVolume16(s16);
            Assert.Equal(new[] { 3, 2, 2 }, new[] { r16.NrOfVoxelsX, r16.NrOfVoxelsY, r16.NrOfVoxelsZ });
            Assert.Equal(new[] { 5, 1007, 31006 }, new[] { r16[0, 0, 0], r16[0, 1, 2], r16[1, 1, 1] });
            Assert.Equal(31006f, NiftiImageReader.readNiftiVolumeFloat(s16)[1, 1, 1]);
            Assert.Equal(31006f, NiftiImageReader.readNiftiFloatAllChannels(s16).Single()[1, 1, 1]);
        }

        [Fact]
        public void WritingFromAnExistingHeaderKeepsItsGeometryAndChannels()
        {
            var a = Ramp(1f);
            var b = Ramp(-7.25f, 1.0);   // voxel sizes 1, 1, 1: the reused header gives 0.5 / 0.75 / 2
            string one = TempBase("one");
            NiftiImageReader.writeNiftiVolume(one, a);
            string two = TempBase("two");
            NiftiImageReader.writeNiftiVolume(two, new List<ImageRWfloat> { a, a });

            string dst = TempBase("dst.nii.gz");
            // The template fixes the voxel sizes, so b comes back with 0.5 / 0.75 / 2 rather than
            // its own 1 / 1 / 1.
            NiftiImageReader.writeNiftiVolumeFromExistingHeader(one + ".nii.gz", dst, b);
            AssertSame(b, NiftiImageReader.readNiftiVolumeFloat(dst));

            string dst2 = TempBase("dst2.nii.gz");
            NiftiImageReader.writeNiftiVolumeFromExistingHeader(two + ".nii.gz", dst2, new List<ImageRWfloat> { b, a });
            var back = NiftiImageReader.readNiftiFloatAllChannels(dst2);
            AssertSame(b, back[0]);
            AssertSame(a, back[1]);

            // channel count not matching the header: nothing is written
            string dst3 = TempBase("dst3.nii.gz");
            NiftiImageReader.writeNiftiVolumeFromExistingHeader(two + ".nii.gz", dst3, new List<ImageRWfloat> { b });
            // The two-channel template needs exactly two volumes. dst3 does not exist yet, so its
            // absence proves nothing was created.
            Assert.False(File.Exists(dst3));

            // a 3-D template with dim[4] 0 takes one channel; 8-bit and int32 templates get voxels of their own type
            string t3 = WriteNii(TempBase("t3.nii"), Header(16, 32, 0, 0f, 0f, false), false, new byte[0][]);
            NiftiImageReader.writeNiftiVolumeFromExistingHeader(t3, dst3, new List<ImageRWfloat> { b });
            AssertSame(b, NiftiImageReader.readNiftiVolumeFloat(dst3));
            foreach (string t in new[] { WriteNii(TempBase("t8.nii"), Header(2, 8, 1, 0f, 0f, false), false, new byte[0][]),
                                         WriteNii(TempBase("t32.nii"), Header(8, 32, 1, 0f, 0f, false), false, new byte[0][]) })
            {
                // a's values are whole numbers from 1 to 16, so they survive 8-bit and int32
                // storage exactly. b's fractions would not.
                NiftiImageReader.writeNiftiVolumeFromExistingHeader(t, dst, a);
                AssertSame(a, NiftiImageReader.readNiftiVolumeFloat(dst));
                NiftiImageReader.writeNiftiVolumeFromExistingHeader(t, dst2, new List<ImageRWfloat> { a });
                AssertSame(a, NiftiImageReader.readNiftiVolumeFloat(dst2));
            }
        }

        [Fact]
        public void HeaderMadeInCodeDescribesAnInt32FileAndComparesByteWise()
        {
            var h = new NiftiHeader();
            h.datatype = 8;
            h.bitpix = 32;
            // Only five dim entries are given; ToString below shows the eight stored values with
            // the last three as 0.
            h.dim = new short[] { 3, 3, 2, 2, 1 };
            h.pixdim = new float[] { 1f, 0.5f, 0.75f, 2f };
            h.xyzt_units = 2;
            h.qform_code = 1;
            h.quatern_d = 1f;
            // vox_offset is never set above, yet it reads back as 352, so generateHeaderBytes
            // fills it.
            h.generateHeaderBytes();
            Assert.Equal(352, h.headerBytes.Length);
            string name = WriteNii(TempBase("int32.nii"), h.headerBytes, false,
                RawValues(-70000).Select(v => BitConverter.GetBytes(v * 3)));

            var f = NiftiImageReader.readNiftiVolumeFloat(name);
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { f.VoxelSizeX, f.VoxelSizeY, f.VoxelSizeZ });
            // Voxel value = 3 * (raw + offset). For example, [1, 0, 2] is 3 * (102 - 70000) =
            // -209694.
            Assert.Equal(new[] { -210000f, -209694f, -209667f }, new[] { f[0, 0, 0], f[1, 0, 2], f[1, 1, 1] });

            var back = new NiftiHeader(name);
            Assert.Equal(new object[] { (short)8, 4, 352f, (short)1, 1f, (byte)2 },
                new object[] { back.datatype, back.nBytesPerVoxel, back.vox_offset, back.qform_code, back.quatern_d, back.xyzt_units });
            string text = back.ToString();
            // Each line of ToString reads "type name, offset in bytes, size in bytes, values",
            // separated by tabs.
            Assert.Contains("short datatype\t70B\t2B\t8\n", text);
            Assert.Contains("short[] dim\t40B\t16B\t3\t3\t2\t2\t1\t0\t0\t0\n", text);
            Assert.Contains("short qform_code\t252B\t2B\t1\n", text);
            Assert.Equal("n+1\0", new string(back.magic));

            // against a float file of the same size: datatype, bitpix, units, qform code and quatern_d differ
            string other = TempBase("float");
            NiftiImageReader.writeNiftiVolume(other, Ramp(0f));
            var sw = new StringWriter();
            var old = Console.Out;
            // Console output is caught to read the comparison. The finally block puts the old
            // writer back even if the call throws.
            Console.SetOut(sw);
            try { NiftiHeader.compareHeaderByteWise(name, other + ".nii.gz"); }
            finally { Console.SetOut(old); }
            // Trim removes a trailing \r. Only lines of the form "offset : byte - byte" are kept,
            // one per differing byte.
            var lines = sw.ToString().Split('\n').Select(l => l.Trim()).Where(l => Regex.IsMatch(l, @"^\d+ : \d+ - \d+$"));
            // quatern_d 1f is stored little-endian as 00 00 80 3F, so bytes 266 and 267 show 128
            // and 63, and the equal bytes 264 and 265 are not listed. Only the low byte of
            // datatype differs, at 70.
            Assert.Equal(new[] { "70 : 8 - 16", "72 : 32 - 0", "123 : 2 - 0", "252 : 1 - 0", "266 : 128 - 0", "267 : 63 - 0" }, lines);
        }

        [Fact]
        public void HandMadeInt16AndFloat64FilesAreScaledOnlyByANonZeroSlope()
        {
            // int16 with scl_slope 2, scl_inter -1000: 2 * raw - 1000, stored + 1024 (so intercept -1024, slope 1) and clipped at 0
            string scaled = WriteNii(TempBase("scaled.nii"), Header(4, 16, 1, 2f, -1000f, false), false,
                RawValues(-50).Select(v => BitConverter.GetBytes((short)v)));
            // Raw -50 gives 2 * -50 - 1000 + 1024 = -76, clipped to 0. Raw 50 gives 124.
            var s = NiftiImageReader.readNiftiVolume16(scaled);
            Assert.Equal(new[] { 0, 2 * 50 + 24, 2 * 62 + 24 }, new[] { s[0, 0, 0], s[1, 0, 0], s[1, 1, 2] });
            Assert.Equal(new[] { -1024.0, 1.0 }, new[] { s.Intercept, s.Slope });

            // scl_slope 0 means no scaling
            string plain = WriteNii(TempBase("plain.nii"), Header(4, 16, 1, 0f, 0f, false), false,
                RawValues(-50).Select(v => BitConverter.GetBytes((short)v)));
            var p = NiftiImageReader.readNiftiVolume16(plain);
            // With slope 0 the raw short is only shifted by 1024: -50 gives 974.
            Assert.Equal(new[] { -50 + 1024, 50 + 1024, 62 + 1024 }, new[] { p[0, 0, 0], p[1, 0, 0], p[1, 1, 2] });

            // float64 with dim[4] == 0: read as one channel
            string dbl = WriteNii(TempBase("double.nii"), Header(64, 64, 0, 0f, 0f, false), false,
                RawValues(0).Select(v => BitConverter.GetBytes(v + 0.25)));
            var all = NiftiImageReader.readNiftiFloatAllChannels(dbl);
            Assert.Single(all);
            Assert.Equal(new[] { 0.25f, 12.25f, 111.25f }, new[] { all[0][0, 0, 0], all[0][0, 1, 2], all[0][1, 1, 1] });

            // vox_offset beyond the bytes read
            byte[] bad = Header(16, 32, 1, 0f, 0f, false);
            // Little-endian is patched directly because this header was built little-endian. 9000
            // is far past the 352 bytes in the file.
            Array.Copy(BitConverter.GetBytes(9000f), 0, bad, 108, 4);
            string badName = WriteNii(TempBase("bad.nii"), bad, false, new byte[0][]);
            Assert.Throws<InvalidDataException>(() => new NiftiHeader(badName));

            // empty files, plain or compressed: an error, not an endless read
            foreach (string empty in new[] { "empty.nii", "empty.nii.gz" })
            {
                string emptyName = WriteNii(TempBase(empty), new byte[0], false, new byte[0][]);
                // The header is read on another task so that a read that never ends cannot hang
                // the test run.
                var read = System.Threading.Tasks.Task.Run(() => new NiftiHeader(emptyName));
                // A read that fails surfaces from Wait as an AggregateException. One still running
                // after 10 seconds makes Wait return false and throw nothing, so the assertion
                // fails.
                Assert.Throws<AggregateException>(() => read.Wait(10000));
            }
        }

        [Fact]
        public void BigEndianFilesHaveTheirVoxelsSwappedLikeTheirHeader()
        {
            // Both header and voxels are reversed per field, so the reader must swap each float's
            // bytes, not just the header's.
            string f32 = WriteNii(TempBase("be.nii.gz"), Header(16, 32, 1, 0f, 0f, true), true,
                RawValues(0).Select(v => BitConverter.GetBytes(v - 0.5f)));
            var f = NiftiImageReader.readNiftiVolumeFloat(f32);
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { f.VoxelSizeX, f.VoxelSizeY, f.VoxelSizeZ });
            Assert.Equal(new[] { -0.5f, 11.5f, 110.5f }, new[] { f[0, 0, 0], f[0, 1, 2], f[1, 1, 1] });
            NiftiImageReader.readNiftiGeneric_chunk(f32, out ImageRWfloat c32, out IImageVolume16bitSlices c16, out IImageVolume8bitSlices c8);
            Assert.Equal(110.5f, c32[1, 1, 1]);
            Assert.Equal("n+1\0", new string(new NiftiHeader(f32).magic));

            string i16 = WriteNii(TempBase("be16.nii"), Header(4, 16, 1, 1f, 0f, true), true,
                RawValues(-50).Select(v => BitConverter.GetBytes((short)v)));
            var s = NiftiImageReader.readNiftiVolume16(i16);
            // Slope 1 and intercept 0 give the same result as no scaling: raw value plus 1024.
            Assert.Equal(new[] { -50 + 1024, 50 + 1024, 62 + 1024 }, new[] { s[0, 0, 0], s[1, 0, 0], s[1, 1, 2] });
        }

        [Fact]
        public void TamarListVolumeDecodesRunsIntoAMask()
        {
            Func<int, byte[]> i16 = v => BitConverter.GetBytes((short)v);
            var b = new List<byte> { 0, 0, 0, 0 };
            byte[] descr = Encoding.ASCII.GetBytes("  lesion A ");
            // The description is stored with spaces around it; the reader returns it trimmed, as
            // asserted below.
            b.AddRange(new byte[] { 0x20, 0, 0, 0x40, 0, 0 }); b.AddRange(i16(descr.Length)); b.AddRange(descr);
            b.AddRange(new byte[] { 0xa1, 0x07, 0x07, 0x10, 0, 0, 0, 0 });
            b.AddRange(i16(8)); b.AddRange(i16(3)); b.AddRange(i16(2));   // x, y, z
            // Twelve values of "1" joined by backslashes.
            byte[] spacing = Encoding.ASCII.GetBytes(string.Join("\\", Enumerable.Repeat("1", 12)));
            b.AddRange(new byte[] { 0xa1, 0x07, 0x08, 0x10, 0, 0 }); b.AddRange(i16(spacing.Length)); b.AddRange(spacing);
            // codes per row (z, y): row (0, 1) one code, row (1, 2) three codes
            // code: bits 0-9 position p (voxel p + 1), bits 10-14 extra voxels n, negative = start of a long run
            short[] list = { 0, 1, 0, 0, 0, 3,
                             (2 << 10) | 1,                        // x 2..4
                             unchecked((short)0x8000), 2,           // x 1..3
                             (3 << 10) | 5 };                      // x 6..9, cut at the edge
            b.AddRange(new byte[] { 0xa1, 0x07, 0x09, 0x10, 0, 0, 0, 0 });
            // The length is in bytes, two per short.
            b.AddRange(BitConverter.GetBytes(2 * list.Length));
            foreach (short v in list) b.AddRange(i16(v));
            string name = TempBase("mask.lst");
            File.WriteAllBytes(name, b.ToArray());

            // The second argument is the value given to every marked voxel.
            IImageVolume8bitSlices im = TamarListVolumeReader.read(name, 7);
            Assert.Equal(new[] { 8, 3, 2 }, new[] { im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ });
            Assert.Equal("lesion A", im.Description);
            var set = new List<string>();
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 8; x++)
                        if (im[z, y, x] != 0) set.Add(z + "" + y + "" + x + ":" + im[z, y, x]);
            // Row (1, 2) shows both code kinds: the negative code with the following 2 marks x
            // 1..3, and position 5 with 3 extra voxels marks x 6..9, of which only 6 and 7 lie
            // inside the 8 voxel wide volume.
            Assert.Equal(new[] { "012:7", "013:7", "014:7", "121:7", "122:7", "123:7", "126:7", "127:7" }, set);

            // list shorter than its stated length: no volume
            File.WriteAllBytes(name, b.Take(b.Count - 2).ToArray());
            // A short list makes read return null rather than throw.
            Assert.Null(TamarListVolumeReader.read(name, 7));
        }

        [Fact]
        public void VectorVolumeReadsItsThreeFloatComponents()
        {
            string name = TempBase("vec");
            // The three components go to files named with .x, .y and .z after the shared base
            // name.
            Ramp(0f).WriteIdsImageFloat(name + ".x");
            Ramp(100f).WriteIdsImageFloat(name + ".y");
            Ramp(-0.5f).WriteIdsImageFloat(name + ".z");

            var v = new ImageVec(name);
            Assert.Equal(new[] { 3, 2, 2 }, new[] { v.NrOfVoxelsX, v.NrOfVoxelsY, v.NrOfVoxelsZ });
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { v.VoxelSizeX, v.VoxelSizeY, v.VoxelSizeZ });
            DoubleVector3D d = v[1, 0, 2];
            // [1, 0, 2] holds 12 in the x ramp, 12 + 100 in y and 12 - 0.5 in z.
            Assert.Equal(new[] { 12.0, 112.0, 11.5 }, new[] { d.x, d.y, d.z });
            // IntPoint3D takes x, y, z while the integer indexer takes z, y, x, so this writes
            // voxel [0, 1, 2].
            v[new IntPoint3D(2, 1, 0)] = new DoubleVector3D(7, 8, 9);
            Assert.Equal(7.0, v[0, 1, 2].x);
            // The neighbour keeps its ramp value 3 + 1, so only the one voxel was changed.
            Assert.Equal(4.0, v[0, 1, 1].x);
        }
    }
}
