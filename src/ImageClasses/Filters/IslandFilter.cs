/*
 * Finds compact connected blobs of bright voxels in one sagittal plane (a fixed x) of a 16-bit
 * volume and returns them as Island objects, each with its voxel list, a centroid in millimetres
 * and a voxel bounding box. Each finder scans the y-z plane row by row and starts a flood fill
 * from every unlabelled voxel that passes its test. The fill grows through the 3x3 neighbourhood,
 * uses a Heap as its work queue and records visited voxels in a one-column label slice. Blobs that
 * touch the slice border or exceed a disk-area limit are labelled bad, and the largest of them is
 * kept as outSideLung; the remaining blobs become islands if they also fit the size limits. The
 * instance methods keep their buffers between calls, first flatten air that can be reached from
 * the z = 0 row, and write labels into islandVolumeIm when it exists; paintIslandsIntoImage
 * creates that volume only after image has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using ImageClasses;
using Interfaces;
using Geometry;

namespace ImageClasses.Filters
{
	/// <summary>
	/// The instance filters share fields across calls, so each call overwrites image, outSideLung,
	/// the label slice and the air slice left by the previous one.
	/// </summary>
	public class IslandFilter
	{
		public List<Island> islandList;
		/// <summary>
		/// Set by each instance filter call; paintIslandsIntoImage does nothing while it is null
		/// and sizes islandVolumeIm from it.
		/// </summary>
		public IImageVolume16bitSlices image;
		/// <summary>
		/// When non-null, each filter call writes 2 and 1 from the label slice into column xSag and
		/// leaves voxels labelled 0 untouched, so earlier contents stay where no blob was grown.
		/// </summary>
		public IImageVolume16bitSlices islandVolumeIm;
		/// <summary>
		/// Reset to null at the start of each instance call; the first blob recorded must touch the
		/// border, and after that any larger rejected blob replaces it.
		/// </summary>
		public Island outSideLung;

		/// <summary>
		/// One column (x = 0) by Y by Z: 0 means unvisited, 2 means grown into a blob that was not
		/// rejected, 1 means part of a rejected blob.
		/// </summary>
		private ImageRWslices16 sliceIm;
		/// <summary>
		/// Copy of the current sagittal plane in which air connected to the z = 0 row has been
		/// raised to HUthreshAir before the blob search.
		/// </summary>
		private ImageRWslices16 sliceImAir;
		/// <summary>
		/// Created on the first instance call with capacity Y*Z for that image and reused
		/// afterwards; setting nn to 0 empties it.
		/// </summary>
		private Heap heap;
		/// <summary>
		/// Cleared for each seed and copied into each Island or outSideLung, so no result shares
		/// this list.
		/// </summary>
		private List<IntPoint3D> voxelList;
		private const int labelIndexOffset = 5;
		private const int goodBlobLabel = 2; //light grey in 8 bit, must be >1
		/// <summary>
		/// The growth tests accept labels up to this value, so only 0 and 1 voxels can be added;
		/// goodBlobLabel must be larger to stop voxels from being revisited.
		/// </summary>
		private const int badBlobLabel = 1;

		/// <summary>
		/// Addresses islandVolumeIm as [z, y, x] from each IntPoint3D, so island voxels keep their
		/// own x (xSag) and land in the plane they came from.
		/// </summary>
		public void paintIslandsIntoImage(List<Island> islandList, int fillVal)
		{
			if (image is null)
			{
				return;
			}
			else
			{
				// Recreating the volume discards earlier labels; its size is compared with image,
				// which only the filter methods set.
				if ((islandVolumeIm is null) || !islandVolumeIm.HasEqualDimensionsTo(image))
				{
					islandVolumeIm = ImageVolumeUtilities.newImageSlices16LikeThis(image);
				}

				foreach (Island island in islandList)
				{
					foreach (IntPoint3D vox in island.voxelList)
					{
						islandVolumeIm[vox.z, vox.y, vox.x] = fillVal;
					}
				}
			}
		}

		/// <summary>
		/// Thresholds the plane directly, with no air fill and no minimum area, and uses local
		/// buffers rather than the instance fields. As a side effect it sets every voxel of the
		/// largest rejected blob to 0 in the caller's image.
		/// </summary>
		public static List<Island> findIslandsSagittal(IImageVolume16bitSlices image,
			int xSag, int threshVessel, double maxBBmm)
		{
			List<Island> islandList = new List<Island>();
			int generation = 4;
			int label = 0;

			// Area in pixels of a disk of diameter maxBBmm: pi*d^2/4 divided by the y-z area of
			// one pixel. Example: 10 mm with 0.5 mm pixels gives 3.14159*100/(4*0.25) = 314.16,
			// rounded to 314.
			int maxBBinPixels = (int)Math.Round(Math.PI * maxBBmm * maxBBmm / (4 * image.VoxelSizeY * image.VoxelSizeZ));

			Island outSideLung = null; //to be removed in the end

			ImageRWslices16 sliceIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ,
				image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);

			// Each voxel is inserted at most once, so Y*Z covers a single blob that fills the
			// whole plane.
			Heap heap = new Heap(image.NrOfVoxelsY * image.NrOfVoxelsZ );

			List<IntPoint3D> voxelList = new List<IntPoint3D>();


			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					// Seeds only on unlabelled voxels at or above the threshold, so each blob is
					// grown once, starting from its first voxel in z-then-y scan order.
					if((image[z, y, xSag]) >= threshVessel && sliceIm[z,y,0] == 0)
					{
						generation++;
						heap.nn = 0;
						voxelList.Clear();
						label++;
						IntPoint3D first = new IntPoint3D(xSag, y, z);

						HeapVoxel hv = Heap.HeapVoxelFrom(first);
						hv.dist = 0;
						hv.generation = generation;
						heap.insert(hv);
						// The seed, and every neighbour as it is inserted, gets label 2
						// immediately; this keeps any voxel from being queued twice.
						sliceIm[z, y, 0] = goodBlobLabel;
						voxelList.Add(first);

						// True from the start when the seed lies on the first or last row or
						// column; any grown voxel on that border also sets it.
						bool outside = z <= 0 || z >= image.NrOfVoxelsZ - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1;
						IntPoint3D minBB = new IntPoint3D(xSag, y, z);
						IntPoint3D maxBB = minBB;

						while (heap.nn > 0)
						{
							HeapVoxel hvox = heap.getSmallest();
							IntPoint3D visit = new IntPoint3D(hvox.x, hvox.y, hvox.z);

							// Clipped 3x3 neighbourhood in y and z, diagonals included; the
							// visited voxel is skipped by the label test because it already holds
							// 2.
							for (int zz = Math.Max(0, visit.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, visit.z + 1); zz++)
							{
								for (int yy = Math.Max(0, visit.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, visit.y + 1); yy++)
								{
									// Voxels that are still 0 or hold 1 from an earlier rejected
									// blob can join; voxels in this blob or any kept blob cannot.
									if (image[zz, yy, xSag] >= threshVessel && sliceIm[zz, yy, 0] <= badBlobLabel)
									{
										IntPoint3D nb = new IntPoint3D(xSag, yy, zz);
										if (zz <= 0 || zz >= image.NrOfVoxelsZ - 1 ||
											yy <= 0 || yy >= image.NrOfVoxelsY - 1)
										{
											outside = true;
										}
										HeapVoxel hnb = Heap.HeapVoxelFrom(new IntPoint3D(xSag, yy, zz));
										hnb.dist = 0;
										hnb.generation = hvox.generation;
										heap.insert(hnb);
										sliceIm[nb.z, nb.y, 0] = goodBlobLabel;

										voxelList.Add(nb);

										// The box is tracked only in y and z; its x stays xSag.
										minBB.y = Math.Min(minBB.y, yy);
										minBB.z = Math.Min(minBB.z, zz);
										maxBB.y = Math.Max(maxBB.y, yy);
										maxBB.z = Math.Max(maxBB.z, zz);

									}
								}
							}

						}

						// Example with a limit of 314: an interior blob of 400 voxels is rejected,
						// and so is a border blob of 200 voxels.
						if (voxelList.Count > maxBBinPixels || outside)
						{
							label--;
							foreach (IntPoint3D vox in voxelList)
							{
								sliceIm[vox.z, vox.y, 0] = badBlobLabel;
							}
							// With no record yet, the blob must be outside; once a record exists,
							// any larger rejected blob replaces it, even one that is only
							// oversized. The list is copied because voxelList is cleared for the
							// next seed.
							if ((outSideLung == null && outside) ||
								(outSideLung != null && voxelList.Count > outSideLung.voxelList.Count))
							{
								outSideLung = new Island();
								outSideLung.voxelList = new List<IntPoint3D>(voxelList);
							}
						}
						else if ((maxBB.y - minBB.y) * image.VoxelSizeY <= maxBBmm &&
							(maxBB.z - minBB.z) * image.VoxelSizeZ <= maxBBmm)
						{
							// Reached when the extent, (max - min) * voxel size in both y and z,
							// is at most maxBBmm. Example: rows 10 to 30 at 0.5 mm measure 10 mm
							// and pass a 10 mm limit.
							Island island = new Island();
							islandList.Add(island);
							island.voxelList = new List<IntPoint3D>(voxelList);
							island.cenMM = new DoublePoint3D(0, 0, 0);
							foreach(IntPoint3D vox in voxelList)
							{
								island.cenMM += vox;
							}
							// The mean voxel index is scaled per axis by voxel size; the count is
							// at least 1 because of the seed. Example: (10,2,3) and (10,4,3) with
							// 0.5 mm voxels average to (10,3,3), giving cenMM (5,1.5,1.5).
							island.cenMM /= voxelList.Count;
							island.cenMM.x *= image.VoxelSizeX;
							island.cenMM.y *= image.VoxelSizeY;
							island.cenMM.z *= image.VoxelSizeZ;
							island.bbMin = minBB;
							island.bbMax = maxBB;
						}
					}
				}
			}

			// Zeroes the largest rejected blob in the input volume itself.
			if (outSideLung != null)
			{
				foreach (IntPoint3D vox in outSideLung.voxelList)
				{
					image[vox.z, vox.y, vox.x] = 0;
				}
			}

			return islandList;
		}

		/// <summary>
		/// Copies plane xSlice into sliceImAir and flattens air reached from the z = 0 row, then
		/// grows blobs where the copy is at least HUthreshVessel. Kept islands must also have more
		/// than minAreaInPixels voxels; the caller's image is only read.
		/// </summary>
		public List<Island> filterIslandsSagittal(IImageVolume16bitSlices image, int xSlice,
			int HUthreshVessel, int HUthreshAir, double minAreaDiamMM, double maxBBmm)
		{

			this.image = image;

			this.outSideLung = null;
			// Same disk formula: 2 mm with 0.5 mm pixels gives 3.14159*4/1 = 12.57, rounded to 13,
			// so an island needs at least 14 voxels.
			int minAreaInPixels = (int)Math.Round(Math.PI * minAreaDiamMM * minAreaDiamMM / (4 * image.VoxelSizeY * image.VoxelSizeZ));
			int maxBBinPixels = (int)Math.Round(Math.PI * maxBBmm * maxBBmm / (4 * image.VoxelSizeY * image.VoxelSizeZ));

			// The kept slice is reused only when it is one column wide and matches image in y and
			// z.
			if (sliceIm is null || sliceIm.NrOfVoxelsX != 1 || sliceIm.NrOfVoxelsY != image.NrOfVoxelsY || sliceIm.NrOfVoxelsZ != image.NrOfVoxelsZ)
			{
				sliceIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ,
				image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
			}
			else
			{
				sliceIm.Clear();
			}

			// The loop below overwrites every voxel, so no clearing is needed.
			if (this.sliceImAir is null || this.sliceImAir.NrOfVoxelsX != 1 || this.sliceImAir.NrOfVoxelsY != image.NrOfVoxelsY || this.sliceImAir.NrOfVoxelsZ != image.NrOfVoxelsZ)
			{
				this.sliceImAir = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ,
				image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
			}

			if (heap is null)
			{
				heap = new Heap(image.NrOfVoxelsY * image.NrOfVoxelsZ);
			}

			if (voxelList is null)
			{
				voxelList = new List<IntPoint3D>();
			}
		
		

			List<Island> islandList = new List<Island>();
			int generation = 4;
			int label = 0;

			sliceIm.Clear();
			int xSag = xSlice;
			var sliceImAir = this.sliceImAir;
			for (int z=0; z < image.NrOfVoxelsZ;z++)
			{
				for (int y=0;y<image.NrOfVoxelsY;y++)
				{
					// The copy lets the air fill change values without touching the caller's
					// image.
					sliceImAir[z, y, 0] = image[z, y, xSag];
				}
			}
			//fill air
			int z0 = 0;
			// Starts a fill at each z = 0 voxel below HUthreshAir; voxels reached by an earlier
			// fill now hold HUthreshAir and fail this test, so each air region is filled once.
			for (int y=0;y<image.NrOfVoxelsY;y++)
			{
				if(sliceImAir[z0,y,0] < HUthreshAir)
				{
					fillAirSagittal(image, sliceImAir, HUthreshAir, heap, xSag, y, z0);
				}
			}


			// find islands
			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					// The test reads the flattened copy, so flattened air counts as vessel only
					// when HUthreshAir >= HUthreshVessel.
					if ((sliceImAir[z, y, 0]) >= HUthreshVessel && sliceIm[z, y, 0] == 0)
					{
						generation++;
						heap.nn = 0;
						voxelList.Clear();
						label++;
						IntPoint3D first = new IntPoint3D(xSag, y, z);

						HeapVoxel hv = Heap.HeapVoxelFrom(first);
						hv.dist = 0;
						hv.generation = generation;
						heap.insert(hv);
						sliceIm[z, y, 0] = goodBlobLabel;
						voxelList.Add(first);

						bool outside = z <= 0 || z >= image.NrOfVoxelsZ - 1 || y <= 0 || y >= image.NrOfVoxelsY - 1;
						IntPoint3D minBB = new IntPoint3D(xSag, y, z);
						IntPoint3D maxBB = minBB;

						while (heap.nn > 0)
						{
							HeapVoxel hvox = heap.getSmallest();
							IntPoint3D visit = new IntPoint3D(hvox.x, hvox.y, hvox.z);
							for (int zz = Math.Max(0, visit.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, visit.z + 1); zz++)
							{
								for (int yy = Math.Max(0, visit.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, visit.y + 1); yy++)
								{
									if (sliceImAir[zz, yy, 0] >= HUthreshVessel && sliceIm[zz, yy,0] <= badBlobLabel)
									{
										IntPoint3D nb = new IntPoint3D(xSag, yy, zz);
										if (zz <= 0 || zz >= image.NrOfVoxelsZ - 1 ||
											yy <= 0 || yy >= image.NrOfVoxelsY - 1)
										{
											outside = true;
										}
										HeapVoxel hnb = Heap.HeapVoxelFrom(new IntPoint3D(xSag, yy, zz));
										hnb.dist = 0;
										hnb.generation = hvox.generation;
										heap.insert(hnb);
										sliceIm[nb.z, nb.y, 0] = goodBlobLabel;

										voxelList.Add(nb);

										minBB.y = Math.Min(minBB.y, yy);
										minBB.z = Math.Min(minBB.z, zz);
										maxBB.y = Math.Max(maxBB.y, yy);
										maxBB.z = Math.Max(maxBB.z, zz);

									}
								}
							}

						}

						// Same rejection rule as the static variant; rejected voxels keep label 1
						// for the export below.
						if (voxelList.Count > maxBBinPixels || outside)
						{
							label--;
							foreach (IntPoint3D vox in voxelList)
							{
								sliceIm[vox.z, vox.y, 0] = badBlobLabel;
							}
							if((outSideLung == null && outside)
								|| (outSideLung != null && voxelList.Count > outSideLung.voxelList.Count))
							{
								outSideLung = new Island();
								outSideLung.voxelList = new List<IntPoint3D>(voxelList);
							}
						}
						else if (voxelList.Count > minAreaInPixels
							&& (maxBB.y - minBB.y) * image.VoxelSizeY <= maxBBmm &&
							(maxBB.z - minBB.z) * image.VoxelSizeZ <= maxBBmm)
						{
							// Blobs that fail the area or extent test keep label 2 in sliceIm but
							// produce no Island.
							Island island = new Island();
							islandList.Add(island);
							island.voxelList = new List<IntPoint3D>(voxelList);
							island.cenMM = new DoublePoint3D(0, 0, 0);
							foreach (IntPoint3D vox in voxelList)
							{
								island.cenMM += (DoublePoint3D) vox;
							}
							island.cenMM /= voxelList.Count;
							island.cenMM.x *= image.VoxelSizeX;
							island.cenMM.y *= image.VoxelSizeY;
							island.cenMM.z *= image.VoxelSizeZ;
							island.bbMin = minBB;
							island.bbMax = maxBB;
						}
					}
				}
			}


			// Runs only when islandVolumeIm was created earlier, for example by
			// paintIslandsIntoImage; voxels labelled 0 are not written.
			if (islandVolumeIm != null)
			{
				for (int z = 0; z < image.NrOfVoxelsZ; z++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						if (sliceIm[z, y, 0] == goodBlobLabel)
						{
							islandVolumeIm[z, y, xSag] = goodBlobLabel;
						}
						else if (sliceIm[z, y, 0] == badBlobLabel)
						{
							islandVolumeIm[z, y, xSag] = badBlobLabel;
						}
					}
				}
			}
			Console.WriteLine("filterIslandsSagittal xSlice {0} islandList {1}", xSlice, islandList.Count);
			return islandList;
		}

	
		//for the filter types the image is expected to be clamped ( between -1000 and 500 HU)
		// this is only true if maxVal = 500 is used which is typical
		static int getLaplaceSimpleClamped(IImageVolume16bitSlices sliceIm, int x, int y, int z, int clampVal)
		{
			// Computes 4 times the centre minus its four edge neighbours in y-z, each value first
			// capped at clampVal. Example: clampVal 100, centre 400 and neighbours -900 give 4*100
			// - 4*(-900) = 4000, so bright spots in dark surroundings score high.
			int lap = 0;
			if (y < 1 || y >= sliceIm.NrOfVoxelsY - 1 || z < 1 || z >= sliceIm.NrOfVoxelsZ - 1)
			{
				return lap;
			}

			lap = 4 * Math.Min(clampVal,sliceIm[z, y, x]) - Math.Min(clampVal, sliceIm[z, y - 1, x])
				- Math.Min(clampVal, sliceIm[z, y + 1, x]) - Math.Min(clampVal, sliceIm[z - 1, y, x]) - Math.Min(clampVal, sliceIm[z + 1, y, x]);

			return lap;
		}


		/// <summary>
		/// A voxel seeds or joins a blob when the clamped Laplacian of the flattened copy exceeds
		/// lapThresh, instead of when its value passes a threshold. Flattened air is uniform, so
		/// its interior Laplacian is 0.
		/// </summary>
		public List<Island> filterIslandsLapSagittal(IImageVolume16bitSlices image, int xSlice,
		int clampVal, int lapThresh, int HUthreshAir, double minAreaDiamMM, double maxBBmm)
		{

			this.image = image;
			//-----CLEANING-------
			outSideLung = null;
			int minAreaInPixels = (int)Math.Round(Math.PI * minAreaDiamMM * minAreaDiamMM / (4 * image.VoxelSizeY * image.VoxelSizeZ));
			int maxBBinPixels = (int)Math.Round(Math.PI * maxBBmm * maxBBmm / (4 * image.VoxelSizeY * image.VoxelSizeZ));

			if (sliceIm is null || sliceIm.NrOfVoxelsX != 1 || sliceIm.NrOfVoxelsY != image.NrOfVoxelsY || sliceIm.NrOfVoxelsZ != image.NrOfVoxelsZ)
			{
				sliceIm = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ,
				image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
			}
			else
			{
				sliceIm.Clear();
			}

			if (this.sliceImAir is null || this.sliceImAir.NrOfVoxelsX != 1 || this.sliceImAir.NrOfVoxelsY != image.NrOfVoxelsY || this.sliceImAir.NrOfVoxelsZ != image.NrOfVoxelsZ)
			{
				this.sliceImAir = new ImageRWslices16(1, image.NrOfVoxelsY, image.NrOfVoxelsZ,
				image.VoxelSizeX, image.VoxelSizeY, image.VoxelSizeZ);
			}
			
			if (heap is null)
			{
				heap = new Heap(image.NrOfVoxelsY * image.NrOfVoxelsZ);
			}

		
			if (voxelList is null)
			{
				voxelList = new List<IntPoint3D>();
			}

			//-----INIT---

			List<Island> islandList = new List<Island>();
			int generation = 4;
			int label = 0;

			sliceIm.Clear();

			int xSag = xSlice;
			var sliceImAir = this.sliceImAir;
			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					sliceImAir[z, y, 0] = image[z, y, xSag];
				}
			}
			//fill air
			int z0 = 0;
			for (int y = 0; y < image.NrOfVoxelsY; y++)
			{
				if (sliceImAir[z0, y, 0] < HUthreshAir)
				{
					fillAirSagittal(image, sliceImAir, HUthreshAir, heap, xSag, y, z0);
				}
			}



			// find islands
			for (int z = 0; z < image.NrOfVoxelsZ; z++)
			{
				for (int y = 0; y < image.NrOfVoxelsY; y++)
				{
					// x is 0 because sliceImAir holds the plane in its only column.
					if (getLaplaceSimpleClamped(sliceImAir,0, y, z,clampVal) > lapThresh && sliceIm[z, y, 0] == 0)
					{
						generation++;
						heap.nn = 0;
						voxelList.Clear();
						label++;
						IntPoint3D first = new IntPoint3D(xSag, y, z);

						HeapVoxel hv = Heap.HeapVoxelFrom(first);
						hv.dist = 0;
						hv.generation = generation;
						heap.insert(hv);
						sliceIm[z, y, 0] = goodBlobLabel;
						voxelList.Add(first);

						// Starts false, so a seed on the border does not count as outside by
						// itself; border voxels have a Laplacian of 0 and pass only when lapThresh
						// is negative.
						bool outside = false;
						IntPoint3D minBB = new IntPoint3D(xSag, y, z);
						IntPoint3D maxBB = minBB;

						while (heap.nn > 0)
						{
							HeapVoxel hvox = heap.getSmallest();
							IntPoint3D visit = new IntPoint3D(hvox.x, hvox.y, hvox.z);
							for (int zz = Math.Max(0, visit.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, visit.z + 1); zz++)
							{
								for (int yy = Math.Max(0, visit.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, visit.y + 1); yy++)
								{
									if (getLaplaceSimpleClamped(sliceImAir, 0, yy, zz,clampVal) > lapThresh && sliceIm[zz, yy, 0] <= badBlobLabel)
									{
										IntPoint3D nb = new IntPoint3D(xSag, yy, zz);
										if (zz <= 0 || zz >= image.NrOfVoxelsZ - 1 ||
											yy <= 0 || yy >= image.NrOfVoxelsY - 1)
										{
											outside = true;
										}
										HeapVoxel hnb = Heap.HeapVoxelFrom(new IntPoint3D(xSag, yy, zz));
										hnb.dist = 0;
										hnb.generation = hvox.generation;
										heap.insert(hnb);
										sliceIm[nb.z, nb.y, 0] = goodBlobLabel;
										voxelList.Add(nb);

										minBB.y = Math.Min(minBB.y, yy);
										minBB.z = Math.Min(minBB.z, zz);
										maxBB.y = Math.Max(maxBB.y, yy);
										maxBB.z = Math.Max(maxBB.z, zz);

									}
								}
							}

						}

						// outside or too big
						if (voxelList.Count > maxBBinPixels || outside)
						{
							label--;
							foreach (IntPoint3D vox in voxelList)
							{
								sliceIm[vox.z, vox.y, 0] = badBlobLabel;
							}
							if ((outSideLung == null && outside) ||
								(outSideLung != null && voxelList.Count > outSideLung.voxelList.Count))
							{
								outSideLung = new Island();
								outSideLung.voxelList = new List<IntPoint3D>(voxelList);
							}
						}
						// appropriate
						else if (voxelList.Count > minAreaInPixels
							&& (maxBB.y - minBB.y) * image.VoxelSizeY <= maxBBmm &&
							(maxBB.z - minBB.z) * image.VoxelSizeZ <= maxBBmm)
						{
							Island island = new Island();
							islandList.Add(island);
							island.voxelList = new List<IntPoint3D>(voxelList);
							island.cenMM = new DoublePoint3D(0, 0, 0);
							foreach (IntPoint3D vox in voxelList)
							{
								island.cenMM += (DoublePoint3D)vox;
							}
							island.cenMM /= voxelList.Count;
							island.cenMM.x *= image.VoxelSizeX;
							island.cenMM.y *= image.VoxelSizeY;
							island.cenMM.z *= image.VoxelSizeZ;
							island.bbMin = minBB;
							island.bbMax = maxBB;
						}
					}
				}
			}


			if (islandVolumeIm != null)
			{
				for (int z = 0; z < image.NrOfVoxelsZ; z++)
				{
					for (int y = 0; y < image.NrOfVoxelsY; y++)
					{
						if (sliceIm[z, y, 0] == goodBlobLabel)
						{
							islandVolumeIm[z, y, xSag] = goodBlobLabel;
						}
						else if (sliceIm[z, y, 0] == badBlobLabel)
						{
							islandVolumeIm[z, y, xSag] = badBlobLabel;
						}
					}
				}
			}
			Console.WriteLine("filterIslandsSagittal xSlice {0} islandList {1}", xSlice, islandList.Count);
			return islandList;
		}

		/// <summary>
		/// Flood-fills from (y, z) and sets each connected voxel below HUthreshAir to exactly
		/// HUthreshAir, a value that fails the &lt; test, so no voxel is queued twice. image
		/// supplies only the dimensions, and x only reaches the heap voxels. The return value is
		/// the count of filled voxels.
		/// </summary>
		private static double fillAirSagittal(IImageVolume16bitSlices image, IImageVolume16bitSlices sliceIm, int HUthreshAir, Heap heap, int x, int y, int z)
		{
			double filled = 0;
			heap.nn = 0;
			HeapVoxel hv = Heap.HeapVoxelFrom(new IntPoint3D(x, y, z));
			hv.dist = 0;
			heap.insert(hv);
			sliceIm[z, y, 0] = HUthreshAir;
			filled++;
			while (heap.nn > 0)
			{
				HeapVoxel hvox = heap.getSmallest();
				IntPoint3D visit = new IntPoint3D(hvox.x, hvox.y, hvox.z);
				int xx = x;
				for (int zz = Math.Max(0, visit.z - 1); zz <= Math.Min(image.NrOfVoxelsZ - 1, visit.z + 1); zz++)
					{
						for (int yy = Math.Max(0, visit.y - 1); yy <= Math.Min(image.NrOfVoxelsY - 1, visit.y + 1); yy++)
						{
							// Diagonals are included, so air connects through corners.
							if (sliceIm[zz, yy, 0] < HUthreshAir)
							{
								IntPoint3D nb = new IntPoint3D(xx, yy, zz);

								HeapVoxel hnb = Heap.HeapVoxelFrom(nb);
								hnb.dist = 0;
								heap.insert(hnb);
								sliceIm[nb.z, nb.y, 0] =HUthreshAir;
								filled++;
							}
						}
				}
			}
			return filled;
		}




		/// <summary>
		/// Applies the same fill in place to column xSag of an 8-bit label volume and writes
		/// clampVal. The fill ends only if clampVal is not below HUthreshAir; otherwise filled
		/// voxels would pass the test again.
		/// </summary>
		private static double fillAirVolSagittal(IImageVolume8bitSlices labelIm, int HUthreshAir, Heap heap, int
			xSag, int y, int z , byte clampVal)
		{
			double filled = 0;
		
			heap.nn = 0;
			HeapVoxel hv = Heap.HeapVoxelFrom(new IntPoint3D(xSag, y, z));
			hv.dist = 0;
			heap.insert(hv);
			labelIm[z, y, xSag] = clampVal;
			filled++;
			while (heap.nn > 0)
			{
				HeapVoxel hvox = heap.getSmallest();
				IntPoint3D visit = new IntPoint3D(hvox.x, hvox.y, hvox.z);
				for (int zz = Math.Max(0, visit.z - 1); zz <= Math.Min(labelIm.NrOfVoxelsZ - 1, visit.z + 1); zz++)
				{
					for (int yy = Math.Max(0, visit.y - 1); yy <= Math.Min(labelIm.NrOfVoxelsY - 1, visit.y + 1); yy++)
					{
						if (labelIm[zz, yy, xSag] < HUthreshAir)
						{
							IntPoint3D nb = new IntPoint3D(xSag, yy, zz);

							HeapVoxel hnb = Heap.HeapVoxelFrom(nb);
							hnb.dist = 0;
							heap.insert(hnb);

							labelIm[nb.z, nb.y, xSag] = clampVal;

							filled++;
						}
					}
				}
			}
			return filled;
		}
	}
}
