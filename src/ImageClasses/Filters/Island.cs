/*
 * Holds the data of one island: its label and list index, seed, millimetre centre, bounding box,
 * voxels, candidate neighbours and the triangles and edges attached to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
namespace ImageClasses.Filters
{
    public class Island
    {
        public int label, index; // quantized image value, and index in island list
        public int startSize, distalVoxels, proximalVoxels;
        public IntPoint3D seed;
        public DoublePoint3D cenMM;

        public IntPoint3D bbMin;
        public IntPoint3D bbMax;

        /// <summary>
        /// Index i here pairs with entry i of neighborDistList.
        /// </summary>
        public List<int> neighborIndexList = new List<int>(); // potential neighbor island indices
        public List<double> neighborDistList = new List<double>(); // potential neighbor island center distances
        public List<IntPoint3D> voxelList = new List<IntPoint3D>();

        public bool touchesBoundary;
        public int mergers;
        public IntPoint3D lastPoint;
        public List<int> triangles = new List<int>();
        public List<int> edges = new List<int>();

        /// <summary>
        /// Ignores an index already present and keeps the list sorted ascending; each call costs a
        /// linear search plus a full sort.
        /// </summary>
        public void addEdge(int iEdge)
        {
            if (edges.Contains(iEdge))
                return;
            edges.Add(iEdge);
            edges.Sort();
        }
        public void addTriangle(int iTriangle)
        {
            if (triangles.Contains(iTriangle))
                return;
            triangles.Add(iTriangle);
            triangles.Sort();
        }
    }
}
