/*
 * Holds a colour volume as one byte array per z slice, indexed [y, x, channel], and converts
 * between the three channels and packed integers. The constructor allocates every slice. On
 * OutOfMemoryException it forces a garbage collection and retries once; if that retry or any other
 * allocation error fails, it returns before the voxel counts, voxel sizes and imageType are set.
 * Writes reset the inherited samplePoint3 and samplePoint4 to (-1, -1, -1).
 */
using System;
using Interfaces;
using Geometry;

namespace ImageClasses
{
	public class ImageRWslices24:ImageRW
	{
		/// <summary>
		/// Outer index is z. Each slice is [y, x, c], where c = 0, 1 and 2 hold the low, middle and
		/// high byte of a packed value.
		/// </summary>
		public byte[][,,] sliceData24;
		const int byte0 = 0x000000FF;
		const int byte1 = 0x0000FF00;
		const int byte2 = 0x00FF0000;

		public ImageRWslices24(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
			double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
		{
			try
			{
				sliceData24 = new byte[NrOfVoxelsZ][,,];
			
				for(int z = 0; z < NrOfVoxelsZ; z++)
					sliceData24[z] = new byte[NrOfVoxelsY,NrOfVoxelsX,3];
			
			}
			catch(OutOfMemoryException e)
			{
				Console.WriteLine("out of memory" + e.Message);
				Console.WriteLine("starting garbage collcection...");
				try
				{
					// Collect, wait for finalizers, then collect again, so objects released by
					// finalizers are reclaimed before the retry.
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();
				}
				catch{};
				try
				{
					sliceData24 = new byte[NrOfVoxelsZ][,,];
			
					for(int z = 0; z < NrOfVoxelsZ; z++)
						sliceData24[z] = new byte[NrOfVoxelsY,NrOfVoxelsX,3];
				}
				catch(OutOfMemoryException e2)
				{
					Console.WriteLine("DEFINITELY out of memory" + e2.Message);
					Console.WriteLine("ImageRWslices16 allocation OutOfMemoryException");
					return;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("probably not enough memory" + e.Message);
				return;
			}
			this.NrOfVoxelsX = NrOfVoxelsX;
			this.NrOfVoxelsY = NrOfVoxelsY;
			this.NrOfVoxelsZ = NrOfVoxelsZ;
		
			this.VoxelSizeX = VoxelSizeX;
			this.VoxelSizeY = VoxelSizeY;
			this.VoxelSizeZ = VoxelSizeZ;
			this.imageType = ImageType.slices24;
		}
		
		/// <summary>
		/// Builds a new 16-bit slice image with the given geometry rather than another 24-bit
		/// image.
		/// </summary>
		public IImageVolume16bitSlices newImage(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
			double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
		{	
			return new ImageRWslices16(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ,
				VoxelSizeX, VoxelSizeY, VoxelSizeZ, false);
		}

		public override bool HasVoxelData
		{
			get
			{
				return sliceData24 != null;
			}
		}

		public override bool SetVoxel(int x,int y,int z,int val)
		{
			if(sliceData24 != null)
			{
				// Example: val 0x00123456 stores 0x56 in channel 0, 0x34 in channel 1 and 0x12 in
				// channel 2. Bits above 23 are dropped.
				sliceData24[z][y,x,0] =(byte)( val & byte0);
				sliceData24[z][y,x,1] =(byte)((val & byte1) >> 8);
				sliceData24[z][y,x,2] =(byte)((val & byte2) >> 16);
				samplePoint4 = samplePoint3 = new IntPoint3D(-1, -1, -1);
				return true;
			}
			return false;
		}

		public bool SetVoxel(int x,int y,int z,byte R,byte G, byte B)
		{
			if(sliceData24 != null)
			{
				sliceData24[z][y,x,0] = R;
				sliceData24[z][y,x,1] = G;
				sliceData24[z][y,x,2] = B;
				samplePoint4 = samplePoint3 = new IntPoint3D(-1, -1, -1);
				return true;
			}
			return false;
		}

		public override int GetVoxel(int x,int y,int z)
		{
			if(sliceData24 != null)
			{
				byte r = sliceData24[z][y,x,0];
				int g = sliceData24[z][y,x,1]<<08;
				int b = sliceData24[z][y,x,2]<<16;
				// Channels 1 and 2 are shifted into their packed positions but then compared
				// rather than combined. For example, bytes (10, 1, 0) give max(10, 256, 0) = 256,
				// which is returned as 2560.
				return (Math.Max(Math.Max((int)r, g), b))*10;
			}
			return 0;
		}

		public byte[] GetRGB(int x,int y,int z)
		{
			byte[] rgb = new byte[3];
			if(sliceData24 != null)
			{
				rgb[0] = sliceData24[z][y,x,0];
				rgb[1] = sliceData24[z][y,x,1];
				rgb[2] = sliceData24[z][y,x,2];
				return rgb;
			}
			return rgb;
		}

		public byte[] GetRGB(IntPoint3D p)
		{
			byte[] rgb = new byte[3];
			// Unlike the (x, y, z) overload, coordinates outside the volume return three zero
			// bytes instead of indexing the slices.
			if((sliceData24 != null) &&
				(p.x >= 0) && (p.x < NrOfVoxelsX) &&
				(p.y >= 0) && (p.y < NrOfVoxelsY) &&
				(p.z >= 0) && (p.z < NrOfVoxelsZ))
			{
				rgb[0] = sliceData24[p.z][p.y,p.x,0];
				rgb[1] = sliceData24[p.z][p.y,p.x,1];
				rgb[2] = sliceData24[p.z][p.y,p.x,2];
				return rgb;
			}
			return rgb;
		}

		public byte[] GetRGB(double xf,double yf,double zf)
		{	
			return new byte[3];
		}
		
		public override void Clear()
		{
			for(int z = 0; z < NrOfVoxelsZ; z ++)
				Array.Clear(sliceData24[z],0,sliceData24[z].Length);
		}
	}
}
