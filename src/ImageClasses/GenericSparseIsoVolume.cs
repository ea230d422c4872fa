/*
 * Stores a voxel volume of isotropic resolution res, allocating memory only for the 64³ sub-blocks
 * that have been written to; unallocated blocks read as default(T). The indexers split a voxel
 * index into a block index and a position inside that block. Two stateful cursors walk the
 * occupied voxels. getNext/getPrev go block by block and, inside each block, voxel by voxel with x
 * fastest. getRasterScanLineNext/Prev walk a single (y,z) row, but only after initRasterScan has
 * built the per-row block lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Interfaces;
using Geometry;
using System.Collections.Concurrent;

namespace ImageClasses
{
    /// <summary>
    /// storage for a volume with sparsely-occupied voxels
    /// internally isotropic voxels: memory is only reserved for those voxels actually used
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class GenericSparseIsoVolume<T>
    {
        /// <summary>
        /// Edge length of every voxel in mm; voxel index i maps to i*res mm on each axis.
        /// </summary>
        public double res; // isotropic resolution
        public DoublePoint3D extentMM; // original extension
        /// <summary>
        /// Indexed [z, y, x] by block number; a null entry means no voxel in that 64³ region was
        /// ever assigned.
        /// </summary>
        public GenericVolume<T>[,,] blocks; // we reserve memory only for actually used parts of the volume, in cubic sub-blocks
        /// <summary>
        /// Voxel edge length of each block; the indexers and the scans use it for block arithmetic.
        /// </summary>
        const int bDim = 64; // block dimension

        public int xdim, ydim, zdim; // number of voxels in x, y, z
        /// <summary>
        /// Lengths of the blocks array along each axis; findNextBlock and findPrevBlock wrap their
        /// indices at these bounds.
        /// </summary>
        int nx, ny, nz; // block counts along x, y, z

        /// <summary>
        /// False until getNext/getPrev finds a first block and false again after a scan runs off
        /// the end, so the next call restarts from the first or last block.
        /// </summary>
        bool currentIsValid; // indicates whether blocks pointer and coord pointer are pointing to the same place
        IntPoint3D lastRasterVox = new IntPoint3D(-1, -1, -1);
        IntPoint3D lastRasterBlock = new IntPoint3D(-1, -1, -1);
        /// <summary>
        /// Cursor of getNext/getPrev: the block that holds the last returned voxel.
        /// </summary>
        IntPoint3D lastBlockIdx;
        /// <summary>
        /// Cursor of getNext/getPrev: the position of the last returned voxel inside lastBlockIdx,
        /// each coordinate 0..bDim-1.
        /// </summary>
        IntPoint3D lastInBlock;

        // for raster scans, keep lists of blocks in the cross-section, and then look-up:
        List<GenericVolume<T>>[,] blockListsYZ = null;
        /// <summary>
        /// Raster-row cursor: the voxel x inside the current block and the position in that row's
        /// block list; -1 for the position means no scan is in progress.
        /// </summary>
        int lastBlockYZx = -1;
        int lastBlockYZi = -1;
        
        /// <summary>
        /// constructor from any generic image volume
        /// </summary>
        /// <param name="im"></param>
        /// <param name="isoResMM"></param>
        public GenericSparseIsoVolume(Interfaces.IImageVolume16bitSlices im, Double isoResMM)
        {
            // internally store in isotropic or consistent resolution
            isoResMM = Math.Min(isoResMM, im.VoxelSizeX);
            // Together with the line above, this caps res at the finest voxel size; e.g. 1.0
            // requested with voxel sizes 0.5, 0.5, 2.0 gives 0.5.
            isoResMM = Math.Min(isoResMM, im.VoxelSizeY);
            isoResMM = Math.Min(isoResMM, im.VoxelSizeZ);
            init(im.extentMM(), isoResMM);
        }
        
        private void init(DoublePoint3D extentMM, double isoResMM)
        {
            res = isoResMM;
            this.extentMM = extentMM;
            // Voxel counts round up, so a partial voxel at the far edge still gets an index; e.g.
            // extent 100 mm at 0.3 mm gives 334.
            xdim = (int)Math.Ceiling(extentMM.x / isoResMM);
            ydim = (int)Math.Ceiling(extentMM.y / isoResMM);
            zdim = (int)Math.Ceiling(extentMM.z / isoResMM);
            double blockMM = bDim*isoResMM; // extent of a block in mm
            // Block counts also round up; e.g. extent 100 mm at res 0.5 gives blockMM 32 and
            // ceil(3.125) = 4 blocks on that axis.
            blocks = new GenericVolume<T>[(int)Math.Ceiling(extentMM.z / blockMM), (int)Math.Ceiling(extentMM.y / blockMM), (int)Math.Ceiling(extentMM.x / blockMM)];
            nz = blocks.GetLength(0);
            ny = blocks.GetLength(1);
            nx = blocks.GetLength(2);
        }

        /// <summary>
        /// find the 4 nearest neighbors, horizontally and vertically in the current slice (y,x)
        /// fewer if on boundary
        /// </summary>
        /// <returns></returns>
        public List<IntPoint3D> neighbors4(IntPoint3D p)
        {
            // Neighbors come in the order -x, -y, +x, +y, and only in-bounds ones are added, so a
            // corner voxel gets 2.
            List<IntPoint3D> nbs = new List<IntPoint3D>();
            if (p.x > 0)
                nbs.Add(new IntPoint3D(p.x - 1, p.y, p.z));
            if (p.y > 0)
                nbs.Add(new IntPoint3D(p.x, p.y - 1, p.z));
            if (p.x < xdim - 1)
                nbs.Add(new IntPoint3D(p.x + 1, p.y, p.z));
            if (p.y < ydim - 1)
                nbs.Add(new IntPoint3D(p.x, p.y + 1, p.z));
            return nbs;
        }
        /// <summary>
        /// find the 6 nearest neighbors, voxels sharing a face in (z,y,x)
        /// fewer if on boundary
        /// </summary>
        /// <returns></returns>
        public List<IntPoint3D> neighbors6(IntPoint3D p)
        {
            List<IntPoint3D> nbs = new List<IntPoint3D>();
            if (p.x > 0)
                nbs.Add(new IntPoint3D(p.x - 1, p.y, p.z));
            if (p.y > 0)
                nbs.Add(new IntPoint3D(p.x, p.y - 1, p.z));
            if (p.z > 0)
                nbs.Add(new IntPoint3D(p.x, p.y, p.z - 1));
            if (p.x < xdim - 1)
                nbs.Add(new IntPoint3D(p.x + 1, p.y, p.z));
            if (p.y < ydim - 1)
                nbs.Add(new IntPoint3D(p.x, p.y + 1, p.z));
            if (p.z < zdim - 1)
                nbs.Add(new IntPoint3D(p.x, p.y, p.z + 1));
            return nbs;
        }       
        public List<IntPoint3D> neighbors18(IntPoint3D p)
        {
            List<IntPoint3D> nbs = new List<IntPoint3D>();
            IntPoint3D t = p;
            // Scans the 3×3×3 cube around p, clipped to the volume bounds.
            for (t.z = Math.Max(0, p.z - 1); t.z <= Math.Min(zdim - 1, p.z + 1); t.z++)
                for (t.y = Math.Max(0, p.y - 1); t.y <= Math.Min(ydim - 1, p.y + 1); t.y++)
                    for (t.x = Math.Max(0, p.x - 1); t.x <= Math.Min(xdim - 1, p.x + 1); t.x++)
                    {
                        int d = Math.Abs(t.x - p.x) + Math.Abs(t.y - p.y) + Math.Abs(t.z - p.z);
                        // A Manhattan distance of 1 is a face neighbor and 2 an edge neighbor; 3
                        // is a corner and 0 is p itself, so both are left out.
                        if (d > 0 && d < 3)
                            nbs.Add(t);
                    }
            return nbs;
        }
        /// <summary>
        /// all voxels sharing point, face or edge (but not self)
        /// </summary>
        /// <returns></returns>
        public List<IntPoint3D> neighbors26(IntPoint3D p)
        {
            List<IntPoint3D> nbs = new List<IntPoint3D>();
            IntPoint3D t = p;
             for (t.z = Math.Max(0, p.z - 1); t.z <= Math.Min(zdim - 1, p.z + 1); t.z++)
                for (t.y = Math.Max(0, p.y - 1); t.y <= Math.Min(ydim - 1, p.y + 1); t.y++)
                    for (t.x = Math.Max(0, p.x - 1); t.x <= Math.Min(xdim - 1, p.x + 1); t.x++)
                        if (t.x != p.x || t.y != p.y || t.z != p.z)
                            nbs.Add(t);
            return nbs;
        }

        private IntPoint3D findNextBlock(IntPoint3D b)
        {
            // Steps the block index forward with x fastest, then y, then z, and returns the first
            // allocated block after b, or (-1,-1,-1) past the last one.
            do
            {
                b.x++;
                if (b.x == nx)
                {
                    b.x = 0;
                    b.y++;
                    if (b.y == ny)
                    {
                        b.y = 0;
                        b.z++;
                        // The scan ran past the last block row, so no allocated block follows b.
                        if (b.z == nz)
                            return new IntPoint3D(-1, -1, -1);
                        if (blocks[b.z, b.y, b.x] != null)
                            return b;
                    }
                    else
                    {
                        if (blocks[b.z, b.y, b.x] != null)
                            return b;
                    }
                }
            } while (blocks[b.z, b.y, b.x] == null);
            return b;
        }
        private IntPoint3D findPrevBlock(IntPoint3D b)
        {
            // Mirror of findNextBlock: steps backward and returns the previous allocated block, or
            // (-1,-1,-1) before the first.
            do
            {
                b.x--;
                if (b.x < 0)
                {
                    b.x = nx - 1;
                    b.y--;
                    if (b.y < 0)
                    {
                        b.y = ny - 1;
                        b.z--;
                        if (b.z < 0)
                            return new IntPoint3D(-1, -1, -1);
                        if (blocks[b.z, b.y, b.x] != null)
                            return b;
                    }
                    else
                    {
                        if (blocks[b.z, b.y, b.x] != null)
                            return b;
                    }
                }
            } while (blocks[b.z, b.y, b.x] == null);
            return b;
        }
        private T findNextVoxelInBlock(IntPoint3D b, IntPoint3D p)
        {
            T el;
            // Steps p forward inside block b with x fastest; on leaving the block it moves to the
            // next allocated block at (0,0,0). The found position is saved in lastInBlock and
            // lastBlockIdx so the following getNext resumes right after it.
            do
            {
                p.x++;
                if (p.x == bDim)
                {
                    p.x = 0;
                    p.y++;
                    if (p.y == bDim)
                    {
                        p.y = 0;
                        p.z++;
                        if (p.z == bDim)
                        {
                            p.z = 0;
                            // Saved right away so the cursor follows the new block even if its
                            // first voxel is empty and the scan goes on inside it.
                            b = this.findNextBlock(b);
                            lastBlockIdx = b;
                            if (b.x < 0)
                            {
                                currentIsValid = false;
                                return default(T);
                            }
                            if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                            {
                                lastInBlock = p;
                                return el;
                            }
                        }
                        else
                        {
                            if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                            {
                                lastInBlock = p;
                                return el;
                            }
                        }
                    }
                    else
                    {
                        if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                        {
                            lastInBlock = p;
                            return el;
                        }
                    }
                }
            } while ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) == null);
            lastInBlock = p;
            return el;
        }
        private T findPrevVoxelInBlock(IntPoint3D b, IntPoint3D p)
        {
            T el;
            do
            {
                p.x--;
                if (p.x < 0)
                {
                    // 63 is bDim - 1, the last index inside a block.
                    p.x = 63;
                    p.y--;
                    if (p.y < 0)
                    {
                        p.y = 63;
                        p.z--;
                        if (p.z < 0)
                        {
                            p.z = 63;
                            // After the first block runs out, currentIsValid becomes false, so the
                            // next getPrev restarts from the last block.
                            b = this.findPrevBlock(b);
                            lastBlockIdx = b;
                            if (b.x < 0)
                            {
                                currentIsValid = false;
                                return default(T);
                            }
                            if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                            {
                                lastInBlock = p;
                                return el;
                            }
                        }
                        else
                        {
                            if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                            {
                                lastInBlock = p;
                                return el;
                            }
                        }
                    }
                    else
                    {
                        if ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) != null)
                        {
                            lastInBlock = p;
                            return el;
                        }
                    }
                }
            } while ((el = blocks[b.z, b.y, b.x][p.z, p.y, p.x]) == null);
            lastInBlock = p;
            return el;
        }
        public void initRasterScan()
        {
            // compute list of blocks in each raster scan location
            blockListsYZ = new List<GenericVolume<T>>[zdim, ydim];
            // Must run before getRasterScanLineNext/Prev and again after any write that allocates
            // a new block. For each voxel row (z, y) it collects the allocated blocks crossing it,
            // in increasing block x, because the x loop is innermost within a fixed block z and y.
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                        if (blocks[z, y, x] != null)
                            for (int zz = z * bDim; zz < Math.Min(zdim, (z + 1) * bDim); zz++)
                                for (int yy = y * bDim; yy < Math.Min(ydim, (y + 1) * bDim); yy++)
                                {
                                    if (blockListsYZ[zz, yy] == null)
                                        blockListsYZ[zz, yy] = new List<GenericVolume<T>>();
                                    blockListsYZ[zz, yy].Add(blocks[z, y, x]);
                                }
        }
        
        /// <summary>
        /// iterator for one-row-at-a-time raster scan
        /// </summary>
        /// <param name="y0"></param>
        /// <param name="z0"></param>
        /// <returns></returns>
        public T getRasterScanLineNext(int y0, int z0)
        {
            // A row that crosses no allocated block returns default(T) at once and leaves the
            // cursor unchanged.
            if (blockListsYZ[z0, y0] == null)
                return default(T);
            // The cursor is not keyed by row, so read a row until default(T) before starting
            // another; -1 means begin at the row's first block.
            if (lastBlockYZi < 0)
            {
                lastBlockYZi = 0;
                lastBlockYZx = -1;
            }
            GenericVolume<T> bc = blockListsYZ[z0, y0][lastBlockYZi];
            // Row coordinates inside the block; e.g. y0 = 130 is local row 2 of block row 2.
            int yc = y0 % bDim;
            int zc = z0 % bDim;
            int xc = lastBlockYZx;
            do
            {
                xc++;
                while (xc < bDim)
                {
                    if (bc[zc, yc, xc] != null)
                    {
                        lastBlockYZx = xc;
                        return bc[zc, yc, xc] ;
                    }
                    xc++;
                }
                // This block's part of the row is used up, so restart just before x = 0 in the
                // next listed block.
                xc = -1;
                lastBlockYZi++;
                if (lastBlockYZi >= blockListsYZ[z0, y0].Count)
                {
                    // Resetting here means the next call with this row starts the scan over.
                    lastBlockYZi = -1;
                    return default(T);
                }
                bc = blockListsYZ[z0, y0][lastBlockYZi];
            } while (true);
        }

        public T getRasterScanLinePrev(int y0, int z0)
        {
            if (blockListsYZ[z0, y0] == null)
                return default(T);
            // Shares the cursor with getRasterScanLineNext, so mixing the two walks back and forth
            // from the current position.
            if (lastBlockYZi < 0)
            {
                lastBlockYZi = blockListsYZ[z0, y0].Count-1;
                lastBlockYZx = bDim;
            }
            GenericVolume<T> bc = blockListsYZ[z0, y0][lastBlockYZi];
            int yc = y0 % bDim;
            int zc = z0 % bDim;
            int xc = lastBlockYZx;
            do
            {
                xc--;
                while (xc >= 0)
                {
                    if (bc[zc, yc, xc] != null)
                    {
                        lastBlockYZx = xc;
                        return bc[zc, yc, xc];
                    }
                    xc--;
                }
                xc = bDim;
                lastBlockYZi--;
                // The decrement has left lastBlockYZi at -1, so the next call restarts from the
                // row's last block.
                if (lastBlockYZi < 0)
                    return default(T);
                bc = blockListsYZ[z0, y0][lastBlockYZi];
            } while (true);
        }



        /// <summary>
        /// returns values in "natural" order, that is, in the order of the blocks stored and
        /// each block increasing in z, y, and then x direction
        /// </summary>
        /// <returns></returns>
        public T getNext()
        {
            // Returns each assigned voxel value once per pass and default(T) at the end. A call
            // after the end starts a new pass, and getPrev shares the same cursor.
            if (!currentIsValid)
            {
                // x = -1 so the first increment in findNextVoxelInBlock lands on local (0,0,0).
                lastInBlock = new IntPoint3D(-1, 0, 0); // -1 for findNext
                IntPoint3D bb= findNextBlock(new IntPoint3D(-1, 0, 0));
                lastBlockIdx = bb;
                if (bb.x < 0)
                {
                    currentIsValid = false;
                    return default(T);
                }
                currentIsValid = true;
            }
            return this.findNextVoxelInBlock(lastBlockIdx, lastInBlock);
        }
        public T getPrev()
        {
            if (!currentIsValid)
            {
                lastInBlock = new IntPoint3D(bDim, bDim - 1, bDim - 1); // bDim for findPrev
                // x = nx so the first decrement lands on the last block index; lastInBlock
                // likewise makes the first decrement land on local (63,63,63).
                IntPoint3D bb = this.findPrevBlock(new IntPoint3D(nx, ny - 1, nz - 1));
                lastBlockIdx = bb;
                if (bb.x < 0)
                {
                    currentIsValid = false;
                    return default(T);
                }
                currentIsValid = true;
            }
            return this.findPrevVoxelInBlock(lastBlockIdx, lastInBlock);
        }



        public DoublePoint3D toMM(IntPoint3D p)
        {
            // Maps a voxel index to mm by scaling with res; e.g. index (4,0,2) at 0.5 mm gives
            // (2,0,1).
            return new DoublePoint3D(p.x * res, p.y * res, p.z * res);
        }
        public IntPoint3D toVox(DoublePoint3D p)
        {
            // Divides by res to get voxel units; IntPoint3D's constructor does the conversion to
            // integers.
            return new IntPoint3D(p.x / res, p.y / res, p.z / res);
        }
        
        public T this[IntPoint3D p]
        {
            get
            {
                // Integer division gives the block; e.g. p.x = 130 is block 2, local x 130 - 128 =
                // 2.
                int x = p.x / bDim;
                int y = p.y / bDim;
                int z = p.z / bDim;
                if (blocks[z, y, x] == null)
                    return default(T);
                // A voxel in an unallocated block reads as default(T) without allocating anything.
                return blocks[z, y, x][p.z - z * bDim, p.y - y * bDim, p.x - x * bDim];
            }
            set
            {
                int x = p.x / bDim;
                int y = p.y / bDim;
                int z = p.z / bDim;
                // The first write to a block allocates all 64³ voxels; writing default(T) later
                // does not free it, and a block allocated after initRasterScan is missing from the
                // row lists.
                if (blocks[z, y, x] == null)
                    blocks[z, y, x] = new GenericVolume<T>(bDim, bDim, bDim);
                blocks[z, y, x][p.z - z * bDim, p.y - y * bDim, p.x - x * bDim] = value;
            }
        }

        public T this[int z, int y, int x]
        {
            get
            {
                // Takes arguments in z, y, x order, as the blocks array does, and reorders them
                // into the point's x, y, z.
                return this[new IntPoint3D(x, y, z)];
            }
            set
            {
                this[new IntPoint3D(x, y, z)] = value;
            }
        }
    }
}
