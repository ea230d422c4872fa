/*
 * Builds a mono-energetic volume voxel by voxel as a weighted sum of a scatter volume and a photo
 * volume, plus an optional noise volume. The weights come from a text lookup file, taken from the
 * row whose first column equals the requested kV. The ref overload does all the work: it reuses or
 * allocates the target, sets fixed intercepts on every volume involved, reads the weights through
 * readLookUpFile, and fills the target in parallel, one z slice per iteration. A kV of 0 skips the
 * weights and returns a copy of the photo volume.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;

using Interfaces;

namespace ImageClasses
{
    public class MonoEnergy
	{
		/// <summary>
		/// FileInfo resolves this bare name against the process's current working directory, so the
		/// lookup file has to be there.
		/// </summary>
		static string lookUpTableName = "calc_scatter_and_photo_image_coefs_for_the_mix.m";

		/// <summary>
		/// Passes a null target so the ref overload allocates one; the result stays null when
		/// scatterIm is null.
		/// </summary>
		public static IImageVolume16bitSlices generateMonoEnergyIm(string kVstring, int version, IImageVolume16bitSlices scatterIm, IImageVolume16bitSlices photoIm, double noise = 0.0, IImageVolume16bitSlices noiseIm = null)
        {
            IImageVolume16bitSlices im = null;
            generateMonoEnergyIm(ref im, kVstring, version, scatterIm, photoIm, noiseIm);
            return im;
        }
        public static void generateMonoEnergyIm(ref IImageVolume16bitSlices monoImIn, string kVstring, int version, IImageVolume16bitSlices scatterIm, IImageVolume16bitSlices photoIm, IImageVolume16bitSlices noiseIm = null)
        {

			if (scatterIm == null)
			{
				return;
			}
			IImageVolume16bitSlices monoIm = monoImIn;
            // A caller's target is reused only when its dimensions match scatterIm; otherwise a
            // new volume shaped like scatterIm replaces it in the caller's variable too.
            if (monoIm == null || !monoIm.HasEqualDimensionsTo(scatterIm))
				monoImIn = monoIm = ImageVolumeUtilities.newImageSlices16LikeThis(scatterIm);

            if (noiseIm != null)
                noiseIm.Intercept = -2048;
            // The intercepts are written onto the caller's own input volumes and remain changed
            // after the call; version 0 gives scatter and photo different offsets, and any other
            // version gives both -1524.
            if (version == 0)
            {
                scatterIm.Intercept = -2024;
                photoIm.Intercept = -3024;
            }
            else
            {
                scatterIm.Intercept = -1524;
                photoIm.Intercept = -1524;
            }

            monoIm.Intercept = -1024;

			// Here the caller's target is replaced by a copy of photoIm, so any volume allocated
			// above is dropped and the intercepts set above have no effect on the voxels.
			if (Double.Parse(kVstring) == 0)
			{
				monoImIn = ImageVolumeUtilities.Copy(photoIm);
				monoImIn.Intercept = photoIm.Intercept;
            }
            else
            {
                // An out-of-range kV is only logged; the lookup still runs and succeeds if the
                // file holds a row for it.
                if (Double.Parse(kVstring) < 10 || Double.Parse(kVstring) > 200)
                    System.Console.WriteLine("kV String not within range of 10<=kVString<=200");

                double[] coeffs = readLookUpFile(lookUpTableName, kVstring);

                // On this path the target has already been allocated or reused, so the caller gets
                // a volume whose voxels were never written.
                if (coeffs == null)
                {
                    System.Console.WriteLine("Could not load m file");
                    return;
                }

                System.Console.WriteLine(coeffs[0] + " : " + coeffs[1]);

                // Each iteration writes only its own z slice of monoIm and only reads the inputs,
                // so the slices need no locking.
                Parallel.For(0, monoIm.NrOfVoxelsZ, zz =>
                {
                    for (int y = 0; y < monoIm.NrOfVoxelsY; y++)
                    {
                        for (int x = 0; x < monoIm.NrOfVoxelsX; x++)
                        {
                            double nn = 0;
                            if (noiseIm != null)
                                nn = (int)(noiseIm[zz, y, x] + noiseIm.Intercept);

                            // Each term converts a stored value to real units with its intercept
                            // plus HUoffset, then the sum is converted back with the target's
                            // -1024 intercept. If the weighted sum plus noise, minus HUoffset, is
                            // -1024, the stored value is 0; anything lower is clamped to 0.
                            monoIm[zz, y, x] = Math.Max(0, (Int32)System.Math.Round((scatterIm[zz, y, x] + scatterIm.Intercept + ImageRW.HUoffset) * coeffs[1] + (photoIm[zz, y, x] + photoIm.Intercept + ImageRW.HUoffset) * coeffs[0] + nn - ImageRW.HUoffset - monoIm.Intercept));
                        }
                    }
                });
            }
            return;
		}

		/// <summary>
		/// Returns {second column, third column} from the first row of the M=[ ... ]; block whose
		/// first column equals kVstring, or null if the file is missing or no row matches.
		/// </summary>
		static private double[] readLookUpFile(string fileName, string kVstring)
        {
            FileInfo fil = new FileInfo(fileName);
			if (!fil.Exists)
				return null;

            TextReader reader = fil.OpenText();
            List<string> lines = new List<string>();

            // The first line is always discarded, even if it is the M=[ line.
            reader.ReadLine();

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The M=[ line is consumed here, so any values on that same line are never parsed.
                if (line.StartsWith("M=["))
                    break;
            }

            while ((line = reader.ReadLine()) != null)
            {
                lines.Add(line);
                if (line.EndsWith("];"))
                {
                    // The closing "];" is stripped so the last row parses like the others.
                    lines[lines.Count - 1] = line.Substring(0, line.Length - 2);
                    break;
                }
            }

            reader.Close();

            for (int i = 0; i < lines.Count; i++)
                lines[i] = lines[i].Trim(' ');

            // kVstring is parsed with the current culture, while the file's columns are parsed
            // with the invariant culture.
            double kV = Convert.ToDouble(kVstring);

            foreach (string e in lines)
            {
                try
                {
                    string[] splitLine = e.ToLower().Split(' ', '\t');
                    List<string> fields = new List<string>();
                    foreach (var ee in splitLine)
                    {
                        if (ee.Length > 0)
                            fields.Add(ee);
                    }
                    double kv = Convert.ToDouble(fields[0], CultureInfo.InvariantCulture);
                    double c1 = Convert.ToDouble(fields[1], CultureInfo.InvariantCulture);
                    double c2 = Convert.ToDouble(fields[2], CultureInfo.InvariantCulture);
                    // The match requires exact double equality; for example, kV "80" matches a row
                    // beginning "80" or "80.0" but not "80.5".
                    if (kv == kV)
                        return new double[] { c1, c2 };
                }
                catch
                { }
            }

            return null;

        }
	}
}
