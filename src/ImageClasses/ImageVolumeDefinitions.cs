namespace ImageClasses
{
	public enum BoundaryType
	{
		zero,
		reflected,
		periodic,
		continued
	}

	public enum InterpolationType
	{
		nearestNeighbor,
		trilinear,
		tricubic,
		triquadratic,
		Catmull_Rom,
		Franz_quadratic_cubic
	}

	public enum ImageEncoding
	{
		BigEndian,
		LittleEndian
	}

	/// <summary>
	/// These enums take implicit values from 0 in declaration order, so reordering or inserting
	/// members changes any numbers already stored.
	/// </summary>
	public enum ImageType
	{
		block8,
		block16,
		slices1,
		slices8,
		slices16,       // 16 bit signed
		slices24,
		cubes8,
		cubes16,
		lines8,
		lines16,
		floatBlock,		// full image single float
		floatSlices,	// slices single float
		floatCubes,		// cubes single float
		hash			// hash tables ( not supported for most things )
	}

	public enum SubsamplingMode
	{
		Sub12,
		Iso12,
		Sub23,
		Iso23,
		Sub34,
		Iso34,
		Sub45,
		Iso45,
	}

}
