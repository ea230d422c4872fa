/*
 * The base interface carries voxel counts, voxel sizes, a description and a dimension comparison.
 * The derived interfaces add voxel access for 16-bit and 8-bit slice storage, and the 16-bit one
 * also adds an intercept and slope. The 1-bit one adds nothing.
 */
namespace Interfaces
{
    public interface IImageVolume
    {
        int NrOfVoxelsX { get; }
        int NrOfVoxelsY { get; }
        int NrOfVoxelsZ { get; }
        double VoxelSizeX { get; }
        double VoxelSizeY { get; }
        double VoxelSizeZ { get; }
        string Description { get; set; }
        bool HasEqualDimensionsTo(IImageVolume imageVolume);
    }

    public interface IImageVolume16bitSlices : IImageVolume
    {
        int this[int z, int y, int x] { get; set; }
        int this[double zd, double yd, double xd] { get; }   // interpolated
        double Intercept { get; set; }
        double Slope { get; set; }
    }

    public interface IImageVolume8bitSlices : IImageVolume
    {
        byte this[int z, int y, int x] { get; set; }
        byte[][,] GetImageVolume();   // the slices themselves, not a copy
    }

    public interface IImageVolume1bitSlices : IImageVolume
    {
    }
}
