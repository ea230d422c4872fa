/*
 * Diagonalises a symmetric 3x3 matrix by plane rotations, each zeroing one off-diagonal pair.
 * Sweeps repeat until all three off-diagonals are exactly zero or 50 sweeps have passed. The
 * rotations are multiplied into v, whose columns end up as the eigenvectors, and the sorted
 * results are stored for the two getters.
 */
using System;
using System.Linq;
using Geometry;

namespace MathUtil
{
    /// <summary>
    /// Eigen decomposition of a symmetric 3x3 matrix (cyclic Jacobi rotations).
    /// Eigenvalue i belongs to eigenvector i; both are ordered by absolute eigenvalue, largest first.
    /// </summary>
    public class CovarianceMatrix
    {
        double[] eigenvals = new double[3];
        DoubleVector3D[] eigenVectors = new DoubleVector3D[3];

        public CovarianceMatrix(double[,] m)
        {
            // Works on a copy, so the caller's matrix stays unchanged.
            double[,] a = (double[,])m.Clone();
            double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) == 0.0)
                    break;
                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        // Skipping zero entries also keeps the division in theta finite.
                        if (a[p, q] == 0.0)
                            continue;
                        // Example: for p = 0, q = 1 with a00 = a11 = 2 and a01 = 1, theta is 0, t
                        // is 1 and c = s = 1/√2; the rotation leaves a00 = 1, a11 = 3 and a01 = 0.
                        double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        // This is the smaller root of t² + 2θt − 1 = 0, so |t| ≤ 1 and the
                        // rotation angle stays within 45 degrees.
                        double t = Math.Sign(theta == 0.0 ? 1.0 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        double c = 1.0 / Math.Sqrt(t * t + 1.0);
                        double s = t * c;
                        for (int k = 0; k < 3; k++)   // a = J^T a J
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
                }
            }
            // Ordered by magnitude, so an eigenvalue of -5 comes before one of 3.
            int[] order = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(a[i, i])).ToArray();
            for (int i = 0; i < 3; i++)
            {
                int j = order[i];
                eigenvals[i] = a[j, j];
                eigenVectors[i] = new DoubleVector3D(v[0, j], v[1, j], v[2, j]);
            }
        }

        /// <summary>
        /// Returns the stored array itself, so a caller's changes show in later calls.
        /// </summary>
        public double[] GetEigenvals()
        {
            return eigenvals;
        }

        public DoubleVector3D[] GetEigenVectors()
        {
            return eigenVectors;
        }
    }

    public class CovarianceMatrix3x3 : CovarianceMatrix
    {
        public CovarianceMatrix3x3(double[,] m) : base(m)
        {
        }
    }
}
