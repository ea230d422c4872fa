/*
 * Base class for the neighbourhood walkers: call first() with an origin, then next() while isValid
 * holds, and read dist after each step.
 */
using Interfaces;
using Geometry;

namespace ImageClasses
{
	public abstract class NeighborhoodIterator
	{
		public IntPoint3D pOrigin;
		public int iter;
		public int nNeighborhood;
		public IImageVolume image;
		public double dist;
		public bool isValid = true;
		public double[,,] distMatrix = new double[3, 3, 3];

		public abstract IntPoint3D first(IntPoint3D origin);
		public abstract IntPoint3D first(GrowPoint origin);
		public abstract IntPoint3D next();
	}
}
