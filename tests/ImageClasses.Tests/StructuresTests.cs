/*
 * xUnit tests that pin down the behaviour of the image library's support structures by building
 * small images and checking exact outputs. Covered are the voxel neighbourhood iterators and
 * sphere fills, several heaps and a bounded priority queue, the HU histogram, dense, sparse and
 * grid-indexed volumes, and small distance, random and ArgMax helpers. Small private helpers walk
 * iterators, count labels and check heap order. Each test builds its own images and structures, so
 * no state is shared between tests; only the histogram test writes a file, at a path from
 * TempBase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Geometry;
using ImageClasses;
using static ImageClasses.PointDistance;
using static ImageClasses.Tests.TempFiles;

namespace ImageClasses.Tests
{
    public class StructuresTests
    {
        /// <summary>
        /// Minimal heap member: the float heap reads SortVal and keeps the element's array slot in
        /// HeapPos, which is how delete and contains find it.
        /// </summary>
        class Item : IHeapSortable { public int HeapPos { get; set; } public float SortVal { get; set; } }
        /// <summary>
        /// Member for the integer bucket heap, whose HeapPos is a 2D point rather than an index;
        /// Name lets the test read the pop order as a string.
        /// </summary>
        class IntItem : IIntHeapSortable { public IntPoint2D HeapPos { get; set; } public int SortVal { get; set; } public string Name; }
        class Node { public string Name; }

        /// <summary>
        /// Short factories for integer and double 3D points, to keep the expected arrays readable.
        /// </summary>
        static IntPoint3D P(int x, int y, int z) { return new IntPoint3D(x, y, z); }
        static DoublePoint3D Q(double x, double y, double z) { return new DoublePoint3D(x, y, z); }

        /// <summary>
        /// Drives an iterator through its protocol: first(origin) yields the first neighbour,
        /// isValid turns false once the neighbours run out, and dist is read after each step so it
        /// belongs to the point just yielded.
        /// </summary>
        static List<(IntPoint3D p, double d)> Walk(NeighborhoodIterator it, IntPoint3D origin)
        {
            var l = new List<(IntPoint3D, double)>();
            for (IntPoint3D p = it.first(origin); it.isValid; p = it.next())
                l.Add((p, it.dist));
            return l;
        }

        /// <summary>
        /// Counts voxels equal to label across all slices returned by GetImageVolume, so a fill can
        /// be checked without knowing which voxels it touched.
        /// </summary>
        static int Count(ImageRWslices8 im, byte label)
        {
            return im.GetImageVolume().Sum(s => s.Cast<byte>().Count(b => b == label));
        }

        /// <summary>
        /// Squared distance in voxel units, ignoring voxel size; tests use it only on isotropic
        /// images or for voxel-shape checks.
        /// </summary>
        static double D2(IntPoint3D p, IntPoint3D o)
        {
            return (p.x - o.x) * (p.x - o.x) + (p.y - o.y) * (p.y - o.y) + (p.z - o.z) * (p.z - o.z);
        }

        /// <summary>
        /// Checks the min-heap rule on the element array: each index k ≥ 1 has parent (k-1)/2 with
        /// SortVal no larger; arrays of length 0 or 1 pass.
        /// </summary>
        static bool IsHeap(Item[] a)
        {
            return Enumerable.Range(1, Math.Max(0, a.Length - 1)).All(k => a[(k - 1) / 2].SortVal <= a[k].SortVal);
        }

        [Fact]
        public void FaceIteratorsGiveNeighboursInTheirOrderWithStepInMmAndClipToImage()
        {
            // Voxel size 1 x 2 x 3 mm makes each axis step a different distance, so the dist
            // values show which axis a neighbour lies on.
            var im = new ImageRWslices16(4, 4, 4, 1, 2, 3);
            var o = P(0, 1, 1);
            // From x = 0 the x-1 neighbour falls outside and is skipped; the rest come as x+1,
            // y-1, y+1, at 1, 2 and 2 mm.
            Assert.Equal(new[] { (P(1, 1, 1), 1.0), (P(0, 0, 1), 2), (P(0, 2, 1), 2) }, Walk(new NeighborhoodIterator4(im), o));
            var n6 = Walk(new NeighborhoodIterator6(im), o);
            Assert.Equal(new[] { P(1, 1, 1), P(0, 0, 1), P(0, 2, 1), P(0, 1, 0), P(0, 1, 2) }, n6.Select(k => k.p));
            Assert.Equal(new[] { 1.0, 2, 2, 3, 3 }, n6.Select(k => k.d));
            var inv = Walk(new NeighborhoodIterator6inv(im), o);
            // The inverted variant yields y+1 before y-1 and z+1 before z-1, reversing the order
            // of the plain 6-neighbourhood.
            Assert.Equal(new[] { P(1, 1, 1), P(0, 2, 1), P(0, 0, 1), P(0, 1, 2), P(0, 1, 0) }, inv.Select(k => k.p));
            // Two-voxel steps: from (0,1,1) only the +2 steps stay inside, at 2, 4 and 6 mm, the
            // voxel size times two.
            Assert.Equal(new[] { (P(2, 1, 1), 2.0), (P(0, 3, 1), 4), (P(0, 1, 3), 6) }, Walk(new NeighborhoodIterator6_2(im), o));

            var it = new NeighborhoodIterator6(im);
            // An origin given as a GrowPoint yields the same points as the IntPoint3D origin.
            Assert.Equal(new[] { P(1, 1, 1), P(0, 0, 1) }, new[] { it.first(new GrowPoint { x = 0, y = 1, z = 1 }), it.next() });

            var one = new ImageRWslices16(1, 1, 1, 1, 1, 1);
            // A 1 x 1 x 1 image has no neighbours, so isValid is false straight after first and
            // the walk is empty.
            Assert.Empty(Walk(new NeighborhoodIterator6(one), P(0, 0, 0)));
            Assert.Empty(Walk(new NeighborhoodIterator26(one), P(0, 0, 0)));
        }

        [Fact]
        public void Iterator26AndNeighborhood26NeverGiveTheOriginOnTheImageEdge()
        {
            var im = new ImageRWslices16(4, 4, 4, 1, 2, 3);
            foreach (var o in new[] { P(0, 1, 1), P(1, 1, 1), P(3, 3, 3) })
            {
                var expected = new List<IntPoint3D>();
                // Expected order is z outermost, then y, then x, each clipped to 0..3, leaving out
                // the origin; this must match the iterator's order exactly.
                for (int z = Math.Max(0, o.z - 1); z <= Math.Min(3, o.z + 1); z++)
                    for (int y = Math.Max(0, o.y - 1); y <= Math.Min(3, o.y + 1); y++)
                        for (int x = Math.Max(0, o.x - 1); x <= Math.Min(3, o.x + 1); x++)
                            if (x != o.x || y != o.y || z != o.z)
                                expected.Add(P(x, y, z));
                var w = Walk(new NeighborhoodIterator26(im), o);
                Assert.Equal(expected, w.Select(k => k.p));
                // Each reported dist must equal pointDist in mm to 9 decimals, so diagonal steps
                // give the anisotropic length, e.g. sqrt(1+4+9) for the (1,1,1) corner.
                Assert.All(w, k => Assert.Equal(pointDist(im, o, k.p), k.d, 9));

                // The enumerable Neighborhood26 is primed with origin() and exposes dist during
                // enumeration; it must give the same points and distances as the iterator.
                var n26 = new Neighborhood26(im);
                n26.origin(o);
                var got = new List<(IntPoint3D, double)>();
                foreach (IntPoint3D p in n26)
                    got.Add((p, n26.dist));
                Assert.Equal(w, got);
            }
        }

        [Fact]
        public void SphereIteratorGivesTheShellOfRadiusInMmAndFillSphereTheBall()
        {
            var sp = new NeighborhoodIteratorSphere(new ImageRWslices16(7, 7, 7, 1, 1, 1));
            var o = P(3, 3, 3);
            sp.dist = 3; // shell one voxel diagonal thick: 1.27 < d <= 3
            var shell = Walk(sp, o).Select(k => k.p).ToList();
            // Worked count: the radius-3 ball holds 123 lattice points (d² ≤ 9), and taking out
            // the 7 with d² ≤ 1 leaves the 116 shell points.
            Assert.Equal(116, shell.Distinct().Count());
            Assert.All(shell, p => Assert.InRange(D2(p, o), 2, 9));
            sp.dist = 1;
            // With dist 1 on 1 mm voxels only the six face neighbours remain, in the order z-1,
            // y-1, x-1, x+1, y+1, z+1.
            Assert.Equal(new[] { P(3, 3, 2), P(3, 2, 3), P(2, 3, 3), P(4, 3, 3), P(3, 4, 3), P(3, 3, 4) }, Walk(sp, o).Select(k => k.p));

            // radius in mm on 1 x 1 x 2 mm voxels, walked with Reset then next()
            var aniso = new NeighborhoodIteratorSphere(new ImageRWslices16(7, 7, 7, 1, 1, 2));
            // On 1 x 1 x 2 mm voxels, z steps cost 2 mm, so (3,3,2) lies exactly on the 2 mm
            // radius while (3,3,1) at 4 mm lies outside.
            aniso.dist = 2;
            // Reset(o) prepares the walk without yielding a point, so the first point comes from
            // next() rather than first().
            aniso.Reset(o);
            var a = new List<IntPoint3D>();
            for (IntPoint3D p = aniso.next(); aniso.isValid; p = aniso.next())
                a.Add(p);
            Assert.Equal(14, a.Count);
            Assert.Contains(P(3, 3, 2), a);
            Assert.DoesNotContain(P(3, 3, 1), a);
            // dist below the voxel diagonal: the shell is the whole ball, without the origin also on x = 0
            var flat = new NeighborhoodIteratorSphere(new ImageRWslices16(9, 9, 9, 0.5, 0.5, 3));
            // Worked count on 0.5 x 0.5 x 3 mm voxels: any z step costs 3 mm, so only dz = 0 with
            // dx²+dy² ≤ 4 fits, which is 13 points, 12 without the origin; at x = 0 only dx ≥ 0
            // remains, 9 points, 8 without the origin.
            flat.dist = 1;
            Assert.Equal(new[] { 12, 8 }, new[] { Walk(flat, P(4, 4, 4)).Count, Walk(flat, P(0, 4, 4)).Count });

            var lab = new ImageRWslices8(7, 7, 7, 1, 1, 1);
            // fillSphere writes the label into each voxel within 1 mm and returns the voxels it
            // set, origin included; at x = 0 the x-1 voxel is clipped, leaving 6.
            var ball = sp.fillSphere(lab, P(0, 3, 3), 1.0, 5);
            Assert.Equal(new[] { P(0, 3, 2), P(0, 2, 3), P(0, 3, 3), P(1, 3, 3), P(0, 4, 3), P(0, 3, 4) }, ball);
            Assert.Equal(6, Count(lab, 5));
        }

        [Fact]
        public void Iterator42UsesAll42RaysAndFillsBallAndShell()
        {
            var it = new NeighborhoodIterator42(new ImageRWslices16(21, 21, 21, 1, 1, 1));
            it.dist = 5;
            var w = Walk(it, P(10, 10, 10)).Select(k => k.p).ToList();
            // Forty-two distinct end points confirm that no two rays land on the same voxel at 5
            // mm.
            Assert.Equal(42, w.Distinct().Count());
            Assert.Equal(P(10, 14, 13), w[0]); // ray 0 = (0, .85, .53)
            // Ray ends are rounded to voxels, so their true distance may differ from 5 by up to
            // half a voxel.
            Assert.All(w, p => Assert.InRange(Math.Sqrt(D2(p, P(10, 10, 10))), 4.5, 5.5));
            // From x = 0 every ray with a negative x part leaves the image and is dropped, leaving
            // 25.
            Assert.Equal(25, Walk(it, P(0, 10, 10)).Count); // rays that leave the image are skipped
            var an = new NeighborhoodIterator42(new ImageRWslices16(21, 21, 21, 0.5, 1, 2));
            an.dist = 4; // mm
            // The radius is in mm, so along the first ray the y and z steps differ on 0.5 x 1 x 2
            // mm voxels.
            Assert.Equal(P(10, 13, 11), an.first(P(10, 10, 10)));

            var lab = new ImageRWslices8(9, 9, 9, 1, 1, 1);
            it.fillSphere(lab, P(4, 4, 4), 1.0, 7);
            // Ball counts match the lattice: radius 1 gives 7 voxels, radius 2 gives 1+6+12+8+6 =
            // 33, radius 3 gives 123.
            Assert.Equal(7, Count(lab, 7));
            Assert.Equal(33, it.fillSphereGiveList(lab, P(4, 4, 4), 2.0, 8).Count);
            Assert.Equal(33, Count(lab, 8));
            var shell = it.fillSphereGiveShellList(lab, P(4, 4, 4), 3.0, 9);
            Assert.Equal(123, Count(lab, 9));
            // The shell list holds the 123 ball voxels minus the 7 with d² ≤ 1, the same 116 as
            // the sphere iterator's shell.
            Assert.Equal(116, shell.Count);
            // radius below the voxel diagonal: the shell is the whole ball
            Assert.Equal(13, it.fillSphereGiveShellList(new ImageRWslices8(9, 9, 9, 0.5, 0.5, 3), P(4, 4, 4), 1.0, 9).Count);
        }

        static HeapVoxel HV(int x, float d)
        {
            // Only x is varied, so the tests can tell entries apart by x; dist is the value the
            // heap sorts on.
            HeapVoxel h = Heap.HeapVoxelFrom(x, 0, 0);
            h.dist = d;
            return h;
        }

        [Fact]
        public void HeapPopsSmallestFirstUpdatesAndFindsByCoordinate()
        {
            var h = new Heap(2);
            float[] ds = { 5, 3, 8, 1, 3 };
            for (int i = 0; i < 5; i++)
                h.insert(HV(i + 1, ds[i]));
            // findEntryByCoordinate matches on coordinates only and returns the array index, or -1
            // when no entry has them.
            int i3 = h.findEntryByCoordinate(HV(3, 0));
            Assert.Equal(8f, h[i3].dist);
            Assert.Equal(-1, h.findEntryByCoordinate(HV(9, 0)));
            // update replaces an entry's dist only when the new value is smaller; the next line
            // shows a larger value (9 for dist 5) left unchanged.
            h.update(HV(3, 0.5f), i3); // smaller: taken
            h.update(HV(1, 9f), h.findEntryByCoordinate(HV(1, 0))); // larger: ignored
            var pops = new List<HeapVoxel>();
            while (h.nn > 0)
                pops.Add(h.getSmallest());
            Assert.Equal(new[] { 0.5f, 1, 3, 3, 5 }, pops.Select(v => v.dist));
            // Pop order traced: x=3 at 0.5 (lowered), x=4 at 1, the two 3s, then x=1 still at 5.
            Assert.Equal(new[] { 3, 4, 1 }, new[] { pops[0].x, pops[1].x, pops[4].x });
            // Popping an empty heap returns a default entry instead of throwing, so callers must
            // check nn first.
            Assert.Equal(0, h.getSmallest().x); // empty: default entry

            h.insert(HV(1, 4));
            h.insert(HV(2, 6));
            // The index comes from a fresh lookup, because earlier inserts and pops may have moved
            // the entry.
            h.updateToSmallerSortValue(HV(2, 1), h.findEntryByCoordinate(HV(2, 0)));
            Assert.Equal(2, h.getSmallest().x);
            // reset empties the heap so the same object can be reused for the LIFO checks below.
            h.reset();
            Assert.Equal(0, h.nn);

            var rnd = new Random(5);
            var vals = Enumerable.Range(0, 60).Select(i => (float)rnd.Next(0, 20)).ToList();
            var he = new Heap(8);
            vals.ForEach(v => he.insertEqual(HV(0, v)));
            // insertEqual and getSmallestEqual together still pop in ascending order when many
            // dists are equal (60 draws from 0..19).
            Assert.Equal(vals.OrderBy(v => v), vals.Select(v => he.getSmallestEqual().dist));

            h.insertLIFO(HV(1, 5));
            h.insertLIFO(HV(2, 1));
            h.insertLIFO(HV(1, 9));
            // In LIFO use the two lookups search from opposite ends: from the bottom the first x=1
            // entry is at index 0, from the top the later one at index 2.
            Assert.Equal(0, h.findEntryByCoordinate(HV(1, 0)));
            Assert.Equal(2, h.findEntryByCoordinateFromTop(HV(1, 0)));
            // getNextLIFO ignores dist and pops in reverse insertion order: 9, then 1, then 5.
            Assert.Equal(new[] { 9f, 1, 5 }, new[] { h.getNextLIFO().dist, h.getNextLIFO().dist, h.getNextLIFO().dist });
            // Converting a point to a HeapVoxel and back keeps all three coordinates.
            Assert.Equal(P(7, 8, 9), Heap.IntPointFrom(Heap.HeapVoxelFrom(P(7, 8, 9))));
        }

        [Fact]
        public void GenericFloatHeapDeleteKeepsHeapOrder()
        {
            var heap = new GenericFloatHeap<Item>();
            var items = new[] { 1, 10, 2, 11, 12, 3, 4 }.Select(v => new Item { SortVal = v }).ToList();
            // The values are inserted so that each one already satisfies the heap rule, so the
            // array stays 1, 10, 2, 11, 12, 3, 4.
            items.ForEach(heap.insert);
            Assert.True(heap.delete(items[3])); // 11: 4 moves into its place
            Assert.False(heap.contains(items[3]));
            // After moving into index 3, the 4 also climbs past its parent 10 at index 1, giving
            // 1, 4, 2, 10, 12, 3.
            Assert.Equal(new[] { 1f, 4, 2, 10, 12, 3 }, heap.getElementArray().Select(i => i.SortVal));
            Assert.True(heap.delete(items[5])); // 3, now the last one
            Assert.True(heap.delete(items[0])); // the root
            Assert.True(IsHeap(heap.getElementArray()));
            Assert.Equal(new[] { 2f, 4, 10, 12 }, heap.getElements().Select(i => i.SortVal).OrderBy(v => v));
            // A deleted item is no longer found, so deleting it twice returns false.
            Assert.False(heap.delete(items[0]));
            var fresh = new Item { SortVal = 0 }; // never inserted: position 0
            Assert.False(heap.contains(fresh));
            Assert.False(heap.delete(fresh));
            // The failed deletes above left all four remaining members in place.
            Assert.Equal(new[] { 2f, 4, 10, 12 }, heap.getElements().Select(i => i.SortVal).OrderBy(v => v));
        }

        [Fact]
        public void GenericFloatHeapChangesSortValuesAndKeepsBestMembers()
        {
            var heap = new GenericFloatHeap<Item>();
            var items = new[] { 5, 7, 9, 11, 13 }.Select(v => new Item { SortVal = v }).ToList();
            items.ForEach(heap.insert);
            items[4].SortVal = 1;
            // After lowering SortVal in place the caller must call decreaseSortVal (or
            // increaseSortVal after raising it) so the item moves to its new place; changeSortVal
            // handles either direction.
            heap.decreaseSortVal(items[4]);
            Assert.Equal(1f, heap.CurrentMinVal);
            items[4].SortVal = 20;
            heap.increaseSortVal(items[4]);
            Assert.Equal(5f, heap.CurrentMinVal);
            items[2].SortVal = 0;
            heap.changeSortVal(items[2]);
            Assert.Equal(0f, heap.CurrentMinVal);
            items[2].SortVal = 30;
            heap.changeSortVal(items[2]);
            Assert.True(IsHeap(heap.getElementArray()));

            // cleanToBestMembers returns a new heap with the n smallest members (5 and 7) and
            // leaves the other three (11, 20, 30) in the original.
            var best = heap.cleanToBestMembers(2);
            Assert.Equal(new[] { 5f, 7 }, best.getElements().Select(i => i.SortVal));
            Assert.Equal(3, heap.Count);
            heap.Clear();
            // An empty heap reports -1 as its minimum and null from getSmallest, so callers can
            // detect it without catching.
            Assert.Equal(-1f, heap.CurrentMinVal);
            Assert.Null(heap.getSmallest());

            for (int k = 300; k > 0; k--) // grows past its first 100 places
                heap.insert(new Item { SortVal = k });
            Assert.Equal(300, heap.Count);
            // Inserting in descending order makes each new item climb to the root, which exercises
            // reordering as the heap grows.
            Assert.Equal(new[] { 1f, 2, 3 }, new[] { heap.getSmallest().SortVal, heap.getSmallest().SortVal, heap.getSmallest().SortVal });
        }

        [Fact]
        public void GenericIntHeapIsABucketQueueClampedToItsRange()
        {
            var heap = new GenericIntHeap<IntItem>(10);
            var items = new[] { 4, 2, 4, -3, 50 }.Select((v, i) => new IntItem { SortVal = v, Name = "abcde".Substring(i, 1) }).ToList();
            items.ForEach(heap.insert);
            // Values are clamped into the bucket range 0..10: -3 counts as 0, so the minimum is 0,
            // and 50 goes in the top bucket.
            Assert.Equal(0, heap.CurrentMinVal);
            Assert.True(heap.contains(items[0]));
            var pops = "";
            while (heap.Count > 0)
                pops += heap.getSmallest().Name;
            // Trace: d (clamped to 0), b at 2, then c before a in bucket 4, then e from the top
            // bucket.
            Assert.Equal("dbcae", pops); // last in first out within a bucket
            Assert.False(heap.contains(items[0]));
            // As with the float heap, an empty bucket heap reports -1 as its minimum.
            Assert.Equal(-1, heap.CurrentMinVal);
            heap.insert(new IntItem { SortVal = 7 });
            Assert.Equal(7, heap.CurrentMinVal);
            heap.Clear();
            Assert.Null(heap.getSmallest());
        }

        [Fact]
        public void ShortPriorityQueueKeepsHighestFirstWithinItsCapacity()
        {
            var q = new ShortPriorityQueue<int>(4);
            foreach (int v in new[] { 3, 9, 1, 9 })
                q.Add(v);
            // Both 9s are kept, so equal values are allowed.
            Assert.Equal(4, q.Count());
            Assert.Equal(9, q.Peek());
            Assert.Equal(1, q.PeekLast());
            // The queue holds at most its capacity of 4; a fifth Add throws rather than dropping
            // an item.
            Assert.Throws<InvalidOperationException>(() => q.Add(5));
            Assert.Equal(new[] { 9, 9, 3, 1 }, Enumerable.Range(0, 4).Select(i => q.Remove()));
            Assert.Throws<InvalidOperationException>(() => q.Remove());
            // Remove and PeekLast on an empty queue throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => q.PeekLast());
            q.Add(2);
            q.Add(5);
            // The indexer counts from the highest value, so [0] is the same item Peek gives.
            Assert.Equal(new[] { 5, 2 }, new[] { q[0], q[1] });
            q.Clear();
            Assert.Equal(0, q.Count());
        }

        [Fact]
        public void HuHistCollectsValuesAndGivesPeakMeanStdPlotAndFile()
        {
            // The range -100..100 at width 10 gives 20 bins, and each value goes to bin
            // round((v+100)/10) clamped to 0..19.
            var h = new HuHist(-100, 100, 10);
            foreach (double v in new double[] { -100, 0, 0, 0, 10, 10, 20, 500, -500, 4, 6 })
                h.insert(v); // out of range: into the end bins
            // Worked bins: 4 gives 10.4 and lands in bin 10, 6 gives 10.6 and lands in bin 11,
            // -500 and -100 land in bin 0, and 500 clamps to bin 19.
            Assert.Equal(new double[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 3, 1, 0, 0, 0, 0, 0, 0, 1 }, h.hist);
            // The peak is reported as (bin value, count): bin 10 is -100 + 10*10 = 0, with 4
            // entries.
            Assert.Equal(new DoublePoint2D(0, 4), h.getPeak());
            // Mean of the bin indices: 0+0+4*10+3*11+12+19 = 104 over 11 values.
            Assert.Equal(104.0 / 11, h.getMean(), 9); // in bins
            Assert.Equal(5.087661, h.getStd(), 6);

            var im = new ImageRWslices16(2, 1, 1, 1, 1, 1);
            // With intercept -1024 the raw 1024 reads as 0 HU and 1054 as 30 HU.
            im.Intercept = -1024;
            im[0, 0, 0] = 1024;
            // The indexer takes z, y, x, so this sets the voxel read below as P(1,0,0).
            im[0, 0, 1] = 1054;
            var hv = new HuHist(-100, 100, 10);
            hv.insert(im, P(0, 0, 0));
            hv.insert(im, P(1, 0, 0), 2.0);
            hv.insert(im, 1000, 0.5);
            hv.insert(im, 3000); // out of range: dropped
            // Trace: 0 HU goes to bin 10 with weight 1, 30 HU to bin 13 with weight 2, and raw
            // 1000 is -24 HU, bin 8, weight 0.5.
            Assert.Equal(new[] { 0.5, 1, 2 }, new[] { hv.hist[8], hv.hist[10], hv.hist[13] });

            var r = new HuHist(0, 50, 10);
            foreach (double v in new double[] { 0, 10, 10, 20, 20, 20, 40, 40, 40, 40 })
                r.insert(v);
            var plot = r.getHistForPlotting();
            Assert.Equal(new double[] { 0, 10, 20, 30, 40 }, plot.Select(p => p.x));
            // Normalised by the largest bin (4), so the bins read 1/4, 2/4, 3/4, 0 and 1.
            Assert.Equal(new[] { 0.25, 0.5, 0.75, 0, 1 }, plot.Select(p => p.y));
            Assert.Equal(new[] { (0.0, 1.0), (10, 2), (20, 3), (30, 0), (40, 4) }, r.getHistForPlotting(false).Select(p => (p.x, p.y)));
            // An empty histogram has no largest bin to divide by, and getHistForPlotting returns
            // null.
            Assert.Null(new HuHist(0, 50, 10).getHistForPlotting()); // empty: nothing to normalise by

            string file = TempBase("hist.xls");
            r.saveToXls(file);
            // Each line is the bin value, a tab and a space, then the normalised count.
            Assert.Equal(new[] { "0\t 0.25", "10\t 0.5", "20\t 0.75", "30\t 0", "40\t 1" }, File.ReadAllLines(file));
            r.saveToXls(file, false); // overwrites
            // Passing false writes the raw count, 4, instead of the normalised one.
            Assert.Equal("40\t 4", File.ReadAllLines(file)[4]);
        }

        [Fact]
        public void HuHistSmoothingAveragesTheWholeBoxAndDerivedHistogramsHaveAMean()
        {
            var h = new HuHist(0, 50, 10);
            h.insert(20, 6);
            var box = h.smoothBox(1);
            // A box of half-width 1 spreads the 6 over three bins as 2 each; the mean stays at bin
            // 2.
            Assert.Equal(new double[] { 0, 2, 2, 2, 0 }, box.hist);
            Assert.Equal(2, box.getMean(), 9);
            Assert.Equal(h.hist, h.smoothBox(0).hist);
            var left = new HuHist(0, 50, 10);
            left.insert(0, 3);
            // At the edge the average is over the bins inside the histogram: bin 0 averages bins 0
            // and 1 to 1.5, and bin 1 averages three bins to 1.
            Assert.Equal(new double[] { 1.5, 1, 0, 0, 0 }, left.smoothBox(1).hist);

            var s = new HuHist(0, 50, 10);
            s.insert(10, 2);
            s.insert(20, 6);
            s.insert(30, 2);
            // The box-smoothed peak is at value 20 with height (2+6+2)/3.
            Assert.Equal(new DoublePoint2D(20, 10.0 / 3), s.getSmoothedPeak(1));

            var spike = new HuHist(0, 50, 10);
            spike.insert(20, 8);
            var bin = spike.smoothBinomial(1);
            // Binomial weights 1/4, 1/2, 1/4 split 8 into 2, 4, 2; the variance is (2*1+2*1)/8 =
            // 0.5 bin².
            Assert.Equal(new double[] { 0, 2, 4, 2, 0 }, bin.hist);
            Assert.Equal(2, bin.getMean(), 9);
            Assert.Equal(Math.Sqrt(0.5), bin.getStd(), 9);
            var norm = spike.normalized();
            Assert.Equal(new double[] { 0, 0, 1, 0, 0 }, norm.hist);
            Assert.Equal(2, norm.getMean(), 9);
            // The cumulated histogram from bin 0 is normalised to end at 1, and its mean is the
            // mean of bins 2, 3 and 4, which is 3.
            var cum = spike.getCumulatedHist(0);
            Assert.Equal(new double[] { 0, 0, 1, 1, 1 }, cum.hist);
            Assert.Equal(3, cum.getMean(), 9);
        }

        [Fact]
        public void GenericVolumeStoresAnyTypeAndGivesGeometryAndNeighbours()
        {
            var gv = new GenericVolume<int>(new ImageRWslices16(4, 3, 2, 0.5, 1, 2));
            // The integer indexer takes z, y, x, so this is the voxel read back as P(3,2,1).
            gv[1, 2, 3] = 7;
            gv[P(0, 1, 0)] = 5;
            Assert.Equal(new[] { 7, 5 }, new[] { gv[P(3, 2, 1)], gv[0, 1, 0] });
            Assert.Equal(Q(0.5, 1, 2), gv.getRes());
            // The extent is dims times voxel size: 4*0.5, 3*1, 2*2.
            Assert.Equal(Q(2, 3, 4), gv.extentMM());
            Assert.Equal(Q(1.5, 2, 2), gv.toMM(3, 2, 1));
            Assert.Equal(Q(1.5, 2, 2), gv.toMM(P(3, 2, 1)));
            // Fractional voxel coordinates are scaled per axis as well: 1.5*0.5, 0*1, 0.5*2.
            Assert.Equal(Q(0.75, 0, 1), gv.toMM(Q(1.5, 0, 0.5)));
            // toVox divides by voxel size and rounds: 2.8, 2.2 and 1.45 become 3, 2 and 1.
            Assert.Equal(P(3, 2, 1), gv.toVox(Q(1.4, 2.2, 2.9)));
            Assert.Equal(new[] { true, false, false }, new[] { gv.isInside(P(3, 2, 1)), gv.isInside(4, 0, 0), gv.isInside(0, -1, 0) });
            gv.Clear();
            // Clear resets every voxel to default(T), which is 0 for int.
            Assert.Equal(0, gv[1, 2, 3]);

            var g5 = new GenericVolume<byte>(5, 5, 5);
            // isInside1 also rejects the outermost layer, so a point on index 0 or 4 of a 5-voxel
            // axis fails.
            Assert.Equal(new[] { true, false, false }, new[] { P(1, 1, 1), P(0, 2, 2), P(3, 3, 4) }.Select(g5.isInside1));
            // neighbors6 skips out-of-image points and lists the rest in the order -x, -y, -z, +x,
            // +y, +z.
            Assert.Equal(new[] { P(1, 0, 0), P(0, 1, 0), P(0, 0, 1) }, gv.neighbors6(P(0, 0, 0)));
            Assert.Equal(new[] { P(1, 2, 2), P(2, 1, 2), P(2, 2, 1), P(3, 2, 2), P(2, 3, 2), P(2, 2, 3) }, g5.neighbors6(P(2, 2, 2)));
            // The 26-neighbourhood is clipped at the corner to 2³-1 = 7; an integer radius of 2
            // gives 5³-1 = 124.
            Assert.Equal(new[] { 7, 26, 124 }, new[] { g5.neighbors26(P(0, 0, 0)).Count, g5.neighbors26(P(2, 2, 2)).Count, g5.neighbors26(P(2, 2, 2), 2).Count });
            // Per-axis extents of 2, 1 and 0 give 5 x 3 x 1 voxels minus the centre, 14.
            Assert.Equal(14, g5.neighbors26(P(2, 2, 2), P(2, 1, 0)).Count);
            // With extent 1 in x only, at x = 0 the -x point is clipped and the +x point (1,2,2)
            // is all that remains.
            Assert.Equal(new[] { P(1, 2, 2) }, g5.neighbors26(P(0, 2, 2), P(1, 0, 0)));
        }

        [Fact]
        public void SparseVolumeStoresInBlocksAndScansInOrder()
        {
            // 100 x 70 x 10 voxels of 1 x 1 x 2 mm -> isotropic 1 mm, 100 x 70 x 20, 2 x 2 x 1 blocks
            var sv = new GenericSparseIsoVolume<Node>(new ImageRWslices16(100, 70, 10, 1, 1, 2), 1.5);
            Assert.Equal(new[] { 100, 70, 20 }, new[] { sv.xdim, sv.ydim, sv.zdim });
            sv[P(70, 5, 3)] = new Node { Name = "A" };
            sv[3, 5, 2] = new Node { Name = "B" };
            sv[3, 66, 10] = new Node { Name = "C" };
            sv[P(1, 5, 3)] = new Node { Name = "D" };
            sv[19, 69, 99] = new Node { Name = "E" };
            // The integer indexer takes z, y, x, so this is the voxel set as P(70,5,3).
            Assert.Equal("A", sv[3, 5, 70].Name);
            Assert.Equal("B", sv[P(2, 5, 3)].Name);
            Assert.Null(sv[0, 0, 0]);
            // Reading a voxel in a block that was never written returns null rather than creating
            // the block.
            Assert.Null(sv[0, 0, 80]); // block never touched

            Func<Func<Node>, string> scan = get =>
            {
                var s = "";
                Node n;
                // The guard stops after 20 items so a scan that never ends fails the assert
                // instead of hanging.
                for (int guard = 0; guard < 20 && (n = get()) != null; guard++)
                    s += n.Name;
                return s;
            };
            // getNext walks z, then y, then x: on row z=3, y=5 come D, B and A, then C on row
            // y=66, then E at z=19; getPrev gives the reverse.
            Assert.Equal("DBACE", scan(sv.getNext));
            Assert.Equal("ECABD", scan(sv.getPrev));
            sv.initRasterScan();
            Assert.Equal("DBA", scan(() => sv.getRasterScanLineNext(5, 3)));
            // After running off the end of a row, getRasterScanLineNext starts that row again, so
            // a second scan gives the same items.
            Assert.Equal("DBA", scan(() => sv.getRasterScanLineNext(5, 3)));
            Assert.Equal("ABD", scan(() => sv.getRasterScanLinePrev(5, 3)));
            Assert.Equal("C", scan(() => sv.getRasterScanLineNext(66, 3)));

            Assert.Equal(Q(2, 4, 6), sv.toMM(P(2, 4, 6)));
            // The volume is 1 mm isotropic, so toMM keeps the coordinates and toVox rounds 3.1,
            // 4.4 and 0.7 to 3, 4 and 1.
            Assert.Equal(P(3, 4, 1), sv.toVox(Q(3.1, 4.4, 0.7)));
            Assert.Equal(new[] { P(1, 0, 0), P(0, 1, 0) }, sv.neighbors4(P(0, 0, 0)));
            var c = new[] { P(0, 0, 0), P(5, 5, 5), P(99, 69, 19) };
            // Corner points lose the neighbours that would fall outside, e.g. 7 of 27 cells remain
            // for neighbors26 at (0,0,0).
            Assert.Equal(new[] { 2, 4, 2 }, c.Select(p => sv.neighbors4(p).Count));
            Assert.Equal(new[] { 3, 6, 3 }, c.Select(p => sv.neighbors6(p).Count));
            Assert.Equal(new[] { 6, 18, 6 }, c.Select(p => sv.neighbors18(p).Count));
            Assert.Equal(new[] { 7, 26, 7 }, c.Select(p => sv.neighbors26(p).Count));
        }

        [Fact]
        public void NeighbourGridFindsClosestAndAllWithinRadius()
        {
            // Elements are stored in a grid over a 20 mm cube; points outside it are ignored on
            // Add.
            var gn = new GenericNeighbors<string>(new ImageRWslices16(20, 20, 20, 1, 1, 1), 5);
            gn.Add("a", Q(2, 2, 2));
            gn.Add("b", Q(4, 2, 2));
            gn.Add("c", Q(12, 2, 2));
            gn.Add("d", Q(19.5, 19.5, 19.5));
            gn.Add("out", Q(25, 2, 2)); // outside: ignored
            Assert.Equal("b", gn.getClosestNeighbor(Q(3.2, 2, 2), 5));
            // The second argument is a maximum distance: b is 0.8 mm away, so a limit of 0.5 finds
            // nothing.
            Assert.Null(gn.getClosestNeighbor(Q(3.2, 2, 2), 0.5));
            Assert.Equal("d", gn.getClosestNeighbor(Q(18, 18, 18), 3));
            Assert.Equal(new[] { "a", "b" }, gn.getNeighbors(Q(3, 2, 2), 1.5));
            Assert.Equal(new[] { "a", "b", "c" }, gn.getNeighbors(Q(3, 2, 2), 10));
            // getNeighborsBlock returns a and b although neither lies within 0.1 mm, so it selects
            // by grid box rather than by exact distance.
            Assert.Equal(new[] { "a", "b" }, gn.getNeighborsBlock(Q(3, 2, 2), 0.1));
            Assert.Equal(new[] { Q(2, 2, 2) }, gn.getNeighborCoordinates(Q(1.5, 2, 2), 1));
            // From x = 8 the nearest elements, b and c, are 4 mm away, so the test is false with 3
            // mm and true with 4.5 mm.
            Assert.False(gn.testForSingleCloseNeighbor(Q(8, 2, 2), 3));
            Assert.True(gn.testForSingleCloseNeighbor(Q(8, 2, 2), 4.5));

            // Remove with a coordinate needs both the element and its stored position to match.
            Assert.False(gn.Remove("b", Q(12, 2, 2)));
            Assert.True(gn.Remove("b", Q(4, 2, 2)));
            Assert.True(gn.Remove("c"));
            Assert.False(gn.Remove("c"));
            Assert.Equal(new[] { "a" }, gn.getNeighbors(Q(3, 2, 2), 10));
            gn.Clear();
            Assert.Empty(gn.getNeighbors(Q(3, 2, 2), 30));

            // A coordinate added without an element shows up in getNeighborCoordinates but never
            // in the element queries.
            gn.Add(Q(1, 1, 1)); // a coordinate on its own, then an element in the same box
            gn.Add("e", Q(2, 1, 1));
            gn.Add(Q(2, 2, 25)); // outside: ignored
            Assert.Equal(new[] { "e" }, gn.getNeighbors(Q(1, 1, 1), 3));
            // The bare coordinate at distance 0 is not an element, and e is 1 mm away, so nothing
            // lies within 0.5.
            Assert.Null(gn.getClosestNeighbor(Q(1, 1, 1), 0.5));
            Assert.Equal(new[] { "e" }, gn.getNeighborsBlock(Q(1, 1, 1), 3));
            Assert.Equal(2, gn.getNeighborCoordinates(Q(1, 1, 1), 3).Count);
            Assert.True(gn.Remove("e", Q(2, 1, 1)));
            // Removing e leaves the bare coordinate in place.
            Assert.Equal(new[] { Q(1, 1, 1) }, gn.getNeighborCoordinates(Q(1, 1, 1), 3));
            Assert.Empty(gn.getNeighbors(Q(1, 1, 1), 3));
        }

        [Fact]
        public void SmallHelpersMeasureInMmRepeatSeedsAndPickArgMaxMin()
        {
            // Voxel size 0.5 x 2 x 3 mm makes the step (2,1,1) measure 1, 2 and 3 mm on the three
            // axes.
            var im = new ImageRWslices16(3, 3, 3, 0.5, 2, 3);
            var c = new ColorPoint { x = 2, y = 1, z = 1 };
            var dists = new[]
            {
                pointDist(im, P(0, 0, 0), P(2, 1, 1)), pointDist(im, P(0, 0, 0), 2, 1, 1),
                pointDist(im, P(0, 0, 0), Q(2, 1, 1)), pointDist(im, Q(0, 0, 0), P(2, 1, 1)),
                pointDist(im, Q(0.5, 0, 0), Q(2.5, 1, 1)), pointDist(im, new ColorPoint(), Q(2, 1, 1)),
                pointDist(im, c, P(0, 0, 0)), pointDist(im, c, new ColorPoint())
            };
            // Every overload, whether it takes voxel points, doubles or ColorPoints, measures the
            // same 2,1,1 voxel step, giving sqrt(1+4+9) mm.
            Assert.All(dists, d => Assert.Equal(Math.Sqrt(1 + 4 + 9), d, 12));

            var g1 = new RandomGaussian(42);
            var g2 = new RandomGaussian(42);
            // The same seed gives the same sequence, so runs that depend on it are reproducible.
            Assert.Equal(Enumerable.Range(0, 7).Select(i => g1.NextGaussian()).ToArray(), Enumerable.Range(0, 7).Select(i => g2.NextGaussian()).ToArray());
            var g = new RandomGaussian(new Random(7));
            var many = Enumerable.Range(0, 20000).Select(i => g.NextGaussian()).ToArray();
            Assert.InRange(many.Average(), -0.03, 0.03);
            // The mean near 0 and mean square near 1 check a standard normal over 20000 draws.
            Assert.InRange(many.Average(v => v * v), 0.95, 1.05);
            var u = Enumerable.Range(0, 2000).Select(i => g.UniformDeviate(-2, 6)).ToArray();
            // UniformDeviate stays within -2..6, and 2000 draws come close to both ends.
            Assert.InRange(u.Min(), -2, -1.9);
            Assert.InRange(u.Max(), 5.9, 6);
            // The seeded constructor gives the same NextDouble as a Random with that seed.
            Assert.Equal(new Random(5).NextDouble(), new RandomGaussian(5).NextDouble());

            var words = new[] { "bb", "a", "dddd", "ccc", "eeee" };
            // For equal keys the first item wins: dddd comes before eeee.
            Assert.Equal("dddd", words.ArgMax(w => w.Length));
            Assert.Equal("a", words.ArgMin(w => w.Length));
            // With a reversed comparer ArgMax gives the item with the smallest key.
            Assert.Equal("a", words.ArgMax(w => w.Length, Comparer<int>.Create((x, y) => y.CompareTo(x))));
            // An empty sequence throws ArgumentException instead of returning a default.
            Assert.Throws<ArgumentException>(() => new string[0].ArgMin(w => w.Length));

            var render = new[] { 40, 70, 10 }.Select((v, i) => new RenderVoxel(new IntPoint3DWithValue { x = i, y = 2, z = 3, val = v }));
            // A RenderVoxel takes its point and value from the IntPoint3DWithValue it is built
            // from.
            Assert.Equal(P(1, 2, 3), render.ArgMax(r => r.val).p);
            var vessels = new[] { new VesselVoxel(new IntPoint3DWithValue { x = 4, y = 5, z = 6, val = 50 }), new VesselVoxel(P(1, 1, 1), 20, 3, 0.5f) };
            Assert.Equal(P(4, 5, 6), vessels.ArgMax(v => v.val).p);
        }
    }
}
