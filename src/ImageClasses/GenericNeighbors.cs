using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Interfaces;
using Geometry;
using System.Windows.Media.Media3D;

namespace ImageClasses
{
    /// <summary>
    /// finds neighbors (given some arbitrary comparison) in a neighborhood around a given point P in 3D space
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class GenericNeighbors<T>
    {
        // stores full set of objects aggregated into subvolumes for fast local retrieval
        GenericVolume<List<T>> vol;
        /// <summary>
        /// coo[z,y,x] holds the coordinates of vol[z,y,x] at the same indices, followed by
        /// coordinate-only entries. Whenever a coo list exists, the vol list of that box exists
        /// too, because queries test only coo before reading vol.
        /// </summary>
        GenericVolume<List<DoublePoint3D>> coo; // stores coordinates as well so that neighborhood retrieval is faster
        double boxMM;
        double halfBoxDiagMM;
        DoublePoint3D dimMM;


        /// <summary>
        /// The grid spans the image extent in mm, starting at 0.
        /// </summary>
        public GenericNeighbors(ImageRWfloat im, double boxMM = 10)
        {
            this.boxMM = boxMM;
            dimMM = new DoublePoint3D(im.NrOfVoxelsX * im.VoxelSizeX, im.NrOfVoxelsY * im.VoxelSizeY, im.NrOfVoxelsZ * im.VoxelSizeZ);
            Clear(); 
        }

        public GenericNeighbors(Interfaces.IImageVolume16bitSlices im, double boxMM = 10)
        {
            this.boxMM = boxMM;
            dimMM = new DoublePoint3D(im.NrOfVoxelsX * im.VoxelSizeX, im.NrOfVoxelsY * im.VoxelSizeY, im.NrOfVoxelsZ * im.VoxelSizeZ);
            Clear(); 
        }

        public GenericNeighbors(Interfaces.IImageVolume8bitSlices im, double boxMM = 10)
        {
            this.boxMM = boxMM;
            dimMM = new DoublePoint3D(im.NrOfVoxelsX * im.VoxelSizeX, im.NrOfVoxelsY * im.VoxelSizeY, im.NrOfVoxelsZ * im.VoxelSizeZ);
            Clear(); 
        }

        /// <summary>
        /// Only this volume's size in mm is used. The field vol is built by Clear, not taken from
        /// this argument.
        /// </summary>
        public GenericNeighbors(GenericVolume<T> vol, double boxMM = 10)
        {
            this.boxMM = boxMM;
            dimMM = new DoublePoint3D(vol.xdim * vol.xdist, vol.ydim * vol.ydist, vol.zdim * vol.zdist);
            Clear(); 
        }

        /// <summary>
        /// removes all elements from stored data
        /// </summary>
        public void Clear()
        {
            // The 1% margin keeps a point lying exactly on the far edge inside the grid. With
            // dimMM.x = 100 and boxMM = 10, the width becomes 10.1, giving 10 boxes, and floor(100
            // / 10.1) = 9 is the last box. Each call multiplies boxMM again.
            boxMM *= 1.01;
            vol = new GenericVolume<List<T>>((int)Math.Ceiling(dimMM.x / boxMM), (int)Math.Ceiling(dimMM.y / boxMM), (int)Math.Ceiling(dimMM.z / boxMM));
            coo = new GenericVolume<List<DoublePoint3D>>(vol.xdim, vol.ydim, vol.zdim);
            // This is half the space diagonal of a box, about 0.866 * boxMM (8.75 for 10.1). No
            // point in a box lies farther than this from its center.
            halfBoxDiagMM = 0.5 * Math.Sqrt(3 * boxMM * boxMM);
        }

        /// <summary>
        /// Add element to aggregate storage. pMM is in MM
        /// </summary>
        /// <param name="element"></param>
        /// <param name="p"></param>
        public void Add(T element, DoublePoint3D pMM)
        {
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            // Points outside the grid are dropped without notice, including negative coordinates,
            // whose floor is negative.
            if ((x < 0) || (x >= vol.xdim) || (y < 0) || (y >= vol.ydim) || (z < 0) || (z >= vol.zdim))
                return; // pMM is out of range
            if (vol[z, y, x] == null)
                vol[z, y, x] = new List<T>();
            if (coo[z, y, x] == null)
                coo[z, y, x] = new List<DoublePoint3D>();
            vol[z, y, x].Add(element);
            // Inserting at the element's own index keeps element and coordinate aligned ahead of
            // coordinate-only entries. With one coordinate-only point stored, the new coordinate
            // goes to index 0 and the old one moves to 1.
            coo[z, y, x].Insert(vol[z, y, x].Count - 1, pMM); // before any coordinates added on their own, so indices match
        }

        /// <summary>
        /// you can add coordinates without adding the same-index element; only the coordinate queries return them
        /// </summary>
        /// <param name="pMM"></param>
        public void Add(DoublePoint3D pMM)
        {
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            if ((x < 0) || (x >= vol.xdim) || (y < 0) || (y >= vol.ydim) || (z < 0) || (z >= vol.zdim))
                return; // pMM is out of range
            // The vol list is created even though nothing goes into it, so queries that find a coo
            // list can read vol.
            if (vol[z, y, x] == null)
                vol[z, y, x] = new List<T>();
            if (coo[z, y, x] == null)
                coo[z, y, x] = new List<DoublePoint3D>();
            coo[z, y, x].Add(pMM);
        }


        /// <summary>
        /// remove element at coordinates pMM. pMM is expected to have units MM
        ///returns false if the exact location does not have the given element
        /// </summary>
        /// <param name="element"></param>
        /// <param name="pMM"></param>
        /// <returns></returns>
        public bool Remove(T element, DoublePoint3D pMM)
        {
            // Only the box containing pMM is searched, so pMM must fall in the same box the
            // element was added with; the exact coordinate need not match.
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            if ((x < 0) || (x >= vol.xdim) || (y < 0) || (y >= vol.ydim) || (z < 0) || (z >= vol.zdim))
                return false; // pMM is out of range
            if (vol[z, y, x] != null)
            {
                for (int ii = 0; ii < vol[z, y, x].Count; ii++)
                {
                    if (vol[z, y, x][ii].Equals(element))
                    {
                        // Only the first Equals match is removed, and the same index is removed
                        // from both lists to keep them aligned.
                        vol[z, y, x].RemoveAt(ii);
                        coo[z, y, x].RemoveAt(ii);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// this one is potentially extremely slow since it requires full traversal of all objects
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public bool Remove(T element)
        {
            for (int z = 0; z < coo.zdim; z++)
                for (int y = 0; y < coo.ydim; y++)
                    for (int x = 0; x < coo.xdim; x++)
                    {
                        if (vol[z, y, x] != null)
                        {
                            for (int ii = 0; ii < vol[z, y, x].Count; ii++)
                            {
                                // Only the first match across all boxes is removed.
                                if (vol[z, y, x][ii].Equals(element))
                                {
                                    vol[z, y, x].RemoveAt(ii);
                                    coo[z, y, x].RemoveAt(ii);
                                    return true;
                                }
                            }
                        }
                    }
            return false;
        }

        /// <summary>
        /// returns null if no neighbor within radMM
        /// </summary>
        /// <param name="p"></param>
        /// <param name="radMM"></param>
        /// <returns></returns>
        public T getClosestNeighbor(DoublePoint3D pMM, double radMM)
        {
            // This is the number of boxes searched on each side. radMM = 15 and boxMM = 10.1 give
            // 2, i.e. a 5x5x5 block, clamped to the grid.
            int boxrad = (int)Math.Ceiling(radMM / boxMM);
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            T best = default(T);
            // Starting at radMM limits the result to that distance. With <=, a later point at an
            // equal distance replaces the earlier one, and default(T) is returned when nothing
            // qualifies.
            double minDist = radMM;
            for (int zz = Math.Max(0, z - boxrad); zz <= Math.Min(coo.zdim - 1, z + boxrad); zz++)
                for (int yy = Math.Max(0, y - boxrad); yy <= Math.Min(coo.ydim - 1, y + boxrad); yy++)
                    for (int xx = Math.Max(0, x - boxrad); xx <= Math.Min(coo.xdim - 1, x + boxrad); xx++)
                        if (coo[zz, yy, xx] != null)
                            // compute if the center of the box sits inside the neighborhood sphere
                            if ((boxMM * new DoublePoint3D(xx + 0.5, yy + 0.5, zz + 0.5) - pMM).Length() <= radMM + halfBoxDiagMM)
                            {
                                double d;
                                // This loops over vol's count only, so coordinate-only points are
                                // ignored.
                                for (int ii = 0; ii < vol[zz, yy, xx].Count; ii++)
                                    if ((d = (coo[zz, yy, xx][ii] - pMM).Length()) <= minDist)
                                    {
                                        best = vol[zz, yy, xx][ii];
                                        minDist = d;
                                    }
                            }
            return best;
        }

        /// <summary>
        /// get neighbors in radius of pMM. Expected radMM units is in MM
        /// </summary>
        /// <param name="pMM"></param>
        /// <param name="radMM"></param>
        /// <returns></returns>
        public List<T> getNeighbors(DoublePoint3D pMM, double radMM)
        {
            List<T> neighbors = new List<T>();
            int boxrad = (int)Math.Ceiling(radMM / boxMM);
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            for (int zz = Math.Max(0, z - boxrad); zz <= Math.Min(coo.zdim - 1, z + boxrad); zz++)
                for (int yy = Math.Max(0, y - boxrad); yy <= Math.Min(coo.ydim - 1, y + boxrad); yy++)
                    for (int xx = Math.Max(0, x - boxrad); xx <= Math.Min(coo.xdim - 1, x + boxrad); xx++)
                        if (coo[zz, yy, xx] != null)
                            // compute if the center of the box sits inside the neighborhood sphere
                            if ((boxMM * new DoublePoint3D(xx + 0.5, yy + 0.5, zz + 0.5) - pMM).Length() <= radMM + halfBoxDiagMM)
                            {
                                // Bounded by vol's count, so coordinate-only points are skipped.
                                for (int ii = 0; ii < vol[zz, yy, xx].Count; ii++)
                                    if ((coo[zz, yy, xx][ii] - pMM).Length() <= radMM)
                                        neighbors.Add(vol[zz, yy, xx][ii]);
                            }
            return neighbors;
        }

        /// <summary>
        /// retrieves the boxes involved in the neighborhood. does not test for False Positives
        /// </summary>
        /// <param name="pMM"></param>
        /// <param name="radMM"></param>
        /// <returns></returns>
        public List<T> getNeighborsBlock(DoublePoint3D pMM, double radMM)
        {
            // A box passes when its center is within radMM + halfBoxDiagMM, so returned elements
            // can lie up to radMM plus a full box diagonal away.
            List<T> neighbors = new List<T>();
            int boxrad = (int)Math.Ceiling(radMM / boxMM);
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            for (int zz = Math.Max(0, z - boxrad); zz <= Math.Min(coo.zdim - 1, z + boxrad); zz++)
                for (int yy = Math.Max(0, y - boxrad); yy <= Math.Min(coo.ydim - 1, y + boxrad); yy++)
                    for (int xx = Math.Max(0, x - boxrad); xx <= Math.Min(coo.xdim - 1, x + boxrad); xx++)
                        if (coo[zz, yy, xx] != null)
                            // compute if the center of the box sits inside the neighborhood sphere
                            if ((boxMM * new DoublePoint3D(xx + 0.5, yy + 0.5, zz + 0.5) - pMM).Length() <= radMM + halfBoxDiagMM)
                                neighbors.AddRange(vol[zz, yy, xx]);
            return neighbors;
        }

        /// <summary>
        /// get neighborhood coordinates in radius of pMM. Expected radMM units is in MM
        /// </summary>
        /// <param name="pMM"></param>
        /// <param name="radMM"></param>
        /// <returns></returns>
        public List<DoublePoint3D> getNeighborCoordinates(DoublePoint3D pMM, double radMM)
        {
            List<DoublePoint3D> neighbors = new List<DoublePoint3D>();
            int boxrad = (int)Math.Ceiling(radMM / boxMM);
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            for (int zz = Math.Max(0, z - boxrad); zz <= Math.Min(coo.zdim - 1, z + boxrad); zz++)
                for (int yy = Math.Max(0, y - boxrad); yy <= Math.Min(coo.ydim - 1, y + boxrad); yy++)
                    for (int xx = Math.Max(0, x - boxrad); xx <= Math.Min(coo.xdim - 1, x + boxrad); xx++)
                        if (coo[zz, yy, xx] != null)
                            // compute if the center of the box sits inside the neighborhood sphere
                            if ((boxMM * new DoublePoint3D(xx + 0.5, yy + 0.5, zz + 0.5) - pMM).Length() <= radMM + halfBoxDiagMM)
                            {
                                // This iterates coo, so coordinate-only points are included.
                                for (int ii = 0; ii < coo[zz, yy, xx].Count; ii++)
                                    if ((coo[zz, yy, xx][ii] - pMM).Length() <= radMM)
                                        neighbors.Add(coo[zz, yy, xx][ii]);
                            }
            return neighbors;
        }

        /// <summary>
        /// does a quick local search and returns true if there exists a neighbor in <rad>MM distance from coordinate <pMM>
        /// uses preaggregated structure
        /// </summary>
        /// <param name="pMM"></param>
        /// <param name="radMM"></param>
        /// <returns></returns>
        public bool testForSingleCloseNeighbor(DoublePoint3D pMM, double radMM)
        {
            int boxrad = (int)Math.Ceiling(radMM / boxMM);
            int x = (int)Math.Floor(pMM.x / boxMM);
            int y = (int)Math.Floor(pMM.y / boxMM);
            int z = (int)Math.Floor(pMM.z / boxMM);
            for (int zz = Math.Max(0, z - boxrad); zz <= Math.Min(coo.zdim - 1, z + boxrad); zz++)
                for (int yy = Math.Max(0, y - boxrad); yy <= Math.Min(coo.ydim - 1, y + boxrad); yy++)
                    for (int xx = Math.Max(0, x - boxrad); xx <= Math.Min(coo.xdim - 1, x + boxrad); xx++)
                        if (coo[zz, yy, xx] != null)
                            // compute if the center of the box sits inside the neighborhood sphere
                            if ((boxMM * new DoublePoint3D(xx + 0.5, yy + 0.5, zz + 0.5) - pMM).Length() <= radMM + halfBoxDiagMM)
                            {
                                // Coordinate-only points count here too, and the search stops at
                                // the first one within radMM.
                                for (int ii = 0; ii < coo[zz, yy, xx].Count; ii++)
                                    if ((coo[zz, yy, xx][ii] - pMM).Length() <= radMM)
                                        return true;
                            }
            return false;
        }
    }
}
