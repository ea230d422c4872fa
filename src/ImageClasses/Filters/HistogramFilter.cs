/*
 * Computes, for one coronal slice of a 16-bit volume, one value per square patch taken from that
 * patch's intensity histogram: either a quantile or the dominant mode. fillHistImCoronal counts
 * each slice voxel into a float volume whose x and y are patch indices and whose z is the value
 * offset from minVal, then Gaussian-smooths it across patches. quantileFromHist or
 * dominantModeFromHist then reduces each patch histogram to one value in resultSliceSub. A filter
 * call must come first, since it stores the image, slice number, value range, patch size and
 * axialMode that the three getters read.
 */
using System;
using ImageClasses;
using Geometry;


namespace ImageClasses.Filters
{
    public class HistogramFilter
    {
        Interfaces.IImageVolume16bitSlices inIm;
        /// <summary>
        /// Histogram volume indexed [value - minVal, patch row, patch column]; it is kept between
        /// calls and reused while its size still fits.
        /// </summary>
        ImageRWfloat histImSub;
        /// <summary>
        /// resultSliceSub holds one value per patch; resultSlice is the full-size buffer that
        /// getResultSlice and getOriginalSlice both fill and return, so a later call overwrites
        /// what an earlier one returned.
        /// </summary>
        ImageRWslices16 resultSliceSub, resultSlice;
        /// <summary>
        /// axialMode picks which input axes map to patch coordinates; fillHistImCoronal sets it to
        /// 1, where the slice lies at y = sliceNr and spans z and x.
        /// </summary>
        int sliceNr, axialMode, minVal, maxVal, patchSize;

        public void filterMedianCoronal(Interfaces.IImageVolume16bitSlices image, int ySlice, int minVal, int maxVal,
            int patchSize, double quantile)
        {
            // Squeezing clamps out-of-range voxels into the first or last bin, so every voxel of a
            // patch counts toward the quantile.
            bool squeezeValues = true;
            fillHistImCoronal(image, ySlice, minVal, maxVal, patchSize, squeezeValues);
            quantileFromHist(quantile);
        }
        public void filterDominantModeCoronal(Interfaces.IImageVolume16bitSlices image, int ySlice, int minVal, int maxVal,
           int patchSize, int histSmoothWidth)
        {
            // Without squeezing, voxels outside [minVal, maxVal) are left out, so the end-bin
            // checks in dominantModeFromHist see only in-range values.
            bool squeezeValues = false;
            fillHistImCoronal(image, ySlice, minVal, maxVal, patchSize, squeezeValues);
            dominantModeFromHist(histSmoothWidth);
        }

        void fillHistImCoronal(Interfaces.IImageVolume16bitSlices image, int ySlice, int minVal, int maxVal,
            int patchSize, bool squeezeValues)
        {
            // Rounds the patch count up so a partial patch at the edge gets its own cell; e.g. 100
            // voxels with patchSize 16 gives 6, and 96 < 100 raises it to 7.
            int nxs = image.NrOfVoxelsX / patchSize;
            if (nxs * patchSize < image.NrOfVoxelsX)
                nxs++;
            int nzs = image.NrOfVoxelsZ / patchSize;
            if (nzs * patchSize < image.NrOfVoxelsZ)
                nzs++;
            // One bin per integer value in [minVal, maxVal); e.g. minVal 0 and maxVal 4096 give
            // 4096 bins.
            int nvs = maxVal - minVal;

            // Reallocates only when the patch grid or bin count changed; otherwise the old
            // histogram is zeroed so counts from an earlier call do not add up.
            if (histImSub == null || histImSub.NrOfVoxelsX != nxs || histImSub.NrOfVoxelsY != nzs || histImSub.NrOfVoxelsZ != nvs)
            {
                histImSub = new ImageRWfloatSlices(nxs, nzs, nvs, image.VoxelSizeX * patchSize, image.VoxelSizeZ * patchSize, 1.0);
                resultSliceSub = new ImageRWslices16(nxs, nzs, 1, image.VoxelSizeX * patchSize, image.VoxelSizeZ * patchSize, 1.0, false);
            }
            else
            {
                for (int z = 0; z < histImSub.NrOfVoxelsZ; z++)
                    for (int y = 0; y < histImSub.NrOfVoxelsY; y++)
                        for (int x = 0; x < histImSub.NrOfVoxelsX; x++)
                            histImSub[z, y, x] = 0;
            }
            // Set before the result is read at fractional patch coordinates in getResultVal and
            // getResultSlice.
            resultSliceSub.interpolationMode = InterpolationType.trilinear;

            this.patchSize = patchSize;
            inIm = image;
            sliceNr = ySlice;
            axialMode = 1;
            this.minVal = minVal; this.maxVal = maxVal;

            if (squeezeValues)
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    int zs = z / patchSize;
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        // Clamp example: minVal 100, maxVal 200 and a voxel of 250 give 199, which
                        // lands in bin 99.
                        int v = Math.Max(minVal, Math.Min(maxVal - 1, image[z, ySlice, x]));
                        int xs = x / patchSize;
                        // Integer division maps each voxel to its patch; e.g. patchSize 16 and x
                        // 37 give patch column 2.
                        histImSub[v - minVal, zs, xs]++;
                    }
                }
            }
            else
            {
                for (int z = 0; z < image.NrOfVoxelsZ; z++)
                {
                    int zs = z / patchSize;
                    for (int x = 0; x < image.NrOfVoxelsX; x++)
                    {
                        int v = image[z, ySlice, x];
                        if (v >= minVal && v < maxVal)
                        {
                            int xs = x / patchSize;
                            histImSub[v - minVal, zs, xs]++;
                        }
                    }
                }
            }

            // Sigma is four patch widths along both patch axes and zero along the value axis, so
            // each bin blends with the same bin of neighbouring patches but not with adjacent
            // values; the zero boundary treats patches beyond the edge as empty.
            double smoothFactor = 4;
            DoublePoint3D pSigSub = new DoublePoint3D(smoothFactor * histImSub.VoxelSizeX, smoothFactor * histImSub.VoxelSizeY, 0);
            GaussFilter gf = new GaussFilter();
            gf.smoothInPlaceXY(histImSub, pSigSub, BoundaryType.zero);
        }

        /// <summary>
        /// For each patch, walks the bins until the running sum reaches quantile times the total;
        /// e.g. quantile 0.5 and bins [1, 2, 1] give a target of 2, the sum reaches 3 at bin 1, and
        /// the result is minVal + 1.
        /// </summary>
        void quantileFromHist(double quantile)
        {
            int nv = histImSub.NrOfVoxelsZ;
            for (int zs = 0; zs < histImSub.NrOfVoxelsY; zs++)
                for (int xs = 0; xs < histImSub.NrOfVoxelsX; xs++)
                {
                    float sum = 0;
                    for (int v = 0; v < nv; v++)
                        sum += histImSub[v, zs, xs];
                    float vhalf = (float)quantile * sum;
                    int v0 = 0;
                    if (sum > 0)
                    {
                        sum = 0;
                        for (; v0 < nv && sum < vhalf; v0++)
                            sum += histImSub[v0, zs, xs];
                    }
                    // v0 ends one past the bin where the target was reached, hence the -1; an
                    // empty histogram leaves v0 at 0 and yields minVal.
                    resultSliceSub[0, zs, xs] = Math.Max(0, v0 - 1) + minVal;
                }
        }

        /// <summary>
        /// A patch whose first or last bin holds more than half of its total takes that end value;
        /// otherwise it takes the highest interior bin.
        /// </summary>
        void dominantModeFromHist(int histSmoothWidth)
        {
            int nv = histImSub.NrOfVoxelsZ;
            for (int zs = 0; zs < histImSub.NrOfVoxelsY; zs++)
                for (int xs = 0; xs < histImSub.NrOfVoxelsX; xs++)
                {
                    float sum = 0;
                    for (int v = 0; v < nv; v++)
                        sum += histImSub[v, zs, xs];

                    // first catch some obvious cases:
                    if (histImSub[0, zs, xs] > 0.5 * sum)
                        resultSliceSub[0, zs, xs] = minVal;
                    else if (histImSub[nv - 1, zs, xs] > 0.5 * sum)
                        resultSliceSub[0, zs, xs] = maxVal - 1;
                    else
                    {
                        float hMax = 0;
                        int v0 = 0;
                        // Interior bins only; if all of them are zero, v0 stays 0 and the result
                        // is minVal.
                        for (int v = 1; v < nv - 1; v++)
                        {
                            if (histImSub[v, zs, xs] > hMax)
                            {
                                hMax = histImSub[v, zs, xs];
                                v0 = v;
                            }
                        }
                        resultSliceSub[0, zs, xs] = v0 + minVal;
                    }
                }
        }

        /// <summary>
        /// Reads the per-patch result at the point's fractional patch position, e.g. patchSize 16
        /// and p.x 24 give column 1.5; mode 1 uses p.z and p.x, matching the coronal layout of
        /// resultSliceSub.
        /// </summary>
        public int getResultVal(IntPoint3D p)
        {
            if (axialMode == 0)
            {
                double zs = (double)p.y / (double)patchSize;
                double xs = (double)p.x / (double)patchSize;
                return resultSliceSub[0, zs, xs];
            }
            else if (axialMode == 1)
            {
                double zs = (double)p.z / (double)patchSize;
                double xs = (double)p.x / (double)patchSize;
                return resultSliceSub[0, zs, xs];
            }
            else
            {
                double zs = (double)p.z / (double)patchSize;
                double ys = (double)p.y / (double)patchSize;
                return resultSliceSub[0, zs, ys];
            }
        }

        /// <summary>
        /// Expands resultSliceSub to the input's full in-plane size by reading it at each voxel's
        /// fractional patch position; other modes return the buffer unchanged, which is null if it
        /// was never filled.
        /// </summary>
        public ImageRWslices16 getResultSlice()
        {
            if (axialMode == 0)
            {
                if (resultSlice == null || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsY)
                {
                    resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsY, 1, inIm.VoxelSizeX, inIm.VoxelSizeY, 1.0, false);
                }
                for (int yFull = 0; yFull < inIm.NrOfVoxelsY; yFull++)
                {
                    double zs = (double)yFull / (double)patchSize;
                    for (int xFull = 0; xFull < inIm.NrOfVoxelsX; xFull++)
                    {
                        double xs = (double)xFull / (double)patchSize;
                        resultSlice[0, yFull, xFull] = resultSliceSub[0, zs, xs];
                    }
                }
                return resultSlice;
            }
            else if (axialMode == 1)
            {
                if (resultSlice == null || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsZ)
                {
                    resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsZ, 1, inIm.VoxelSizeX, inIm.VoxelSizeZ, 1.0, false);
                }
                for (int zFull = 0; zFull < inIm.NrOfVoxelsZ; zFull++)
                {
                    double zs = (double)zFull / (double)patchSize;
                    for (int xFull = 0; xFull < inIm.NrOfVoxelsX; xFull++)
                    {
                        double xs = (double)xFull / (double)patchSize;
                        // Voxels of the original slice below minVal or above maxVal get that limit
                        // instead of the patch value.
                        if (inIm[zFull, sliceNr, xFull] < minVal)
                            resultSlice[0, zFull, xFull] = minVal;
                        else if (inIm[zFull, sliceNr, xFull] > maxVal)
                            resultSlice[0, zFull, xFull] = maxVal;
                        else
                            resultSlice[0, zFull, xFull] = resultSliceSub[0, zs, xs];
                    }
                }
                return resultSlice;
            }
            else
            {
                return resultSlice;
            }
        }

        /// <summary>
        /// Copies the original slice at sliceNr into the shared resultSlice buffer, replacing any
        /// result slice returned earlier.
        /// </summary>
        public Interfaces.IImageVolume16bitSlices getOriginalSlice()
        {
            if (axialMode == 0)
            {
                if (resultSlice == null || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsY)
                {
                    resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsY, 1, inIm.VoxelSizeX, inIm.VoxelSizeY, 1.0, false);
                }
                for (int y = 0; y < inIm.NrOfVoxelsY; y++)
                {
                    for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                    {
                        resultSlice[0, y, x] = inIm[sliceNr, y, x];
                    }
                }
                return resultSlice;
            }
            else if (axialMode == 1)
            {
                if (resultSlice == null || resultSlice.NrOfVoxelsX != inIm.NrOfVoxelsX || resultSlice.NrOfVoxelsY != inIm.NrOfVoxelsZ)
                {
                    resultSlice = new ImageRWslices16(inIm.NrOfVoxelsX, inIm.NrOfVoxelsZ, 1, inIm.VoxelSizeX, inIm.VoxelSizeZ, 1.0, false);
                }
                for (int z = 0; z < inIm.NrOfVoxelsZ; z++)
                {
                    for (int x = 0; x < inIm.NrOfVoxelsX; x++)
                    {
                        resultSlice[0, z, x] = inIm[z, sliceNr, x];
                    }
                }
                return resultSlice;
            }
            else
            {
                return resultSlice;
            }
        }
    }
}
