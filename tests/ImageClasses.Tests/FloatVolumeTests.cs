/*
 * Exercises the float volume classes ImageRWfloat and ImageRWfloatSlices: conversion from 16-bit
 * volumes, interpolating indexers, ICS/IDS and MetaImage reading and writing, arithmetic,
 * statistics, geometry, Gaussian kernels and smoothing, convolution boundary modes, derivatives
 * and distance-map post-processing. Helpers build volumes from a function of (x, y, z) and flatten
 * them in z, y, x order, so whole volumes compare as arrays. File tests write under names from
 * TempBase. The thread culture is changed only inside UnderDeDE, which restores it in a finally
 * block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Geometry;
using ImageClasses;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class FloatVolumeTests
    {
        /// <summary>
        /// f takes x first while the indexer is [z, y, x]; voxel sizes default to 1.
        /// </summary>
        static ImageRWfloatSlices Vol(int nx, int ny, int nz, Func<int, int, int, float> f, double sx = 1, double sy = 1, double sz = 1)
        {
            var im = new ImageRWfloatSlices(nx, ny, nz, sx, sy, sz);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        im[z, y, x] = f(x, y, z);
            return im;
        }

        /// <summary>
        /// Point in (x, y, z) order, the reverse of the indexer's.
        /// </summary>
        static IntPoint3D P(int x, int y, int z) => new IntPoint3D(x, y, z);

        static float[] F(params float[] v) => v;

        /// <summary>
        /// A one-row volume along x holding the given values.
        /// </summary>
        static ImageRWfloatSlices Line(params float[] v) => Vol(v.Length, 1, 1, (x, y, z) => v[x]);

        // all voxels in z, y, x order
        static float[] All(ImageRWfloat im) =>
            Enumerable.Range(0, im.NrOfVoxelsX * im.NrOfVoxelsY * im.NrOfVoxelsZ)
                .Select(i => im[i / (im.NrOfVoxelsX * im.NrOfVoxelsY), i / im.NrOfVoxelsX % im.NrOfVoxelsY, i % im.NrOfVoxelsX]).ToArray();

        /// <summary>
        /// The same flattening for 16-bit volumes, compared as int arrays.
        /// </summary>
        static int[] All(ImageRWslices16 im) =>
            Enumerable.Range(0, im.NrOfVoxelsX * im.NrOfVoxelsY * im.NrOfVoxelsZ)
                .Select(i => im[i / (im.NrOfVoxelsX * im.NrOfVoxelsY), i / im.NrOfVoxelsX % im.NrOfVoxelsY, i % im.NrOfVoxelsX]).ToArray();

        /// <summary>
        /// Row y of slice z, read along x.
        /// </summary>
        static float[] Row(ImageRWfloat im, int z, int y) => Enumerable.Range(0, im.NrOfVoxelsX).Select(x => im[z, y, x]).ToArray();

        // runs write under a culture with a decimal comma
        static void UnderDeDE(Action write)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { write(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        /// <summary>
        /// Checks that the lengths match, then compares each element to digits decimal places.
        /// </summary>
        static void Near(float[] expected, float[] actual, int digits = 3)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], digits);
        }

        [Fact]
        public void ConvertsSixteenBitVolumesAndSlicesAndMakesLikeImages()
        {
            var im16 = new ImageRWslices16(3, 2, 2, 0.5, 0.5, 2.0);
            // Intercept -1024 and slope 2 let each conversion of 1100 below show which of them it
            // applies.
            im16.Intercept = -1024;
            im16.Slope = 2;
            im16[1, 1, 2] = 1100;
            var hu = new ImageRWfloatSlices(im16); // v + intercept
            Assert.Equal(new[] { 76f, -1024f }, new[] { hu[1, 1, 2], hu[0, 0, 0] });
            Assert.Equal(1176f, new ImageRWfloatSlices(im16, true)[1, 1, 2]); // v * slope + intercept
            // Offset 10 and scale 0.5: 0.5 × (1100 + 10) = 555.
            Assert.Equal(555f, new ImageRWfloatSlices(im16, 10f, 0.5f)[1, 1, 2]); // scale * (v + offset)
            var big16 = new ImageRWslices16(70000, 70000, 1, 1, 1, 1, true); // too large to convert: no half-built volume
            // 70000² voxels would need about 19.6 GB as floats.
            Assert.Throws<OutOfMemoryException>(() => new ImageRWfloatSlices(big16));
            // rawCopy applies neither intercept nor slope, and it keeps the voxel sizes.
            ImageRWfloat raw = ImageRWfloatSlices.rawCopy(im16);
            Assert.Equal(new[] { 1100f, 0f, 2f }, new[] { raw[1, 1, 2], raw[0, 0, 0], (float)raw.VoxelSizeZ });

            // Two slices given as [y, x] arrays of 2 × 3, with voxel sizes 1, 2 and 3.
            var fs = new ImageRWfloatSlices(new[] { new float[,] { { 1, 2, 3 }, { 4, 5, 6 } }, new float[2, 3] }, 1, 2, 3);
            // GetVoxel takes (x, y, z). GetVoxelCheck returns its last argument when the point is
            // outside, as for x = 3 or z = -1.
            Assert.Equal(new[] { 6f, 6f, -1f, -7f }, new[] { fs.GetVoxel(2, 1, 0), fs.GetVoxelCheck(2, 1, 0, -1), fs.GetVoxelCheck(3, 0, 0, -1), fs.GetVoxelCheck(0, 0, -1, -7) });
            fs.appendSlices(2);
            // Zero slices are appended after the existing two, which keep their data.
            Assert.Equal(new[] { 4f, 6f, 0f }, new[] { fs.NrOfVoxelsZ, fs[0, 1, 2], fs[3, 1, 2] });

            fs.origin = P(1, 2, 3);
            fs.NrOfVoxelsXValid = 2;
            fs.interpolationMode = InterpolationType.nearestNeighbor;
            // The like-images copy the slice count, origin and NrOfVoxelsXValid but start at zero;
            // the 8-bit one also takes the interpolation mode.
            ImageRWfloat like = fs.newImageLikeThis();
            ImageRWslices16 like16 = fs.newImageSlices16LikeThis();
            ImageRWslices8 like8 = fs.newImageSlices8LikeThis();
            Assert.Equal(new[] { 4, 3, 2, 0 }, new[] { like.NrOfVoxelsZ, like.origin.z, like.NrOfVoxelsXValid, (int)like[3, 1, 2] });
            Assert.Equal(new[] { 4, 3, 2, 0 }, new[] { like16.NrOfVoxelsZ, like16.origin.z, like16.NrOfVoxelsXValid, like16[3, 1, 2] });
            Assert.Equal(new[] { 4, 0 }, new[] { like8.NrOfVoxelsZ, (int)like8[3, 1, 2] });
            Assert.Equal(InterpolationType.nearestNeighbor, like8.interpolationMode);
        }

        [Fact]
        public void InterpolatingIndexersAreExactOnARamp()
        {
            // Linear interpolation is exact on the ramp x + 10y + 100z.
            var f = Vol(4, 3, 3, (x, y, z) => x + 10 * y + 100 * z);
            // The indexer is [z, y, x]: z 1, y 1.5, x 2.25 gives 2.25 + 15 + 100 = 117.25.
            Assert.Equal(117.25f, f[1, 1.5, 2.25], 4);
            Assert.Equal(117.25f, f[1, 1.5f, 2.25f], 4);
            Assert.Equal(162f, f[1.5, 1, 2], 4);
            Assert.Equal(167.25f, f[1.5, 1.5, 2.25], 4);
            Assert.Equal(167.25f, f[1.5f, 1.5f, 2.25f], 4);
            // x = 3 is the last voxel, so this grid point gives exactly 3 + 20 + 200.
            Assert.Equal(223f, f[2.0, 2.0, 3.0], 4);
            // getBilinear takes (x, y, z): 2.5 + 15 + 100 = 117.5.
            Assert.Equal(117.5f, f.getBilinear(2.5, 1.5, 1), 4);
            f.interpolationMode = InterpolationType.nearestNeighbor;
            // Nearest neighbour lands on z 1, y 2, x 2, giving 2 + 20 + 100 = 122.
            Assert.Equal(122f, f[1.4f, 1.6f, 2.5f]);
            // z = 5 lies past the three slices and reads 0.
            Assert.Equal(0f, f[5f, 0f, 0f]);
        }

        [Fact]
        public void FloatIcsWritersAreReadBackByReadIdsImage()
        {
            var g = new ImageRWfloatSlices(3, 2, 2, 0.5, 0.75, 2.0);
            g[0, 0, 0] = 1.5f;
            g[1, 1, 2] = -3.25f;
            g[1, 0, 1] = 1e6f;
            string n = TempBase("flt");
            g.WriteIdsImageFloat(n);
            foreach (string name in new[] { n, n + ".ics", n + ".ids" })
                Assert.Equal(All(g), All(ImageRWfloat.readIdsImage(name)));
            var back = new ImageRWfloatSlices(n + ".ics");
            Assert.Equal(All(g), All(back));
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { back.VoxelSizeX, back.VoxelSizeY, back.VoxelSizeZ });
            // A missing file gives null rather than an exception.
            Assert.Null(ImageRWfloat.readIdsImage(n + "_missing"));

            // base name with or without ".ics": header from base + ".ics", data from base + ".ids"
            foreach (string name in new[] { n, n + ".ics" })
                Assert.Equal(All(g), All(ImageRWfloat.readFloatImageSlice4Byte(name, 3, 2)));

            // a header written under a decimal-comma culture reads back the same voxel sizes
            UnderDeDE(() => g.WriteIdsImageFloat(n));
            // The header written under de-DE reads back with the right voxel sizes under the
            // test's own culture.
            back = (ImageRWfloatSlices)ImageRWfloat.readIdsImage(n);
            Assert.Equal(new[] { 0.5, 0.75, 2.0 }, new[] { back.VoxelSizeX, back.VoxelSizeY, back.VoxelSizeZ });

            string n32 = TempBase("w32");
            g.WriteIdsImage32(n32);
            ImageRWfloat back32 = ImageRWfloat.readIdsImage(n32);
            Assert.Equal(All(g), All(back32));
            Assert.Equal(0.75, back32.VoxelSizeY);
            // Writing into a directory that does not exist throws.
            Assert.ThrowsAny<Exception>(() => g.WriteIdsImage32(Path.Combine(n32 + "_missing", "w32")));
        }

        [Fact]
        public void MetaImageFloatIsReadFromDataFileRawOrIds()
        {
            float[] v = Enumerable.Range(0, 12).Select(i => i * 0.5f - 1).ToArray();
            // Writes the first count values as 4-byte floats in BitConverter byte order.
            Action<string, int> writeData = (path, count) => File.WriteAllBytes(path, v.Take(count).SelectMany(x => BitConverter.GetBytes(x)).ToArray());
            string b = TempBase("meta");
            // The data file named in the header is looked up in the header's folder.
            File.WriteAllText(b + ".mhd", "NDims = 3\nDimSize = 3 2 2\nElementSpacing = 0.5 0.75 2.5\nElementType = MET_FLOAT\nElementDataFile = other.dat\n");
            writeData(Path.Combine(Path.GetDirectoryName(b), "other.dat"), 12);
            var m = new ImageRWfloatSlices(b + ".mhd");
            Assert.Equal(v, All(m));
            Assert.Equal(new[] { 0.5, 0.75, 2.5 }, new[] { m.VoxelSizeX, m.VoxelSizeY, m.VoxelSizeZ });

            string c = TempBase("meta2");
            // With no ElementDataFile the data comes from base + ".raw", and after the move from
            // base + ".ids".
            File.WriteAllText(c + ".mhd", "DimSize = 3 2 2\nElementType = MET_FLOAT\n");
            writeData(c + ".raw", 12);
            Assert.Equal(v, All(new ImageRWfloatSlices(c + ".mhd")));
            File.Move(c + ".raw", c + ".ids");
            Assert.Equal(v, All(new ImageRWfloatSlices(c + ".mhd")));
            // Only 8 of the 12 floats are present, so sliceData32 stays null.
            writeData(c + ".ids", 8); // too short: no data
            Assert.Null(new ImageRWfloatSlices(c + ".mhd").sliceData32);

            string d = TempBase("meta3");
            // MET_SHORT data is not loaded into the float volume.
            File.WriteAllText(d + ".mhd", "DimSize = 3 2 2\nElementType = MET_SHORT\n");
            writeData(d + ".raw", 12);
            Assert.Null(new ImageRWfloatSlices(d + ".mhd").sliceData32);
        }

        [Fact]
        public void SixteenBitWritersAreReadBackBySixteenBitVolume()
        {
            var f = Vol(3, 2, 2, (x, y, z) => x + 10 * y + 100 * z, 0.5, 0.75, 2.5);
            f[0, 0, 0] = -4;
            f[1, 1, 2] = 20000;
            // Writes with the given writer under a fresh temp name and reads the result back as a
            // 16-bit volume.
            Func<Action<string>, ImageRWslices16> roundTrip = write => { string n = TempBase("w16"); write(n); return new ImageRWslices16(n); };
            // v * 2 + 10 and (v - 10) * 2, clamped to 0 .. 32000
            ImageRWslices16 s = roundTrip(n => f.WriteIdsImageScaled(n, 10, 2f));
            // The voxels are -4, 1, 2, 10, 11, 12, 100, 101, 102, 110, 111, 20000. The int offset
            // gives v × 2 + 10, so -4 → 2 and 20000 → 40010, capped at 32000.
            Assert.Equal(new[] { 2, 12, 14, 30, 32, 34, 210, 212, 214, 230, 232, 32000 }, All(s));
            Assert.Equal(new[] { 0.5, 0.75, 2.5 }, new[] { s.VoxelSizeX, s.VoxelSizeY, s.VoxelSizeZ });
            // The float offset subtracts first: (10 - 10) × 2 = 0, and (-4 - 10) × 2 is raised to
            // 0.
            Assert.Equal(new[] { 0, 0, 0, 0, 2, 4, 180, 182, 184, 200, 202, 32000 }, All(roundTrip(n => f.WriteIdsImageScaled(n, 10f, 2f))));
            s = roundTrip(n => UnderDeDE(() => f.WriteIdsImageScaled(n, 10f, 2f)));
            Assert.Equal(new[] { 0.5, 0.75, 2.5 }, new[] { s.VoxelSizeX, s.VoxelSizeY, s.VoxelSizeZ });

            f[1, 1, 2] = 112; // maximum 112 maps to 1000
            // With no arguments values scale by 1000/112 and are cut to integers: 1 → 8.9 → 8, 100
            // → 892.9 → 892, and -4 → 0.
            Assert.Equal(new[] { 0, 8, 17, 89, 98, 107, 892, 901, 910, 982, 991, 1000 }, All(roundTrip(f.WriteIdsImageScaled)));
            // Slice-wise, each slice scales by its own maximum. Slice 0 peaks at 12, so 1 → 83 and
            // 11 → 916; slice 1 peaks at 112 as before.
            Assert.Equal(new[] { 0, 83, 166, 833, 916, 1000, 892, 901, 910, 982, 991, 1000 }, All(roundTrip(f.WriteIdsImageScaleSliceWise)));
            // The projection keeps the larger value of each (y, x) column, all from slice 1 here.
            Assert.Equal(new[] { 892, 901, 910, 982, 991, 1000 }, All(roundTrip(f.WriteIdsImageMaxProjectionZ))); // one slice

            // Writes v + 5 with the y rows reversed. Slice 0 gives row y1 (10, 11, 12 → 15, 16,
            // 17) before row y0 (-4, 1, 2 → 1, 6, 7).
            Assert.Equal(new[] { 15, 16, 17, 1, 6, 7, 115, 116, 117, 105, 106, 107 }, All(roundTrip(n => f.WriteIdsImageInvertedY(n, 5, 1f))));
            ImageRWslices16 cor = roundTrip(n => f.WriteIdsImageCoronal(n, 5, 1f)); // slices are rows y, rows are z top down
            // The y and z voxel sizes trade places.
            Assert.Equal(new[] { 0.5, 2.5, 0.75 }, new[] { cor.VoxelSizeX, cor.VoxelSizeY, cor.VoxelSizeZ });
            // Slice y0 lists z1 (105, 106, 107) before z0 (1, 6, 7), and slice y1 follows the same
            // order.
            Assert.Equal(new[] { 105, 106, 107, 1, 6, 7, 115, 116, 117, 15, 16, 17 }, All(cor));
        }

        [Fact]
        public void ArithmeticOperatorsAndInPlaceOperations()
        {
            var a = Vol(2, 2, 2, (x, y, z) => x + 2 * y + 4 * z + 1, 1, 1, 2); // 1 .. 8
            var b = Vol(2, 2, 2, (x, y, z) => 2, 1, 1, 2);
            float[] sum = F(3, 4, 5, 6, 7, 8, 9, 10), diff = F(-1, 0, 1, 2, 3, 4, 5, 6);
            Assert.Equal(sum, All(a + b));
            Assert.Equal(diff, All(a - b));
            Assert.Equal(F(2, 4, 6, 8, 10, 12, 14, 16), All(a * b));
            Assert.Equal(F(3, 6, 9, 12, 15, 18, 21, 24), All(3f * a));
            // A different slice count makes the operator throw.
            Assert.Throws<InvalidOperationException>(() => a + new ImageRWfloatSlices(2, 2, 3, 1, 1, 2));
            // Equal voxel counts with a z voxel size of 1 instead of 2 also throw.
            Assert.Throws<InvalidOperationException>(() => a * new ImageRWfloatSlices(2, 2, 2, 1, 1, 1));

            Assert.Equal(F(1, 4, 9, 16, 25, 36, 49, 64), All(a.copySquares()));
            // Runs op on a copy, so a stays 1 .. 8 for every case.
            Func<Action<ImageRWfloat>, float[]> on = op => { ImageRWfloat t = a.copy(); op(t); return All(t); };
            Assert.Equal(sum, on(t => t.add(b)));
            Assert.Equal(diff, on(t => t.subtract(b)));
            // Subtracts b², so a - 4.
            Assert.Equal(F(-3, -2, -1, 0, 1, 2, 3, 4), on(t => t.subtractSquares(b)));
            // Computes a - 3 with results below 0 raised to 0; the third argument also caps them
            // at 4.
            Assert.Equal(F(0, 0, 0, 1, 2, 3, 4, 5), on(t => t.subtractClamp(3, 0)));
            Assert.Equal(F(0, 0, 0, 1, 2, 3, 4, 4), on(t => t.subtractClamp(3, 0, 4)));
            Assert.Equal(F(1, 2, 3, 4, 5, 5, 5, 5), on(t => t.clampUpper(5)));
            // clamp returns true when it changed a voxel and false when none changed.
            Assert.Equal(F(1, 2, 3, 4, 5, 6, 6, 6), on(t => Assert.True(t.clamp(6, 1))));
            Assert.Equal(F(3, 3, 3, 4, 5, 6, 7, 8), on(t => Assert.True(t.clamp(3, -1))));
            Assert.Equal(All(a), on(t => Assert.False(t.clamp(3, 0))));
            Assert.Equal(F(2, 2, 3, 4, 5, 6, 7, 8), on(t => t.maxIm(b)));
            // With factor 3 the other volume counts as 3 × 2 = 6.
            Assert.Equal(F(6, 6, 6, 6, 6, 6, 7, 8), on(t => t.maxIm(b, 3f)));
            Assert.Equal(new float[8], on(t => t.Clear()));
            Assert.Equal(Enumerable.Repeat(2.5f, 8), on(t => t.Fill(2.5f)));
            Assert.Equal(Enumerable.Repeat(3f, 8), on(t => t.Fill(3)));
            // The maximum 8 is scaled to 4, so every voxel halves.
            Assert.Equal(F(0.5f, 1, 1.5f, 2, 2.5f, 3, 3.5f, 4), on(t => t.scaleToMax(4)));
            // The largest magnitude, 16, goes to 4, so every voxel is multiplied by 0.25 and keeps
            // its sign.
            Assert.Equal(F(-4, 0.5f, 0.75f, 1, 1.25f, 1.5f, 1.75f, 2), on(t => { t[0, 0, 0] = -16; t.scaleToMaxAbs(4); }));
            Assert.Equal(F(2, 4, 6, 8, 10, 12, 14, 16), on(t => t.scaleToMeanAboveThresh(4, 13))); // mean of 5..8 is 6.5
            // An all-zero volume stays zero.
            Assert.Equal(new float[8], on(t => { t.Clear(); t.scaleToMax(4); }));
        }

        [Fact]
        public void StatisticsAndSubVolumes()
        {
            var s = Vol(2, 2, 2, (x, y, z) => x + 2 * y + 4 * z + 1);
            s[0, 1, 1] = -10; // 1 2 3 -10 | 5 6 7 8
            // max(0) and max(1) give the maxima of slices 0 and 1; maxAbs is 10, from the -10.
            Assert.Equal(new[] { -10f, 8f, 3f, 8f, 10f }, new[] { s.min(), s.max(), s.max(0), s.max(1), s.maxAbs() });
            // The mean is 22/8 = 2.75. The squared deviations sum to 227.5, and √(227.5/8) =
            // 5.3327 divides by n. MeanAboveThresh() averages the seven positive voxels, 32/7.
            // With 5 it averages 6, 7 and 8 to get 7, leaving the 5 out.
            Near(F(2.75f, 5.3327f, 2.75f, 32f / 7, 7), s.MeanAndStdev().Concat(F(s.Mean(), s.MeanAboveThresh(), s.MeanAboveThresh(5))).ToArray(), 4);
            // The sum of squares is 1 + 4 + 9 + 100 + 25 + 36 + 49 + 64 = 288.
            Assert.Equal(new[] { 22.0, 22.0, 288.0 }, new[] { s.sum(), s.sum_nonParallel(), s.sq2norm() });

            ImageRWfloat slice = s.CopySlice(1);
            Assert.Equal(1, slice.NrOfVoxelsZ);
            Assert.Equal(F(5, 6, 7, 8), All(slice));
            // CopySlab(1, 3) keeps slices 1 and 2 at 3 mm thickness; (1 + 9x)·z gives 1, 10 and 2,
            // 20.
            ImageRWfloat slab = Vol(2, 1, 4, (x, y, z) => (1 + 9 * x) * z, 1, 1, 3).CopySlab(1, 3);
            Assert.Equal(new[] { 2, 3 }, new[] { slab.NrOfVoxelsZ, (int)slab.VoxelSizeZ });
            Assert.Equal(F(1, 10, 2, 20), All(slab));
        }

        [Fact]
        public void GeometryAndNeighbourhoods()
        {
            var f = new ImageRWfloatSlices(5, 4, 3, 0.5, 2, 3);
            // Multiplies by the voxel sizes 0.5, 2 and 3.
            Assert.Equal(new DoublePoint3D(1, 6, 3), f.toMM(2, 3, 1));
            Assert.Equal(f.toMM(2, 3, 1), f.toMM(P(2, 3, 1)));
            Assert.Equal(f.toMM(2, 3, 1), f.toMM(new DoublePoint3D(2, 3, 1)));
            // Divides by the voxel sizes and rounds: 2.6 → 3, 2.45 → 2, 2.47 → 2.
            Assert.Equal(P(3, 2, 2), f.toVox(new DoublePoint3D(1.3, 4.9, 7.4)));
            // isInside1 leaves out the outer layer, so only x 1 .. 3, y 1 .. 2 and z 1 count.
            // Radius 2 fails because z ± 2 leaves the three slices.
            Assert.Equal(new[] { true, false, false, true, false, false, true, false, true, false }, new[] { f.isInside(P(4, 3, 2)), f.isInside(P(5, 0, 0)),
                f.isInside(P(0, -1, 0)), f.isInside1(P(3, 2, 1)), f.isInside1(P(4, 2, 1)), f.isInside1(P(1, 1, 0)), f.isInside1(new DoublePoint3D(3.5, 2.5, 1.5)),
                f.isInside1(new DoublePoint3D(0.9, 2, 1)), f.isInsideR(P(2, 2, 1), 1), f.isInsideR(P(2, 2, 1), 2) });
            // Voxel counts and sizes must match; the voxel type does not matter.
            Assert.Equal(new[] { false, true, false }, new[] { f.equalDimsTo(new ImageRWfloatSlices(5, 4, 3, 0.5, 2, 2.5)),
                f.equalDimsTo(new ImageRWslices16(5, 4, 3, 0.5, 2, 3)), f.equalDimsTo(new ImageRWslices16(5, 4, 2, 0.5, 2, 3)) });
            Assert.Equal(new DoublePoint3D(2.5, 8, 9), f.extentMM());
            Assert.Equal(Math.Sqrt(2.5 * 2.5 + 64), f.diagonalMMXY());
            // (1, 1, 1) to (4, 3, 1) is 1.5 mm in x and 4 mm in y, so √18.25 = 4.272. Half a voxel
            // in y is 1 mm.
            Assert.Equal(new[] { 4.272, 4.272, 4.272, 1 }, new[] { f.pointDist(new ColorPoint { x = 1, y = 1, z = 1 }, new ColorPoint { x = 4, y = 3, z = 1 }),
                f.pointDist(P(1, 1, 1), P(4, 3, 1)), f.pointDist(P(1, 1, 1), 4, 3, 1), f.pointDist(new DoublePoint3D(0, 0.5, 0), new DoublePoint3D()) }.Select(d => Math.Round(d, 3)));

            // There are 26 distinct neighbours inside and 7 at a corner. Radius 2 around (2, 2, 1)
            // is clipped to 5 × 4 × 3 = 60 voxels, less the centre.
            Assert.Equal(new[] { 26, 7, 59, 6 }, new[] { f.neighbors26(P(2, 2, 1)).Distinct().Count(), f.neighbors26(P(0, 0, 0)).Count,
                f.neighbors26(P(2, 2, 1), 2).Count, f.neighbors6(P(2, 2, 1)).Distinct().Count() });
            // At the far corner only the x - 1, y - 1 and z - 1 neighbours remain.
            Assert.Equal(new[] { P(3, 3, 2), P(4, 2, 2), P(4, 3, 1) }, f.neighbors6(P(4, 3, 2)));

            f[0, 0, 0] = 7; f[2, 3, 4] = 9; f[1, 2, 2] = 5;
            // Coordinates clamp to the volume: (-3, -1, -5) reads (0, 0, 0) and (9, 9, 9) reads
            // (4, 3, 2).
            Assert.Equal(new[] { 7f, 9f, 5f }, new[] { f.boundaryClampedValue(P(-3, -1, -5)), f.boundaryClampedValue(P(9, 9, 9)), f.boundaryClampedValue(P(2, 2, 1)) });
            f[1, 1, 2] = 5; // an equal neighbour keeps a weak maximum
            f[1, 2, 3] = 4;
            var p = P(2, 2, 1);
            // (3, 2, 1) holds 4 next to the 5, so it is not a maximum; (0, 3, 1) holds 0.
            Assert.Equal(new[] { true, true, false, false }, new[] { f.isWeakLocalMax(p), f.isNotLowerThanLocalMax(p), f.isWeakLocalMax(P(3, 2, 1)), f.isWeakLocalMax(P(0, 3, 1)) });
            f[1, 1, 2] = 6;
            // A neighbour of 6 now exceeds the 5.
            Assert.Equal(new[] { false, true }, new[] { f.isNotLowerThanLocalMax(p), f.isWeakLocalMax(p, 0) });
            var m = Vol(3, 3, 3, (x, y, z) => 2);
            m[1, 1, 1] = 1;
            // The corner is no weak minimum because the central 1 is among its neighbours, but it
            // is a weak maximum.
            Assert.Equal(new[] { true, false, true }, new[] { m.isWeakLocalMin(P(1, 1, 1)), m.isWeakLocalMin(P(0, 0, 0)), m.isWeakLocalMax(P(0, 0, 0)) });
            m[1, 1, 1] = 0; // zero is never an extremum
            Assert.False(m.isWeakLocalMin(P(1, 1, 1)));
        }

        [Fact]
        public void GaussKernelsAndSmoothingOfASingleBrightVoxel()
        {
            var k = new ImageRWfloatSlices(1, 1, 1, 0.5, 2, 1);
            float[] g = F(0, 0.0545f, 0.2442f, 0.4026f, 0.2442f, 0.0545f, 0); // sigma 1, support 2, padded to 7
            // Unit z voxels give 5 taps normalised to sum 1.
            Near(g.Skip(1).Take(5).ToArray(), k.KernelZ(k, 1, 2, 0), 4);
            Near(k.KernelZ(k, 1, 2, 0), k.KernelY(k, 2, 2, 0), 4); // 2 mm in 2 mm voxels
            Assert.Equal(9, k.KernelX(k, 1, 2, 0).Length); // 2 mm in 0.5 mm voxels
            Near(F(-0.108f, -0.242f, 0, 0.242f, 0.108f), k.KernelZ(k, 1, 2, 1)); // -g': correlating gives +df/dz
            // (z² - 1)·φ(z) gives 0.162 at ±2, 0 at ±1 and -0.3989 at the centre.
            Near(F(0.162f, 0, -0.3989f, 0, 0.162f), k.KernelZ(k, 1, 2, 2));
            var z2 = new ImageRWfloatSlices(1, 1, 1, 1, 1, 2); // times the voxel size: sigma 2 on 2 mm voxels, per mm
            // Sigma 2 mm on 2 mm voxels samples -4 .. 4 mm. First order at 2 mm: (2/4)·φ(1)/2 × 2
            // = 0.121. Second order at 0: -(1/4)·φ(0)/2 × 2 = -0.100.
            Near(F(-0.054f, -0.121f, 0, 0.121f, 0.054f, 0.040f, 0, -0.100f, 0, 0.040f), k.KernelZ(z2, 2, 2, 1).Concat(k.KernelZ(z2, 2, 2, 2)).ToArray());

            // The 1 sits at x 3, y 3 in slice nz / 2.
            Func<int, ImageRWfloatSlices> spot = nz => Vol(7, 7, nz, (x, y, z) => x == 3 && y == 3 && z == nz / 2 ? 1 : 0);
            // g is padded with a 0 at each end, so g[2] = 0.2442 is the tap one voxel from the
            // centre.
            float[] xy = g.Select(v => v * g[2]).ToArray(); // row 2 of the 2-D Gaussian
            var s = spot(1);
            // The copy methods leave s as the spot, which the in-place calls below rely on.
            Near(g, Row(s.SmoothGaussXcopy(1, BoundaryType.zero), 0, 3), 4);
            ImageRWfloat yCopy = s.SmoothGaussYcopy(1, BoundaryType.zero);
            Near(g, Enumerable.Range(0, 7).Select(y => yCopy[0, y, 3]).ToArray(), 4);
            Near(xy, Row(s.SmoothGaussXYcopy(1, BoundaryType.zero), 0, 2), 4);
            s.SmoothGaussX(1, BoundaryType.zero);
            Near(g, Row(s, 0, 3), 4);
            s.SmoothGaussY(1, BoundaryType.zero);
            Near(xy, Row(s, 0, 2), 4);
            foreach (Action<ImageRWfloatSlices> smooth in new Action<ImageRWfloatSlices>[] { t => t.SmoothGaussXY(1),
                t => t.SmoothGaussXYsingleSlice(1, 1), t => t.SmoothGaussXYsingleSlice_nonPar(1, 1) })
            {
                s = spot(3);
                smooth(s);
                // Each variant smooths slice 1, which holds the spot.
                Near(xy, Row(s, 1, 2), 4);
                Assert.Equal(1.0, s.sum(), 5); // other slices untouched
            }
            s = spot(7);
            s.SmoothGaussXYZ(1);
            // Along z the profile is g times the centre tap squared.
            Near(g.Select(v => v * g[3] * g[3]).ToArray(), Enumerable.Range(0, 7).Select(z => s[z, 3, 3]).ToArray(), 4);
            Assert.Equal(1.0, s.sum(), 5);
        }

        [Fact]
        public void ConvolutionsFollowTheBoundaryModeOfTheSource()
        {
            float[] v = { 1, 2, 0, 0, 4 };
            float[] kernel = { 1, 2, 3 }; // out[i] = v[i-1] + 2 v[i] + 3 v[i+1]
            // Traced for out[0] and out[4]. Zero: 2 + 6 = 8 and 0 + 8 = 8. Reflected, with no end
            // repeat: 2 + 2 + 6 = 10 and 8. Periodic: 4 + 2 + 6 = 12 and 0 + 8 + 3 = 11.
            // Continued: 1 + 2 + 6 = 9 and 0 + 8 + 12 = 20.
            var expected = new[] {
                (BoundaryType.zero, F(8, 5, 2, 12, 8)),
                (BoundaryType.reflected, F(10, 5, 2, 12, 8)),
                (BoundaryType.periodic, F(12, 5, 2, 12, 11)),
                (BoundaryType.continued, F(9, 5, 2, 12, 20)) };
            // Each run lays v along x, y or z. The slice-wise ones work on slice 0, and the source
            // volume supplies the boundary mode.
            var runs = new (int, int, int, Action<ImageRWfloat, ImageRWfloat>)[] {
                (5, 1, 1, (i, o) => i.convolveSliceX(0, i, o, kernel)), (5, 1, 1, (i, o) => i.convolveSliceParX(0, i, o, kernel)),
                (1, 5, 1, (i, o) => i.convolveSliceY(0, i, o, kernel)), (1, 5, 1, (i, o) => i.convolveSliceParY(0, i, o, kernel)),
                (1, 1, 5, (i, o) => i.convolveZ(i, o, kernel)) };
            foreach (var (mode, exp) in expected)
                foreach (var (nx, ny, nz, run) in runs)
                {
                    // Two of x, y and z are always 0, so v runs along the single axis of length 5.
                    var im = Vol(nx, ny, nz, (x, y, z) => v[x + y + z]);
                    im.boundaryMode = mode;
                    var outIm = new ImageRWfloatSlices(nx, ny, nz, 1, 1, 1);
                    run(im, outIm);
                    Assert.Equal(exp, All(outIm));
                }
        }

        [Fact]
        public void SmoothGaussXYcopyAndLaplaceGaussXYZUseTheBoundaryModeAskedFor()
        {
            // on a uniform square / cube in zero mode all edges fall off alike
            var copy = Vol(5, 5, 1, (x, y, z) => 1).SmoothGaussXYcopy(1, BoundaryType.zero);
            var inPlace = Vol(5, 5, 1, (x, y, z) => 1);
            inPlace.SmoothGaussXY(1, BoundaryType.zero);
            Near(All(inPlace), All(copy), 5);
            // At y = 0 the taps beyond the edge drop out: .4026 + .2442 + .0545 = .7013, while x =
            // 2 keeps all its taps.
            Assert.Equal(0.7013f, copy[0, 0, 2], 4);

            var dog = Vol(6, 6, 6, (x, y, z) => 1);
            dog.LaplaceGaussXYZ(1, BoundaryType.zero);
            // Each face loses taps and gets the same -0.12; the centre, with every tap inside,
            // gets 0.
            Assert.Equal(-0.12f, dog[3, 3, 0], 3);
            Assert.Equal(dog[3, 3, 0], dog[3, 0, 3], 5);
            Assert.Equal(dog[3, 3, 0], dog[0, 3, 3], 5);
            Assert.Equal(0f, dog[3, 3, 3], 5);
            dog = Vol(6, 6, 6, (x, y, z) => 1);
            dog.LaplaceGaussXYZ(1, BoundaryType.reflected); // constant stays constant: difference 0
            Assert.All(All(dog), val => Assert.Equal(0f, val, 5));
        }

        [Fact]
        public void DerivativesOfRampsAndPeaks()
        {
            // correlation with -g' times the voxel size: slope per mm times sum 0.5 k^2 g(k), k = -2, -1.5 .. 2, on 0.5 mm voxels
            var r = Vol(9, 3, 1, (x, y, z) => x, 0.5); // 2 per mm
            r.GradientGaussX(1, BoundaryType.continued);
            // Interior: 2 per mm × 0.8374 = 1.6747. At x = 0 the continued boundary repeats 0 to
            // the left, so only the right half adds and the value halves.
            Near(F(0.8374f, 1.6747f), F(r[0, 1, 0], r[0, 1, 4]), 3);
            r = Vol(3, 9, 1, (x, y, z) => 2 * y, 1, 0.5); // 4 per mm
            r.GradientGaussY(1, BoundaryType.continued);
            // 4 per mm × 0.8374 = 3.3495.
            Assert.Equal(3.3495f, r[0, 4, 1], 3);
            r = Vol(9, 9, 1, (x, y, z) => x * y);
            r.GradientGaussXY(1, BoundaryType.continued); // d/dy of d/dx: 0.9159 squared
            Assert.Equal(0.8389f, r[0, 4, 4], 3);
            r = Vol(9, 9, 1, (x, y, z) => x * x + y * y);
            r.LaplaceGaussXY(1, BoundaryType.reflected);
            // The Laplacian of x² + y² is 4.
            Assert.Equal(3.99f, r[0, 4, 2], 2);
            r = Vol(17, 17, 1, (x, y, z) => (x * x + y * y) / 4f, 0.5, 0.5); // the same in mm on 0.5 mm voxels
            r.LaplaceGaussXY(1, BoundaryType.reflected);
            Assert.Equal(3.97f, r[0, 8, 4], 2);

            var f = Vol(5, 5, 5, (x, y, z) => x + 10 * y + 100 * z, 0.5, 2, 4);
            // Per mm: 1/0.5 = 2 along x, 10/2 = 5 along y and 100/4 = 25 along z.
            Assert.Equal(F(2, 5, 25), F(f.gradient(1)[2, 2, 2], f.gradient(2)[2, 2, 2], f.gradient(3)[2, 2, 2]));
            // Central differences inside: (4 - 0)/2 = 2 and (9 - 1)/2 = 4.
            Assert.Equal(F(1, 2, 4, 5), Row(Line(0, 1, 4, 9).gradient(1), 0, 0)); // one-sided at the ends
            // A single voxel along x gives 0.
            Assert.Equal(0f, Vol(1, 3, 3, (x, y, z) => 5).gradient(1)[1, 1, 0]);
            // Axes run from 1 to 3.
            Assert.Throws<InvalidOperationException>(() => f.gradient(4));

            var p = P(2, 2, 2);
            var e = P(0, 2, 4);
            Func<double, double, double, DoubleVector3D> V = (x, y, z) => new DoubleVector3D(x, y, z);
            // At p, gradient divides the two-voxel difference by one voxel size: 2/0.5 = 4, 20/2 =
            // 10, 200/4 = 50. gradientSimple keeps 2, 20 and 200. At e, x = 0 and z = 4 lie on the
            // border and give 0. gradientXY drops z.
            Assert.Equal(new[] { V(4, 10, 50), V(0, 10, 0), V(2, 20, 200), V(0, 20, 0), V(2, 20, 200), V(2, 20, 0), V(0, 20, 0) },
                new[] { f.gradient(p), f.gradient(e), f.gradientSimple(p), f.gradientSimple(e), f.gradientXYZ(p), f.gradientXY(p), f.gradientXY(e) });
            Assert.Equal(new[] { new DoublePoint3D(4, 10, 50), new DoublePoint3D(4, 10, 50) },
                new[] { f.gradient(new FloatPoint3D(2.5f, 1.5f, 2)), f.gradient(new FloatPoint3D(3, 3, 3)) }); // p + 1 on the last plane
            // The projection toward (0, 2, 2) has size 4, the x part; a point paired with itself
            // gives 0.
            Assert.Equal(new[] { 4.0, 0.0 }, new[] { f.projectedGradient(p, P(0, 2, 2)), f.projectedGradient(p, p) });
            Assert.Equal(new[] { P(0, 0, 2), P(0, 0, 0) }, new[] { f.voxelGradient(p, 2), new ImageRWfloatSlices(5, 5, 5, 1, 1, 1).voxelGradient(p) });

            var l = new ImageRWfloatSlices(5, 5, 5, 1, 1, 1);
            l[2, 2, 2] = 6;
            // Neighbour mean minus the voxel: (0 - 6·6)/6 = -6 at the spike, 6/6 = 1 beside it,
            // and 0 two voxels away.
            Assert.Equal(F(-6, 1, 0), F(l.GetLaplaceSimple(p), l.GetLaplaceSimple(2, 2, 1), l.GetLaplaceSimple(0, 2, 2)));
            // Uses the four in-plane neighbours: 0 - 4·6 = -24 at the spike, 6 beside it in y, and
            // 0 beside it in z.
            Assert.Equal(new[] { -24.0, 6.0, 0.0 }, new[] { l.lapXY(p), l.lapXY(P(2, 1, 2)), l.lapXY(P(2, 2, 1)) });

            float[] prof = F(0, 0, 1, 4, 7, 8, 8); // blurred step: steepest at x = 3
            var st = Vol(7, 3, 3, (x, y, z) => prof[x]);
            // At x 3, 7 - 1 = 6 is the steepest and is kept; at x 2, 4 - 0 = 4 is suppressed to 0.
            Assert.Equal(new[] { V(6, 0, 0), V(0, 0, 0) }, new[] { st.gradientNonMaxSuppressed(P(3, 1, 1)), st.gradientNonMaxSuppressed(P(2, 1, 1)) });
            Assert.Equal(new[] { 6.0, 0.0, 0.0, 0.0 }, new[] { st.gradMagNonMaxSuppressed(P(3, 1, 1)),
                st.gradMagNonMaxSuppressed(P(4, 1, 1)), st.gradMagNonMaxSuppressed(P(3, 1, 1), 6), st.gradMagNonMaxSuppressed(P(0, 1, 1)) });

            var dm = new ImageRWfloatSlices(5, 5, 5, 2, 1, 1);
            dm[2, 2, 2] = 5; dm[2, 2, 1] = 3; dm[2, 2, 3] = 4; dm[2, 1, 2] = 6; dm[1, 2, 2] = 5; dm[3, 2, 2] = 5;
            // A zero voxel gives the zero vector.
            Assert.Equal(new[] { new DoublePoint3D(1, -1, 0), new DoublePoint3D() },
                new[] { dm.gradientAboveZero(new FloatPoint3D(2, 2, 2)), dm.gradientAboveZero(new FloatPoint3D(0, 0, 0)) });
        }

        [Fact]
        public void DistanceMapPostProcessing()
        {
            var a = Line(1, 2, 3, 5, 4, 2, 0, 2, 3, 1);
            a.removeLargeDistancesDownHill(4.5f); // the peak and all downhill of it, up to the 0
            Assert.Equal(F(0, 0, 0, 0, 0, 0, 0, 2, 3, 1), All(a));
            a = Line(1, 2, 3, 5, 4, 2, 0, 2, 6, 1);
            // Both hills peak above 3.5 (at 5 and 6), and each is set to 3.5 out to the 0 between
            // them.
            a.smearOutLargeDistances(3.5f);
            Assert.Equal(F(3.5f, 3.5f, 3.5f, 3.5f, 3.5f, 3.5f, 0, 3.5f, 3.5f, 3.5f), All(a));

            float[] prof = { 1, 2, 3, 4, 5, 4, 3, 2, 1 };
            var dist = Vol(9, 5, 5, (x, y, z) => prof[x]);
            var lab = new ImageRWfloatSlices(9, 5, 5, 1, 1, 1);
            lab[2, 2, 4] = 7;
            lab[2, 2, 2] = 9;
            dist.smearOutDownHill(lab);
            // Label 9 sits at x 2 (value 3) and label 7 at the peak x 4. The 7 flows down both
            // sides, and the 9 flows only to x 0 and x 1.
            Assert.Equal(F(9, 9, 9, 7, 7, 7, 7, 7, 7), Row(lab, 2, 2));
            Assert.Equal(F(9, 9, 7, 7, 0, 7, 7, 7, 7), Row(lab, 2, 1)); // ridge beside the seed is not downhill
            // dist keeps its values.
            Assert.Equal(prof, Row(dist, 2, 2));

            var t = Line(1, 2, 3, 5, 4, 2, 0, 2, 3, 1);
            ImageRWfloat basin = t.trickleDownSteepest(); // voxels reached downhill, itself included
            Assert.Equal(F(1, 2, 3, 6, 2, 1, 0, 1, 3, 1), All(basin));
            // t keeps its values; the basin is a separate volume.
            Assert.Equal(F(1, 2, 3, 5, 4, 2, 0, 2, 3, 1), All(t));
        }
    }
}
