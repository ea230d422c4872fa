/*
 * Defines an abstract 3D voxel volume whose storage is supplied by subclasses through GetVoxel and
 * SetVoxel; the sampling, filtering and export code here is built on those two calls. Indexers
 * read voxels at integer or fractional positions. The fractional double indexer picks trilinear,
 * tricubic, Catmull-Rom, quadratic or nearest-neighbour sampling from interpolationMode, and
 * caches the last 4x4x4 or 3x3x3 neighbourhood between calls. Gradient, Laplacian,
 * distance-transform and mean-shift routines read through these accessors. Export routines write
 * slices as raw 16- or 8-bit files with a text header, or render one slice as a windowed grey
 * bitmap. Dimensions and voxel sizes are plain settable values, so callers must keep them
 * consistent with the stored data before sampling or exporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Interfaces;
using Geometry;
namespace ImageClasses
{
    /// <summary>
    /// Voxel order differs between the two access styles: GetVoxel and SetVoxel take (x, y, z),
    /// while the integer and fractional indexers take (z, y, x). Mixing the two orders silently
    /// reads the wrong voxel when the dimensions are equal, and throws or returns 0 when they are
    /// not.
    /// </summary>
    public abstract class ImageRW : IImageVolume
    {
        /// <summary>
        /// Extent of the region distanceTransform processes along each axis. -1 means unset, and
        /// distanceTransform replaces any negative value with the full dimension and keeps it on
        /// the image. A non-negative value set earlier restricts the transform to a block that
        /// starts at index 0.
        /// </summary>
        public int NrOfVoxelsXValid = -1, NrOfVoxelsYValid = -1, NrOfVoxelsZValid = -1;
        public int maxValidHU = 4000;
        public int maxValidValue = 5000;
        public double sliceThickness;
        public double origSliceThickness;
        /// <summary>
        /// Returned only by the nearest-neighbour branches for positions outside the volume. The
        /// trilinear and higher-order branches return a literal 0, which currently has the same
        /// value.
        /// </summary>
        public const int nonDefVal = 0; // value otside test region
        public const int HUoffset = 1000;
        public const int DefaultHUoffset = 1000;
        /// <summary>
        /// distanceTransform multiplies millimetre step lengths by this before truncating them to
        /// int. For example, a 0.5 mm step is stored as 50 and a 0.7071 mm diagonal as 70, so
        /// distances come out in hundredths of a millimetre.
        /// </summary>
        public const double DistScale = 100.0;
        public const int HighDistVal = 32000;
        public BoundaryType boundaryMode = BoundaryType.reflected;
        /// <summary>
        /// Selects the branch taken by the fractional indexers. Any value not handled explicitly
        /// falls through to nearest-neighbour sampling, and the float overload handles only
        /// trilinear explicitly.
        /// </summary>
        public InterpolationType interpolationMode = InterpolationType.trilinear;
        public double GaussSupport = 2.0;
        public ImageType imageType;
        public ImageEncoding encoding = ImageEncoding.LittleEndian;
        public string fileName;
        public string fullFileName;
        public DoublePoint3D originMM;
        public DoublePoint3D originTopMM;
        public IntPoint3D origin;
        public IntPoint3D boundingBoxMax;
        public IntPoint3D boundingBoxMin;
        public IntPoint3D boundingBoxScale;
        public ImageRW parentImage;
        public int smoothXYiter=0;
        public int anisoFilterIter=0;
        public ImageRW subIm;
        public List<ImageRW> scalePyr;
        public List<double> scalePyrSigma;
        public SubsamplingMode subsamplingMode;
        // scaleSpace gets set by the 'subsampled2MultiScale2( Prototype)'
        public List<ImageRW> scaleSpace;
        public List<double> scaleSpaceSigma;
        public double[] windowWidthSliceWise=null;
        public double[] windowCenterSliceWise=null;
        #region DWI
        public bool IsDiffusionWeighted;
        public double Diffusion_B_Factor;
        public String Contrast_Type = "-";
        public String Diffusion_Anisotropy_Type = "-";
        public double DynamicScanTime;

        /// <summary>
        /// The 16-bit IDS exports write this to their header with three decimals per coordinate.
        /// The 8-bit export does not write it.
        /// </summary>
        public DoublePoint3D ImagePositionPatient;

        #endregion DWI

        #region IImageStack Members

        #region Abstract methods

        /// <summary>
        /// Storage hooks called by the indexers, filters and exporters. Every caller in this class
        /// ignores the bool returned by SetVoxel.
        /// </summary>
        public abstract bool SetVoxel(int x, int y, int z, int val);
        public abstract int GetVoxel(int x, int y, int z);
        #endregion
        /// <summary>
        /// The count and size properties below only assign their backing field: there is no
        /// validation, and no change to the voxel storage. The samplers and exporters trust these
        /// values as bounds and as loop limits.
        /// </summary>
        protected int nrOfVoxelsX;

        public int NrOfVoxelsX
        {
            get { return nrOfVoxelsX; }
            set { nrOfVoxelsX = value; }
        }
        protected int nrOfVoxelsY;

        public int NrOfVoxelsY
        {
            get { return nrOfVoxelsY; }
            set { nrOfVoxelsY = value; }
        }
        protected int nrOfVoxelsZ;

        public int NrOfVoxelsZ
        {
            get { return nrOfVoxelsZ; }
            set { nrOfVoxelsZ = value; }
        }
        protected double voxelSizeX;

        public double VoxelSizeX
        {
            get { return voxelSizeX; }
            set { voxelSizeX = value; }
        }
        protected double voxelSizeY;

        public double VoxelSizeY
        {
            get { return voxelSizeY; }
            set { voxelSizeY = value; }
        }
        protected double voxelSizeZ;

        public double VoxelSizeZ
        {
            get { return voxelSizeZ; }
            set { voxelSizeZ = value; }
        }
        /// <summary>
        /// Scales voxel indices by the voxel size with no origin offset. For example, (2, 0, 0)
        /// with 0.5 mm voxels maps to (1.0, 0, 0).
        /// </summary>
        public DoublePoint3D convertPointToMM(IntPoint3D p)
        {
            return new DoublePoint3D(
                p.x * voxelSizeX,
                p.y * voxelSizeY,
                p.z * voxelSizeZ);
        }

        /// <summary>
        /// Divides by the voxel size to go back from millimetres to voxel indices. The IntPoint3D
        /// constructor decides how the double quotients become integers. A zero voxel size makes
        /// the quotient infinite or NaN before that conversion.
        /// </summary>
        public IntPoint3D convertPointToVoxel(DoublePoint3D pMM)
        {
            return new IntPoint3D(
                pMM.x / voxelSizeX,
                pMM.y / voxelSizeY,
                pMM.z / voxelSizeZ);
        }
        /// <summary>
        /// Compares only the voxel counts; voxel sizes may differ.
        /// </summary>
        public bool HasEqualDimensionsTo(IImageVolume imageVolume)
        {
            return (imageVolume.NrOfVoxelsX == this.NrOfVoxelsX
                && imageVolume.NrOfVoxelsY == this.NrOfVoxelsY
                && imageVolume.NrOfVoxelsZ == this.NrOfVoxelsZ);
        }
        /// <summary>
        /// Voxel sizes count as equal when they differ by less than 0.01, in the units the sizes
        /// are stored in. For example, 0.500 and 0.509 match, while 0.50 and 0.51 do not, because
        /// their difference is just above 0.01 in double arithmetic.
        /// </summary>
        public bool HasEqualDimensionsAndResolutionTo(IImageVolume imageVolume)
        {
            double thres = 0.01;
            return (imageVolume.NrOfVoxelsX == this.NrOfVoxelsX
                && imageVolume.NrOfVoxelsY == this.NrOfVoxelsY
                && imageVolume.NrOfVoxelsZ == this.NrOfVoxelsZ
                && Math.Abs(imageVolume.VoxelSizeX - this.VoxelSizeX) < thres
                && Math.Abs(imageVolume.VoxelSizeY - this.VoxelSizeY) < thres
                && Math.Abs(imageVolume.VoxelSizeZ - this.VoxelSizeZ) < thres
                );
        }
        protected bool signed;
        public bool Signed
        {
            get { return signed; }
            set { signed = value; }
        }
        protected double intercept;
        public double Intercept
        {
            get { return intercept; }
            set { intercept = value; }
        }
        protected double slope;
        public double Slope
        {
            get { return slope; }
            set { slope = value; }
        }

        public int NrBitsStored { get; set; }
        public abstract bool HasVoxelData
        {
            get;
        }
        public int HighBitPosition { get; set; }
        int[] instanceNumber;

        public int[] InstanceNumber
        {
            get { return instanceNumber; }
            set { instanceNumber = value; }
        }
        double[] sliceLocation;

        public double[] SliceLocation
        {
            get { return sliceLocation; }
            set { sliceLocation = value; }
        }
        string description;

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        #endregion

        #region IImageVolume Members

        /// <summary>
        /// Arguments are in (z, y, x) order. For example, this[5, 0, 0] reads the voxel at x = 0, y
        /// = 0, z = 5 through GetVoxel(0, 0, 5). The setter discards the result of SetVoxel.
        /// </summary>
        public int this[int z, int y, int x]
        {
            get { return GetVoxel(x, y, z); }
            set { SetVoxel(x, y, z, value); }
        }

        /// <summary>
        /// Alias kept for the IImageVolume interface; it compares counts only, like
        /// HasEqualDimensionsTo.
        /// </summary>
        public bool equalDimsTo(IImageVolume otherIm)
        {
            return HasEqualDimensionsTo(otherIm);
        }

        /// <summary>
        /// Each axis uses half-open bounds: index 0 is inside, and index NrOfVoxels on that axis is
        /// outside.
        /// </summary>
        public bool IsInImage(IntPoint3D p)
        {
            if (p.x >= 0 && p.x < NrOfVoxelsX && p.y >= 0 && p.y < NrOfVoxelsY && p.z >= 0 && p.z < NrOfVoxelsZ)
                return true; else return false;
        }

        /// <summary>
        /// A plain cast. In the default unchecked context, values outside 0..65535 wrap; for
        /// example, -1 becomes 65535.
        /// </summary>
        public virtual ushort GetVoxel16(int x, int y, int z)
        {
            return (ushort)GetVoxel(x, y, z);
        }
        /// <summary>
        /// A plain cast keeping the low 8 bits in an unchecked context. For example, 300 becomes 44
        /// and 256 becomes 0.
        /// </summary>
        public virtual byte GetVoxel8(int x, int y, int z)
        {
            return (byte)GetVoxel(x, y, z);
        }
        public virtual int this[IntPoint3D p]  // IntPoint3D(0,0,5) is x=0, y=0, z=5
        {
            get { return GetVoxel(p.x, p.y, p.z); }
            set { SetVoxel(p.x, p.y, p.z, value); }
        }
        /// <summary>
        /// Forwards to the double indexer, so this point form follows interpolationMode, including
        /// the cubic and quadratic modes. It has no setter.
        /// </summary>
        public virtual int this[DoublePoint3D p]
        {
            get {
                // the point is in normal coord. system, not e.g. in image display  // system where y and z are reversed w.r.t. normal system
                return this[p.z, p.y, p.x];
            }
        }
        /// <summary>
        /// Handles only trilinear explicitly. Every other interpolationMode, including tricubic and
        /// quadratic, takes the nearest-neighbour branch of this float overload.
        /// </summary>
        public virtual int this[float z, float y, float x] // allow subpixel locatino access
        {
            get
            {
                if (interpolationMode == InterpolationType.trilinear)
                {
                    // xm is the lower corner and dx is the weight toward xp. For example, x = 2.25
                    // weights voxel 2 by 0.75 and voxel 3 by 0.25.
                    int xm = (int)x, xp = xm + 1;

                    int ym = (int)y, yp = ym + 1;
                    int zm = (int)z, zp = zm + 1;
                    float dx = x - xm; float rdx = 1 - dx;
                    float dy = y - ym; float rdy = 1 - dy;
                    float dz = z - zm; float rdz = 1 - dz;
                    float val;
                    // All eight corners must lie inside the volume. A position in the last voxel
                    // layer (xm = NrOfVoxelsX - 1) therefore returns 0 rather than a clamped
                    // value.
                    if (xm >= 0 && xp < NrOfVoxelsX && ym >= 0 && yp < NrOfVoxelsY && zm >= 0 && zp < NrOfVoxelsZ)
                        val = ((rdx * GetVoxel(xm, ym, zm) + dx * GetVoxel(xp, ym, zm)) * rdy + (rdx * GetVoxel(xm, yp, zm) + dx * GetVoxel(xp, yp, zm)) * dy) * rdz
                            + ((rdx * GetVoxel(xm, ym, zp) + dx * GetVoxel(xp, ym, zp)) * rdy + (rdx * GetVoxel(xm, yp, zp) + dx * GetVoxel(xp, yp, zp)) * dy) * dz;
                    else val = 0;
                    // The cast truncates toward zero instead of rounding, so 12.9 becomes 12 and
                    // -0.4 becomes 0.
                    return (int)val;
                }
                else
                {
                    // nearest neighbor interpolation ...

                    int xi = (int)(Math.Round((double)x));
                    // Math.Round rounds halves to even, so 2.5 picks voxel 2 and 3.5 picks voxel
                    // 4.
                    int yi = (int)(Math.Round((double)y));
                    int zi = (int)(Math.Round((double)z));
                    // Reads through the integer indexer, so subclasses see a plain GetVoxel call;
                    // out-of-range positions yield nonDefVal.
                    if (xi >= 0 && xi < NrOfVoxelsX && yi >= 0 && yi < NrOfVoxelsY && zi >= 0 && zi < NrOfVoxelsZ)
                        return this[zi, yi, xi];
                    else
                        return nonDefVal;
                }
            }
        }
        /// <summary>
        /// Each image holds one instance of each interpolator kind and reuses it for every sample.
        /// The double indexer passes them the cached neighbourhoods below.
        /// </summary>
        TricubicInterpolator tricubicInterpolator = new TricubicInterpolator();
        TriCatmullRomInterpolator triCatmullRomInterpolator = new TriCatmullRomInterpolator();
        TriFranzQuadraticCubicInterpolator triFranzQuadraticCubicInterpolator = new TriFranzQuadraticCubicInterpolator();
        TriQuadraticInterpolator triQuadraticInterpolator = new TriQuadraticInterpolator();
        /// <summary>
        /// Base voxel of the neighbourhood currently held in sample4. Starting at (-1, -1, -1)
        /// forces the first in-range request to fill the cache. SetVoxel does not reset
        /// samplePoint4 or samplePoint3, so the caches hold voxel values as they were when filled.
        /// They are instance state shared by every caller of this image.
        /// </summary>
        protected IntPoint3D samplePoint4 = new IntPoint3D(-1, -1, -1);
        /// <summary>
        /// Allocated on first cubic use and indexed [x][y][z].
        /// </summary>
        double[][][] sample4=null;
        /// <summary>
        /// Base voxel of the 3x3x3 neighbourhood in sample3, used by the quadratic modes. Its start
        /// value also forces a fill on first use.
        /// </summary>
        protected IntPoint3D samplePoint3 = new IntPoint3D(-1, -1, -1);
        double[][][] sample3 = null;

        /// <summary>
        /// The trilinear and nearest branches use float copies of the coordinates. The cubic and
        /// quadratic branches pass the full double offsets to their interpolators. Every branch
        /// except nearest clamps its result to be non-negative.
        /// </summary>
        public virtual int this[double zd, double yd, double xd] // allow subpixel locatino access
        {
            get
            {
                // Only the trilinear and nearest-neighbour branches use these float copies.
                float x = (float)xd, y = (float)yd, z = (float)zd;
                if (interpolationMode == InterpolationType.trilinear)
                {
                    int xm = (int)x, xp = xm + 1;
                    // Unlike the float indexer, this branch clamps the upper neighbour to the last
                    // index. A position in the last layer then interpolates that voxel with
                    // itself: with 10 voxels and x = 9.4, xm = xp = 9 and the result is voxel 9.
                    // Positions at or past N return 0.
                    if (xm >= NrOfVoxelsX) return 0;
                    if (xp >= NrOfVoxelsX) xp = NrOfVoxelsX - 1;

                    int ym = (int)y, yp = ym + 1;
                    if (ym >= NrOfVoxelsY) return 0;
                    if (yp >= NrOfVoxelsY) yp = NrOfVoxelsY - 1;
                    int zm = (int)z, zp = zm + 1;
                    if (zm >= NrOfVoxelsZ) return 0;
                    if (zp >= NrOfVoxelsZ) zp = NrOfVoxelsZ - 1;
                    float dx = x - xm; float rdx = 1 - dx;
                    float dy = y - ym; float rdy = 1 - dy;
                    float dz = z - zm; float rdz = 1 - dz;
                    float val;
                    // Negative positions still fail here. For example, x = -1.5 truncates to xm =
                    // -1 and the branch returns 0. Positions between -1 and 0 truncate to 0 and
                    // pass.
                    if (xm >= 0 && xp < NrOfVoxelsX && ym >= 0 && yp < NrOfVoxelsY && zm >= 0 && zp < NrOfVoxelsZ)
                        val = ((rdx * GetVoxel(xm, ym, zm) + dx * GetVoxel(xp, ym, zm)) * rdy + (rdx * GetVoxel(xm, yp, zm) + dx * GetVoxel(xp, yp, zm)) * dy) * rdz
                            + ((rdx * GetVoxel(xm, ym, zp) + dx * GetVoxel(xp, ym, zp)) * rdy + (rdx * GetVoxel(xm, yp, zp) + dx * GetVoxel(xp, yp, zp)) * dy) * dz;
                    else val = 0;
                    // Negative results are clamped to 0 before truncation, so -3.2 gives 0 and 7.8
                    // gives 7.
                    return (int)Math.Max(0, val);
                }
                else if(interpolationMode == InterpolationType.tricubic || interpolationMode == InterpolationType.Catmull_Rom)
                {
                    // Allocated once, on the first cubic request, and reused by every later cubic
                    // sample on this image.
                    if(sample4==null){
                        sample4 = new double[4][][];
                        for(int i=0;i<4;i++){
                            sample4[i] = new double[4][];
                            for(int j=0;j<4;j++)
                                sample4[i][j] = new double[4];
                        }
                    }
                    // Checks the half-open range [0, N) on each axis before touching the cache.
                    // Positions near an edge that pass this check get clamped neighbours below.
                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // if the sample location is different from the one stored, then get a new sample and interpolate
                    // else only interpolate
                    IntPoint3D pi = new IntPoint3D((int)Math.Floor(xd), (int)Math.Floor(yd), (int)Math.Floor(zd));
                    // Floor picks the voxel whose cell holds the point. The 4x4x4 block spans pi -
                    // 1 to pi + 2, so the offsets passed to the interpolator lie in [0, 1). The
                    // block is refilled only when this base voxel changes, so repeated samples
                    // within one cell reuse it.
                    if (pi.x != samplePoint4.x || pi.y != samplePoint4.y || pi.z != samplePoint4.z)
                    {
                        samplePoint4 = pi;
                        for (int z4 = 0; z4 < 4; z4++)
                        {
                            // Neighbour indices are clamped into range, which repeats edge voxels.
                            // For example, at pi.z = 0 the first layer copies z = 0; at pi.z = N -
                            // 1 the last two layers both copy z = N - 1.
                            int zz = Math.Min(Math.Max(0, pi.z - 1 + z4), nrOfVoxelsZ - 1);
                            for (int y4 = 0; y4 < 4; y4++)
                            {
                                int yy = Math.Min(Math.Max(0, pi.y - 1 + y4), nrOfVoxelsY - 1);
                                for (int x4 = 0; x4 < 4; x4++)
                                {
                                    int xx = Math.Min(Math.Max(0, pi.x - 1 + x4), nrOfVoxelsX - 1);
                                    // Stored [x][y][z], the layout the interpolators receive.
                                    sample4[x4][y4][z4] = GetVoxel(xx, yy, zz);
                                }
                            }
                        }
                    }
                    double value;
                    // The offsets xd - pi.x and so on are the position inside the base cell.
                    // Catmull-Rom and tricubic share the same cached block and differ only in the
                    // interpolator called.
                    if (interpolationMode == InterpolationType.tricubic)
                        value = tricubicInterpolator.getValue(sample4, xd-pi.x, yd-pi.y, zd-pi.z);
                    else value = triCatmullRomInterpolator.getValue(sample4, xd - pi.x, yd - pi.y, zd - pi.z);
                    // Rounds to the nearest integer, halves to even. Cubic kernels can overshoot
                    // the sample range, so results below zero are clamped to 0.
                    return (int)Math.Max(0, Math.Round(value));
                }
                else if (interpolationMode == InterpolationType.Franz_quadratic_cubic || interpolationMode == InterpolationType.triquadratic)
                {
                    // Allocated once, on the first quadratic request, and indexed [x][y][z] like
                    // sample4.
                    if (sample3 == null)
                    {
                        sample3 = new double[3][][];
                        for (int i = 0; i < 3; i++)
                        {
                            sample3[i] = new double[3][];
                            for (int j = 0; j < 3; j++)
                                sample3[i][j] = new double[3];
                        }
                    }
                    // Same half-open range check as the cubic branch, done before the cache is
                    // consulted.
                    if (xd < 0 || xd >= nrOfVoxelsX) return 0;
                    if (yd < 0 || yd >= nrOfVoxelsY) return 0;
                    if (zd < 0 || zd >= nrOfVoxelsZ) return 0;

                    // if the sample location is different from the one stored, then get a new sample and interpolate
                    // else only interpolate
                    IntPoint3D pi = new IntPoint3D((int)Math.Round(xd), (int)Math.Round(yd), (int)Math.Round(zd));
                    // Quadratic modes centre the 3x3x3 block on the rounded position, so the
                    // offsets passed in lie between -0.5 and 0.5. For example, xd = 4.7 gives pi.x
                    // = 5 and offset -0.3, and xd = 4.5 rounds to 4 with offset 0.5.
                    if (pi.x != samplePoint3.x || pi.y != samplePoint3.y || pi.z != samplePoint3.z)
                    {
                        samplePoint3 = pi;
                        for (int z3 = 0; z3 < 3; z3++)
                        {
                            // The block spans pi - 1 to pi + 1 on each axis. Indices outside the
                            // volume are clamped, so an edge voxel fills both its own slot and the
                            // missing neighbour's.
                            int zz = Math.Min(Math.Max(0, pi.z - 1 + z3), nrOfVoxelsZ - 1);
                            for (int y3 = 0; y3 < 3; y3++)
                            {
                                int yy = Math.Min(Math.Max(0, pi.y - 1 + y3), nrOfVoxelsY - 1);
                                for (int x3 = 0; x3 < 3; x3++)
                                {
                                    int xx = Math.Min(Math.Max(0, pi.x - 1 + x3), nrOfVoxelsX - 1);
                                    sample3[x3][y3][z3] = GetVoxel(xx, yy, zz);
                                }
                            }
                        }
                    }
                    double value;
                    if (interpolationMode == InterpolationType.Franz_quadratic_cubic)
                        value = triFranzQuadraticCubicInterpolator.getValue(sample3, xd - pi.x, yd - pi.y, zd - pi.z);
                    else value = triQuadraticInterpolator.getValue(sample3, xd - pi.x, yd - pi.y, zd - pi.z);
                    // Same rounding and non-negative clamp as the cubic branch.
                    return (int)Math.Max(0, Math.Round(value));
                }
                else
                {
                    // nearest neighbor interpolation ...

                    int xi = (int)(Math.Round((double)x));
                    // Rounds halves to even and reads through the integer indexer. Unlike the
                    // other branches, it returns nonDefVal outside the volume and does not clamp
                    // negative voxel values.
                    int yi = (int)(Math.Round((double)y));
                    int zi = (int)(Math.Round((double)z));
                    if (xi >= 0 && xi < NrOfVoxelsX && yi >= 0 && yi < NrOfVoxelsY && zi >= 0 && zi < NrOfVoxelsZ)
                        return this[zi, yi, xi];
                    else
                        return nonDefVal;
                }
            }
        }

        /// <summary>
        /// Central difference per axis, divided by the voxel size: (next - previous) / VoxelSize.
        /// For example, neighbours 100 and 140 with 0.5 mm voxels give 80. Axes where p lies on the
        /// first or last voxel get 0.
        /// </summary>
        public virtual DoublePoint3D gradient(IntPoint3D p)  // intensities per mm
        {
            DoublePoint3D g = new DoublePoint3D();
            // don't care about things on the boundary ???
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = (GetVoxel(p.x + 1, p.y, p.z) - GetVoxel(p.x - 1, p.y, p.z)) / VoxelSizeX;
            else g.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = (GetVoxel(p.x, p.y + 1, p.z) - GetVoxel(p.x, p.y - 1, p.z)) / VoxelSizeY;
            else g.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = (GetVoxel(p.x, p.y, p.z + 1) - GetVoxel(p.x, p.y, p.z - 1)) / VoxelSizeZ;
            else g.z = 0.0;
            return g;
        }
        /// <summary>
        /// Samples through the double indexer, so the gradient follows interpolationMode. A
        /// component is 0 unless the fractional coordinate lies strictly between 0 and N - 1 on
        /// that axis.
        /// </summary>
        public virtual DoublePoint3D gradient(DoublePoint3D pp)  // use the same convention as the this[DoublePoint3D x]
        {
            DoublePoint3D g = new DoublePoint3D();
            // don't care about things on the boundary ???
            if (pp.x > 0 && pp.x < NrOfVoxelsX - 1)
                g.x = (this[pp.z, pp.y, pp.x + 1.0] - this[pp.z, pp.y, pp.x - 1.0]) / VoxelSizeX;
            else g.x = 0.0;
            if (pp.y > 0 && pp.y < NrOfVoxelsY - 1)
                g.y = (this[pp.z, pp.y + 1, pp.x] - this[pp.z, pp.y - 1, pp.x]) / VoxelSizeY;
            else g.y = 0.0;
            if (pp.z > 0 && pp.z < NrOfVoxelsZ - 1)
                g.z = (this[pp.z + 1, pp.y, pp.x] - this[pp.z - 1, pp.y, pp.x]) / VoxelSizeZ;
            else g.z = 0.0;
            return g;
        }
        /// <summary>
        /// Bilinear within slice z, with the same upper-edge clamping as the trilinear branch of
        /// the double indexer; interpolationMode is ignored. A z outside the volume returns 0, and
        /// negative results are clamped to 0 before truncation.
        /// </summary>
        public virtual int this[int z, double yd, double xd] // allow subpixel locatino access in two dimension, and nearest neighbor in one dim
        {
            get
            {
                float x = (float)xd, y = (float)yd;
                int xm = (int)x, xp = xm + 1;
                if (xm >= NrOfVoxelsX) return 0;
                if (xp >= NrOfVoxelsX) xp = NrOfVoxelsX - 1;

                int ym = (int)y, yp = ym + 1;
                if (ym >= NrOfVoxelsY) return 0;
                if (yp >= NrOfVoxelsY) yp = NrOfVoxelsY - 1;
                float dx = x - xm; float rdx = 1 - dx;
                float dy = y - ym; float rdy = 1 - dy;
                float val;
                if (xm >= 0 && xp < NrOfVoxelsX && ym >= 0 && yp < NrOfVoxelsY && z >= 0 && z < NrOfVoxelsZ)
                    val = (rdx * GetVoxel(xm, ym, z) + dx * GetVoxel(xp, ym, z)) * rdy + (rdx * GetVoxel(xm, yp, z) + dx * GetVoxel(xp, yp, z)) * dy;
                else val = 0;
                return (int)Math.Max(0, val);
            }
        }

        /// <summary>
        /// Computes the same per-axis differences as gradient(DoublePoint3D), then returns their
        /// Euclidean length. For example, components (3, 4, 0) give 5. Axes on or outside the
        /// interior range contribute 0.
        /// </summary>
        public virtual double gradientMag(DoublePoint3D pp)  // use the same convention as the this[DoublePoint3D x]
        {
            DoublePoint3D p = pp;

            DoublePoint3D g = new DoublePoint3D();
            // don't care about things on the boundary ???
            if (p.x > 0 && p.x < NrOfVoxelsX - 1)
                g.x = (this[p.z, p.y, p.x + 1] - this[p.z, p.y, p.x - 1]) / VoxelSizeX;
            else g.x = 0.0;
            if (p.y > 0 && p.y < NrOfVoxelsY - 1)
                g.y = (this[p.z, p.y + 1, p.x] - this[p.z, p.y - 1, p.x]) / VoxelSizeY;
            else g.y = 0.0;
            if (p.z > 0 && p.z < NrOfVoxelsZ - 1)
                g.z = (this[p.z + 1, p.y, p.x] - this[p.z - 1, p.y, p.x]) / VoxelSizeZ;
            else g.z = 0.0;
            return Math.Sqrt(g.x * g.x + g.y * g.y + g.z * g.z);
        }

        /// <summary>
        /// Raw intensity differences across two voxels, with no division by voxel size. Returns the
        /// zero vector when any coordinate lies on or beyond the outer voxel layer, so both
        /// neighbours of every axis are in range. The samples go through the double indexer and its
        /// interpolationMode.
        /// </summary>
        public virtual DoubleVector3D GetGradVectorSimple(DoublePoint3D p)
        {
            DoubleVector3D v = new DoubleVector3D();
            if (p.x <= 0.0 || p.x >= nrOfVoxelsX - 1 || p.y <= 0.0 || p.y >= nrOfVoxelsY - 1 || p.z <= 0.0 || p.z >= nrOfVoxelsZ - 1)
                return v;
            v.x = this[p.z, p.y, p.x + 1.0] - this[p.z, p.y, p.x - 1.0];
            v.y = this[p.z, p.y + 1.0, p.x] - this[p.z, p.y - 1.0, p.x];
            v.z = this[p.z + 1.0, p.y, p.x] - this[p.z - 1.0, p.y, p.x];
            return v;
        }
        /// <summary>
        /// Integer form of the same raw differences, read directly through GetVoxel with no
        /// interpolation. It also returns the zero vector on the outer layer.
        /// </summary>
        public virtual DoubleVector3D GetGradVectorSimple(int x, int y, int z)
        {
            DoubleVector3D v = new DoubleVector3D();
            if (x <= 0 || x >= nrOfVoxelsX - 1 || y <= 0 || y >= nrOfVoxelsY - 1 || z <= 0 || z >= nrOfVoxelsZ - 1)
                return v;
            v.x = GetVoxel(x + 1, y, z) - GetVoxel(x - 1, y, z);
            v.y = GetVoxel(x, y + 1, z) - GetVoxel(x, y - 1, z);
            v.z = GetVoxel(x, y, z + 1) - GetVoxel(x, y, z - 1);
            return v;
        }
        /// <summary>
        /// Convenience overload that unpacks the point.
        /// </summary>
        public virtual int GetLaplaceSimple(IntPoint3D p)
        {
            return GetLaplaceSimple(p.x, p.y, p.z);
        }
        /// <summary>
        /// Mean of the six face neighbours minus the centre, with integer division truncating the
        /// mean. For example, neighbours summing to 605 around a centre of 100 give 605 / 6 = 100,
        /// and the result is 0. The outer voxel layer returns 0.
        /// </summary>
        public virtual int GetLaplaceSimple(int x, int y, int z)
        {
            if (x <= 0 || x >= nrOfVoxelsX - 1 || y <= 0 || y >= nrOfVoxelsY - 1 || z <= 0 || z >= nrOfVoxelsZ - 1)
                return 0;
            int l = (GetVoxel(x - 1, y, z) + GetVoxel(x + 1, y, z) + GetVoxel(x, y - 1, z) + GetVoxel(x, y + 1, z) + GetVoxel(x, y, z - 1) + GetVoxel(x, y, z + 1)) / 6
                - GetVoxel(x, y, z);
            return l;
        }
        /// <summary>
        /// Computes the second difference along each axis and returns the one with the middle
        /// absolute value. The three conditional swaps sort lx, ly, lz by magnitude, largest first.
        /// For example, lx = 1, ly = -7, lz = 3 ends as lx = -7, ly = 3, lz = 1, and the method
        /// returns 3.
        /// </summary>
        public virtual int GetLaplaceSimple2(int x, int y, int z)
        {
            if (x <= 0 || x >= nrOfVoxelsX - 1 || y <= 0 || y >= nrOfVoxelsY - 1 || z <= 0 || z >= nrOfVoxelsZ - 1)
                return 0;
            int lx = GetVoxel(x - 1, y, z) + GetVoxel(x + 1, y, z) - 2 * GetVoxel(x, y, z);
            int ly = GetVoxel(x, y - 1, z) + GetVoxel(x, y + 1, z) - 2 * GetVoxel(x, y, z);
            int lz = GetVoxel(x, y, z - 1) + GetVoxel(x, y, z + 1) - 2 * GetVoxel(x, y, z);
            if (Math.Abs(ly) > Math.Abs(lx)) { int tmp = lx; lx = ly; ly = tmp; }
            if (Math.Abs(lz) > Math.Abs(ly)) { int tmp = ly; ly = lz; lz = tmp; }
            if (Math.Abs(ly) > Math.Abs(lx)) { int tmp = lx; lx = ly; ly = tmp; }
            return ly;
        }

        /// <summary>
        /// In-place distance transform over the 3x3x3 neighbourhood. Each voxel with value &gt; 0
        /// becomes the minimum of its own value and each neighbour's value plus the scaled
        /// millimetre step to that neighbour. One raster pass runs forward and one runs backward.
        /// Voxels at 0 or below are never changed and act as seeds. A result never exceeds the
        /// voxel's starting value, so non-seed voxels must start at least as large as any distance
        /// wanted.
        /// </summary>
        public virtual void distanceTransform()
        {
            ImageRW input = this;
            // Step costs indexed [x + 1, y + 1, z + 1]. For example, with 0.5 x 0.5 x 2 mm voxels
            // the x step is 50, the xy diagonal is (int)(100 * 0.7071) = 70, the z step is 200,
            // and the centre is 0.
            int[,,] voxelDist = new int[3, 3, 3];
            for (int z = -1; z <= 1; z++)
                for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                    {
                        double xd = x * input.VoxelSizeX, yd = y * input.VoxelSizeY, zd = z * input.VoxelSizeZ;
                        voxelDist[x + 1, y + 1, z + 1] = (int)(DistScale * Math.Sqrt(xd * xd + yd * yd + zd * zd));
                    }

            // Unset valid extents are filled from the full dimensions and written back to the
            // image, so later calls use them as well.
            if (input.NrOfVoxelsXValid < 0) input.NrOfVoxelsXValid = input.NrOfVoxelsX;
            if (input.NrOfVoxelsYValid < 0) input.NrOfVoxelsYValid = input.NrOfVoxelsY;
            if (input.NrOfVoxelsZValid < 0) input.NrOfVoxelsZValid = input.NrOfVoxelsZ;
            int xMax = input.NrOfVoxelsXValid - 1, yMax = input.NrOfVoxelsYValid - 1, zMax = input.NrOfVoxelsZValid - 1;
            // forward pass
            for (int z = 0; z <= zMax; z++)
                for (int y = 0; y <= yMax; y++)
                    for (int x = 0; x <= xMax; x++)
                    {
                        int voxVal = input.GetVoxel(x, y, z);
                        if (voxVal > 0)
                        {
                            // z1, y1 and x1 track the neighbour's index into voxelDist. Each
                            // starts at 0, or at 1 when the lower neighbour is missing at the
                            // border. The window holds all 26 neighbours plus the centre, whose
                            // cost of 0 leaves the value unchanged.
                            for (int zz = Math.Max(0, z - 1), z1 = zz - z + 1; zz <= Math.Min(z + 1, zMax); z1++, zz++)
                                for (int yy = Math.Max(0, y - 1), y1 = yy - y + 1; yy <= Math.Min(y + 1, yMax); y1++, yy++)
                                    for (int xx = Math.Max(0, x - 1), x1 = xx - x + 1; xx <= Math.Min(x + 1, xMax); x1++, xx++)
                                        voxVal = Math.Min(voxVal, voxelDist[x1, y1, z1] + input.GetVoxel(xx, yy, zz));
                            // The value is written at once, so voxels visited later in the same
                            // pass build on it and distances propagate along the scan order.
                            input.SetVoxel(x, y, z, voxVal);
                        }
                    }

            // backward pass
            for (int z = zMax; z >= 0; z--)
                for (int y = yMax; y >= 0; y--)
                    for (int x = xMax; x >= 0; x--)
                    {
                        // The reverse raster order carries distances from seeds that come after a
                        // voxel in the forward order, which the forward pass reaches only
                        // partially.
                        int voxVal = input.GetVoxel(x, y, z);
                        if (voxVal > 0)
                        {
                            for (int zz = Math.Max(0, z - 1), z1 = zz - z + 1; zz <= Math.Min(z + 1, zMax); z1++, zz++)
                                for (int yy = Math.Max(0, y - 1), y1 = yy - y + 1; yy <= Math.Min(y + 1, yMax); y1++, yy++)
                                    for (int xx = Math.Max(0, x - 1), x1 = xx - x + 1; xx <= Math.Min(x + 1, xMax); x1++, xx++)
                                        voxVal = Math.Min(voxVal, voxelDist[x1, y1, z1] + input.GetVoxel(xx, yy, zz));
                            input.SetVoxel(x, y, z, voxVal);
                        }
                    }
        }

        /// <summary>
        /// Writes two files. fileName.ids holds raw 16-bit voxels, low byte first, slice by slice
        /// with x fastest, then y, then z. fileName.ics is a tab-separated text header describing
        /// that layout, the voxel sizes and ImagePositionPatient. Any existing file is deleted
        /// first, because OpenWrite does not truncate and would otherwise leave old trailing bytes.
        /// </summary>
        public virtual void WriteIdsImage(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;
            int tNrOfVoxelsX = im.NrOfVoxelsX, tNrOfVoxelsY = im.NrOfVoxelsY, tNrOfVoxelsZ = im.NrOfVoxelsZ;
            double tVoxelSizeX = im.VoxelSizeX, tVoxelSizeY = im.VoxelSizeY, tVoxelSizeZ = im.VoxelSizeZ;

            // One slice buffer, two bytes per voxel, filled and written once per z.
            byte[] pix8 = new byte[2 * tNrOfVoxelsX * tNrOfVoxelsY];
            using (bw)
            for (int s = 0; s < tNrOfVoxelsZ; s++)
            {
                int c = 0;
                for (int yi = 0; yi < tNrOfVoxelsY; yi++)
                    for (int xi = 0; xi < tNrOfVoxelsX; xi++)
                    {
                        int val = im.GetVoxel(xi, yi, s);
                        // Low byte, then high byte; for example, 1000 is written as 232, 3.
                        pix8[c] = (byte)(val % 256);
                        pix8[c + 1] = (byte)(val / 256);
                        c += 2;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            using StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            // The header opens with a line holding a single tab, then ics_version. The 'layout
            // sizes' line gives the bits per sample followed by the x, y and z counts, in the
            // order the loop above wrote the data.
            icsOut.WriteLine("	");
            icsOut.WriteLine("ics_version	1.0");
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	4");
            icsOut.WriteLine("layout	order	bits	x	y	z");
            icsOut.WriteLine("layout	sizes	16	" + tNrOfVoxelsX.ToString() + "	" + tNrOfVoxelsY.ToString() + "	" + tNrOfVoxelsZ.ToString());
            icsOut.WriteLine("layout	coordinates	video");
            icsOut.WriteLine("layout	significant_bits	12");
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	byte_order	1	2");
            icsOut.WriteLine("representation	SCIL_TYPE	g3d");
            // Voxel sizes use default double formatting, and ImagePositionPatient uses three
            // decimals. Both go through culture_en_US, so the decimal separator is '.' whatever
            // the machine's culture.
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeX.ToString(culture_en_US) + "	" + tVoxelSizeY.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US));
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");
            DoublePoint3D ippr = this.ImagePositionPatient;
            icsOut.WriteLine("parameter	ImagePositionPatient	1	" + ippr.x.ToString("0.000", culture_en_US) + "	" + ippr.y.ToString("0.000", culture_en_US) + "	" + ippr.z.ToString("0.000", culture_en_US));
            icsOut.Close();
        }
        /// <summary>
        /// Same files and header as WriteIdsImage, but the rows in each slice are written from the
        /// last y to the first. The first row in the file is y = N - 1, while the header still
        /// declares x, y, z sizes.
        /// </summary>
        public virtual void WriteIdsImageInvertedY(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;
            int tNrOfVoxelsX = im.NrOfVoxelsX, tNrOfVoxelsY = im.NrOfVoxelsY, tNrOfVoxelsZ = im.NrOfVoxelsZ;
            double tVoxelSizeX = im.VoxelSizeX, tVoxelSizeY = im.VoxelSizeY, tVoxelSizeZ = im.VoxelSizeZ;

            // Slice buffer of x by y 16-bit samples, reused for every z.
            byte[] pix8 = new byte[2 * tNrOfVoxelsX * tNrOfVoxelsY];
            for (int s = 0; s < tNrOfVoxelsZ; s++)
            {
                int c = 0;
                for (int yi = tNrOfVoxelsY - 1; yi >= 0; yi--)
                    for (int xi = 0; xi < tNrOfVoxelsX; xi++)
                    {
                        int val = im.GetVoxel(xi, yi, s);
                        pix8[c] = (byte)(val % 256);
                        pix8[c + 1] = (byte)(val / 256);
                        c += 2;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            icsOut.WriteLine("	");
            icsOut.WriteLine("ics_version	1.0");
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	4");
            icsOut.WriteLine("layout	order	bits	x	y	z");
            icsOut.WriteLine("layout	sizes	16	" + tNrOfVoxelsX.ToString() + "	" + tNrOfVoxelsY.ToString() + "	" + tNrOfVoxelsZ.ToString());
            icsOut.WriteLine("layout	coordinates	video");
            icsOut.WriteLine("layout	significant_bits	12");
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	byte_order	1	2");
            icsOut.WriteLine("representation	SCIL_TYPE	g3d");
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeX.ToString(culture_en_US) + "	" + tVoxelSizeY.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US));
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");
            DoublePoint3D ippr = this.ImagePositionPatient;
            icsOut.WriteLine("parameter	ImagePositionPatient	1	" + ippr.x.ToString("0.000", culture_en_US) + "	" + ippr.y.ToString("0.000", culture_en_US) + "	" + ippr.z.ToString("0.000", culture_en_US));
            icsOut.Close();
        }
        /// <summary>
        /// Writes coronal slices. The file's slice index is y, each slice holds rows of z from the
        /// last z to the first, and x runs fastest. The header therefore lists sizes and scales in
        /// x, z, y order, while ImagePositionPatient is written unchanged.
        /// </summary>
        public virtual void WriteIdsImageCoronalInvertedZ(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;
            int tNrOfVoxelsX = im.NrOfVoxelsX, tNrOfVoxelsY = im.NrOfVoxelsY, tNrOfVoxelsZ = im.NrOfVoxelsZ;
            double tVoxelSizeX = im.VoxelSizeX, tVoxelSizeY = im.VoxelSizeY, tVoxelSizeZ = im.VoxelSizeZ;

            // Buffer for one coronal slice: x by z samples of two bytes.
            byte[] pix8 = new byte[2 * tNrOfVoxelsX * tNrOfVoxelsZ];
            for (int s = 0; s < tNrOfVoxelsY; s++)
            {
                int c = 0;
                for (int zi = 0; zi < tNrOfVoxelsZ; zi++)
                    for (int xi = 0; xi < tNrOfVoxelsX; xi++)
                    {
                        // zi = 0 reads z = N - 1, so the first row of each coronal slice is the
                        // last z layer.
                        int val = im.GetVoxel(xi, s, tNrOfVoxelsZ - 1 - zi);
                        pix8[c] = (byte)(val % 256);
                        pix8[c + 1] = (byte)(val / 256);
                        c += 2;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            icsOut.WriteLine("	");//0
            icsOut.WriteLine("ics_version	1.0");//p1
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	4"); //2
            icsOut.WriteLine("layout	order	bits	x	y	z");//3
            // The sizes follow the written order (x, then z, then y), not the volume's own axes.
            icsOut.WriteLine("layout	sizes	16	" + tNrOfVoxelsX.ToString() + "	" + tNrOfVoxelsZ.ToString() + "	" + tNrOfVoxelsY.ToString());//4
            icsOut.WriteLine("layout	coordinates	video");//5
            icsOut.WriteLine("layout	significant_bits	12");
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	byte_order	1	2");//10
            icsOut.WriteLine("representation	SCIL_TYPE	g3d");
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeX.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US) + "	" + tVoxelSizeY.ToString(culture_en_US));//12
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");//13
            DoublePoint3D ippr = this.ImagePositionPatient;
            icsOut.WriteLine("parameter	ImagePositionPatient	1	" + ippr.x.ToString("0.000", culture_en_US) + "	" + ippr.y.ToString("0.000", culture_en_US) + "	" + ippr.z.ToString("0.000", culture_en_US));
            icsOut.Close();
        }
        /// <summary>
        /// Writes sagittal slices. The file's slice index is x, each slice holds rows of z in
        /// increasing order, and y runs fastest. The header lists sizes and scales in y, z, x
        /// order.
        /// </summary>
        public virtual void WriteIdsImageSagittal(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;
            int tNrOfVoxelsX = im.NrOfVoxelsX, tNrOfVoxelsY = im.NrOfVoxelsY, tNrOfVoxelsZ = im.NrOfVoxelsZ;
            double tVoxelSizeX = im.VoxelSizeX, tVoxelSizeY = im.VoxelSizeY, tVoxelSizeZ = im.VoxelSizeZ;

            // Buffer for one sagittal slice: y by z samples of two bytes.
            byte[] pix8 = new byte[2 * tNrOfVoxelsY * tNrOfVoxelsZ];
            for (int s = 0; s < tNrOfVoxelsX; s++)
            {
                int c = 0;
                for (int zi = 0; zi < tNrOfVoxelsZ; zi++)
                    for (int yi = 0; yi < tNrOfVoxelsY; yi++)
                    {
                        // s is the x index of the slice, while zi and yi walk the rows and columns
                        // inside it.
                        int val = im.GetVoxel(s, yi, zi);
                        pix8[c] = (byte)(val % 256);
                        pix8[c + 1] = (byte)(val / 256);
                        c += 2;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            icsOut.WriteLine("	");//0
            icsOut.WriteLine("ics_version	1.0");//p1
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	4"); //2
            icsOut.WriteLine("layout	order	bits	x	y	z");//3
            icsOut.WriteLine("layout	sizes	16	" + tNrOfVoxelsY.ToString() + "	" + tNrOfVoxelsZ.ToString() + "	" + tNrOfVoxelsX.ToString());//4
            icsOut.WriteLine("layout	coordinates	video");//5
            icsOut.WriteLine("layout	significant_bits	12");
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	byte_order	1	2");//10
            icsOut.WriteLine("representation	SCIL_TYPE	g3d");
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeY.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US) + "	" + tVoxelSizeX.ToString(culture_en_US));//12
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");//13
            DoublePoint3D ippr = this.ImagePositionPatient;
            icsOut.WriteLine("parameter	ImagePositionPatient	1	" + ippr.x.ToString("0.000", culture_en_US) + "	" + ippr.y.ToString("0.000", culture_en_US) + "	" + ippr.z.ToString("0.000", culture_en_US));
            icsOut.Close();
        }
        /// <summary>
        /// Same sagittal layout as WriteIdsImageSagittal, except that rows in each slice run from
        /// the last z to the first.
        /// </summary>
        public virtual void WriteIdsImageSagittalInvertedZ(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;
            int tNrOfVoxelsX = im.NrOfVoxelsX, tNrOfVoxelsY = im.NrOfVoxelsY, tNrOfVoxelsZ = im.NrOfVoxelsZ;
            double tVoxelSizeX = im.VoxelSizeX, tVoxelSizeY = im.VoxelSizeY, tVoxelSizeZ = im.VoxelSizeZ;

            byte[] pix8 = new byte[2 * tNrOfVoxelsY * tNrOfVoxelsZ];
            for (int s = 0; s < tNrOfVoxelsX; s++)
            {
                int c = 0;
                for (int zi = 0; zi < tNrOfVoxelsZ; zi++)
                    for (int yi = 0; yi < tNrOfVoxelsY; yi++)
                    {
                        // zi = 0 reads z = N - 1, which reverses the z direction inside each
                        // sagittal slice.
                        int val = im.GetVoxel(s, yi, tNrOfVoxelsZ - 1 - zi);
                        pix8[c] = (byte)(val % 256);
                        pix8[c + 1] = (byte)(val / 256);
                        c += 2;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            icsOut.WriteLine("	");//0
            icsOut.WriteLine("ics_version	1.0");//p1
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	4"); //2
            icsOut.WriteLine("layout	order	bits	x	y	z");//3
            icsOut.WriteLine("layout	sizes	16	" + tNrOfVoxelsY.ToString() + "	" + tNrOfVoxelsZ.ToString() + "	" + tNrOfVoxelsX.ToString());//4
            icsOut.WriteLine("layout	coordinates	video");//5
            icsOut.WriteLine("layout	significant_bits	12");
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	byte_order	1	2");//10
            icsOut.WriteLine("representation	SCIL_TYPE	g3d");
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeY.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US) + "	" + tVoxelSizeX.ToString(culture_en_US));//12
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");//13
            DoublePoint3D ippr = this.ImagePositionPatient;
            icsOut.WriteLine("parameter	ImagePositionPatient	1	" + ippr.x.ToString("0.000", culture_en_US) + "	" + ippr.y.ToString("0.000", culture_en_US) + "	" + ippr.z.ToString("0.000", culture_en_US));
            icsOut.Close();
        }
        /// <summary>
        /// Writes one byte per voxel in x, y, z order, with values above 255 clipped to 255. The
        /// header declares 8 bits and 3 layout parameters. It has no significant_bits or byte_order
        /// lines and no ImagePositionPatient.
        /// </summary>
        public virtual void WriteIdsImage8bit(String fileName)
        {
            // delete the files
            System.IO.FileInfo fi1 = new FileInfo(fileName + ".ids");
            if (fi1.Exists) fi1.Delete();
            BinaryWriter bw;
            try
            {
                bw = new BinaryWriter(fi1.OpenWrite());
            }
            catch
            {
                throw;
            }
            ImageRW im = this;
            if (this == null) return;


            int tNrOfVoxelsX = NrOfVoxelsX, tNrOfVoxelsY = NrOfVoxelsY, tNrOfVoxelsZ = NrOfVoxelsZ;
            double tVoxelSizeX = VoxelSizeX, tVoxelSizeY = VoxelSizeY, tVoxelSizeZ = VoxelSizeZ;

            // One byte per voxel for a single slice, reused for every z.
            byte[] pix8 = new byte[NrOfVoxelsX * NrOfVoxelsY];
            for (int s = 0; s < tNrOfVoxelsZ; s++)
            {
                int c = 0;
                for (int yi = 0; yi < tNrOfVoxelsY; yi++)
                    for (int xi = 0; xi < tNrOfVoxelsX; xi++)
                    {
                        int val = im.GetVoxel(xi, yi, s);
                        pix8[c] = (byte)Math.Min(255, val);
                        c++;
                    }
                bw.Write(pix8);
            }
            bw.Close();
            fi1 = new FileInfo(fileName + ".ics");
            if (fi1.Exists) fi1.Delete();
            StreamWriter icsOut = new StreamWriter(fi1.OpenWrite());

            icsOut.WriteLine("	");//0
            icsOut.WriteLine("ics_version	1.0");//p1
            icsOut.WriteLine("filename	unknown");
            icsOut.WriteLine("layout	parameters	3"); //2
            icsOut.WriteLine("layout	order	bits	x	y	z");//3
            icsOut.WriteLine("layout	sizes	8	" + tNrOfVoxelsX.ToString() + "	" + tNrOfVoxelsY.ToString() + "	" + tNrOfVoxelsZ.ToString());//4
            icsOut.WriteLine("layout	coordinates	video");//5
            icsOut.WriteLine("representation	format	integer");
            icsOut.WriteLine("representation	sign	unsigned");
            icsOut.WriteLine("representation	compression	uncompressed");
            icsOut.WriteLine("representation	SCIL_TYPE	l3d");
            icsOut.WriteLine("parameter	scale	1	" + tVoxelSizeX.ToString(culture_en_US) + "	" + tVoxelSizeY.ToString(culture_en_US) + "	" + tVoxelSizeZ.ToString(culture_en_US));//12
            icsOut.WriteLine("parameter	units	relative	mm	mm	mm");//13
            icsOut.Close();
        }

        /// <summary>
        /// Shared static culture used for every number in the IDS headers, so decimals use '.'
        /// regardless of the machine's culture.
        /// </summary>
        public static System.Globalization.CultureInfo culture_en_US = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Sets every voxel to 0 through SetVoxel, one call per voxel, over the full dimensions
        /// rather than the valid extents.
        /// </summary>
        public virtual void Clear()
        {
            for (int s = 0; s < NrOfVoxelsZ; s++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        SetVoxel(x, y, s, 0);
        }
        /// <summary>
        /// Creates a 16-bit slice volume shaped like this one via ImageVolumeUtilities and copies
        /// voxels through the (z, y, x) indexers. Intercept is assigned explicitly afterwards. Any
        /// other property of the copy is whatever newImageSlices16LikeThis sets.
        /// </summary>
        public virtual IImageVolume16bitSlices Copy()
        {
            IImageVolume16bitSlices nim = ImageVolumeUtilities.newImageSlices16LikeThis(this);
            for (int s = 0; s < NrOfVoxelsZ; s++)
                for (int y = 0; y < NrOfVoxelsY; y++)
                    for (int x = 0; x < NrOfVoxelsX; x++)
                        nim[s, y, x] = this[s, y, x];
            nim.Intercept = this.Intercept;
            return nim;
        }

        /// <summary>
        /// Renders slice sliceNr to a 24bpp bitmap. Grey 128 sits at level, and values window / 2
        /// below or above level map to 1 and 255, clamped. Integer arithmetic: level 40, window 400
        /// and a voxel of 140 give 128 + 127 * 100 / 200 = 191. window must be at least 2, or
        /// window / 2 is 0 and the integer division throws.
        /// </summary>
        public unsafe System.Drawing.Bitmap toBitmap(int sliceNr, int level, int window)
        {
            ImageRW input = this;
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(NrOfVoxelsX, NrOfVoxelsY);

            // LockBits exposes the pixel memory so the unsafe pointer can write it directly. The
            // bitmap must stay locked until UnlockBits below.
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // 24bpp format

            byte* scan0 = (byte*)(void*)bitmapData.Scan0;

            for (int j = 0; j < bitmapData.Height; ++j)
            {
                for (int i = 0; i < bitmapData.Width; ++i)
                {
                    int val = 128 + (127 * (input[sliceNr, j, i] - level)) / (window / 2);
                    if (val < 0) val = 0; else if (val > 255) val = 255;
                    byte bval = (byte)val;
                    // The same grey is written to all three colour bytes of the pixel.
                    scan0[0] = bval;
                    scan0[1] = bval;
                    scan0[2] = bval;
                    scan0 += 3;
                }
                // Skips the row padding. GDI+ rows are padded to 4 bytes, so the stride can exceed
                // width * 3; for example, a width of 5 needs 15 bytes and has a stride of 16.
                scan0 += bitmapData.Stride - bitmapData.Width * 3;
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }
        /// <summary>
        /// Renders slice sliceNr to a Bgr32 BitmapSource. The width is rounded up to a multiple of
        /// 4, and the extra columns read no voxel: they show the grey that value 0 gets under the
        /// window.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSource(int sliceNr, int level, int window)
        {
            ImageRW input = this;

            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            int width = input.NrOfVoxelsX;
            int height = input.NrOfVoxelsY;
            // Stride obtains 32-bit (DWORD) aligned memory lengths for the pixel data.
            if (width % 4 != 0) width += 4 - width % 4;
            int stride = (width * pf.BitsPerPixel + 7) / 8;
            int bytesPerPixel = stride / width;
            byte[] pixels = new byte[stride * height];


            // window / 2 is integer division before the conversion to double. For example, level
            // 40 and window 401 give wmin = -160. Values map linearly from wmin to 0 and from wmin
            // + window to 255.
            double wmin = level - (window) / 2;
            double normF = 1.0 / window;

            for (int yi = 0; yi < height; yi++)
            {
                for (int xi = 0; xi < width; xi++)
                {
                    double val = 0;
                    if (xi < input.nrOfVoxelsX) val = input[sliceNr, yi, xi];
                    val = normF * (val - wmin);
                    if (val < 0) val = 0; else if (val > 1.0) val = 1.0;
                    val *= 255;
                    int pos = xi * bytesPerPixel + yi * stride;
                    // The cast truncates, so a normalised 0.5 becomes 127, not 128.
                    byte bval = (byte)val;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    // Bgr32 has a fourth, unused byte per pixel; it is set to 255.
                    pixels[pos] = 255;
                }
            }
            // 96 dpi on both axes and no palette, since Bgr32 needs none.
            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, pf, null, pixels, stride);
        }
        /// <summary>
        /// Resamples slice sliceNr so that output pixels are VoxelSizeX wide in both directions.
        /// For example, 256 x 128 voxels of 0.5 x 1.0 mm give a 256 x 256 image. Rows are flipped
        /// so the first output row shows the last y. Sampling uses the bilinear (int, double,
        /// double) indexer regardless of interpolationMode.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSourceScaled(int sliceNr, int level, int window)
        {
            ImageRW input = this;

            double scaleToX = input.VoxelSizeX;
            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            int width = (int)Math.Round(input.NrOfVoxelsX * input.VoxelSizeX / scaleToX);
            int height = (int)Math.Round(input.NrOfVoxelsY * input.VoxelSizeY / scaleToX);
            // With 32 bits per pixel the stride is width * 4, so no extra alignment step is
            // needed.
            int stride = (width * pf.BitsPerPixel + 7) / 8;
            int bytesPerPixel = stride / width;
            byte[] pixels = new byte[stride * height];


            double wmin = level - (window) / 2;
            double normF = 1.0 / window;

            for (int yi = 0; yi < height; yi++)
            {
                // Maps output rows 0 to height - 1 onto 0 to NrOfVoxelsY - 1 so that both ends
                // align. For example, with height 256 and 128 voxels, row 255 maps to 127 and is
                // then flipped to 0.
                double yy = (double)yi / (height - 1.0) * (input.NrOfVoxelsY - 1.0);
                yy = input.NrOfVoxelsY - 1.0 - yy;
                for (int xi = 0; xi < width; xi++)
                {
                    // Columns are stretched the same way, end to end across 0 to NrOfVoxelsX - 1.
                    double xx = (double)xi / (width - 1.0) * (input.NrOfVoxelsX - 1.0);
                    double val = input[sliceNr, yy, xx];

                    val = normF * (val - wmin);
                    if (val < 0) val = 0; else if (val > 1.0) val = 1.0;
                    val *= 255;
                    int pos = xi * bytesPerPixel + yi * stride;
                    byte bval = (byte)val;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = 255;
                }
            }
            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, pf, null, pixels, stride);
        }

        /// <summary>
        /// Renders the plane x = xSliceNr with y across and z down, flipped so the last z is on
        /// top. Output pixels are VoxelSizeY wide in both directions. Sampling goes through the
        /// (double, double, double) indexer, so interpolationMode applies.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource toBitmapSourceScaledSagittal(int xSliceNr, int level, int window)
        {
            ImageRW input = this;

            double scaleToX = input.VoxelSizeY;
            System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Bgr32;
            int width = (int)Math.Round(input.NrOfVoxelsY * input.VoxelSizeY / scaleToX);
            int height = (int)Math.Round(input.NrOfVoxelsZ * input.VoxelSizeZ / scaleToX);
            int stride = (width * pf.BitsPerPixel + 7) / 8;
            int bytesPerPixel = stride / width;
            byte[] pixels = new byte[stride * height];


            double wmin = level - (window) / 2;
            double normF = 1.0 / window;

            for (int yi = 0; yi < height; yi++)
            {
                double yy = (double)yi / (height - 1.0) * (input.NrOfVoxelsZ - 1.0);
                yy = input.NrOfVoxelsZ - 1.0 - yy;
                for (int xi = 0; xi < width; xi++)
                {
                    double xx = (double)xi / (width - 1.0) * (input.NrOfVoxelsY - 1.0);
                    // Arguments are in (z, y, x) order: yy is the flipped z row, xx the y column,
                    // and xSliceNr the fixed x.
                    double val = input[yy, xx, (double)xSliceNr];

                    val = normF * (val - wmin);
                    if (val < 0) val = 0; else if (val > 1.0) val = 1.0;
                    val *= 255;
                    int pos = xi * bytesPerPixel + yi * stride;
                    byte bval = (byte)val;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = bval; pos++;
                    pixels[pos] = 255;
                }
            }
            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, pf, null, pixels, stride);
        }
        #endregion
        #region Kernel operations
        /// <summary>
        /// Mean-shift over the 26-neighbourhood. Each step averages the positions and values of the
        /// voxels in the window whose value lies within wDynamic / 2 of the current value, then
        /// moves to the rounded mean. It stops when neither position nor value changes, when no
        /// voxel qualifies, or after maxIter steps. Returns the last mean value, or the starting
        /// voxel's value if maxIter &lt;= 0 or wDynamic &lt;= 0.
        /// </summary>
        public int meanShiftFilter26(IntPoint3D p, double wDynamic, int maxIter)
        {
            double voxValDist = wDynamic / 2;
            IntPoint3D oldPos = p;
            int oldVoxVal = this[p];
            for (int i = 0; i < maxIter; i++)
            {
                DoublePoint3D newPos = new DoublePoint3D();
                double newVoxVal = 0;
                double voxNr = 0;
                // The loop counters are doubles, so this[zi, yi, xi] resolves to the double
                // indexer and goes through interpolationMode even at whole-voxel positions. The
                // window is clipped at the volume borders.
                for (double zi = Math.Max(0, oldPos.z - 1); zi <= Math.Min(NrOfVoxelsZ - 1, oldPos.z + 1); zi++)
                    for (double yi = Math.Max(0, oldPos.y - 1); yi <= Math.Min(NrOfVoxelsY - 1, oldPos.y + 1); yi++)
                        for (double xi = Math.Max(0, oldPos.x - 1); xi <= Math.Min(NrOfVoxelsX - 1, oldPos.x + 1); xi++)
                        {
                            int voxVal = this[zi, yi, xi];
                            // The comparison uses the current mean value, not the voxel at the
                            // current position. After the first step the centre voxel may
                            // therefore fall outside the band.
                            if (Math.Abs(voxVal - oldVoxVal) < voxValDist)
                            {
                                voxNr++;
                                newPos.x += xi;
                                newPos.y += yi;
                                newPos.z += zi;
                                newVoxVal += voxVal;
                            }
                        }
                if (voxNr <= 0) break;
                IntPoint3D oldPos2 = oldPos;
                int oldVoxVal2 = oldVoxVal;
                // Math.Round rounds halves to even for both the new value and the new position.
                // For example, a mean x of 4.5 moves to 4.
                oldVoxVal = (int)Math.Round(newVoxVal / voxNr);
                oldPos.x = (int)Math.Round(newPos.x / voxNr);
                oldPos.y = (int)Math.Round(newPos.y / voxNr);
                oldPos.z = (int)Math.Round(newPos.z / voxNr);
                if (oldVoxVal == oldVoxVal2 && oldPos.x == oldPos2.x && oldPos.y == oldPos2.y && oldPos.z == oldPos2.z)
                    break;
            }
            return oldVoxVal;
        }
        #endregion
    }
}
