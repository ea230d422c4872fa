/*
 * Serializable per-voxel record that pairs a position and raw value with a byte label, a
 * vesselness score and a direction vector.
 */
using System;
using System.Windows;

using Geometry;
using Interfaces;

namespace ImageClasses
{
    [System.Serializable]
    public struct VesselVoxel
    {
        public IntPoint3D p;
        public int val;
        public byte byteLabel;
        public float vesselness;
        public FloatVector3D direction;

        /// <summary>
        /// Label and vesselness start at 0 and direction at a default vector.
        /// </summary>
        public VesselVoxel( IntPoint3DWithValue pp )
        {
            this.p = new IntPoint3D( pp.x, pp.y, pp.z );
            this.byteLabel = 0;
            this.val = pp.val;
            this.direction = new FloatVector3D();
            this.vesselness = 0;
        }

        /// <summary>
        /// Direction starts as a default vector; every other field comes from the arguments.
        /// </summary>
        public VesselVoxel( IntPoint3D p0, int val0, byte byteLabel0, float vesselness0 )
        {
            this.p = p0;
            this.val = val0;
            this.byteLabel = byteLabel0;
            this.vesselness = vesselness0;
            this.direction = new FloatVector3D();
        }


    }
}
