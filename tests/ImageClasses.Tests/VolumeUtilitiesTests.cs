/*
 * Exercises the voxel-value, statistics, cropping, coordinate, neighbourhood, line, smoothing,
 * resampling, rotation and projection methods on small 8- and 16-bit slice volumes, plus a few
 * static ImageVolumeUtilities functions. Vol16 and Ramp16 build volumes with known voxels; in
 * Ramp16 each value spells its position. Vals flattens any result back in z, y, x order, so whole
 * volumes are compared as arrays. Most expected numbers are traced by hand from those values
 * through a method's rule.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Geometry;
using Interfaces;
using ImageClasses;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class VolumeUtilitiesTests
    {
        // volume whose voxels, in z, y, x order, are vals (the rest zero)
        static ImageRWslices16 Vol16(int nx, int ny, int nz, params int[] vals)
        {
            var im = new ImageRWslices16(nx, ny, nz, 1, 1, 1);
            for (int i = 0; i < vals.Length; i++)
                im[i / (nx * ny), i / nx % ny, i % nx] = vals[i];
            return im;
        }

        static ImageRWslices16 Ramp16(int nx, int ny, int nz)
        {
            var im = new ImageRWslices16(nx, ny, nz, 1, 1, 1);
            // Value 100z + 10y + x: in Ramp16(4, 3, 2) the voxel holding 112 is x = 2, y = 1, z =
            // 1, so a crop's output reads as coordinates.
            for (int i = 0; i < nx * ny * nz; i++)
                im[i / (nx * ny), i / nx % ny, i % nx] = 100 * (i / (nx * ny)) + 10 * (i / nx % ny) + i % nx;
            return im;
        }

        // all voxels in z, y, x order
        static int[] Vals(IImageVolume im)
        {
            // The 16-bit indexer is used when the volume has one, the 8-bit one otherwise, both
            // widened to int.
            var a = im as IImageVolume16bitSlices;
            var b = im as IImageVolume8bitSlices;
            int nx = im.NrOfVoxelsX, ny = im.NrOfVoxelsY;
            return Enumerable.Range(0, nx * ny * im.NrOfVoxelsZ)
                .Select(i => a != null ? a[i / (nx * ny), i / nx % ny, i % nx] : b[i / (nx * ny), i / nx % ny, i % nx]).ToArray();
        }

        static int[] Dims(IImageVolume im) => new[] { im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ };

        static IntPoint3D P(int x, int y, int z) => new IntPoint3D(x, y, z);

        static DoublePoint3D D(double x, double y, double z) => new DoublePoint3D(x, y, z);

        [Fact]
        public void ValueOperationsChangeEachVoxelByTheirRule()
        {
            var im = Vol16(3, 1, 1, 100, 200, 300);
            // Values below 200 become 0; 200 and above stay.
            im.thresh(200);
            Assert.Equal(new[] { 0, 200, 300 }, Vals(im));
            // add(-150) stops at 0: 100 - 150 gives 0, not a negative value.
            im = Vol16(3, 1, 1, 100, 200, 300); im.add(-150);
            Assert.Equal(new[] { 0, 50, 150 }, Vals(im));
            // 50 - 60 also stops at 0, and 150 - 60 = 90.
            im.subtract(60);
            Assert.Equal(new[] { 0, 0, 90 }, Vals(im));
            // Voxelwise 100 - 150 gives 0, 200 - 50 = 150, 300 - 0 = 300. Then clampUpper gives 0,
            // 150, 200, clampLower gives 20, 150, 200, and Replace turns 150 into 7.
            im = Vol16(3, 1, 1, 100, 200, 300); im.subtract(Vol16(3, 1, 1, 150, 50, 0));
            im.clampUpper(200); im.clampLower(20); im.Replace(150, 7);
            Assert.Equal(new[] { 20, 7, 200 }, Vals(im));

            im = Vol16(3, 1, 1, 100, 200, 300);
            im.Intercept = -1000;
            // With intercept -1000, -850 HU is raw 150. The copy reads 100, 150, 150 and keeps the
            // intercept, while im's 300 is untouched.
            var cp = im.copyClampUpper(-850.0);
            Assert.Equal(new[] { 100, 150, 150, -1000, 300 }, Vals(cp).Concat(new[] { (int)cp.Intercept, im[0, 0, 2] }));
            // toRawVal rounds -849.6 + 1000 = 150.4 to 150.
            Assert.Equal(new[] { 150.0, -850 }, new[] { im.toRawVal(-849.6), im.toHUVal(150) });
            // clampTo8bit caps 300 at 255.
            Assert.Equal(new[] { 100, 200, 255 }, Vals(im.clampTo8bit()));
            im.fill(9); var filled = Vals(im); im.Clear(4);
            Assert.Equal(new[] { 9, 9, 9, 4, 4, 4 }, filled.Concat(Vals(im)));

            var b = new ImageRWslices8(2, 2, 2, 1, 1, 1);
            // Each call fills the plane at index 1 of its axis, and later calls overwrite where
            // planes cross. So (1, 1, 0) ends at 20 and all of z = 1 at 30.
            b.Clear((byte)50); b.ClearX(1, 10); b.ClearY(1, 20); b.ClearZ(1, 30);
            Assert.Equal(new[] { 50, 10, 20, 20, 30, 30, 30, 30 }, Vals(b));
            // 50 becomes 25, 10 becomes 15, each 20 becomes 1, and the 30s become 25.
            b.clampUpper(25); b.clampLower(15); b.Replace(20, 1);
            Assert.Equal(new[] { 25, 15, 1, 1, 25, 25, 25, 25 }, Vals(b));
        }

        [Fact]
        public void StatisticsOfRampAndNoiseBlocks()
        {
            var im = Vol16(2, 2, 2, 0, 10, 20, 30, 40, 50, 60, 70);
            // Mean 280 / 8 = 35. Without a threshold only voxels above 0 count: 280 / 7 = 40.
            // Above 35, 40 to 70 average 55, and an all-zero volume gives 0.
            Assert.Equal(new[] { 35.0, 40, 55, 0 }, new[] { im.Mean(), im.MeanAboveThresh(), im.MeanAboveThresh(35), Vol16(1, 1, 2).MeanAboveThresh() });
            Assert.Equal(new[] { 0, 70 }, new[] { im.Min(), im.Max() });
            var b = new ImageRWslices8(2, 1, 3, 1, 1, 1);
            // z = 0 holds 9, z = 1 nothing, z = 2 holds 200 and 3.
            b[0, 0, 1] = 9; b[2, 0, 0] = 200; b[2, 0, 1] = 3;
            Assert.Equal(new[] { 0, 200 }, new[] { b.Min(), b.Max() });
            Assert.Equal(new[] { true, false, true }, new[] { 0, 1, 2 }.Select(z => b.sliceHasNonZeroEntry(z)));
            // Vol16 built from Vals(im) is a voxel-for-voxel copy.
            var cp = Vol16(2, 2, 2, Vals(im));
            Assert.True(im.CheckIfEqual(cp));
            cp[1, 1, 1] = 71;
            Assert.False(im.CheckIfEqual(cp));

            // four 10x10 blocks, each a checkerboard mean +- s, so its standard deviation is s
            var n = new ImageRWslices16(20, 20, 1, 1, 1, 1) { Intercept = -1000, Slope = 1 };
            // Block index y / 10 * 2 + x / 10: three blocks at raw 1000 with deviations 7, 5, 6
            // and one at raw 3000 with 1.
            int[] mean = { 1000, 1000, 1000, 3000 }, s = { 7, 5, 6, 1 };
            // Even x + y adds s and odd subtracts it, so each block averages exactly its mean.
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 20; x++)
                    n[0, y, x] = mean[y / 10 * 2 + x / 10] + ((x + y) % 2 == 0 ? 1 : -1) * s[y / 10 * 2 + x / 10];
            // 10% quantile of the blocks' deviations; the block of mean 3000 raw (2000 HU) lies outside the range
            Assert.Equal(5.0, ImageVolumeUtilities.computeNoise(n, -500, 500));
        }

        [Fact]
        public void GetBBBoxesOnlyTheLabelsOffCentre()
        {
            var lab = new ImageRWslices8(10, 10, 10, 1, 1, 1);
            // No voxel has label 3, so both corners fall back to the volume's centre.
            Assert.Equal(new[] { P(5, 5, 5), P(5, 5, 5) }, lab.getBB(new byte[] { 3 }));   // none: the centre
            // Label 3 at (7, 0, 1), 4 at (2, 6, 2), 5 at (9, 9, 3); only 3 and 4 are asked for.
            lab[1, 0, 7] = 3; lab[2, 6, 2] = 4; lab[3, 9, 9] = 5;
            Assert.Equal(new[] { P(2, 0, 1), P(7, 6, 2) }, lab.getBB(new byte[] { 3, 4 }));
            // Margin 1 widens each side: y 0 - 1 is clamped to 0, and the max grows to (8, 7, 3).
            Assert.Equal(new[] { P(1, 0, 0), P(8, 7, 3) }, lab.getBB(new byte[] { 3, 4 }, 1));
        }

        [Fact]
        public void CropsAndCopiesTakeTheRightVoxels()
        {
            var im = Ramp16(4, 3, 2);
            im.Intercept = -1000;
            // getBox bounds are start inclusive, end exclusive: x 1..2, y 0..1, z 1 give 101, 102,
            // 111, 112, and the intercept carries over.
            var box = im.getBox(1, 3, 0, 2, 1, 2);
            Assert.Equal(new[] { 2, 2, 1, 101, 102, 111, 112, -1000 }, Dims(box).Concat(Vals(box)).Concat(new[] { (int)box.Intercept }));
            // cropImage bounds are inclusive at both ends: x 1..2, y 1..2, z 0..1.
            Assert.Equal(new[] { 11, 12, 21, 22, 111, 112, 121, 122 }, Vals(ImageVolumeUtilities.cropImage(im, 1, 2, 1, 2, 0, 1)));
            var c16 = ImageVolumeUtilities.Copy(im);
            Assert.Equal(Vals(im).Concat(new[] { -1000 }), Vals(c16).Concat(new[] { (int)c16.Intercept }));
            // The LikeThis volumes take im's dimensions, and the 16-bit one its intercept too.
            Assert.Equal(new[] { -1000, 3, 2 }, new[] { (int)im.newImageSlices16LikeThis().Intercept, im.newImageSlices8LikeThis().NrOfVoxelsY, im.newFloatSlicesImageLikeThis().NrOfVoxelsZ });

            // The ramp tops out at 123, so the 8-bit copy holds the same values.
            var b = (ImageRWslices8)im.clampTo8bit();
            Assert.Equal(new[] { 120, 121, 122, 123 }, Vals(b.getBox(0, 4, 2, 3, 1, 2)));
            // A slice holds 12 voxels: slice 1 is Vals after the first 12, and slice 0 is those
            // 12.
            Assert.Equal(Vals(b).Skip(12), Vals(b.copyOneSlice8(1)));
            Assert.Equal(Vals(b).Take(12), Vals(b.copyOneSlice16(0)));
            var bc = b.Copy();
            Assert.Equal(Vals(b), Vals(bc));
            var other = new ImageRWslices8(4, 3, 2, 1, 1, 1);
            var small = new ImageRWslices8(4, 3, 1, 1, 1, 1);
            // The same-sized target receives every voxel, while the one-slice target is left all
            // 0.
            b.CopyTo(other); b.CopyTo(small);
            Assert.Equal(Vals(b), Vals(other));
            Assert.Equal(new int[12], Vals(small));

            var iso = new ImageRWslices16(5, 5, 5, 1, 1, 2);
            for (int z = 0; z < 5; z++) iso[z, 1, 1] = z + 1;
            var voi = iso.getVoi(P(1, 1, 2), 2.0);   // 2 mm: 2 voxels in x, y; 1 in z
            // Clamped at 0, the box spans x and y 0..3 and z 1..3, so voi[z, 1, 1] is iso's slice
            // z + 1, holding z + 2.
            Assert.Equal(new[] { 4, 4, 3, 2, 3, 4 }, Dims(voi).Concat(new[] { 0, 1, 2 }.Select(z => voi[z, 1, 1])));
            // With 2 mm slices the mm centre (1, 1, 4) is voxel (1, 1, 2), so the same block comes
            // out.
            Assert.Equal(Vals(voi), Vals(iso.getVoi(D(1.0, 1.0, 4.0), 2.0)));

            var inv = Vol16(1, 1, 3, 1, 2, 3);
            // Reverses the slice order; the pointer variant reverses again and restores it.
            inv.invertSlices();
            Assert.Equal(new[] { 3, 2, 1 }, Vals(inv));
            inv.invertSlicesByPointers();
            Assert.Equal(new[] { 1, 2, 3 }, Vals(inv));
        }

        [Fact]
        public void GetSlabAndGetVoiCanTakeTheLastSlice()
        {
            var im = Ramp16(3, 2, 4);
            // Slices 2 up to 4, end exclusive; i % 6 == 0 picks each slice's first voxel, 100z.
            Assert.Equal(new[] { 200, 300 }, Vals(im.getSlab(2, 4)).Where((v, i) => i % 6 == 0));
            // An end past the last slice is clipped to 4, and a start below 0 to 0.
            Assert.Equal(Vals(im.getSlab(2, 4)), Vals(im.getSlab(2, 99)));
            Assert.Equal(new[] { 0 }, Vals(im.getSlab(-3, 1)).Where((v, i) => i % 6 == 0));
            im.VoxelSizeZ = 2;
            // With 2 mm slices, 2 to 7.5 mm covers slices 1, 2 and 3.
            Assert.Equal(new[] { 100, 200, 300 }, Vals(im.getSlab(new[] { 2.0, 7.5 })).Where((v, i) => i % 6 == 0));
            // Bounds past the volume are clipped to x 1..2, y 0..1 and the last slice z = 3.
            var voi = im.getVoi(1, 9, 0, 9, 3, 9);
            Assert.Equal(new[] { 2, 2, 1, 301, 302, 311, 312 }, Dims(voi).Concat(Vals(voi)));

            var b = new ImageRWslices8(1, 1, 4, 1, 1, 2);
            for (int z = 0; z < 4; z++) b[z, 0, 0] = (byte)(z + 1);
            Assert.Equal(new[] { 3, 4 }, Vals(b.getSlab(2, 4)));
            // With 2 mm slices, 2 to 8 mm covers slices 1 to 3, the last one included.
            Assert.Equal(new[] { 2, 3, 4 }, Vals(b.getSlab(new[] { 2.0, 8.0 })));
        }

        [Fact]
        public void WriteIdsImageOfBothDepthsIsReadBack()
        {
            string s16 = TempBase("s16"), b8 = TempBase("b8");
            IImageVolume16bitSlices s = Ramp16(3, 2, 2);
            s.Intercept = -1024;   // the file keeps HU + 1024
            s.writeIdsImage(s16);
            s.clampTo8bit().writeIdsImage(b8);
            Assert.Equal(Vals(s), Vals(new ImageRWslices16(s16 + ".ics")));
            Assert.Equal(Vals(s), Vals(new ImageRWslices16(b8 + ".ics")));   // 8 bit written with 16 bits per voxel
        }

        [Fact]
        public void CoordinatesAndBoundsUseVoxelSizes()
        {
            // Sizes 0.5, 2, 3; im[5, 0, 3] is x = 3, y = 0, z = 5, the corner the clamping checks
            // land on.
            IImageVolume16bitSlices im = new ImageRWslices16(4, 5, 6, 0.5, 2, 3);
            im[5, 0, 3] = 77;
            // Voxel times size: (1 * 0.5, 2 * 2, 3 * 3).
            Assert.Equal(D(0.5, 4, 9), im.toMM(1, 2, 3));
            Assert.Equal(D(0.5, 4, 9), im.toMM(P(1, 2, 3)));
            Assert.Equal(D(0.75, 1, 0), im.toMM(D(1.5, 0.5, 0)));
            // mm to voxel rounds: 1.48 gives 1, 2.45 gives 2, 3.0 gives 3.
            Assert.Equal(P(1, 2, 3), im.toVox(D(0.74, 4.9, 9.0)));
            // Counts times sizes: 4 * 0.5, 5 * 2, 6 * 3.
            Assert.Equal(D(2, 10, 18), im.extentMM());
            // Each coordinate is clamped into 0..n - 1: (0, 4, 3) and (3, 0, 5).
            Assert.Equal(P(0, 4, 3), im.clampPos(-1, 7, 3));
            Assert.Equal(P(3, 0, 5), im.clampPos(P(9, -2, 8)));
            // (8, -1, 9) clamps to (3, 0, 5), which holds 77.
            Assert.Equal(77, im.boundaryClampedValue(P(8, -1, 9)));
            var b = new ImageRWslices8(4, 5, 6, 1, 1, 1);
            b[0, 4, 0] = 5;
            // (-3, 6, -1) clamps to (0, 4, 0).
            Assert.Equal(5, b.boundaryClampedValue(P(-3, 6, -1)));

            // A margin m keeps m..n - 1 - m on each axis. With m = 1, (2, 3, 4) is inside; with m
            // = 2 the x range 2..1 is empty. isInside1 acts as margin 1, so x = 3 of 4 fails.
            Assert.Equal(new[] { true, false, true, false, true, false, true, false },
                new[] { im.isInside(3, 4, 5), im.isInside(4, 0, 0), im.isInside(P(0, 0, 0)), im.isInside(P(0, 0, -1)),
                    im.isInside(P(2, 3, 4), 1), im.isInside(P(2, 3, 4), 2), im.isInside1(P(1, 1, 1)), im.isInside1(P(3, 1, 1)) });
            // A voxel on the first or last index of any axis is on the boundary, z = 5 included;
            // with margin 1 the second index counts too.
            Assert.Equal(new[] { true, false, true, true },
                new[] { im.isBoundary(P(0, 2, 2)), im.isBoundary(P(1, 2, 2)), im.isBoundary(P(1, 2, 2), 1), im.isBoundary(P(1, 2, 5)) });

            // Difference in mm: (1 * 0.5, 2 * 2, 3 * 3).
            var d = im.distVec(P(1, 2, 3), P(0, 0, 0));
            Assert.Equal(new[] { 0.5, 4, 9 }, new[] { d.x, d.y, d.z });
            // sqrt(0.25 + 16 + 81).
            Assert.Equal(Math.Sqrt(97.25), im.pointDist(P(1, 2, 3), P(0, 0, 0)), 12);
        }

        [Fact]
        public void LocalExtremaAndNeighboursLookOnlyWithinRadius()
        {
            var im = new ImageRWslices16(5, 5, 5, 1, 1, 1);
            var c = P(2, 2, 2);
            // Centre 100, 50 beside it in x, 200 two slices up at z = 4.
            im[2, 2, 2] = 100; im[2, 2, 3] = 50; im[4, 2, 2] = 200;
            // Radius 1 sees only 50 and zeros, and radius 2 reaches the 200, which lies outside
            // the slice. A 0 among 0s is no maximum, and hasLowerNeighbors needs a strictly lower
            // neighbour.
            Assert.Equal(new[] { true, false, true, false, true, false },
                new[] { im.isLocalMax(c), im.isLocalMax(c, 2), im.isLocalMaxInSlice(c, 2), im.isLocalMax(P(0, 0, 0)), im.hasLowerNeighbors(2, 2, 2), im.hasLowerNeighbors(0, 0, 0) });
            // 40 at the centre of 100s, 30 two slices up, 20 two rows away in the same slice.
            im.fill(100); im[2, 2, 2] = 40; im[4, 2, 2] = 30; im[2, 0, 2] = 20;
            // Radius 2 meets 30 or 20 in 3-D and 20 in the slice; (3, 2, 2) holds 100 next to the
            // 40.
            Assert.Equal(new[] { true, false, true, false, false, false },
                new[] { im.isLocalMin(c), im.isLocalMin(c, 2), im.isLocalMinInSlice(c), im.isLocalMinInSlice(c, 2), im.isLocalMin(P(3, 2, 2)), im.hasLowerNeighbors(c) });

            var b = new ImageRWslices8(5, 5, 5, 1, 1, 1);
            // b[2, 2, 1] is x = 1 beside the centre with the same 3; the zeros around still count
            // as lower.
            b[2, 2, 2] = 3; b[2, 2, 1] = 3;
            Assert.True(b.hasLowerNeighbors(2, 2, 2));
            // Every voxel is 3, so no neighbour is lower.
            b.Clear(3);
            Assert.False(b.hasLowerNeighbors(c));
            var nb = b.neighbors26(c);
            Assert.Equal(26, nb.Distinct().Count());
            Assert.DoesNotContain(c, nb);
            // At a corner only 2 * 2 * 2 - 1 = 7 lie inside; radius 2 gives 5 * 5 * 5 - 1 = 124.
            Assert.Equal(new[] { 7, 124 }, new[] { b.neighbors26(P(0, 0, 0)).Count, b.neighbors26(c, 2).Count });
        }

        [Fact]
        public void LinesRunFromSecondPointToFirstAndStopAtTheBorder()
        {
            var im = new ImageRWslices16(5, 3, 1, 1, 1, 1);
            // Row y = 0 gets x 0 and 1, row 1 gets x 2, row 2 gets x 3 and 4: one voxel per x
            // step, y following the slope 2 / 4.
            im.drawLine(P(4, 2, 0), P(0, 0, 0), 9);
            Assert.Equal(new[] { 9, 9, 0, 0, 0, 0, 0, 9, 0, 0, 0, 0, 0, 9, 9 }, Vals(im));
            // The line is cut where x leaves 0..4; Skip(4) shows (4, 0), all of row y = 1, then
            // (0, 2).
            im.Clear(); im.drawLine(P(7, 1, 0), P(0, 1, 0), 5);
            Assert.Equal(new[] { 0, 5, 5, 5, 5, 5, 0 }, Vals(im).Skip(4).Take(7));

            var pts = im.drawLineCollectPoints(P(4, 2, 0), P(0, 0, 0));
            // One point per x step, with y in half-voxel steps.
            Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2 }, pts.Select(p => p.y));
            Assert.Equal(3, im.drawLineCollectPoints(P(2, 4, 0), P(2, 0, 0)).Count);   // y 0, 1, 2 of 3 rows

            var mm = new ImageRWslices16(5, 5, 5, 1, 1, 2);
            // From (0, 0, 0) to (0, 0, 9.5) in 10 equal steps of 0.95 mm gives 11 points.
            var pm = mm.drawLineCollectPointsMM(0, 0, 9.5, 0, 0, 0);   // 9.5 mm in z, 1 mm steps
            Assert.Equal(new[] { 11, 0.0, 0.95, 9.5 }, new[] { pm.Count, pm[0].z, pm[1].z, pm[10].z }.Select(v => Math.Round(v, 9)));
            // The volume is 5 * 2 = 10 mm deep.
            Assert.Equal(10, mm.drawLineCollectPointsMM(0, 0, 14, 0, 0, 0).Count);   // stops at z = 10 mm

            // both ends on one voxel, or closer than a voxel: the ends themselves
            im.Clear(); im.drawLine(P(2, 1, 0), P(2, 1, 0), 7);
            // A one-voxel line still draws its voxel.
            Assert.Equal(7, im[0, 1, 2]);
            Assert.Equal(new[] { D(2, 1, 0) }, im.drawLineCollectPoints(P(2, 1, 0), P(2, 1, 0)).Distinct());
            // The ends come back from the second point (1, 1, 1) to the first (1, 1, 1.2).
            Assert.Equal(new[] { D(1, 1, 1), D(1, 1, 1.2) }, mm.drawLineCollectPointsMM(1, 1, 1.2, 1, 1, 1));
        }

        [Fact]
        public void GaussianSmoothingSpreadsABrightVoxelSymmetricallyAndKeepsItsSum()
        {
            var im = new ImageRWslices16(9, 9, 9, 1, 1, 1);
            im[4, 4, 4] = 10000;
            var xy = im.Copy();
            // Smooths within each slice only.
            xy.SmoothGaussXY(1.0);
            // Per-voxel rounding may move the sum by up to 10.
            Assert.Equal(10000, Vals(xy).Sum(), 1.0 * 10);   // up to rounding
            Assert.Equal(new[] { 1591, 0 }, new[] { xy[4, 4, 4], xy[3, 4, 4] });   // 10000 * 0.3989^2, rounded after each pass
            var one = Vol16(9, 9, 9);
            one[4, 4, 4] = 10000; one[3, 4, 4] = 10000;
            // The last argument picks one slice: slice 4 matches xy, while slice 3 keeps its
            // 10000.
            one.SmoothGaussXY(1.0, BoundaryType.zero, 4);
            Assert.Equal(new[] { xy[4, 2, 5], 10000 }, new[] { one[4, 2, 5], one[3, 4, 4] });

            var xyz = im.Copy();
            xyz.SmoothGaussXYZ(1.0);
            Assert.Equal(10000, Vals(xyz).Sum(), 1.0 * 30);
            // 10000 * 0.3989 ^ 3 is about 635.
            Assert.Equal(635, xyz[4, 4, 4], 1.0);
            // With 1 mm voxels each axis spreads alike, so the face neighbours agree.
            Assert.Equal(new[] { xyz[3, 4, 4], xyz[3, 4, 4], xyz[3, 4, 4] }, new[] { xyz[5, 4, 4], xyz[4, 3, 4], xyz[4, 4, 5] });
            var into = new ImageRWslices16(9, 9, 9, 1, 1, 1);
            // Writes the smoothed result into a same-sized target and leaves im as it was.
            im.SmoothGaussXYZintoCopy(into, 1.0, BoundaryType.zero);
            Assert.True(into.CheckIfEqual(xyz));
            var other = new ImageRWslices16(9, 9, 8, 1, 1, 1);
            im.SmoothGaussXYZintoCopy(other, 1.0, BoundaryType.zero);   // other size: left alone
            im.SmoothGaussXYZ(0.0);   // no width: left alone
            Assert.Equal(new[] { 0, 10000 }, new[] { Vals(other).Sum(), im[4, 4, 4] });

            var yz = im.Copy();
            yz.SmoothGaussYZ(1.0);
            // The x neighbour stays 0, while the y and z neighbours match.
            Assert.Equal(new[] { 0, yz[3, 4, 4] }, new[] { yz[4, 4, 3], yz[4, 3, 4] });

            var b = new ImageRWslices8(9, 9, 9, 1, 1, 1);
            b[4, 4, 4] = 250; b.SmoothGaussXYZ(1.0);
            // 250 * 0.0635 is about 16.
            Assert.Equal(16, b[4, 4, 4], 1.0);
            Assert.Equal(new[] { b[3, 4, 4], b[4, 5, 4] }, new[] { b[4, 4, 5], b[4, 4, 3] });

            var k = new ImageRWslices16(3, 3, 3, 1, 0.5, 2);
            // The third argument is 0 for the Gaussian, 1 for its first derivative and 2 for its
            // second.
            float[] g0 = k.KernelX(1.0, 4, 0), g1 = k.KernelX(1.0, 4, 1), g2 = k.KernelX(1.0, 4, 2);
            // 4 sigma each side at 1 mm gives 9 taps summing to 1, with the unit Gaussian's 0.3989
            // and 0.2420 at 0 and 1. The first derivative flips sign across the centre; the second
            // is -0.3989 at 0 and 3 * 0.0540 = 0.1620 at 2.
            Assert.Equal(new[] { 9, 1, 0.3989, 0.2420, -0.2420, 0.2420, -0.3989, 0.1620 },
                new[] { g0.Length, g0.Sum(), g0[4], g0[5], g1[5], g1[3], g2[4], g2[6] }.Select(v => Math.Round(v, 4)));
            float[] gz = ImageVolumeUtilities.KernelZ(k, 1.0, 4, 0);   // 0.5 mm voxels in y, 2 mm in z
            // 4 mm is 8 taps each side at 0.5 mm (17) and 2 taps at 2 mm (5). Normalised over
            // 0.3989 + 2 * 0.0540 + 2 * 0.0001 = 0.5071, the centre is 0.7866 and the 2 mm tap
            // 0.1065.
            Assert.Equal(new[] { 17, 5, 0.1065, 0.7866 }, new[] { k.KernelY(1.0, 4, 0).Length, gz.Length, gz[1], gz[2] }.Select(v => Math.Round(v, 4)));
        }

        [Fact]
        public void MaskedGaussianSmoothingKeepsVoxelsOutsideTheMask()
        {
            var im = new ImageRWslices16(3, 1, 7, 1, 1, 1);
            var mask = new ImageRWslices8(3, 1, 7, 1, 1, 1);
            // The mask covers only the column x = 0 along z.
            for (int z = 0; z < 7; z++) { im[z, 0, 0] = 1000; mask[z, 0, 0] = 1; }
            // 700 beside the column but outside the mask.
            im[3, 0, 1] = 700;
            var sm = im.Copy();
            sm.SmoothGaussXYZ(mask, 1.0);
            // Outside the mask every voxel keeps its value; inside, the column is symmetric about
            // z = 3.
            for (int z = 0; z < 7; z++)
                Assert.Equal(new[] { z == 3 ? 700 : 0, 0, sm[6 - z, 0, 0] }, new[] { sm[z, 0, 1], sm[z, 0, 2], sm[z, 0, 0] });
            // The middle ends above the ends and below 1000.
            Assert.True(sm[3, 0, 0] > sm[0, 0, 0] && sm[3, 0, 0] < 1000);

            // A full mask must give the same result as unmasked smoothing.
            mask.Clear(1);
            var full = im.Copy();
            full.SmoothGaussXYZ(mask, 1.0); im.SmoothGaussXYZ(1.0);
            Assert.True(full.CheckIfEqual(im));
        }

        [Fact]
        public void GaussianSmoothingInABoxSmoothsEverySliceOfTheBox()
        {
            var b = new ImageRWslices8(9, 9, 9, 1, 1, 1);
            for (int z = 0; z < 9; z++) b[z, 4, 4] = 200;
            // Sigma, then x 0..8, y 0..8 and z 2..6.
            b.SmoothGaussXYZ_BB(1.0, 0, 8, 0, 8, 2, 6);
            // Slices outside 2..6 keep 200.
            Assert.Equal(new byte[] { 200, 200, 200, 200 }, new[] { b[0, 4, 4], b[1, 4, 4], b[7, 4, 4], b[8, 4, 4] });
            // Inside the box the line is symmetric about z = 4 and matches in x and y.
            Assert.Equal(new[] { b[2, 4, 4], b[3, 4, 4], b[6, 3, 4] }, new[] { b[6, 4, 4], b[5, 4, 4], b[6, 4, 3] });
            Assert.True(b[6, 4, 4] < 100);
        }

        [Fact]
        public void BinomialSmoothingSpreadsABrightVoxelByItsKernel()
        {
            var im = new ImageRWslices16(7, 7, 7, 1, 1, 1);
            im[3, 3, 3] = 6400;
            // [1 2 1] / 4 once: 6400 gives 1600, 3200, 1600.
            var a = im.Copy(); a.smoothBinomialX(1);
            Assert.Equal(new[] { 0, 1600, 3200, 1600, 0 }, new[] { 1, 2, 3, 4, 5 }.Select(x => a[3, 3, x]));
            a = im.Copy(); a.smoothBinomialY(1);
            Assert.Equal(new[] { 1600, 3200, 1600 }, new[] { 2, 3, 4 }.Select(y => a[3, y, 3]));
            a = im.Copy(); a.smoothBinomialZ(1);
            Assert.Equal(new[] { 1600, 3200, 1600 }, new[] { 2, 3, 4 }.Select(z => a[z, 3, 3]));
            // [1 4 6 4 1] / 16 in x and then y: centre 6400 * (6/16) ^ 2 = 900, then 600 and 150;
            // slice 2 stays 0.
            a = im.Copy(); a.smoothBinomialXY(2);
            Assert.Equal(new[] { 150, 600, 900, 600, 150, 0 }, new[] { 1, 2, 3, 4, 5 }.Select(x => a[3, 3, x]).Concat(new[] { a[2, 3, 3] }));
            // 6400 / 64 = 100 at a corner, 200 at an edge, 6400 / 8 = 800 at the centre, sum 6400.
            a = im.Copy(); a.smoothBinomialXYZ(1);
            Assert.Equal(new[] { 100, 200, 800, 6400 }, new[] { a[2, 2, 2], a[2, 3, 2], a[3, 3, 3], Vals(a).Sum() });
            // Zero passes leave the volume unchanged.
            a = im.Copy(); a.smoothBinomialXYZ(0);
            Assert.True(a.CheckIfEqual(im));

            // [1 4 6 4 1] / 16 in x: 400, 1600, 2400.
            a = im.Copy(); a.smoothBinomial5ParallelX();
            Assert.Equal(new[] { 400, 1600, 2400, 1600, 400 }, new[] { 1, 2, 3, 4, 5 }.Select(x => a[3, 3, x]));
            a = im.Copy(); a.smoothBinomial3ParallelX();
            Assert.Equal(new[] { 1600, 3200, 1600 }, new[] { 2, 3, 4 }.Select(x => a[3, 3, x]));
            // Fits [1 10 1] / 12: 6400 * 10 / 12 = 5333 and 6400 / 12 = 533.
            a = im.Copy(); a.smooth11Z();
            Assert.Equal(new[] { 533, 5333, 533 }, new[] { 2, 3, 4 }.Select(z => a[z, 3, 3]));

            var b = new ImageRWslices8(5, 5, 5, 1, 1, 1);
            for (int i = 0; i < 25; i++) b[2, i / 5, i % 5] = 160;
            // [1 4 6 4 1] / 16 along z turns 160 into 10, 40, 60, at the border column x = 4, y =
            // 0 too.
            b.smoothBinomial5ParallelZ();
            Assert.Equal(new[] { 10, 40, 60, 40, 10 }, new[] { 0, 1, 2, 3, 4 }.Select(z => (int)b[z, 0, 4]));
        }

        [Fact]
        public void XYBinomialSmoothingSmoothsAlongYToo()
        {
            var im = new ImageRWslices16(7, 7, 7, 1, 1, 1);
            im[3, 3, 3] = 4096;
            // 4096 * (6/16) ^ 3 = 216 at the centre, and 4096 * (6/16) ^ 2 * 4/16 = 144 beside it
            // on each axis.
            var a = im.Copy(); a.smoothBinomial5ParallelXYZ();
            Assert.Equal(new[] { 216, 144, 144, 144 }, new[] { a[3, 3, 3], a[3, 2, 3], a[3, 3, 2], a[2, 3, 3] });
            // The _copy variant gives the same result and leaves im at 4096.
            Assert.True(im.smoothBinomial5ParallelXYZ_copy().CheckIfEqual(a));
            Assert.Equal(4096, im[3, 3, 3]);
            // [1 2 1] / 4 on three axes: 512 at the centre, 256 at a face, 64 at a corner.
            a = im.Copy(); a.smoothBinomial3ParallelXYZ();
            Assert.Equal(new[] { 512, 256, 256, 256, 64 }, new[] { a[3, 3, 3], a[3, 2, 3], a[3, 3, 4], a[4, 3, 3], a[4, 4, 4] });
            // [1 10 1] / 12 in x and y: 1440 * 100 / 144 = 1000, edges 100, corners 10.
            a = Vol16(3, 3, 1, 0, 0, 0, 0, 1440, 0, 0, 0, 0); a.smooth11XY();
            Assert.Equal(new[] { 10, 100, 10, 100, 1000, 100, 10, 100, 10 }, Vals(a));

            var b = new ImageRWslices8(7, 7, 3, 1, 1, 1);
            // 160 * 36 / 256 = 22.5 comes out as 22, and 160 * 24 / 256 = 15.
            b[1, 3, 3] = 160; b.smoothBinomial5ParallelXY();
            Assert.Equal(new[] { 22, 15, 15, 15, 15 }, new[] { b[1, 3, 3], b[1, 2, 3], b[1, 4, 3], b[1, 3, 2], b[1, 3, 4] }.Select(v => (int)v));
            var line = new ImageRWslices8(5, 5, 5, 1, 1, 1);
            for (int x = 0; x < 5; x++) line[2, 2, x] = 160;
            line.smoothBinomial5ParallelXYZ();
            // The middle's 22 is 160 * 36 / 256, and two rows away 160 * 6/16 * 1/16 = 3.75 comes
            // out as 3.
            Assert.Equal(new[] { 3, 15, 22 }, new[] { line[2, 0, 2], line[2, 1, 2], line[2, 2, 2] }.Select(v => (int)v));
        }

        [Fact]
        public void SubsamplingByTwoAveragesOrPicksVoxels()
        {
            var im = new ImageRWslices16(4, 4, 3, 1, 1, 1);
            // Value 20x + 200y + 2000z on 4 x 4 x 3.
            for (int i = 0; i < 48; i++) im[i / 16, i / 4 % 4, i % 4] = 20 * (i % 4) + 200 * (i / 4 % 4) + 2000 * (i / 16);
            var s = im.subsampledBinomialXYZimageType(0);
            // Halving gives 2 x 2 x 2 with z size 2.
            Assert.Equal(new[] { 2, 2, 2, 2 }, Dims(s).Concat(new[] { (int)s.VoxelSizeZ }));
            // Each value is the ramp at x and y 0.5 or 2.5: 1110 = 10 + 100 + 1000 at z 0.5, while
            // 4110 takes z = 2 alone.
            Assert.Equal(new[] { 1110, 1150, 1510, 1550, 4110, 4150, 4510, 4550 }, Vals(s));   // last z plane on its own
            Assert.Equal(Vals(s), Vals(im.subsampledBinomialIsoImageType(1)));
            var s2 = im.subsample2XY();
            // Only x and y halve; 110 is the ramp at x, y = 0.5 in slice 0.
            Assert.Equal(new[] { 2, 2, 3, 110, 150, 510, 550 }, Dims(s2).Concat(Vals(s2).Take(4)));
            var sz = im.subsample2Z();
            // Slices 0 and 1 average to 1000, and slice 2 stays 4000.
            Assert.Equal(new[] { 1000, 4000, 2 }, new[] { sz[0, 0, 0], sz[1, 0, 0], (int)sz.VoxelSizeZ });

            var dot = new ImageRWslices16(4, 4, 1, 1, 1, 3);
            // 1600 at (1, 1), 800 at (3, 2), z size 3.
            dot[0, 1, 1] = 1600; dot[0, 2, 3] = 800;
            var sxy = dot.subsampledBinomialXYimageType(0);
            // At (3, 1) the 800 one row down weighs 1/4 in y and 3/4 in x, with the right edge
            // adding its outside weight back: 150.
            Assert.Equal(new[] { 400, 150, 0, 150 }, Vals(sxy));   // [1 2 1]/4 centred on odd voxels
            Assert.Equal(Vals(sxy), Vals(dot.subsampledBinomialIsoImageType(0)));

            var b = (ImageRWslices8)Ramp16(3, 3, 3).clampTo8bit();
            // Even indices in every axis, so the values are 100z + 10y + x for z, y, x in 0 and 2.
            Assert.Equal(new[] { 0, 2, 20, 22, 200, 202, 220, 222 }, Vals(b.subsampledNearestNeighbor8()));
            var bxy = b.subsampledNearestNeighbor8XY();
            // Only x and y: slice 1 gives 100, 102, 120, 122.
            Assert.Equal(new[] { 2, 2, 3, 100, 102, 120, 122 }, Dims(bxy).Concat(Vals(bxy).Skip(4).Take(4)));
            var bz = b.subsampledNearestNeighbor8Z();
            // Only z: slices 0 and 2 remain.
            Assert.Equal(new[] { 3, 3, 2, 0, 200 }, Dims(bz).Concat(new[] { bz[0, 0, 0], bz[1, 0, 0] }.Select(v => (int)v)));
        }

        [Fact]
        public void IsotropicResamplingFollowsTheVoxelSizes()
        {
            var lab = new ImageRWslices8(2, 2, 2, 1, 1, 2);
            // i + 1 at x = i % 2, y = i / 2 % 2, z = i / 4, with 2 mm slices.
            for (int i = 0; i < 8; i++) lab[i / 4, i / 2 % 2, i % 2] = (byte)(i + 1);
            var nn = lab.subsampleIsoNearestNeighbor8(1.0);
            var cl = lab.subsampleIso8_NearestNeighborClamped(1.0);
            // 2 mm slices at 1 mm make 4 slices.
            Assert.Equal(new[] { 2, 2, 4 }, Dims(nn));
            Assert.Equal(new[] { 4, 8, 8, 0 }, Enumerable.Range(0, 4).Select(z => (int)nn[z, 1, 1]));   // last slice beyond the input
            // The clamped variant gives 4, 4, 8, 8 instead.
            Assert.Equal(new[] { 4, 4, 8, 8 }, Enumerable.Range(0, 4).Select(z => (int)cl[z, 1, 1]));

            var ramp = new ImageRWslices16(6, 6, 4, 1, 1, 2) { Intercept = -1000 };
            for (int i = 0; i < 144; i++) ramp[i / 36, i / 6 % 6, i % 6] = 100 + 10 * (i % 6) + 20 * (i / 6 % 6) + 30 * (i / 36);
            var half = ramp.subsampleIsoSplineTriCubic(0.5);
            // At 0.5 mm: 12, 12 and 4 * 2 / 0.5 = 16, with the intercept kept.
            Assert.Equal(new[] { 12, 12, 16, -1000 }, Dims(half).Concat(new[] { (int)half.Intercept }));
            Assert.Equal(new[] { 100 + 25 + 30 + 45, 100 + 25 + 30 + 60 }, new[] { half[6, 3, 5], half[8, 3, 5] });   // x 2.5, y 1.5, z 1.5 and 2 voxels
            // Box (1, 1, 1) to (5, 5, 3), end exclusive, at 1 mm: 4 voxels in x and y, and 2
            // slices of 2 mm make 4.
            var bb = ramp.subsampleIsoSplineTriCubic(P(1, 1, 1), P(5, 5, 3), 1.0);
            // bb[z, 2, 3] is x = 4, y = 3 and input slice 1 + z / 2: 100 + 40 + 60 + 30 * (1, 1.5,
            // 2).
            Assert.Equal(new[] { 4, 4, 4, 230, 245, 260 }, Dims(bb).Concat(new[] { 0, 1, 2 }.Select(z => bb[z, 2, 3])));
        }

        [Fact]
        public void RotationByZeroGivesTheInputAndByNinetyDegreesTurnsABar()
        {
            var ax = new ImageRWslices16(5, 5, 1, 1, 1, 1);
            var cor = new ImageRWslices16(5, 1, 5, 1, 1, 1);
            // A bar at y = 2, x 1..3 in the axial volume and at z = 2 in the coronal one.
            for (int x = 1; x < 4; x++) { ax[0, 2, x] = 1000; cor[2, 0, x] = 1000; }
            foreach (bool cubic in new[] { true, false })
            {
                // Angle 0 returns the input, with and without the cubic flag.
                Assert.True(((IImageVolume16bitSlices)ax.rotateCubicSplineAx(0, cubic)).CheckIfEqual(ax));
                var r = (IImageVolume16bitSlices)ax.rotateCubicSplineAx(Math.PI / 2, cubic);
                // A quarter turn lays the bar along y at x = 2 and keeps the sum 3000.
                Assert.Equal(new[] { 3000, 1000, 1000, 1000 }, new[] { Vals(r).Sum(), r[0, 1, 2], r[0, 2, 2], r[0, 3, 2] });
            }
            var rc = (IImageVolume16bitSlices)cor.rotateCubicSplineCor(Math.PI / 2, true);
            // In the coronal plane the bar turns from x to z at x = 2.
            Assert.Equal(new[] { 3000, 1000, 1000, 1000 }, new[] { Vals(rc).Sum(), rc[1, 0, 2], rc[2, 0, 2], rc[3, 0, 2] });
            Assert.True(((IImageVolume16bitSlices)cor.rotateCubicSplineCor(0, false)).CheckIfEqual(cor));

            var sag = new ImageRWslices16(1, 5, 5, 1, 1, 1);
            // 1000 at y = 3, z = 1 and 500 at y = 1, z = 3.
            sag[1, 3, 0] = 1000; sag[3, 1, 0] = 500;
            Transform3D t;
            Assert.True(sag.rotateCubicSplineSag(0, true, out t).CheckIfEqual(sag));
            var rs = sag.rotateCubicSplineSag(Math.PI / 2, false, out t);
            // The quarter turn moves 1000 to y 1, z 1 and 500 to y 3, z 3.
            Assert.Equal(new[] { 1500, 1000, 500 }, new[] { Vals(rs).Sum(), rs[1, 1, 0], rs[3, 3, 0] });
            // the transform turns (y, z): the offset (2, -2) from 500 to 1000 becomes (-2, -2)
            Assert.Equal(new[] { -2.0, -2.0 }, new[] { t.m[0, 0] * 2 - t.m[0, 1] * 2, t.m[1, 0] * 2 - t.m[1, 1] * 2 }.Select(v => Math.Round(v, 9)));
        }

        [Fact]
        public void MaximumIntensityProjectionsLookAlongTheRightAxis()
        {
            // 4 x 3 x 5 with sizes 1, 2, 3.
            var im = new ImageRWslices16(4, 3, 5, 1, 2, 3);
            im[3, 1, 2] = 500; im[3, 2, 2] = 300; im[0, 0, 0] = 40;
            // Projects along y: x stays x, z becomes y, one slice; sizes become 1, 3, 2.
            var mip = im.MIPcoronal();
            Assert.Equal(new[] { 4, 5, 1, 1, 3, 2 }, Dims(mip).Concat(new[] { mip.VoxelSizeX, mip.VoxelSizeY, mip.VoxelSizeZ }.Select(v => (int)v)));
            // The column at x = 2, z = 3 holds 500 and 300, and 500 wins.
            Assert.Equal(new[] { 500, 40, 540 }, new[] { mip[0, 3, 2], mip[0, 0, 0], Vals(mip).Sum() });
            // With (2, 3) only y = 2 is used: 300, while the 40 at y = 0 is left out.
            Assert.Equal(new[] { 300, 300 }, new[] { im.MIPcoronal(2, 3)[0, 3, 2], Vals(im.MIPcoronal(2, 3)).Sum() });

            var vessel = new ImageRWslices16(4, 3, 5, 1, 2, 3);
            vessel[3, 1, 2] = 450; vessel[0, 0, 0] = 100;
            // Fits voxelwise subtraction clipped at zero: 500 - 450 = 50 loses to 300, and 40 -
            // 100 leaves 0.
            var sub = im.MIPsubtractedCoronal(vessel);
            Assert.Equal(new[] { 300, 300 }, new[] { sub[0, 3, 2], Vals(sub).Sum() });

            // Same dimensions as im but different voxel sizes.
            var mask = new ImageRWslices16(4, 3, 5, 1, 1, 1);
            mask[3, 1, 2] = 101;   // above 100: left out
            // The 500 is masked out; 300 and 40 remain.
            var mc = im.MIPmaskedCoronal(mask);
            Assert.Equal(new[] { 300, 40, 340 }, new[] { mc[0, 3, 2], mc[0, 0, 0], Vals(mc).Sum() });
            // Projects along x into y, z and one slice; at z = 3 the masked y = 1 reads 0.
            var ms = im.MIPmaskedSagittal(mask);
            Assert.Equal(new[] { 3, 5, 1, 0, 300, 40, 340 }, Dims(ms).Concat(new[] { ms[0, 3, 1], ms[0, 3, 2], ms[0, 0, 0], Vals(ms).Sum() }));
            Assert.Equal(40, Vals(im.MIPmaskedSagittal(null)).Sum());   // the image masks itself: only 40 is not above 100
        }
    }
}
