using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Interfaces;
using Geometry;
using System.Diagnostics;

namespace ImageClasses
{

    /// <summary>
    /// Abstract float volume. Everything concrete about storage is deferred to subclasses; the
    /// members here are built only on the abstract accessors, so a new subclass gets filtering,
    /// statistics and file output once it implements GetVoxel, SetVoxel, the indexers and newImage.
    /// </summary>
    public abstract class ImageRWfloat
    {
        /// <summary>
        /// Grid size per axis. Loops and bounds checks throughout use these counts directly, with x
        /// varying fastest in every file layout written below.
        /// </summary>
        public int NrOfVoxelsX;
        public int NrOfVoxelsY;
        public int NrOfVoxelsZ;
        /// <summary>
        /// Physical voxel spacing, 1.0 unless set. It scales toMM, pointDist, gradients, kernel
        /// widths and the bitmap resampling, and equalDimsTo and check compare it with exact double
        /// equality, so two images whose spacing differs only by rounding are treated as
        /// incompatible.
        /// </summary>
        public double VoxelSizeX = 1.0;
        public double VoxelSizeY = 1.0;
        public double VoxelSizeZ = 1.0;
        public double sliceThickness, origSliceThickness;
        public string fileName, fullFileName;
        /// <summary>
        /// A negative value means "not set". The flooding routines replace a negative value with
        /// the full axis count and leave it stored, so calling one of them changes these fields on
        /// the object for later callers; newImageLikeThis and newImageSlices16LikeThis copy them to
        /// new images.
        /// </summary>
        public int NrOfVoxelsXValid = -1;
        public int NrOfVoxelsYValid = -1;
        public int NrOfVoxelsZValid = -1;
        public int HUoffset = ImageRW.DefaultHUoffset;
        public int maxValidHU = 4000;
        public int maxValidValue = 5000;
        public const float nonDefVal = 0.0f;
        /// <summary>
        /// Upper bound applied by every 16-bit writer before casting to ushort, so any scaled value
        /// above 32000 is stored as 32000 and anything below zero as 0.
        /// </summary>
        public const int HighDistVal = 32000;
        /// <summary>
        /// Read by the convolution routines from the image they are given. The smoothing, gradient
        /// and Laplace entry points assign their boundaryMode argument to it before filtering, so
        /// the mode stays changed after they return. A value outside the four handled cases makes
        /// the convolve routines write nothing.
        /// </summary>
        public BoundaryType boundaryMode = BoundaryType.reflected;
        /// <summary>
        /// Chooses between the trilinear and the nearest-voxel branch of the float indexer.
        /// newImageSlices16LikeThis and newImageSlices8LikeThis carry it to the new image;
        /// newImageLikeThis does not.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;
        public ImageType imageType;
        public string description;
        public DoublePoint3D originMM;
        public DoublePoint3D originTopMM;
        /// <summary>
        /// Integer origin copied by newImageLikeThis and newImageSlices16LikeThis; the shown
        /// computations do not read it otherwise.
        /// </summary>
        public IntPoint3D origin;
        /// <summary>
        /// Plain pass-through to the private array field; assigning stores the array reference
        /// given, so the caller and this object share the same array.
        /// </summary>
        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }
        /// <summary>
        /// Plain pass-through to the private field; like InstanceNumber, the array reference is
        /// stored as given.
        /// </summary>
        public DoubleVector3D[] ImagePositionPatientList
        {
            get { return imagePositionPatientList; }
            set { imagePositionPatientList = value; }
        }
        public ImageRW parentImage = null;
        /// <summary>
        /// Kernel half-width in multiples of sigma for the smoothing and gradient entry points.
        /// With sigma 1.5 mm, support 2 and 0.5 mm voxels KernelX gets round(6.0) = 6 taps on each
        /// side, 13 in all. The Laplace methods pass their own fixed supports instead.
        /// </summary>
        public double GaussSupport = 2;
        public int smoothXYiter = 0;
        public int anisoFilterIter = 0;

        private int[] instanceNumber;
        private DoubleVector3D[] imagePositionPatientList;

        /// <summary>
        /// Voxel accessors take coordinates in x, y, z order, while every indexer in this class
        /// takes z, y, x; mixing the two orders silently reads the wrong voxel. SetVoxel returns a
        /// bool that no shown caller inspects.
        /// </summary>
        public abstract bool SetVoxel(int x, int y, int z, float val);
        public abstract float GetVoxel(int x, int y, int z);
        public abstract float[][,] GetImageVolume();

        /// <summary>
        /// Reads the volume at fractional coordinates, given in z, y, x order.
        /// </summary>
        public virtual float this[float z, float y, float x]
        {
            get
            {
                float val;
                // The trilinear branch blends the eight voxels around the point; any other
                // interpolation mode falls to nearest-voxel rounding below.
                if (interpolationMode == InterpolationType.trilinear)
                {

                    // Casting truncates, so the lower corner is the integer part and the upper
                    // corner is one voxel further. For x = 2.25 the corners are 2 and 3.
                    int xl = (int)x;
                    int xr = xl + 1;
                    int yl = (int)y;
                    int yr = yl + 1;
                    int zl = (int)z;
                    int zr = zl + 1;
                    // Fractional weights for the upper and lower corner along each axis. For x =
                    // 2.25, xd = 0.25 and xdd = 0.75, so voxel 2 contributes three quarters and
                    // voxel 3 one quarter.
                    float xd = x - xl;
                    float xdd = 1.0f - xd;
                    float yd = y - yl;
                    float ydd = 1.0f - yd;
                    float zd = z - zl;
                    float zdd = 1.0f - zd;

                    // Both corners must lie inside on all three axes. A point exactly on the last
                    // index, say x = NrOfVoxelsX - 1, has xr = NrOfVoxelsX and therefore returns 0
                    // rather than the edge voxel.
                    if (xl >= 0 && xr < this.NrOfVoxelsX
                        && yl >= 0 && yr < NrOfVoxelsY
                        && zl >= 0 && zr < this.NrOfVoxelsZ)
                        val =
                          (
                                (
                                  xdd * GetVoxel(xl, yl, zl)
                                  + xd * GetVoxel(xr, yl, zl)
                                ) * ydd
                                + (
                                  xdd * GetVoxel(xl, yr, zl)
                                  + xd * GetVoxel(xr, yr, zl)
                                ) * yd
                           ) * zdd
                          + (
                                (
                                  xdd * GetVoxel(xl, yl, zr)
                                  + xd * GetVoxel(xr, yl, zr)
                                ) * ydd
                                + (
                                  xdd * GetVoxel(xl, yr, zr)
                                  + xd * GetVoxel(xr, yr, zr)
                                ) * yd
                           ) * zd;

                    else val = 0.0f;


                    return val;

                }
                else
                {
                    // Nearest-voxel branch. Math.Round with its default mode rounds halves to the
                    // even integer, so 2.5 goes to 2 and 3.5 to 4; the rounded indices then go
                    // through the abstract integer indexer, and anything outside the grid reads as
                    // 0.
                    int xi = (int)Math.Round(x);
                    int yi = (int)Math.Round(y);
                    int zi = (int)Math.Round(z);
                    if (xi >= 0 && xi < this.NrOfVoxelsX && yi >= 0 && yi < NrOfVoxelsY && zi >= 0 && zi < this.NrOfVoxelsZ)
                        return this[zi, yi, xi];
                    else return 0;
                }
            }
        }

        /// <summary>
        /// Interpolates only in the plane: z is an exact slice index and y, x are blended
        /// bilinearly from four voxels of that slice. As in the trilinear case, coordinates on the
        /// last row or column read as 0, and z itself is not range-checked here.
        /// </summary>
        public virtual float this[int z, float y, float x]
        {
            get
            {
                float val;
                int xl = (int)x;
                int xr = xl + 1;
                int yl = (int)y;
                int yr = yl + 1;
                float xd = x - xl;
                float xdd = 1.0f - xd;
                float yd = y - yl;
                float ydd = 1.0f - yd;

                if (xl >= 0 && xr < this.NrOfVoxelsX
                    && yl >= 0 && yr < NrOfVoxelsY)
                {
                    val =
                        (xdd * GetVoxel(xl, yl, z)
                        + xd * GetVoxel(xr, yl, z)
                        ) * ydd
                        + (xdd * GetVoxel(xl, yr, z)
                        + xd * GetVoxel(xr, yr, z)
                        ) * yd;
                }
                else val = 0.0f;

                return val;
            }
        }

        /// <summary>
        /// Bounds-checked read: any coordinate outside the grid returns the caller's defaultVal
        /// instead of reaching GetVoxel.
        /// </summary>
        public float GetVoxelCheck(int x, int y, int z, float defaultVal)
        {
            if (x < 0 || x >= this.NrOfVoxelsX || y < 0 || y >= NrOfVoxelsY || z < 0 || z >= this.NrOfVoxelsZ)
                return defaultVal;
            else return GetVoxel(x, y, z);
        }

        /// <summary>
        /// Converts a voxel index to millimetres by multiplying each axis by its spacing, with no
        /// origin offset applied. Index (10, 4, 3) with spacing (0.5, 0.5, 2.0) gives (5, 2, 6).
        /// </summary>
        public DoublePoint3D toMM(int x, int y, int z)
        {
            return new DoublePoint3D((double)x * VoxelSizeX, (double)y * VoxelSizeY,
                (double)z * VoxelSizeZ);
        }

        public DoublePoint3D toMM(IntPoint3D p)
        {
            return new DoublePoint3D((double)p.x * VoxelSizeX, (double)p.y * VoxelSizeY,
                (double)p.z * VoxelSizeZ);
        }

        /// <summary>
        /// Same scaling for fractional voxel coordinates, so sub-voxel positions keep their
        /// fractions.
        /// </summary>
        public DoublePoint3D toMM(DoublePoint3D p)
        {
            return new DoublePoint3D(p.x * VoxelSizeX, p.y * VoxelSizeY, p.z * VoxelSizeZ);
        }

        /// <summary>
        /// Inverse of toMM: divides millimetres by the spacing; turning the fractional result into
        /// integers is left to the IntPoint3D constructor.
        /// </summary>
        public IntPoint3D toVox(DoublePoint3D p)
        {
            return new IntPoint3D(
                  p.x / VoxelSizeX, p.y / VoxelSizeY, p.z / VoxelSizeZ);
        }

        /// <summary>
        /// Reads the voxel nearest to p inside the grid by clamping each coordinate to 0..size-1.
        /// On a 100 x 100 x 50 grid, p = (-3, 5, 200) reads voxel x 0, y 5, z 49.
        /// </summary>
        public float boundaryClampedValue(IntPoint3D p)
        {
            return this[Math.Min(NrOfVoxelsZ - 1, Math.Max(0, p.z)),
                Math.Min(NrOfVoxelsY - 1, Math.Max(0, p.y)),
                Math.Min(NrOfVoxelsX - 1, Math.Max(0, p.x))];
        }

        /// <summary>
        /// True when all three coordinates lie within the grid, lower bound inclusive and upper
        /// bound exclusive.
        /// </summary>
        public bool isInside(IntPoint3D p)
        {
            if (p.x >= 0 && p.x < NrOfVoxelsX
                && p.y >= 0 && p.y < NrOfVoxelsY
                && p.z >= 0 && p.z < NrOfVoxelsZ
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps a one-voxel margin, so every face, edge and corner neighbour of an accepted point
        /// exists. On a 10-voxel axis it accepts 1 through 8.
        /// </summary>
        public bool isInside1(IntPoint3D p)
        {
            if (p.x >= 1 && p.x < NrOfVoxelsX - 1
                && p.y >= 1 && p.y < NrOfVoxelsY - 1
                && p.z >= 1 && p.z < NrOfVoxelsZ - 1
                )
                return true;
            else return false;
        }

        /// <summary>
        /// Same margin test for fractional points; on a 10-voxel axis 8.5 passes because it is
        /// below 9.
        /// </summary>
        public bool isInside1(DoublePoint3D p)
        {
            if (p.x >= 1 && p.x < NrOfVoxelsX - 1
                && p.y >= 1 && p.y < NrOfVoxelsY - 1
                && p.z >= 1 && p.z < NrOfVoxelsZ - 1
                )
                return true;
            else return false;
        }

        /// <summary>
        /// Generalised margin of r voxels on each side; r = 0 behaves like isInside and r = 1 like
        /// isInside1.
        /// </summary>
        public bool isInsideR(IntPoint3D p, int r)
        {
            if (p.x >= r && p.x < NrOfVoxelsX - r
                && p.y >= r && p.y < NrOfVoxelsY - r
                && p.z >= r && p.z < NrOfVoxelsZ - r
                )
                return true;
            else return false;
        }

        /// <summary>
        /// Compares grid counts and voxel spacing with another volume through the interface,
        /// returning false at the first difference. Spacing is compared with exact double equality.
        /// </summary>
        public bool equalDimsTo(IImageVolume otherIm)
        {
            bool result = true;

            if (otherIm.NrOfVoxelsX != NrOfVoxelsX)
            {
                return false;
            }

            if (otherIm.NrOfVoxelsY != NrOfVoxelsY)
            {
                return false;
            }

            if (otherIm.NrOfVoxelsZ != NrOfVoxelsZ)
            {
                return false;
            }

            if (otherIm.VoxelSizeX != VoxelSizeX)
            {
                return false;
            }

            if (otherIm.VoxelSizeY != VoxelSizeY)
            {
                return false;
            }

            if (otherIm.VoxelSizeZ != VoxelSizeZ)
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Same six comparisons against a concrete float image; result is only ever returned as
        /// true once all checks pass.
        /// </summary>
        public bool equalDimsTo(ImageRWfloat otherIm)
        {
            bool result = true;

            if (otherIm.NrOfVoxelsX != NrOfVoxelsX)
                return false;
            if (otherIm.NrOfVoxelsY != NrOfVoxelsY)
                return false;
            if (otherIm.NrOfVoxelsZ != NrOfVoxelsZ)
                return false;
            if (otherIm.VoxelSizeX != VoxelSizeX)
                return false;
            if (otherIm.VoxelSizeY != VoxelSizeY)
                return false;
            if (otherIm.VoxelSizeZ != VoxelSizeZ)
                return false;
            return result;
        }

        /// <summary>
        /// Tests whether no voxel within the cube of radius r around p exceeds p's value. A
        /// zero-valued p always returns false. The cube is clipped at the grid edges, p itself is
        /// included (and never exceeds itself), and equal neighbours still allow true, so a flat
        /// plateau counts. Example: centre 5 with neighbours 3, 5 and 4 returns true; a single
        /// neighbour of 6 returns false.
        /// </summary>
        public bool isNotLowerThanLocalMax(IntPoint3D p, int r = 1)
        {
            float val = this[p.z, p.y, p.x];
            if (val == 0) return false;
            IntPoint3D pp = p;
            pp.z = Math.Max(0, p.z - r);
            while (pp.z <= Math.Min(NrOfVoxelsZ - 1, p.z + r))
            {
                pp.y = Math.Max(0, p.y - r);
                while (pp.y <= Math.Min(NrOfVoxelsY - 1, p.y + r))
                {
                    pp.x = Math.Max(0, p.x - r);
                    while (pp.x <= Math.Min(NrOfVoxelsX - 1, p.x + r))
                    {
                        if (this[pp.z, pp.y, pp.x] > val) return false;
                        pp.x++;
                    }
                    pp.y++;
                }
                pp.z++;
            }
            return true;
        }

        /// <summary>
        /// Mirror test for minima: false as soon as any voxel in the clipped cube is strictly lower
        /// than p. Zero-valued p returns false, and ties with neighbours still yield true.
        /// </summary>
        public bool isWeakLocalMin(IntPoint3D p, int r = 1)
        {
            float val = this[p.z, p.y, p.x];
            if (val == 0) return false;
            IntPoint3D pp = p;
            pp.z = Math.Max(0, p.z - r);
            while (pp.z <= Math.Min(NrOfVoxelsZ - 1, p.z + r))
            {
                pp.y = Math.Max(0, p.y - r);
                while (pp.y <= Math.Min(NrOfVoxelsY - 1, p.y + r))
                {
                    pp.x = Math.Max(0, p.x - r);
                    while (pp.x <= Math.Min(NrOfVoxelsX - 1, p.x + r))
                    {
                        if (this[pp.z, pp.y, pp.x] < val) return false;
                        pp.x++;
                    }
                    pp.y++;
                }
                pp.z++;
            }
            return true;
        }

        /// <summary>
        /// Returns false when any voxel in the clipped cube is strictly higher than p, true
        /// otherwise; zero-valued p returns false. The test is the same as isNotLowerThanLocalMax.
        /// </summary>
        public bool isWeakLocalMax(IntPoint3D p, int r = 1)
        {
            float val = this[p.z, p.y, p.x];
            if (val == 0) return false;
            IntPoint3D pp = p;
            pp.z = Math.Max(0, p.z - r);
            while (pp.z <= Math.Min(NrOfVoxelsZ - 1, p.z + r))
            {
                pp.y = Math.Max(0, p.y - r);
                while (pp.y <= Math.Min(NrOfVoxelsY - 1, p.y + r))
                {
                    pp.x = Math.Max(0, p.x - r);
                    while (pp.x <= Math.Min(NrOfVoxelsX - 1, p.x + r))
                    {
                        if (this[pp.z, pp.y, pp.x] > val) return false;
                        pp.x++;
                    }
                    pp.y++;
                }
                pp.z++;
            }
            return true;
        }

        public float GetLaplaceSimple(IntPoint3D p)
        {
            return GetLaplaceSimple(p.x, p.y, p.z);
        }

        /// <summary>
        /// Mean of the six face neighbours minus the centre value, with no division by voxel
        /// spacing. Voxels on the outer layer return 0 because not all six neighbours exist.
        /// Example: all neighbours 10 and centre 4 gives 10 - 4 = 6.
        /// </summary>
        public float GetLaplaceSimple(int x, int y, int z)
        {
            if (x <= 0 || x >= this.NrOfVoxelsX - 1 ||
                y <= 0 || y >= this.NrOfVoxelsY - 1 ||
                z <= 0 || z >= this.NrOfVoxelsZ - 1)
                return 0;
            return ((this[z, y, x - 1] + this[z, y, x + 1] + this[z, y - 1, x] + this[z, y + 1, x]
                + this[z - 1, y, x] + this[z + 1, y, x]) / 6.0f
                - this[z, y, x]);
        }

        /// <summary>
        /// Loads a float volume from an .ics header plus .ids data pair. The name may be given with
        /// either extension or none. The .ids file must hold raw 4-byte floats in x-fastest, then
        /// y, then z order, as WriteIdsImageFloat produces; the bits field of the header is not
        /// checked, so a 16-bit file written by the scaled writers is not read correctly. Returns
        /// null when the .ics file does not exist.
        /// </summary>
        public static ImageRWfloat readIdsImage(string fileName)
        {
            // Strip at most one extension so that both companion file names can be built by
            // appending ".ics" and ".ids".
            if (fileName.EndsWith(".ics"))
                fileName = fileName.Remove(fileName.Length - 4);
            if (fileName.EndsWith(".ids"))
                fileName = fileName.Remove(fileName.Length - 4);

            FileInfo icsInfo = new FileInfo(fileName + ".ics");
            ImageRWfloatSlices imSlices = null;
            if (!icsInfo.Exists)
                return null;
            TextReader reader = icsInfo.OpenText();

            // The sizes stay -1 if no "layout sizes" line is found, and are passed on as such.
            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;

            string line;
            string[] items;

            // First pass over the header: find the tab-separated "layout sizes" line. Its fields
            // are the keyword pair, the bit depth at index 2, then x, y and z at indexes 3 to 5,
            // matching what the writers emit.
            while ((line = reader.ReadLine()) != null)
            {
                items = line.Split('\t');
                // items[1] is read only when items[0] matched, so blank lines or lines without a
                // tab, which split into a single field, do not throw.
                if (items[0] == "layout" && items[1] == "sizes")
                {
                    sizeX = Convert.ToInt32(items[3]);
                    sizeY = Convert.ToInt32(items[4]);
                    sizeZ = Convert.ToInt32(items[5]);
                    break;
                }
            }
            reader.Close();

            int NrOfVoxelsX = sizeX;
            int NrOfVoxelsY = sizeY;
            ushort[,,] imAll = new ushort[sizeZ, sizeY, sizeX];
            double VoxelSizeX = 1.0;
            double VoxelSizeY = 1.0;
            double VoxelSizeZ = 1.0;

            // Second pass reopens the header to find the "parameter scale" line; its index 2 holds
            // the leading "1" written by the writers, and indexes 3 to 5 hold the x, y and z
            // spacing. Without that line the spacing stays 1.0.
            reader = icsInfo.OpenText();
            while ((line = reader.ReadLine()) != null)
            {
                items = line.Split('\t');
                if (items[0] == "parameter" && items[1] == "scale")
                {
                    // Parsing with the en-US culture from ImageRW keeps the decimal point as "."
                    // regardless of the machine's locale, mirroring how the writers format these
                    // numbers.
                    VoxelSizeX = Double.Parse(items[3], ImageRW.culture_en_US);
                    VoxelSizeY = Double.Parse(items[4], ImageRW.culture_en_US);
                    VoxelSizeZ = Double.Parse(items[5], ImageRW.culture_en_US);
                    break;
                }
            }
            reader.Close();

            // The result is always an ImageRWfloatSlices so its per-slice arrays can be filled
            // directly.
            imSlices = new ImageRWfloatSlices(sizeX, sizeY, sizeZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);

            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            using BinaryReader br = new BinaryReader(idsInfo.OpenRead());
            // BinaryReader.ReadSingle reads little-endian 4-byte floats; the loop order makes x
            // vary fastest within a row and rows fastest within a slice, the same order every
            // writer uses.
            for (int z = 0; z < sizeZ; z++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        imSlices.sliceData32[z][y, x] = br.ReadSingle();
                    }
                }
            }
            br.Close();

            return imSlices;
        }

        /// <summary>
        /// Reads the same header and 4-byte float data as readIdsImage and returns an
        /// ImageRWfloatSlices, or null when the .ics file is missing. The grid size comes from the
        /// header's sizes line; the two size parameters do not affect the result. Only a trailing
        /// ".ics" is stripped, so a name ending in ".ids" gets ".ics" appended after it.
        /// </summary>
        public static ImageRWfloat readFloatImageSlice4Byte(string fileName, int NrOfVoxelsX, int NrOfVoxelsY)
        {
            if (fileName.EndsWith(".ics"))
                fileName = fileName.Remove(fileName.Length - 4);
            ImageRWfloatSlices imSlices = null;
            FileInfo icsInfo = new FileInfo(fileName + ".ics");
            if (!icsInfo.Exists)
                return null;
            TextReader reader = icsInfo.OpenText();

            int sizeX = -1;
            int sizeY = -1;
            int sizeZ = -1;

            string line;
            string[] items;

            while ((line = reader.ReadLine()) != null)
            {
                items = line.Split('\t');
                if (items[0] == "layout" && items[1] == "sizes")
                {
                    sizeX = Convert.ToInt32(items[3]);
                    sizeY = Convert.ToInt32(items[4]);
                    sizeZ = Convert.ToInt32(items[5]);
                    break;
                }
            }
            reader.Close();
            int NrOfVoxelsX0 = sizeX;
            int NrOfVoxelsY0 = sizeY;
            ushort[,,] imAll = new ushort[sizeZ, sizeY, sizeX];
            double VoxelSizeX = 1.0;
            double VoxelSizeY = 1.0;
            double VoxelSizeZ = 1.0;

            reader = icsInfo.OpenText();
            while ((line = reader.ReadLine()) != null)
            {
                items = line.Split('\t');
                if (items[0] == "parameter" && items[1] == "scale")
                {
                    VoxelSizeX = Double.Parse(items[3], ImageRW.culture_en_US);
                    VoxelSizeY = Double.Parse(items[4], ImageRW.culture_en_US);
                    VoxelSizeZ = Double.Parse(items[5], ImageRW.culture_en_US);
                    break;
                }
            }
            reader.Close();

            imSlices = new ImageRWfloatSlices(sizeX, sizeY, sizeZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);

            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            using BinaryReader br = new BinaryReader(idsInfo.OpenRead());
            for (int z = 0; z < sizeZ; z++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        imSlices.sliceData32[z][y, x] = br.ReadSingle();
                    }
                }
            }
            br.Close();

            return imSlices;
        }

        /// <summary>
        /// Creates an empty image of the same concrete kind through newImage, with equal counts and
        /// spacing, then copies imageType, the valid counts and origin. Voxel values, boundary and
        /// interpolation modes are not copied. The arithmetic operators and the Laplace methods
        /// rely on it for same-shaped scratch or result images.
        /// </summary>
        public ImageRWfloat newImageLikeThis()
        {
            ImageRWfloat im = this.newImage(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            im.imageType = imageType;
            im.NrOfVoxelsXValid = NrOfVoxelsXValid;
            im.NrOfVoxelsYValid = NrOfVoxelsYValid;
            im.NrOfVoxelsZValid = NrOfVoxelsZValid;
            im.origin = origin;
            return im;
        }

        /// <summary>
        /// Factory each subclass implements so that shared code can create images of the caller's
        /// concrete type.
        /// </summary>
        public abstract ImageRWfloat newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
            double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ);

        /// <summary>
        /// Creates a 16-bit slice image with the same grid and spacing and copies the valid counts,
        /// origin and interpolation mode; the constructor's last argument is passed as false.
        /// </summary>
        public ImageRWslices16 newImageSlices16LikeThis()
        {
            ImageRWslices16 im = new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
                VoxelSizeX, VoxelSizeY, VoxelSizeZ, false);
            im.NrOfVoxelsXValid = NrOfVoxelsXValid;
            im.NrOfVoxelsYValid = NrOfVoxelsYValid;
            im.NrOfVoxelsZValid = NrOfVoxelsZValid;
            im.origin = origin;
            im.interpolationMode = interpolationMode;
            return im;
        }

        /// <summary>
        /// Creates an 8-bit slice image with the same grid and spacing; only the interpolation mode
        /// is carried over.
        /// </summary>
        public ImageRWslices8 newImageSlices8LikeThis()
        {
            ImageRWslices8 im = new ImageRWslices8(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
                VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            im.interpolationMode = interpolationMode;
            return im;
        }

        /// <summary>
        /// Gives direct access to one slice of an ImageRWfloatSlices; no copy is made here, so
        /// writes to the returned array change the image. Any other subclass yields null.
        /// </summary>
        public float[,] GetSlice(int sliceIndex)
        {
            if (this is ImageRWfloatSlices)
                return (this as ImageRWfloatSlices).sliceData32[sliceIndex];
            return null;
        }

        /// <summary>
        /// Exact integer access in z, y, x order; the shared code reads and writes voxels mostly
        /// through this indexer.
        /// </summary>
        public abstract float this[int z, int y, int x]
        {
            get;
            set;
        }

        public abstract float this[IntPoint3D p]
        {
            get;
            set;
        }

        /// <summary>
        /// Fractional-coordinate reads with at least one double coordinate are left to subclasses;
        /// gradient(FloatPoint3D) and the bitmap renderers call the all-double form.
        /// </summary>
        public abstract float this[int z, double y, double x]
        {
            get;
        }

        public abstract float this[double z, int y, int x]
        {
            get;
        }

        public abstract float this[double z, double y, double x]
        {
            get;
        }

        /// <summary>
        /// Filters every row of slice z along x with the given odd-length kernel, reading from
        /// image and writing to smoothIm, using image.boundaryMode to decide what lies past the row
        /// ends. Each row is fully computed into bufferV before any value is stored, so image and
        /// smoothIm may be the same object for in-place filtering. Slices other than z are
        /// untouched.
        /// </summary>
        public virtual void convolveSliceX(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            // Kernel index i runs 0..2*nHalf and pairs with offsets -nHalf..+nHalf; for a 5-tap
            // kernel nHalf is 2. An even-length kernel has its last weight ignored.
            int nHalf = (kernel.Length - 1) / 2;
            float[] bufferV = new float[image.NrOfVoxelsX];
            if (image.boundaryMode == BoundaryType.reflected)
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        float outVal = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        // Reflected mode mirrors indices about the first and last voxel without
                        // repeating them: on a 10-voxel row, -1 reads 1, -2 reads 2, 10 reads 8
                        // and 11 reads 7.
                        while (xx <= x + nHalf)
                        {
                            int xxx = xx;
                            if (xxx < 0)
                                xxx = -xxx;
                            else if (xxx >= image.NrOfVoxelsX)
                                xxx = image.NrOfVoxelsX - 2 - (xxx - image.NrOfVoxelsX);

                            // Offsets longer than the row are still out of range after one
                            // reflection (for example -12 on a 10-voxel row) and are skipped, so
                            // their weights are lost.
                            if (xxx >= 0 && xxx < image.NrOfVoxelsX)
                                outVal += image[z, y, xxx] * kernel[i];
                            xx++;
                            i++;
                        }
                        // Holding the whole row before writing prevents already-filtered values
                        // from feeding into neighbouring taps when filtering in place.
                        bufferV[x] = outVal;
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                }
            else if (image.boundaryMode == BoundaryType.zero)			// boundary undefined => 0
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Zero mode simply skips taps outside the row, which lowers edge results
                        // for smoothing kernels: a constant image of 1 with weights 0.25, 0.5,
                        // 0.25 gives 0.75 at x = 0.
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            if (xx >= 0 && xx < image.NrOfVoxelsX)
                                bufferV[x] += image[z, y, xx] * kernel[i];
                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                }
            else if (image.boundaryMode == BoundaryType.continued)				// boundary continued
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            // Continued mode repeats the edge voxel for every tap beyond it, so
                            // offset -2 at x = 0 reads x = 0 again and a constant row stays
                            // constant up to the edges.
                            int xxx = xx;
                            if (xxx < 0)
                                xxx = 0;
                            else if (xxx >= image.NrOfVoxelsX)
                                xxx = image.NrOfVoxelsX - 1;
                            {
                                bufferV[x] += image[z, y, xxx] * kernel[i];
                            }

                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                }
            else if (image.boundaryMode == BoundaryType.periodic)
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            int xxx = xx;
                            // Periodic mode wraps around the row, looping until the index falls
                            // inside even for kernels wider than the row: on a 10-voxel row -3
                            // reads 7 and 12 reads 2.
                            while (xxx < 0)
                                xxx += image.NrOfVoxelsX;
                            while (xxx >= image.NrOfVoxelsX)
                                xxx -= image.NrOfVoxelsX;
                            {
                                bufferV[x] += image[z, y, xxx] * kernel[i];
                            }

                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                }
        }
        /// <summary>
        /// Same row filtering along x as convolveSliceX, but rows of slice z are processed as
        /// parallel tasks. Each task reads and writes only its own row, so in-place use with image
        /// == smoothIm still works.
        /// </summary>
        public virtual void convolveSliceParX(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int nHalf = (kernel.Length - 1) / 2;
            if (image.boundaryMode == BoundaryType.reflected)
                Parallel.For(0, image.NrOfVoxelsY, y =>
                {
                    // A buffer per task, because a shared buffer would be overwritten by other
                    // rows running at the same time.
                    float[] bufferV = new float[image.NrOfVoxelsX];
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        float outVal = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            int xxx = xx;
                            if (xxx < 0)
                                xxx = -xxx;
                            else if (xxx >= image.NrOfVoxelsX)
                                xxx = image.NrOfVoxelsX - 2 - (xxx - image.NrOfVoxelsX);

                            if (xxx >= 0 && xxx < image.NrOfVoxelsX)
                                outVal += image[z, y, xxx] * kernel[i];
                            xx++;
                            i++;
                        }
                        bufferV[x] = outVal;
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                });
            else if (image.boundaryMode == BoundaryType.zero)			// boundary undefined => 0
                Parallel.For(0, image.NrOfVoxelsY, y =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsX];
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            if (xx >= 0 && xx < image.NrOfVoxelsX)
                                bufferV[x] += image[z, y, xx] * kernel[i];
                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                });
            else if (image.boundaryMode == BoundaryType.continued)				// boundary continued
                Parallel.For(0, image.NrOfVoxelsY, y =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsX];
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            int xxx = xx;
                            if (xxx < 0)
                                xxx = 0;
                            else if (xxx >= image.NrOfVoxelsX)
                                xxx = image.NrOfVoxelsX - 1;
                            {
                                bufferV[x] += image[z, y, xxx] * kernel[i];
                            }

                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                });
            else if (image.boundaryMode == BoundaryType.periodic)
                Parallel.For(0, image.NrOfVoxelsY, y =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsX];
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        bufferV[x] = 0.0f;
                        int xx = x - nHalf;
                        int i = 0;
                        while (xx <= x + nHalf)
                        {
                            int xxx = xx;
                            while (xxx < 0)
                                xxx += image.NrOfVoxelsX;
                            while (xxx >= image.NrOfVoxelsX)
                                xxx -= image.NrOfVoxelsX;
                            {
                                bufferV[x] += image[z, y, xxx] * kernel[i];
                            }

                            xx++;
                            i++;
                        }
                    }
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        smoothIm[z, y, x] = bufferV[x];
                    }
                });
        }

        /// <summary>
        /// Filters every column of slice z along y, with the same four boundary rules as the x pass
        /// and the same whole-column buffering that makes in-place filtering possible.
        /// </summary>
        public virtual void convolveSliceY(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int nHalf = (kernel.Length - 1) / 2;
            // One buffer sized to a column is reused for every x, since each column is fully
            // written out before the next begins.
            float[] bufferV = new float[image.NrOfVoxelsY];
            if (image.boundaryMode == BoundaryType.reflected)
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        float outVal = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            // Reflection about the first and last row: on 10 rows, -1 reads 1 and
                            // 10 reads 8; offsets still outside after one reflection are skipped.
                            if (yyy < 0)
                                yyy = -yyy;
                            else if (yyy >= image.NrOfVoxelsY)
                                yyy = image.NrOfVoxelsY - 2 - (yyy - image.NrOfVoxelsY);

                            if (yyy >= 0 && yyy < image.NrOfVoxelsY)
                                outVal += image[z, yyy, x] * kernel[i];
                            yy++;
                            i++;
                        }
                        bufferV[y] = outVal;
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                }
            else if (image.boundaryMode == BoundaryType.zero)			// boundary undefined => 0
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            if (yy >= 0 && yy < image.NrOfVoxelsY)
                                bufferV[y] += image[z, yy, x] * kernel[i];
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                }
            else if (image.boundaryMode == BoundaryType.continued)				// boundary continued
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            // Continued mode reads the edge row for every tap beyond it.
                            if (yyy < 0)
                                yyy = 0;
                            else if (yyy >= image.NrOfVoxelsY)
                                yyy = image.NrOfVoxelsY - 1;
                            {
                                bufferV[y] += image[z, yyy, x] * kernel[i];
                            }
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                }
            else if (image.boundaryMode == BoundaryType.periodic)
                for (int x = 0; x < image.NrOfVoxelsX; x++)
                {
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            // Periodic mode wraps the row index until it falls inside the slice.
                            while (yyy < 0)
                                yyy += image.NrOfVoxelsY;
                            while (yyy >= image.NrOfVoxelsY)
                                yyy -= image.NrOfVoxelsY;
                            {
                                bufferV[y] += image[z, yyy, x] * kernel[i];
                            }
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                }
        }

        /// <summary>
        /// Parallel form of convolveSliceY with one task per column; each task owns its column and
        /// its buffer, so in-place filtering remains correct.
        /// </summary>
        public virtual void convolveSliceParY(int z, ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            int nHalf = (kernel.Length - 1) / 2;
            if (image.boundaryMode == BoundaryType.reflected)
                Parallel.For(0, image.NrOfVoxelsX, x =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsY];
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        float outVal = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            if (yyy < 0)
                                yyy = -yyy;
                            else if (yyy >= image.NrOfVoxelsY)
                                yyy = image.NrOfVoxelsY - 2 - (yyy - image.NrOfVoxelsY);
                            if (yyy >= 0 && yyy < image.NrOfVoxelsY)
                                outVal += image[z, yyy, x] * kernel[i];
                            yy++;
                            i++;
                        }
                        bufferV[y] = outVal;
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                });
            else if (image.boundaryMode == BoundaryType.zero)			// boundary undefined => 0
                Parallel.For(0, image.NrOfVoxelsX, x =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsY];
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            if (yy >= 0 && yy < image.NrOfVoxelsY)
                                bufferV[y] += image[z, yy, x] * kernel[i];
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                });
            else if (image.boundaryMode == BoundaryType.continued)				// boundary continued
                Parallel.For(0, image.NrOfVoxelsX, x =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsY];
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            if (yyy < 0)
                                yyy = 0;
                            else if (yyy >= image.NrOfVoxelsY)
                                yyy = image.NrOfVoxelsY - 1;
                            {
                                bufferV[y] += image[z, yyy, x] * kernel[i];
                            }
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                });
            else if (image.boundaryMode == BoundaryType.periodic)
                Parallel.For(0, image.NrOfVoxelsX, x =>
                {
                    float[] bufferV = new float[image.NrOfVoxelsY];
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        bufferV[y] = 0.0f;
                        int yy = y - nHalf;
                        int i = 0;
                        while (yy <= y + nHalf)
                        {
                            int yyy = yy;
                            while (yyy < 0)
                                yyy += image.NrOfVoxelsY;
                            while (yyy >= image.NrOfVoxelsY)
                                yyy -= image.NrOfVoxelsY;
                            {
                                bufferV[y] += image[z, yyy, x] * kernel[i];
                            }
                            yy++;
                            i++;
                        }
                    }
                    for (int y = 0; y < image.NrOfVoxelsY; y++)
                    {
                        smoothIm[z, y, x] = bufferV[y];
                    }
                });
        }

        /// <summary>
        /// Filters the whole volume along z, one (x, y) column at a time, with the same boundary
        /// rules and per-column buffering as the in-plane passes, so in-place use works. It must
        /// run after any in-plane pass that should feed into it, because it reads across all
        /// slices.
        /// </summary>
        public virtual void convolveZ(ImageRWfloat image, ImageRWfloat smoothIm, float[] kernel)
        {
            Console.WriteLine("convolveZ ...");
            DateTime start = DateTime.Now;
            int nHalf = (kernel.Length - 1) / 2;
            // Buffer length is the slice count; each column is completed and written back before
            // the next x is started.
            float[] bufferV = new float[image.NrOfVoxelsZ];
            if (image.boundaryMode == BoundaryType.reflected)
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            float outVal = 0.0f;
                            int zz = z - nHalf;
                            int i = 0;
                            while (zz <= z + nHalf)
                            {
                                int zzz = zz;
                                // Reflection about the first and last slice: with 20 slices,
                                // offset -2 reads slice 2 and 21 reads slice 17.
                                if (zzz < 0)
                                    zzz = -zzz;
                                else if (zzz >= image.NrOfVoxelsZ)
                                    zzz = image.NrOfVoxelsZ - 2 - (zzz - image.NrOfVoxelsZ);

                                if (zzz >= 0 && zzz < image.NrOfVoxelsZ)
                                    outVal += image[zzz, y, x] * kernel[i];
                                zz++;
                                i++;
                            }
                            bufferV[z] = outVal;
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = bufferV[z];
                        }
                    }
                }
            else if (image.boundaryMode == BoundaryType.zero)			// boundary undefined => 0
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            bufferV[z] = 0.0f;
                            int zz = z - nHalf;
                            int i = 0;
                            while (zz <= z + nHalf)
                            {
                                if (zz >= 0 && zz < image.NrOfVoxelsZ)
                                    bufferV[z] += image[zz, y, x] * kernel[i];
                                zz++;
                                i++;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = bufferV[z];
                        }
                    }
                }
            else if (image.boundaryMode == BoundaryType.continued)				// boundary continued
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            bufferV[z] = 0.0f;
                            int zz = z - nHalf;
                            int i = 0;
                            while (zz <= z + nHalf)
                            {
                                int zzz = zz;
                                // Continued mode repeats the first or last slice beyond the
                                // volume.
                                if (zzz < 0)
                                    zzz = 0;
                                else if (zzz >= image.NrOfVoxelsZ)
                                    zzz = image.NrOfVoxelsZ - 1;
                                {
                                    bufferV[z] += image[zzz, y, x] * kernel[i];
                                }
                                zz++;
                                i++;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = bufferV[z];
                        }
                    }
                }
            else if (image.boundaryMode == BoundaryType.periodic)
                for (int y = 0; y < image.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            bufferV[z] = 0.0f;
                            int zz = z - nHalf;
                            int i = 0;
                            while (zz <= z + nHalf)
                            {
                                int zzz = zz;
                                // Periodic mode wraps the slice index around the volume.
                                while (zzz < 0)
                                    zzz += image.NrOfVoxelsZ;
                                while (zzz >= image.NrOfVoxelsZ)
                                    zzz -= image.NrOfVoxelsZ;
                                {
                                    bufferV[z] += image[zzz, y, x] * kernel[i];
                                }
                                zz++;
                                i++;
                            }
                        }
                        for (int z = 0; z < image.NrOfVoxelsZ; z++)
                        {
                            smoothIm[z, y, x] = bufferV[z];
                        }
                    }
                }
            TimeSpan tt = DateTime.Now - start;
        }

        /// <summary>
        /// Builds a sampled 1-D Gaussian or Gaussian-derivative kernel along x; sigma and positions
        /// are in millimetres, so the number of taps depends on VoxelSizeX. derivative 0 gives the
        /// smoothing kernel, 1 and 2 the first- and second-derivative forms; any other value leaves
        /// all weights 0.
        /// </summary>
        public float[] KernelX(ImageRWfloat image, double sigma, double support, int derivative)
        {
            // Half-width in voxels is support·sigma/spacing rounded. Example: sigma 1, support 2,
            // spacing 1 gives 2, so 5 taps. A small sigma such as 0.2 rounds to 0, leaving a
            // single tap that becomes 1.0 after normalisation, so no smoothing happens.
            int nHalf = (int)Math.Round(support * sigma / image.VoxelSizeX);
            int n = 2 * nHalf + 1;
            float[] kernel = new float[n];
            int i = 0;
            for (int x = 0; x < n; x++, i++)
            {
                // Tap position in millimetres relative to the kernel centre; with 0.5 mm voxels
                // the taps sit at -1.0, -0.5, 0, 0.5, 1.0 mm for nHalf 2.
                double xx = (x - nHalf) * image.VoxelSizeX;
                switch (derivative)
                {
                    // Plain Gaussian density. With sigma 1 and spacing 1 the five raw weights are
                    // about 0.054, 0.242, 0.399, 0.242, 0.054.
                    case 0:
                        kernel[x] = (float)(Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    // First-derivative form: weight grows with the signed position and is
                    // additionally multiplied by the voxel spacing. Because the convolve routines
                    // pair kernel[i] with the voxel at offset i - nHalf, a value increasing with x
                    // gives a positive response.
                    case 1:
                        kernel[x] = (float)(xx * image.VoxelSizeX * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    // Second-derivative form (xx - sigma)(xx + sigma) times the Gaussian, again
                    // multiplied by the spacing; the centre weight is negative and the far tails
                    // positive.
                    case 2:
                        kernel[x] = (float)((xx - sigma) * (xx + sigma) * image.VoxelSizeX * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            // Only the smoothing kernel is renormalised to sum 1, so truncation at the support
            // does not change overall brightness: the five weights above become about 0.054,
            // 0.244, 0.403, 0.244, 0.054. Derivative kernels keep their raw scale.
            if (derivative == 0)
            {
                float sum = 0.0f;
                for (i = 0; i < n; i++)
                    sum += kernel[i];
                for (i = 0; i < n; i++)
                    kernel[i] /= sum;
            }
            return kernel;
        }

        /// <summary>
        /// Same construction along y, using VoxelSizeY for the half-width, tap positions and the
        /// derivative factor.
        /// </summary>
        public float[] KernelY(ImageRWfloat image, double sigma, double support, int derivative)
        {
            int nHalf = (int)Math.Round(support * sigma / image.VoxelSizeY);
            int n = 2 * nHalf + 1;
            float[] kernel = new float[n];
            int i = 0;
            for (int x = 0; x < n; x++, i++)
            {
                double xx = (x - nHalf) * image.VoxelSizeY;
                switch (derivative)
                {
                    case 0:
                        kernel[x] = (float)(Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        kernel[x] = (float)(xx * image.VoxelSizeY * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        kernel[x] = (float)((xx - sigma) * (xx + sigma) * image.VoxelSizeY * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            if (derivative == 0)
            {
                float sum = 0.0f;
                for (i = 0; i < n; i++)
                    sum += kernel[i];
                for (i = 0; i < n; i++)
                    kernel[i] /= sum;
            }
            return kernel;
        }

        /// <summary>
        /// Same construction along z using VoxelSizeZ; with thick slices the z kernel has fewer
        /// taps for the same sigma.
        /// </summary>
        public float[] KernelZ(ImageRWfloat image, double sigma, double support, int derivative)
        {
            int nHalf = (int)Math.Round(support * sigma / image.VoxelSizeZ);
            int n = 2 * nHalf + 1;
            float[] kernel = new float[n];
            int i = 0;
            for (int x = 0; x < n; x++, i++)
            {
                double xx = (x - nHalf) * image.VoxelSizeZ;
                switch (derivative)
                {
                    case 0:
                        kernel[x] = (float)(Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma));
                        break;
                    case 1:
                        kernel[x] = (float)(xx * image.VoxelSizeZ * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma));
                        break;
                    case 2:
                        kernel[x] = (float)((xx - sigma) * (xx + sigma) * image.VoxelSizeZ * Math.Exp(-xx * xx / (2 * sigma * sigma))
                            / (Math.Sqrt(2 * Math.PI) * sigma * sigma * sigma * sigma * sigma));
                        break;
                }
            }
            if (derivative == 0)
            {
                float sum = 0.0f;
                for (i = 0; i < n; i++)
                    sum += kernel[i];
                for (i = 0; i < n; i++)
                    kernel[i] /= sum;
            }
            return kernel;
        }

        /// <summary>
        /// Smooths the volume in place along x only, slice by slice, using a kernel of GaussSupport
        /// sigmas.
        /// </summary>
        public virtual void SmoothGaussX(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussX {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            // This assignment persists on the image after the call and is what convolveSliceX
            // reads.
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
            }
            Console.WriteLine("SmoothGaussX ... done ");
        }

        /// <summary>
        /// In-place smoothing along y only, slice by slice, with the same kernel sizing and
        /// boundary handling as the x version.
        /// </summary>
        public virtual void SmoothGaussY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, im, kernelY);
            }
            Console.WriteLine("SmoothGaussY ... done ");
        }

        /// <summary>
        /// Smooths along x into a new ImageRWfloatSlices, leaving this image's voxels unchanged;
        /// the result is a float slice image whatever this image's own type is, and it keeps only
        /// the grid and spacing.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussXcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat smoothIm = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, smoothIm, kernelX);
            }
            Console.WriteLine("SmoothGaussXcopy ... done ");
            return smoothIm;
        }

        /// <summary>
        /// Smooths along y into a new ImageRWfloatSlices and returns it; this image's voxels are
        /// not changed but its boundaryMode is.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussYcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat smoothIm = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, smoothIm, kernelY);
            }
            Console.WriteLine("SmoothGaussYcopy ... done ");
            return smoothIm;
        }

        /// <summary>
        /// Applies the 2-D in-plane Gaussian into a new image: the x pass reads this image and
        /// writes the copy, then the y pass runs in place on the copy. Because the kernels are
        /// separable, the two passes together equal one 2-D Gaussian, apart from edge effects.
        /// </summary>
        public virtual ImageRWfloat SmoothGaussXYcopy(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat smoothIm = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            // The y pass reads boundaryMode from smoothIm, not from this image, so the new image
            // needs the same mode set before it is filtered.
            smoothIm.boundaryMode = boundaryMode;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, smoothIm, kernelX);
                convolveSliceY(z, smoothIm, smoothIm, kernelY);
            }
            Console.WriteLine("SmoothGaussXYcopy ... done ");
            return smoothIm;
        }

        /// <summary>
        /// Smooths every slice in place with the 2-D in-plane Gaussian; z is not filtered. A sigma
        /// of zero or less returns without touching the image or its boundaryMode.
        /// </summary>
        public virtual void SmoothGaussXY(double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            if (sigma <= 0.0) return;
            ImageRWfloat im = this;
            Console.WriteLine("SmoothGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            // Slices are independent for in-plane filtering, so each parallel task runs both
            // passes on its own slice; within a slice the x pass must finish before the y pass
            // reads it.
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            });
            Console.WriteLine("SmoothGaussXY ... done ");
        }

        /// <summary>
        /// Smooths a single slice zz in place along x then y, sequentially; other slices are
        /// untouched.
        /// </summary>
        public virtual void SmoothGaussXYsingleSlice_nonPar(int zz, double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            if (sigma <= 0.0) return;
            ImageRWfloat im = this;
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            convolveSliceX(zz, im, im, kernelX);
            convolveSliceY(zz, im, im, kernelY);
        }
        /// <summary>
        /// Same single-slice smoothing, but the row and column passes themselves run in parallel
        /// through the Par variants.
        /// </summary>
        public virtual void SmoothGaussXYsingleSlice(int zz, double sigma, BoundaryType boundaryMode=BoundaryType.zero)
        {
            if (sigma <= 0.0) return;
            ImageRWfloat im = this;
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            convolveSliceParX(zz, im, im, kernelX);
            convolveSliceParY(zz, im, im, kernelY);
        }
        /// <summary>
        /// Full 3-D Gaussian smoothing in place with the same sigma on every axis; unlike
        /// SmoothGaussXY there is no early return for sigma of zero or less.
        /// </summary>
        public virtual void SmoothGaussXYZ(double sigma, BoundaryType boundaryMode = BoundaryType.zero)
        {
            ImageRWfloat im = this;
            im.boundaryMode = boundaryMode;
            int derivative = 0;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            float[] kernelZ = KernelZ(im, sigma, GaussSupport, derivative);
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            });
            // The z pass runs only after the parallel loop has finished every slice, because it
            // reads each column across all slices.
            convolveZ(im, im, kernelZ);
        }

        /// <summary>
        /// Filters each slice in place with the first-derivative kernel along x and then the
        /// first-derivative kernel along y on that result, so every voxel ends up filtered by both
        /// derivative kernels one after the other.
        /// </summary>
        public virtual void GradientGaussXY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("GradientGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            }
            Console.WriteLine("GradientGaussXY ... done ");
        }

        /// <summary>
        /// Replaces the volume, slice by slice, with its Gaussian-derivative response along x.
        /// </summary>
        public virtual void GradientGaussX(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("GradientGaussX {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelX = KernelX(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
            }
            Console.WriteLine("GradientGaussX ... done ");
        }

        /// <summary>
        /// Replaces the volume, slice by slice, with its Gaussian-derivative response along y.
        /// </summary>
        public virtual void GradientGaussY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            Console.WriteLine("GradientGaussY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 1;
            float[] kernelY = KernelY(im, sigma, GaussSupport, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceY(z, im, im, kernelY);
            }
            Console.WriteLine("GradientGaussY ... done ");
        }

        /// <summary>
        /// In-plane second-derivative filter: the x second-derivative response goes into a scratch
        /// image, the y response replaces this image in place, and the two are summed per voxel.
        /// </summary>
        public virtual void LaplaceGaussXY(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            // The scratch image comes from newImageLikeThis, so it has this image's concrete type
            // and grid.
            ImageRWfloat im2 = im.newImageLikeThis();
            Console.WriteLine("LaplaceGaussXY {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            int derivative = 2;
            // A fixed support of 4 sigmas is used here instead of GaussSupport, giving wider
            // second-derivative kernels.
            double support = 4.0;
            float[] kernelX = KernelX(im, sigma, support, derivative);
            float[] kernelY = KernelY(im, sigma, support, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                // The x pass must read slice z before the y pass below overwrites it in place;
                // swapping these two calls would feed the y result into the x filter.
                convolveSliceX(z, im, im2, kernelX);
                convolveSliceY(z, im, im, kernelY);
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        // Sum of both second-derivative responses for slice z, stored back into
                        // this image.
                        im[z, y, x] = im[z, y, x] + im2[z, y, x];
                    }
                }
            }
            Console.WriteLine("LaplaceGaussXY ... done ");
        }

        /// <summary>
        /// Computes a difference of two 3-D Gaussian smoothings in place: this image smoothed with
        /// sigma minus a copy smoothed with sigma/1.6. Bright features smaller than the wide kernel
        /// come out negative, because the narrow blur keeps them higher than the wide one.
        /// </summary>
        public virtual void LaplaceGaussXYZ(double sigma, BoundaryType boundaryMode)
        {
            ImageRWfloat im = this;
            ImageRWfloat im2 = im.newImageLikeThis();
            Console.WriteLine("LaplaceGaussXYZ {0} {1} {2}  ", im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ);
            im.boundaryMode = boundaryMode;
            im2.boundaryMode = boundaryMode;
            int derivative = 0;
            double support = 2.0;
            // Ratio between the two sigmas; with sigma 3 the narrow smoothing uses 1.875.
            double factor = 1.6;
            float[] kernelX = KernelX(im, sigma / factor, support, derivative);
            float[] kernelY = KernelY(im, sigma / factor, support, derivative);
            float[] kernelZ = KernelZ(im, sigma / factor, support, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                // The narrow smoothing is built entirely in the scratch image, reading the still
                // unmodified original for its x pass, before the wide smoothing changes this image
                // below.
                convolveSliceX(z, im, im2, kernelX);
                convolveSliceY(z, im2, im2, kernelY);
            }
            // The scratch image's own boundaryMode was set above because this z pass reads it from
            // im2.
            convolveZ(im2, im2, kernelZ);
            // Kernels for the wide smoothing, computed with the full sigma and the same fixed
            // support of 2.
            kernelX = KernelX(im, sigma, support, derivative);
            kernelY = KernelY(im, sigma, support, derivative);
            kernelZ = KernelZ(im, sigma, support, derivative);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                convolveSliceX(z, im, im, kernelX);
                convolveSliceY(z, im, im, kernelY);
            }
            convolveZ(im, im, kernelZ);
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        // Wide minus narrow, voxel by voxel.
                        im[z, y, x] = im[z, y, x] - im2[z, y, x];
                    }
                }
            }
            Console.WriteLine("LaplaceGaussXYZ ... done ");
        }

        /// <summary>
        /// Write this as ics/ids with given offset and scale
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="floatZero"> will be be placed at ushort 0</param>
        /// <param name="scale"> every unit of float corresponds to this distance in ushort</param>
        public virtual void WriteIdsImageScaled(string fileName, float floatZero, float scale)
        {
            // The old .ids file is deleted first because FileInfo.OpenWrite does not truncate an
            // existing file, so a shorter new image would leave stale bytes at the end.
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            if (idsInfo.Exists)
                idsInfo.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(idsInfo.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            // Data is written slice by slice, row by row, x fastest, as 16-bit unsigned values.
            for (int z = 0; z < imSizeZ; z++)
            {
                for (int y = 0; y < imSizeY; y++)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        // Example: value 12.7 with floatZero 2.5 and scale 10 gives 102; a value
                        // below floatZero goes negative and is written as 0, and anything above
                        // 3202.5 here saturates at HighDistVal.
                        float d = (im[z, y, x] - floatZero) * scale;
                        if (d < 0) d = 0;
                        else if (d > HighDistVal) d = HighDistVal;
                        // The cast truncates the fraction, so 102.9 is stored as 102.
                        bw.Write((ushort)d);
                    }
                }
            }
            bw.Close();

            // The header is written after the data and overwrites any previous .ics file. Its
            // "layout sizes" and "parameter scale" lines are the ones the readers look for.
            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Sizes are preceded by the bit depth 16, which is index 2 once the line is split on
            // tabs.
            sw.WriteLine("layout\tsizes\t16\t" + imSizeX.ToString() + "\t" + imSizeY.ToString() + "\t" + imSizeZ.ToString());
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            // Spacing is formatted with the en-US culture so that the readers, which parse with
            // the same culture, get the numbers back.
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }

        /// <summary>
        /// Same 16-bit export as the floatZero overload, but the mapping is value·scale +
        /// zeroOffset. Example: value -1.2, scale 100 and offset 1000 give 880.
        /// </summary>
        public virtual void WriteIdsImageScaled(string fileName, int zeroOffset, float scale)
        {
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            if (idsInfo.Exists)
                idsInfo.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(idsInfo.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            for (int z = 0; z < imSizeZ; z++)
            {
                for (int y = 0; y < imSizeY; y++)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        // Clamping to 0..HighDistVal happens after the offset is added, so
                        // negative values survive as long as the offset lifts them above zero.
                        float d = im[z, y, x] * scale + zeroOffset;
                        if (d < 0) d = 0;
                        else if (d > HighDistVal) d = HighDistVal;
                        bw.Write((ushort)d);
                    }
                }
            }
            bw.Close();

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + imSizeX.ToString() + "\t" + imSizeY.ToString() + "\t" + imSizeZ.ToString());
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }
        /// <summary>
        /// Write this as ics/ids, each slice scaled so that its maximum maps to 1000
        /// </summary>
        /// <param name="fileName"></param>
        public virtual void WriteIdsImageScaleSliceWise(string fileName)
        {
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            if (idsInfo.Exists)
                idsInfo.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(idsInfo.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            // Each slice gets its own scale, so slice brightness in the file cannot be compared
            // across slices.
            for (int z = 0; z < imSizeZ; z++)
            {
                float val, maxV = 0.0f;
                for (int y = 0; y < imSizeY; y++)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        val = im[z, y, x];
                        if (val > maxV)
                        {
                            maxV = val;
                        }

                    }
                }
                float floatZero = 0f;
                // A slice whose maximum is zero or negative gets scale 0 and is written as all
                // zeros. Example: maximum 250 gives scale 4, so a value of 100 is stored as 400.
                float scale = maxV > 0 ? 1000.0f / maxV : 0f;
                for (int y = 0; y < imSizeY; y++)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        float d = im[z, y, x] * scale + floatZero;
                        if (d < 0) d = 0;
                        else if (d > HighDistVal) d = HighDistVal;
                        bw.Write((ushort)d);
                    }
                }
            }
            bw.Close();

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + imSizeX.ToString() + "\t" + imSizeY.ToString() + "\t" + imSizeZ.ToString());
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }
        /// <summary>
        /// Writes 16-bit values with the row order reversed within every slice, so the last row
        /// comes first in the file; the header is the same as for the plain scaled export.
        /// </summary>
        public virtual void WriteIdsImageInvertedY(string fileName, int zeroVal, float scale)
        {
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            if (idsInfo.Exists)
                idsInfo.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(idsInfo.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            for (int z = 0; z < imSizeZ; z++)
            {
                // Rows are emitted from the last to the first, which flips the image vertically in
                // the file.
                for (int y = imSizeY - 1; y >= 0; y--)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        float d = im[z, y, x] * scale + zeroVal;
                        if (d < 0) d = 0;
                        else if (d > HighDistVal) d = HighDistVal;
                        bw.Write((ushort)d);
                    }
                }
            }
            bw.Close();

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            sw.WriteLine("layout\tsizes\t16\t" + imSizeX.ToString() + "\t" + imSizeY.ToString() + "\t" + imSizeZ.ToString());
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }

        /// <summary>
        /// Writes the volume resliced as coronal planes: one plane per y, each plane having z rows
        /// in reverse order and x columns. The header swaps the second and third sizes and spacings
        /// to match, so a reader sees an x by z by y grid.
        /// </summary>
        public virtual void WriteIdsImageCoronal(string fileName, int zeroVal, float scale)
        {
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            if (idsInfo.Exists)
                idsInfo.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(idsInfo.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            // Outer loop over y makes each row of the volume a plane in the file; z descending
            // puts the last slice at the top of each plane.
            for (int y = 0; y < imSizeY; y++)
            {
                for (int z = imSizeZ - 1; z >= 0; z--)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        float d = im[z, y, x] * scale + zeroVal;
                        if (d < 0) d = 0;
                        else if (d > HighDistVal) d = HighDistVal;
                        bw.Write((ushort)d);
                    }
                }
            }
            bw.Close();

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Sizes and spacings list x, then z, then y to describe the reordered layout.
            sw.WriteLine("layout\tsizes\t16\t" + imSizeX.ToString() + "\t" + imSizeZ.ToString() + "\t" + imSizeY.ToString());
            sw.WriteLine("representation\tformat\tinteger");
            sw.WriteLine("representation\tsign\tunsigned");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }

        /// <summary>
        /// Builds a one-slice maximum projection along z and writes it with the automatic scaling
        /// of WriteIdsImageScaled(fileName).
        /// </summary>
        public virtual void WriteIdsImageMaxProjectionZ(string fileName)
        {
            ImageRWfloat im = this;
            ImageRWfloat imXY = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, 1,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            float val;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        val = im[z, y, x];
                        // A voxel is copied only if it exceeds what the projection already holds,
                        // so the result keeps only values above the new slice's initial contents.
                        if (val > imXY[0, y, x])
                        {
                            imXY[0, y, x] = val;
                        }
                    }
                }
            imXY.WriteIdsImageScaled(fileName);
        }
        /// <summary>
        /// Exports with automatic scaling: the volume maximum maps to 1000 through the zeroOffset
        /// overload with offset 0. The minimum is only printed; values below zero are written as 0.
        /// </summary>
        public virtual void WriteIdsImageScaled(string fileName)
        {
            ImageRWfloat im = this;
            // Both extremes start from the first voxel, so an all-negative image still gets its
            // true maximum.
            float maxV = im[0, 0, 0];
            float minV = im[0, 0, 0];

            for (int z = 0; z < im.NrOfVoxelsZ; z++)
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        if (im[z, y, x] > maxV)
                        {
                            maxV = im[z, y, x];
                        }
                        if (im[z, y, x] < minV)
                        {
                            minV = im[z, y, x];
                        }
                    }
                }
            }
            Console.Write("float minVal " + minV + "   ");
            Console.WriteLine("float maxVal " + maxV);
            {
                // A maximum of exactly zero gives scale 0 and an all-zero file. Example: maximum
                // 40 gives scale 25, so a value of 8 becomes 200.
                float scale = maxV != 0 ? 1000.0f / maxV : 0f;
                WriteIdsImageScaled(fileName, 0, scale);
            }
        }

        /// <summary>
        /// Writes the raw floats without scaling; this is the data layout readIdsImage and
        /// readFloatImageSlice4Byte expect.
        /// </summary>
        public virtual void WriteIdsImageFloat(string fileName)
        {
            FileInfo idsInfo = new FileInfo(fileName + ".ids");
            BinaryWriter bw;
            try
            {
                // FileInfo.Create truncates an existing file, so no delete step is needed here,
                // unlike the OpenWrite-based writers.
                bw = new BinaryWriter(idsInfo.Create());
            }
            catch
            {
                throw;
            }
            ImageRWfloat im = this;
            if (im == null) return;
            int imSizeX = im.NrOfVoxelsX;
            int imSizeY = im.NrOfVoxelsY;
            int imSizeZ = im.NrOfVoxelsZ;
            double VoxelSizeX = im.VoxelSizeX;
            double VoxelSizeY = im.VoxelSizeY;
            double VoxelSizeZ = im.VoxelSizeZ;


            for (int z = 0; z < imSizeZ; z++)
            {
                for (int y = 0; y < imSizeY; y++)
                {
                    for (int x = 0; x < imSizeX; x++)
                    {
                        float f = im[z, y, x];
                        bw.Write(f);
                    }
                }
            }
            bw.Close();

            StreamWriter sw = new StreamWriter(fileName + ".ics", false);
            sw.WriteLine("	\n");
            sw.WriteLine("ics_version\t1.0");
            sw.WriteLine("filename\tunknown");
            sw.WriteLine("layout\tparameters\t4");
            sw.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Bit depth 32 and the "float" format line describe the 4-byte data written above; no
            // sign line is written for this format.
            sw.WriteLine("layout\tsizes\t32\t" + imSizeX.ToString() + "\t" + imSizeY.ToString() + "\t" + imSizeZ.ToString());
            sw.WriteLine("representation\tformat\tfloat");
            sw.WriteLine("representation\tcompression\tuncompressed");
            sw.WriteLine("representation\tbyte_order\t1	2");
            sw.WriteLine("representation\tSCIL_TYPE\tg3d");
            sw.WriteLine("sampling\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tscale\t1\t" + VoxelSizeX.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t" + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            sw.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            sw.Close();
        }

        /// <summary>
        /// Adds two images voxel by voxel into a new image of im1's concrete type. check throws
        /// unless both grids and spacings match exactly.
        /// </summary>
        public static ImageRWfloat operator +(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat outIm = im1.newImageLikeThis();
            // Loops run x outermost and use the x, y, z order of GetVoxel and SetVoxel, not the z,
            // y, x order of the indexers.
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                        outIm.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) + im2.GetVoxel(x, y, z));
            return outIm;
        }

        /// <summary>
        /// Voxel-wise difference im1 - im2 into a new image, after the same compatibility check.
        /// </summary>
        public static ImageRWfloat operator -(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat outIm = im1.newImageLikeThis();
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                        outIm.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) - im2.GetVoxel(x, y, z));
            return outIm;
        }

        /// <summary>
        /// Voxel-wise product into a new image, after the same compatibility check.
        /// </summary>
        public static ImageRWfloat operator *(ImageRWfloat im1, ImageRWfloat im2)
        {
            check(im1, im2);
            ImageRWfloat outIm = im1.newImageLikeThis();
            for (int x = 0; x < im1.NrOfVoxelsX; x++)
                for (int y = 0; y < im1.NrOfVoxelsY; y++)
                    for (int z = 0; z < im1.NrOfVoxelsZ; z++)
                        outIm.SetVoxel(x, y, z, im1.GetVoxel(x, y, z) * im2.GetVoxel(x, y, z));
            return outIm;
        }

        /// <summary>
        /// Multiplies every voxel by a constant into a new image of the same kind; a single image
        /// needs no compatibility check.
        /// </summary>
        public static ImageRWfloat operator *(float c, ImageRWfloat im)
        {
            ImageRWfloat outIm = im.newImageLikeThis();
            for (int x = 0; x < im.NrOfVoxelsX; x++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int z = 0; z < im.NrOfVoxelsZ; z++)
                        outIm.SetVoxel(x, y, z, c * im.GetVoxel(x, y, z));
            return outIm;
        }

        /// <summary>
        /// Copies all voxels into a new ImageRWfloatSlices in parallel by slice; the result keeps
        /// only grid and spacing, not valid counts, origin or modes.
        /// </summary>
        public virtual ImageRWfloat copy()
        {
            ImageRWfloat im = this;
            ImageRWfloat copy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        copy[z, y, x] = im[z, y, x];
                    }
                }
            });
            return copy;
        }

        /// <summary>
        /// Like copy, but stores the square of each voxel, for example -3 becomes 9.
        /// </summary>
        public virtual ImageRWfloat copySquares()
        {
            ImageRWfloat im = this;
            ImageRWfloat copy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, im.NrOfVoxelsZ,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        float val = im[z, y, x];
                        copy[z, y, x] = val * val;
                    }
                }
            });
            return copy;
        }

        /// <summary>
        /// Adds addIm to this image in place. There is no size check: addIm is indexed over this
        /// image's grid, so it must be at least as large.
        /// </summary>
        public virtual void add(ImageRWfloat addIm)
        {
            ImageRWfloat im = this;
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] += addIm[z, y, x];
                    }
                }
            });
        }

        /// <summary>
        /// Subtracts subIm from this image in place, with the same grid requirement as add.
        /// </summary>
        public virtual void subtract(ImageRWfloat subIm)
        {
            ImageRWfloat im = this;
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] -= subIm[z, y, x];
                    }
                }
            });
        }

        /// <summary>
        /// Subtracts a constant and raises results below lowerClamp to it. Example: 7 - 3 with
        /// lowerClamp 5 gives 5.
        /// </summary>
        public virtual void subtractClamp(float subVal, float lowerClamp)
        {
            ImageRWfloat im = this;
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] = Math.Max(lowerClamp, im[z, y, x] - subVal);
                    }
                }
            });
        }

        /// <summary>
        /// Subtracts a constant and clamps to [lowerClamp, upperClamp]; with lower 0 and upper 10,
        /// a value 15 minus 2 becomes 10.
        /// </summary>
        public virtual void subtractClamp(float subVal, float lowerClamp, float upperClamp)
        {
            ImageRWfloat im = this;
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        im[z, y, x] = Math.Min(upperClamp, Math.Max(lowerClamp, im[z, y, x] - subVal));
                    }
                }
            });
        }

        /// <summary>
        /// Subtracts the squared value of subIm from each voxel in place, so 10 minus the square of
        /// 3 gives 1.
        /// </summary>
        public virtual void subtractSquares(ImageRWfloat subIm)
        {
            ImageRWfloat im = this;
            Parallel.For(0, im.NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        float val = subIm[z, y, x];
                        im[z, y, x] -= val * val;
                    }
                }
            });
        }

        /// <summary>
        /// Copies one slice into a new single-slice ImageRWfloatSlices with the same spacing.
        /// </summary>
        public virtual ImageRWfloat CopySlice(int zSlice)
        {
            ImageRWfloat im = this;
            ImageRWfloat copy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, 1,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            int zz = 0;
            for (int y = 0; y < im.NrOfVoxelsY; y++)
            {
                for (int x = 0; x < im.NrOfVoxelsX; x++)
                {
                    copy[zz, y, x] = im[zSlice, y, x];
                }
            }
            return copy;
        }


        /// <summary>
        /// Copies slices z0 up to but not including z1 into a new image of depth z1 - z0; for z0 =
        /// 3 and z1 = 7 source slices 3 to 6 become 0 to 3.
        /// </summary>
        public virtual ImageRWfloat CopySlab(int z0, int z1)
        {
            ImageRWfloat im = this;
            ImageRWfloat copy = new ImageRWfloatSlices(im.NrOfVoxelsX, im.NrOfVoxelsY, z1 - z0,
                im.VoxelSizeX, im.VoxelSizeY, im.VoxelSizeZ);
            Parallel.For(z0, z1, z =>
            {
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        copy[z - z0, y, x] = im[z, y, x];
                    }
                }
            });
            return copy;
        }


        /// <summary>
        /// Lists all grid points in the cube of radius r around p, excluding p itself, in z, then
        /// y, then x order. The cube is clipped at the grid edges, so r = 1 yields 26 points inside
        /// the volume but only 7 at a corner.
        /// </summary>
        public virtual List<IntPoint3D> neighbors26(IntPoint3D p, int r = 1)
        {
            ImageRWfloat im = this;
            List<IntPoint3D> neighbors = new List<IntPoint3D>();
            IntPoint3D q = p;
            q.z = Math.Max(0, p.z - r);
            while (q.z <= Math.Min(im.NrOfVoxelsZ - 1, p.z + r))
            {
                q.y = Math.Max(0, p.y - r);
                while (q.y <= Math.Min(im.NrOfVoxelsY - 1, p.y + r))
                {
                    q.x = Math.Max(0, p.x - r);
                    while (q.x <= Math.Min(im.NrOfVoxelsX - 1, p.x + r))
                    {
                        if (q.x == p.x && q.y == p.y && q.z == p.z)
                        { }
                        else
                            neighbors.Add(q);
                        q.x++;
                    }
                    q.y++;
                }
                q.z++;
            }
            return neighbors;
        }

        /// <summary>
        /// Lists the face neighbours of p that lie inside the grid: six for interior points, three
        /// at a corner.
        /// </summary>
        public virtual List<IntPoint3D> neighbors6(IntPoint3D p)
        {
            List<IntPoint3D> neigh = new List<IntPoint3D>();
            if (p.x > 0)
                neigh.Add(new IntPoint3D(p.x - 1, p.y, p.z));
            if (p.x < NrOfVoxelsX - 1)
                neigh.Add(new IntPoint3D(p.x + 1, p.y, p.z));
            if (p.y > 0)
                neigh.Add(new IntPoint3D(p.x, p.y - 1, p.z));
            if (p.y < NrOfVoxelsY - 1)
                neigh.Add(new IntPoint3D(p.x, p.y + 1, p.z));
            if (p.z > 0)
                neigh.Add(new IntPoint3D(p.x, p.y, p.z - 1));
            if (p.z < NrOfVoxelsZ - 1)
                neigh.Add(new IntPoint3D(p.x, p.y, p.z + 1));
            return neigh;
        }

        /// <summary>
        /// Lowers every voxel above threshold to threshold, in parallel by slice.
        /// </summary>
        public void clampUpper(float threshold)
        {
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this[zz, y, x] = Math.Min(this[zz, y, x], threshold);
                }
            });
        }

        /// <summary>
        /// fromWhere 1 clamps values above threshold down to it and fromWhere -1 raises values
        /// below threshold up to it; both return true. Any other fromWhere changes nothing and
        /// returns false.
        /// </summary>
        public bool clamp(float threshold, int fromWhere)
        {
            if (fromWhere == 1)
            {
                for (int x = 0; x < NrOfVoxelsX; x++)
                    for (int y = 0; y < NrOfVoxelsY; y++)
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                            if (GetVoxel(x, y, z) > threshold)
                                SetVoxel(x, y, z, threshold);
                return true;
            }
            else
            {
                if (fromWhere == -1)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                if (GetVoxel(x, y, z) < threshold)
                                    SetVoxel(x, y, z, threshold);
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Replaces each voxel with the larger of itself and fac2 times the matching voxel of im2.
        /// Example: 4 against 3 with fac2 2 gives 6.
        /// </summary>
        public void maxIm(ImageRWfloat im2, float fac2 = 1.0f)
        {
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        this[z, y, x] = Math.Max(this[z, y, x], fac2 * im2[z, y, x]);
                    }
                }
            });
        }

        /// <summary>
        /// Finds the minimum voxel. Each parallel task computes the minimum of its own slice in
        /// minZ, and the slice results are combined sequentially afterwards; at least one slice is
        /// needed because minZ[0] is read.
        /// </summary>
        public float min()
        {
            float[] minZ = new float[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                // Seeding with the slice's first voxel means a slice full of large values never
                // reports a spurious 0.
                minZ[z] = this.GetVoxel(0, 0, z);
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        float val = this.GetVoxel(x, y, z);
                        if (val < minZ[z])
                            minZ[z] = val;
                    }
                }
            });
            float minV = minZ[0];
            for (int z = 1; z < NrOfVoxelsZ; z++)
                minV = Math.Min(minV, minZ[z]);
            return minV;
        }

        /// <summary>
        /// Finds the maximum voxel with the same per-slice parallel scheme as min.
        /// </summary>
        public float max()
        {
            float[] maxZ = new float[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                maxZ[z] = this.GetVoxel(0, 0, z);
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        float val = this.GetVoxel(x, y, z);
                        if (val > maxZ[z])
                            maxZ[z] = val;
                    }
                }
            });
            float maxV = maxZ[0];
            for (int z = 1; z < NrOfVoxelsZ; z++)
                maxV = Math.Max(maxV, maxZ[z]);
            return maxV;
        }

        /// <summary>
        /// Finds the largest absolute value. The seed is the signed first voxel, but the loop
        /// revisits that voxel as its absolute value, so a negative seed such as -5 is replaced by
        /// 5.
        /// </summary>
        public float maxAbs()
        {
            float[] maxZ = new float[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                maxZ[z] = this.GetVoxel(0, 0, z);
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        float val = Math.Abs(this.GetVoxel(x, y, z));
                        if (val > maxZ[z])
                            maxZ[z] = val;
                    }
                }
            });
            float maxV = maxZ[0];
            for (int z = 1; z < NrOfVoxelsZ; z++)
                maxV = Math.Max(maxV, maxZ[z]);
            return maxV;
        }

        /// <summary>
        /// Maximum of a single slice z, computed sequentially.
        /// </summary>
        public float max(int z)
        {
            float maxV = this.GetVoxel(0, 0, z);
            for (int y = 0; y < NrOfVoxelsY; y++)
            {
                for (int x = 0; x < NrOfVoxelsX; x++)
                {
                    float val = this.GetVoxel(x, y, z);
                    if (val > maxV)
                        maxV = val;
                }
            }
            return maxV;
        }

        /// <summary>
        /// Arithmetic mean of all voxels, accumulated in double per slice and combined afterwards;
        /// returns 0 when the voxel count is zero.
        /// </summary>
        public float Mean()
        {
            double[] sumV = new double[NrOfVoxelsZ];
            double[] sumN = new double[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        sumV[zz] += this.GetVoxel(x, y, zz);
                        sumN[zz] += 1;
                    }
                }
            });
            double sum1 = sumV[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum1 += sumV[zz];
            double sum2 = sumN[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum2 += sumN[zz];
            if (sum2 > 0) return (float)(sum1 / sum2);
            else return 0.0f;
        }

        /// <summary>
        /// Returns {mean, population standard deviation} from per-slice sums of values and squared
        /// values. Example: voxels 2, 4, 6 give sums 12 and 56, so the variance is (56 - 144/3)/3 =
        /// 2.667, the deviation about 1.633 and the mean 4.
        /// </summary>
        public float[] MeanAndStdev()
        {
            double[] sumV = new double[NrOfVoxelsZ];
            double[] sumVV = new double[NrOfVoxelsZ];
            double[] sumN = new double[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        double dV = this.GetVoxel(x, y, zz);
                        sumV[zz] += dV;
                        sumVV[zz] += dV*dV;
                        sumN[zz] += 1;
                    }
                }
            });
            double sum1 = sumV[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum1 += sumV[zz];
            double sum2 = sumVV[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum2 += sumVV[zz];
            double sum3 = sumN[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum3 += sumN[zz];
            // Rounding can push sum2 - sum1²/N slightly below zero for near-constant images, so it
            // is clamped at 0 before the square root. An empty count returns {0, -1}.
            if (sum3 > 0) return new float[2] {(float)(sum1 / sum3), (float)Math.Sqrt(Math.Max(0.0,sum2-sum1*sum1/sum3)/sum3)};
            else return new float[2] { 0.0f,-1.0f };
        }

        /// <summary>
        /// Mean over voxels strictly above thresh only; returns 0 when none qualify.
        /// </summary>
        public float MeanAboveThresh(float thresh = 0.0f)
        {
            double[] sumV = new double[NrOfVoxelsZ];
            double[] sumN = new double[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        float fV = this.GetVoxel(x, y, zz);
                        if (fV > thresh)
                        {
                            sumV[zz] += fV;
                            sumN[zz] += 1;
                        }
                    }
                }
            });
            double sum1 = sumV[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum1 += sumV[zz];
            double sum2 = sumN[0];
            for (int zz = 1; zz < NrOfVoxelsZ; zz++)
                sum2 += sumN[zz];
            if (sum2 > 0) return (float)(sum1 / sum2);
            else return 0.0f;
        }

        /// <summary>
        /// Rescales every voxel so the volume maximum becomes newMax. Example: maximum 250 and
        /// newMax 1000 give factor 4. A maximum of zero leaves the image unchanged.
        /// </summary>
        public void scaleToMax(float newMax)
        {
            float maxVal = max();
            if (maxVal == 0.0f) return;
            float scale = newMax / maxVal;
            Trace.WriteLine(" scaleToMax maxVal={maxVal}  ");
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, z, scale * this.GetVoxel(x, y, z));
                }
            });
        }

        /// <summary>
        /// Rescales so that the largest absolute value becomes newMax, keeping signs: maximum
        /// magnitude 50 and newMax 100 turn -50 into -100.
        /// </summary>
        public void scaleToMaxAbs(float newMax)
        {
            float maxVal = maxAbs();
            if (maxVal == 0.0f) return;
            float scale = newMax / maxVal;
            Trace.WriteLine(" scaleToMax maxVal={maxVal}  ");
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, z, scale * this.GetVoxel(x, y, z));
                }
            });
        }

        /// <summary>
        /// Scales the whole volume, including voxels at or below thresh, so that the mean of voxels
        /// above thresh becomes newMean; a zero mean leaves the image unchanged.
        /// </summary>
        public void scaleToMeanAboveThresh(float thresh, float newMean)
        {
            float meanVal = MeanAboveThresh(thresh);
            if (meanVal == 0.0f) return;
            float scale = newMean / meanVal;
            Trace.WriteLine(" scaleToMeanAboveThreshMeanAboveThresh meanVal={meanVal}  ");
            Parallel.For(0, NrOfVoxelsZ, z =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, z, scale * this.GetVoxel(x, y, z));
                }
            });
        }

        /// <summary>
        /// Returns a new image holding the derivative along axis 1 (x), 2 (y) or 3 (z) in value per
        /// millimetre; any other axis throws. Interior voxels use central differences, the two end
        /// voxels one-sided differences. Example with values 3, 5, 9 at 0.5 mm spacing: the middle
        /// gives (9 - 3)/1.0 = 6, the first (5 - 3)/0.5 = 4 and the last (9 - 5)/0.5 = 8.
        /// </summary>
        public ImageRWfloat gradient(int axis)
        {
            ImageRWfloat im = this.newImageLikeThis();
            float sizeX = (float)VoxelSizeX;
            float sizeY = (float)VoxelSizeY;
            float sizeZ = (float)VoxelSizeZ;
            if (axis == 1)
            {
                // An axis with fewer than two voxels has no neighbour to difference with, so the
                // result is filled with zeros.
                if (NrOfVoxelsX < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                im.SetVoxel(x, y, z, 0.0f);
                }
                else
                {
                    for (int x = 1; x < NrOfVoxelsX - 1; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                im.SetVoxel(x, y, z, (GetVoxel(x + 1, y, z) - GetVoxel(x - 1, y, z)) / (2 * sizeX));
                    for (int y = 0; y < NrOfVoxelsY; y++)
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            im.SetVoxel(0, y, z, (GetVoxel(1, y, z) - GetVoxel(0, y, z)) / sizeX);
                            im.SetVoxel(NrOfVoxelsX - 1, y, z,
                                (GetVoxel(NrOfVoxelsX - 1, y, z) - GetVoxel(NrOfVoxelsX - 2, y, z)) / sizeX);
                        }
                }
            }
            else if (axis == 2)
            {
                if (NrOfVoxelsY < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                im.SetVoxel(x, y, z, 0.0f);
                }
                else
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 1; y < NrOfVoxelsY - 1; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                im.SetVoxel(x, y, z, (GetVoxel(x, y + 1, z) - GetVoxel(x, y - 1, z)) / (2 * sizeY));
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int z = 0; z < NrOfVoxelsZ; z++)
                        {
                            im.SetVoxel(x, 0, z, (GetVoxel(x, 1, z) - GetVoxel(x, 0, z)) / sizeY);
                            im.SetVoxel(x, NrOfVoxelsY - 1, z,
                                (GetVoxel(x, NrOfVoxelsY - 1, z) - GetVoxel(x, NrOfVoxelsY - 2, z)) / sizeY);
                        }
                }

            }
            else if (axis == 3)
            {
                if (NrOfVoxelsZ < 2)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 0; z < NrOfVoxelsZ; z++)
                                im.SetVoxel(x, y, z, 0.0f);
                }
                else
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                            for (int z = 1; z < NrOfVoxelsZ - 1; z++)
                                im.SetVoxel(x, y, z, (GetVoxel(x, y, z + 1) - GetVoxel(x, y, z - 1)) / (2 * sizeZ));
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        for (int y = 0; y < NrOfVoxelsY; y++)
                        {
                            im.SetVoxel(x, y, 0, (GetVoxel(x, y, 1) - GetVoxel(x, y, 0)) / sizeZ);
                            im.SetVoxel(x, y, NrOfVoxelsZ - 1,
                                (GetVoxel(x, y, NrOfVoxelsZ - 1) - GetVoxel(x, y, NrOfVoxelsZ - 2)) / sizeZ);
                        }
                }
            }
            else throw new InvalidOperationException("image has no " + axis + "th dimension");
            return im;
        }

        /// <summary>
        /// Sums all voxels in double precision on a single thread.
        /// </summary>
        public double sum_nonParallel()
        {
            double ss = 0.0;
            for (int x = 0; x < NrOfVoxelsX; x++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        ss += GetVoxel(x, y, z);
            return ss;
        }

        /// <summary>
        /// Sums all voxels with one double accumulator per slice filled in parallel, then adds the
        /// slice sums in order.
        /// </summary>
        public double sum()
        {
            double[] sumZ = new double[NrOfVoxelsZ];
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                    {
                        sumZ[zz] += GetVoxel(x, y, zz);
                    }
                }
            });
            double ss = 0.0;
            for (int z = 0; z < NrOfVoxelsZ; z++)
            {
                ss += sumZ[z];
            }
            return ss;
        }

        /// <summary>
        /// Sum of squared voxel values; each square is formed in float before being added to the
        /// double total.
        /// </summary>
        public double sq2norm()
        {
            double ss = 0.0;
            for (int x = 0; x < NrOfVoxelsX; x++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                    for (int z = 0; z < NrOfVoxelsZ; z++)
                        ss += GetVoxel(x, y, z) * GetVoxel(x, y, z);
            return ss;
        }

        /// <summary>
        /// Throws when grid counts or voxel spacing differ in any way, using exact double
        /// comparison for spacing.
        /// </summary>
        private static void check(ImageRWfloat im1, ImageRWfloat im2)
        {
            // The non-short-circuit | evaluates all six comparisons; the outcome is the same as
            // with ||.
            if (im1.NrOfVoxelsX != im2.NrOfVoxelsX |
                im1.NrOfVoxelsY != im2.NrOfVoxelsY |
                im1.NrOfVoxelsZ != im2.NrOfVoxelsZ |
                im1.VoxelSizeX != im2.VoxelSizeX |
                im1.VoxelSizeY != im2.VoxelSizeY |
                im1.VoxelSizeZ != im2.VoxelSizeZ)
                throw new InvalidOperationException("incompatible image sizes or voxel sizes");
        }

        /// <summary>
        /// Returns the central-difference gradient at p only if its magnitude is not exceeded at
        /// the neighbouring voxel one step forward or backward along the gradient direction;
        /// otherwise it returns a new default DoubleVector3D. This keeps only ridge points of the
        /// gradient magnitude.
        /// </summary>
        public virtual DoubleVector3D gradientNonMaxSuppressed(IntPoint3D p)
        {
            DoubleVector3D g = gradientSimple(p);
            double gl = g.Length();
            if (gl == 0) return g;
            // Dividing by the largest component makes that component ±1 and the others smaller, so
            // the step lands on an adjacent voxel. Example: gradient (4, 2, 0) becomes (1, 0.5,
            // 0); turning 0.5 into an integer offset is up to the IntPoint3D constructor.
            double maxg = Math.Max(Math.Max(Math.Abs(g.x), Math.Abs(g.y)), Math.Abs(g.z));
            DoubleVector3D gNorm = g / maxg;
            IntPoint3D toNext = new IntPoint3D(p.x + gNorm.x, p.y + gNorm.y, p.z + gNorm.z);
            IntPoint3D toPrev = new IntPoint3D(p.x - gNorm.x, p.y - gNorm.y, p.z - gNorm.z);
            // Both neighbours are tested; a stronger gradient on either side suppresses p.
            DoubleVector3D g2 = gradientSimple(toNext);
            if (g2.Length() > gl)
                return new DoubleVector3D();
            g2 = gradientSimple(toPrev);
            // test if next and prev are both weaker
            if (g2.Length() > gl)
                return new DoubleVector3D();
            return g;
        }

        /// <summary>
        /// Magnitude-only version: returns 0 when the gradient at p is at most minGradMag or when a
        /// neighbour along the gradient direction has a larger magnitude; otherwise returns the
        /// magnitude.
        /// </summary>
        public virtual double gradMagNonMaxSuppressed(IntPoint3D p, double minGradMag = 0)
        {
            DoubleVector3D g = gradientSimple(p);
            double gl = g.Length();
            if (gl <= minGradMag) return 0;
            double maxg = Math.Max(Math.Max(Math.Abs(g.x), Math.Abs(g.y)), Math.Abs(g.z));
            g = g / maxg;
            IntPoint3D toNext = new IntPoint3D(p.x + g.x, p.y + g.y, p.z + g.z);
            IntPoint3D toPrev = new IntPoint3D(p.x - g.x, p.y - g.y, p.z - g.z);
            if (gradientSimple(toNext).Length() > gl
                || gradientSimple(toPrev).Length() > gl)
                gl = 0;
            return gl;
        }

        /// <summary>
        /// Central difference per axis without dividing by 2 or by spacing, so values 3 and 9 on
        /// either side give 6. Any component whose axis has p on the first or last index is 0.
        /// </summary>
        public virtual DoubleVector3D gradientSimple(IntPoint3D p)
        {
            DoubleVector3D g;
            g = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z);
            else
                g.x = 0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z);
            else
                g.y = 0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1);
            else
                g.z = 0;
            return g;
        }

        /// <summary>
        /// Converts the gradient direction at p into an integer offset whose largest component has
        /// size r; a zero gradient returns a freshly constructed IntPoint3D. Example: gradient (6,
        /// -3, 0) with r = 2 gives the components (2, -1, 0) passed to the constructor.
        /// </summary>
        public virtual IntPoint3D voxelGradient(IntPoint3D p, int r = 1)
        {
            IntPoint3D otherPoint;
            otherPoint = new IntPoint3D();
            DoubleVector3D g = gradientSimple(p);
            double maxg = Math.Max(Math.Max(Math.Abs(g.x), Math.Abs(g.y)), Math.Abs(g.z));
            if (maxg > 0)
                otherPoint = new IntPoint3D(r * g.x / maxg, r * g.y / maxg, r * g.z / maxg);
            return otherPoint;
        }

        /// <summary>
        /// Central difference per axis divided by one voxel spacing (not two), so values 3 and 9
        /// around p at 0.5 mm give 12. Components are 0 on the first and last index of their axis.
        /// </summary>
        public virtual DoubleVector3D gradient(IntPoint3D p)
        {
            DoubleVector3D g;
            g = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z)) / VoxelSizeX;
            else
                g.x = 0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z)) / VoxelSizeY;
            else
                g.y = 0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1)) / VoxelSizeZ;
            else
                g.z = 0;
            return g;
        }

        /// <summary>
        /// Unscaled central differences, computed exactly as in gradientSimple.
        /// </summary>
        public virtual DoubleVector3D gradientXYZ(IntPoint3D p)
        {
            DoubleVector3D g;
            g = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z);
            else
                g.x = 0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z);
            else
                g.y = 0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1);
            else
                g.z = 0;
            return g;
        }

        /// <summary>
        /// Central differences along x and y only; z keeps whatever new DoubleVector3D() holds, and
        /// an x or y component at the border is left at its initial value too.
        /// </summary>
        public virtual DoubleVector3D gradientXY(IntPoint3D p)
        {
            DoubleVector3D g;
            g = new DoubleVector3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z);
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z);
            return g;
        }

        /// <summary>
        /// In-plane discrete Laplacian: sum of the x and y second differences. An axis with p on
        /// its border contributes nothing, so edge voxels get only one term. Example: neighbours 5
        /// and 7 around centre 4 along x give 5 + 7 - 8 = 4.
        /// </summary>
        public virtual double lapXY(IntPoint3D p)
        {
            double lap = 0;
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                lap +=
                    GetVoxel(p.x + 1, p.y, p.z) + GetVoxel(p.x - 1, p.y, p.z)
                    - 2.0f * GetVoxel(p.x, p.y, p.z);
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                lap +=
                    GetVoxel(p.x, p.y + 1, p.z) + GetVoxel(p.x, p.y - 1, p.z)
                    - 2.0f * GetVoxel(p.x, p.y, p.z);
            return lap;
        }

        /// <summary>
        /// Gradient at a fractional point, reading through the double-coordinate indexer one voxel
        /// away on each side and dividing by one spacing. Components are 0 when p is not strictly
        /// between the first and last index.
        /// </summary>
        public virtual DoublePoint3D gradient(FloatPoint3D p)
        {
            DoublePoint3D g;
            g = new DoublePoint3D();
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = (this[p.z, p.y, p.x + 1.0] - this[p.z, p.y, p.x - 1.0]) / VoxelSizeX;
            else
                g.x = 0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = (this[p.z, p.y + 1.0, p.x] - this[p.z, p.y - 1.0, p.x]) / VoxelSizeY;
            else
                g.y = 0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = (this[p.z + 1.0, p.y, p.x] - this[p.z - 1.0, p.y, p.x]) / VoxelSizeZ;
            else
                g.z = 0;
            return g;
        }

        /// <summary>
        /// One-sided gradient that uses only positive neighbours, preferring the lower of the two.
        /// A point whose own value is zero or below returns a new default DoublePoint3D. Results
        /// are divided by the voxel spacing at the end.
        /// </summary>
        public virtual DoublePoint3D gradientAboveZero(FloatPoint3D p)
        {
            DoublePoint3D g;
            g = new DoublePoint3D();
            float val = this[p.z, p.y, p.x];
            if (val <= 0) return g;
            float neighV;
            float minV = val;
            // Backward difference if the lower neighbour is positive. Example along x: value 5
            // with left neighbour 3 gives 2, and minV becomes 3.
            if (p.x > 0)
                if ((neighV = this[p.z, p.y, p.x - 1]) > 0)
                {
                    minV = neighV;
                    g.x = val - neighV;
                }
            // The forward neighbour replaces the backward difference only if it is positive and
            // lower than minV. With right neighbour 4 the 2 is kept; with right neighbour 2 the
            // result becomes 2 - 5 = -3. The upper guard is NrOfVoxels - 2.
            if (p.x < NrOfVoxelsX - 2)
            {
                neighV = this[p.z, p.y, p.x + 1];
                if (neighV > 0 && neighV < minV)
                    g.x = neighV - val;
            }
            // minV is reset to the centre value before each axis so comparisons do not carry over
            // between axes.
            minV = val;
            if (p.y > 0)
                if ((neighV = this[p.z, p.y - 1, p.x]) > 0)
                {
                    minV = neighV;
                    g.y = val - neighV;
                }
            if (p.y < NrOfVoxelsY - 2)
            {
                neighV = this[p.z, p.y + 1, p.x];
                if (neighV > 0 && neighV < minV)
                    g.y = neighV - val;
            }
            minV = val;
            if (p.z > 0)
                if ((neighV = this[p.z - 1, p.y, p.x]) > 0)
                {
                    minV = neighV;
                    g.z = val - neighV;
                }
            if (p.z < NrOfVoxelsZ - 2)
            {
                neighV = this[p.z + 1, p.y, p.x];
                if (neighV > 0 && neighV < minV)
                    g.z = neighV - val;
            }

            g.x /= VoxelSizeX;
            g.y /= VoxelSizeY;
            g.z /= VoxelSizeZ;
            return g;
        }

        /// <summary>
        /// Projects the millimetre gradient at p onto the unit vector pointing from c to p;
        /// positive when values increase away from c. Returns 0 when p equals c.
        /// </summary>
        public virtual double projectedGradient(IntPoint3D p, IntPoint3D c)
        {
            double projGrad = 0.0;
            DoubleVector3D prad = gradient(p);
            DoubleVector3D v;
            v = new DoubleVector3D();
            v.x = (p.x - c.x) * VoxelSizeX;
            v.y = (p.y - c.y) * VoxelSizeY;
            v.z = (p.z - c.z) * VoxelSizeZ;
            double vlen = v.x * v.x + v.y * v.y + v.z * v.z;
            if (vlen > 0)
                projGrad = (v.x * prad.x + v.y * prad.y + v.z * prad.z) / Math.Sqrt(vlen);
            return projGrad;
        }

        /// <summary>
        /// Physical size of the volume in millimetres: voxel count times spacing on each axis.
        /// </summary>
        public DoublePoint3D extentMM()
        {
            return new DoublePoint3D(
                (double)NrOfVoxelsX * VoxelSizeX,
                (double)NrOfVoxelsY * VoxelSizeY,
                (double)NrOfVoxelsZ * VoxelSizeZ);
        }

        /// <summary>
        /// Length of the in-plane diagonal in millimetres; the z extent is computed but not
        /// included. Example: 512 voxels of 0.7 mm on x and y gives about 506.8 mm.
        /// </summary>
        public double diagonalMMXY()
        {
            DoublePoint3D v = new DoublePoint3D(
                (double)NrOfVoxelsX * VoxelSizeX,
                (double)NrOfVoxelsY * VoxelSizeY,
                (double)NrOfVoxelsZ * VoxelSizeZ);
            return Math.Sqrt(v.x * v.x + v.y * v.y);
        }


        /// <summary>
        /// Sets all voxels to 0 through SetVoxel, in parallel by slice.
        /// </summary>
        public virtual void Clear()
        {
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, zz, 0.0f);
                }
            });
        }

        /// <summary>
        /// Sets every voxel to val through SetVoxel, in parallel by slice.
        /// </summary>
        public virtual void Fill(float val)
        {
            Parallel.For(0, NrOfVoxelsZ, zz =>
            {
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, zz, val);
                }
            });
        }

        /// <summary>
        /// Sequential fill from an integer; the value is converted to float on each SetVoxel call.
        /// </summary>
        public virtual void Fill(int val)
        {
            for (int z = 0; z < NrOfVoxelsZ; z++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        this.SetVoxel(x, y, z, val);
                }
        }

        /// <summary>
        /// Euclidean distance in millimetres between two points given in voxel units. Example:
        /// points 3 apart in x and 4 in y with 1 mm spacing are 5 mm apart; with VoxelSizeY 2 the y
        /// term doubles and the distance becomes about 8.54 mm.
        /// </summary>
        public double pointDist(ColorPoint p, ColorPoint pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same millimetre distance for two integer points.
        /// </summary>
        public double pointDist(IntPoint3D p, IntPoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same distance from an integer point to coordinates given separately.
        /// </summary>
        public double pointDist(IntPoint3D p, int x, int y, int z)
        {
            ImageRWfloat im = this;
            double dx = (p.x - x) * im.VoxelSizeX;
            double dy = (p.y - y) * im.VoxelSizeY;
            double dz = (p.z - z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same distance between an integer point and a fractional point.
        /// </summary>
        public double pointDist(IntPoint3D p, DoublePoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same distance between a fractional point and an integer point.
        /// </summary>
        public double pointDist(DoublePoint3D p, IntPoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Same distance between two fractional points.
        /// </summary>
        public double pointDist(DoublePoint3D p, DoublePoint3D pp)
        {
            ImageRWfloat im = this;
            double dx = (p.x - pp.x) * im.VoxelSizeX;
            double dy = (p.y - pp.y) * im.VoxelSizeY;
            double dz = (p.z - pp.z) * im.VoxelSizeZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public virtual void removeLargeDistancesDownHill(float thresh)
        {
            ImageRWfloat im = this;
            // Unset valid counts are replaced by the full size and stay stored on the image.
            if (im.NrOfVoxelsXValid < 0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid < 0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid < 0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;
            int maxX = im.NrOfVoxelsXValid - 1;
            int maxY = im.NrOfVoxelsYValid - 1;
            int maxZ = im.NrOfVoxelsZValid - 1;
            // Used as a manual stack: j counts the live entries, len the slots the list has ever
            // held. Pushing reuses an old slot when j < len and appends otherwise, so the list
            // never shrinks and avoids repeated removals.
            List<IntPoint3D> active = new List<IntPoint3D>();
            float tmpVal;
            float val;
            int j = 0; // j holds the first free index, j-1 the last element
            int len = 0; // len holds the current length of the list
            int ctr = 0;
            // Scanning continues after a region has been zeroed, so later seeds see the already
            // cleared voxels.
            for (int z = 0; z <= maxZ; z++)
                for (int y = 0; y <= maxY; y++)
                    for (int x = 0; x <= maxX; x++)
                        if (im[z, y, x] > thresh)
                        {
                            IntPoint3D p = new IntPoint3D(x, y, z);
                            if (j >= len)
                            {
                                active.Add(p);
                                len++;
                                j++;
                            }
                            else
                            {
                                active[j] = p;
                                j++;
                            }
                            // Depth-first expansion until the stack is empty; each popped voxel is
                            // zeroed before its neighbours are examined, so no zeroed voxel can be
                            // pushed again.
                            while (j > 0)
                            {
                                j--;
                                p = active[j];
                                val = im[p];
                                // A voxel pushed twice is popped twice; on the second pop its
                                // value is 0, so it pushes nothing but still increments ctr, which
                                // can therefore exceed the number of distinct voxels.
                                im[p] = 0.0f;
                                ctr++;
                                for (int zz = Math.Max(0, p.z - 1); zz <= Math.Min(p.z + 1, maxZ); zz++)
                                    for (int yy = Math.Max(0, p.y - 1); yy <= Math.Min(p.y + 1, maxY); yy++)
                                        for (int xx = Math.Max(0, p.x - 1); xx <= Math.Min(p.x + 1, maxX); xx++)
                                        {
                                            tmpVal = im[zz, yy, xx];
                                            // Only positive neighbours strictly lower than the
                                            // current value are followed, so zeros stop the flood
                                            // and plateaus are not crossed.
                                            if (tmpVal > 0.0f && tmpVal < val)
                                            {
                                                IntPoint3D pp = new IntPoint3D(xx, yy, zz);
                                                if (j >= len)
                                                {
                                                    active.Add(pp);
                                                    len++;
                                                    j++;
                                                }
                                                else
                                                {
                                                    active[j] = pp;
                                                    j++;
                                                }
                                            }
                                        }
                            }
                        }
            Console.WriteLine("removed " + ctr);
        }

        public virtual void smearOutLargeDistances(float thresh)
        {
            ImageRWfloat im = this;
            if (im.NrOfVoxelsXValid < 0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid < 0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid < 0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;
            int maxX = im.NrOfVoxelsXValid - 1;
            int maxY = im.NrOfVoxelsYValid - 1;
            int maxZ = im.NrOfVoxelsZValid - 1;
            List<IntPoint3D> active = new List<IntPoint3D>();
            float tmpVal;
            float val;
            int j = 0; // j holds the first free index, j-1 the last element
            int len = 0; // len holds the current length of the list
            int ctr = 0;
            for (int z = 0; z <= maxZ; z++)
                for (int y = 0; y <= maxY; y++)
                    for (int x = 0; x <= maxX; x++)
                        if (im[z, y, x] > thresh)
                        {
                            IntPoint3D p = new IntPoint3D(x, y, z);
                            if (j >= len)
                            {
                                active.Add(p);
                                len++;
                                j++;
                            }
                            else
                            {
                                active[j] = p;
                                j++;
                            }
                            while (j > 0)
                            {
                                j--;
                                p = active[j];
                                val = im[p];
                                // Once set to thresh a voxel fails the tmpVal < thresh test, so it
                                // is not pushed again from later neighbours.
                                im[p] = thresh;
                                ctr++;
                                for (int zz = Math.Max(0, p.z - 1); zz <= Math.Min(p.z + 1, maxZ); zz++)
                                    for (int yy = Math.Max(0, p.y - 1); yy <= Math.Min(p.y + 1, maxY); yy++)
                                        for (int xx = Math.Max(0, p.x - 1); xx <= Math.Min(p.x + 1, maxX); xx++)
                                        {
                                            tmpVal = im[zz, yy, xx];
                                            // Unlike the remove variant, equal neighbours are
                                            // followed (<= val), so plateaus below thresh are
                                            // filled too.
                                            if (tmpVal > 0.0f && tmpVal <= val && tmpVal < thresh)
                                            {
                                                IntPoint3D pp = new IntPoint3D(xx, yy, zz);
                                                if (j >= len)
                                                {
                                                    active.Add(pp);
                                                    len++;
                                                    j++;
                                                }
                                                else
                                                {
                                                    active[j] = pp;
                                                    j++;
                                                }
                                            }
                                        }
                            }
                        }
            Console.WriteLine("removed " + ctr);
        }

        /// <summary>
        /// Spreads the positive values of image downhill over this image's landscape: from each
        /// positive voxel of image, it follows strictly descending values of this image and writes
        /// the seed's value into image wherever image is lower. This image is only read; image is
        /// modified.
        /// </summary>
        public virtual void smearOutDownHill(ImageRWfloat image)
        {
            ImageRWfloat im = this;
            if (im.NrOfVoxelsXValid < 0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid < 0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid < 0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;
            int maxX = im.NrOfVoxelsXValid - 1;
            int maxY = im.NrOfVoxelsYValid - 1;
            int maxZ = im.NrOfVoxelsZValid - 1;
            List<IntPoint3D> active = new List<IntPoint3D>();
            float tmpVal;
            float val;
            float imVal;
            int j = 0; // j holds the first free index, j-1 the last element
            int len = 0; // len holds the current length of the list
            int ctr = 0;
            // Seeds are taken only two voxels or more inside the valid extent, while the spread
            // itself may reach the border.
            for (int z = 2; z <= maxZ - 2; z++)
                for (int y = 2; y <= maxY - 2; y++)
                    for (int x = 2; x <= maxX - 2; x++)
                        if ((imVal = image[z, y, x]) > 0)
                        {
                            IntPoint3D p = new IntPoint3D(x, y, z);
                            if (j >= len)
                            {
                                active.Add(p);
                                len++;
                                j++;
                            }
                            else
                            {
                                active[j] = p;
                                j++;
                            }
                            while (j > 0)
                            {
                                j--;
                                p = active[j];
                                // The descent compares values of this image, while the value
                                // written is imVal from the seed.
                                val = im[p];
                                image[p] = imVal;
                                ctr++;
                                for (int zz = Math.Max(0, p.z - 1); zz <= Math.Min(p.z + 1, maxZ); zz++)
                                    for (int yy = Math.Max(0, p.y - 1); yy <= Math.Min(p.y + 1, maxY); yy++)
                                        for (int xx = Math.Max(0, p.x - 1); xx <= Math.Min(p.x + 1, maxX); xx++)
                                        {
                                            tmpVal = im[zz, yy, xx];
                                            // The image[...] < imVal test stops the flood where an
                                            // equal or larger value already sits, which also keeps
                                            // a voxel that was just filled from being pushed
                                            // again.
                                            if (tmpVal > 0.0f && tmpVal < val && image[zz, yy, xx] < imVal)
                                            {
                                                IntPoint3D pp = new IntPoint3D(xx, yy, zz);
                                                if (j >= len)
                                                {
                                                    active.Add(pp);
                                                    len++;
                                                    j++;
                                                }
                                                else
                                                {
                                                    active[j] = pp;
                                                    j++;
                                                }
                                            }
                                        }
                            }
                        }
            Console.WriteLine("spread " + ctr);
        }

        public virtual ImageRWfloat trickleDownSteepest()
        {
            ImageRWfloat im = this;
            ImageRWfloat resIm = new ImageRWfloatSlices(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX, VoxelSizeY, VoxelSizeZ);
            if (im.NrOfVoxelsXValid < 0) im.NrOfVoxelsXValid = im.NrOfVoxelsX;
            if (im.NrOfVoxelsYValid < 0) im.NrOfVoxelsYValid = im.NrOfVoxelsY;
            if (im.NrOfVoxelsZValid < 0) im.NrOfVoxelsZValid = im.NrOfVoxelsZ;
            int maxX = im.NrOfVoxelsXValid - 1;
            int maxY = im.NrOfVoxelsYValid - 1;
            int maxZ = im.NrOfVoxelsZValid - 1;
            // setPoints and setVals record every voxel visited for the current seed together with
            // its original value so it can be restored afterwards.
            List<IntPoint3D> setPoints = new List<IntPoint3D>();
            List<float> setVals = new List<float>();
            List<IntPoint3D> actPoints = new List<IntPoint3D>();
            List<float> actVals = new List<float>();
            float tmpVal;
            int j = 0; // j holds the first free index, j-1 the last element
            int len = 0; // len holds the current length of the list
            for (int z = 0; z <= maxZ; z++)
                for (int y = 0; y <= maxY; y++)
                    for (int x = 0; x <= maxX; x++)
                        if (im.GetVoxel(x, y, z) > 0)
                        {
                            setVals.Clear();
                            setPoints.Clear();
                            IntPoint3D p = new IntPoint3D(x, y, z);
                            if (j >= len)
                            {
                                actPoints.Add(p);
                                actVals.Add(im[z, y, x]);
                                len++;
                                j++;
                            }
                            else
                            {
                                actPoints[j] = p;
                                actVals[j] = im[z, y, x];
                                j++;
                            }
                            setVals.Add(im[z, y, x]);
                            setPoints.Add(p);
                            // Visited voxels are zeroed during the search so each is counted once
                            // even when reachable by several paths.
                            im[z, y, x] = 0;
                            while (j > 0)
                            {
                                j--;
                                p = actPoints[j];
                                // The value stored at push time is used, because the voxel itself
                                // has already been set to 0.
                                float val = actVals[j];
                                for (int zz = Math.Max(0, p.z - 1); zz <= Math.Min(p.z + 1, maxZ); zz++)
                                    for (int yy = Math.Max(0, p.y - 1); yy <= Math.Min(p.y + 1, maxY); yy++)
                                        for (int xx = Math.Max(0, p.x - 1); xx <= Math.Min(p.x + 1, maxX); xx++)
                                        {
                                            tmpVal = im[zz, yy, xx];
                                            if (tmpVal > 0.0f && tmpVal < val)
                                            {
                                                IntPoint3D pp = new IntPoint3D(xx, yy, zz);
                                                if (j >= len)
                                                {
                                                    actPoints.Add(pp);
                                                    actVals.Add(tmpVal);
                                                    len++;
                                                    j++;
                                                }
                                                else
                                                {
                                                    actPoints[j] = pp;
                                                    actVals[j] = tmpVal;
                                                    j++;
                                                }
                                                setVals.Add(tmpVal);
                                                setPoints.Add(pp);
                                                im[zz, yy, xx] = 0.0f;
                                            }
                                        }
                            }
                            // Restoring the recorded values before the next seed means every seed
                            // searches the original landscape.
                            for (int i = 0; i < setPoints.Count; i++)
                                im[setPoints[i]] = setVals[i];
                            // The count includes the seed itself, so an isolated positive voxel
                            // gets 1.
                            resIm[z, y, x] = setPoints.Count;
                        }
            return resIm;
        }

        /// <summary>
        /// Renders coronal plane y as a grey-scale Bgr32 bitmap with square pixels, tinting
        /// labelled voxels. The image must be an ImageRWfloatSlices, otherwise the cast gives null
        /// and the first member access throws. Rows run from the last slice at the top to slice 0
        /// at the bottom.
        /// </summary>
        public BitmapSource toBitmapSourceScaledCoronal(int ySliceNr, float level, float window,
    Interfaces.IImageVolume8bitSlices labelIm, byte byteLabelRed, byte byteLabelGreen)
        {
            ImageRWfloatSlices im = this as ImageRWfloatSlices;
            // Pixels are resampled to the y spacing so the output has equal pixel size in both
            // directions.
            double adaptedResolution = im.VoxelSizeY;

            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            // Example: 200 columns of 0.8 mm with a y spacing of 0.5 mm give 320 pixels across; 60
            // slices of 2.5 mm give 300 rows.
            int adaptedNrOfVoxelsX = (int)Math.Round((double)im.NrOfVoxelsX * im.VoxelSizeX / adaptedResolution);
            int adaptedNrOfVoxelsZ = (int)Math.Round((double)im.NrOfVoxelsZ * im.VoxelSizeZ / adaptedResolution);
            // Bgr32 has 32 bits per pixel, so the stride is exactly 4 bytes per pixel and
            // pixelSize is 4.
            int rawStride = (adaptedNrOfVoxelsX * pf.BitsPerPixel + 7) / 8;
            int pixelSize = rawStride / adaptedNrOfVoxelsX;
            byte[] rawImage = new byte[rawStride * adaptedNrOfVoxelsZ];

            // Window/level mapping: values from level - window/2 to level + window/2 spread over
            // 0..1. Example: level 40, window 400 puts the bottom at -160, so a value of 90 maps
            // to 0.625.
            double min = level - window / 2.0f;
            double invWindow = 1.0 / window;

            for (int z = 0; z < adaptedNrOfVoxelsZ; z++)
            {
                // Pixel row z is mapped linearly onto slice coordinates 0..NrOfVoxelsZ-1 and then
                // flipped, so row 0 shows the last slice. With 300 rows and 60 slices, row 150
                // maps to about 29.6 and after the flip to about 29.4.
                double zz = ((double)z / (adaptedNrOfVoxelsZ - 1)) * (im.NrOfVoxelsZ - 1);
                zz = (im.NrOfVoxelsZ - 1) - zz;
                for (int x = 0; x < adaptedNrOfVoxelsX; x++)
                {
                    double xx = ((double)x / (adaptedNrOfVoxelsX - 1)) * (im.NrOfVoxelsX - 1);
                    // Uses the all-double indexer, whose fractional behaviour is defined by the
                    // subclass.
                    double val = im[zz, ySliceNr, xx];
                    // Labels are looked up at the nearest voxel after rounding the fractional
                    // coordinates.
                    byte labelVal = labelIm[(int)Math.Round(zz), ySliceNr, (int)Math.Round(xx)];
                    val = invWindow * (val - min);
                    if (val < 0.0) val = 0.0;
                    else if (val > 1.0) val = 1.0;
                    // Scaling to 255 and casting to byte truncates, so 0.625 becomes 159.
                    val *= 255.0;
                    int i = x * pixelSize + z * rawStride;
                    byte b = (byte)val;
                    byte r = b; byte g = b; byte bb = b;
                    // A label equal to byteLabelRed forces the red channel to 255 and one equal to
                    // byteLabelGreen forces green, so grey values keep showing through in the
                    // other channels.
                    if (labelVal == byteLabelRed)
                        r = 255;
                    if (labelVal == byteLabelGreen)
                        g = 255;
                    // Bytes go in Bgr32 order: blue, green, red, then a fourth byte set to 255.
                    rawImage[i++] = bb;
                    rawImage[i++] = g;
                    rawImage[i++] = r;
                    rawImage[i++] = 255;
                }
            }

            // Creates the bitmap at 96 dpi with no palette from the filled byte array.
            return BitmapSource.Create(adaptedNrOfVoxelsX, adaptedNrOfVoxelsZ,
    96, 96, pf, null, rawImage, rawStride);
        }

        /// <summary>
        /// Same coronal rendering without labels: each pixel gets its windowed grey value in all
        /// three colour channels.
        /// </summary>
        public BitmapSource toBitmapSourceScaledCoronal(int ySliceNr, float level, float window)
        {
            ImageRWfloatSlices im = this as ImageRWfloatSlices;
            double adaptedResolution = im.VoxelSizeY;

            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            int adaptedNrOfVoxelsX = (int)Math.Round((double)im.NrOfVoxelsX * im.VoxelSizeX / adaptedResolution);
            int adaptedNrOfVoxelsZ = (int)Math.Round((double)im.NrOfVoxelsZ * im.VoxelSizeZ / adaptedResolution);
            int rawStride = (adaptedNrOfVoxelsX * pf.BitsPerPixel + 7) / 8;
            int pixelSize = rawStride / adaptedNrOfVoxelsX;
            byte[] rawImage = new byte[rawStride * adaptedNrOfVoxelsZ];

            double min = level - window / 2.0f;
            double invWindow = 1.0 / window;

            for (int z = 0; z < adaptedNrOfVoxelsZ; z++)
            {
                double zz = ((double)z / (adaptedNrOfVoxelsZ - 1)) * (im.NrOfVoxelsZ - 1);
                zz = (im.NrOfVoxelsZ - 1) - zz;
                for (int x = 0; x < adaptedNrOfVoxelsX; x++)
                {
                    double xx = ((double)x / (adaptedNrOfVoxelsX - 1)) * (im.NrOfVoxelsX - 1);
                    double val = im[zz, ySliceNr, xx];
                    val = invWindow * (val - min);
                    if (val < 0.0) val = 0.0;
                    else if (val > 1.0) val = 1.0;
                    val *= 255.0;
                    int i = x * pixelSize + z * rawStride;
                    byte b = (byte)val;
                    rawImage[i++] = b;
                    rawImage[i++] = b;
                    rawImage[i++] = b;
                    rawImage[i++] = 255;
                }
            }

            return BitmapSource.Create(adaptedNrOfVoxelsX, adaptedNrOfVoxelsZ,
    96, 96, pf, null, rawImage, rawStride);
        }

        /// <summary>
        /// Renders sagittal plane x as a grey-scale Bgr32 bitmap: columns run along y and rows
        /// along z, again with the last slice at the top and the same window/level mapping.
        /// </summary>
        public BitmapSource toBitmapSourceScaledSagittal(int xSliceNr, float level, float window)
        {
            ImageRWfloatSlices im = this as ImageRWfloatSlices;
            // The y spacing is the target pixel size, so the y axis keeps its voxel count and only
            // z is stretched or compressed.
            double adaptedResolution = im.VoxelSizeY;

            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            int adaptedNrOfVoxelsY = (int)Math.Round((double)im.NrOfVoxelsY * im.VoxelSizeY / adaptedResolution);
            int adaptedNrOfVoxelsZ = (int)Math.Round((double)im.NrOfVoxelsZ * im.VoxelSizeZ / adaptedResolution);
            int rawStride = (adaptedNrOfVoxelsY * pf.BitsPerPixel + 7) / 8;
            int pixelSize = rawStride / adaptedNrOfVoxelsY;
            byte[] rawImage = new byte[rawStride * adaptedNrOfVoxelsZ];

            double min = level - window / 2.0f;
            double invWindow = 1.0 / window;

            for (int z = 0; z < adaptedNrOfVoxelsZ; z++)
            {
                // Same row-to-slice mapping and flip as in the coronal renderers.
                double zz = ((double)z / (adaptedNrOfVoxelsZ - 1)) * (im.NrOfVoxelsZ - 1);
                zz = (im.NrOfVoxelsZ - 1) - zz;
                for (int y = 0; y < adaptedNrOfVoxelsY; y++)
                {
                    double yy = ((double)y / (adaptedNrOfVoxelsY - 1)) * (im.NrOfVoxelsY - 1);
                    double val = im[zz, yy, xSliceNr];
                    val = invWindow * (val - min);
                    if (val < 0.0) val = 0.0;
                    else if (val > 1.0) val = 1.0;
                    val *= 255.0;
                    int i = y * pixelSize + z * rawStride;
                    byte b = (byte)val;
                    rawImage[i++] = b;
                    rawImage[i++] = b;
                    rawImage[i++] = b;
                    rawImage[i++] = 255;
                }
            }

            return BitmapSource.Create(adaptedNrOfVoxelsY, adaptedNrOfVoxelsZ,
    96, 96, pf, null, rawImage, rawStride);
        }
    }
}
