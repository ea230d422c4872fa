/*
 * Smooths voxel volumes along z with a one-dimensional kernel, walks straight lines between two
 * points in voxel or physical coordinates, and estimates second-order shape measures at a single
 * voxel from clamped finite differences. The convolution methods read and write one (y, x) column
 * at a time. Zero padding is used when the input is an ImageRW set to zero boundaries; otherwise
 * out-of-range z positions are clamped to the first or last slice. The curvature and Hessian
 * methods return zero-filled arrays for voxels too close to the border or below their gradient or
 * Laplacian threshold. Intensities above clampHigh are capped before differencing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Geometry;
using Interfaces;


namespace ImageClasses
{
    public static partial class ImageVolumeUtilities
    {
        /// <summary>
        /// Writes smoothIm only where mask is nonzero; voxels outside the mask keep whatever
        /// smoothIm already held. The kernel is applied with kernel[0] on the lowest z of the
        /// window, so a kernel that is not symmetric is applied as given, not flipped.
        /// </summary>
        public static void convolveZ(IImageVolume16bitSlices image, IImageVolume16bitSlices smoothIm, IImageVolume8bitSlices mask, float[] kernel)
        {
            // An odd kernel length centres the window on z: length 5 gives nHalf 2 and taps
            // z-2..z+2. An even length such as 4 gives nHalf 1, so only the first three taps are
            // used.
            int nHalf = (kernel.Length - 1) / 2;

            // One buffer serves a whole column. All sums for a column are finished before any of
            // them is written, and the sums read only that same column, so passing the same volume
            // as image and smoothIm still reads unsmoothed values.
            float[] vals = new float[image.NrOfVoxelsZ];

            // Zero boundary drops taps that fall outside the volume instead of replacing them.
            // This lowers sums near the first and last slice when the kernel weights add to 1.
            if (image is ImageRW && ((ImageRW)image).boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            // A masked-out voxel leaves a stale entry from an earlier column in
                            // vals. That entry is never written because the write loop checks the
                            // same mask.
                            if (mask[z, y, x] == 0)
                                continue;

                            vals[z] = 0;

                            int zSub = z - nHalf;
                            int kk = 0;
                            // kk runs from 0 to 2*nHalf in step with zSub. Example with kernel
                            // {0.25, 0.5, 0.25} and column 10, 20, 30: at z=0 the zSub=-1 tap is
                            // skipped, giving 10*0.5 + 20*0.25 = 10.
                            while (zSub <= z + nHalf)
                            {
                                if(zSub >=0 && zSub < image.NrOfVoxelsZ)
                                    vals[z] += image[zSub, y, x] * kernel[kk];
                                zSub++;
                                kk++;
                            }
                        }
                        // Math.Max(0, ...) turns negative sums, possible with negative kernel
                        // weights, into 0 before the ushort cast. Math.Round uses
                        // round-half-to-even here.
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            if (mask[z, y, x] != 0)
                                smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
            else
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            if (mask[z, y, x] == 0)
                                continue;

                            vals[z] = 0;

                            int zSub = z - nHalf;
                            int kk = 0;
                            while (zSub <= z + nHalf)
                            {
                                // Clamp-to-edge repeats the border slice for taps outside the
                                // volume. With the same {0.25, 0.5, 0.25} kernel and column 10,
                                // 20, 30, z=0 gives 10*0.25 + 10*0.5 + 20*0.25 = 12.5, which
                                // Math.Round makes 12.
                                vals[z] += image[Math.Min(image.NrOfVoxelsZ - 1, Math.Max(0, zSub)), y, x] * kernel[kk];
                                zSub++;
                                kk++;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            if (mask[z, y, x] != 0)
                                smoothIm[z, y, x] = (ushort)Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        }

        /// <summary>
        /// Same column-wise z convolution for 8-bit volumes, without a mask, so every voxel of
        /// smoothIm is written. Results are clamped below at 0 and cast to byte.
        /// </summary>
        public static void convolveZ(IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel)
        {
            int nHalf = (kernel.Length - 1) / 2;

            float[] vals = new float[image.NrOfVoxelsZ];

            // The boundary rule follows the input volume's own boundaryMode, exactly as in the
            // 16-bit overload.
            if (image is ImageRW && ((ImageRW)image).boundaryMode == BoundaryType.zero)
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            vals[z] = 0;

                            int zSub = z - nHalf;
                            int kk = 0;
                            while (zSub <= z + nHalf)
                            {
                                if (zSub >= 0 && zSub < image.NrOfVoxelsZ)
                                    vals[z] += image[zSub, y, x] * kernel[kk];
                                zSub++;
                                kk++;
                            }
                        }
                        // Sums are buffered per column for the same reason as above, so an
                        // in-place call reads only original values.
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
            else
            {
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            vals[z] = 0;

                            int zSub = z - nHalf;
                            int kk = 0;
                            while (zSub <= z + nHalf)
                            {
                                vals[z] += image[Math.Min(image.NrOfVoxelsZ - 1, Math.Max(0, zSub)), y, x] * kernel[kk];
                                zSub++;
                                kk++;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                            smoothIm[z, y, x] = (byte)Math.Max(0, Math.Round(vals[z]));
                    }
                }
            }
        }

        /// <summary>
        /// Convolves only the inclusive box minX..maxX, minY..maxY, minZ..maxZ and always uses
        /// clamp-to-edge, whatever the boundaryMode. The box bounds are used as indices without any
        /// check against the volume size.
        /// </summary>
        public static void convolveZ_BB(IImageVolume8bitSlices image, IImageVolume8bitSlices smoothIm, float[] kernel, int minX, int maxX, int minY, int maxY, int minZ, int maxZ)
        {
            int nSize = kernel.Length;
            int nHalf = (nSize - 1) / 2;

            // Each y row is a separate parallel iteration. Iterations write disjoint voxels of
            // smoothIm, so no locking is needed as long as image and smoothIm are not the same
            // volume.
            Parallel.For(minY, maxY + 1, y =>
                {
                    // The buffer is allocated inside the lambda, so parallel iterations never
                    // share it. It is indexed by z - minZ to cover only the box depth.
                    float[] vals = new float[maxZ - minZ + 1];
                    for (int x = minX; x <= maxX; x++)
                    {
                        for (int z = minZ; z <= maxZ; z++)
                        {
                            vals[z - minZ] = 0;

                            int zSub = z - nHalf;
                            int kk = 0;
                            while (zSub <= z + nHalf)
                            {
                                // Taps are clamped to the whole volume, not to the box, so values
                                // from slices just outside minZ..maxZ still feed the sums.
                                vals[z - minZ] += image[Math.Min(image.NrOfVoxelsZ - 1, Math.Max(0, zSub)), y, x] * kernel[kk];
                                zSub++;
                                kk++;
                            }
                        }
                        for (int z = minZ; z <= maxZ; z++)
                            smoothIm[z, y, x] = (byte)Math.Round(vals[z - minZ]);
                    }
                });
        }

        /// <summary>
        /// Sets every sampled voxel on the segment from pp to p to fillVal. It stops at the first
        /// sample outside the volume, so nothing is drawn if pp itself is outside.
        /// </summary>
        public static void drawLine(this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp, int fillVal)
        {
            // The step count is the largest per-axis distance, so consecutive samples move at most
            // one voxel per axis. The floor of 1 avoids dividing by zero when p equals pp.
            int nSteps = Math.Max(1, Math.Max(Math.Max(Math.Abs(p.x - pp.x), Math.Abs(p.y - pp.y)), Math.Abs(p.z - pp.z)));

            for (double stepNr = 0; stepNr <= nSteps; stepNr++)
            {
                // stepNr 0 gives pp and stepNr nSteps gives p. Example: p=(4,1,0), pp=(0,0,0)
                // takes 4 steps, and step 1 is (1, 0.25, 0) before IntPoint3D's constructor turns
                // it into integers.
                IntPoint3D pointAlongLine = new IntPoint3D((p.x * stepNr + pp.x * (nSteps - stepNr)) / nSteps,
                                                           (p.y * stepNr + pp.y * (nSteps - stepNr)) / nSteps,
                                                           (p.z * stepNr + pp.z * (nSteps - stepNr)) / nSteps);

                // A straight segment that has left the box cannot re-enter it. Breaking here
                // therefore keeps only the part from pp up to the border.
                if (pointAlongLine.x < 0 || pointAlongLine.x >= image.NrOfVoxelsX ||
                    pointAlongLine.y < 0 || pointAlongLine.y >= image.NrOfVoxelsY ||
                    pointAlongLine.z < 0 || pointAlongLine.z >= image.NrOfVoxelsZ)
                    break;
                image[pointAlongLine.z, pointAlongLine.y, pointAlongLine.x] = fillVal;
            }
        }

        /// <summary>
        /// Walks the same samples as drawLine but keeps the fractional positions and returns them
        /// in order from pp toward p. The image is only used for its size and is not written.
        /// </summary>
        public static List<DoublePoint3D> drawLineCollectPoints(this IImageVolume16bitSlices image, IntPoint3D p, IntPoint3D pp)
        {
            List<DoublePoint3D> points = new List<DoublePoint3D>();
            int nSteps = Math.Max(1, Math.Max(Math.Max(Math.Abs(p.x - pp.x), Math.Abs(p.y - pp.y)), Math.Abs(p.z - pp.z)));

            for (double stepNr = 0; stepNr <= nSteps; stepNr++)
            {
                DoublePoint3D pointAlongLine = new DoublePoint3D((p.x * stepNr + pp.x * (nSteps - stepNr)) / nSteps,
                                                           (p.y * stepNr + pp.y * (nSteps - stepNr)) / nSteps,
                                                           (p.z * stepNr + pp.z * (nSteps - stepNr)) / nSteps);

                // Coordinates are compared unrounded, so x = NrOfVoxelsX - 0.5 still counts as
                // inside.
                if (pointAlongLine.x < 0 || pointAlongLine.x >= image.NrOfVoxelsX ||
                    pointAlongLine.y < 0 || pointAlongLine.y >= image.NrOfVoxelsY ||
                    pointAlongLine.z < 0 || pointAlongLine.z >= image.NrOfVoxelsZ)
                    break;
                points.Add(pointAlongLine);
            }
            return points;
        }

        /// <summary>
        /// Endpoints are physical coordinates, and (x, y, z) is reached at the last step while (x2,
        /// y2, z2) is the first sample. Samples stop at the first one outside the extent NrOfVoxels
        /// times VoxelSize on any axis.
        /// </summary>
        public static List<DoublePoint3D> drawLineCollectPointsMM(this IImageVolume16bitSlices image, double x, double y, double z, double x2, double y2, double z2)
        {
            List<DoublePoint3D> points = new List<DoublePoint3D>();
            double minPixDistance = Math.Min(Math.Min(Math.Abs(image.VoxelSizeX), Math.Abs(image.VoxelSizeY)), Math.Abs(image.VoxelSizeZ));
            // The spacing is about the smallest voxel size. Example: length 10 with smallest voxel
            // size 0.5 gives 20 steps, so up to 21 points.
            int nSteps = Math.Max(1, (int)Math.Round(Math.Sqrt((x - x2) * (x - x2) + (y - y2) * (y - y2) + (z - z2) * (z - z2)) / minPixDistance));

            for (double stepNr = 0; stepNr <= nSteps; stepNr++)
            {
                DoublePoint3D pointAlongLine = new DoublePoint3D((x * stepNr + x2 * (nSteps - stepNr)) / nSteps,
                                                           (y * stepNr + y2 * (nSteps - stepNr)) / nSteps,
                                                           (z * stepNr + z2 * (nSteps - stepNr)) / nSteps);

                if (pointAlongLine.x < 0 || pointAlongLine.x >= image.NrOfVoxelsX * image.VoxelSizeX ||
                    pointAlongLine.y < 0 || pointAlongLine.y >= image.NrOfVoxelsY * image.VoxelSizeY ||
                    pointAlongLine.z < 0 || pointAlongLine.z >= image.NrOfVoxelsZ * image.VoxelSizeZ)
                    break;
                points.Add(pointAlongLine);
            }
            return points;
        }

        /// <summary>
        /// Returns {0, κ1, κ2}: the two nonzero eigenvalues of the Hessian projected onto the plane
        /// orthogonal to surfNormal, ordered by magnitude and scaled by |Laplacian|. The formula
        /// for them relies on surfNormal having unit length.
        /// </summary>
        public static double[] isophoteCurvatureDirectional(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, DoubleVector3D surfNormal)
        {
            //based on Thirion & Gourdon (1996)
            //implementation for 3D (ignoring recommendation of only doing it in axial direction if not isotropic)
            double[] values = new double[3];
            // return zero for edge voxels
            if (p.x < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2)
            {
                // The 2-voxel margin is wider than the ±1 stencil used below. Border voxels return
                // all zeros.
                return values;
            }

            // Diagonal terms are twice the usual central second difference, and the 0.5 factor on
            // the mixed terms makes them twice the usual cross difference too. The whole matrix is
            // therefore a consistent 2H.
            double tempSource = 2 * Math.Min(clampHigh, image[p.z, p.y, p.x]);
            double fu2 = 2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - tempSource);
            double fv2 = 2 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - tempSource);
            double fw2 = 2 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - tempSource);
            double fuv = 0.5 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]));
            double fuw = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]));
            double fvw = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]));

            double lap = fu2 + fv2 + fw2;

            // direct calculation
            DoubleVector3D unit = new DoubleVector3D(fu2, fuv, fuw);
            // Each Hessian row has its component along surfNormal removed; the operator * between
            // vectors is used as a dot product. The three rows together form H·P, where P = I - n
            // nᵀ.
            unit = unit - (surfNormal * unit * surfNormal);
            DoubleVector3D unit2 = new DoubleVector3D(fuv, fv2, fvw);
            unit2 = unit2 - (surfNormal * unit2 * surfNormal);
            DoubleVector3D unit3 = new DoubleVector3D(fuw, fvw, fw2);
            unit3 = unit3 - (surfNormal * unit3 * surfNormal);
            // The trace of H·P equals the trace of P·H·P, since P·P = P.
            double discrGrad = (unit.x + unit2.y + unit3.z);
            double sumSq = unit.LengthSquared() + unit2.LengthSquared() + unit3.LengthSquared();
            // Subtracting the squared projections of each column onto the normal turns ‖H·P‖² into
            // ‖P·H·P‖², the squared Frobenius norm of the projected Hessian.
            sumSq -= Math.Pow(surfNormal * new DoubleVector3D(unit.x, unit2.x, unit3.x), 2) + Math.Pow(surfNormal * new DoubleVector3D(unit.y, unit2.y, unit3.y), 2) + Math.Pow(surfNormal * new DoubleVector3D(unit.z, unit2.z, unit3.z), 2);

            double lambda1 = 0;
            double lambda2 = 0;

            // P·H·P has a zero eigenvalue along the normal. The other two satisfy λ1+λ2 = trace
            // and λ1²+λ2² = F², so (λ1-λ2)² = 2F² - trace², which is what this computes.
            double d2ww = 2 * sumSq - (discrGrad * discrGrad);
            if (d2ww >= 0)
            {
                d2ww = Math.Sqrt(d2ww);
                lambda1 = (discrGrad + d2ww) / 2;
                lambda2 = (discrGrad - d2ww) / 2;
                // After the swap, lambda1 is the eigenvalue with the larger absolute value,
                // whatever its sign.
                if (Math.Abs(lambda2) > Math.Abs(lambda1))
                {
                    double dBuff = lambda1;
                    lambda1 = lambda2;
                    lambda2 = dBuff;
                }
                lambda1 = lambda1 * Math.Abs(lap);
                lambda2 = lambda2 * Math.Abs(lap);
                values[1] = lambda1;
                values[2] = lambda2;
            }
            else
            {
                // A negative discriminant only arises from rounding or a non-unit normal. κ1 and
                // κ2 are then left at 0.
                System.Console.WriteLine("what happened !?   D:" + d2ww);
            }
            // This variant has no gradient to report, so slot 0 is always 0.
            values[0] = 0;

            return values;
        }

        /// <summary>
        /// Returns {g, κ1, κ2}, where g is the gradient magnitude from doubled central differences.
        /// κ1 and κ2 come from the Hessian projected onto the plane orthogonal to the gradient,
        /// scaled by |Laplacian| / g. Voxels with g below minGradMag return all zeros.
        /// </summary>
        public static double[] isophoteCurvatureFrobenius(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minGradMag)
        {
            double[] values = new double[3];
            // return zero for edge voxels
            if (p.x < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2)
            {
                return values;
            }

            // Each difference is f(-1) minus f(+1), the negated doubled derivative. The sign does
            // not matter because only n nᵀ enters the projection.
            double fx = Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) - Math.Min(clampHigh, image[p.z, p.y, p.x + 1]);
            double fy = Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x]);
            double fz = Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x]);

            double tempNorm = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            // The threshold applies to the doubled difference. Example: neighbours 100 and 140
            // along x only give g = 40. This exit also keeps the division by tempNorm away from
            // zero whenever minGradMag is positive.
            if(tempNorm < minGradMag)
            {
                return values;
            }

            double tempSource = 2 * Math.Min(clampHigh, image[p.z, p.y, p.x]);
            double fxx = 2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - tempSource);
            double fyy = 2 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - tempSource);
            double fzz = 2 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - tempSource);
            
            double fxy = 0.5 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]));
            double fxz = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]));
            double fyz = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]));

            double lap = fxx + fyy + fzz;

            // direct calculation
            DoubleVector3D unit = new DoubleVector3D(fx, fy, fz) / tempNorm;
            // Same row projection and trace/Frobenius route as isophoteCurvatureDirectional, with
            // the unit gradient taking the place of surfNormal.
            DoubleVector3D unit1 = new DoubleVector3D(fxx, fxy, fxz);
            unit1 = unit1 - (unit * unit1 * unit);
            DoubleVector3D unit2 = new DoubleVector3D(fxy, fyy, fyz);
            unit2 = unit2 - (unit * unit2 * unit);
            DoubleVector3D unit3 = new DoubleVector3D(fxz, fyz, fzz);
            unit3 = unit3 - (unit * unit3 * unit);
            double discrGrad = (unit1.x + unit2.y + unit3.z);
            double sumSq = unit1.LengthSquared() + unit2.LengthSquared() + unit3.LengthSquared();
            sumSq -= Math.Pow(unit * new DoubleVector3D(unit1.x, unit2.x, unit3.x), 2) + Math.Pow(unit * new DoubleVector3D(unit1.y, unit2.y, unit3.y), 2) + Math.Pow(unit * new DoubleVector3D(unit1.z, unit2.z, unit3.z), 2);

            double lambda1 = 0;
            double lambda2 = 0;
            double d2ww = 2 * sumSq - (discrGrad * discrGrad);
            if (d2ww >= 0)
            {
                d2ww = Math.Sqrt(d2ww);
                lambda1 = (discrGrad + d2ww) / 2;
                lambda2 = (discrGrad - d2ww) / 2;
                if (Math.Abs(lambda2) > Math.Abs(lambda1))
                {
                    double dBuff = lambda1;
                    lambda1 = lambda2;
                    lambda2 = dBuff;
                }
                // Both curvatures are divided by g as well as multiplied by |Laplacian|, unlike
                // the directional variant.
                lambda1 = lambda1 * Math.Abs(lap) / tempNorm;
                lambda2 = lambda2 * Math.Abs(lap) / tempNorm;
                values[1] = lambda1;
                values[2] = lambda2;
            }
            else
            {
                System.Console.WriteLine("what happened !?   D:" + d2ww);
            }
            // Slot 0 carries g so callers can weight or filter by edge strength.
            values[0] = tempNorm;
            
            return values;
        }

        /// <summary>
        /// Computes the same three values as isophoteCurvatureFrobenius, but forms P = I - n nᵀ and
        /// P·H·P as explicit 3x3 products before taking trace and Frobenius norm. The result
        /// differs only by rounding.
        /// </summary>
        public static double[] isophoteCurvatureFrobenius_origSlow(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minGrad)
        {
            double[] values = new double[3];
            // return zero for edge voxels
            if (p.x < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2)
            {
                return values;
            }

            double fx = Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) - Math.Min(clampHigh, image[p.z, p.y, p.x + 1]);
            double fy = Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x]);
            double fz = Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x]);

            double tempNorm = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            if(tempNorm < minGrad)
            {
                return values;
            }

            double tempSource = 2 * Math.Min(clampHigh, image[p.z, p.y, p.x]);
            double fxx = 2 * (Math.Min(clampHigh, image[p.z, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 1]) - tempSource);
            double fyy = 2 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x]) - tempSource);
            double fzz = 2 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x]) - tempSource);
            double fxy = 0.5 * (Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]));
            double fxz = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]));
            double fyz = 0.5 * (Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]));

            double lap = fxx + fyy + fzz;

            // matrix calculation
            double[] n = new double[] { fx / tempNorm, fy / tempNorm, fz / tempNorm };

            // input holds the symmetric 2H built from the differences above, mirrored into the
            // lower triangle.
            int numDims = 3;
            double[,] input = new double[numDims, numDims];

            input[0, 0] = fxx;
            input[1, 1] = fyy;
            input[2, 2] = fzz;
            input[0, 1] = fxy;
            input[1, 2] = fyz;
            input[0, 2] = fxz;
            input[1, 0] = input[0, 1];
            input[2, 0] = input[0, 2];
            input[2, 1] = input[1, 2];

            double[,] output = new double[numDims, numDims];

            // output becomes the projector P: -n_i n_j everywhere, plus 1 on the diagonal.
            for (int i = 0; i < numDims; i++)
            {
                for (int j = 0; j < numDims; j++)
                {
                    output[i, j] = -1 * n[i] * n[j];
                }
            }
            for (int i = 0; i < numDims; i++)
                output[i, i] += 1;

            // temp = P·H. The arrays start at zero, so += accumulates the products directly.
            double[,] temp = new double[numDims, numDims];
            for (int i = 0; i < numDims; i++)
                for (int j = 0; j < numDims; j++)
                    for (int k = 0; k < numDims; k++)
                        temp[i, j] += output[i, k] * input[k, j];
            // tempT = P·H·P, symmetric, with a zero eigenvalue along n.
            double[,] tempT = new double[numDims, numDims];
            for (int i = 0; i < numDims; i++)
                for (int j = 0; j < numDims; j++)
                    for (int k = 0; k < numDims; k++)
                        tempT[i, j] += temp[i, k] * output[k, j];
            // trace
            double tr = 0;
            // The trace equals λ1 + λ2 because the third eigenvalue is zero.
            for (int i = 0; i < numDims; i++)
                tr += tempT[i, i];
            // frob
            double froSq = 0;
            // The squared Frobenius norm equals λ1² + λ2² for this symmetric matrix.
            for (int i = 0; i < numDims; i++)
                for (int j = 0; j < numDims; j++)
                    froSq += tempT[i, j] * tempT[i, j];

            double lambda1 = 0;
            double lambda2 = 0;
            // Same discriminant, ordering and scaling as isophoteCurvatureFrobenius.
            double d2ww = 2 * froSq - (tr * tr);
            if (d2ww >= 0)
            {
                d2ww = Math.Sqrt(d2ww);
                lambda1 = (tr + d2ww) / 2;
                lambda2 = (tr - d2ww) / 2;
                if (Math.Abs(lambda2) > Math.Abs(lambda1))
                {
                    double dBuff = lambda1;
                    lambda1 = lambda2;
                    lambda2 = dBuff;
                }
                lambda1 = lambda1 * Math.Abs(lap) / tempNorm;
                lambda2 = lambda2 * Math.Abs(lap) / tempNorm;
                values[1] = lambda1;
                values[2] = lambda2;
            }
            else
            {
                System.Console.WriteLine("what happened !?   D:" + d2ww);
            }
            values[0] = tempNorm;

            return values;
        }

        /// <summary>
        /// Returns {e0, e1, e2, ‖e‖, 0}: Hessian eigenvalues in physical units from a step-2
        /// stencil for the diagonal and a step-1 stencil for the mixed terms. Border voxels and
        /// voxels with |Laplacian| ≤ minLap return all zeros.
        /// </summary>
        public static double[] HesseEigenvaluesClampCubic(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh, double minLap)
        {
            
            // margin of 2 voxels !
            int clampVal = clampHigh;
            // Voxel sizes turn index differences into per-unit-length derivatives, so anisotropic
            // voxels are handled.
            double vx = image.VoxelSizeX;
            double vy = image.VoxelSizeY;
            double vz = image.VoxelSizeZ;
            
          
            double[] values = new double[5];
          
            // The 2-voxel margin is required by the ±2 samples in the diagonal terms.
            if (p.x < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2)
            {
                return values;
            }

            double tempSource = 2 * Math.Min(clampVal, image[p.z, p.y, p.x]);
            // A step-2 second difference equals 4h²f''. The mixed terms below are sums of four
            // samples, which also equal 4 times the cross derivative times the voxel sizes, so the
            // whole matrix is a consistent 4H.
            double fx2 = (Math.Min(clampVal, image[p.z, p.y, p.x - 2]) + Math.Min(clampVal, image[p.z, p.y, p.x + 2]) - tempSource) / (vx * vx);
            double fy2 = (Math.Min(clampVal, image[p.z, p.y - 2, p.x]) + Math.Min(clampVal, image[p.z, p.y + 2, p.x]) - tempSource) / (vy * vy);
            double fz2 = (Math.Min(clampVal, image[p.z - 2, p.y, p.x]) + Math.Min(clampVal, image[p.z + 2, p.y, p.x]) - tempSource) / (vz * vz);

            // The test uses the 4H scale, so minLap must be given in the same units.
            if (Math.Abs(fx2 + fy2 + fz2) <= minLap)
            {
                return values;
            }

            double fxy = (Math.Min(clampVal, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampVal, image[p.z, p.y + 1, p.x + 1]) - Math.Min(clampVal, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampVal, image[p.z, p.y + 1, p.x - 1])) / (vx * vy);
            double fxz = (Math.Min(clampVal, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampVal, image[p.z + 1, p.y, p.x + 1]) - Math.Min(clampVal, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampVal, image[p.z + 1, p.y, p.x - 1])) / (vx * vz);
            double fyz = (Math.Min(clampVal, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampVal, image[p.z + 1, p.y + 1, p.x]) - Math.Min(clampVal, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampVal, image[p.z + 1, p.y - 1, p.x])) / (vy * vz);

            double[,] input = new double[3, 3];

            input[0, 0] = fx2;
            input[1, 1] = fy2;
            input[2, 2] = fz2;
            input[0, 1] = fxy;
            input[1, 2] = fyz;
            input[0, 2] = fxz;
            input[1, 0] = input[0, 1];
            input[2, 0] = input[0, 2];
            input[2, 1] = input[1, 2];

            double[] evs;
            // With all mixed terms exactly zero the matrix is diagonal, its eigenvalues are the
            // diagonal entries, and the general 3x3 routine is skipped.
            if (fxy == 0.0 && fyz == 0.0 && fxz == 0.0)
            {
                evs = new double[3];
                evs[0] = fx2;
                evs[1] = fy2;
                evs[2] = fz2;
                orderEigenvalues(evs);
            }
            else
            {
                evs = pfh_cl_eigenVec3D(input);
            }
            values[0] = evs[0];
            values[1] = evs[1];
            values[2] = evs[2];

           
            // The root of the summed squared eigenvalues equals the Frobenius norm of the
            // symmetric matrix.
            values[3] = Math.Sqrt(evs[0] * evs[0] + evs[1] * evs[1] + evs[2] * evs[2]);

            return values;
        }

        /// <summary>
        /// Same 4H construction as HesseEigenvaluesClampCubic, but in voxel units with no Laplacian
        /// threshold. Slot 4 carries the Laplacian.
        /// </summary>
        public static double[] HesseEigenvaluesClampCubicSimple(this IImageVolume16bitSlices image, IntPoint3D p, int clampHigh)
        {

         
          
            double[] values = new double[5];
            
            if (p.x < 2 || p.y < 2 || p.z < 2 || p.x >= image.NrOfVoxelsX - 2 || p.y >= image.NrOfVoxelsY - 2 || p.z >= image.NrOfVoxelsZ - 2)
            {
                return values;
            }

            double tempSource = 2 * Math.Min(clampHigh, image[p.z, p.y, p.x]);
            double fx2 = (Math.Min(clampHigh, image[p.z, p.y, p.x - 2]) + Math.Min(clampHigh, image[p.z, p.y, p.x + 2]) - tempSource);
            double fy2 = (Math.Min(clampHigh, image[p.z, p.y - 2, p.x]) + Math.Min(clampHigh, image[p.z, p.y + 2, p.x]) - tempSource);
            double fz2 = (Math.Min(clampHigh, image[p.z - 2, p.y, p.x]) + Math.Min(clampHigh, image[p.z + 2, p.y, p.x]) - tempSource);

            // The Laplacian is stored before the eigenvalue step, so it is returned even when the
            // NaN check below returns early.
            values[4] = fx2 + fy2 + fz2;

            double fxy = (Math.Min(clampHigh, image[p.z, p.y - 1, p.x - 1]) + Math.Min(clampHigh, image[p.z, p.y + 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y - 1, p.x + 1]) - Math.Min(clampHigh, image[p.z, p.y + 1, p.x - 1]));
            double fxz = (Math.Min(clampHigh, image[p.z - 1, p.y, p.x - 1]) + Math.Min(clampHigh, image[p.z + 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z - 1, p.y, p.x + 1]) - Math.Min(clampHigh, image[p.z + 1, p.y, p.x - 1]));
            double fyz = (Math.Min(clampHigh, image[p.z - 1, p.y - 1, p.x]) + Math.Min(clampHigh, image[p.z + 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z - 1, p.y + 1, p.x]) - Math.Min(clampHigh, image[p.z + 1, p.y - 1, p.x]));

            double[,] input = new double[3, 3];

            input[0, 0] = fx2;
            input[1, 1] = fy2;
            input[2, 2] = fz2;
            input[0, 1] = fxy;
            input[1, 2] = fyz;
            input[0, 2] = fxz;
            input[1, 0] = input[0, 1];
            input[2, 0] = input[0, 2];
            input[2, 1] = input[1, 2];

            double[] evs;
            if (fxy == 0.0 && fyz == 0.0 && fxz == 0.0)
            {
                evs = new double[3];
                evs[0] = fx2;
                evs[1] = fy2;
                evs[2] = fz2;
                orderEigenvalues(evs);
            }
            else
            {
                evs = pfh_cl_eigenVec3D(input);
            }

            // Only evs[0] is checked. A NaN there returns slots 0 to 3 as zero with slot 4 already
            // filled.
            if (double.IsNaN(evs[0]))
            {
                return values;
            }
            values[0] = evs[0];
            values[1] = evs[1];
            values[2] = evs[2];


            values[3] = Math.Sqrt(evs[0] * evs[0] + evs[1] * evs[1] + evs[2] * evs[2]);

            return values;
        }

        /// <summary>
        /// Returns 2H from ±1 stencils, or null for border voxels and for voxels whose Laplacian is
        /// not below -minLap. Only the upper triangle is filled; the lower entries stay 0.
        /// </summary>
        private static double[,] getHesseMatrix(IImageVolume16bitSlices im, int x, int y, int z, int clampVal, double minLap)
        {
            // The margin is one voxel here because every sample is at most ±1 away.
            if (x < 1 || x >= im.NrOfVoxelsX - 1 || y < 1 || y >= im.NrOfVoxelsY - 1 || z < 1 || z >= im.NrOfVoxelsZ - 1)
            {
                return null;
            }

            double fs2 = 2 * Math.Min(clampVal, im[z, y, x]);
            double fx2 = -fs2 + Math.Min(clampVal, im[z, y, x + 1]) + Math.Min(clampVal, im[z, y, x - 1]);
            double fy2 = -fs2 + Math.Min(clampVal, im[z, y + 1, x]) + Math.Min(clampVal, im[z, y - 1, x]);
            double fz2 = -fs2 + Math.Min(clampVal, im[z + 1, y, x]) + Math.Min(clampVal, im[z - 1, y, x]);
            // The test keeps only strongly negative Laplacians, as at bright peaks. Example:
            // centre 100 with all six axis neighbours 90 gives -20 per axis, a sum of -60, which
            // passes when minLap is 50.
            if (fx2 + fy2 + fz2 >= -minLap)
            {
                return null;
            }

            double fxy = 0.5 * (Math.Min(clampVal, im[z, y - 1, x - 1]) + Math.Min(clampVal, im[z, y + 1, x + 1]) - Math.Min(clampVal, im[z, y - 1, x + 1]) - Math.Min(clampVal, im[z, y + 1, x - 1]));
            double fxz = 0.5 * (Math.Min(clampVal, im[z - 1, y, x - 1]) + Math.Min(clampVal, im[z + 1, y, x + 1]) - Math.Min(clampVal, im[z - 1, y, x + 1]) - Math.Min(clampVal, im[z + 1, y, x - 1]));
            double fyz = 0.5 * (Math.Min(clampVal, im[z - 1, y - 1, x]) + Math.Min(clampVal, im[z + 1, y + 1, x]) - Math.Min(clampVal, im[z - 1, y + 1, x]) - Math.Min(clampVal, im[z + 1, y - 1, x]));

            // The diagonal is doubled only after the Laplacian test, so minLap is compared against
            // the plain second difference while the matrix matches the doubled mixed terms.
            fx2 *= 2;
            fy2 *= 2;
            fz2 *= 2;

            double[,] hess = new double[3, 3];

            hess[0, 0] = fx2;
            hess[1, 1] = fy2;
            hess[2, 2] = fz2;
            hess[0, 1] = fxy;
            hess[0, 2] = fxz;
            hess[1, 2] = fyz;

            return hess;
        }

    }
}
