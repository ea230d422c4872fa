/*
 * Checks how volumes become bitmaps and how bitmaps become volumes. It covers one slice under
 * level and window, a bitmap read as a volume with its grey in every slice, maximum-intensity
 * projections, a three-slice colour volume, and joining and mirroring bitmaps. It also covers the
 * lung-lobe key images, which pick or centre a slice, resample 2 mm z to square pixels and colour
 * the voxels on lobe borders. Most expected greys are worked by hand from the ramp 100 z + 10 y +
 * x and grey = 255 v / 400, with the fraction dropped.
 */
using System;
using System.Drawing;
using Xunit;
using ImageClasses;

namespace ImageClasses.Tests
{
    public class BitmapKeyImageTests
    {
        static void Px(Bitmap bmp, int x, int y, int r, int g, int b)
        {
            // Compares packed ARGB values, so the pixel must also be fully opaque.
            Assert.Equal(Color.FromArgb(255, r, g, b).ToArgb(), bmp.GetPixel(x, y).ToArgb());
        }

        static void Grey(Bitmap bmp, int x, int y, int v)
        {
            Px(bmp, x, y, v, v, v);
        }

        // volume 5 x 4 x 3, voxels 1 x 1 x 2 mm (iso height of a side view: 6 rows), value 100 z + 10 y + x
        static ImageRWslices16 Ramp()
        {
            // The constructor takes voxel counts x, y, z and then voxel sizes x, y, z, while the
            // indexer takes [z, y, x].
            var im = new ImageRWslices16(5, 4, 3, 1, 1, 2);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 5; x++)
                        im[z, y, x] = 100 * z + 10 * y + x;
            return im;
        }

        [Fact]
        public void SliceToBitmapAppliesLevelAndWindow()
        {
            var im = new ImageRWslices16(4, 3, 2, 1, 1, 1);
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 4; x++)
                    im[1, y, x] = 1000 + 100 * x + y;
            Bitmap b = im.toBitmap(1, 1100, 400);   // 128 + 127 (v - level) / (window / 2), clamped to 0..255
            Assert.Equal(new Size(4, 3), b.Size);
            // Pixel (x, y) is voxel (x, y) of slice 1. (0, 0) is v 1000: 128 - 63.5 = 64.5, shown
            // as 65. (2, 1) is 1201, which gives 192.1. (3, 2) is 1302, above 255 and clamped.
            Grey(b, 0, 0, 65);
            Grey(b, 1, 2, 129);
            Grey(b, 2, 1, 192);
            Grey(b, 3, 2, 255);
            // With level 2000 the same voxel, 1300, lies far below the window and clamps to 0.
            Grey(im.toBitmap(1, 2000, 400), 3, 0, 0);

            var rgb = new ImageRWslices24(4, 1, 2, 1, 1, 1);   // ImageRW.toBitmap; GetVoxel gives 10 x the red byte here
            rgb.SetVoxel(0, 0, 1, 50);
            rgb.SetVoxel(1, 0, 1, 100);
            rgb.SetVoxel(2, 0, 1, 110);
            rgb.SetVoxel(3, 0, 1, 200);
            Bitmap c = rgb.toBitmap(1, 1000, 400);
            // SetVoxel takes x, y, z and a red value. 110 reads as 1100, which gives 128 + 63.5 =
            // 191.5 and is shown as 191, while the 16-bit path above showed 64.5 as 65.
            Grey(c, 0, 0, 0);
            Grey(c, 1, 0, 128);
            Grey(c, 2, 0, 191);
            Grey(c, 3, 0, 255);
        }

        [Fact]
        public void BitmapBecomesVolumeWithItsGreyInEverySlice()
        {
            var bmp = new Bitmap(3, 2);
            bmp.SetPixel(0, 0, Color.FromArgb(30, 60, 90));
            bmp.SetPixel(1, 0, Color.FromArgb(10, 0, 0));
            bmp.SetPixel(2, 1, Color.White);
            // The second argument is the slice count. Each expected grey is the integer mean of
            // red, green and blue: (30 + 60 + 90) / 3 = 60 and 10 / 3 gives 3. A pixel never set
            // reads 0.
            var v = new ImageRWslices16(bmp, 3);
            Assert.Equal(new[] { 3, 2, 3 }, new[] { v.NrOfVoxelsX, v.NrOfVoxelsY, v.NrOfVoxelsZ });
            for (int z = 0; z < 3; z++)
            {
                Assert.Equal(60, v[z, 0, 0]);
                Assert.Equal(3, v[z, 0, 1]);
                Assert.Equal(255, v[z, 1, 2]);
                Assert.Equal(0, v[z, 1, 0]);
            }
        }

        [Fact]
        public void MipImageShowsZDownwardsAndColourMipCombineFlip()
        {
            var mip = new ImageRWslices16(4, 1, 3, 1, 1, 1);   // a projection along y: x by z
            mip[0, 0, 0] = 5;
            mip[1, 0, 1] = 2;
            mip[2, 0, 3] = 5;
            Bitmap m = KeyImageGenerator.MIPImage2BMP(mip);   // level 0, window 10
            Assert.Equal(new Size(4, 3), m.Size);
            // Bitmap row is z. 128 + 127 v / 5 gives 255 for v 5, 178.8 shown as 178 for v 2, and
            // 128 for empty voxels.
            Grey(m, 0, 0, 255);
            Grey(m, 1, 1, 178);
            Grey(m, 3, 2, 255);
            Grey(m, 3, 0, 128);

            var col = new ImageRWslices8(3, 2, 3, 1, 1, 1);   // slices 0, 1, 2 are blue, green, red
            col[0, 0, 0] = 10; col[1, 0, 0] = 20; col[2, 0, 0] = 30;
            col[2, 1, 2] = 200;
            Bitmap c = KeyImageGenerator.makeBitmapFromColorMIP(col);
            // Pixel (x, y) takes red from slice 2, green from slice 1 and blue from slice 0.
            Px(c, 0, 0, 30, 20, 10);
            Px(c, 2, 1, 200, 0, 0);
            Px(c, 1, 0, 0, 0, 0);

            var a = new Bitmap(2, 2);
            a.SetPixel(0, 0, Color.Red);
            a.SetPixel(1, 1, Color.Blue);
            var b = new Bitmap(1, 2);
            b.SetPixel(0, 1, Color.Lime);
            Bitmap t = KeyImageGenerator.combineBitmaps(a, b);
            // The width is the sum of both widths, with the second bitmap placed from x = 2. Its
            // unset pixel stays transparent.
            Assert.Equal(new Size(3, 2), t.Size);
            Assert.Equal(Color.Red.ToArgb(), t.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), t.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), t.GetPixel(2, 1).ToArgb());
            Assert.Equal(0, t.GetPixel(2, 0).A);
            // Mirrors left to right: red moves from (0, 0) to (1, 0) and blue from (1, 1) to (0,
            // 1).
            Bitmap f = KeyImageGenerator.flipBitmap(a);
            Assert.Equal(Color.Red.ToArgb(), f.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), f.GetPixel(0, 1).ToArgb());
            Assert.Equal(0, f.GetPixel(0, 0).A);
        }

        [Fact]
        public void MaxSliceSagittalImagesTakeTheFullestSliceAndMarkLobeBorders()
        {
            var im = Ramp();
            var lab = new ImageRWslices8(5, 4, 3, 1, 1, 2);
            // Right-lobe labels 4, 6 and 7 fill every voxel of column x = 3, against one stray 4
            // at x = 4, so x = 3 is the fullest right slice. x = 1 wins for labels 3 and 5 in the
            // same way.
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 4; y++)
                {
                    lab[z, y, 3] = (byte)(y < 1 ? 4 : y < 2 ? 6 : 7);   // right lobes
                    lab[z, y, 1] = (byte)(z < 1 ? 3 : 5);                 // left lobes
                }
            lab[0, 0, 4] = 4;
            lab[0, 0, 0] = 3;

            // level 200 window 400: grey = 255 v / 400; rows from the top: z = 2.5 (as 2), 2, 1.5, 1, 0.5, 0
            Bitmap r = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalRight(im, lab, 200, 400, true);
            // 4 pixels for y and 6 rows for 3 slices of 2 mm. Row 4 lies between z 0 (v 33) and z
            // 1 (v 133), so v is 83 and the grey is 52.9, shown as 52.
            Assert.Equal(new Size(4, 6), r.Size);
            Grey(r, 3, 4, 52);             // x = 3, y = 3, z 0.5: v 83
            Grey(r, 3, 0, 148);            // v 233
            // A border pixel keeps its grey in two channels and sets the third to 255. Here y = 0,
            // z = 0 is v 3, grey 1, with label 4 beside label 6 at y = 1.
            Px(r, 0, 5, 1, 1, 255);        // 4 | 6 border: blue
            // Row 2 is z 1.5, where v 153 gives 97.5, shown as 97, so interpolated rows are marked
            // too.
            Px(r, 0, 2, 97, 97, 255);
            Px(r, 1, 2, 255, 100, 100);    // 6 | 7 border: red, grey part at most 100
            Grey(r, 2, 2, 110);            // inside 7
            // Without marking, the same pixel shows its plain grey, v 163 giving 103, which the
            // marked image caps at 100.
            Grey(KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalRight(im, lab, 200, 400, false), 1, 2, 103);

            Bitmap l = KeyImageGenerator.makeKeyLungLobeImMaxSliceSagittalLeft(im, lab, 200, 400, true);
            // At (2, 4), that is y 2 and z 0.5, v 71 gives 45.
            Px(l, 0, 5, 0, 255, 0);        // x = 1: 3 | 5 border between z 0 and 1: green
            Px(l, 2, 4, 45, 255, 45);
            // Row 3 is z 1, inside label 5, so v 121 stays plain grey 77.
            Grey(l, 2, 3, 77);
        }

        [Fact]
        public void MaxSliceCoronalTakesTheSliceWithMostOfEachRightLobe()
        {
            var im = Ramp();
            var lab = new ImageRWslices8(5, 4, 3, 1, 1, 2);
            for (int z = 0; z < 3; z++)
            {
                lab[z, 2, 0] = 4; lab[z, 2, 1] = 4; lab[z, 2, 2] = 6; lab[z, 2, 3] = 7; lab[z, 2, 4] = 7;
                lab[z, 1, 0] = 3; lab[z, 1, 1] = 5;
            }
            // In every slice, labels 4, 6 and 7 at y = 2 outnumber the single voxel of each at y =
            // 3 in slice 0, so y = 2 is chosen.
            lab[0, 3, 0] = 4; lab[0, 3, 1] = 6; lab[0, 3, 2] = 7;

            Bitmap c = KeyImageGenerator.makeKeyImMaxSliceCoronal(im, lab, 200, 400);
            Assert.Equal(new Size(5, 6), c.Size);
            Grey(c, 0, 5, 12);             // y = 2: v 20
            Px(c, 1, 5, 13, 13, 255);      // 4 | 6: blue
            Px(c, 2, 5, 255, 14, 14);      // 6 | 7: red
            Grey(c, 3, 0, 142);            // inside 7
            Bitmap g = KeyImageGenerator.makeIsoKeySliceCoronal(im, lab, 1, 200, 400);
            // Here slice y = 1 is given directly. At row 3, z 1, x = 0 (label 3) is marked with v
            // 110 giving 70, while x = 1 (label 5, v 111) stays plain grey.
            Px(g, 0, 3, 70, 255, 70);      // 3 | 5: green
            Grey(g, 1, 3, 70);
        }

        [Fact]
        public void AxialExtractsAroundAPointAreBlackOutsideAndMarkBorders()
        {
            var im = Ramp();
            var lab = new ImageRWslices8(5, 4, 3, 1, 1, 2);
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 5; x++)
                    lab[1, y, x] = (byte)(x < 2 ? 4 : y < 2 ? 6 : 7);

            // centre x 1, y 1, slice 1, roi 4: pixel (i, j) is voxel x = i - 1, y = j - 1
            Bitmap a = KeyImageGenerator.makeIsoKeySliceAxialExtract(im, 1, 1, 1, 4, 200, 400);
            // Roi 4 gives 5 x 5 pixels. Pixels where x or y is -1 are black. (1, 1) is voxel (0,
            // 0) of slice 1, v 100, giving 63.75, shown as 63.
            Assert.Equal(new Size(5, 5), a.Size);
            Px(a, 0, 2, 0, 0, 0);
            Px(a, 2, 0, 0, 0, 0);
            Grey(a, 1, 1, 63);
            Grey(a, 4, 2, 72);
            Grey(a, 2, 4, 83);

            // Pixel (2, 1) is voxel (1, 0): label 4 beside label 6 at x = 2, with v 101 giving 64.
            Bitmap r = KeyImageGenerator.makeIsoKeySliceAxialRightExtract(im, lab, 1, 1, 1, 4, 200, 400, true);
            Px(r, 2, 1, 64, 64, 255);      // 4 | 6: blue
            Px(r, 2, 3, 255, 77, 77);      // 4 | 7: red
            Px(r, 3, 2, 255, 71, 71);      // 6 over 7: red
            // Voxel (2, 2) has label 7 and touches label 4 at x = 1, yet only the voxel on the
            // other side of that border is coloured.
            Grey(r, 3, 3, 77);
            Px(r, 0, 0, 0, 0, 0);
            Grey(KeyImageGenerator.makeIsoKeySliceAxialRightExtract(im, lab, 1, 1, 1, 4, 200, 400, false), 2, 1, 64);

            Bitmap l = KeyImageGenerator.makeIsoKeySliceAxialLeftExtract(im, lab, 1, 1, 1, 4, 200, 400, true);
            // Same labels as the right extract, drawn in green by the left variant.
            Px(l, 2, 3, 77, 255, 77);
            Px(l, 3, 2, 71, 255, 71);
            Grey(l, 1, 2, 70);
        }

        [Fact]
        public void SagittalExtractsSampleIsotropicallyInZ()
        {
            var im = Ramp();
            var lab = new ImageRWslices8(5, 4, 3, 1, 1, 2);
            for (int z = 0; z < 3; z++)
                for (int y = 0; y < 4; y++)
                    lab[z, y, 1] = (byte)(z < 1 ? 4 : y < 2 ? 6 : 7);

            // slice x 1, centre y 1, z 1, roi 4: pixel (i, j) is y = i - 1, z = 1 + (2 - j) / 2
            Bitmap s = KeyImageGenerator.makeIsoKeySliceSagittalExtract(im, 1, 1, 1, 4, 200, 400);
            Assert.Equal(new Size(5, 5), s.Size);
            // Pixel (2, 3) is y 1 at z 0.5, halfway between v 11 and v 111. Pixel (4, 0) is y 3, z
            // 2, v 231, giving 147.
            Px(s, 0, 2, 0, 0, 0);
            Grey(s, 1, 4, 0);              // v 1
            Grey(s, 2, 3, 38);             // z 0.5: v 61
            Grey(s, 4, 0, 147);            // v 231

            Bitmap r = KeyImageGenerator.makeIsoKeySliceSagittalRightExtract(im, lab, 1, 1, 1, 4, 200, 400, true);
            // Label 4 fills z = 0 at x = 1, so the bottom row borders label 6 for y < 2 and label
            // 7 above that.
            Px(r, 1, 4, 0, 0, 255);        // 4 below 6: blue
            Px(r, 3, 4, 255, 13, 13);      // 4 below 7: red
            Px(r, 2, 2, 255, 70, 70);      // 6 | 7: red
            Grey(r, 3, 2, 77);
            Px(r, 0, 0, 0, 0, 0);

            Bitmap l = KeyImageGenerator.makeIsoKeySliceSagittalLeftExtract(im, lab, 1, 1, 1, 4, 200, 400, true);
            // Same borders in green. (3, 4) is y 2, z 0, with v 21 giving 13.
            Px(l, 3, 4, 13, 255, 13);
            Px(l, 2, 2, 70, 255, 70);
            Grey(l, 3, 2, 77);
        }
    }
}
