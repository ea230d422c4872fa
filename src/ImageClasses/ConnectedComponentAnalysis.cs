/*
 * Finds connected regions of foreground pixels or voxels with a two-pass raster scan and collects
 * the coordinates of each region. The first pass visits elements in row-major order, and in 3D
 * slice by slice. Each foreground element takes the label of an already visited foreground
 * neighbor to the west, to the north, or in the previous slice. If it has no such neighbor it gets
 * a new label, and when neighbors carry different labels their sets are merged through
 * FindUnionUtils on a shared unions array. The second pass resolves every stored label to its root
 * with FindUnionUtils.find and appends the coordinate to the slot for that root minus one. The 2D
 * overloads return that slot array with null entries left in place, while the 3D overloads copy
 * only the filled slots into a List.
 */
using System.Collections.Generic;
using MathUtil;
using Geometry;
using Interfaces;


namespace ImageClasses
{
    /// <summary>
    /// Holds only static methods built on one pattern that differ in input type, dimensionality and
    /// foreground test. A change to the labeling or merge logic has to be repeated in each copy to
    /// keep the overloads consistent.
    /// </summary>
    public class ConnectedComponentAnalysis
    {
        /// <summary>
        /// 4 neighbor pixel connected component analysis based on the algorithm of wikipedia
        /// </summary>
        /// <param name="slice">References to be searched</param>
        /// <returns>coordinates of the connected comonents that were found</returns>
        public static List<IntPoint2D>[] doConnectedComponentAnalysis2D(byte[,] slice)
        {
            // labelsImage mirrors the slice shape, one int array per row. Label 0 means
            // background, and real labels start at 1 so they never clash with it. Each row is
            // allocated as the scan reaches it, and the north label read from row-1 always comes
            // from a row that is already filled.
            int[][] labelsImage = new int[slice.GetLength(0)][];
            // unions has room for labels 1 to (rows*columns+1)/2, and index 0 is never used as a
            // label. A 3 by 3 image gives (9+1)/2+1 = 6 entries. That fits a checkerboard whose
            // five foreground pixels each open a new label from 1 to 5.
            int[] unions = new int[(slice.GetLength(0) * slice.GetLength(1) + 1) / 2 + 1];
            // nextLabel is the next unused label, so after the first pass nextLabel-1 is the count
            // of provisional labels created.
            int nextLabel = 1;
            //go through the image line by line first pass
            for (int row = 0; row < slice.GetLength(0); row++)
            {
                labelsImage[row] = new int[slice.GetLength(1)];
                for (int column = 0; column < slice.GetLength(1); column++)
                {
                    // In this overload only non-zero bytes are foreground. Zero pixels keep label
                    // 0 and never reach the output.
                    if (slice[row, column] != 0)
                    {
                        // Only the west and north neighbors are looked at because they come before
                        // the current pixel in row-major order. The east and south links are found
                        // later, when those pixels are visited and look back at this one.
                        bool wLabelSet = false;
                        bool nLabelSet = false;
                        // The bounds test comes first so the short-circuit && skips the read at
                        // column -1 on the first column. The north test below guards row -1 the
                        // same way.
                        if ((column - 1 >= 0) && slice[row, column - 1] != 0)
                        {
                            wLabelSet = true;
                        }
                        if ((row - 1 >= 0) && slice[row - 1, column] != 0)
                        {
                            nLabelSet = true;
                        }

                        // Both neighbors are foreground and come earlier in the scan, so both
                        // already hold non-zero labels.
                        if (wLabelSet && nLabelSet)
                        {
                            int wLabel = labelsImage[row][column - 1];
                            int nLabel = labelsImage[row - 1][column];
                            // Equal raw labels need no lookup. Distinct raw labels may still lie
                            // in one set, which is why the else branch compares roots.
                            if (wLabel == nLabel)
                            {
                                labelsImage[row][column] = wLabel;
                            }
                            else
                            {
                                // Worked example with rows {1,0,1} and {1,1,1}: row 0 gets labels
                                // 1 and 2, and at row 1, column 2 the west label is 1 and the
                                // north label is 2. Their roots differ, so unionSets joins them.
                                // The result array then has length 2, with one list holding all
                                // five pixels and one null slot.
                                int wLabelRoot = FindUnionUtils.find(unions, wLabel);
                                int nLabelRoot = FindUnionUtils.find(unions, nLabel);
                                int union = wLabelRoot;
                                if (wLabelRoot != nLabelRoot)//if union’s needed
                                {
                                    // The second pass calls find on whatever is stored for this
                                    // pixel, so the pixel ends up under the root of the merged
                                    // set.
                                    union = FindUnionUtils.unionSets(unions, wLabelRoot, nLabelRoot);
                                }
                                labelsImage[row][column] = union;//smaller label assigned
                            }
                        }
                        else if (wLabelSet)
                        {
                            // Only the west pixel is foreground, so the current pixel continues
                            // the run on its left.
                            int label = labelsImage[row][column - 1];
                            labelsImage[row][column] = label;
                        }
                        else if (nLabelSet)
                        {
                            // Only the north pixel is foreground, so the label is carried down
                            // from the row above.
                            int label = labelsImage[row - 1][column];
                            labelsImage[row][column] = label;
                        }
                        else if (!wLabelSet && !nLabelSet)
                        {
                            // This branch is reached only when neither flag is set, so its
                            // condition always holds here. The pixel opens a new label, and that
                            // label's unions entry is written as -1 before find can see it.
                            // Entries for labels not created yet stay 0.
                            labelsImage[row][column] = nextLabel;
                            unions[nextLabel] = -1;
                            // Labels are handed out as 1, 2, 3 and so on in scan order, and
                            // nextLabel never decreases.
                            nextLabel++;
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint2D>[] voxelListPerBlockIndexNr = new List<IntPoint2D>[nextLabel - 1];

            // The result array just declared has nextLabel-1 slots, one per provisional label, and
            // all slots start null. An image with no foreground leaves nextLabel at 1 and yields
            // an empty array.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    int blockIndex = labelsImage[a][b];
                    if (blockIndex != 0)
                    {
                        // The slot index is root minus one, which stays in range as long as find
                        // returns a label between 1 and nextLabel-1.
                        int realIndex = FindUnionUtils.find(unions, blockIndex);
                        realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                        // A list is created only for slots that some pixel resolves to. Slots of
                        // labels that were merged into another set remain null.
                        if (voxelListPerBlockIndexNr[realIndex] == null)
                        {
                            voxelListPerBlockIndexNr[realIndex] = new List<IntPoint2D>();
                        }
                        // The column is passed first and the row second. Pixels are appended in
                        // row-major order, so each list is ordered by row and then by column.
                        voxelListPerBlockIndexNr[realIndex].Add(new IntPoint2D(b, a));
                    }
                }
            }
            // The array is returned without compacting, so its length counts provisional labels,
            // not components, and callers must skip null slots.
            return voxelListPerBlockIndexNr;
        }

        /// <summary>
        /// 4 neighbor pixel connected component analysis based on the algorithm of wikipedia
        /// </summary>
        /// <param name="slice">and image slice</param>
        /// <param name="threshold">threshold indicating which points are considered to be "white", meaning <= threshold</param>
        /// <returns>a list of voxelpoints, where each list is one of the connected components</returns>
        public static List<IntPoint2D>[] doConnectedComponentAnalysis2D(int[][] slice, int threshold)
        {
            // labelsImage gets one row per input row. Each row is sized below to that input row's
            // own length.
            int[][] labelsImage = new int[slice.Length][];
            // The capacity is computed from slice.Length times the length of the first row only,
            // and an input with no rows makes slice[0] throw. A 4 by 5 input gives (20+1)/2+1 = 11
            // entries, for labels 1 to 10.
            int[] unions = new int[(slice.Length * slice[0].Length + 1) / 2 + 1];
            int nextLabel = 1;
            //go through the image line by line first pass
            for (int row = 0; row < slice.Length; row++)
            {
                labelsImage[row] = new int[slice[row].Length];
                for (int column = 0; column < slice[row].Length; column++)
                {
                    // Foreground is any value less than or equal to threshold, so zero and
                    // negative values count too. With threshold 100, a value of 100 is foreground
                    // and 101 is background.
                    if (slice[row][column] <= threshold)
                    {
                        bool wLabelSet = false;
                        bool nLabelSet = false;
                        // Neighbors are tested with the same threshold rule. A neighbor flagged
                        // here was itself foreground earlier in the scan and so holds a non-zero
                        // label.
                        if ((column - 1 >= 0) && (slice[row][column - 1] <= threshold))
                        {
                            wLabelSet = true;
                        }
                        if ((row - 1 >= 0) && (slice[row - 1][column] <= threshold))
                        {
                            nLabelSet = true;
                        }

                        // Both earlier neighbors are foreground, so the pixel either shares their
                        // common label or joins their two sets.
                        if (wLabelSet && nLabelSet)
                        {
                            int wLabel = labelsImage[row][column - 1];
                            int nLabel = labelsImage[row - 1][column];
                            if (wLabel == nLabel)
                            {
                                labelsImage[row][column] = wLabel;
                            }
                            else
                            {
                                // Roots decide whether a merge happens. If both roots are already
                                // equal, unionSets is not called and the pixel simply takes that
                                // root.
                                int wLabelRoot = FindUnionUtils.find(unions, wLabel);
                                int nLabelRoot = FindUnionUtils.find(unions, nLabel);
                                int union = wLabelRoot;
                                if (wLabelRoot != nLabelRoot)//if union’s needed
                                {
                                    union = FindUnionUtils.unionSets(unions, wLabelRoot, nLabelRoot);
                                }
                                // Either the common root or the label returned by unionSets is
                                // stored, and the second pass maps it through find again.
                                labelsImage[row][column] = union;//smaller label assigned
                            }
                        }
                        else if (wLabelSet)
                        {
                            // A west neighbor alone passes its label along the row.
                            int label = labelsImage[row][column - 1];
                            labelsImage[row][column] = label;
                        }
                        else if (nLabelSet)
                        {
                            // A north neighbor alone passes its label down the column.
                            int label = labelsImage[row - 1][column];
                            labelsImage[row][column] = label;
                        }
                        else if (!wLabelSet && !nLabelSet)
                        {
                            // No foreground neighbor to the west or north, so a fresh label is
                            // created with unions entry -1.
                            labelsImage[row][column] = nextLabel;
                            unions[nextLabel] = -1;
                            nextLabel++;
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint2D>[] voxelListPerBlockIndexNr = new List<IntPoint2D>[nextLabel - 1];

            // The second pass walks each row over its own length and maps every non-zero label to
            // its root slot.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    int blockIndex = labelsImage[a][b];
                    if (blockIndex != 0)
                    {
                        // A pixel labeled 3 whose set root is 1 lands in slot 0.
                        int realIndex = FindUnionUtils.find(unions, blockIndex);
                        realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                        if (voxelListPerBlockIndexNr[realIndex] == null)
                        {
                            voxelListPerBlockIndexNr[realIndex] = new List<IntPoint2D>();
                        }
                        // x is the column b and y is the row a.
                        voxelListPerBlockIndexNr[realIndex].Add(new IntPoint2D(b, a));
                    }
                }
            }
            // Slots of labels that are not roots stay null in the returned array.
            return voxelListPerBlockIndexNr;
        }

        /// <summary>
        /// 4 neighbor pixel connected component analysis based on the algorithm of wikipedia
        /// </summary>
        /// <param name="image">and image volume</param>
        /// <param name="sliceIdx">which slice to do analysis on</param>
        /// <param name="threshold">threshold indicating which points are considered to be "white", meaning <= threshold</param>
        /// <returns>a list of voxelpoints, where each list is one of the connected components</returns>
        public static List<IntPoint2D>[] doConnectedComponentAnalysis2D(IImageVolume8bitSlices image, int sliceIdx, int threshold)
        {
            // The label grid covers one slice of the volume, NrOfVoxelsY rows by NrOfVoxelsX
            // columns. sliceIdx stays fixed throughout, and only row and column move.
            int[][] labelsImage = new int[image.NrOfVoxelsY][];
            // This uses the same capacity rule as the other 2D overloads, taken from the volume's
            // X and Y extents.
            int[] unions = new int[(image.NrOfVoxelsY * image.NrOfVoxelsX + 1) / 2 + 1];
            int nextLabel = 1;
            //go through the image line by line first pass
            for (int row = 0; row < image.NrOfVoxelsY; row++)
            {
                labelsImage[row] = new int[image.NrOfVoxelsX];
                for (int column = 0; column < image.NrOfVoxelsX; column++)
                {
                    // Foreground is a value from 1 to threshold, so zero is always background
                    // here, unlike the int[][] overload. With threshold 0 no voxel qualifies,
                    // nextLabel stays 1, and an empty array is returned.
                    if (image[sliceIdx,row, column] > 0 &&  image[sliceIdx,row, column] <=threshold)
                    {
                        bool wLabelSet = false;
                        bool nLabelSet = false;
                        // Neighbors pass the same 1..threshold test, so each set flag points at a
                        // voxel that already holds a label.
                        if ((column - 1 >= 0) && (image[sliceIdx,row, column - 1]  > 0 &&  image[sliceIdx,row, column - 1] <= threshold))
                        {
                            wLabelSet = true;
                        }
                        if ((row - 1 >= 0) && (image[sliceIdx,row - 1, column]  > 0 &&  image[sliceIdx,row - 1, column] <= threshold))
                        {
                            nLabelSet = true;
                        }
                        if (wLabelSet && nLabelSet)
                        {
                            // n1 is the west label and n2 is the north label.
                            int n1 = labelsImage[row][column - 1];
                            int n2 = labelsImage[row - 1][column];
                            if (n1==n2)
                            {
                                labelsImage[row][column] = n1;
                            }
                            else
                            {
                                // lab1 and lab2 are the roots of n1 and n2, and unionSets is
                                // called only when they differ.
                                int lab1 = FindUnionUtils.find(unions, n1);
                                int lab2 = FindUnionUtils.find(unions, n2);
                                int union = lab1;
                                if (lab1 != lab2)//if union’s needed
                                {
                                    union = FindUnionUtils.unionSets(unions, lab1, lab2);
                                }
                                labelsImage[row][column] = union;//n1,n2 label union
                            }

                        }
                        else if (wLabelSet)
                        {
                            // Only the west voxel qualifies, so its label is copied.
                            int label = labelsImage[row][column - 1];
                            labelsImage[row][column] = label;
                        }
                        else if (nLabelSet)
                        {
                            // Only the north voxel qualifies, so its label is copied.
                            int label = labelsImage[row - 1][column];
                            labelsImage[row][column] = label;
                        }
                        else if (!wLabelSet && !nLabelSet)
                        {
                            // With no qualifying earlier neighbor, the voxel opens a new label.
                            labelsImage[row][column] = nextLabel;
                            unions[nextLabel] = -1;
                            nextLabel++;
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint2D>[] voxelListPerBlockIndexNr = new List<IntPoint2D>[nextLabel - 1];

            // The second pass is identical to the other 2D overloads and reads only labelsImage,
            // not the volume.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    int blockIndex = labelsImage[a][b];
                    if (blockIndex != 0)
                    {
                        // The root label minus one picks the slot, since slot 0 belongs to label
                        // 1.
                        int realIndex = FindUnionUtils.find(unions, blockIndex);
                        realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                        if (voxelListPerBlockIndexNr[realIndex] == null)
                        {
                            voxelListPerBlockIndexNr[realIndex] = new List<IntPoint2D>();
                        }
                        // The points carry column and row only. The slice they belong to is the
                        // sliceIdx the caller passed in.
                        voxelListPerBlockIndexNr[realIndex].Add(new IntPoint2D(b, a));
                    }
                }
            }
            // Null slots remain for labels that no voxel resolves to.
            return voxelListPerBlockIndexNr;
        }

        //6 neighbors algorithm based
        public static List<List<IntPoint3D>> doConnectedComponentAnalysis3D(IImageVolume8bitSlices image, int threshold)
        {
            // labelsImage is indexed as [slice][row][column], with a running over NrOfVoxelsZ.
            // Slices and rows are allocated as the scan reaches them, so slice a-1 is complete by
            // the time it is read as the u neighbor.
            int[][][] labelsImage = new int[image.NrOfVoxelsZ][][];
            // There is room for labels 1 to (Z*Y*X+1)/2. A 2 by 2 by 2 volume gives (8+1)/2+1 = 5
            // entries, for labels 1 to 4.
            int[] unions = new int[(image.NrOfVoxelsZ * image.NrOfVoxelsY * image.NrOfVoxelsX + 1) / 2 + 1];
            int nextLabel = 1;
            //Go through the image line by line first pass
            for (int a = 0; a < image.NrOfVoxelsZ; a++)
            {
                labelsImage[a] = new int[image.NrOfVoxelsY][];
                for (int row = 0; row < image.NrOfVoxelsY; row++)
                {
                    labelsImage[a][row] = new int[image.NrOfVoxelsX];
                    for (int column = 0; column < image.NrOfVoxelsX; column++)
                    {
                        // Foreground is a value from 1 to threshold, as in the single-slice 8-bit
                        // overload.
                        if (image[a,row, column] >=1 &&  image[a,row, column] <=threshold)
                        {
                            // Under 6-connectivity three neighbors are visited earlier: w is the
                            // west voxel, n the voxel in the previous row, and u the same row and
                            // column in the previous slice. The other three links are found when
                            // later voxels look back.
                            bool wLabelSet = false;
                            bool nLabelSet = false;
                            bool uLabelSet = false;
                            if ((column - 1 >= 0) && (image[a,row, column - 1] >= 1 &&  image[a,row, column - 1] <= threshold))
                            {
                                wLabelSet = true;
                            }
                            if ((row - 1 >= 0) && (image[a,row - 1, column] >= 1 &&  image[a,row - 1, column] <= threshold))
                            {
                                nLabelSet = true;
                            }
                            // a - 1 >= 0 keeps the first slice from reading slice -1.
                            if ((a - 1 >= 0) && (image[a - 1,row, column] >= 1 &&  image[a - 1,row, column] <= threshold))
                            {
                                uLabelSet = true;
                            }
                            // All three earlier neighbors are foreground. The sub-cases below
                            // decide how many sets still have to be joined.
                            if (wLabelSet && nLabelSet && uLabelSet)
                            {
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                // All three raw labels are equal, so no union-find work is needed.
                                if (w == n && w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else if (w == n)
                                {
                                    // w and n agree, so only w's set and u's set may need joining.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;
                                }
                                else if (w == u)
                                {
                                    // w and u agree, so only n's set may need joining with w's.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                                else
                                {
                                    // This case is reached when w differs from both n and u. That
                                    // includes n == u, in which case r2 and r3 are the same root.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int r3 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    // The second merge is skipped when r3 already equals the
                                    // current union label or r2. For example, w = 3, n = 5, u = 5
                                    // gives r2 == r3, so joining r1 and r2 is enough.
                                    if (union!=r3 && r2!=r3)
                                    {
                                        union = FindUnionUtils.unionSets(unions, union, r3);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                            }
                            else if (wLabelSet && nLabelSet)
                            {
                                // Only w and n qualify because u is background or this is the
                                // first slice, so the 2D rule applies within the slice.
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                if (w == n)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,n label union
                                }
                            }
                            else if (wLabelSet && uLabelSet)
                            {
                                // Only w and u qualify, so the link runs across the slice
                                // boundary.
                                int w = labelsImage[a][row][column - 1];
                                int u = labelsImage[a - 1][row][column];
                                if (w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,u label union
                                }
                            }
                            else if (nLabelSet && uLabelSet)
                            {
                                // Only n and u qualify, joining the previous row with the previous
                                // slice.
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                if (n == u)
                                {
                                    labelsImage[a][row][column] = n;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, n);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//n,u label union
                                }
                            }
                            else if (wLabelSet)
                            {
                                // A lone west neighbor passes its label along.
                                int w = labelsImage[a][row][column - 1];
                                labelsImage[a][row][column] = w;
                            }
                            else if (nLabelSet)
                            {
                                // A lone north neighbor passes its label along.
                                int n = labelsImage[a][row - 1][column];
                                labelsImage[a][row][column] = n;
                            }
                            else if (uLabelSet)
                            {
                                // A lone neighbor in the previous slice passes its label forward.
                                int u = labelsImage[a - 1][row][column];
                                labelsImage[a][row][column] = u;
                            }
                            else if (!wLabelSet && !nLabelSet && !uLabelSet)
                            {
                                // The branch condition always holds when reached. The voxel starts
                                // a new label and marks it -1 in unions.
                                labelsImage[a][row][column] = nextLabel;
                                unions[nextLabel] = -1;
                                nextLabel++;
                            }
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint3D>[] voxelListPerBlockIndexNr = new List<IntPoint3D>[nextLabel - 1];

            // The second pass walks slice, row and column and groups voxels by the root of their
            // label.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    for (int c = 0; c < labelsImage[a][b].Length; c++)
                    {
                        int blockIndex = labelsImage[a][b][c];
                        if (blockIndex != 0)
                        {
                            // Root minus one selects the slot, so a voxel with root 4 goes into
                            // slot 3.
                            int realIndex = FindUnionUtils.find(unions, blockIndex);
                            realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                            if (voxelListPerBlockIndexNr[realIndex] == null)
                            {
                                voxelListPerBlockIndexNr[realIndex] = new List<IntPoint3D>();
                            }
                            // The coordinates are given as column, row, slice, matching x, y, z.
                            voxelListPerBlockIndexNr[realIndex].Add(new IntPoint3D(c, b, a));
                        }
                    }
                }
            }
            // Only filled slots are copied, so the list holds one entry per root that received
            // voxels, ordered by ascending root label. If nothing is foreground, an empty list is
            // returned.
            List<List<IntPoint3D>> retList = new List<List<IntPoint3D>>();
            for (int i = 0; i < voxelListPerBlockIndexNr.Length; i++)
            {
                if (voxelListPerBlockIndexNr[i] != null)
                {
                    retList.Add(voxelListPerBlockIndexNr[i]);
                }
            }

            // Unlike the 2D overloads, the result contains no null entries.
            return retList;
        }
        
        //6 neighbors algorithm based
        public static List<List<IntPoint3D>> doConnectedComponentAnalysis3D(IImageVolume16bitSlices image, int threshold)
        {
            // Labeling, merging and grouping follow the 8-bit 3D overload, but on an
            // IImageVolume16bitSlices volume.
            int[][][] labelsImage = new int[image.NrOfVoxelsZ][][];
            // The capacity formula is the same as in the 8-bit version, using all three extents.
            int[] unions = new int[(image.NrOfVoxelsZ * image.NrOfVoxelsY * image.NrOfVoxelsX + 1) / 2 + 1];
            int nextLabel = 1;
            //Go through the image line by line first pass
            for (int a = 0; a < image.NrOfVoxelsZ; a++)
            {
                labelsImage[a] = new int[image.NrOfVoxelsY][];
                for (int row = 0; row < image.NrOfVoxelsY; row++)
                {
                    labelsImage[a][row] = new int[image.NrOfVoxelsX];
                    for (int column = 0; column < image.NrOfVoxelsX; column++)
                    {
                        // Foreground is any value at or below threshold, and zero counts as
                        // foreground here. A threshold of 0 therefore labels every zero voxel,
                        // whereas the 8-bit overload requires a value of at least 1.
                        if (image[a,row, column] <= threshold)
                        {
                            bool wLabelSet = false;
                            bool nLabelSet = false;
                            bool uLabelSet = false;
                            // The west, north and previous-slice neighbors use only the <=
                            // threshold test.
                            if ((column - 1 >= 0) && (image[a,row, column - 1] <= threshold))
                            {
                                wLabelSet = true;
                            }
                            if ((row - 1 >= 0) && (image[a,row - 1, column] <= threshold))
                            {
                                nLabelSet = true;
                            }
                            if ((a - 1 >= 0) && (image[a - 1,row, column] <= threshold))
                            {
                                uLabelSet = true;
                            }
                            // All three backward neighbors qualify.
                            if (wLabelSet && nLabelSet && uLabelSet)
                            {
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                // If all three labels agree, the voxel reuses that label directly.
                                if (w == n && w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else if (w == n)
                                {
                                    // w equals n, so the u set is the only candidate for a merge.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;
                                }
                                else if (w == u)
                                {
                                    // w equals u, so the n set is the only candidate for a merge.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                                else
                                {
                                    // w differs from both, and up to two unionSets calls can
                                    // follow.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int r3 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    // With n == u the roots r2 and r3 match and this merge is
                                    // skipped. When all three roots differ, the merged set is also
                                    // joined with r3.
                                    if (union!=r3 && r2!=r3)
                                    {
                                        union = FindUnionUtils.unionSets(unions, union, r3);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                            }
                            else if (wLabelSet && nLabelSet)
                            {
                                // West and north only, handled as in 2D.
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                if (w == n)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,n label union
                                }
                            }
                            else if (wLabelSet && uLabelSet)
                            {
                                // West and previous slice only.
                                int w = labelsImage[a][row][column - 1];
                                int u = labelsImage[a - 1][row][column];
                                if (w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,u label union
                                }
                            }
                            else if (nLabelSet && uLabelSet)
                            {
                                // North and previous slice only.
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                if (n == u)
                                {
                                    labelsImage[a][row][column] = n;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, n);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//n,u label union
                                }
                            }
                            else if (wLabelSet)
                            {
                                // Single west neighbor, so its label is copied.
                                int w = labelsImage[a][row][column - 1];
                                labelsImage[a][row][column] = w;
                            }
                            else if (nLabelSet)
                            {
                                // Single north neighbor, so its label is copied.
                                int n = labelsImage[a][row - 1][column];
                                labelsImage[a][row][column] = n;
                            }
                            else if (uLabelSet)
                            {
                                // Single neighbor in the previous slice, so its label is copied.
                                int u = labelsImage[a - 1][row][column];
                                labelsImage[a][row][column] = u;
                            }
                            else if (!wLabelSet && !nLabelSet && !uLabelSet)
                            {
                                // The voxel has no qualifying neighbor and gets a new label.
                                labelsImage[a][row][column] = nextLabel;
                                unions[nextLabel] = -1;
                                nextLabel++;
                            }
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint3D>[] voxelListPerBlockIndexNr = new List<IntPoint3D>[nextLabel - 1];

            // Second pass: every labeled voxel is filed under its root slot.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    for (int c = 0; c < labelsImage[a][b].Length; c++)
                    {
                        int blockIndex = labelsImage[a][b][c];
                        if (blockIndex != 0)
                        {
                            // The slot index is the root label minus one.
                            int realIndex = FindUnionUtils.find(unions, blockIndex);
                            realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                            if (voxelListPerBlockIndexNr[realIndex] == null)
                            {
                                voxelListPerBlockIndexNr[realIndex] = new List<IntPoint3D>();
                            }
                            // Points are built as column, row, slice.
                            voxelListPerBlockIndexNr[realIndex].Add(new IntPoint3D(c, b, a));
                        }
                    }
                }
            }
            // Null slots are dropped, leaving one list per root that received voxels.
            List<List<IntPoint3D>> retList = new List<List<IntPoint3D>>();
            for (int i = 0; i < voxelListPerBlockIndexNr.Length; i++)
            {
                if (voxelListPerBlockIndexNr[i] != null)
                {
                    retList.Add(voxelListPerBlockIndexNr[i]);
                }
            }

            // An empty list is returned when no voxel is at or below threshold.
            return retList;
        }

        /// <summary>
        /// do a 3d connected analysis in which all adjacent slices are provided with the same connected component id
        /// iff they have the same color.
        /// </summary>
        /// <param name="image">image volume to be analyzed</param>
        /// <returns>list of connected voxels that were found (no structure perservation from which component which voxel belongs to!)
        ///          Not found = black! thus all voxels that were black are added to the return list, but meaningless (btw: voxels of colors with no
        ///          connected counterpart also appear in the return list)
        /// </returns>
        public static List<List<IntPoint3D>> doConnectedComponentAnalysisSameValue3D(IImageVolume8bitSlices image)
        {
            // Labels are shared only between 6-connected voxels of the same non-zero value.
            // Touching voxels of different values end up in separate components.
            int[][][] labelsImage = new int[image.NrOfVoxelsZ][][];
            // unions gets one slot per voxel plus index 0 because every voxel may open its own
            // label. A 2 by 2 by 1 volume with values 1, 2, 3, 4 creates labels 1 to 4 and needs 5
            // entries.
            int[] unions = new int[image.NrOfVoxelsZ * image.NrOfVoxelsY * image.NrOfVoxelsX + 1];
            int nextLabel = 1;
            //Go through the image line by line first pass
            for (int a = 0; a < image.NrOfVoxelsZ; a++)
            {
                labelsImage[a] = new int[image.NrOfVoxelsY][];
                for (int row = 0; row < image.NrOfVoxelsY; row++)
                {
                    labelsImage[a][row] = new int[image.NrOfVoxelsX];
                    for (int column = 0; column < image.NrOfVoxelsX; column++)
                    {
                        // Value 0 is background: such voxels keep label 0 and never appear in the
                        // returned lists.
                        if (image[a,row, column] != 0)
                        {
                            bool wLabelSet = false;
                            bool nLabelSet = false;
                            bool uLabelSet = false;
                            // A neighbor counts only if its value equals the current voxel's
                            // value. The current value is non-zero, so a matching neighbor is
                            // non-zero too and was already labeled.
                            if ((column - 1 >= 0) && image[a,row, column - 1] == image[a,row, column])
                            {
                                wLabelSet = true;
                            }
                            if ((row - 1 >= 0) && image[a,row - 1, column] == image[a,row, column])
                            {
                                nLabelSet = true;
                            }
                            if ((a - 1 >= 0) && image[a-1,row, column] == image[a,row, column])
                            {
                                uLabelSet = true;
                            }
                            // All three earlier neighbors share this voxel's value.
                            if (wLabelSet && nLabelSet && uLabelSet)
                            {
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                if (w == n && w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else if (w == n)
                                {
                                    // w and n agree, so w's root may need joining with u's root.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;
                                }
                                else if (w == u)
                                {
                                    // w and u agree, so w's root may need joining with n's root.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                                else
                                {
                                    // w differs from n and u, and the two sets are joined in two
                                    // steps.
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int r3 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    // This is skipped when r3 equals the current union label or
                                    // r2, for example when n and u were already in one set.
                                    if (union!=r3 && r2!=r3)
                                    {
                                        union = FindUnionUtils.unionSets(unions, union, r3);
                                    }
                                    labelsImage[a][row][column] = union;
                                }
                            }
                            else if (wLabelSet && nLabelSet)
                            {
                                // Same-valued neighbors only to the west and north.
                                int w = labelsImage[a][row][column - 1];
                                int n = labelsImage[a][row - 1][column];
                                if (w == n)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, n);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,n label union
                                }
                            }
                            else if (wLabelSet && uLabelSet)
                            {
                                // Same-valued neighbors only to the west and in the previous
                                // slice.
                                int w = labelsImage[a][row][column - 1];
                                int u = labelsImage[a - 1][row][column];
                                if (w == u)
                                {
                                    labelsImage[a][row][column] = w;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, w);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//w,u label union
                                }
                            }
                            else if (nLabelSet && uLabelSet)
                            {
                                // Same-valued neighbors only to the north and in the previous
                                // slice.
                                int n = labelsImage[a][row - 1][column];
                                int u = labelsImage[a - 1][row][column];
                                if (n == u)
                                {
                                    labelsImage[a][row][column] = n;
                                }
                                else
                                {
                                    int r1 = FindUnionUtils.find(unions, n);
                                    int r2 = FindUnionUtils.find(unions, u);
                                    int union = r1;
                                    if (r1!=r2)
                                    {//if union’s needed
                                        union = FindUnionUtils.unionSets(unions, r1, r2);
                                    }
                                    
                                    labelsImage[a][row][column] = union;//n,u label union
                                }
                            }
                            else if (wLabelSet)
                            {
                                // Only the west neighbor has the same value.
                                int w = labelsImage[a][row][column - 1];
                                labelsImage[a][row][column] = w;
                            }
                            else if (nLabelSet)
                            {
                                // Only the north neighbor has the same value.
                                int n = labelsImage[a][row - 1][column];
                                labelsImage[a][row][column] = n;
                            }
                            else if (uLabelSet)
                            {
                                // Only the voxel in the previous slice has the same value.
                                int u = labelsImage[a - 1][row][column];
                                labelsImage[a][row][column] = u;
                            }
                            else if (!wLabelSet && !nLabelSet && !uLabelSet)
                            {
                                // No neighbor shares the value, so a new label starts. A voxel of
                                // a value found nowhere else next to it becomes a one-element
                                // component.
                                labelsImage[a][row][column] = nextLabel;
                                unions[nextLabel] = -1;
                                nextLabel++;
                            }
                        }
                    }
                }
            }



            //done first pass, now at end of each union tree add in corresponding count
            //Next, assign each voxel its own block value and also save the location of each voxel
            //in its particular connected component.

            //the counts for each block index (which has been merged during the processing) will be stored
            //in this container voxelblockindex no -> {voxelcoords}
            List<IntPoint3D>[] voxelListPerBlockIndexNr = new List<IntPoint3D>[nextLabel - 1];

            // Grouping by root works as in the threshold overloads.
            for (int a = 0; a < labelsImage.Length; a++)
            {
                for (int b = 0; b < labelsImage[a].Length; b++)
                {
                    for (int c = 0; c < labelsImage[a][b].Length; c++)
                    {
                        int blockIndex = labelsImage[a][b][c];
                        if (blockIndex != 0)
                        {
                            // The root minus one gives the slot.
                            int realIndex = FindUnionUtils.find(unions, blockIndex);
                            realIndex = realIndex - 1;//counting starts at 0, blockindex starts at 1
                            if (voxelListPerBlockIndexNr[realIndex] == null)
                            {
                                voxelListPerBlockIndexNr[realIndex] = new List<IntPoint3D>();
                            }
                            // Coordinates are stored as column, row, slice.
                            voxelListPerBlockIndexNr[realIndex].Add(new IntPoint3D(c, b, a));
                        }
                    }
                }
            }
            // Filled slots are copied in ascending root order, including single-voxel components.
            // The list does not record which value each component had.
            List<List<IntPoint3D>> retList = new List<List<IntPoint3D>>();
            for (int i = 0; i < voxelListPerBlockIndexNr.Length; i++)
            {
                if (voxelListPerBlockIndexNr[i] != null)
                {
                    retList.Add(voxelListPerBlockIndexNr[i]);
                }
            }

            // A volume that is entirely zero yields an empty list.
            return retList;
        }
    }
}
