/*
 * Takes exactly one argument, the output folder; fills a 16-bit slice volume voxel by voxel,
 * smooths and writes it under the base name "ball", then opens that name again through the path
 * constructor and prints the size, voxel size and value statistics it reads back.
 */
using System;
using System.IO;
using ImageClasses;

namespace ImageClassesExample
{
    // Builds a bright ball, smooths it, writes it as ICS/IDS into the folder given and reads it back.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono ImageClassesExample.exe <output folder>");
                return 1;
            }
            Directory.CreateDirectory(args[0]);
            // Base name without extension; the writer adds its own, as the ".ics" printed below
            // shows.
            string name = Path.Combine(args[0], "ball");

            ImageRWslices16 im = new ImageRWslices16(32, 32, 16, 0.5, 0.5, 1.0);
            im.Intercept = -1024;
            for (int z = 0; z < im.NrOfVoxelsZ; z++)
                for (int y = 0; y < im.NrOfVoxelsY; y++)
                    for (int x = 0; x < im.NrOfVoxelsX; x++)
                    {
                        // Offsets in mm from voxel (16, 16, 8); a squared distance of at most 25
                        // means within 5 mm of that centre.
                        double dx = (x - 16) * im.VoxelSizeX, dy = (y - 16) * im.VoxelSizeY, dz = (z - 8) * im.VoxelSizeZ;
                        im[z, y, x] = dx * dx + dy * dy + dz * dz <= 25.0 ? 2024 : 1024;   // 1000 HU ball of radius 5 mm in water
                    }
            im.SmoothGaussXYZ(1.0);
            im.WriteIdsImage(name);

            ImageRWslices16 back = new ImageRWslices16(name);
            Console.WriteLine("{0}: {1} x {2} x {3} voxels of {4} x {5} x {6} mm", name + ".ics",
                back.NrOfVoxelsX, back.NrOfVoxelsY, back.NrOfVoxelsZ, back.VoxelSizeX, back.VoxelSizeY, back.VoxelSizeZ);
            Console.WriteLine("min {0}  max {1}  mean {2:0.00}", back.Min(), back.Max(), back.Mean());
            return 0;
        }
    }
}
