/*
 * Builds volumes and reads them back. A 16-bit volume is written as ICS and reloaded with its
 * sizes, spacing, intercept and values, and a float ICS is opened as a 16-bit volume. It also
 * covers interpolated reads in every interpolation mode, the Hesse normal of a thin plane, and 3-D
 * connected components.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Geometry;
using ImageClasses;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class BuildTests
    {
        [Fact]
        public void WriteIdsImage16IsReadBackByFileConstructor()
        {
            var im = new ImageRWslices16(5, 4, 3, 0.75, 0.5, 2.5);
            im.Intercept = -1024;
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 5; x++)
                        im[z, y, x] = 100 * z + 10 * y + x + 900;
            string name = TempBase("vol16");
            im.WriteIdsImage(name);

            // Each axis has its own count and spacing, so a swapped axis would show. back[2, 3, 4]
            // is 200 + 30 + 4 + 900 = 1134. The name is given with .ics appended here but bare in
            // the float test.
            var back = new ImageRWslices16(name + ".ics");
            Assert.Equal(new[] { 5, 4, 3 }, new[] { back.NrOfVoxelsX, back.NrOfVoxelsY, back.NrOfVoxelsZ });
            Assert.Equal(new[] { 0.75, 0.5, 2.5 }, new[] { back.VoxelSizeX, back.VoxelSizeY, back.VoxelSizeZ });
            Assert.Equal(-1024, back.Intercept);
            Assert.Equal(1134, back[2, 3, 4]);
            Assert.Equal(900, back[0, 0, 0]);
        }

        [Fact]
        public void Float32IcsOpensAsSixteenBitVolume()
        {
            var f = new ImageRWfloatSlices(3, 2, 2, 1.5, 1.5, 3.0);
            f[0, 0, 0] = 12.4f;
            f[1, 1, 2] = 2047.6f;
            f[1, 0, 1] = -5f;
            string name = TempBase("float32");
            f.WriteIdsImageFloat(name);

            // The reads round to the nearest integer (12.4 gives 12, 2047.6 gives 2048), and -5
            // becomes 0.
            var im = new ImageRWslices16(name);
            Assert.Equal(new[] { 3, 2, 2 }, new[] { im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ });
            Assert.Equal(3.0, im.VoxelSizeZ);
            Assert.Equal(12, im[0, 0, 0]);
            Assert.Equal(2048, im[1, 1, 2]);
            Assert.Equal(0, im[1, 0, 1]);
        }

        [Fact]
        public void InterpolatedSampleInEveryModeIsExactOnRampAndAtVoxelCentres()
        {
            var ramp = new ImageRWslices16(6, 6, 6, 1, 1, 1);
            var noise = new ImageRWslices16(6, 6, 6, 1, 1, 1);
            // A fixed seed keeps the noise, and so the result, repeatable.
            var rnd = new Random(3);
            for (int z = 0; z < 6; z++)
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 6; x++)
                    {
                        ramp[z, y, x] = 100 + 10 * x + 20 * y + 30 * z;
                        noise[z, y, x] = rnd.Next(0, 4000);
                    }
            foreach (InterpolationType mode in Enum.GetValues(typeof(InterpolationType)))
            {
                ramp.interpolationMode = mode;
                noise.interpolationMode = mode;
                // At whole coordinates every mode must return the stored voxel, even on random
                // data.
                Assert.Equal(noise[3, 2, 1], noise[3.0, 2.0, 1.0]);
                Assert.Equal(noise[2, 4, 3], noise[2.0, 4.0, 3.0]);
                // Nearest neighbour cannot follow a ramp between voxels. The other modes must give
                // 100 + 25 + 45 + 75 = 245.
                if (mode != InterpolationType.nearestNeighbor)
                    Assert.Equal(100 + 25 + 45 + 75, ramp[2.5, 2.25, 2.5]);
            }
        }

        [Fact]
        public void HesseNormalOfDiagonalPlaneIsItsNormal()
        {
            var im = new ImageRWslices16(7, 7, 7, 1, 1, 1);
            for (int z = 0; z < 7; z++)
                for (int i = 0; i < 7; i++)
                    im[z, i, i] = 1000;   // plane x == y

            // A one-voxel plane x = y through all slices. Its normal is ±(1, -1, 0) / sqrt 2 with
            // no fixed sign, hence the absolute value and n.y = -n.x.
            DoubleVector3D n = im.getHesseNormal(new IntPoint3D(3, 3, 3), 2000);
            Assert.Equal(1.0, n.Length(), 6);
            Assert.Equal(1.0 / Math.Sqrt(2), Math.Abs(n.x), 6);
            Assert.Equal(-n.x, n.y, 6);
            Assert.Equal(0.0, n.z, 6);

            Assert.Equal(0.0, im.getHesseNormal(new IntPoint3D(3, 1, 3), 2000).Length());   // off the plane: no normal
        }

        [Fact]
        public void ConnectedComponents3DJoinsLateMeetingArmsAndSeparatesBlobs()
        {
            var im = new ImageRWslices8(7, 8, 8, 1, 1, 1);
            // two blobs
            im[1, 1, 1] = 1; im[1, 1, 2] = 1; im[2, 1, 1] = 1;
            im[5, 5, 5] = 2; im[5, 6, 5] = 2;
            // Labels 1 and 2 form separate blobs of 3 and 2 voxels, checked as sorted sizes.
            var comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(im, 5);
            Assert.Equal(new[] { 2, 3 }, comps.Select(c => c.Count).OrderBy(c => c));

            // U-shaped blob in slice 4: two arms along y joined in the last row only
            var u = new ImageRWslices8(7, 8, 8, 1, 1, 1);
            // Arms of 6 voxels each at x = 1 and x = 5. Row y = 6 adds 5 voxels, including both
            // arm ends, and is their only link.
            for (int y = 0; y < 6; y++) { u[4, y, 1] = 1; u[4, y, 5] = 1; }
            for (int x = 1; x <= 5; x++) u[4, 6, x] = 1;
            u[3, 0, 5] = 1;   // and one voxel below an arm's start
            comps = ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(u, 5);
            Assert.Single(comps);
            // 18 voxels in one component show that both arms and the voxel below the x = 5 arm
            // were joined.
            Assert.Equal(6 + 6 + 5 + 1, comps[0].Count);
            // With 0 as the second argument, the same volume yields no component.
            Assert.Empty(ConnectedComponentAnalysis.doConnectedComponentAnalysis3D(u, 0));
        }
    }
}
