/*
 * Computes the Euclidean distance, in the image's physical units, between two points given in
 * voxel coordinates, scaling each axis difference by the image's voxel size before squaring. The
 * overloads accept pairs of integer, double and colour points, or raw integer coordinates, and all
 * share one formula that reads only the x, y and z of each point.
 */
namespace ImageClasses;

using System;
using Interfaces;
using Geometry;

public static class PointDistance
{
	// all types of distances are calculated here
	// based on point type input

	// IntPoint3D
	public static double pointDist(IImageVolume image, IntPoint3D p, IntPoint3D pp)
	{
		// Scaling comes before squaring so that non-cubic voxels count correctly; e.g. a 4-voxel x
		// step with VoxelSizeX 0.25 adds 1.0.
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		// E.g. scaled differences 3, 4 and 0 give 5, and swapping the two points gives the same
		// result.
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}


	/// <summary>
	/// Takes the second point as separate integer coordinates instead of a point.
	/// </summary>
	public static double pointDist(IImageVolume image,
								   IntPoint3D p, int x, int y, int z)
	{
		var xx = (p.x - x) * image.VoxelSizeX;
		var yy = (p.y - y) * image.VoxelSizeY;
		var zz = (p.z - z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}

	public static double pointDist(IImageVolume image,
								   IntPoint3D p, DoublePoint3D pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}

	// DoublePoints
	public static double pointDist(IImageVolume image,
								   DoublePoint3D p, IntPoint3D pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}


	public static double pointDist(IImageVolume image,
								   DoublePoint3D p, DoublePoint3D pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}

	// ColorPoints
	public static double pointDist(IImageVolume image,
								   ColorPoint p, DoublePoint3D pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}

	public static double pointDist(IImageVolume image,
								   ColorPoint p, IntPoint3D pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}

	public static double pointDist(IImageVolume image,
								   ColorPoint p, ColorPoint pp)
	{
		var xx = (p.x - pp.x) * image.VoxelSizeX;
		var yy = (p.y - pp.y) * image.VoxelSizeY;
		var zz = (p.z - pp.z) * image.VoxelSizeZ;
		return Math.Sqrt(xx * xx + yy * yy + zz * zz);
	}
}
