/*
 * Provides voxel-level second-derivative measures on 16-bit volumes and simple label morphology,
 * cropping and noise estimation. The 3x3 eigenvalue routines are a closed-form trigonometric cubic
 * solver and a bracketed Newton-Raphson solver. They return eigenvalues ordered by decreasing
 * magnitude with the sign kept, and return an all-zero array when no result is found.
 * getHesseNormal passes a Hesse matrix through getHesseNormalFromMatrix, which keeps an
 * eigenvector only for a strongly dominant negative eigenvalue. The Laplace helpers clamp
 * intensities and take second differences along a direction or line. The 2D Hesse helpers solve
 * the in-plane 2x2 case directly.
 */
using System;
using System.Collections.Generic;

using System.Windows;

using Interfaces;
using Geometry;
using MathUtil;

namespace ImageClasses
{
    public static partial class ImageVolumeUtilities
    {
        /// <summary>
        /// The Hesse normal (the tissue normal obtained from the Hesse matrix) is
        /// computed using the contents of the Hesse matrix given as an input
        /// </summary>
        /// <param name="m">Hesse matrix as input</param>
        /// <returns>Hesse normal</returns>
        private static DoubleVector3D getHesseNormalFromMatrix(double[,] m)
        {
            // The default-constructed vector is what the caller receives whenever the dominance
            // test below fails.
            DoubleVector3D v = new DoubleVector3D();

            // Mirroring the upper triangle into the lower one means callers only need to fill the
            // upper triangle; the caller's array is modified in place.
            m[1, 0] = m[0, 1];
            m[2, 0] = m[0, 2];
            m[2, 1] = m[1, 2];

            MathUtil.CovarianceMatrix covMat = new MathUtil.CovarianceMatrix3x3(m);

            double[] eigenval = covMat.GetEigenvals();
            DoubleVector3D[] eigenVect = covMat.GetEigenVectors();

            // The first eigenvector is accepted only if its eigenvalue is negative and more than
            // 1.5 times the second in magnitude, e.g. -30 against 10 passes (30 > 15) but -30
            // against 25 fails (30 < 37.5).
            if (eigenval[0] < 0 && Math.Abs(eigenval[0]) > 1.5 * Math.Abs(eigenval[1]))
            {
                v = new Geometry.DoubleVector3D(eigenVect[0]);
            }


            return v;
        }

        /// <summary>
        /// Calls getHesseMatrix and calls a method to compute the Hesse normal
        /// </summary>
        /// <param name="image">The input images.</param>
        /// <param name="p">Point coordinates where the Hesse matrx is computed</param>
        /// <param name="clampHigh">HU threshold for clamping.</param>
        /// <param name="minLap">Minimum lambda value for discarding null Hesse matrices.</param>
        /// <returns>Normal vector of the tissue.</returns>
        public static DoubleVector3D getHesseNormal(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minLap = 0.0)
        {
            // A null matrix falls through to the default vector, so callers always get a vector
            // back.
            double[,] m = ImageVolumeUtilities.getHesseMatrix(image, p.x, p.y, p.z, clampHigh, minLap);

            if (m != null)
            {
                return getHesseNormalFromMatrix(m);
            }
            else
            {
                return new DoubleVector3D();
            }
        }


        /// <summary>
        /// Three compare-and-swap steps sort the three values in place by decreasing absolute
        /// value, keeping signs, e.g. [1, -5, 3] becomes [-5, 1, 3] after the first swap and then
        /// [-5, 3, 1] after the last one; the array needs at least three entries.
        /// </summary>
        public static void orderEigenvalues(double[] eigval)
        {
            // Ordering eigenvalues

            if (Math.Abs(eigval[0]) < Math.Abs(eigval[1]))
            {
                double tmpLambda = eigval[0];
                eigval[0] = eigval[1];
                eigval[1] = tmpLambda;
            }
            if (Math.Abs(eigval[0]) < Math.Abs(eigval[2]))
            {
                double tmpLambda = eigval[0];
                eigval[0] = eigval[2];
                eigval[2] = tmpLambda;
            }
            if (Math.Abs(eigval[1]) < Math.Abs(eigval[2]))
            {
                double tmpLambda = eigval[1];
                eigval[1] = eigval[2];
                eigval[2] = tmpLambda;
            }
        }




        // Code from version 2.9

        /*****************************************************************************
         *
         *  PFH: Eigenwerte der Matrix (3x3)
         *
         ****************************************************************************/
        /// <summary>
        /// PFH: Eigenwerte der Matrix (3x3).
        /// </summary>
        public static double[] pfh_cl_eigenVec3D(double[,] M)
        {
            // Only eigenvalues are computed; the array stays all zero when the cubic has no three
            // real roots, so zeros act as the failure result.
            double[] l = new double[3];        //lambda -> Eigenwerte
            double q, b, c, d;
            double ul;

            /************************* Eigenwerte ************/

            /* Charakteristisches Polynom */
            /* l^3+bl^2+cl+d=0 */
            b = -M[0, 0] - M[1, 1] - M[2, 2];

            // With b = -trace, c as the sum of the principal 2x2 minors and d = -determinant, the
            // characteristic polynomial is l^3 + b l^2 + c l + d.
            c = -M[0, 1] * M[1, 0] + M[0, 0] * M[1, 1] - M[0, 2] * M[2, 0] + M[0, 0] * M[2, 2]
              - M[1, 2] * M[2, 1] + M[1, 1] * M[2, 2];

            d = -M[0, 1] * M[1, 2] * M[2, 0] + M[0, 2] * M[1, 1] * M[2, 0] - M[0, 2] * M[1, 0] * M[2, 1]
              + M[0, 0] * M[1, 2] * M[2, 1] + M[0, 1] * M[1, 0] * M[2, 2] - M[0, 0] * M[1, 1] * M[2, 2];

            // subst. x = h - b/3
            // x^3 + p*x + q = 0

            double p = ((3.0 * c) - (b * b)) / 3.0;
            // p and q are the coefficients of the depressed cubic obtained by shifting l by -b/3.
            q = (((2.0 * b * b * b) / 27.0) - ((b * c) / 3.0)) + d;


            double d1;

            // d1 is the cubic discriminant; three real roots need d1 <= 0 and p <= 0, and the
            // small positive slack tolerates rounding for repeated roots.
            d1 = ((p * p * p) / 27.0) + ((q * q) / 4.0);

            /* wenn p<=0 and d1<=0 in Ordnung */
            if (((d1 <= 0.000001) && (p <= 0)))
            {
                double phi, x;
                int i;

                ul = Math.Abs(p);
                // x is sign(q) * sqrt(|p| / 3), the scale of the trigonometric solution, and ul
                // becomes q / (2 x^3), the cosine argument for 3*phi.
                x = (q < 0 ? -1.0 : 1.0) * Math.Sqrt(ul / 3.0);
                ul = x * x * x;
                ul = q / (2.0 * ul);
                // For a discriminant near zero (a repeated root) the argument is forced to exactly
                // +1 or -1 so Acos stays defined.
                if (d1 > -0.000001)
                {
                    ul = ul / Math.Abs(ul);
                }
                // An argument outside [-1, 1] has no real Acos, so the zero array is returned.
                if (Math.Abs(ul) > 1)
                {
                    return l;
                }

                /* lambda bestimmen */
                phi = Math.Acos(ul);

                for (i = 0; i < 3; i++)
                {
                    // Each root is -2x cos(phi/3 + 2 pi i/3) - b/3; for diag(1, 2, 3) this gives p
                    // = -1, q = 0, phi = pi/2 and roots 1, 3, 2.
                    ul = -2 * x * Math.Cos((phi / 3.0) + i * 2.0 * Math.PI / 3.0) - (b / 3.0);
                    l[i] = ul;
                }
            }

            // The same three-step magnitude sort as orderEigenvalues, so diag(1, 2, 3) ends as [3,
            // 2, 1].
            if (Math.Abs(l[0]) < Math.Abs(l[1]))
            {
                ul = l[0];
                l[0] = l[1];
                l[1] = ul;
            }

            if (Math.Abs(l[0]) < Math.Abs(l[2]))
            {
                ul = l[0];
                l[0] = l[2];
                l[2] = ul;
            }

            if (Math.Abs(l[1]) < Math.Abs(l[2]))
            {
                ul = l[1];
                l[1] = l[2];
                l[2] = ul;
            }

            // A NaN in the leading slot marks a failed solve and is replaced by the all-zero
            // result.
            if (Double.IsNaN(l[0]))
            {
                l = new double[3];
                return l;
            }

            return l;
        }

        /*****************************************************************************
         *
         *  eigenValuesNewtonRaphson: Eigenwerte  
         *
         ****************************************************************************/
        public static double[] eigenValuesNewtonRaphson(double A11, double A12, double A13, double A22, double A23, double A33)
        {
            // Takes the six upper-triangle entries of a symmetric matrix and finds one root of the
            // characteristic cubic f(l) = l^3 + d l^2 + s l + b by safeguarded Newton iteration,
            // then deflates to a quadratic for the other two.
            int Loop;
            double _lambda, _k;
            double a, b, c, d, m, n, p, r, s, t, u, v, w, x, y, z;
            double[] eigval = new double[3];            // Eigenvalues

            //+ Step 1

            a = A11 - (Math.Abs(A12) + Math.Abs(A13));
            // Gershgorin bounds: a is the lowest and c the highest of diagonal minus or plus the
            // absolute off-diagonal row sum, so every eigenvalue lies in [a, c].
            c = A11 + (Math.Abs(A12) + Math.Abs(A13));

            double tmp = A22 - (Math.Abs(A12) + Math.Abs(A23));
            if (tmp < a)
            {
                a = tmp;
            }

            tmp = A22 + (Math.Abs(A12) + Math.Abs(A23));
            if (tmp > c)
            {
                c = tmp;
            }

            tmp = A33 - (Math.Abs(A13) + Math.Abs(A23));
            if (tmp < a)
            {
                a = tmp;
            }

            tmp = A33 + (Math.Abs(A13) + Math.Abs(A23));
            if (tmp > c)
            {
                c = tmp;
            }

            /* The matrix is nolonger invertible */
            if (Math.Abs(a) < TOL && Math.Abs(c) < TOL)
            {
                // When both bounds are within TOL of zero the matrix is numerically zero and all
                // three eigenvalues are returned as zero.
                return new double[3];
            }

            //+ Step 2
            b = (A11 * A23 * A23) + (A22 * A13 * A13) + (A33 * A12 * A12) - ((A11 * A22 * A33) + (2.0 * A12 * A13 * A23));
            // b is -determinant, s the sum of principal minors and d -trace, the coefficients of
            // f.
            s = ((A11 * A22) + (A11 * A33) + (A22 * A33)) - ((A12 * A12) + (A13 * A13) + (A23 * A23));
            d = -(A11 + A22 + A33);

            // y is f(a); the loop keeps a at the end where f is negative and c at the other, so a
            // positive value swaps the two ends.
            y = (b + (a * (s + (a * (d + a)))));
            if (y > 0.0)
            {
                tmp = c;
                c = a;

                a = tmp;
            }

            //+ Compute an initial guess for the root in the interval a .. c
            p = 0.5 * (c - a);
            // _k holds the previous step size and starts at half the bracket width; the start
            // point is the diagonal entry of smallest magnitude.
            _k = p;
            _lambda = A11;
            if (Math.Abs(A22) < Math.Abs(_lambda))
            {
                _lambda = A22;
            }
            if (Math.Abs(A33) < Math.Abs(_lambda))
            {
                _lambda = A33;
            }

            /* Compute the function value and the slope at the initial guess */
            x = (b + (_lambda * (s + (_lambda * (d + _lambda)))));
            // u is the derivative f'(l) = 3 l^2 + 2 d l + s, used for the Newton step x/u.
            u = ((s + (_lambda * 2.0 * d)) + (3.0 * _lambda * _lambda));

            //+ Step 3

            for (Loop = 1; Loop <= 20; Loop++)
            {
                // Bisection replaces the Newton step when that step would leave the bracket or
                // when it is not under half the previous step (|2x| > |_k u|), which keeps
                // convergence guaranteed.
                if ((((_lambda - x / u) > c) || ((_lambda - x / u) < a)) || (Math.Abs(2.0 * x) > Math.Abs(_k * u)))
                {
                    p = (c - a) / 2.0;
                    _lambda = a + p;
                }
                else
                {
                    p = x / u;
                    _lambda = _lambda - p;
                }

                /* If the solution is accurate to TOL in lambda then exit */
                if (Math.Abs(p) < TOL)
                {
                    // Stops once the step is below TOL; at most 20 iterations are made.
                    break;
                }

                x = (b + (_lambda * (s + (_lambda * (d + _lambda)))));
                u = (s + (_lambda * (2.0 * d + (3.0 * _lambda))));
                // The bracket end with the same sign of f as the new estimate is moved to it.
                if (x < 0.0)
                {
                    a = _lambda;
                }
                else
                {
                    c = _lambda;
                }
                _k = p;
            }

            /* Compute the polynomial coefficoents as in Step 2 */

            n = d + _lambda;
            // Dividing f by (l - _lambda) leaves the quadratic l^2 + n l + m, since n = d +
            // _lambda and m = s + _lambda n.
            m = s + (_lambda * n);
            if ((((n * n) - (4.0 * m)) > 0.0))
            {
                r = Math.Sqrt(((n * n) - (4.0 * m)));
                // The root is taken with the sign that adds magnitudes to avoid cancellation, and
                // the second root follows as m / t from the product of roots.
                t = (-n + ((n > 0.0) ? -r : r)) / 2.0;
                v = m / t;
            }
            else
            {
                // A non-positive discriminant is treated as a double root at -n/2.
                t = -n / 2.0;
                v = t;
            }

            w = _lambda;
            u = t;
            x = v;

            //+ Reorder the eigenvalues and eigenvectors 
            if (Math.Abs(w) > Math.Abs(u))
            {
                // These three compare-and-swap steps order the values by increasing magnitude into
                // w, u, x, which are then stored so index 0 holds the largest magnitude.
                z = w;
                w = u;
                u = z;
            }
            if (Math.Abs(u) > Math.Abs(x))
            {
                z = u;
                u = x;
                x = z;
            }
            if (Math.Abs(w) > Math.Abs(u))
            {
                z = w;
                w = u;
                u = z;
            }

            eigval[2] = w;
            eigval[1] = u;
            eigval[0] = x;

            return eigval;
        }

        /// <summary>
        /// Second difference along gradDir: the mean of the two samples one scaled step either side
        /// minus the centre, e.g. centre 50 with neighbours 100 and 100 gives +50, so the value is
        /// positive at a dip along that direction.
        /// </summary>
        public static double LaplaceDirectional(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D gradDir)
        {
            double val = -1.0 * image[z, y, x];
            double dist = image.VoxelSizeX;
            gradDir *= dist;

            val += 0.5 * image[z + gradDir.z, y + gradDir.y, x + gradDir.x];
            val += 0.5 * image[z - gradDir.z, y - gradDir.y, x - gradDir.x];

            return val;
        }

        public static double LaplaceDirectionalClamped(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D gradDir, int clampVal)
        {
            // Capping every sample at clampVal keeps very bright voxels from dominating, e.g. with
            // clamp 200 a centre of 1000 and neighbours of 0 give -200 instead of -1000.
            double val = -1.0 * Math.Min(clampVal, image[z, y, x]);
            double dist = image.VoxelSizeY;
            gradDir *= dist;

            val += 0.5 * Math.Min(clampVal, image[z + gradDir.z, y + gradDir.y, x + gradDir.x]);
            val += 0.5 * Math.Min(clampVal, image[z - gradDir.z, y - gradDir.y, x - gradDir.x]);

            return val;
        }

        /// <summary>
        /// Averages the directional second difference over samples along a line through the voxel,
        /// each sample compared with its two neighbours offset by orthogDir.
        /// </summary>
        public static double LaplaceLine(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D lineDir, double length, int clampVal)
        {
            double val = 0.0;
            double count = 0.0;
            double dist = image.VoxelSizeY;

            // Dividing by voxel sizes converts the step parameter i, which runs in physical units,
            // into voxel offsets.
            DoubleVector3D grad = new DoubleVector3D(lineDir.x / image.VoxelSizeX, lineDir.y / image.VoxelSizeY, lineDir.z / image.VoxelSizeZ);
            // orthogDir uses (x, z, -y) of lineDir, which for a direction with no x part is
            // perpendicular to it in the y-z plane.
            DoubleVector3D orthogDir = new DoubleVector3D(lineDir.x / image.VoxelSizeX, lineDir.z / image.VoxelSizeY, -lineDir.y / image.VoxelSizeZ);

            // Samples run from -length to +length in steps of VoxelSizeY, e.g. length 2 with step
            // 0.5 gives 9 samples; a negative length gives none.
            for (double i = -length; i <= length; i += dist)
            {


                DoublePoint3D pos = new DoublePoint3D(x + (i * grad.x), y + (i * grad.y), z + (i * grad.z));

                val -= Math.Min(clampVal, image[pos.z, pos.y, pos.x]);
                val += 0.5 * Math.Min(clampVal, image[pos.z + orthogDir.z, pos.y + orthogDir.y, pos.x + orthogDir.x]);
                val += 0.5 * Math.Min(clampVal, image[pos.z - orthogDir.z, pos.y - orthogDir.y, pos.x - orthogDir.x]);

                count++;
            }

            if (count > 0)
            {
                // With no samples the sum stays 0 and no division happens.
                val /= count;
            }

            return val;
        }

        /// <summary>
        /// Robust variant of LaplaceLine: centre and side samples are gathered separately and their
        /// medians compared, giving the lower side median minus the centre median.
        /// </summary>
        public static double LaplaceLineMedian(this IImageVolume16bitSlices image, int x, int y, int z, DoubleVector3D lineDir, double length, int clampVal)
        {
            List<double> vals1 = new List<double>();
            List<double> vals2 = new List<double>();
            List<double> valsC = new List<double>();
            double val = 0.0;
            double dist = image.VoxelSizeY;

            DoubleVector3D grad = new DoubleVector3D(lineDir.x / image.VoxelSizeX, lineDir.y / image.VoxelSizeY, lineDir.z / image.VoxelSizeZ);
            DoubleVector3D orthogDir = new DoubleVector3D(lineDir.x / image.VoxelSizeX, lineDir.z / image.VoxelSizeY, -lineDir.y / image.VoxelSizeZ);

            for (double i = -length; i <= length; i += dist)
            {
                DoublePoint3D pos = new DoublePoint3D(x + (i * grad.x), y + (i * grad.y), z + (i * grad.z));

                valsC.Add(Math.Min(clampVal, image[pos.z, pos.y, pos.x]));
                vals1.Add(Math.Min(clampVal, image[pos.z + orthogDir.z, pos.y + orthogDir.y, pos.x + orthogDir.x]));
                vals2.Add(Math.Min(clampVal, image[pos.z - orthogDir.z, pos.y - orthogDir.y, pos.x - orthogDir.x]));
            }

            if (vals1.Count == 0)
            {
                // No samples means no medians, so 0 is returned.
                return 0;
            }

            vals1.Sort();
            vals2.Sort();
            valsC.Sort();

            // Index Count / 2 is the middle element for odd counts and the upper middle for even
            // counts, e.g. index 4 of 9 samples.
            double valCMedian = valsC[valsC.Count / 2];
            double val1Median = vals1[vals1.Count / 2];
            double val2Median = vals2[vals2.Count / 2];

            val -= (valCMedian - Math.Min(val1Median, val2Median));

            return val;
        }

        /// <summary>
        /// Result is the largest of the negated median line values, centre median minus the lower
        /// side median, over directions in the y-z plane; it starts at 0 so it is never negative.
        /// </summary>
        public static double LaplaceLineMaxOfAngles(this IImageVolume16bitSlices image, int x, int y, int z, double length, int angles, int clampVal)
        {
            int angles2 = angles / 2;
            double maxVal = 0.0;

            // Yellow lines
            int temp = -angles2;
            for (int i = 0; i <= angles2; i++)
            {
                // Directions run along one edge of a square, e.g. angles 4 gives (0,-2,0),
                // (0,-2,-1), (0,-2,-2); an odd angles is truncated by the halving.
                DoubleVector3D lineDir = new DoubleVector3D(0, temp, -i).Normalized();

                double val = -LaplaceLineMedian(image, x, y, z, lineDir, length, clampVal);
                if (val > maxVal)
                {
                    maxVal = val;
                }
            }

            // Red lines
            temp = angles2;
            for (int i = -angles2 + 1; i <= 0; i++)
            {
                // Continues along the other edge, e.g. (0,-1,-2) and (0,0,-2), so angles 4 yields
                // five directions sweeping from -y to -z at uneven angular spacing.
                DoubleVector3D lineDir = new DoubleVector3D(0, i, -temp).Normalized();

                double val = -LaplaceLineMedian(image, x, y, z, lineDir, length, clampVal);
                if (val > maxVal)
                {
                    maxVal = val;
                }
            }

            return maxVal;
        }

        public static double[] Hesse2DAxClampedHighLow(this IImageVolume16bitSlices image, int x, int y, int z, int clampLow, int clampHigh)
        {
            // Voxels within two of the x or y border return zeros because the stencil reaches two
            // voxels out; z is not checked.
            if (x < 2 || x >= image.NrOfVoxelsX - 2) return new double[2];
            if (y < 2 || y >= image.NrOfVoxelsY - 2) return new double[2];

            double c = Math.Min(clampHigh, Math.Max(clampLow, image[z, y, x]));
            // a1 and c1 are step-2 second differences along x and y and bb1 the diagonal cross
            // difference; all three are about four times the matching Hesse entry, so their scales
            // match.
            double a1 = Math.Min(clampHigh, Math.Max(clampLow, image[z, y, x - 2])) - 2.0 * c + Math.Min(clampHigh, Math.Max(clampLow, image[z, y, x + 2]));
            double c1 = Math.Min(clampHigh, Math.Max(clampLow, image[z, y - 2, x])) - 2.0 * c + Math.Min(clampHigh, Math.Max(clampLow, image[z, y + 2, x]));
            double bb1 = Math.Min(clampHigh, Math.Max(clampLow, image[z, y - 1, x - 1]))
                + Math.Min(clampHigh, Math.Max(clampLow, image[z, y + 1, x + 1]))
                - Math.Min(clampHigh, Math.Max(clampLow, image[z, y + 1, x - 1]))
                - Math.Min(clampHigh, Math.Max(clampLow, image[z, y - 1, x + 1]));

            double a_c1 = 0.5 * (a1 + c1);

            // d equals ((a1 - c1)/2)^2 + bb1^2, so the eigenvalues of [[a1, bb1], [bb1, c1]] are
            // mean plus or minus sqrt(d); e.g. a1 = -40, c1 = 0, bb1 = 0 gives 0 and -40.
            double d = a_c1 * a_c1 + bb1 * bb1 - a1 * c1;

            if (d < 0)
            {
                return new double[2];
            }

            d = Math.Sqrt(d);

            double[] eigval = { a_c1 + d, a_c1 - d };

            // Reordering puts the larger magnitude first, so the example above returns [-40, 0].
            if (Math.Abs(eigval[1]) > Math.Abs(eigval[0]))
            {
                double tmp = eigval[0];
                eigval[0] = eigval[1];
                eigval[1] = tmp;
            }
            return eigval;
        }

        public static double[] Hesse2DSagClampedHighLow(this IImageVolume16bitSlices image, int x, int y, int z, int clampLow, int clampHigh)
        {
            // The same 2x2 eigen-analysis as the axial version, but in the y-z plane, with y and z
            // border checks and x left unchecked.
            if (y < 2 || y >= image.NrOfVoxelsY - 2) return new double[2];
            if (z < 2 || z >= image.NrOfVoxelsZ - 2) return new double[2];

            double c = Math.Min(clampHigh, Math.Max(clampLow, image[z, y, x]));
            double a1 = Math.Min(clampHigh, Math.Max(clampLow, image[z, y - 2, x])) - 2.0 * c + Math.Min(clampHigh, Math.Max(clampLow, image[z, y + 2, x]));
            double c1 = Math.Min(clampHigh, Math.Max(clampLow, image[z - 2, y, x])) - 2.0 * c + Math.Min(clampHigh, Math.Max(clampLow, image[z + 2, y, x]));
            double bb1 = Math.Min(clampHigh, Math.Max(clampLow, image[z - 1, y - 1, x]))
                + Math.Min(clampHigh, Math.Max(clampLow, image[z + 1, y + 1, x]))
                - Math.Min(clampHigh, Math.Max(clampLow, image[z - 1, y + 1, x]))
                - Math.Min(clampHigh, Math.Max(clampLow, image[z + 1, y - 1, x]));

            double a_c1 = 0.5 * (a1 + c1);

            double d = a_c1 * a_c1 + bb1 * bb1 - a1 * c1;

            if (d < 0)
            {
                return new double[2];
            }

            d = Math.Sqrt(d);

            double[] eigval = { a_c1 + d, a_c1 - d };

            if (Math.Abs(eigval[1]) > Math.Abs(eigval[0]))
            {
                double tmp = eigval[0];
                eigval[0] = eigval[1];
                eigval[1] = tmp;
            }
            return eigval;
        }

        /// <summary>
        /// One step of 6-neighbour dilation into a new image: non-zero voxels keep their value and
        /// zero voxels touching one get 1; the outermost layer is not visited and the input is not
        /// changed.
        /// </summary>
        public static ImageRWslices8 dilateImageXYZ(IImageVolume8bitSlices image)
        {
            ImageRWslices8 im = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

            for (int z = 1; z < image.NrOfVoxelsZ - 1; z++)
            {
                for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                {
                    for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                    {
                        if (image[z, y, x] != 0)
                        {
                            im[z, y, x] = image[z, y, x];
                        }
                        else if (image[z + 1, y, x] != 0 || image[z - 1, y, x] != 0 || image[z, y + 1, x] != 0
                            || image[z, y - 1, x] != 0 || image[z, y, x + 1] != 0 || image[z, y, x - 1] != 0)
                        {
                            im[z, y, x] = (byte)1;
                        }
                    }
                }
            }

            return im;
        }

        /// <summary>
        /// One step of 6-neighbour erosion into a new image: a non-zero voxel stays, as 1, only if
        /// all six neighbours are non-zero; zero voxels and the outermost layer are not written.
        /// </summary>
        public static ImageRWslices8 erodeImageXYZ(IImageVolume8bitSlices image)
        {
            ImageRWslices8 im = new ImageRWslices8(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ, image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

            for (int z = 1; z < image.NrOfVoxelsZ - 1; z++)
            {
                for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                {
                    for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                    {
                        if (image[z, y, x] != 0)
                        {
                            if (image[z + 1, y, x] == 0 || image[z - 1, y, x] == 0 || image[z, y + 1, x] == 0 || image[z, y - 1, x] == 0 || image[z, y, x + 1] == 0 || image[z, y, x - 1] == 0)
                            {
                                im[z, y, x] = (byte)0;
                            }
                            else
                            {
                                im[z, y, x] = (byte)1;
                            }
                        }
                    }
                }
            }

            return im;
        }

        /// <summary>
        /// Dilates each inner slice in place using 4 in-plane neighbours; a zero voxel takes the
        /// largest neighbouring label.
        /// </summary>
        public static void dilateImageXY(IImageVolume8bitSlices image)
        {
            for (int z = 1; z < image.NrOfVoxelsZ - 1; z++)
            {
                // The per-slice buffer collects results before write-back so new voxels are not
                // seen as neighbours in the same pass, limiting growth to one voxel per call.
                byte[] layer = new byte[image.NrOfVoxelsX * image.NrOfVoxelsY];

                for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                {
                    for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                    {
                        if (image[z, y, x] == (byte)0)
                        {
                            int nextX = image[z, y, x + 1];
                            int prevX = image[z, y, x - 1];
                            int nextY = image[z, y + 1, x];
                            int prevY = image[z, y - 1, x];

                            if (nextX != 0 || prevX != 0 || nextY != 0 || prevY != 0)
                            {
                                int maxNeighbor = Math.Max(Math.Max(nextX, prevX), Math.Max(nextY, prevY));
                                layer[x + image.NrOfVoxelsX * y] = (byte)maxNeighbor;
                            }
                        }
                        else
                        {
                            layer[x + image.NrOfVoxelsX * y] = image[z, y, x];
                        }
                    }
                }
                for (int y = 1; y < image.NrOfVoxelsY - 1; y++)
                {
                    for (int x = 1; x < image.NrOfVoxelsX - 1; x++)
                    {
                        // Only inner rows and columns are copied back, so the slice border is left
                        // as it was.
                        image[z, y, x] = layer[x + image.NrOfVoxelsX * y];
                    }
                }
            }
        }

        /// <summary>
        /// Bounds are inclusive on both ends, e.g. xmin 10 and xmax 19 give a width of 10; voxel
        /// sizes are carried over.
        /// </summary>
        public static ImageRWslices16 cropImage(ImageRWslices16 inputImage, int xmin, int xmax, int ymin, int ymax, int zmin, int zmax)
        {
            ImageRWslices16 im = new ImageRWslices16(xmax - xmin + 1, ymax - ymin + 1, zmax - zmin + 1, inputImage.VoxelSizeX, inputImage.VoxelSizeY, inputImage.VoxelSizeZ, false);
            for (int z = zmin; z <= zmax; z++)
            {
                for (int y = ymin; y <= ymax; y++)
                {
                    for (int x = xmin; x <= xmax; x++)
                    {
                        im[z - zmin, y - ymin, x - xmin] = inputImage[z, y, x];
                    }
                }
            }

            return im;
        }

        /// <summary>
        /// Estimates noise as the 10th percentile of standard deviations of 10x10 in-slice blocks
        /// whose mean lies in a given HU range, measured in stored voxel units.
        /// </summary>
        public static double computeNoise(IImageVolume16bitSlices image, int minAverageHU, int maxAverageHU)
        {
            // HU limits are converted to stored values with (HU - Intercept) / Slope so they can
            // be compared with raw voxel means.
            double minAverage = ((double)minAverageHU - image.Intercept) / image.Slope;
            double maxAverage = ((double)maxAverageHU - image.Intercept) / image.Slope;

            const int s = 200;
            int[] stdDevHist = new int[s];
            const int r = 10;
            for (int z = 0; z < image.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y += r)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x += r)
                    {
                        double average = 0;
                        double average2 = 0;
                        int count = 0;
                        for (int j=0; j < r; j++)
                        {
                            for (int i = 0; i < r; i++)   //axial characteristics
                            {
                                if (x + i >= 0 && x + i < image.NrOfVoxelsX && y + j >= 0 && y + j < image.NrOfVoxelsY)
                                {
                                    int val = image[z, y + j, x + i];
                                    average += val; //ushort -> int
                                    average2 += (val * val);
                                    count++;
                                }
                            }
                        }

                        // Blocks with fewer than half their voxels inside the image, i.e. under
                        // 50, are skipped at the right and bottom edges.
                        if (count < r * r / 2) continue;

                        average = average / count;
                        if (average < minAverage || average > maxAverage) continue;

                        // Variance as E[v^2] - mean^2, floored at 0 against rounding, then rounded
                        // to an integer bin and capped at 199.
                        double stdDev = Math.Max(0, (average2 / count) - (average * average));
                        int stdDevVal = (int)(Math.Sqrt(stdDev) + 0.5);
                        if (stdDevVal >= s) stdDevVal = s - 1;
                        stdDevHist[stdDevVal]++;
                    }
                }
            }

            int total = 0;
            for (int i = 0; i < s; i++)
            {
                total += stdDevHist[i];
            }

            int c = 0;
            int j1;
            for (j1 = 0; j1 < s; j1++)
            {
                c += stdDevHist[j1];
                // Stops at the first bin where the cumulative count exceeds 10% of all blocks,
                // e.g. past 100 of 1000; with no qualifying blocks the loop runs out and 200 is
                // returned.
                if (c > total * 0.1)
                {
                    break;
                }
            }

            return (double)j1;
        }
    }
}
