/*
 * Enumerates the voxels whose physical distance from a center voxel falls within a spherical
 * shell, whose outer radius is dist and whose inner radius is dist minus one voxel diagonal. Reset
 * clamps a bounding box around the center to the volume. Next scans that box with x changing
 * fastest and keeps only voxels inside the shell, while iter counts the visited box voxels against
 * nNeighborhood to end the scan. fillSphere does not use this state: it labels every voxel of a
 * solid ball in an 8-bit label volume and returns their coordinates.
 */
using Interfaces;
using System;
using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// Summary description for NeighborhoodIteratorSphere.
    /// iterates over the neighborhood within a sphere of a given radius
    /// </summary>
    public class NeighborhoodIteratorSphere : NeighborhoodIterator
    {
        double xdist, ydist, zdist;

        double radius1, radius2;
        int xmin, xmax;
        int ymin, ymax;
        int zmin, zmax;
        IntPoint3D p;
        /// <summary>
        /// Shell thickness, which Reset sets to the length of one voxel diagonal.
        /// </summary>
        double shell;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="im"></param>
        public NeighborhoodIteratorSphere(IImageVolume im)
        {
            image = im;
            xdist = Math.Abs(image.VoxelSizeX);
            ydist = Math.Abs(image.VoxelSizeY);
            zdist = Math.Abs(image.VoxelSizeZ);
            iter = 0;

            // Default outer radius of 3 in the units of the voxel size, used unless dist is
            // changed before first is called.
            dist = 3;
            shell = 1;
        }
        public void Reset(IntPoint3D pp)
        {
            xdist = image.VoxelSizeX;
            ydist = image.VoxelSizeY;
            zdist = image.VoxelSizeZ;
            shell = Math.Sqrt(xdist * xdist + ydist * ydist + zdist * zdist);

            // Squared radii bound the accepted range. With dist 3 and unit voxels, shell is about
            // 1.732, so radius2 is 9 and radius1 is about 1.61, and only voxels with squared
            // distance between 1.61 and 9 are kept.
            radius2 = dist * dist;
            radius1 = Math.Max(0, dist - shell) * Math.Max(0, dist - shell);

            pOrigin.x = pp.x;
            pOrigin.y = pp.y;
            pOrigin.z = pp.z;

            // Half-width of the search box in voxels along each axis, rounded up so the box covers
            // the whole sphere; dist 3 with spacing 1 gives 3, which is a 7 by 7 by 7 box away
            // from the borders.
            int deltax = (int)Math.Ceiling(Math.Abs(dist / image.VoxelSizeX));
            int deltay = (int)Math.Ceiling(Math.Abs(dist / image.VoxelSizeY));
            int deltaz = (int)Math.Ceiling(Math.Abs(dist / image.VoxelSizeZ));

            xmin = Math.Max(0, pOrigin.x - deltax);
            ymin = Math.Max(0, pOrigin.y - deltay);
            zmin = Math.Max(0, pOrigin.z - deltaz);
            xmax = Math.Min(image.NrOfVoxelsX - 1, pOrigin.x + deltax);
            ymax = Math.Min(image.NrOfVoxelsY - 1, pOrigin.y + deltay);
            zmax = Math.Min(image.NrOfVoxelsZ - 1, pOrigin.z + deltaz);

            // Starts one voxel before xmin because tryNext increments x before it tests it.
            p.x = xmin - 1;
            p.y = ymin;
            p.z = zmin;

            nNeighborhood = (xmax - xmin + 1) * (ymax - ymin + 1) * (zmax - zmin + 1);

            iter = 0;
        }

        public override IntPoint3D first(IntPoint3D pp)
        {
            Reset(pp);
            return next();
        }

        public override IntPoint3D first(GrowPoint pp)
        {
            Reset(new IntPoint3D(pp.x, pp.y, pp.z));
            return next();
        }

        public override IntPoint3D next()
        {
            do
            {
                p = tryNext();
            } while (!isValid && iter < nNeighborhood);
            return p;
        }

        private IntPoint3D tryNext()
        {
            p.x++;
            iter++;

            // Carries the overflow from x into y and from y into z; passing zmax means the whole
            // box has been scanned.
            if (p.x > (xmax))
            {
                p.x = xmin;
                p.y++;
                if (p.y > (ymax))
                {
                    p.y = ymin;
                    p.z++;
                    if (p.z > (zmax))
                    {
                        isValid = false;
                        return p;
                    }
                }
            }
            // The center itself is never returned; the recursive call moves on to the following
            // voxel.
            if (p.x == pOrigin.x && p.y == pOrigin.y && p.z == pOrigin.z)
                return tryNext();
            // Offsets are scaled by the voxel size so the shell test also works when voxels are
            // not cubes.
            DoublePoint3D dp = new DoublePoint3D(
                (p.x - pOrigin.x) * xdist,
                (p.y - pOrigin.y) * ydist,
                (p.z - pOrigin.z) * zdist);
            double d = dp.x * dp.x + dp.y * dp.y + dp.z * dp.z;
            if (d > radius2)
            {
                isValid = false;
                return p;
            }
            if (d < radius1)
            {
                isValid = false;
                return p;
            }
            isValid = true;
            return p;
        }
        public System.Collections.Generic.List<IntPoint3D> fillSphere(IImageVolume8bitSlices labelIm, IntPoint3D p, double radius, byte label)
        {
            // Box half-widths in voxels, computed as in Reset. Each loop range is clamped to the
            // volume, and the label image is indexed z, y, x. With radius 2 and unit spacing the
            // box is 5 by 5 by 5, and every voxel within squared distance 4 is labelled, the
            // center included.
            int deltax = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeX));
            int deltay = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeY));
            int deltaz = (int)Math.Ceiling(Math.Abs(radius / labelIm.VoxelSizeZ));
            System.Collections.Generic.List<IntPoint3D> listPix = new System.Collections.Generic.List<IntPoint3D>();
            double rad2 = radius * radius;
            for (int k = Math.Max(0, p.z - deltaz); k <= Math.Min(labelIm.NrOfVoxelsZ - 1, p.z + deltaz); k++)
            {
                double dzz = (k - p.z) * labelIm.VoxelSizeZ;

                for (int j = Math.Max(0, p.y - deltay); j <= Math.Min(labelIm.NrOfVoxelsY - 1, p.y + deltay); j++)
                {
                    double dyy = (j - p.y) * labelIm.VoxelSizeY;

                    for (int i = Math.Max(0, p.x - deltax); i <= Math.Min(labelIm.NrOfVoxelsX - 1, p.x + deltax); i++)
                    {
                        double dxx = (i - p.x) * labelIm.VoxelSizeX;
                        if ((dxx * dxx + dyy * dyy + dzz * dzz <= rad2))
                        {
                            labelIm[k, j, i] = label;
                            listPix.Add(new IntPoint3D(i, j, k));
                        }
                    }
                }
            }

            return listPix;
        }
    }


}
