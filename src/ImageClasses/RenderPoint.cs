/*
 * Holds one volume point's data: integer position, intensity, colour, labelling and Hessian
 * fields. Both constructors copy the coordinates from an IntPoint3D and zero every scalar field;
 * they differ only in whether the Hessian arrays exist.
 */
using Geometry;
using System;

namespace ImageClasses
{
    [Serializable]
    public struct RenderPoint
    {
        public int x;
        public int y;
        public int z;
        public int val;
        public UInt16 HU;
        public int opacity;
        public byte r;
        public byte g;
        public byte b;
        public byte a;
        public float connec;
        /// <summary>
        /// These arrays have length 3 when built with curv, but are null with the one-argument
        /// constructor. Copying the struct shares the arrays rather than duplicating them.
        /// </summary>
        public float[] HesseEigenval;
        public float[] HesseEigenvec0;
        public double[] HesseScaleSpace;
        public byte label;
        public byte color;
        public int lap;
        public int nr;
        public int parentNr;
        public float priority;
        public RenderPoint(IntPoint3D p, double[] curv)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            val = 0;
            HU = 0;
            opacity = 0;
            r = g = b = a = 0;
            connec = 0.0f;
            HesseEigenval = new float[3];
            HesseEigenvec0 = new float[3];
            // Stores the caller's array reference, so later changes to curv show through here.
            HesseScaleSpace = curv;
            label = color = 0;
            lap = 0;
            nr = parentNr = 0;
            priority = 0.0f;
        }
        public RenderPoint(IntPoint3D p)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            val = 0;
            HU = 0;
            opacity = 0;
            r = g = b = a = 0;
            connec = 0.0f;
            // Code reading these arrays must check for null first.
            HesseEigenval = null;
            HesseEigenvec0 = null;
            HesseScaleSpace = null;
            label = color = 0;
            lap = 0;
            nr = parentNr = 0;
            priority = 0.0f;
        }
    }
}
