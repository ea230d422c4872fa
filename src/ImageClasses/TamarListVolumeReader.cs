namespace ImageClasses;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Reads a tagged binary file whose pixel data is a flat list of 16-bit samples.
/// </summary>
public class TamarListVolumeReader
{
	// removes bits from 3 byte to make 1 byte for storing image in Tamar format
	// incomming data => 16 bits only
	public static Interfaces.IImageVolume8bitSlices read(string fileName, Byte byteFillVal = 1)
	{
		// Returns null when a required tag is missing or a field would run past the end of the
		// file.
		Byte[] buff = File.ReadAllBytes(fileName);

		//Image Characteristics
		Byte[] imSize = new Byte[] { 0xa1, 0x07, 0x07, 0x10 }; // ??
		Byte[] imPixelSpacing = new Byte[] { 0xa1, 0x07, 0x08, 0x10 }; //??
		Byte[] imUnknown = new Byte[] { 0xa1, 0x07, 0x09, 0x10 }; // ??
		Byte[] imDescription = new Byte[] { 0x20, 0, 0, 0x40 }; // DESCRIPTION

		// The description is optional; without it the text stays "".
		int idesc = findTagEnd(buff, imDescription);
		string descriptionText = "";
		if (idesc > 0)
		{
			descriptionText = readTagString(buff, idesc) ?? "";

			// remove trail space
			descriptionText = descriptionText.TrimEnd(' ');

			// remove starting space
			descriptionText = descriptionText.TrimStart(' ');
		}

		int iz = findTagEnd(buff, imSize);
		if (iz < 0) { return null; }

		int ipix1 = findTagEnd(buff, imPixelSpacing);
		if (ipix1 < 0) { return null; }

		int ipix4 = findTagEnd(buff, imUnknown);
		if (ipix4 < 0) { return null; }

		// The dimensions are three 16-bit values that start 4 bytes after the size tag ends.
		if (!hasBytes(buff, iz + 4, 6)) { return null; }

		int x = readUint16(buff, iz + 4);       //xyz nothing special about this
		int y = readUint16(buff, iz + 6);
		int z = readUint16(buff, iz + 8);

		if (x < 0 || y < 0 || z < 0) { return null; }

		double pixX, pixY, pixZ;
		string spacingText = readTagString(buff, ipix1);
		if (spacingText == null) { return null; }

		string[] spacing = spacingText.Split('\\');
		if (spacing.Length < 12) { return null; }

		var imageProps = new System.Collections.Generic.List<double>();
		for (int j = 0; j < 12; j++)  // read first 12 numbers (not sure what they are, perhaps spacing etc)
		{
			imageProps.Add(Convert.ToDouble(spacing[j], System.Globalization.CultureInfo.InvariantCulture));
		}

		Console.WriteLine(x);
		Console.WriteLine(y);
		Console.WriteLine(z);

		pixX = 1;
		pixY = 1;
		pixZ = 1;

		//Image Data (read list of values)
		if (!hasBytes(buff, ipix4 + 4, 4)) { return null; }

		// This is read as a signed int. A length with the top bit set becomes negative, and
		// hasBytes then rejects it.
		int buflength = readUint32(buff, ipix4 + 4);
		Console.WriteLine("bufferLength " + buflength);

		// Skip the 4 bytes after the tag and the 4-byte length to reach the samples.
		int ibufstart = ipix4 + 8;

		Console.WriteLine("remaining bytes " + (buff.Length - ibufstart));

		if (!hasBytes(buff, ibufstart, buflength)) { return null; }

		// Two bytes per sample; an odd length drops the last byte. Example: buflength 7 gives 3
		// samples.
		short[] imlist1 = new short[buflength / 2];

		for (int i = ibufstart, j = 0; j < imlist1.Length && i + 1 < buff.Length; i += 2, j++)
		{
			imlist1[j] = BitConverter.ToInt16(new byte[] { buff[i], buff[i + 1] }, 0);
		}

		ListVolRW rw = new ListVolRW(imlist1, new int[] { x, y, z });

		Console.WriteLine(rw);

		var eightBitIm = rw.createImageFromList(new double[] { pixX, pixY, pixZ }, byteFillVal);

		eightBitIm.Description = descriptionText;

		return eightBitIm;
	}

	//how to read strings from DICOM tags, length of string is defined in two bytes
	private static string readTagString(byte[] buff, int iTagEnd)
	{
		// The two bytes after the tag end are skipped. The length sits at +2 and the text starts
		// at +4.
		if (!hasBytes(buff, iTagEnd + 2, 2)) { return null; }

		int nchar = readUint16(buff, iTagEnd + 2);
		Console.WriteLine(nchar);

		if (!hasBytes(buff, iTagEnd + 4, nchar)) { return null; }

		return readString(buff, iTagEnd + 4, nchar);
	}

	private static bool hasBytes(byte[] buff, int i, int nBytes)
	{
		// Written as i <= Length - nBytes so that i + nBytes cannot overflow int.
		return i >= 0 && nBytes >= 0 && i <= buff.Length - nBytes;
	}

	//tags have fixed pattern and string length is in there
	private static string readString(byte[] buff, int i, int nBytes)
	{
		byte[] b = new byte[nBytes];

		for (int j = 0; j < nBytes; j++)
		{
			b[j] = buff[i + j];
		}

		return Encoding.UTF8.GetString(b, 0, b.Length);

	}

	//Some auxilliary functions to read different sized ints etc.
	private static int readUint16(byte[] buff, int i)
	{
		// BitConverter follows the host byte order, so the file is read as little-endian only on
		// little-endian machines.
		return BitConverter.ToUInt16(new byte[] { buff[i], buff[i + 1] }, 0);
	}

	private static int readUint16Reverse(byte[] buff, int i)
	{
		return BitConverter.ToUInt16(new byte[] { buff[i + 1], buff[i] }, 0);
	}

	private static int readUint32(byte[] buff, int i)
	{
		return BitConverter.ToInt32(new byte[] { buff[i], buff[i + 1], buff[i + 2], buff[i + 3] }, 0);
	}

	private static double readDouble64(byte[] buff, int i)
	{
		return BitConverter.ToDouble(new byte[] { buff[i], buff[i + 1], buff[i + 2], buff[i + 3],
												  buff[i + 4], buff[i + 5], buff[i + 6], buff[i + 7] }, 0);
	}

	/// <summary>
	/// Reverses the four bytes. Example: 0x11223344 becomes 0x44332211.
	/// </summary>
	private static int SwapEndianness(int value)
	{
		var b1 = (value >> 0) & 0xff;
		var b2 = (value >> 8) & 0xff;
		var b3 = (value >> 16) & 0xff;
		var b4 = (value >> 24) & 0xff;

		return b1 << 24 | b2 << 16 | b3 << 8 | b4 << 0;
	}

	/// <summary>
	/// Returns the index just after the first occurrence of the pattern, or -1 if it is not found.
	/// </summary>
	private static int findTagEnd(byte[] buff, byte[] tag)
	{
		//find tags (look for given pattern), e.g. 0xa1, 0x07, 0x07, 0x10
		for (int i = 0; i < (buff.Length - tag.Length); i++)
		{
			bool found = true;

			for (int j = 0; j < tag.Length && found; j++)
			{
				if (buff[i + j] != tag[j])
				{
					found = false;
				}
			}

			if (found)
			{
				return i + tag.Length;
			}
		}

		return -1;
	}
}
