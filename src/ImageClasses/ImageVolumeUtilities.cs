using System;
using System.Windows.Media;
using System.Threading.Tasks;
using Interfaces;
using Geometry;

namespace ImageClasses
{
  public static partial class ImageVolumeUtilities
  {
    private const double GaussSupport = 4.0;
    private const double TOL = 0.0000001;

    #region "6.2.6 Sub-sample, Gaussian and binomial filters"

    /// <summary>
    /// Sub-sample image by factor 2 for Image Registration.
    /// Only X and Y are sub-sampled when the slices are much thicker than the in-plane voxel size,
    /// otherwise X, Y and Z are sub-sampled.
    /// </summary>
    /// <param name="image"></param>
    /// imageType=0: result=Binomial(image) input PET image
    /// imageType=1: result=Binomial(image) input MR image
    /// imageType=2, 3: not implemented, returns null
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsampledBinomialIsoImageType(this IImageVolume16bitSlices image, int imageType)
    {
      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      // Slices count as thick when vz exceeds 1.7 times the larger in-plane size. With 1 mm
      // in-plane voxels, 2 mm slices go XY-only and 1.5 mm slices go XYZ.
      if (vz > 1.7 * Math.Max(vx, vy))
        return subsampledBinomialXYimageType(image, imageType);
      else
        return subsampledBinomialXYZimageType(image, imageType);

    }

    /// <summary>
    /// Sub-sample image by factor 2 in X and Y with a binomial filter [1 2 1]/4 for Image Registration.
    /// Note: vs = 2 vx * 2 vy * vz
    /// </summary>
    /// <param name="image"></param>
    /// imageType=0: result=Binomial(image) input PET image
    /// imageType=1: result=Binomial(image) input MR image
    /// imageType=2, 3: not implemented, returns null
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsampledBinomialXYimageType(this IImageVolume16bitSlices image, int imageType)
    {
      DateTime startTime = DateTime.Now;
      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      // Rounds up, so an odd dimension keeps its last voxel: dimX = 5 gives 3.
      int dimXsub = (dimX + 1) / 2;
      int dimYsub = (dimY + 1) / 2;
      int xm = dimX - 1;
      int ym = dimY - 1;

      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;
      int step = 2;

      // Only types 2 and 3 return null; every other value, including 0 and 1, takes the same
      // filter.
      if (imageType == 3)
      {
        Console.WriteLine("** Not implemented after code change **");
        return null;
      }
      if (imageType == 2)
      {
        Console.WriteLine("** Not implemented after code change **");
        return null;
      }

      // subImX holds one plane that is reused for every z, so the z loop must stay sequential.
      IImageVolume16bitSlices subImX = new ImageRWslices16(dimXsub, dimY, 1, vx * step, vy, vz, false);
      IImageVolume16bitSlices subImXY = new ImageRWslices16(dimXsub, dimYsub, dimZ, vx * step, vy * step, vz, false);

      if (dimZ > 100)
      {
        Console.WriteLine("subSampleBinomial ...\n");
        Console.WriteLine("step {0}", step);
        Console.WriteLine("dims {0} {1} {2}", dimX, dimY, dimZ);
        Console.WriteLine("subdims {0} {1} {2}", dimXsub, dimYsub, dimZ);
      }

      for (int z = 0; z < dimZ; z++)
      {
        // filter with [1 2 1]/4 and sub-sample in x
        for (int y = 0; y < dimY; y++)
        {
          int x1 = 0;
          int x = 1;
          while (x1 < dimXsub)
          {
            // Output x1 is centred on input column 2*x1+1. The left tap 2*x1 needs no clamp
            // because dimXsub rounds up, while the right taps are clamped to xm. For dimX = 4 the
            // second output reads columns 2, 3, 3. Division by 4 truncates.
            subImX[0, y, x1] = (image[z, y, x - 1] + 2 * image[z, y, Math.Min(xm, x)] + image[z, y, Math.Min(xm, x + 1)]) / 4;
            x1++;
            x += step;
          }
        }

        // filter with [1 2 1]/4 and sub-sample in y
        for (int x1 = 0; x1 < dimXsub; x1++)
        {
          int yy = 0;
          int y1 = 1;
          while (yy < dimYsub)
          {
            subImXY[z, yy, x1] = (subImX[0, y1 - 1, x1] + 2 * subImX[0, Math.Min(ym, y1), x1] + subImX[0, Math.Min(ym, y1 + 1), x1]) / 4;
            yy++;
            y1 += step;
          }
        }
      } // end for z

      if (image is ImageRW && subImXY is ImageRW)
      {
        ((subImXY as ImageRW).origin)
          = new Geometry.IntPoint3D(((image as ImageRW).origin).x / 2,
              ((image as ImageRW).origin).y / 2, ((image as ImageRW).origin).z);

        ((subImXY as ImageRW).originMM)
         = new DoublePoint3D(((image as ImageRW).originMM).x,
              ((image as ImageRW).originMM).y, ((image as ImageRW).originMM).z);
      }

      if (dimZ > 100)
      {
        Console.WriteLine("resulting dim {0} {1} {2}", subImXY.NrOfVoxelsX, subImXY.NrOfVoxelsY, subImXY.NrOfVoxelsZ);
        Console.WriteLine("resulting spacing {0} {1} {2}", subImXY.VoxelSizeX, subImXY.VoxelSizeY, subImXY.VoxelSizeZ);
        TimeSpan lapsedTime = DateTime.Now - startTime;
        Console.WriteLine("subImXY done lapsedTime " + lapsedTime);
      }
      return subImXY;
    }


    /// <summary>
    /// Sub-sample image by factor 2 both in XY and Z in images for Image Registration.
    /// Note: vs = 2 vx * 2 vy * 2 vz
    /// </summary>
    /// <param name="image"></param>
    /// imageType=0: result=Binomial(image) input PET image
    /// imageType=1: result=Binomial(image) input MR image
    /// imageType=2, 3: not implemented, returns null
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsampledBinomialXYZimageType(this IImageVolume16bitSlices image, int imageType)
    {
      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;
      int dimXsub = (dimX + 1) / 2;
      int dimYsub = (dimY + 1) / 2;
      int dimZsub = (dimZ + 1) / 2;
      int xm = dimX - 1;
      int ym = dimY - 1;

      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      IImageVolume16bitSlices subImX = null;
      IImageVolume16bitSlices subImb = null;
      IImageVolume16bitSlices subIm = null;

      if (imageType == 3)
      {
        Console.WriteLine("** Not implemented after code change **");
        return null;
      }
      else if (imageType == 2)
      {
        Console.WriteLine("** Not implemented after code change **");
        return null;
      }

      // subImX and subImb are shared across z, so the z loop must stay sequential and run in
      // increasing order.
      subImX = new ImageRWslices16(dimXsub, dimY, 1, vx * 2, vy, vz, false);
      subImb = new ImageRWslices16(dimXsub, dimYsub, 2, vx * 2, vy * 2, vz, false);
      subIm = new ImageRWslices16(dimXsub, dimYsub, dimZsub, vx * 2, vy * 2, vz * 2, false);

      Console.WriteLine("subSampleBinomial ...\n");
      Console.WriteLine(" {0} {1} {2}", dimX, dimY, dimZ);
      Console.WriteLine(" {0} {1} {2}\n", dimXsub, dimYsub, dimZsub);

      int zz = 0;
      for (int z = 0; z < dimZ; z++)
      {
        // low pass and sub-sample in x
        for (int y = 0; y < dimY; y++)
        {
          int x1 = 0;
          int x = 0;
          while (x1 < dimXsub)
          {
            // Box filter [1 1]/2 over column pairs (0,1), (2,3), ...; for odd dimX the last column
            // pairs with itself through the clamp. Integer division truncates.
            subImX[0, y, x1] = (image[z, y, x] + image[z, y, Math.Min(xm, x + 1)]) / 2;
            ++x1;
            x += 2;
          }
        }

        // low pass and sub-sample in y into one of the two buffer planes
        int plane = z % 2;
        for (int x2 = 0; x2 < dimXsub; x2++)
        {
          int y = 0;
          int y2 = 0;
          while (y < dimYsub)
          {
            subImb[plane, y, x2] = (subImX[0, y2, x2] + subImX[0, Math.Min(ym, y2 + 1), x2]) / 2;
            ++y;
            y2 += 2;
          }
        }

        // low pass in z, sample in z; a trailing single plane is replicated
        if ((plane == 1 || z == dimZ - 1) && zz < dimZsub)
        {
          for (int y1 = 0; y1 < dimYsub; y1++)
            for (int x1 = 0; x1 < dimXsub; x1++)
              subIm[zz, y1, x1] = (subImb[0, y1, x1] + subImb[plane, y1, x1]) / 2;
          ++zz;
        }

      } // End work for a single z value

      Console.WriteLine("\n subSampleBinomial ...done\n");
      Console.WriteLine("resulting dim {0} {1} {2}", subIm.NrOfVoxelsX, subIm.NrOfVoxelsY, subIm.NrOfVoxelsZ);
      Console.WriteLine("resulting spacing {0} {1} {2}", subIm.VoxelSizeX, subIm.VoxelSizeY, subIm.VoxelSizeZ);

      return subIm;
    }




    /// <summary>
    /// Sub-sample image by factor 2 both in x and y in subImXY
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsample2XY(this IImageVolume16bitSlices image)
    {
      DateTime startTime = DateTime.Now;

      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      int dimXsub = (dimX + 1) / 2;
      int dimYsub = (dimY + 1) / 2;
      int xm = dimX - 1;
      int ym = dimY - 1;

      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;
      ImageRWslices16 subImXY = new ImageRWslices16(dimXsub, dimYsub, dimZ, vx * 2, vy * 2, vz, false);

      Console.WriteLine("subsample2XYimageType ...\n");

      Parallel.For(0, dimZ,        // Do the work in a parallel for loop
           delegate(int zz)
           {
             ImageRWslices16 subImX = new ImageRWslices16(dimXsub, dimY, 1, vx * 2, vy, vz, false);

             // create subImX sub-sampled in x 
             for (int y = 0; y < dimY; y++)
             {
               int x1 = 0;
               for (int x = 0; x < dimX; x += 2)
               {
                 // Each iteration allocates its own subImX, so parallel z iterations share no
                 // buffer, and each writes only its own plane of subImXY. The cast truncates the
                 // average.
                 subImX[0, y, x1] = (int)(0.5 * (image[zz, y, x] + image[zz, y, Math.Min(xm, x + 1)]));
                 ++x1;
               }
             }

             // create subImXY sub-sampled in y
             for (int x = 0; x < dimXsub; x++)
             {
               int y1 = 0;
               for (int y = 0; y < dimY; y += 2)
               {
                 subImXY[zz, y1, x] = (int)(0.5 * (subImX[0, y, x] + subImX[0, Math.Min(ym, y + 1), x]));
                 ++y1;
               }
             }
           } // End work for a single z value
           );  // End parallel for over all z

      Console.WriteLine("resulting dim {0} {1} {2}", subImXY.NrOfVoxelsX, subImXY.NrOfVoxelsY, subImXY.NrOfVoxelsZ);
      Console.WriteLine("resulting spacing {0} {1} {2}", subImXY.VoxelSizeX, subImXY.VoxelSizeY, subImXY.VoxelSizeZ);
      TimeSpan lapsedTime = DateTime.Now - startTime;
      Console.WriteLine("subsample2XYimageType done lapsedTime " + lapsedTime);
      return subImXY;
    }

    /// <summary>
    ///  Sub-sample image by factor 2 in Z
    ///  Returns A low-pass filterted sub-sample input image subsampled by 2 in Z
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>
    public static IImageVolume16bitSlices subsample2Z(this IImageVolume16bitSlices image)
    {

      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      int dimZsub = ((dimZ + 1) / 2);
      int zm = dimZ - 1;

      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      // create and initialise a sub-sampled and Z-low-pass-filtered image
      IImageVolume16bitSlices subIm = new ImageRWslices16(dimX, dimY, dimZsub, vx, vy, vz * 2, false);

      Console.WriteLine("subsample2Z ...\n");
      Parallel.For(0, dimZsub,        // Do the work in a parallel for loop
            delegate(int zzz)
            {
              int zz = zzz * 2;
              for (int y = 0; y < dimY; y++)
              {
                // get all x-values of 2 consecutive xy-planes 
                // and put in subsample and low-pass filter them
                for (int x = 0; x < dimX; x++)
                {
                  // Output plane zzz averages input planes 2*zzz and 2*zzz+1. For odd dimZ the
                  // last output averages the last plane with itself through the zm clamp.
                  subIm[zzz, y, x] = (int)(0.5 * (image[zz, y, x] + image[Math.Min(zm, zz + 1), y, x]));
                }
              }

            } // End work for a single z value
        );  // End parallel for over all z

      Console.WriteLine("\n subsample2Z ...done\n");
      Console.WriteLine("resulting dim {0} {1} {2}", subIm.NrOfVoxelsX, subIm.NrOfVoxelsY, subIm.NrOfVoxelsZ);
      Console.WriteLine("resulting spacing {0} {1} {2}", subIm.VoxelSizeX, subIm.VoxelSizeY, subIm.VoxelSizeZ);

      return subIm;
    }
    #endregion

    #region "6.2.6 Sub-sample, Gaussian and binomial filters"
    public static IImageVolume8bitSlices subsampledNearestNeighbor8(this IImageVolume8bitSlices image)
    {
      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      int dimXSub = ((dimX + 1) / 2);
      int dimYSub = ((dimY + 1) / 2);
      int dimZSub = ((dimZ + 1) / 2);
      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      // create a nearest neighbour sub-sampled image
      ImageRWslices8 subImXY = new ImageRWslices8(dimXSub, dimYSub, dimZSub, vx * 2, vy * 2, vz * 2);
      for (int z = 0; z < dimZSub; ++z)
      {
        for (int y = 0; y < dimYSub; ++y)
        {
          for (int x = 0; x < dimXSub; ++x)
          {
            // Takes the voxel at even indices without averaging, so label values pass through
            // unchanged. z*2 stays in range because dimZSub rounds up.
            subImXY[z, y, x] = image[z * 2, y * 2, x * 2];
          }
        }
      }
      return subImXY;
    }

    public static IImageVolume8bitSlices subsampledNearestNeighbor8XY(this IImageVolume8bitSlices image)
    {
      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      int dimXSub = (dimX + 1) / 2;
      int dimYSub = (dimY + 1) / 2;

      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      ImageRWslices8 subIm = new ImageRWslices8(dimXSub, dimYSub, dimZ, vx * 2, vy * 2, vz);

      Parallel.For(0, dimZ,        // Do the work in a parallel for loop
        delegate(int zz)
        {
          for (int ySub = 0; ySub < dimYSub; ySub++)
            for (int xSub = 0; xSub < dimXSub; xSub++)
              subIm[zz, ySub, xSub] = image[zz, ySub * 2, xSub * 2];
        } // End work for a single z value
      );  // End parallel for over all z

      return subIm;
    }

    public static IImageVolume8bitSlices subsampledNearestNeighbor8Z(this IImageVolume8bitSlices image)
    {
      int dimX = image.NrOfVoxelsX;
      int dimY = image.NrOfVoxelsY;
      int dimZ = image.NrOfVoxelsZ;

      int dimZSub = ((dimZ + 1) / 2);
      double vx = image.VoxelSizeX;
      double vy = image.VoxelSizeY;
      double vz = image.VoxelSizeZ;

      ImageRWslices8 subIm = new ImageRWslices8(dimX, dimY, dimZSub, vx, vy, vz * 2);

      Parallel.For(0, dimZSub,        // Do the work in a parallel for loop
        delegate(int zz)
        {
          for (int y = 0; y < dimY; y++)
            for (int x = 0; x < dimX; x++)
              subIm[zz, y, x] = image[zz * 2, y, x];
        } // End work for a single z value
      );  // End parallel for over all z

      return subIm;
    }

    #endregion
    #region "6.3 Sub-sample nearest neighbor"

    /// <summary>
    /// Resample an input label image to isotropic voxels of size isoRes with nearest neighbour,
    /// for Image Registration.
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>  
    public static IImageVolume8bitSlices subsampleIsoNearestNeighbor8(this IImageVolume8bitSlices image, double isoRes)
    {

      // Output size is the physical extent divided by isoRes, rounded: 10 voxels of 1 mm at isoRes
      // 0.8 give (int)(12.5 + 0.5) = 13.
      int dimXIso = (int)((image.VoxelSizeX * image.NrOfVoxelsX) / isoRes + 0.5);
      int dimYIso = (int)((image.VoxelSizeY * image.NrOfVoxelsY) / isoRes + 0.5);
      int dimZIso = (int)((image.VoxelSizeZ * image.NrOfVoxelsZ) / isoRes + 0.5);

      ImageRWslices8 isoIm = new ImageRWslices8(dimXIso, dimYIso, dimZIso, isoRes, isoRes, isoRes);

      // subsample to isotropic voxels 
      for (int zSub = 0; zSub < dimZIso; zSub++)
      {
        int zi = (int)(((double)zSub * isoRes / image.VoxelSizeZ) + 0.5);
        if (zi < image.NrOfVoxelsZ)
          for (int ySub = 0; ySub < dimYIso; ySub++)
          {
            int yi = (int)(((double)ySub * isoRes / image.VoxelSizeY) + 0.5);
            if (yi < image.NrOfVoxelsY)
              for (int xSub = 0; xSub < dimXIso; xSub++)
              {

                int xi = (int)(((double)xSub * isoRes / image.VoxelSizeX) + 0.5);
                // A source index past the end leaves the output voxel as created. In the example
                // above, xSub = 12 maps to (int)(9.6 + 0.5) = 10 and is skipped.
                if (xi < image.NrOfVoxelsX)
                  isoIm[zSub, ySub, xSub] = image[zi, yi, xi];
              }
          }
      }
      return isoIm;
    }

    public static IImageVolume8bitSlices subsampleIso8_NearestNeighborClamped(this IImageVolume8bitSlices image, double isoRes)
    {

      int dimXIso = (int)Math.Round(image.VoxelSizeX * image.NrOfVoxelsX / isoRes);
      int dimYIso = (int)Math.Round(image.VoxelSizeY * image.NrOfVoxelsY / isoRes);
      int dimZIso = (int)Math.Round(image.VoxelSizeZ * image.NrOfVoxelsZ / isoRes);

      ImageRWslices8 isoIm = new ImageRWslices8(dimXIso, dimYIso, dimZIso, isoRes, isoRes, isoRes);

      // subsample to isotropic voxels
      for (int zSub = 0; zSub < dimZIso; zSub++)
      {
        // Math.Round rounds halves to even by default (2.5 gives 2), unlike the +0.5 in
        // subsampleIsoNearestNeighbor8. An index past the end is clamped to the last voxel, so
        // xSub = 12 in the 10-voxel example reads voxel 9 instead of being skipped.
        int zi = (int)Math.Min(Math.Round((double)zSub * isoRes / image.VoxelSizeZ), image.NrOfVoxelsZ - 1);
        for (int ySub = 0; ySub < dimYIso; ySub++)
        {
          int yi = (int)Math.Min(Math.Round((double)ySub * isoRes / image.VoxelSizeY), image.NrOfVoxelsY - 1);
          for (int xSub = 0; xSub < dimXIso; xSub++)
          {
            int xi = (int)Math.Min(Math.Round((double)xSub * isoRes / image.VoxelSizeX), image.NrOfVoxelsX - 1);
            isoIm[zSub, ySub, xSub] = image[zi, yi, xi];
          }
        }
      }
      return isoIm;
    }


    /// <summary>
    /// Resample an input image to isotropic voxels of size isoRes with tri-cubic spline interpolation,
    /// for Image Registration.
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsampleIsoSplineTriCubic(this IImageVolume16bitSlices image, double isoRes)
    {
      IntPoint3D bbMin = new IntPoint3D(0, 0, 0);
      IntPoint3D bbMax = new IntPoint3D(image.NrOfVoxelsX, image.NrOfVoxelsY, image.NrOfVoxelsZ);
      return image.subsampleIsoSplineTriCubic(bbMin, bbMax, isoRes);

    }

    /// <summary>
    /// Resample the bounding box bbMin..bbMax of an input image to isotropic voxels of size isoRes
    /// with tri-cubic spline interpolation, for Image Registration.
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>  
    public static IImageVolume16bitSlices subsampleIsoSplineTriCubic(this IImageVolume16bitSlices image, IntPoint3D bbMin, IntPoint3D bbMax, double isoRes)
    {

      IntPoint3D subSize = new IntPoint3D(image.VoxelSizeX * (bbMax.x - bbMin.x) / isoRes,
        image.VoxelSizeY * (bbMax.y - bbMin.y) / isoRes,
        image.VoxelSizeZ * (bbMax.z - bbMin.z) / isoRes);

      // This pass resamples only x and y. z keeps the original planes of the box at the original
      // spacing, so the second pass can interpolate z from them. bbMax is exclusive: the
      // whole-image overload passes the voxel counts.
      ImageRWslices16 tmpIm = new ImageRWslices16(subSize.x, subSize.y, bbMax.z - bbMin.z, isoRes, isoRes, image.VoxelSizeZ, false);

      // resample to isotropic voxels in x and y
      Parallel.For(0, tmpIm.NrOfVoxelsZ,        // Do the work in a parallel for loop
        delegate(int zz)
        {
          int zi = zz + bbMin.z;
          for (int ySub = 0; ySub < tmpIm.NrOfVoxelsY; ySub++)
          {
            for (int xSub = 0; xSub < tmpIm.NrOfVoxelsX; xSub++)
            {
              double xp = ((double)xSub * isoRes / image.VoxelSizeX) + bbMin.x;
              double yp = ((double)ySub * isoRes / image.VoxelSizeY) + bbMin.y;
              int xi = (int)Math.Floor(xp);
              double tx = xp - xi;
              int yi = (int)Math.Floor(yp);
              double ty = yp - yi;
              double[] values = new double[4];
              for (int i = 0; i <= 3; i++)
              {
                // Rows yi-1..yi+2 are clamped to the image; xi itself is never clamped.
                int y = Math.Min(image.NrOfVoxelsY - 1, Math.Max(0, yi - 1 + i));
                double f2 = (double)image[zi, y, xi];
                double f1 = (double)image[zi, y, Math.Max(0, xi - 1)] - f2;
                double f3 = (double)image[zi, y, Math.Min(image.NrOfVoxelsX - 1, xi + 1)] - f2;
                double f4 = (double)image[zi, y, Math.Min(image.NrOfVoxelsX - 1, xi + 2)] - f2;
                // Cubic through the four samples at offsets -1, 0, 1, 2 from xi, with values taken
                // relative to f2. It returns the sample at xi when tx = 0 and the one at xi + 1
                // when tx = 1. Neighbours outside the image are clamped to the edge.
                double B = -1.0 / 3.0 * f1 + f3 - 1.0 / 6.0 * f4;
                double C = 0.5 * f1 + 0.5 * f3;
                double D = -1.0 / 6.0 * f1 - 0.5 * f3 + 1.0 / 6.0 * f4;
                values[i] = f2 + B * tx + C * tx * tx + D * tx * tx * tx;   // spline interpolation
              }
              // The same cubic is applied in y across the four row results.
              double sam1 = values[0] - values[1]; // sweep
              double sam3 = values[2] - values[1];
              double sam4 = values[3] - values[1];
              double sam2 = values[1];
              double B1 = -1.0 / 3.0 * sam1 + sam3 - 1.0 / 6.0 * sam4;
              double C1 = 0.5 * sam1 + 0.5 * sam3;
              double D1 = -1.0 / 6.0 * sam1 - 0.5 * sam3 + 1.0 / 6.0 * sam4;
              int val = (int)Math.Round(sam2 + B1 * ty + C1 * ty * ty + D1 * ty * ty * ty);
              // The cubic can undershoot below zero next to sharp edges, so results are rounded
              // and then clamped to 0.
              tmpIm[zz, ySub, xSub] = Math.Max(0, val);
            }
          }
        }
      );
      ImageRWslices16 isoIm = new ImageRWslices16(subSize.x, subSize.y, subSize.z, isoRes, isoRes, isoRes, false);
      // Only the final image takes the input Intercept.
      isoIm.Intercept = image.Intercept;
      Parallel.For(0, isoIm.NrOfVoxelsZ,        // Do the work in a parallel for loop
        delegate(int zz)
        {
          // zp is a plane index in tmpIm, whose plane 0 is input plane bbMin.z.
          double zp = ((double)zz * isoRes / image.VoxelSizeZ);
          int zpi = (int)Math.Floor(zp);
          int zi0 = Math.Max(0, zpi - 1);
          int zi2 = Math.Min(tmpIm.NrOfVoxelsZ - 1, zpi + 1);
          int zi3 = Math.Min(tmpIm.NrOfVoxelsZ - 1, zpi + 2);
          double tz = zp - zpi;
          for (int ySub = 0; ySub < isoIm.NrOfVoxelsY; ySub++)
          {
            for (int xSub = 0; xSub < isoIm.NrOfVoxelsX; xSub++)
            {
              double f1 = (double)tmpIm[zi0, ySub, xSub];
              double f2 = (double)tmpIm[zpi, ySub, xSub];
              double f3 = (double)tmpIm[zi2, ySub, xSub];
              double f4 = (double)tmpIm[zi3, ySub, xSub];

              // Catmull-Rom cubic in z over planes zpi-1..zpi+2, with the outer ones clamped. It
              // returns f2 at tz = 0 and f3 at tz = 1, with slope (f3 - f1)/2 at each sample. zpi
              // itself is not clamped.
              isoIm[zz, ySub, xSub] = Math.Max(0, (int)Math.Round(f2 + tz / 2.0 * (f3 - f1 + tz * (2.0 * f1 - 5.0 * f2 + 4.0 * f3 - f4 + tz * (3.0 * (f2 - f3) + f4 - f1)))));
            }
          }
        }
      );

      return isoIm;
    }
    #endregion

    #region "6.4 Euclidian distance transform"
    public static IImageVolume16bitSlices distanceTransformInv(this IImageVolume8bitSlices labelIm, byte thresh, double DistScale = 0.1)
    {
      // Calculations are done with 16 bit integers, measuring distances in units of DistScale millimeters
      ImageRWslices16 distMap = newImageSlices16LikeThis(labelIm);

      // Calculate distance weights
      int[,,] WT = new int[3, 3, 3];
      for (int i = -1; i <= 1; i++)
        for (int j = -1; j <= 1; j++)
          for (int k = -1; k <= 1; k++)
          {
            double dx = ((double)k) * distMap.VoxelSizeX;
            double dy = ((double)j) * distMap.VoxelSizeY;
            double dz = ((double)i) * distMap.VoxelSizeZ;
            // Weights are in units of DistScale mm and truncated to int. With 1 mm cubic voxels
            // and DistScale 0.1, a face step costs 10, an edge step (int)14.14 = 14 and a corner
            // step (int)17.32 = 17; the centre weight is 0. The array is indexed [x offset + 1, y
            // offset + 1, z offset + 1], matching the lookups in both sweeps.
            WT[k + 1, j + 1, i + 1] = (int)((1.0 / DistScale) * Math.Sqrt(dx * dx + dy * dy + dz * dz));
          }

      // Prepare lists of valid voxel numbers. If lists are not set, all pixels are treated as valid
      if (distMap.NrOfVoxelsXValid < 0) distMap.NrOfVoxelsXValid = distMap.NrOfVoxelsX;
      if (distMap.NrOfVoxelsYValid < 0) distMap.NrOfVoxelsYValid = distMap.NrOfVoxelsY;
      if (distMap.NrOfVoxelsZValid < 0) distMap.NrOfVoxelsZValid = distMap.NrOfVoxelsZ;

      int lastVoxelNrX = distMap.NrOfVoxelsXValid - 1;
      int lastVoxelNrY = distMap.NrOfVoxelsYValid - 1;
      int lastVoxelNrZ = distMap.NrOfVoxelsZValid - 1;

      Console.WriteLine("distanceTransform dim   {0} {1} {2}", distMap.NrOfVoxelsX, distMap.NrOfVoxelsY, distMap.NrOfVoxelsZ);
      Console.WriteLine("distanceTransform valid {0} {1} {2}", distMap.NrOfVoxelsXValid, distMap.NrOfVoxelsYValid, distMap.NrOfVoxelsZValid);

      // Set background pixels to a large number
      Parallel.For(0, distMap.NrOfVoxelsZ,        // Do the work in a parallel for loop
        delegate(int zz)
        {
          for (int j = 0; j < distMap.NrOfVoxelsY; j++)
            for (int i = 0; i < distMap.NrOfVoxelsX; i++)
              if (labelIm[zz, j, i] < thresh)
                distMap[zz, j, i] = 32767;
        }
      );

      // Forward sweep in z, y, x raster order, then the backward sweep below. Each voxel takes the
      // minimum, over its 26 neighbours and itself, of neighbour distance plus step weight, so
      // distances spread along voxel paths. One pass alone only carries distance in its scan
      // direction, so both are needed. Each sweep must stay sequential because a voxel reads
      // neighbours already updated in the same pass.
      for (int z = 0; z <= lastVoxelNrZ; z++)
        for (int y = 0; y <= lastVoxelNrY; y++)
          for (int x = 0; x <= lastVoxelNrX; x++)
          {
            if (distMap[z, y, x] > 0)
            {
              int kMin = Math.Max(0, z - 1);
              for (int k = kMin; k <= Math.Min(z + 1, lastVoxelNrZ); k++)
              {
                int jMin = Math.Max(0, y - 1);
                for (int j = jMin; j <= Math.Min(y + 1, lastVoxelNrY); j++)
                {
                  int iMin = Math.Max(0, x - 1);
                  for (int i = iMin; i <= Math.Min(x + 1, lastVoxelNrX); i++)
                  {
                    distMap[z, y, x] =
                      Math.Min(distMap[z, y, x], WT[i - (x - 1), j - (y - 1), k - (z - 1)] + distMap.GetVoxel(i, j, k));
                  }
                }
              }
              distMap.SetVoxel(x, y, z, distMap[z, y, x]);
            }
          }

      for (int z = lastVoxelNrZ; z >= 0; z--)
        for (int y = lastVoxelNrY; y >= 0; y--)
          for (int x = lastVoxelNrX; x >= 0; x--)
          {
            int dist = distMap.GetVoxel(x, y, z);
            if (dist > 0)
            {
              for (int k = Math.Max(0, z - 1); k <= Math.Min(z + 1, lastVoxelNrZ); k++)
                for (int j = Math.Max(0, y - 1); j <= Math.Min(y + 1, lastVoxelNrY); j++)
                  for (int i = Math.Max(0, x - 1); i <= Math.Min(x + 1, lastVoxelNrX); i++)
                    dist = Math.Min(dist, WT[i - (x - 1), j - (y - 1), k - (z - 1)] + distMap.GetVoxel(i, j, k));
              distMap.SetVoxel(x, y, z, dist);
            }
          }
      return distMap;
    }
    #endregion
  } // End class ImageVolumeUtilities
} // End namespace ImageClasses
