/*
 * Serializable per-voxel record for rendering: a position, gradient direction and magnitude, a
 * label and a raw value.
 */
using System;
using System.Windows;

using Geometry;
using Interfaces;

namespace ImageClasses
{
    [System.Serializable]
    public struct RenderVoxel
    {
        public IntPoint3D p;
        public FloatVector3D gradDir;
        public float gradMag;
        public int label;
        public int val;

        /// <summary>
        /// Copies position and value from the source; label, gradient direction and magnitude start
        /// at their defaults.
        /// </summary>
        public RenderVoxel( IntPoint3DWithValue pp)
        {
            this.p = new IntPoint3D( pp.x, pp.y, pp.z );
            this.label = 0;
            this.val = pp.val;
            this.gradDir = new FloatVector3D();
            this.gradMag = 0;

        }
    }
}
