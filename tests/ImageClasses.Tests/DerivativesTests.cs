using System;
using Xunit;
using Geometry;
using ImageClasses;

namespace ImageClasses.Tests
{
    public class DerivativesTests
    {
        // n x n x n volume, f given relative to the centre voxel (n/2, n/2, n/2)
        static ImageRWslices16 Centred(int n, Func<int, int, int, int> f, double vx = 1, double vy = 1, double vz = 1)
        {
            var im = new ImageRWslices16(n, n, n, vx, vy, vz);
            for (int z = 0; z < n; z++)
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        im[z, y, x] = f(x - n / 2, y - n / 2, z - n / 2);
            return im;
        }

        static void Near(double[] expected, double[] actual, int digits)
        {
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], digits);
        }

        static void Vec(double x, double y, double z, DoubleVector3D v)
        {
            Assert.Equal(new[] { x, y, z }, new[] { v.x, v.y, v.z });
        }

        [Fact]
        public void GradientsAtVoxelOfRampFollowStepsClampsAndVoxelSizes()
        {
            // f = 100 + 10x + 20y + 30z (voxel indices), voxels 0.5 x 1 x 2 mm; f(3,3,3) = 280
            var ramp = Centred(7, (x, y, z) => 280 + 10 * x + 20 * y + 30 * z, 0.5, 1, 2);
            var p = new IntPoint3D(3, 3, 3);

            // Voxel sizes are ignored here: x steps 0.5 mm yet gives 290 - 270 = 20.
            Vec(20, 40, 60, ramp.gradientSimple(p));                     // central differences, not halved
            Vec(0, 40, 60, ramp.gradientSimple(new IntPoint3D(0, 3, 3)));  // only the axis at the border is zeroed
            Vec(20, 40, 60, ramp.GetGradVectorSimple(p));
            Vec(20, 40, 60, ramp.GetGradVectorSimple(3, 3, 3));
            Vec(0, 0, 0, ramp.GetGradVectorSimple(0, 3, 3));                // border: all zero

            // neighbours x: 270/290, y: 260/300, z: 250/310
            Vec(20, 35, 40, ramp.gradientSimpleClamped(p, 255, 295));
            // Only the upper limit applies here: z keeps 250, so 295 - 250 = 45.
            Vec(20, 35, 45, ramp.GetGradVectorSimpleClamped(3, 3, 3, 295));
            // The centre 280 stays under 295, giving x 290 - 280, y 295 - 280, z 295 - 280.
            Vec(10, 15, 15, ramp.GradVectorOneSided(3, 3, 3, 295));        // forward differences from the clamped centre
            // clamped at 250 the largest gradient is that of the neighbour below (f = 250)
            Vec(10, 20, 30, ramp.GetMaxGradVectorSimpleClamped(3, 3, 3, 250));

            // directional differences over +-r mm: 1 mm in x is 2 voxels, 2 mm in z is 1 voxel
            Assert.Equal(40, ramp.gradientDirectional(p, new DoubleVector3D(1, 0, 0), 1));
            Assert.Equal(60, ramp.gradientDirectional(p, new DoubleVector3D(0, 0, 1), 2));
            // along the normalized gradient (1,2,3)/sqrt14: 2 * (20 nx + 20 ny + 15 nz) = 210/sqrt14 per mm
            Assert.InRange(ramp.gradientLong(p, 1), 210 / Math.Sqrt(14) - 1, 210 / Math.Sqrt(14) + 1);
        }

        [Fact]
        public void NonMaxSuppressionKeepsOnlyTheSteepestVoxelAcrossAnEdge()
        {
            int[] profile = { 0, 0, 100, 400, 700, 800, 800 };
            var edge = Centred(7, (x, y, z) => profile[x + 3]);
            // Central differences across the profile are 400, 600, 400 at x 2, 3, 4, and only the
            // strict maximum 600 survives.
            Assert.Equal(600, edge.GetGradMagNonMaxSuppressed(new IntPoint3D(3, 3, 3)));
            Assert.Equal(0, edge.GetGradMagNonMaxSuppressed(2, 3, 3));
            Assert.Equal(0, edge.GetGradMagNonMaxSuppressed(4, 3, 3));
            Assert.Equal(0, edge.GetGradMagNonMaxSuppressed(3, 3, 3, 600));   // not above minGradMag

            // a plain ramp has equal neighbours: no maximum anywhere
            var ramp = Centred(7, (x, y, z) => 500 + 10 * x);
            Assert.Equal(0, ramp.GetGradMagNonMaxSuppressed(3, 3, 3));
        }

        [Fact]
        public void LaplaciansOfTubeMatchSecondDifferences()
        {
            // bright tube along z: f = 2000 - 30 (x^2 + y^2); d2f/dx2 = d2f/dy2 = -60, d2f/dz2 = 0
            var tube = Centred(7, (x, y, z) => 2000 - 30 * (x * x + y * y));
            var p = new IntPoint3D(3, 3, 3);

            Assert.Equal(-20, tube.GetLaplaceSimple(p));                    // (4*1970 + 2*2000)/6 - 2000
            Assert.Equal(0, tube.GetLaplaceSimple(0, 3, 3));
            Assert.Equal(-10, tube.GetLaplaceSimpleClamped(p, 1985));       // centre and z neighbours clamped to 1985
            Assert.Equal(-20, tube.GetLaplaceSimpleClamped(3, 3, 3, 5000));

            // This is the mean of the two neighbours along the direction minus the centre: (1970 +
            // 1970) / 2 - 2000 = -30. Along z the neighbours equal the centre.
            Assert.Equal(-30, tube.LaplaceDirectional(3, 3, 3, new DoubleVector3D(1, 0, 0)));
            Assert.Equal(0, tube.LaplaceDirectional(3, 3, 3, new DoubleVector3D(0, 0, 1)));
            // The centre clamps to 1985 and the neighbours stay 1970, giving -15.
            Assert.Equal(-15, tube.LaplaceDirectionalClamped(3, 3, 3, new DoubleVector3D(0, 1, 0), 1985));

            // a line along z compares with its y neighbours (-30 at every sample); a line along y with its z neighbours
            Assert.Equal(-30, tube.LaplaceLine(3, 3, 3, new DoubleVector3D(0, 0, 1), 2, 5000));
            Assert.Equal(0, tube.LaplaceLine(3, 3, 3, new DoubleVector3D(0, 1, 0), 2, 5000));
        }

        [Fact]
        public void LineLaplaciansFindBrightPlanesNotBrightLines()
        {
            var axial = Centred(9, (x, y, z) => z == 0 ? 1000 : 0);
            var coronal = Centred(9, (x, y, z) => y == 0 ? 1000 : 0);
            var line = Centred(9, (x, y, z) => y == 0 && z == 0 ? 1000 : 0);
            var alongY = new DoubleVector3D(0, 1, 0);

            Assert.Equal(-1000, axial.LaplaceLine(4, 4, 4, alongY, 2, 5000));
            Assert.Equal(-1000, axial.LaplaceLineMedian(4, 4, 4, alongY, 2, 5000));
            // The max-of-angles form reports the bright plane as +1000, the opposite sign of
            // LaplaceLine.
            Assert.Equal(1000, axial.LaplaceLineMaxOfAngles(4, 4, 4, 2, 4, 5000));
            // Clamping at 600 caps the centre, and so the result, at 600.
            Assert.Equal(600, axial.LaplaceLineMaxOfAngles(4, 4, 4, 2, 4, 600));
            Assert.Equal(1000, coronal.LaplaceLineMaxOfAngles(4, 4, 4, 2, 4, 5000));   // found by the line along z

            // a bright line crosses the sampled line once: the mean sees it (-1000/5), the median does not
            Assert.Equal(-200, line.LaplaceLine(4, 4, 4, alongY, 2, 5000));
            Assert.Equal(0, line.LaplaceLineMedian(4, 4, 4, alongY, 2, 5000));
        }

        [Fact]
        public void HesseEigenvaluesOfQuadraticsAndNormalOfObliquePlate()
        {
            var c = new IntPoint3D(5, 5, 5);
            // Hessian [[4,2,0],[2,4,0],[0,0,10]]: eigenvalues 10, 6, 2; both methods return 4x (steps of 2 voxels)
            var q = Centred(11, (x, y, z) => 1000 + 2 * x * x + 2 * x * y + 2 * y * y + 5 * z * z);
            // In the fourth slot is the root of the summed squares. In the fifth slot the simple
            // form returns the trace 40 + 24 + 8 = 72, and the other form returns 0.
            Near(new[] { 40, 24, 8, Math.Sqrt(1600 + 576 + 64), 72 }, q.HesseEigenvaluesClampCubicSimple(c, 65535), 6);
            Near(new[] { 40, 24, 8, Math.Sqrt(1600 + 576 + 64), 0 }, q.HesseEigenvaluesClampCubic(c, 65535, 0), 6);
            Assert.Equal(new double[5], q.HesseEigenvaluesClampCubic(c, 65535, 72));          // |Laplacian| <= minLap
            // x 1 lacks the 2-voxel margin on its low side, so all five values are 0.
            Assert.Equal(new double[5], q.HesseEigenvaluesClampCubicSimple(new IntPoint3D(1, 5, 5), 65535));

            // anisotropic voxels: second differences are taken per mm
            var qa = Centred(11, (x, y, z) => 1000 + 2 * x * x + 2 * x * y + 2 * y * y + 5 * z * z, 2, 2, 2);
            // With 2 mm voxels each value is the 1 mm one divided by 2 squared, so 40 becomes 10.
            Near(new double[] { 10, 6, 2 }, qa.HesseEigenvaluesClampCubic(c, 65535, 0), 6);

            // plate across z, bent along the diagonal: f = 5000 - 20 (x-y)^2 - 70 z^2
            // Hessian eigenvalues -140 (z), -80 ((1,-1,0)), 0: the z one is 1.75x larger, so the normal is z
            var plate = Centred(11, (x, y, z) => 5000 - 20 * (x - y) * (x - y) - 70 * z * z);
            DoubleVector3D n = plate.getHesseNormal(c, 65535);
            Assert.Equal(1.0, Math.Abs(n.z), 9);
            Assert.Equal(0.0, n.x, 9);
            Assert.Equal(0.0, n.y, 9);
        }

        [Fact]
        public void Hesse2DEigenvaluesInAxialAndSagittalPlanes()
        {
            // f = 10 (x+y)^2: axial Hessian 20 [[1,1],[1,1]] -> (40, 0), sagittal (y,z) -> (20, 0); 4x scale
            var xy = Centred(11, (x, y, z) => 10 * (x + y) * (x + y));
            Assert.Equal(new double[] { 160, 0 }, xy.Hesse2DAxClampedHighLow(5, 5, 5, 0, 65535));
            Assert.Equal(new double[] { 80, 0 }, xy.Hesse2DSagClampedHighLow(5, 5, 5, 0, 65535));

            var tube = Centred(11, (x, y, z) => 5000 - 10 * (x * x + y * y));
            Assert.Equal(new double[] { -80, -80 }, tube.Hesse2DAxClampedHighLow(5, 5, 5, 0, 65535));
            Assert.Equal(new double[] { -80, 0 }, tube.Hesse2DSagClampedHighLow(5, 5, 5, 0, 65535));
            // The centre 5000 clamps to 4990 and the +-2 neighbours are 4960: 4960 + 4960 - 2 *
            // 4990 = -60.
            Assert.Equal(new double[] { -60, -60 }, tube.Hesse2DAxClampedHighLow(5, 5, 5, 0, 4990));    // centre clamped
            // The +-2 neighbours 4960 rise to 4970: 2 * 4970 - 2 * 5000 = -60.
            Assert.Equal(new double[] { -60, -60 }, tube.Hesse2DAxClampedHighLow(5, 5, 5, 4970, 65535)); // +-2 clamped up
            // Both forms need 2 voxels on each side within their plane. x 1 fails the axial one,
            // and z 9 (z + 2 = 11) fails the sagittal one.
            Assert.Equal(new double[2], tube.Hesse2DAxClampedHighLow(1, 5, 5, 0, 65535));
            Assert.Equal(new double[2], tube.Hesse2DSagClampedHighLow(5, 5, 9, 0, 65535));
        }

        [Fact]
        public void IsophoteCurvaturesOfSphereTubesAndEllipticCylinder()
        {
            // values = { 2|grad f|, k1 * |2 lap f|, k2 * |2 lap f| } (k: principal curvatures, negative for bright);
            // the Directional form returns k * 2|grad f| * |2 lap f| for the normal it is given.
            const int hi = 65535;
            var sphere = Centred(11, (x, y, z) => 5000 - 10 * (x * x + y * y + z * z));   // |2 lap f| = 120
            var onAxis = new IntPoint3D(7, 5, 5);                                          // r = 2, 2|grad f| = 80
            // At r 2 the gradient is 20 r = 40 and the Laplacian is -60, so k = -1/2 gives -0.5 *
            // 120 = -60.
            Near(new double[] { 80, -60, -60 }, sphere.isophoteCurvatureFrobenius(onAxis, hi, 1), 6);
            Near(new double[] { 80, -60, -60 }, sphere.isophoteCurvatureFrobenius_origSlow(onAxis, hi, 1), 6);
            // With the normal along x: -0.5 * 80 * 120 = -4800, and the first value is then 0.
            Near(new double[] { 0, -4800, -4800 }, sphere.isophoteCurvatureDirectional(onAxis, hi, new DoubleVector3D(1, 0, 0)), 6);
            Assert.Equal(new double[3], sphere.isophoteCurvatureFrobenius(onAxis, hi, 81));   // gradient below minGradMag
            // x 9 needs x + 2 = 11, which is outside the 11-voxel volume, so all values are zero.
            Assert.Equal(new double[3], sphere.isophoteCurvatureFrobenius_origSlow(new IntPoint3D(9, 5, 5), hi, 1));

            // tube along the diagonal (1,1,0): f = 5000 - 20 rho^2, at rho = sqrt2 k = (-1/sqrt2, 0), |2 lap f| = 160
            var diag = Centred(11, (x, y, z) => 5000 - 10 * ((x - y) * (x - y) + 2 * z * z));
            var pd = new IntPoint3D(6, 4, 5);
            double kd = -160 / Math.Sqrt(2);
            Near(new[] { 80 * Math.Sqrt(2), kd, 0 }, diag.isophoteCurvatureFrobenius(pd, hi, 1), 6);
            Near(new[] { 80 * Math.Sqrt(2), kd, 0 }, diag.isophoteCurvatureFrobenius_origSlow(pd, hi, 1), 6);
            Near(new[] { 0, kd * 80 * Math.Sqrt(2), 0 }, diag.isophoteCurvatureDirectional(pd, hi, new DoubleVector3D(1, -1, 0) / Math.Sqrt(2)), 6);

            // elliptic cylinder x^2 + 4y^2 = 8 at (2,1): k = (2*64 + 8*16) / 80^1.5, other 0; |2 lap f| = 200
            var ell = Centred(11, (x, y, z) => 5000 - 10 * (x * x + 4 * y * y));
            var pe = new IntPoint3D(7, 6, 5);
            double ke = -256 / Math.Pow(80, 1.5) * 200, g2 = 20 * Math.Sqrt(80);
            Near(new[] { g2, ke, 0 }, ell.isophoteCurvatureFrobenius(pe, hi, 1), 6);
            Near(new[] { g2, ke, 0 }, ell.isophoteCurvatureFrobenius_origSlow(pe, hi, 1), 6);
            Near(new[] { 0, ke * g2, 0 }, ell.isophoteCurvatureDirectional(pe, hi, new DoubleVector3D(1, 2, 0) / Math.Sqrt(5)), 6);
        }

        [Fact]
        public void EigenvalueToolsOnSymmetricMatrices()
        {
            // eigenvalues 5, 3, 1: the depressed cubic has q = 0
            Near(new double[] { 5, 3, 1 }, ImageVolumeUtilities.pfh_cl_eigenVec3D(new double[,] { { 2, 1, 0 }, { 1, 2, 0 }, { 0, 0, 5 } }), 9);
            // double eigenvalue: 3, 1, 1
            Near(new double[] { 3, 1, 1 }, ImageVolumeUtilities.pfh_cl_eigenVec3D(new double[,] { { 2, 1, 0 }, { 1, 2, 0 }, { 0, 0, 1 } }), 6);

            // Arguments read as the upper triangle a11, a12, a13, a22, a23, a33 of the first
            // matrix above, checked to 4 digits.
            Near(new double[] { 5, 3, 1 }, ImageVolumeUtilities.eigenValuesNewtonRaphson(2, 1, 0, 2, 0, 5), 4);
            // This is the matrix [[0,-3,-1],[-3,-2,3],[-1,3,0]]: trace -2 = -5 + 4 - 1.
            Near(new double[] { -5, 4, -1 }, ImageVolumeUtilities.eigenValuesNewtonRaphson(0, -3, -1, -2, 3, 0), 9);   // needs Newton steps

            var ev = new double[] { 0.5, 2, -3 };   // needs all three swaps
            // Eigenvalues are ordered by decreasing magnitude with their signs kept (3, 2, 0.5).
            // The Newton results above follow the same order.
            ImageVolumeUtilities.orderEigenvalues(ev);
            Assert.Equal(new double[] { -3, 2, 0.5 }, ev);
        }

        [Fact]
        public void ImageRWGradientsAndLaplaceOnRgbVolume()
        {
            // ImageRWslices24 reads a red-only voxel as 10 * red; f = 10 (10 + x + 2y + 3z), voxels 0.5 x 1 x 2 mm
            var im = new ImageRWslices24(7, 7, 7, 0.5, 1, 2);
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                        im.SetVoxel(x, y, z, 10 + x + 2 * y + 3 * z);
            var p = new IntPoint3D(3, 3, 3);

            DoublePoint3D g = im.gradient(p);   // central difference divided by one voxel size
            // x is 20 / 0.5 mm, y is 40 / 1 mm, z is 60 / 2 mm. GetGradVectorSimple below keeps
            // the raw differences 20, 40, 60.
            Assert.Equal(new double[] { 40, 40, 30 }, new[] { g.x, g.y, g.z });
            g = im.gradient(new IntPoint3D(0, 3, 3));
            Assert.Equal(new double[] { 0, 40, 30 }, new[] { g.x, g.y, g.z });
            g = im.gradient(new DoublePoint3D(2.5, 3.5, 3));   // interpolated
            Assert.Equal(new double[] { 40, 40, 30 }, new[] { g.x, g.y, g.z });
            // sqrt(40² + 40² + 30²) = sqrt 4100.
            Assert.Equal(Math.Sqrt(4100), im.gradientMag(new DoublePoint3D(3, 3, 3)), 9);
            Assert.Equal(Math.Sqrt(4100), im.gradientMag(new DoublePoint3D(5, 5, 5)), 9);   // p + 1 on the last plane
            Vec(20, 40, 60, im.GetGradVectorSimple(3, 3, 3));
            Vec(20, 40, 60, im.GetGradVectorSimple(new DoublePoint3D(2.5, 3.5, 3)));
            Vec(0, 0, 0, im.GetGradVectorSimple(0, 3, 3));

            var tube = new ImageRWslices24(7, 7, 7, 1, 1, 1);
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                        tube.SetVoxel(x, y, z, 200 - 6 * ((x - 3) * (x - 3) + (y - 3) * (y - 3)));
            Assert.Equal(-40, tube.GetLaplaceSimple(p));   // (4*1940 + 2*2000)/6 - 2000
            Assert.Equal(0, tube.GetLaplaceSimple(0, 3, 3));
        }

        [Fact]
        public void MeanShiftMovesToTheMeanOfSimilarNeighbours()
        {
            // left part (x < 3) reads 100, right part 500, one odd voxel of 130 at the border
            var im = new ImageRWslices24(7, 7, 7, 1, 1, 1);
            for (int z = 0; z < 7; z++)
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                        im.SetVoxel(x, y, z, x < 3 ? 10 : 50);
            im.SetVoxel(3, 3, 3, 13);
            var odd = new IntPoint3D(3, 3, 3);

            // window +-50: step 1 takes the nine 100s and itself (mean 103) and moves to x = 2;
            // step 2 there takes eighteen 100s and the 130 (1930/19 -> 102) and stays
            Assert.Equal(102, im.meanShiftFilter26(odd, 100, 10));
            // 9530 / 27 = 352.96, so the result is rounded, not truncated.
            Assert.Equal(353, im.meanShiftFilter26(odd, 1000, 10));   // all 26 neighbours and itself: 9530/27
            Assert.Equal(130, im.meanShiftFilter26(odd, 10, 10));     // no similar neighbour
            Assert.Equal(130, im.meanShiftFilter26(odd, 100, 0));     // no iteration
            Assert.Equal(500, im.meanShiftFilter26(new IntPoint3D(4, 3, 3), 100, 10));
            Assert.Equal(100, im.meanShiftFilter26(new IntPoint3D(0, 0, 0), 100, 10));   // corner: clipped window
        }
    }
}
