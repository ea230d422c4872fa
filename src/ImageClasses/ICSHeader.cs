/*
 * Reads and writes the text header of an ICS image: size, bit depth, voxel spacing, origin, axis
 * vectors, sign, byte order, compression and a few history values. Fields start at fixed defaults
 * (unit spacing, identity axes, sizes of -1), and readICS overwrites only what the file mentions,
 * so a missing or partial header leaves those defaults. Callers read the results through the
 * properties, may set size, spacing, origin and compression, and then call writeICS to emit a new
 * header from the current values. Only the header is handled; no voxel data is read or written.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace ImageClasses
{
    public class ICSHeader
    {
        /// <summary>
        /// readICS sets GZIP only for a "compression gzip" entry, and writeICS writes a compression
        /// line only for GZIP.
        /// </summary>
        public enum CompressionType
        {
            Uncompressed = 0,
            GZIP = 1,
            Unknown = 2
        }

        private double voxelSizeX = 1.0;
        private double voxelSizeY = 1.0;
        private double voxelSizeZ = 1.0;
        /// <summary>
        /// -1 means not read; the layout sizes line replaces these values.
        /// </summary>
        private int nrOfBits = -1;
        private int nrOfVoxelsX = -1;
        private int nrOfVoxelsY = -1;
        private int nrOfVoxelsZ = -1;
        private bool signed;
        /// <summary>
        /// Stays 1 unless the header's byte_order line gives a first number larger than the second,
        /// in which case readICS stores 2.
        /// </summary>
        private int byteOrder = 1;
        private CompressionType comType;
        private double xOrigin;
        private double yOrigin;
        private double zOrigin;
        /// <summary>
        /// The axis components default to the identity: the diagonal entries are 1 and the others
        /// 0.
        /// </summary>
        private double xAxisX = 1.0;
        private double yAxisY = 1.0;
        private double zAxisZ = 1.0;
        private double yAxisX;
        private double zAxisX;
        private double xAxisY;
        private double zAxisY;
        private double xAxisZ;
        private double yAxisZ;
        /// <summary>
        /// Rescale values taken from history lines; both stay 0 when the header has none.
        /// </summary>
        private double intercept;
        private double slope;
        private string patientAge;
        private string patientSex;

        public ICSHeader()
        {
        }

        /// <summary>
        /// The file is parsed during construction; a missing file leaves every default and raises
        /// no error.
        /// </summary>
        public ICSHeader(string fileName)
        {
            readICS(fileName);
        }

        private void readICS(string fileName)
        {
            FileInfo file = null;
            // The ".ics" extension is optional and added when absent, so "scan" and "scan.ics"
            // open the same file.
            if (fileName.EndsWith(".ics"))
            {
                file = new FileInfo(fileName);
            }
            else
            {
                file = new FileInfo(fileName + ".ics");
            }

            if (!file.Exists)
            {
                return;
            }
            using TextReader tr = file.OpenText();
            string line;
            while ((line = tr.ReadLine()) != null)
            {
                // Fields are tab-separated; a line with no tab is split on spaces instead, so a
                // space-delimited header is read the same way.
                string[] entries = line.Split('\t');
                if (entries.Length == 1)
                {
                    entries = line.Split(' ');
                }
                // Only the first field selects the branch, and the only layout line used is the
                // sizes line.
                if (entries[0] == "layout")
                {
                    if (entries[1] == "sizes")
                    {
                        // Fields follow the layout order bits, x, y, z; e.g. "layout sizes 16 512
                        // 512 100" gives 16 bits and a 512 x 512 x 100 volume.
                        nrOfBits = Convert.ToInt32(entries[2]);
                        nrOfVoxelsX = Convert.ToInt32(entries[3]);
                        nrOfVoxelsY = Convert.ToInt32(entries[4]);
                        nrOfVoxelsZ = Convert.ToInt32(entries[5]);
                    }
                }
                else if (entries[0] == "parameter")
                {
                    if (entries[1] == "scale")
                    {
                        // Field 2 is the scale of the bits dimension, so the spatial spacings
                        // start at field 3. ImageRW.culture_en_US is the same culture writeICS
                        // formats with, so written numbers read back unchanged.
                        voxelSizeX = Double.Parse(entries[3],
                            ImageRW.culture_en_US);
                        voxelSizeY = Double.Parse(entries[4],
                            ImageRW.culture_en_US); ;
                        voxelSizeZ = Double.Parse(entries[5],
                            ImageRW.culture_en_US); ;
                    }
                    else if (entries[1] == "origin" || entries[1] == "ImagePositionPatient")
                    {
                        // Both keywords fill the same origin fields, again skipping field 2.
                        xOrigin = Double.Parse(entries[3], ImageRW.culture_en_US);
                        yOrigin = Double.Parse(entries[4], ImageRW.culture_en_US); ;
                        zOrigin = Double.Parse(entries[5], ImageRW.culture_en_US); ;
                    }
                    else if (entries[1] == "axisX")
                    {
                        // Each axis line gives one axis vector's x, y and z components in fields 3
                        // to 5.
                        xAxisX = Double.Parse(entries[3],
                            ImageRW.culture_en_US);
                        yAxisX = Double.Parse(entries[4],
                            ImageRW.culture_en_US); ;
                        zAxisX = Double.Parse(entries[5],
                            ImageRW.culture_en_US); ;
                    }
                    else if (entries[1] == "axisY")
                    {
                        xAxisY = Double.Parse(entries[3],
                            ImageRW.culture_en_US);
                        yAxisY = Double.Parse(entries[4],
                            ImageRW.culture_en_US); ;
                        zAxisY = Double.Parse(entries[5],
                            ImageRW.culture_en_US); ;
                    }
                    else if (entries[1] == "axisZ")
                    {
                        xAxisZ = Double.Parse(entries[3],
                            ImageRW.culture_en_US);
                        yAxisZ = Double.Parse(entries[4],
                            ImageRW.culture_en_US); ;
                        zAxisZ = Double.Parse(entries[5],
                            ImageRW.culture_en_US); ;
                    }
                }
                else if (entries[0] == "representation")
                {
                    if (entries[1] == "sign")
                    {
                        // Only the exact word "signed" sets the flag; any other value leaves it
                        // false.
                        if (entries[2] == "signed")
                        {
                            signed = true;
                        }
                    }
                    else if (entries[1] == "byte_order")
                    {
                        // The two numbers are compared, e.g. "byte_order 2 1" gives 2 and
                        // "byte_order 1 2" keeps 1; with fewer than four fields the default stays.
                        if (entries.Length >= 4 && (Convert.ToInt32(entries[2]) >
                            Convert.ToInt32(entries[3])))
                        {
                            byteOrder = 2;
                        }
                    }
                    else if (entries[1] == "compression")
                    {
                        if (entries[2] == "gzip")
                        {
                            comType = CompressionType.GZIP;
                        }
                    }
                }
                else if (line.StartsWith("history"))
                {
                    // History lines are matched on the whole line text; age and sex take the text
                    // after the first '=' and before any second one.
                    if (line.Contains("Patient's Age"))
                    {
                        entries = line.Split('=');
                        patientAge = entries[1];
                    }
                    else if (line.Contains("Patient's Sex"))
                    {
                        entries = line.Split('=');
                        patientSex = entries[1];
                    }
                    else if (line.Contains("rescale_slope"))
                    {
                        // Takes the third tab-separated field, e.g. "history\trescale_slope\t1.5"
                        // gives 1.5.
                        entries = line.Split('\t');
                        slope = Double.Parse(entries[2], ImageRW.culture_en_US);
                    }
                    else if (line.Contains("rescale_intercept"))
                    {
                        entries = line.Split('\t');
                        intercept = Double.Parse(entries[2],
                            ImageRW.culture_en_US);
                    }
                }
            }
            tr.Close();
        }

        public double VoxelSizeX
        {
            get { return voxelSizeX; }
            set { voxelSizeX = value; }
        }
        public double VoxelSizeY
        {
            get { return voxelSizeY; }
            set { voxelSizeY = value; }
        }
        public double VoxelSizeZ
        {
            get { return voxelSizeZ; }
            set { voxelSizeZ = value; }
        }
        public int NrOfBits
        {
            get { return nrOfBits; }
            set { nrOfBits = value; }
        }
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
        /// <summary>
        /// Read-only, like ByteOrder and the axis, rescale and patient properties below, so these
        /// values come only from readICS.
        /// </summary>
        public bool Signed
        {
            get { return signed; }
        }
        public CompressionType ComType
        {
            get { return comType; }
            set { comType = value; }
        }
        public int ByteOrder
        {
            get { return byteOrder; }
        }
        public double OriginX
        {
            get { return xOrigin; }
            set { xOrigin = value; }
        }
        public double OriginY
        {
            get { return yOrigin; }
            set { yOrigin = value; }
        }
        public double OriginZ
        {
            get { return zOrigin; }
            set { zOrigin = value; }
        }
        public double AxisXx
        {
            get { return xAxisX; }
        }
        public double AxisXy
        {
            get { return yAxisX; }
        }
        public double AxisXz
        {
            get { return zAxisX; }
        }
        public double AxisYx
        {
            get { return xAxisY; }
        }
        public double AxisYy
        {
            get { return yAxisY; }
        }
        public double AxisYz
        {
            get { return zAxisY; }
        }
        public double AxisZx
        {
            get { return xAxisZ; }
        }
        public double AxisZy
        {
            get { return yAxisZ; }
        }
        public double AxisZz
        {
            get { return zAxisZ; }
        }
        public double Intercept
        {
            get { return intercept; }
        }
        public double Slope
        {
            get { return slope; }
        }
        public string PatientAge
        {
            get { return patientAge; }
        }
        public string PatientSex
        {
            get { return patientSex; }
        }

        public void writeICS(string fileName)
        {
            // Appends ".ics" when it is missing and replaces any existing file.
            if (!fileName.EndsWith(".ics"))
                fileName = fileName + ".ics";
            FileInfo theFile = new FileInfo(fileName);
            if (theFile.Exists)
                theFile.Delete();
            StreamWriter theWriter = new StreamWriter(fileName, false);
            // The first line holds the field separator followed by the line end, as ICS headers
            // begin by declaring their separators.
            theWriter.WriteLine("\t");
            theWriter.WriteLine("ics_version\t1.0");
            theWriter.WriteLine("filename\tunknown");
            theWriter.WriteLine("layout\tparameters\t4");
            theWriter.WriteLine("layout\torder\tbits\tx\ty\tz");
            // Always declares 8 bits per voxel, and the lines below declare unsigned integers,
            // whatever NrOfBits and Signed hold.
            theWriter.WriteLine("layout\tsizes\t8\t" + this.NrOfVoxelsX.ToString() + "\t" +
                this.NrOfVoxelsY.ToString() + "\t" + this.NrOfVoxelsZ.ToString());
            theWriter.WriteLine("layout\tcoordinates\tvideo");
            theWriter.WriteLine("layout\tsignificant_bits\t8");  
            theWriter.WriteLine("representation\tformat\tinteger");
            theWriter.WriteLine("representation\tsign\tunsigned");
            if (comType == CompressionType.GZIP)
            {
                theWriter.WriteLine("representation\tcompression\tgzip");
            }
            theWriter.WriteLine("representation\tbyte_order\t" + byteOrder);
            theWriter.WriteLine("representation\tSCIL_TYPE\tl3d");
            // The leading 1 is the bits dimension's scale, the field readICS skips.
            theWriter.WriteLine("parameter\tscale\t1\t" + this.VoxelSizeX.ToString(ImageRW.culture_en_US)
                + "\t" + VoxelSizeY.ToString(ImageRW.culture_en_US) + "\t"
                + VoxelSizeZ.ToString(ImageRW.culture_en_US));
            theWriter.WriteLine("parameter\tunits\trelative\tmm\tmm\tmm");
            // A zero origin is left out and reads back as the default 0.
            if (xOrigin != 0 || yOrigin != 0 || zOrigin != 0)
            {
                theWriter.WriteLine("parameter\torigin\t0\t" + xOrigin.ToString(ImageRW.culture_en_US) + "\t"
                    + yOrigin.ToString(ImageRW.culture_en_US) + "\t"
                    + zOrigin.ToString(ImageRW.culture_en_US));
            }
            // Axis lines are written only when a diagonal component differs from 1.
            if (xAxisX != 1.0 || yAxisY != 1.0 || zAxisZ != 1.0)
            {
                theWriter.WriteLine("parameter\taxisX\t0\t" + xAxisX.ToString(
                    ImageRW.culture_en_US) + "\t" + yAxisX.ToString(
                    ImageRW.culture_en_US) + "\t" + zAxisX.ToString(
                    ImageRW.culture_en_US));
                theWriter.WriteLine("parameter\taxisY\t0\t" + xAxisY.ToString(
                    ImageRW.culture_en_US) + "\t" + yAxisY.ToString(
                    ImageRW.culture_en_US) + "\t" + zAxisY.ToString(
                    ImageRW.culture_en_US));
                theWriter.WriteLine("parameter\taxisZ\t0\t" + xAxisZ.ToString(
                    ImageRW.culture_en_US) + "\t" + yAxisZ.ToString(
                    ImageRW.culture_en_US) + "\t" + zAxisZ.ToString(
                    ImageRW.culture_en_US));
            }
            // Rescale and patient history values are not written, so they do not survive a
            // read-then-write round trip.
            theWriter.Close();

        }
    }
}
