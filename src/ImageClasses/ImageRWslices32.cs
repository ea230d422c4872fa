/*
 * Stores a volume of 64-bit voxel values as one [y, x] array per z slice and exposes it through
 * the 16-bit slice and volume interfaces. One constructor only allocates storage for given counts
 * and voxel sizes. The other reads a tab-separated .ics header and a raw .ids data file with the
 * same base name, taking sizes, scale and the Cava fields from the header before reading one
 * 32-bit integer per voxel. Both retry allocation once after a garbage collection and return early
 * on failure, before the voxel counts are set. The integer indexer and the fractional indexer read
 * through GetVoxel; the fractional one samples by trilinear or nearest-neighbour interpolation,
 * chosen by interpolationMode.
 */
using System;
using Interfaces;
using Geometry;
using MathUtil;

namespace ImageClasses
{
	public class ImageRWslices32:IImageVolume16bitSlices, IImageVolume
	{
		/// <summary>
		/// Indexed [z][y, x]. Values are loaded from 32-bit integers but kept as long.
		/// </summary>
		private long[][,] sliceData32;
		public string fileName;
		public string fullFileName;
		public InterpolationType interpolationMode;
		/// <summary>
		/// These three fields are filled only by the file constructor, from header lines that start
		/// with Cava and then BBminMM, isoImDim or isoImDist, each followed by x, y and z values.
		/// </summary>
		public DoublePoint3D bbOffsetMM;
		public IntPoint3D isoImDim;
		public DoublePoint3D isoImDist;
		
		//for voxelsize in mm
		public double VoxelSizeX
		{
			get {return voxelSizeX;}
			set {voxelSizeX = value;}
		}
		public double VoxelSizeY
		{
			get {return voxelSizeY;}
			set {voxelSizeY = value;}
		}
		public double VoxelSizeZ
		{
			get {return voxelSizeZ;}
			set {voxelSizeZ = value;}
		}
		
		//for nr of voxels
		public int NrOfVoxelsX
		{
			get { return nrOfVoxelsX; }
			set { nrOfVoxelsX = value; }
		}
		public int NrOfVoxelsY
		{
			get { return nrOfVoxelsY; }
			set { nrOfVoxelsY = value; }
		}
		public int NrOfVoxelsZ
		{
			get { return nrOfVoxelsZ; }
			set { nrOfVoxelsZ = value; }
		}
		
		//for bitdepth
		public bool Signed
		{
			get { return signed; }
			set { signed = value; }
		}

		//for offset
		public double Intercept 
		{
			get { return intercept; }
			set { intercept = value; }
		}
		public double Slope 
		{
			get { return slope; }
			set { slope = value; }
		}
		public int NrBitsStored { get; set; }

        public int HighBitPosition { get; set; }

        //for dicom:
		//for instance/acquisition number
		public int[] InstanceNumber
		{
			get { return instanceNumber; }
			set { instanceNumber = value; }
		}
		//for slice location
		public double[] SliceLocation
		{
			get {return sliceLocation;}
			set { sliceLocation = value; }
		}
		//for description
		public string Description
		{ 
			get {return description; }
			set { description = value; }
		}
		/// <summary>
		/// Compares voxel counts only; voxel sizes may differ.
		/// </summary>
		public bool HasEqualDimensionsTo(IImageVolume imageVolume)
		{
			return imageVolume.NrOfVoxelsX == NrOfVoxelsX &&
				imageVolume.NrOfVoxelsY == NrOfVoxelsY &&
				imageVolume.NrOfVoxelsZ == NrOfVoxelsZ;
		}

		private double voxelSizeX;
		private double voxelSizeY;
		private double voxelSizeZ;
		private int nrOfVoxelsX;
		private int nrOfVoxelsY;
		private int nrOfVoxelsZ;
		private bool signed;
		private double intercept ;
		private double slope;
		private int[] instanceNumber;
		private double[] sliceLocation;
		private string description;

		public ImageRWslices32(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
			double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
		{
			try
			{
				sliceData32 = new long[NrOfVoxelsZ][,];
			
				for(int z = 0; z < NrOfVoxelsZ; z++)
					sliceData32[z] = new long[NrOfVoxelsY,NrOfVoxelsX];
			
			}
			catch(OutOfMemoryException e)
			{
				Console.WriteLine("out of memory" + e.Message);
				Console.WriteLine("starting garbage collcection...");
				try
				{
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();
				}
				catch{};
				try
				{
					sliceData32 = new long[NrOfVoxelsZ][,];
			
					for(int z = 0; z < NrOfVoxelsZ; z++)
						sliceData32[z] = new long[NrOfVoxelsY,NrOfVoxelsX];
				}
				catch(OutOfMemoryException e2)
				{
					Console.WriteLine("DEFINITELY out of memory" + e2.Message);
					Console.WriteLine("ImageRWslices32 allocation OutOfMemoryException");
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
		
		}

		public ImageRWslices32(string fileName)
		{
			// Either extension is stripped, so "scan", "scan.ics" and "scan.ids" all resolve to
			// the header scan.ics and the data file scan.ids.
			if(fileName.EndsWith(".ics"))
				fileName = fileName.Remove(fileName.Length-4);
			if(fileName.EndsWith(".ids"))
				fileName = fileName.Remove(fileName.Length-4);
			System.IO.FileInfo fi = new System.IO.FileInfo(fileName + ".ics");

			// Without a header, the constructor returns with no voxel data, so HasVoxelData
			// reports false.
			if(!fi.Exists)
				return;

			System.IO.TextReader tr = fi.OpenText();
			string myLine;
			string[] tokens;
			int readNrOfVoxelsX = -1;
			int readNrOfVoxelsY = -1;
			int readNrOfVoxelsZ = -1;
			// The header is scanned three times, reopened for each pass, so the layout, parameter
			// and Cava lines may appear in any order.
			using (tr)
			while((myLine = tr.ReadLine())!=null)
			{	
				tokens = myLine.Split('\t');
				// Sizes come from tokens 3 to 5, and token 2 is skipped. Because of the break, the
				// first matching line wins.
				if((tokens[0] == "layout") && (tokens[1] == "sizes"))
				{	
					readNrOfVoxelsX = Convert.ToInt32(tokens[3]);
					readNrOfVoxelsY = Convert.ToInt32(tokens[4]);
					readNrOfVoxelsZ = Convert.ToInt32(tokens[5]);
					break;
				}
			}

			// These defaults of 1.0 stay when no "parameter scale" line is found.
			double readVoxelSizeX = 1.0;
			double readVoxelSizeY = 1.0;
			double readVoxelSizeZ = 1.0;
            

			tr.Close();

			tr = fi.OpenText();
			using (tr)
			while((myLine = tr.ReadLine())!=null)
			{	
				tokens = myLine.Split('\t');
				if((tokens[0] == "parameter") && (tokens[1] == "scale"))
				{	
					// Parsed with the en-US culture, so a period is the decimal separator whatever
					// the machine's locale.
					readVoxelSizeX = double.Parse(tokens[3],ImageRW.culture_en_US);
					readVoxelSizeY = double.Parse(tokens[4],ImageRW.culture_en_US);
					readVoxelSizeZ = double.Parse(tokens[5],ImageRW.culture_en_US);
					
					break;
				}
					
				
			}

			tr.Close();
            //read Cava AABB in mm
			tr = fi.OpenText();
			using (tr)
			while((myLine = tr.ReadLine())!=null)
			{	
				tokens = myLine.Split('\t');
				if(tokens[0] == "Cava")
                {
					if(tokens[1] == "BBminMM")
					{
						// Parse errors are swallowed. Components assigned before the failing one
						// keep their new values.
						try
						{
							bbOffsetMM.x =  double.Parse(tokens[2],ImageRW.culture_en_US);
							bbOffsetMM.y = double.Parse(tokens[3],ImageRW.culture_en_US);
							bbOffsetMM.z = double.Parse(tokens[4],ImageRW.culture_en_US);
						}
						catch
						{}
					}
					else  if(tokens[1] == "isoImDim")
					{
						try
						{
							isoImDim.x =  int.Parse(tokens[2],ImageRW.culture_en_US);
							isoImDim.y = int.Parse(tokens[3],ImageRW.culture_en_US);
							isoImDim.z = int.Parse(tokens[4],ImageRW.culture_en_US);
						}
						catch
						{}
					}
					else if(tokens[1] == "isoImDist")
					{
						try
						{
							isoImDist.x =  double.Parse(tokens[2],ImageRW.culture_en_US);
							isoImDist.y = double.Parse(tokens[3],ImageRW.culture_en_US);
							isoImDist.z = double.Parse(tokens[4],ImageRW.culture_en_US);
						}
						catch
						{}
					}
					
                }
			}

			tr.Close();

			// All three sizes must have been found; otherwise nothing is allocated and
			// HasVoxelData stays false.
			if((readNrOfVoxelsX < 0) || (readNrOfVoxelsY < 0) || (readNrOfVoxelsZ < 0))
				return;

			System.IO.FileInfo dataInfo = new System.IO.FileInfo(fileName + ".ids");
			if(dataInfo.Exists)
			{
				// Checks the header sizes against the data file, at four bytes per voxel, before
				// allocating; the check runs only when the .ids file exists. Comparing Z with
				// availableVoxels / sliceVoxels avoids multiplying X·Y·Z. Example: a
				// 4,000,000-byte file holds 1,000,000 voxels; with 256 × 256 = 65,536 per slice,
				// at most 15 slices fit, so a header with Z = 16 is rejected.
				long availableVoxels = dataInfo.Length / sizeof(int);
				long sliceVoxels = (long)readNrOfVoxelsX * readNrOfVoxelsY;
				if((sliceVoxels > availableVoxels) ||
					((sliceVoxels > 0) && (readNrOfVoxelsZ > availableVoxels / sliceVoxels)))
				{
					Console.WriteLine("image sizes in " + fi.Name + " exceed the size of the data file");
					return;
				}
			}

			try
			{
				sliceData32 = new long[readNrOfVoxelsZ][,];
				for(int z = 0; z < readNrOfVoxelsZ; z++)
					sliceData32[z] = new long[readNrOfVoxelsY,readNrOfVoxelsX];
			}
			catch(OutOfMemoryException e)
			{
				Console.WriteLine("probably not enough memory" + e.Message);
				try
				{
					GC.Collect();
					GC.WaitForPendingFinalizers();
					GC.Collect();
				}
				catch{};
				try
				{
					sliceData32 = new long[readNrOfVoxelsZ][,];
					for(int z = 0; z < readNrOfVoxelsZ; z++)
						sliceData32[z] = new long[readNrOfVoxelsY,readNrOfVoxelsX];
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

			// Counts and sizes are assigned only after allocation succeeded.
			NrOfVoxelsX = readNrOfVoxelsX;
			NrOfVoxelsY = readNrOfVoxelsY;
			NrOfVoxelsZ = readNrOfVoxelsZ;
			
			VoxelSizeX = readVoxelSizeX;
			VoxelSizeY = readVoxelSizeY;
			VoxelSizeZ = readVoxelSizeZ;

			this.fileName = fi.Name;
			this.fullFileName =  fi.FullName;

			System.IO.FileInfo fileInfo =
				new System.IO.FileInfo(fileName + ".ids");
			System.IO.BinaryReader binRead = new
				System.IO.BinaryReader(fileInfo.OpenRead());

			
				
			// The data file is read as consecutive little-endian 32-bit integers: x varies
			// fastest, then y, then z. Each value is widened to long, and bytes beyond X·Y·Z
			// voxels are not read.
			for(int z = 0; z < NrOfVoxelsZ; z++)
			{
				for(int y = 0; y < NrOfVoxelsY; y++)
				{
					for(int x = 0; x < NrOfVoxelsX; x++)
						{
							sliceData32[z][y,x] = binRead.ReadInt32();
						}
					
				}
			}
			binRead.Close();
		}

        public ushort[,] GetSlice(int sliceIndex)
        {
            return null;
        }
        public ushort[][,] GetImageVolume()
        {
            return null;
        }
        public bool HasVoxelData
		{
			get
			{
				return sliceData32 != null;
			}
		}

		public bool SetVoxel(int x, int y, int z, int val)
		{
			sliceData32[z][y,x] = val;
			return true;
		}

        public long GetVoxel(int x, int y, int z)
        {
            return sliceData32[z][y, x];
        }

        /// <summary>
        /// Returns the same stored value as GetVoxel, without narrowing it to 16 bits.
        /// </summary>
        public long GetVoxel16(int x, int y, int z)
		{
			return sliceData32[z][y,x];
		}

		public virtual int this[int z, int y, int x]
		{
			get 
			{
                // The stored long is cast to int for the indexer.
                return (int) GetVoxel(x,y,z);
			}
			set
			{
				SetVoxel(x,y,z,value);
			}
		}

		public virtual int this[double zd, double yd, double xd]
		{
			get 
			{

				float xf = (float)xd;
				float yf = (float)yd;
				float zf = (float)zd;
				int xpos1, xpos2, ypos1, ypos2, zpos1, zpos2;
				float xx, rxx, yy, ryy, zz, rzz, retval;
				// Trilinear mode. Every other mode falls through to nearest-neighbour rounding
				// below.
				if((interpolationMode == InterpolationType.trilinear))
				{
					// The cast truncates toward zero. A lower index at or past the end returns 0,
					// while an upper index past the end is clamped to the last voxel, so on the
					// last plane both neighbours are the same voxel.
					xpos1 = (int) xf;
					if(xpos1 >= NrOfVoxelsX)
						return 0;
					xpos2 = xpos1+1;
					if(xpos2 >= NrOfVoxelsX)
						xpos2 = NrOfVoxelsX-1;
					ypos1 = (int)yf;
					if(ypos1 >= NrOfVoxelsY)
						return 0;
					ypos2 = ypos1+1;
					if(ypos2 >= NrOfVoxelsY)
						ypos2 = NrOfVoxelsY-1;
					zpos1 = (int)zf;
					if(zpos1 >= NrOfVoxelsZ)
						return 0;
					zpos2 = zpos1+1;
					if(zpos2 >= NrOfVoxelsZ)
						zpos2 = NrOfVoxelsZ-1;

					// These are the fractional weights. For xf = 2.25: xpos1 = 2, xpos2 = 3, xx =
					// 0.25 and rxx = 0.75, so along x the value is 0.75·v[2] + 0.25·v[3]. The y
					// and z axes combine the same way.
					xx = xf-xpos1;
					rxx = 1.0f-xx;
					yy = yf-ypos1;
					ryy = 1.0f-yy;
					zz = zf-zpos1;
					rzz = 1.0f-zz;
					
					
					// Rejects negative lower indices; the upper indices were already clamped.
					if ((xpos1>=0) && (xpos2<NrOfVoxelsX) && (ypos1>=0) && (ypos2<NrOfVoxelsY) && (zpos1>=0) && (zpos2<NrOfVoxelsZ))
					{
						retval = (((rxx*(float)GetVoxel(xpos1, ypos1, zpos1)+xx*(float)GetVoxel(xpos2, ypos1, zpos1))*ryy+	
							(rxx*(float)GetVoxel(xpos1, ypos2, zpos1)+xx*(float)GetVoxel(xpos2, ypos2, zpos1))*yy)*rzz+
							((rxx*(float)GetVoxel(xpos1, ypos1, zpos2)+xx*(float)GetVoxel(xpos2, ypos1, zpos2))*ryy+
							(rxx*(float)GetVoxel(xpos1, ypos2, zpos2)+xx*(float)GetVoxel(xpos2, ypos2, zpos2))*yy)*zz);
						
					}        
					else
					{
						retval = 0;
					}
					// Negative interpolated values become 0, and the rest are truncated to int.
					return (int) Math.Max(0,retval);


				}	
				// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
				int xpos = (int)Math.Round(xf);  
				int ypos = (int)Math.Round(yf);
				int zpos = (int)Math.Round(zf);
				if ((xpos>=0) && (xpos<NrOfVoxelsX) && (ypos>=0) && (ypos<NrOfVoxelsY) && (zpos>=0) && (zpos<NrOfVoxelsZ))
				
				{
					// Reads through the integer indexer, so the result is the stored value cast to
					// int.
					return (this[zpos, ypos, xpos]);	
				}
				{
					return 0;
				}
				
				
			}
		}
		
		public void Clear()
		{
			// Clears X·Y elements per slice, which is each slice's full length.
			for(int z = 0; z < NrOfVoxelsZ; z ++)
				Array.Clear(sliceData32[z],0,NrOfVoxelsX*NrOfVoxelsY);
		}
	}
}
