/*
 * Enumerates the six axis-aligned voxels two steps from a center voxel, in the order -x, +x, -y,
 * +y, -z, +z, and records the physical distance to each from the voxel size. A call to first
 * stores the center and resets the counter. Each next call then advances to the following
 * candidate inside the volume and skips those that fall outside.
 */
using Interfaces;
using MathUtil;
using System;
using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// Summary description for NeighborhoodIterator6_2.
    /// iterates over the 6 direct neighbors in a checkerboard fashion, distance 2
    /// </summary>
    public class NeighborhoodIterator6_2 : NeighborhoodIterator
    {


        /// <summary>
        /// Absolute voxel sizes per axis, so that the distances stay positive even when the volume
        /// reports a negative spacing.
        /// </summary>
        private double xdist, ydist, zdist;

        public NeighborhoodIterator6_2(IImageVolume image)
        {
            nNeighborhood = 6;
            this.image = image;
            xdist = Math.Abs(image.VoxelSizeX);
            ydist = Math.Abs(image.VoxelSizeY);
            zdist = Math.Abs(image.VoxelSizeZ);
        }

        public override IntPoint3D first(IntPoint3D pp)
        {
            iter = 0;
            pOrigin.x = pp.x;
            pOrigin.y = pp.y;
            pOrigin.z = pp.z;
            return next();
        }

        public override IntPoint3D first(GrowPoint pp)
        {
            iter = 0;
            pOrigin.x = pp.x;
            pOrigin.y = pp.y;
            pOrigin.z = pp.z;
            return next();
        }

        /// <summary>
        /// Repeats tryNext until a candidate lies inside the volume or all six have been tried;
        /// once none remains, the returned point comes with isValid false.
        /// </summary>
        public override IntPoint3D next()
        {
            IntPoint3D p;
            do
            {
                p = tryNext();
            } while (!isValid && iter < nNeighborhood);
            return p;
        }

        private IntPoint3D tryNext()
        {
            IntPoint3D p;
            // Each case offsets one coordinate of the center by two voxels and flags the point
            // invalid if it leaves the volume. It advances iter even when the point is invalid, so
            // the loop in next always moves on. It sets dist to twice the spacing along that axis,
            // so a spacing of 0.5 gives 1.0.
            p = pOrigin;
            isValid = true;
            switch (iter)
            {
                case 0:
                    p.x -= 2;
                    if (p.x < 0)
                        isValid = false;
                    iter++;
                    dist = 2 * xdist;
                    return p;
                case 1:
                    p.x += 2;
                    if (p.x >= image.NrOfVoxelsX)
                        isValid = false;
                    iter++;
                    dist = 2 * xdist;
                    return p;
                case 2:
                    p.y -= 2;
                    if (p.y < 0)
                        isValid = false;
                    iter++;
                    dist = 2 * ydist;
                    return p;
                case 3:
                    p.y += 2;
                    if (p.y >= image.NrOfVoxelsY)
                        isValid = false;
                    iter++;
                    dist = 2 * ydist;
                    return p;
                case 4:
                    p.z -= 2;
                    if (p.z < 0)
                        isValid = false;
                    iter++;
                    dist = 2 * zdist;
                    return p;
                case 5:
                    p.z += 2;
                    if (p.z >= image.NrOfVoxelsZ)
                        isValid = false;
                    iter++;
                    dist = 2 * zdist;
                    return p;
                // Reached only after all six cases have run, so calls past the end report no valid
                // neighbor.
                default:
                    isValid = false;
                    return p;
            }
        }
    }
}
