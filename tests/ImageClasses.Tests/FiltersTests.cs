/*
 * Exercises the filter routines in ImageClasses.Filters and ImageVolumeUtilities on small
 * hand-built volumes whose expected results are worked out by hand. The routines covered are
 * Gaussian smoothing and kernels, histogram quantile and mode filters, sagittal island search,
 * morphology, connected components, distance maps, cubic upsampling and the scatter/photo mix.
 * Each test writes its input through the [z, y, x] indexer, or through Vol8, and then asserts a
 * few chosen voxels. The MonoEnergy test changes the process working directory and the thread
 * culture, and restores both in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Geometry;
using ImageClasses;
using ImageClasses.Filters;
using Interfaces;

namespace ImageClasses.Tests
{
    public class FiltersTests
    {
        /// <summary>
        /// Builds an 8-bit volume with 1 mm voxels and writes fill into every voxel, including the
        /// default 0, through the [z, y, x] indexer.
        /// </summary>
        static ImageRWslices8 Vol8(int nx, int ny, int nz, byte fill = 0)
        {
            var im = new ImageRWslices8(nx, ny, nz, 1, 1, 1);
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        im[z, y, x] = fill;
            return im;
        }

        /// <summary>
        /// Evaluates f at 0 .. n-1, so a line of voxels can be compared as one int array.
        /// </summary>
        static int[] Row(Func<int, int> f, int n) => Enumerable.Range(0, n).Select(f).ToArray();

        /// <summary>
        /// The boundary mode decides what the kernel sees left of voxel 0. Zero gives .4026·1000 +
        /// .2442·200 = 451.4. Reflected mirrors without repeating the end voxel (200, 0) and gives
        /// 500.3. Continued repeats 1000 and gives 750.1. Periodic wraps to 500 and 0 and gives
        /// 573.5. The 16-bit line rounds each of these.
        /// </summary>
        [Fact]
        public void GaussFilterLineInEachBoundaryMode()
        {
            // sigma 1, support 2: kernel .0545 .2442 .4026 .2442 .0545 on the line 1000 200 0 0 0 0 0 0 500
            var expectFirst = new[] { (BoundaryType.zero, 451.5f, 451), (BoundaryType.reflected, 500.3f, 500),
                                      (BoundaryType.continued, 750.2f, 750), (BoundaryType.periodic, 573.6f, 574) };
            var gf = new GaussFilter();
            foreach (var (mode, first, first16) in expectFirst)
            {
                // Fresh float and 16-bit lines are built on each pass, because the in-place
                // smoothing overwrites them.
                var f = new ImageRWfloatSlices(9, 1, 1, 1, 1, 1);
                var s = new ImageRWslices16(9, 1, 1, 1, 1, 1);
                f[0, 0, 0] = 1000; f[0, 0, 1] = 200; f[0, 0, 8] = 500;
                s[0, 0, 0] = 1000; s[0, 0, 1] = 200; s[0, 0, 8] = 500;
                gf.smoothInPlaceX(f, 1.0, mode);
                gf.smoothInPlaceX(s, 1.0, mode);
                Assert.Equal(first, f[0, 0, 0], 1);
                Assert.Equal(first16, s[0, 0, 0]);
                Assert.Equal(103.3f, f[0, 0, 2], 1);   // away from the ends all modes agree
                // Voxel 6 only sees x4 .. x8, so it gets .0545 × 500 = 27.25, stored as 27.
                Assert.Equal(27, s[0, 0, 6]);
            }
        }

        /// <summary>
        /// A spike of 1000 at the centre of a 7³ volume is smoothed along two or three axes, and
        /// voxels on an axis that was left out must stay 0.
        /// </summary>
        [Fact]
        public void GaussFilterSmoothsOnlyAlongItsAxesWithItsKernels()
        {
            var gf = new GaussFilter();
            Func<ImageRWslices16> spike16 = () => { var s = new ImageRWslices16(7, 7, 7, 1, 1, 1); s[3, 3, 3] = 1000; return s; };

            var xy = spike16();
            gf.smoothInPlaceXY(xy, 1.0, BoundaryType.zero);
            // The centre gets .4026² × 1000 = 162, each in-plane neighbour .4026 × .2442 × 1000 =
            // 98, and the z neighbour is untouched.
            Assert.Equal(new[] { 162, 98, 98, 0 }, new[] { xy[3, 3, 3], xy[3, 3, 4], xy[3, 4, 3], xy[4, 3, 3] });
            var yz = spike16();
            gf.smoothInPlaceYZ(yz, 1.0, BoundaryType.zero);
            Assert.Equal(new[] { 162, 0, 98, 98 }, new[] { yz[3, 3, 3], yz[3, 3, 4], yz[3, 4, 3], yz[4, 3, 3] });
            var xyz = spike16();
            gf.smoothInPlaceXYZ(xyz, 1.0, BoundaryType.zero);
            // The 16-bit values fit rounding after each axis pass. The x pass gives 403 and 244,
            // the y pass 162 and 98. The z pass then gives .4026 × 162 = 65, .4026 × 98 = 39.45 →
            // 39, and .2442 × 162 = 39.6 → 40 for the z neighbour.
            Assert.Equal(new[] { 65, 39, 39, 40 }, new[] { xyz[3, 3, 3], xyz[3, 3, 4], xyz[3, 4, 3], xyz[4, 3, 3] });

            var f = new ImageRWfloatSlices(7, 7, 7, 1, 1, 1);
            f[3, 3, 3] = 1000;
            gf.smoothInPlaceXY(f, 1.0, BoundaryType.zero);
            Assert.Equal(162.1f, f[3, 3, 3], 1);
            f = new ImageRWfloatSlices(7, 7, 7, 1, 1, 1);
            f[3, 3, 3] = 1000;
            gf.smoothInPlaceXY(f, new DoublePoint3D(1.0, 0.5, 9.0), BoundaryType.zero);   // sigma 1 along x, 0.5 along y
            // Sigma 0.5 voxel along y has a centre tap of about .787, the same as the 2 mm z
            // kernel below. So the centre is .4026 × .787 × 1000 ≈ 317, the x neighbour ≈ 192 and
            // the y neighbour ≈ 43.
            Assert.Equal(316.9f, f[3, 3, 3], 1);
            Assert.Equal(192.2f, f[3, 3, 4], 1);
            Assert.Equal(42.9f, f[3, 4, 3], 1);
            // The z part 9.0 of the sigma point has no effect on an XY smoothing, so the z
            // neighbour stays 0.
            Assert.Equal(0f, f[4, 3, 3]);

            // kernels are sampled in mm: voxel sizes 0.5, 1, 2
            var im = new ImageRWslices16(3, 3, 3, 0.5, 1, 2);
            // With 0.5 mm voxels a 2 mm support spans ±4 voxels, giving 9 taps. The weights
            // exp(-k²/8) for k = -4..4 sum to 4.898, so the normalised centre tap is 1/4.898 =
            // 0.2042.
            float[] kx = GaussFilter.KernelX(im, 1, 2, 0);
            Assert.Equal(9, kx.Length);
            Assert.Equal(1.0, kx.Sum(), 5);
            Assert.Equal(0.2042, kx[4], 4);
            // The same arguments on a float volume with the same voxel sizes give the identical
            // kernel.
            Assert.Equal(kx, GaussFilter.KernelX(new ImageRWfloatSlices(3, 3, 3, 0.5, 1, 2), 1, 2, 0));
            // First order on 1 mm voxels: the taps equal -y·φ(y) at y = -2..2, where φ is the unit
            // normal density. So y = -2 gives 2 × 0.054 = 0.108 and y = -1 gives 0.242.
            Assert.Equal(new[] { 0.108, 0.242, 0.0, -0.242, -0.108 }, GaussFilter.KernelY(im, 1, 2, 1).Select(v => Math.Round(v, 3)));
            // Second order with 2 mm z voxels samples only -2, 0 and 2 mm. (z² - 1)·φ(z) gives 3 ×
            // 0.054 = 0.162 at the ends and -0.399 at the centre.
            Assert.Equal(new[] { 0.162, -0.399, 0.162 }, GaussFilter.KernelZ(im, 1, 2, 2).Select(v => Math.Round(v, 3)));
            // Order 0 on the same grid: exp(-2) = 0.1353 relative to the centre, normalised by
            // 1.2707, gives 0.1065 and 0.787.
            Assert.Equal(new[] { 0.1065, 0.787, 0.1065 }, GaussFilter.KernelZ(im, 1, 2, 0).Select(v => Math.Round(v, 4)));
        }

        /// <summary>
        /// Filters coronal slice y = 1, the slice holding the 5000, with patches over x and z; the
        /// stored value pattern sets the share of 100s and 200s in each patch.
        /// </summary>
        [Fact]
        public void HistogramFilterGivesQuantileAndModeOfCoronalPatches()
        {
            var mix = new ImageRWslices16(8, 3, 8, 1, 1, 1);
            for (int z = 0; z < 8; z++)
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 8; x++)
                        mix[z, y, x] = (x % 2 == 0 && z % 2 == 0) ? 200 : 100;   // every patch: 3/4 at 100, 1/4 at 200
            mix[7, 1, 7] = 5000;   // above maxVal

            var hf = new HistogramFilter();
            hf.filterMedianCoronal(mix, 1, 0, 400, 4, 0.5);
            // Points are given as (x, y, z). Three quarters of the patch is 100, so the 0.5
            // quantile is 100.
            Assert.Equal(100, hf.getResultVal(new IntPoint3D(3, 1, 3)));
            ImageRWslices16 res = hf.getResultSlice();
            // The result is a single 8 × 8 slice whose rows are the source z values, so res[0, 2,
            // 5] is source z 2, x 5.
            Assert.Equal(new[] { 8, 8, 1 }, new[] { res.NrOfVoxelsX, res.NrOfVoxelsY, res.NrOfVoxelsZ });
            Assert.Equal(100, res[0, 2, 5]);
            Assert.Equal(400, res[0, 7, 7]);   // out-of-range voxel takes maxVal
            hf.filterMedianCoronal(mix, 1, 0, 400, 4, 0.9);
            // A 0.9 quantile lies past the three-quarter share of 100, so it picks 200.
            Assert.Equal(200, hf.getResultVal(new IntPoint3D(4, 1, 2)));

            hf.filterDominantModeCoronal(mix, 1, 0, 400, 4, 3);
            Assert.Equal(100, hf.getResultVal(new IntPoint3D(3, 1, 3)));
            hf.filterDominantModeCoronal(mix, 1, 0, 101, 4, 3);   // 200 left out; 100 fills the top bin
            Assert.Equal(100, hf.getResultVal(new IntPoint3D(3, 1, 3)));

            IImageVolume16bitSlices orig = hf.getOriginalSlice();
            Assert.Equal(new[] { 8, 8 }, new[] { orig.NrOfVoxelsX, orig.NrOfVoxelsY });
            // The original slice keeps the unfiltered values, the 5000 included, with the same
            // layout as the result.
            Assert.Equal(new[] { 200, 100, 5000 }, new[] { orig[0, 0, 0], orig[0, 0, 1], orig[0, 7, 7] });
        }

        // sagittal slice x=1 of a 3x10x10 volume, voxels 0.5 x 1 x 2 mm, (z,y):
        // A 2x2 blob at z5-6,y3-4; B at z2,y0-1 touching the border; C single at z8,y7; D line y7,z1-4 (6 mm long)
        static ImageRWslices16 IslandVolume()
        {
            var im = new ImageRWslices16(3, 10, 10, 0.5, 1, 2);
            foreach (var (z, y) in new[] { (5, 3), (5, 4), (6, 3), (6, 4), (2, 0), (2, 1), (8, 7), (1, 7), (2, 7), (3, 7), (4, 7) })
                im[z, y, 1] = 500;
            return im;
        }

        /// <summary>
        /// Checks blob A: its voxel list, its centre in mm (x 1 × 0.5, mean y 3.5 × 1, mean z 5.5 ×
        /// 2 = 11) and its voxel bounding box given as (x, y, z).
        /// </summary>
        static void AssertIsBlobA(Island a)
        {
            Assert.Equal(new[] { (5, 3), (5, 4), (6, 3), (6, 4) }, a.voxelList.Select(p => (p.z, p.y)).OrderBy(p => p));
            Assert.Equal(0.5, a.cenMM.x, 9);
            Assert.Equal(3.5, a.cenMM.y, 9);
            Assert.Equal(11.0, a.cenMM.z, 9);
            Assert.Equal(new IntPoint3D(1, 3, 5), a.bbMin);
            Assert.Equal(new IntPoint3D(1, 4, 6), a.bbMax);
        }

        [Fact]
        public void IslandsInSagittalSliceAreFoundUnlessTheyTouchTheBorder()
        {
            var im = IslandVolume();
            // Thresholds slice x = 1 at 300, and only A and the single voxel C come back. B
            // touches the border, and the line D is not returned.
            var found = IslandFilter.findIslandsSagittal(im, 1, 300, 4);
            Assert.Equal(2, found.Count);
            AssertIsBlobA(found[0]);
            Assert.Equal(new IntPoint3D(1, 7, 8), found[1].voxelList.Single());
            Assert.Equal(0, im[2, 0, 1]);   // the border blob is wiped from the image
            Assert.Equal(0, im[2, 1, 1]);
            // Unlike the border blob, the line D keeps its voxels in the image.
            Assert.Equal(500, im[1, 7, 1]);

            // A fresh volume is built because the previous call cleared B from the last one.
            im = IslandVolume();
            var filter = new IslandFilter();
            var islands = filter.filterIslandsSagittal(im, 1, 300, 100, 1.6, 4);   // min area 1 voxel (1 x 2 mm in y-z): C is left out
            AssertIsBlobA(Assert.Single(islands));
            // filterIslandsSagittal leaves the border blob B in the image.
            Assert.Equal(500, im[2, 0, 1]);

            // Label 7 is written into islandVolumeIm only at the voxels of the islands passed in.
            // A gets 7, while C and B, which are not in the list, stay 0.
            filter.paintIslandsIntoImage(islands, 7);
            Assert.Equal(new[] { 7, 7, 0, 0 }, new[] { filter.islandVolumeIm[5, 3, 1], filter.islandVolumeIm[6, 4, 1], filter.islandVolumeIm[8, 7, 1], filter.islandVolumeIm[2, 0, 1] });

            // Laplacian: in A 4*400 - 2*400 - 2*100 (air filled to 100) = 600
            AssertIsBlobA(Assert.Single(filter.filterIslandsLapSagittal(im, 1, 400, 500, 100, 1.6, 4)));
            // With 200 and 1.0 in place of 400 and 1.6, no island is returned.
            Assert.Empty(filter.filterIslandsLapSagittal(im, 1, 200, 500, 100, 1.0, 4));
            // vessel threshold below the air fill: the outside air joins everything into one border blob
            Assert.Empty(filter.filterIslandsSagittal(im, 1, 50, 100, 1.0, 4));
        }

        /// <summary>
        /// Flattens slice z row by row: index i maps to y = i / nx and x = i % nx.
        /// </summary>
        static int[] Plane(IImageVolume8bitSlices im, int z) => Enumerable.Range(0, im.NrOfVoxelsY * im.NrOfVoxelsX).Select(i => (int)im[z, i / im.NrOfVoxelsX, i % im.NrOfVoxelsX]).ToArray();

        [Fact]
        public void MorphologyDilatesAndErodes()
        {
            var im = Vol8(5, 5, 3);
            im[1, 2, 2] = 7; im[1, 2, 3] = 3;
            MorphologicalOperations.dilateSliceWise(im, 0);   // times 0: one step
            // The 7 takes its three free in-plane neighbours. The 3 beside it takes the cells
            // above and below it.
            Assert.Equal(new[] { 0,0,0,0,0, 0,0,7,3,0, 0,7,7,3,0, 0,0,7,3,0, 0,0,0,0,0 }, Plane(im, 1));
            // Slice 0 stays all zero, so the step does not spread across slices.
            Assert.Equal(new int[25], Plane(im, 0));
            im = Vol8(7, 5, 1);   // a pixel between two labels stays 0: across x, x - 1 and y + 1, y + 1 and y - 1
            im[0, 2, 1] = 9; im[0, 2, 3] = 5; im[0, 2, 4] = 9; im[0, 3, 5] = 5; im[0, 0, 1] = 5;
            MorphologicalOperations.dilateSliceWise(im, 0);
            // (y2, x2) lies between the 9 at x1 and the 5 at x3. (y2, x5) lies between the 9 at x4
            // and the 5 at (y3, x5). (y1, x1) lies between the 5 at y0 and the 9 at y2.
            Assert.Equal(new[] { 0, 0, 0 }, new int[] { im[0, 2, 2], im[0, 2, 5], im[0, 1, 1] });

            im = Vol8(7, 7, 1);
            for (int y = 1; y < 6; y++) for (int x = 1; x < 6; x++) im[0, y, x] = 4;
            MorphologicalOperations.erodeSliceWise(im, 0);
            // One step peels the outer ring of the 5 × 5 square and leaves 3 × 3 = 9 pixels of 4;
            // (y1, x3) on the ring is now 0.
            Assert.Equal(9, Plane(im, 0).Count(v => v == 4));
            Assert.Equal(0, im[0, 1, 3]);
            MorphologicalOperations.erodeSliceWise(im, 0);
            // A second step leaves only the centre pixel, still holding 4.
            Assert.Equal(4, Plane(im, 0).Single(v => v != 0));

            var block = Vol8(5, 5, 5);
            for (int z = 1; z < 4; z++) for (int y = 1; y < 4; y++) for (int x = 1; x < 4; x++) block[z, y, x] = 4;
            // The 3³ block shrinks to its centre, which is marked 1 rather than keeping the label
            // 4.
            ImageRWslices8 eroded = ImageVolumeUtilities.erodeImageXYZ(block);
            Assert.Equal(new[] { 1 }, Enumerable.Range(0, 5).SelectMany(z => Plane(eroded, z)).Where(v => v != 0));
            Assert.Equal(1, eroded[2, 2, 2]);
            var cube = Vol8(7, 7, 7);
            for (int z = 1; z < 6; z++) for (int y = 1; y < 6; y++) for (int x = 1; x < 6; x++) cube[z, y, x] = 4;
            MorphologicalOperations.erode(cube, 1);   // times 1: two passes, 5 -> 3 -> 1
            Assert.Equal(new[] { 4 }, Enumerable.Range(0, 7).SelectMany(z => Plane(cube, z)).Where(v => v != 0));
            // Unlike erodeImageXYZ, erode keeps the label 4 at the surviving centre.
            Assert.Equal(4, cube[3, 3, 3]);

            var spot = Vol8(5, 5, 5);
            spot[2, 2, 2] = 7;
            // The seed keeps its value 7, and its six face neighbours are marked 1. The edge
            // neighbour (z1, y1, x2) stays 0.
            ImageRWslices8 dil = ImageVolumeUtilities.dilateImageXYZ(spot);
            Assert.Equal(7, dil[2, 2, 2]);
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 0 }, new int[] { dil[1, 2, 2], dil[3, 2, 2], dil[2, 1, 2], dil[2, 3, 2], dil[2, 2, 1], dil[2, 2, 3], dil[1, 1, 2] });

            im = Vol8(5, 5, 3);
            im[1, 2, 2] = 7; im[1, 3, 3] = 5;
            // Works on im itself. The 7 takes all four neighbours, including (y2, x3) and (y3,
            // x2), which also touch the 5. The 5 itself does not spread.
            ImageVolumeUtilities.dilateImageXY(im);
            Assert.Equal(new[] { 0,0,0,0,0, 0,0,7,0,0, 0,7,7,7,0, 0,0,7,5,0, 0,0,0,0,0 }, Plane(im, 1));
        }

        [Fact]
        public void ConnectedComponents2DInEachFormJoinAndSeparate()
        {
            // A single foreground pixel forms one component holding (0, 0).
            Assert.Equal(new IntPoint2D(0, 0), ConnectedComponentAnalysis.doConnectedComponentAnalysis2D(new byte[,] { { 1 } }).Single().Single());
            // Two pixels with a gap between them form two components, in scan order.
            Assert.Equal(new[] { 0, 2 }, ConnectedComponentAnalysis.doConnectedComponentAnalysis2D(new byte[,] { { 1, 0, 1 } }).Select(c => c.Single().x));

            // arms joined in the second row; merged labels leave null entries
            var comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis2D(new byte[,] { { 1, 0, 1 }, { 1, 1, 1 }, { 0, 0, 0 }, { 1, 0, 0 } });
            // The U of five pixels and the lone pixel in row 3 give counts 5 and 1 once the null
            // entries are skipped.
            Assert.Equal(new[] { 5, 1 }, comps.Where(c => c != null).Select(c => c.Count));
            // The lone pixel's component comes last; IntPoint2D is given as (x, y).
            Assert.Equal(new IntPoint2D(0, 3), comps.Last().Single());

            // int rows: foreground is <= threshold
            comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis2D(new[] { new[] { 0, 9, 0 }, new[] { 9, 9, 1 } }, 1);
            Assert.Equal(new[] { "0,0", "2,0 2,1" }, comps.Select(c => string.Join(" ", c.Select(p => p.x + "," + p.y))));

            // a slice of an 8-bit volume: foreground is 1..threshold; 4-neighbours only
            var v = Vol8(3, 2, 2);
            v[1, 0, 0] = 1; v[1, 0, 2] = 3; v[1, 1, 1] = 2; v[1, 1, 2] = 9; v[0, 1, 1] = 1;
            // Slice z = 1 with range 1 .. 5 makes the 1, the 3 and the 2 foreground and leaves the
            // 9 out. They touch only diagonally, so they stay apart, and the 1 in slice 0 plays no
            // part.
            comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis2D(v, 1, 5);
            Assert.Equal(new[] { "0,0", "2,0", "1,1" }, comps.Select(c => string.Join(" ", c.Select(p => p.x + "," + p.y))));
        }

        [Fact]
        public void ConnectedComponents3DOnThinVolumesAndIsolatedVoxels()
        {
            var row = Vol8(3, 1, 1);
            row[0, 0, 0] = 1; row[0, 0, 2] = 1;
            Assert.Equal(new[] { 0, 2 }, ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(row, 5).Select(c => c.Single().x));

            var checker = Vol8(3, 3, 3);   // 14 voxels, none 6-connected to another
            // Voxels with x + y + z even are set: 14 of the 27, and every face neighbour of each
            // is background.
            for (int z = 0; z < 3; z++) for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) if ((x + y + z) % 2 == 0) checker[z, y, x] = 1;
            var comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(checker, 5);
            Assert.Equal(14, comps.Count);
            Assert.All(comps, c => Assert.Single(c));

            // 16 bit: foreground is <= threshold, zero included
            var s = new ImageRWslices16(3, 1, 2, 1, 1, 1);
            // The foreground is the 0 at (x0, z0), the 0 at (x2, z0) and the 50 at (x2, z1); the
            // last two join along z.
            s[0, 0, 1] = 900; s[1, 0, 0] = 900; s[1, 0, 1] = 900; s[1, 0, 2] = 50;
            Assert.Equal(new[] { "0,0,0", "2,0,0 2,0,1" },
                ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(s, 100).Select(c => string.Join(" ", c.Select(p => p.x + "," + p.y + "," + p.z))));

            // same value: neighbours join only when equal; 1 2 1 2 2 over 1 0 0 2
            var sv = Vol8(6, 1, 2);
            byte[] vals = { 1, 2, 1, 2, 2, 0 };
            for (int x = 0; x < 6; x++) sv[0, 0, x] = vals[x];
            sv[1, 0, 0] = 1; sv[1, 0, 3] = 2;
            // Zero voxels belong to no component. The 1 at x2 stays alone because its face
            // neighbours hold 2, 2 and 0.
            Assert.Equal(new[] { "0,0,0 0,0,1", "1,0,0", "2,0,0", "3,0,0 4,0,0 3,0,1" },
                ConnectedComponentAnalysis.doConnectedComponentAnalysisSameValue3D(sv).Select(c => string.Join(" ", c.Select(p => p.x + "," + p.y + "," + p.z))));
        }

        [Fact]
        public void DistanceMapsMeasureToNearestBackgroundVoxel()
        {
            // 5x5x5 of 100 with background 50 at the centre; the 16-bit one also at (z0,y4,x4)
            var im16 = new ImageRWslices16(5, 5, 5, 1, 1, 1);
            var im8 = Vol8(5, 5, 5, 100);
            var fl = new ImageRWfloatSlices(5, 5, 5, 1, 1, 1);
            for (int z = 0; z < 5; z++) for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++) { im16[z, y, x] = 100; fl[z, y, x] = 100; }
            im16[2, 2, 2] = 50; im8[2, 2, 2] = 50; fl[2, 2, 2] = 50;
            im16[0, 4, 4] = 50;
            // The six probes, in order: centre, end of the centre row, corner of slice 0, centre
            // of slice 0, beside the slice-0 background, and an in-plane diagonal of the centre.
            Func<IImageVolume16bitSlices, int[]> at = d => new[] { d[2, 2, 2], d[2, 2, 0], d[0, 0, 0], d[0, 2, 2], d[0, 4, 3], d[2, 1, 1] };

            // 2-D: each slice on its own (slice 2: centre, slice 0: corner)
            Assert.Equal(new[] { 0, 20, 57, 28, 10, 14 }, at(EucDistMap.EucDist2D(im16, 80)));
            // Slice 0's centre is then 2 voxels from the slice edges, giving 20, which is nearer
            // than the corner.
            Assert.Equal(20, EucDistMap.EucDist2D(im16, 80, 1, true)[0, 2, 2]);   // border counts as background
            // With -1 the roles swap. The background centre gets 10, its distance to the nearest
            // foreground voxel, and foreground voxels get 0.
            Assert.Equal(new[] { 10, 0, 0, 0, 0, 0 }, at(EucDistMap.EucDist2D(im16, 80, -1)));

            // In 3-D the centre is the only background of the 8-bit volume: (0, 0, 0) is √12 → 35
            // and (z0, y4, x3) is √9 → 30.
            Assert.Equal(new[] { 0, 20, 35, 20, 30, 14 }, at(EucDistMap.EucDist3D(im8, (byte)80)));
            Assert.Equal(new[] { 10, 0, 0, 0, 0, 0 }, at(EucDistMap.EucDist3D(im8, (byte)80, -1)));
            // With the border counting as background, every probe reads 0 except (z2, y1, x1),
            // which is one voxel from y = 0 and x = 0.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 10 }, at(EucDistMap.EucDist3D(im8, (byte)80, 1, true)));

            // With the range {80, 200} the 100s are foreground, and the 16-bit corner background
            // gives (z0, y4, x3) a distance of 10.
            Assert.Equal(new[] { 0, 20, 35, 20, 10, 14 }, at(EucDistMap.EucDist3D(im16, new[] { 80, 200 })));
            // With {40, 100} the expected values fit the 50 voxels being foreground and the 100s
            // background, so the centre gets 10 and everything else 0.
            Assert.Equal(new[] { 10, 0, 0, 0, 0, 0 }, at(EucDistMap.EucDist3D(im16, new[] { 40, 100 })));
            Assert.Equal(new[] { 0, 20, 35, 20, 10, 14 }, at(EucDistMap.EucDist3D(im16, 80)));

            // The float map keeps plain voxel units: 2, √12 and √2.
            ImageRWfloat df = EucDistMap.EucDist3D(fl, 80f);
            Assert.Equal(new[] { 0f, 2f, (float)Math.Sqrt(12), (float)Math.Sqrt(2) }, new[] { df[2, 2, 2], df[2, 2, 0], df[0, 0, 0], df[2, 1, 1] });

            // inverse chamfer map in 0.1 mm: distance of background to the labelled voxel, voxels 0.5 x 1 x 1 mm
            var lab = new ImageRWslices8(5, 5, 5, 0.5, 1, 1);
            lab[2, 2, 2] = 9;
            // Distances in tenths of a mm on 0.5 × 1 × 1 mm voxels. An x step is 5 and a y or z
            // step 10. x + y gives √1.25 → 11 and x + y + z gives √2.25 → 15. The corner, 1, 2 and
            // 2 mm away, gives √9 → 30.
            var dt = lab.distanceTransformInv(5);
            Assert.Equal(new[] { 0, 5, 10, 10, 11, 15, 20, 10, 30 },
                new[] { dt[2, 2, 2], dt[2, 2, 3], dt[2, 3, 2], dt[3, 2, 2], dt[2, 3, 3], dt[3, 3, 3], dt[2, 4, 2], dt[2, 2, 0], dt[0, 0, 0] });
        }

        [Fact]
        public void UpsamplingInterpolatesCubicAndClampsOvershoot()
        {
            var ramp = new ImageRWslices16(3, 3, 3, 1, 1, 1);   // 100 x + 10 y
            for (int z = 0; z < 3; z++) for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) ramp[z, y, x] = 100 * x + 10 * y;
            var b8 = new ImageRWslices8(5, 5, 5, 1, 1, 1);
            var b81 = new ImageRWslices8(5, 5, 5, 1, 1, 1);
            var b16 = new ImageRWslices16(5, 5, 5, 1, 1, 1);
            // Going from 3 to 5 voxels per axis places each new sample half way between two old
            // ones.
            ramp.upsampling8(b8, InterpolationType.tricubic);
            ramp.upsampling8_1(b81, InterpolationType.tricubic);
            ramp.upsampling16_tricubic(b16);
            // The midpoint (-p₋₁ + 9p₀ + 9p₁ - p₂)/16, with the edge value repeated, is (0 + 0 +
            // 900 - 200)/16 = 43.75; the 16-bit result rounds this to 44.
            Assert.Equal(new[] { 0, 43, 100, 156, 200 }, Row(x => b8[2, 0, x], 5));   // 43.75 and 156.25 cut to byte
            Assert.Equal(new[] { 0, 4, 10, 15, 20 }, Row(y => b8[2, y, 0], 5));
            // The 8_1 variant gives the same 125 voxels as upsampling8.
            Assert.Equal(Row(i => b8[i / 25, i / 5 % 5, i % 5], 125), Row(i => b81[i / 25, i / 5 % 5, i % 5], 125));
            Assert.Equal(new[] { 0, 44, 100, 156, 200 }, Row(x => b16[2, 0, x], 5));
            // Along z the source is constant: 100 from x 1 plus 10 from y 1.
            Assert.Equal(new[] { 110, 110, 110, 110, 110 }, Row(z => b16[z, 2, 2], 5));

            // a bright plane at x=2: Catmull-Rom undershoots below 0, and 8 bit saturates at 255
            var sp = new ImageRWslices16(4, 4, 4, 1, 1, 1);
            for (int z = 0; z < 4; z++) for (int y = 0; y < 4; y++) sp[z, y, 2] = 1000;
            var sp16 = new ImageRWslices16(7, 7, 7, 1, 1, 1);
            var sp8 = new ImageRWslices8(7, 7, 7, 1, 1, 1);
            sp.upsampling16_tricubic(sp16);
            sp.upsampling8(sp8, InterpolationType.tricubic);
            // The midpoints beside the plane are 9000/16 = 562.5, stored as 562. At x 0.5 the 1000
            // enters with weight -1/16, giving -62.5, which is clamped to 0.
            Assert.Equal(new[] { 0, 0, 0, 562, 1000, 562, 0 }, Row(x => sp16[3, 3, x], 7));
            Assert.Equal(new[] { 0, 0, 0, 255, 255, 255, 0 }, Row(x => sp8[3, 3, x], 7));

            // slice-wise: along z only, x and y kept
            var sl = new ImageRWslices16(2, 3, 4, 1, 1, 1);
            for (int y = 0; y < 3; y++) for (int x = 0; x < 2; x++) sl[2, y, x] = 1000;
            sl[0, 2, 1] = 70;
            var slBig = new ImageRWslices16(2, 3, 7, 1, 1, 1);
            sl.upsampling16_tricubic_slicewiseOnly(slBig);
            Assert.Equal(new[] { 0, 0, 0, 562, 1000, 562, 0 }, Row(z => slBig[z, 1, 0], 7));
            // At (y2, x1) the values along z are 70, 0, 1000, 0. They give (-70 + 9000)/16 = 558
            // at z 1.5, and -27.5 → 0 at z 0.5.
            Assert.Equal(new[] { 70, 0, 0, 558, 1000, 562, 0 }, Row(z => slBig[z, 2, 1], 7));

            // iso resampling to the x voxel size (0.5): z gets 6 slices, y stays as it was
            var c = new ImageRWslices16(2, 2, 3, 0.5, 0.7, 1.0);
            var n8 = new ImageRWslices8(2, 2, 3, 0.5, 0.7, 1.0);
            for (int z = 0; z < 3; z++) { c[z, 0, 0] = 100 + 200 * z; n8[z, 0, 0] = (byte)(10 * (z + 1)); }
            c[0, 1, 1] = 100; c[1, 1, 1] = 300;
            var ci = c.resamplingIso16_CatmullRomSpline();
            var ni = n8.resamplingIso8_NearestNeighbor();
            Assert.Equal(new[] { 0.5, 0.7, 0.5 }, new[] { ci.VoxelSizeX, ci.VoxelSizeY, ci.VoxelSizeZ });
            Assert.Equal(new[] { 2, 2, 6 }, new[] { ni.NrOfVoxelsX, ni.NrOfVoxelsY, ni.NrOfVoxelsZ });
            // Midway between z 0 and z 1: (-100 + 900 + 2700 - 500)/16 = 187.5. The last sample
            // lies past the last slice, and 512 ≈ (-300 + 4500 + 4500 - 500)/16 fits the last
            // slice being repeated.
            Assert.Equal(new[] { 100, 188, 300, 412, 500, 512 }, Row(z => ci[z, 0, 0], 6));
            Assert.Equal(0, ci[5, 1, 1]);   // undershoot past 300 0 0 clamps at 0
            // Nearest neighbour only copies source values, never a blend.
            Assert.Equal(new[] { 10, 10, 20, 30, 30, 30 }, Row(z => ni[z, 0, 0], 6));
        }

        /// <summary>
        /// Mixes a scatter and a photo volume using per-kV weights read from a table file; versions
        /// 0 and 1 expect different stored intercepts.
        /// </summary>
        [Fact]
        public void MonoEnergyMixesScatterAndPhotoWithTheShippedTable()
        {
            string libDir = Path.GetDirectoryName(new Uri(typeof(MonoEnergy).Assembly.CodeBase).LocalPath);   // not the shadow copy
            // The table has to sit beside the test assembly, so the test fails here first if it is
            // absent.
            Assert.True(File.Exists(Path.Combine(libDir, "calc_scatter_and_photo_image_coefs_for_the_mix.m")));
            string cwd = Directory.GetCurrentDirectory();
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            Directory.SetCurrentDirectory(libDir);   // the table is read from the working directory
            try
            {
                // version 0: scatter stored with intercept -2024, photo with -3024; voxel 0 water, voxel 1 scatter 200 HU, photo -200 HU
                var scatter = new ImageRWslices16(2, 1, 1, 1, 1, 1);
                var photo = new ImageRWslices16(2, 1, 1, 1, 1, 1);
                scatter[0, 0, 0] = 2024; photo[0, 0, 0] = 3024;
                scatter[0, 0, 1] = 2224; photo[0, 0, 1] = 2824;
                var mono = MonoEnergy.generateMonoEnergyIm("40", 0, scatter, photo);   // 40 kV: photo .843, scatter .157
                Assert.Equal(-1024, mono.Intercept);
                Assert.Equal(new[] { 1024, 887 }, new[] { mono[0, 0, 0], mono[0, 0, 1] });   // 1200 .157 + 800 .843 - 1000 = -137 HU
                var mono70 = MonoEnergy.generateMonoEnergyIm("70", 0, scatter, photo);   // .5 and .5: -200 and 200 HU cancel
                Assert.Equal(new[] { 1024, 1024 }, new[] { mono70[0, 0, 0], mono70[0, 0, 1] });

                // kV "0" returns a separate volume that holds the photo values and intercept.
                var photoCopy = MonoEnergy.generateMonoEnergyIm("0", 0, scatter, photo);
                Assert.NotSame(photo, photoCopy);
                Assert.Equal(-3024, photoCopy.Intercept);
                Assert.Equal(2824, photoCopy[0, 0, 1]);

                // version 1: both at -1524; noise adds (value - 2048); the given volume is filled in place
                IImageVolume16bitSlices into = new ImageRWslices16(2, 1, 1, 1, 1, 1);
                var given = into;
                var noise = new ImageRWslices16(2, 1, 1, 1, 1, 1);
                noise[0, 0, 0] = 2058; noise[0, 0, 1] = 2048;
                scatter[0, 0, 0] = 1524; photo[0, 0, 0] = 1524;
                MonoEnergy.generateMonoEnergyIm(ref into, "140", 1, scatter, photo, noise);
                Assert.Same(given, into);
                // Water in both inputs is 0 HU, stored as 1024, plus the noise offset 2058 - 2048
                // = 10.
                Assert.Equal(1034, into[0, 0, 0]);
                Assert.Equal(1791, into[0, 0, 1]);   // 1700 .889 + 2300 .111 - 1000 = 767 HU

                Assert.Equal(0, MonoEnergy.generateMonoEnergyIm("75", 0, scatter, photo)[0, 0, 0]);   // kV not in the table: left empty
                // A null scatter volume yields null.
                Assert.Null(MonoEnergy.generateMonoEnergyIm("40", 0, null, photo));

                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // decimal comma; the table has dots
                // The result is the same 887 as under the previous culture.
                Assert.Equal(887, MonoEnergy.generateMonoEnergyIm("40", 0, scatter, photo)[0, 0, 1]);
            }
            finally
            {
                // Culture and working directory are restored even when an assertion throws.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
