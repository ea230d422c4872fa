/*
 * Plain value structs for voxel indices and real-valued points and vectors, with arithmetic only
 * on the double types. Points add, scale and divide, and subtracting two points yields a
 * DoubleVector3D, which offers dot product, scaling, length and normalising. An IntPoint3D
 * converts implicitly to DoublePoint3D, so integer voxels can enter point arithmetic directly.
 */
using System;

namespace Geometry
{
    /// <summary>
    /// Voxel position (x = column, y = row, z = slice).
    /// </summary>
    [Serializable]
    public struct IntPoint3D
    {
        public int x, y, z;

        public IntPoint3D(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        // from mm/voxel quotients and gradient steps: round to the nearest voxel
        public IntPoint3D(double x, double y, double z)
        {
            this.x = (int)Math.Round(x);
            this.y = (int)Math.Round(y);
            this.z = (int)Math.Round(z);
        }
    }

    public struct DoublePoint3D
    {
        public double x, y, z;

        public DoublePoint3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Exact for every int, since each one fits a double.
        /// </summary>
        public static implicit operator DoublePoint3D(IntPoint3D p)
        {
            return new DoublePoint3D(p.x, p.y, p.z);
        }

        public static DoublePoint3D operator +(DoublePoint3D a, DoublePoint3D b)
        {
            return new DoublePoint3D(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        /// <summary>
        /// Together with + this forms averages; for example, (a + b) / 2 is the midpoint, so
        /// (0,0,0) and (2,4,6) give (1,2,3).
        /// </summary>
        public static DoublePoint3D operator /(DoublePoint3D a, double d)
        {
            return new DoublePoint3D(a.x / d, a.y / d, a.z / d);
        }

        /// <summary>
        /// Only the scalar-first order is defined for points, unlike DoubleVector3D, which accepts
        /// both orders.
        /// </summary>
        public static DoublePoint3D operator *(double d, DoublePoint3D a)
        {
            return new DoublePoint3D(d * a.x, d * a.y, d * a.z);
        }

        // point minus point is the vector from b to a
        public static DoubleVector3D operator -(DoublePoint3D a, DoublePoint3D b)
        {
            return new DoubleVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    public struct DoubleVector3D
    {
        public double x, y, z;

        public DoubleVector3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Copies the three components; because this is a struct, plain assignment does the same.
        /// </summary>
        public DoubleVector3D(DoubleVector3D v)
        {
            x = v.x;
            y = v.y;
            z = v.z;
        }

        /// <summary>
        /// Lets distances be compared without the square root; Length builds on it.
        /// </summary>
        public double LengthSquared()
        {
            return x * x + y * y + z * z;
        }

        public double Length()
        {
            return Math.Sqrt(LengthSquared());
        }

        public DoubleVector3D Normalized()
        {
            // A zero vector yields NaN components, since 0.0 / 0.0 is NaN in double arithmetic.
            return this / Length();
        }

        // dot product
        public static double operator *(DoubleVector3D a, DoubleVector3D b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static DoubleVector3D operator *(double d, DoubleVector3D a)
        {
            return new DoubleVector3D(d * a.x, d * a.y, d * a.z);
        }

        /// <summary>
        /// Forwards to the scalar-first form, so v * 2 and 2 * v agree.
        /// </summary>
        public static DoubleVector3D operator *(DoubleVector3D a, double d)
        {
            return d * a;
        }

        public static DoubleVector3D operator /(DoubleVector3D a, double d)
        {
            return new DoubleVector3D(a.x / d, a.y / d, a.z / d);
        }

        public static DoubleVector3D operator -(DoubleVector3D a, DoubleVector3D b)
        {
            return new DoubleVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    public struct FloatPoint3D
    {
        public float x, y, z;

        public FloatPoint3D(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [Serializable]
    public struct FloatVector3D
    {
        public float x, y, z;
    }

    public struct IntPoint2D
    {
        public int x, y;

        public IntPoint2D(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct DoublePoint2D
    {
        public double x, y;

        public DoublePoint2D(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct IntPoint3DWithValue
    {
        public int x, y, z, val;
    }

    public struct ColorPoint
    {
        public int x, y, z;
    }
}
