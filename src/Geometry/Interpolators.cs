using System;

namespace Geometry
{
    /// <summary>
    /// Separable interpolation in a 4x4x4 sample s[x][y][z]: index 1 is the voxel floor(coord),
    /// fx, fy, fz in [0,1) the offsets from it. The 1-D formula is applied along x, then y, then z.
    /// </summary>
    public abstract class Cubic4Interpolator
    {
        protected abstract double interpolate(double p0, double p1, double p2, double p3, double t);

        public double getValue(double[][][] s, double fx, double fy, double fz)
        {
            double[] alongZ = new double[4];
            for (int iz = 0; iz < 4; iz++)
            {
                double[] alongY = new double[4];
                for (int iy = 0; iy < 4; iy++)
                    alongY[iy] = interpolate(s[0][iy][iz], s[1][iy][iz], s[2][iy][iz], s[3][iy][iz], fx);
                alongZ[iz] = interpolate(alongY[0], alongY[1], alongY[2], alongY[3], fy);
            }
            return interpolate(alongZ[0], alongZ[1], alongZ[2], alongZ[3], fz);
        }
    }

    /// <summary>
    /// Cubic Lagrange polynomial through the four samples, as in ImageVolumeUtilities.subsampleIsoSplineTriCubic.
    /// </summary>
    public class TricubicInterpolator : Cubic4Interpolator
    {
        protected override double interpolate(double p0, double p1, double p2, double p3, double t)
        {
            double f1 = p0 - p1, f3 = p2 - p1, f4 = p3 - p1;
            double B = -1.0 / 3.0 * f1 + f3 - 1.0 / 6.0 * f4;
            double C = 0.5 * f1 + 0.5 * f3;
            double D = -1.0 / 6.0 * f1 - 0.5 * f3 + 1.0 / 6.0 * f4;
            return p1 + B * t + C * t * t + D * t * t * t;
        }
    }

    /// <summary>
    /// Catmull-Rom spline, as Upsampling.getCubicValue.
    /// </summary>
    public class TriCatmullRomInterpolator : Cubic4Interpolator
    {
        protected override double interpolate(double p0, double p1, double p2, double p3, double t)
        {
            return p1 + 0.5 * t * (p2 - p0 + t * (2 * p0 - 5 * p1 + 4 * p2 - p3 + t * (3 * (p1 - p2) + p3 - p0)));
        }
    }

    /// <summary>
    /// Separable interpolation in a 3x3x3 sample s[x][y][z]: index 1 is the voxel round(coord),
    /// fx, fy, fz in [-0.5,0.5] the offsets from it.
    /// </summary>
    public abstract class Quadratic3Interpolator
    {
        // weights of the samples at -1, 0, +1 for the offset t
        protected abstract void weights(double t, out double w0, out double w1, out double w2);

        public double getValue(double[][][] s, double fx, double fy, double fz)
        {
            double x0, x1, x2, y0, y1, y2, z0, z1, z2;
            weights(fx, out x0, out x1, out x2);
            weights(fy, out y0, out y1, out y2);
            weights(fz, out z0, out z1, out z2);
            double[] wx = { x0, x1, x2 }, wy = { y0, y1, y2 }, wz = { z0, z1, z2 };
            double val = 0;
            for (int ix = 0; ix < 3; ix++)
                for (int iy = 0; iy < 3; iy++)
                    for (int iz = 0; iz < 3; iz++)
                        val += wx[ix] * wy[iy] * wz[iz] * s[ix][iy][iz];
            return val;
        }
    }

    /// <summary>
    /// Quadratic Lagrange polynomial through the three samples.
    /// </summary>
    public class TriQuadraticInterpolator : Quadratic3Interpolator
    {
        protected override void weights(double t, out double w0, out double w1, out double w2)
        {
            w0 = 0.5 * t * (t - 1);
            w1 = 1 - t * t;
            w2 = 0.5 * t * (t + 1);
        }
    }

    /// <summary>
    /// Interpolating piecewise quadratic kernel (Dodgson, r = 1): h(d) = 1 - 2d^2 for |d| &lt;= 1/2,
    /// d^2 - 5/2|d| + 3/2 for 1/2 &lt; |d| &lt;= 3/2; continuous where the nearest voxel changes.
    /// </summary>
    public class TriFranzQuadraticCubicInterpolator : Quadratic3Interpolator
    {
        protected override void weights(double t, out double w0, out double w1, out double w2)
        {
            w0 = t * t - 0.5 * t;
            w1 = 1 - 2 * t * t;
            w2 = t * t + 0.5 * t;
        }
    }
}
