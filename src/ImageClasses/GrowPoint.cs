using System;

namespace ImageClasses
{
	// used by growvolume for forcing other structures to be visited
	[Serializable]
	public struct GrowPoint
	{
		/// <summary>
		/// Being a struct, a copy taken from an array or list is independent, so edits must be
		/// written back to the collection.
		/// </summary>
		public int x;
		public int y;
		public int z;
		public int val;
		public int label;
		public double remaingDist;
	}
}
