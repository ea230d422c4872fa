/*
 * Holds a field of 3D vectors, one DoubleVector3D per voxel, in [z][y, x] slice arrays. It is
 * built either empty from counts and voxel sizes, or by reading three scalar images with suffixes
 * .x, .y and .z and taking each voxel's components from them. Indexers take (z, y, x) or a point
 * and forward to GetVoxel and SetVoxel, which take (x, y, z).
 */
using Geometry;

namespace ImageClasses
{
	public class ImageVec
	{
		private DoubleVector3D[][,] sliceData;
		public int  NrOfVoxelsX;
		public int  NrOfVoxelsY;
		public int  NrOfVoxelsZ;
		public double VoxelSizeX;
		public double VoxelSizeY;
		public double VoxelSizeZ;
		
		public ImageVec(string fileName)
		{
			ImageRWfloat imX = ImageRWfloat.readIdsImage(fileName + ".x");
			ImageRWfloat imY = ImageRWfloat.readIdsImage(fileName + ".y");
			ImageRWfloat imZ = ImageRWfloat.readIdsImage(fileName + ".z");

			// Geometry comes from the .x image alone; the .y and .z images are read with the same
			// counts.
			this.NrOfVoxelsX = imX.NrOfVoxelsX;
			this.NrOfVoxelsY = imX.NrOfVoxelsY;
			this.NrOfVoxelsZ = imX.NrOfVoxelsZ;
		
			this.VoxelSizeX = imX.VoxelSizeX;
			this.VoxelSizeY = imX.VoxelSizeY;
			this.VoxelSizeZ = imX.VoxelSizeZ;
			try
			{
				sliceData = new DoubleVector3D[NrOfVoxelsZ][,];
				
				for(int z = 0; z < NrOfVoxelsZ; z++)
					sliceData[z] = new DoubleVector3D[NrOfVoxelsY,NrOfVoxelsX];
			}
			catch
			{ throw; }
			for(int z = 0; z < NrOfVoxelsZ; z++)
			{
				for(int y = 0; y < NrOfVoxelsY; y++)
					for(int x = 0; x < NrOfVoxelsX; x++)
						sliceData[z][y,x] = new DoubleVector3D(
							imX[z,y,x],
							imY[z,y,x],
							imZ[z,y,x]);

			}

		}

		public ImageVec(int NrOfVoxelsX, int NrOfVoxelsY, int NrOfVoxelsZ,
			double VoxelSizeX, double VoxelSizeY, double VoxelSizeZ)
		{
			this.NrOfVoxelsX = NrOfVoxelsX;
			this.NrOfVoxelsY = NrOfVoxelsY;
			this.NrOfVoxelsZ = NrOfVoxelsZ;
		
			this.VoxelSizeX = VoxelSizeX;
			this.VoxelSizeY = VoxelSizeY;
			this.VoxelSizeZ = VoxelSizeZ;
			try
			{
				sliceData = new DoubleVector3D[NrOfVoxelsZ][,];
				
				for(int z = 0; z < NrOfVoxelsZ; z++)
					sliceData[z] = new DoubleVector3D[NrOfVoxelsY,NrOfVoxelsX];
			}
			catch
			{ throw; }

		}
		
		public void SetVoxel(int x, int y, int z, DoubleVector3D val)
		
			{
				sliceData[z][y,x] = val;
				
			}
		
		public DoubleVector3D GetVoxel(int x, int y, int z)
		
		{	
			return 	sliceData[z][y,x];
			
		}
		
		
		/// <summary>
		/// Argument order is z, y, x, the reverse of GetVoxel and SetVoxel.
		/// </summary>
		public DoubleVector3D this[int z, int y, int x]
		{
			get 
			{
				return GetVoxel(x, y, z);
			}
			set
			{
				SetVoxel(x,y,z,value);
			}
		}
	
		public DoubleVector3D this[IntPoint3D p]
		{
			get 
			{
				return GetVoxel(p.x,p.y,p.z);
			}
			set
			{
				SetVoxel(p.x,p.y,p.z,value);
			}
		}

		/// <summary>
		/// Visits interior voxels only, from 1 to N-2 on each axis, because a central difference
		/// needs a neighbour on both sides.
		/// </summary>
		public ImageVec getGrads()
		{
			MathUtil.CovarianceMatrix me;
			int x,y,z;
			ImageVec result = new ImageVec(NrOfVoxelsX, NrOfVoxelsY, NrOfVoxelsZ, VoxelSizeX,VoxelSizeY,VoxelSizeZ);

			for(z = 1; z < NrOfVoxelsZ-1; z++)
			{
				for(y = 1; y < NrOfVoxelsY-1; y++)
					for(x = 1; x < NrOfVoxelsX-1; x++)
					{
						DoubleVector3D d1,d2,d3;

						// Central differences of the vector field along x, y and z. Each spans two
						// voxels and is not divided by the voxel spacing.
						d1 = this[z,y,x+1]-this[z,y,x-1];
						d2 = this[z,y+1,x]-this[z,y-1,x];
						d3 = this[z+1,y,x]-this[z-1,y,x];
						
						
						// Only the first row of the 3×3 matrix is filled, from d1's components;
						// the other entries stay 0 when the eigenvalues are computed.
						double[,] sym = new double[3,3];
						sym[0,0] = d1.x;
						sym[0,1] = d1.y;
						sym[0,2] = d1.z;
						
						me = new MathUtil.CovarianceMatrix(sym);
						me.GetEigenvals();
					}
			}
			return result;
		}
	}
}
