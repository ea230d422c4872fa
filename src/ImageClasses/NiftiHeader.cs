/*
 * Reads and writes the fixed 348-byte NIfTI-1 image header. The file constructor pulls the leading
 * block of a plain or .gz file through getHeaderAsByteList. parseHeader then walks the fields in
 * layout order with a running offset, swapping byte order when sizeof_hdr only reads as 348 after
 * reversal. It also derives voxel counts, voxel sizes and bytes per voxel, and keeps the raw bytes
 * up to vox_offset in headerBytes. generateHeaderBytes goes the other way, packing a subset of the
 * fields into a fresh 352-byte buffer, while ToString and compareHeaderByteWise dump or diff
 * headers for inspection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ImageClasses
{
    /// <summary>
    /// https://nifti.nimh.nih.gov/nifti-1/documentation/nifti1fields/nifti1fields_pages/qsform.html
    /// </summary>
    public class NiftiHeader
    {
        /// <summary>
        /// Doubles as the byte-order probe: parseHeader accepts the header only if this reads as
        /// 348 either as stored or with its four bytes reversed.
        /// </summary>
        public int sizeof_hdr;    /* MUST be 348           */  /* int sizeof_hdr;      Offset =   0 */
        /// <summary>
        /// Fixed-length text fields such as this one are copied byte for byte into chars, with no
        /// trimming at a NUL and no byte swapping.
        /// </summary>
        public char[] data_type;/* char data_type[10];  Offset =   4 */
        public char[] db_name;/* char db_name[18];    Offset =  14 */
        public int extents=0;/* int extents;         Offset =  32 */
        public short session_error;/* short session_error; Offset =  36 */
        public byte regular;/* char regular;        Offset =  38 */
        public byte dim_info;/* byte dim_info;       Offset =  39 */
                             /* first dimension gives number of dimensions
                                dim[1] = x, dim[2] = y, dim[3] = z, dim[4] = time*/
        public short[] dim;/* short dim[8];        Offset =  40 */
        public float intent_p1;/* float intent_p1;     Offset =  56 */
        public float intent_p2;/* float intent_p2;     Offset =  60 */
        public float intent_p3;/* float intent_p3;     Offset =  64 */
        public short intent_code;/* short intent_code;   Offset =  68 */
        /// <summary>
        /// Drives the choice of nBytesPerVoxel in both parsers; generateHeaderBytes writes it back
        /// at offset 70 unchanged.
        /// </summary>
        public short datatype;    /* The data type.        */  /* short datatype;      Offset =  70 */
        public short bitpix;    /* Number of bits per voxel. */  /* short bitpix;        Offset =  72 */
        public short slice_start;    /* Used for varying dims.    */  /* short slice_start;   Offset =  74 */
        /// <summary>
        /// Entries 1 to 3 are copied into VoxelSizeX/Y/Z. generateHeaderBytes writes one float per
        /// entry from offset 76, so more than eight entries would write past offset 107 into the
        /// following fields.
        /// </summary>
        public float[] pixdim;/* float pixdim[8];      Offset =  76 */

        /// <summary>
        /// Byte position where voxel data starts; parsing truncates it to an int and uses it as the
        /// length of headerBytes, and generateHeaderBytes forces it to 352.
        /// </summary>
        public float vox_offset;/* float vox_offset;     Offset = 108 */
        public float scl_slope;/* float scl_slope;      Offset = 112 */
        /// <summary>
        /// parseHeader replaces a scl_inter whose magnitude exceeds 4000 with -1024; scl_slope is
        /// kept as read.
        /// </summary>
        public float scl_inter;/* float scl_inter;      Offset = 116 */
        public short slice_end;    /* Used for varying dims.    */  /* short slice_end;     Offset = 120 */
        public byte slice_code;    /* Used for varying dims.    */  /* char slice_code;     Offset = 122 */
        /// <summary>
        /// Stored as a single byte; generateHeaderBytes copies only the first byte of its Int16
        /// conversion.
        /// </summary>
        public byte xyzt_units;    /* char xyzt_units;     Offset = 123 */
        public float cal_max;    /* Range of data over image  */  /* float cal_max;       Offset = 124 */
        public float cal_min;    /*  ... all values out of    */  /* float cal_min;       Offset = 128 */
                                 /*      range are clamped    */
        public float slice_duration;/* Varying dim. in secs.     *//* float slice_duration;Offset = 132 */
        public float toffset;    /* Varying dim. in secs.     */  /* float toffset;       Offset = 136 */
        public int glmax;    /*  Not used.                */  /* int glmax;           Offset = 140 */
        public int glmin;    /*  Not used.                */  /* int glmin;           Offset = 144 */
        public char[] descrip;/* char descrip[80];    Offset = 148 */
        public char[] aux_file;/* char aux_file[24];   Offset = 228 */
        public short qform_code;/* short qform_code;     Offset = 252 */
        public short sform_code;    /* short sform_code;    Offset = 254 */

        /*  Quaternion b param  */  /* float quatern_b;     Offset = 256 */
        /*  Quaternion c param  */  /* float quatern_c;     Offset = 260 */
        /*  Quaternion d param  */  /* float quatern_d;     Offset = 264 */
        /*  Quaternion x shift  */  /* float qoffset_x;     Offset = 268 */
        /*  Quaternion y shift  */  /* float qoffset_y;     Offset = 272 */
        /*  Quaternion z shift  */  /* float qoffset_z;     Offset = 276 */
        public float quatern_b;
        /// <summary>
        /// The quaternion and offset floats are read in file order from offset 256 and written back
        /// at the same offsets by generateHeaderBytes.
        /// </summary>
        public float quatern_c;
        public float quatern_d;
        public float qoffset_x;
        public float qoffset_y;
        public float qoffset_z;

        /// <summary>
        /// The three srow rows are filled only by parseHeader, four floats each from 280;
        /// generateHeaderBytes leaves offsets 280 to 343 zero, and ToString needs all three arrays
        /// non-null.
        /// </summary>
        public float[] srow_x;/* float srow_x[4];      Offset = 280 */
        public float[] srow_y;/* float srow_y[4];      Offset = 296 */
        public float[] srow_z;/* float srow_z[4];      Offset = 312 */
        public char[] intent_name;/* char intent_name[16];Offset = 328 */
        /// <summary>
        /// Read as four raw chars; generateHeaderBytes writes only the first three magic bytes and
        /// leaves byte 347 zero.
        /// </summary>
        public char[] magic;/* char magic[4];       Offset = 344 */
                                          /* int extension;       Offset = 348 */
        public int nChannels = 1;
        /// <summary>
        /// nDimensions copies dim[0], NrOfVoxelsX/Y/Z copy dim[1..3], and nChannels (default 1) is
        /// overwritten with whatever dim[4] holds, including 0, whenever a header is parsed.
        /// </summary>
        public int nDimensions;
        /// <summary>
        /// Set from datatype by the parsers; it stays 0 on a new object when datatype is not one of
        /// the handled codes.
        /// </summary>
        public int nBytesPerVoxel;
        public int NrOfVoxelsX;
        public int NrOfVoxelsY;
        public int NrOfVoxelsZ;
        /// <summary>
        /// Widened from the float pixdim[1..3]; generateHeaderBytes does not read these, it writes
        /// pixdim directly.
        /// </summary>
        public double VoxelSizeX;
        public double VoxelSizeY;
        public double VoxelSizeZ;

        /// <summary>
        /// True after parseHeader found sizeof_hdr readable only with reversed bytes; every
        /// multi-byte numeric piece read afterwards is reversed before conversion. Writing never
        /// consults it.
        /// </summary>
        public bool littleEndian;

        /// <summary>
        /// After parsing, the first vox_offset bytes of the file (header plus any extension bytes);
        /// after generateHeaderBytes, a 352-byte buffer. Null until one of those runs, or if
        /// parsing stops on a bad sizeof_hdr.
        /// </summary>
        public byte[] headerBytes;
        public string fileName;
        /// <summary>
        /// Starts an empty header for writing: only sizeof_hdr is set, so dim and pixdim must be
        /// assigned before generateHeaderBytes and the srow arrays before ToString.
        /// </summary>
        public NiftiHeader()
        {
            this.sizeof_hdr = 348;
        }

        /// <summary>
        /// Reads the leading block of the file, decompressing .gz, and parses it into this object.
        /// Throws if the file cannot be opened, if the block is too short for the fields read, or
        /// if vox_offset falls outside the bytes read.
        /// </summary>
        public NiftiHeader(string fileName)
        {
            List<byte> first4096bytes = NiftiHeader.getHeaderAsByteList(fileName);
            parseHeader(this, first4096bytes);
            this.fileName = fileName;
        }



        /// <summary>
        /// Returns the leading bytes of a file as a list, choosing gzip decompression purely from a
        /// case-sensitive .gz suffix. Both branches read until at least 4096 bytes are gathered or
        /// the stream ends, so a small file gives a shorter list.
        /// </summary>
        private static List<byte> getHeaderAsByteList(string fileName)
        {
            List<byte> first4096bytes = null;
            FileStream fs = new FileInfo(fileName).OpenRead();
            if (fileName.EndsWith(".gz"))
            {
                // Disposing the GZipStream also disposes fs, since it is created without
                // leaveOpen; the later fs.Close then has nothing left to release.
                using (var gzipStream = new GZipStream(fs, CompressionMode.Decompress))
                {
                    first4096bytes = decompressFirstBlock(gzipStream).ToList();
                    gzipStream.Close();
                }
            }
            else
            {
                first4096bytes = readFirstBlock(fs).ToList();
            }
            fs.Close();
            return first4096bytes;
        }
        /// <summary>
        /// Serialises a subset of the fields into a fresh headerBytes in the machine's byte order
        /// via BitConverter, ignoring littleEndian. Only sizeof_hdr, dim, datatype, bitpix, pixdim,
        /// vox_offset, xyzt_units, qform_code, the quaternion fields and three magic bytes are
        /// written; every other offset stays zero. dim and pixdim must be non-null.
        /// </summary>
        public void generateHeaderBytes()
        {
            // 352 is the 348 header bytes plus the 4-byte extension field at offset 348, which is
            // left zero, so voxel data would start right after it.
            int headerOffset = 352;

            this.vox_offset = headerOffset;
            this.headerBytes = new byte[headerOffset];

            //1 : store 348 in the sizeof_hdr location
            Array.Copy(BitConverter.GetBytes(348), 0, headerBytes, 0, 4);

            //2 : store the datadimensions in the dim[] locaction
            //dim[0] itself defines the nr of dimensions
            for (int i=0;i<dim.Length;i++)
            {
                // Each short takes two bytes from offset 40, so dim[3] lands at 46 and dim[7] at
                // 54; a ninth entry would overwrite intent_p1 at 56.
                Array.Copy(BitConverter.GetBytes(dim[i]), 0, headerBytes, 40 + i * 2, 2);
            }
            //2b : assigns the datatype
            Array.Copy(BitConverter.GetBytes(datatype), 0, this.headerBytes, 70, 2);
            //3 store the number of bits per voxel
            Array.Copy(BitConverter.GetBytes(bitpix), 0, headerBytes, 72, 2);
            //4 : store the voxelsizes
            for (int i = 0; i < pixdim.Length; i++)
            {
                // Floats take four bytes each from 76: pixdim[1] at 80, pixdim[7] at 104.
                Array.Copy(BitConverter.GetBytes(pixdim[i]), 0, headerBytes, 76 + i * 4, 4);
            }
            //5 store the vox_offset
            Array.Copy(BitConverter.GetBytes(vox_offset), 0, headerBytes, 108, 4);
            //6 store the units of the data
            Array.Copy(BitConverter.GetBytes((Int16)xyzt_units), 0, headerBytes, 123, 1);

            //8 store the info about qform locations
            Array.Copy(BitConverter.GetBytes(qform_code), 0, headerBytes, 252, 2);
            // qform_code and the quaternion block are written, but sform_code at 254 and the srow
            // rows at 280 stay zero.
            Array.Copy(BitConverter.GetBytes(quatern_b), 0, headerBytes, 256, 4);
            Array.Copy(BitConverter.GetBytes(quatern_c), 0, headerBytes, 260, 4);
            Array.Copy(BitConverter.GetBytes(quatern_d), 0, headerBytes, 264, 4);
            Array.Copy(BitConverter.GetBytes(qoffset_x), 0, headerBytes, 268, 4);
            Array.Copy(BitConverter.GetBytes(qoffset_y), 0, headerBytes, 272, 4);
            Array.Copy(BitConverter.GetBytes(qoffset_z), 0, headerBytes, 276, 4);
            //9 store the n+1 magic
            Array.Copy(BitConverter.GetBytes((Int16)110), 0, headerBytes, 344, 1);//n: 110
            Array.Copy(BitConverter.GetBytes((Int16)43), 0, headerBytes, 345, 1);//+: 43
            // Each magic call copies just the first byte of a two-byte Int16 conversion, which is
            // the low byte on a little-endian machine.
            Array.Copy(BitConverter.GetBytes((Int16)49), 0, headerBytes, 346, 1);//1:49 default
        }
        /// <summary>
        /// Lighter parse that reads datatype, vox_offset, sizeof_hdr, dim and pixdim at fixed
        /// offsets in the machine's byte order, without any swap. It fills headerBytes before
        /// checking sizeof_hdr, so a mismatch still leaves headerBytes set but dim and pixdim
        /// unread. The length comes from header.vox_offset, which matches the value just read only
        /// when header is this object.
        /// </summary>
        private void parseHeader_basic(NiftiHeader header, List<byte> byteList)
        {
            //figure out the datatype
            datatype = BitConverter.ToInt16(byteList.GetRange(70, 2).ToArray(), 0);

            // Bytes per voxel from the datatype code, e.g. 4 gives 2 and 128 gives 3; code 1 still
            // gets a full byte, and any other code leaves nBytesPerVoxel unchanged.
            if (datatype == 1)
            {
                // binary (1 bit per voxel)
                nBytesPerVoxel = 1;
            }
            else if (datatype == 2)
            {
                // unsigned char (8 bits per voxel)
                nBytesPerVoxel = 1;
            }
            else if (datatype == 4)
            {
                // signed short (16 bits per voxel)
                nBytesPerVoxel = 2;
            }
            else if (datatype == 8)
            {
                // signed int (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 16)
            {
                // float (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 32)
            {
                // complex (64 bits per voxel, float real and imaginary # components)
                nBytesPerVoxel = 8;
            }
            else if (datatype == 64)
            {
                // double (64 bits per voxel)
                nBytesPerVoxel = 8;
            }
            else if (datatype == 128)
            {
                // RGB triple (24 bits per voxel - 3 consecutive unsigned chars)
                nBytesPerVoxel = 3;
            }
            else if (datatype == 256)
            {
                // 1 byte signed integers
                nBytesPerVoxel=1;
            }
            else if (datatype == 512)
            {
                // unsigned short (16 bits per voxel)
                nBytesPerVoxel = 2;
            }
            else if (datatype == 768)
            {
                // unsigned int (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 1024)
            {
                // long long (64 bits per voxel)
                nBytesPerVoxel = 8;
            }
            //get the vox offset
            vox_offset = BitConverter.ToSingle(byteList.GetRange(108, 4).ToArray(), 0);
            // Throws InvalidDataException before headerBytes is allocated if vox_offset is NaN,
            // negative or beyond the bytes read.
            int headerOffset = getHeaderLength(header.vox_offset, byteList.Count);
            headerBytes = new byte[headerOffset];
            //store the headerBytes
            Array.Copy(byteList.ToArray(), headerBytes, headerOffset);


            sizeof_hdr = BitConverter.ToInt32(byteList.GetRange(0, 4).ToArray(), 0);

            // Any other value stops here, with dim, pixdim and the derived sizes left at their
            // previous values.
            if (sizeof_hdr != 348) return;

            // Reads the same two bytes as dim[0].
            nDimensions = BitConverter.ToInt16(byteList.GetRange(40, 2).ToArray(), 0);
            dim = new short[8];
            for (int i=0;i<dim.Length;i++)
            {
                dim[i] = BitConverter.ToInt16(byteList.GetRange(40+i*2, 2).ToArray(), 0);
            }
            // Replaces the default of 1 with dim[4], even when that is 0.
            nChannels = dim[4];
            NrOfVoxelsX = dim[1];
            NrOfVoxelsY = dim[2];
            NrOfVoxelsZ = dim[3];

            pixdim = new float[8];
            for(int i=0;i<pixdim.Length;i++)
            {
                pixdim[i] = BitConverter.ToSingle(byteList.GetRange(76 + i * 4, 4).ToArray(), 0);
            }
            VoxelSizeX = pixdim[1];
            VoxelSizeY = pixdim[2];
            VoxelSizeZ = pixdim[3];
        }
        /// <summary>
        /// Walks the 348-byte layout field by field. Each read advances offset by the piece length,
        /// so reads must follow layout order exactly; adding or dropping one shifts every later
        /// field. Raw fields go to header and derived ones (voxel counts and sizes, nBytesPerVoxel,
        /// headerBytes) to this; the constructor passes this, so they meet on one object. byteList
        /// must hold at least 348 bytes, or GetRange throws ArgumentException.
        /// </summary>
        private void parseHeader(NiftiHeader header, List<byte> byteList)
        {
            littleEndian = false; // if the endianness is opposite, littleEndian=true
            // offset always equals the sum of the piece lengths read so far and reaches 348 after
            // magic.
            int offset = 0;

            //be careful that the order of variables is maintained
            header.sizeof_hdr = 0;
            byte[] piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            // A header written in the other byte order stores 348 (0x15C) as 00 00 01 5C instead
            // of 5C 01 00 00, so it reads as 0x5C010000 until the four bytes are reversed.
            if ((header.sizeof_hdr = BitConverter.ToInt32(piece, 0)) != 348) 
            {
                //swap the bytes in advance
                littleEndian = true;
                Array.Reverse(piece);
                header.sizeof_hdr = BitConverter.ToInt32(piece, 0);
            }
            // Still not 348 after the swap, so not a recognised header; returning here leaves
            // headerBytes null and the derived fields unset.
            if (header.sizeof_hdr != 348) return;

            piece = byteList.GetRange(offset, 10).ToArray();
            offset += piece.Length;
            header.data_type = piece.Select(b => (char)b).ToArray();
            piece = byteList.GetRange(offset, 18).ToArray();
            offset += piece.Length;
            header.db_name = piece.Select(b => (char)b).ToArray();
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.extents = BitConverter.ToInt32(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.session_error = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 1).ToArray();
            offset += piece.Length;
            // Reversing a one-byte piece changes nothing; it only keeps the read pattern uniform.
            if (littleEndian) Array.Reverse(piece);
            header.regular = piece[0];
            piece = byteList.GetRange(offset, 1).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.dim_info = piece[0];
            header.dim = new short[8];
            // dim is read as eight shorts at 40 to 55, each swapped on its own rather than as one
            // block.
            for (int i = 0; i < header.dim.Length; i++)
            {
                piece = byteList.GetRange(offset, 2).ToArray();
                offset += piece.Length;
                if (littleEndian) Array.Reverse(piece);
                header.dim[i] = BitConverter.ToInt16(piece, 0);
            }

            // Derived copies taken straight from dim with no range check, so negative or zero
            // extents pass through.
            nDimensions = header.dim[0];
            NrOfVoxelsX = header.dim[1];
            NrOfVoxelsY = header.dim[2];
            NrOfVoxelsZ = header.dim[3];
            nChannels = header.dim[4];

            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.intent_p1 = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.intent_p2 = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.intent_p3 = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.intent_code = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.datatype = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.bitpix = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.slice_start = BitConverter.ToInt16(piece, 0);
            header.pixdim = new float[8];
            // Eight floats from 76 to 107, each swapped individually.
            for (int i = 0; i < header.pixdim.Length; i++)
            {
                piece = byteList.GetRange(offset, 4).ToArray();
                offset += piece.Length;
                if (littleEndian) Array.Reverse(piece);
                header.pixdim[i] = BitConverter.ToSingle(piece, 0);
            }

            VoxelSizeX = header.pixdim[1];
            VoxelSizeY = header.pixdim[2];
            VoxelSizeZ = header.pixdim[3];

            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.vox_offset = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.scl_slope = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.scl_inter = BitConverter.ToSingle(piece, 0);
            // e.g. 5000 or -4001 become -1024, while 3999 or -1024 itself pass through unchanged.
            if(Math.Abs(header.scl_inter)>4000)
            {
                header.scl_inter = -1024;
            }
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.slice_end = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 1).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.slice_code = piece[0];
            piece = byteList.GetRange(offset, 1).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.xyzt_units = piece[0];
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.cal_max = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.cal_min = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.slice_duration = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.toffset = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.glmax = BitConverter.ToInt32(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.glmin = BitConverter.ToInt32(piece, 0);
            // descrip and aux_file are 80 and 24 raw bytes, ending at offset 252 where qform_code
            // begins.
            piece = byteList.GetRange(offset, 80).ToArray();
            offset += piece.Length;
            header.descrip = piece.Select(b => (char)b).ToArray();
            piece = byteList.GetRange(offset, 24).ToArray();
            offset += piece.Length;
            header.aux_file = piece.Select(b => (char)b).ToArray();
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.qform_code = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 2).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.sform_code = BitConverter.ToInt16(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.quatern_b = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.quatern_c = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.quatern_d = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.qoffset_x = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.qoffset_y = BitConverter.ToSingle(piece, 0);
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            if (littleEndian) Array.Reverse(piece);
            header.qoffset_z = BitConverter.ToSingle(piece, 0);
            // Each srow row is four floats: x from 280, y from 296, z from 312.
            header.srow_x = new float[4];
            for (int i = 0; i < header.srow_x.Length; i++)
            {
                piece = byteList.GetRange(offset, 4).ToArray();
                offset += piece.Length;
                if (littleEndian) Array.Reverse(piece);
                header.srow_x[i] = BitConverter.ToSingle(piece, 0);
            }
            header.srow_y = new float[4];
            for (int i = 0; i < header.srow_y.Length; i++)
            {
                piece = byteList.GetRange(offset, 4).ToArray();
                offset += piece.Length;
                if (littleEndian) Array.Reverse(piece);
                header.srow_y[i] = BitConverter.ToSingle(piece, 0);
            }
            header.srow_z = new float[4];
            for (int i = 0; i < header.srow_z.Length; i++)
            {
                piece = byteList.GetRange(offset, 4).ToArray();
                offset += piece.Length;
                if (littleEndian) Array.Reverse(piece);
                header.srow_z[i] = BitConverter.ToSingle(piece, 0);
            }
            // intent_name spans 328 to 343 and magic 344 to 347, so offset ends at 348; any
            // extension bytes past it are kept only in headerBytes.
            piece = byteList.GetRange(offset, 16).ToArray();
            offset += piece.Length;
            header.intent_name = piece.Select(b => (char)b).ToArray();
            piece = byteList.GetRange(offset, 4).ToArray();
            offset += piece.Length;
            header.magic = piece.Select(b => (char)b).ToArray();

            #region - figure out the datatype

            // Same mapping as in parseHeader_basic, applied to the datatype read at offset 70
            // after any byte swap.
            if (datatype == 1)
            {
                // binary (1 bit per voxel)
                nBytesPerVoxel = 1;
            }
            else if (datatype == 2)
            {
                // unsigned char (8 bits per voxel)
                nBytesPerVoxel = 1;
            }
            else if (datatype == 4)
            {
                // signed short (16 bits per voxel)
                nBytesPerVoxel = 2;
            }
            else if (datatype == 8)
            {
                // signed int (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 16)
            {
                // float (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 32)
            {
                // complex (64 bits per voxel, float real and imaginary # components)
                nBytesPerVoxel = 8;
            }
            else if (datatype == 64)
            {
                // double (64 bits per voxel)
                nBytesPerVoxel = 8;
            }
            else if (datatype == 128)
            {
                // RGB triple (24 bits per voxel - 3 consecutive unsigned chars)
                nBytesPerVoxel = 3;
            }
            else if (datatype == 256)
            {
                // 1 byte signed integers
                nBytesPerVoxel = 1;
            }
            else if (datatype == 512)
            {
                // unsigned short (16 bits per voxel)
                nBytesPerVoxel = 2;
            }
            else if (datatype == 768)
            {
                // unsigned int (32 bits per voxel)
                nBytesPerVoxel = 4;
            }
            else if (datatype == 1024)
            {
                // long long (64 bits per voxel)
                nBytesPerVoxel = 8;
            }

            #endregion

            //get the vox offset
            int headerOffset = getHeaderLength(header.vox_offset, byteList.Count);
            // Takes the first vox_offset bytes of the block, e.g. vox_offset 352 with 4096 bytes
            // read copies 352 bytes; a vox_offset of 0 yields an empty array.
            headerBytes = new byte[headerOffset];
            //store the headerBytes
            Array.Copy(byteList.ToArray(), headerBytes,headerOffset);
        }

        /// <summary>
        /// Turns vox_offset into a byte count no larger than the bytes actually read. The float is
        /// truncated toward zero, so 352.9 gives 352. NaN, negatives and values above available,
        /// including infinity, throw InvalidDataException with both numbers in the message. A value
        /// equal to available is allowed and copies the whole block.
        /// </summary>
        private static int getHeaderLength(float voxOffset, int available)
        {
            if (float.IsNaN(voxOffset) || voxOffset < 0 || voxOffset > available)
            {
                throw new InvalidDataException("vox_offset " + voxOffset + " lies outside the " + available + " header bytes read");
            }
            return (int)voxOffset;
        }

        /// <summary>
        /// Reads in 4096-byte chunks until the stream ends or at least 4096 bytes are gathered.
        /// Read may return fewer bytes than asked, so a second pass can push the total past 4096: a
        /// first read of 3000 then a full 4096 yields 7096 bytes. An empty file yields an empty
        /// array.
        /// </summary>
        private static byte[] readFirstBlock(FileStream fs)
        {
            byte[] block = new byte[4096];
            using (var ms = new MemoryStream())
            {
                int read;
                do
                {
                    read = fs.Read(block, 0, 4096);
                    if (read > 0) {
                        ms.Write(block, 0, read);
                        }
                } while (read > 0 && ms.Length < block.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Same loop as readFirstBlock, applied to decompressed bytes, with the same bounds on the
        /// result size.
        /// </summary>
        private static byte[] decompressFirstBlock(GZipStream fs)
        {
            byte[] block = new byte[4096];
            using (var ms = new MemoryStream())
            {
                int read;
                do
                {
                    read = fs.Read(block, 0, 4096);
                    if (read > 0)
                    {
                        ms.Write(block, 0, read);
                    }
                } while (read > 0 && ms.Length < block.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds a tab-separated table with one row per numeric field: declaration, byte offset,
        /// byte size, then the value, with array rows listing every element. Text fields such as
        /// descrip and magic, and the derived fields, are omitted. dim, pixdim and the three srow
        /// arrays must be non-null, which holds after a successful file parse.
        /// </summary>
        public override string ToString()
        {
            string s = "int sizeof_hdr" + "\t" + "0B" + "\t" + "4B" + "\t" + sizeof_hdr + "\n";
            s += "int extents" + "\t" + "32B" + "\t" + "4B" + "\t" + extents + "\n";
            s += "short session_error" + "\t" + "36B" + "\t" + "2B" + "\t" + session_error + "\n";
            s += "char regular" + "\t" + "38B" + "\t" + "1B" + "\t" + regular + "\n";
            s += "char dim_info" + "\t" + "39B" + "\t" + "1B" + "\t" + dim_info + "\n";
            s += "short[] dim" + "\t" + "40B" + "\t" + "16B";
            for (int i = 0; i < dim.Length; i++)
            {
                s += "\t" + dim[i];
            }
            s += "\n";
            s += "float intent_p1" + "\t" + "56B" + "\t" + "4B" + "\t" + intent_p1 + "\n";
            s += "float intent_p2" + "\t" + "60B" + "\t" + "4B" + "\t" + intent_p2 + "\n";
            s += "float intent_p3" + "\t" + "64B" + "\t" + "4B" + "\t" + intent_p3 + "\n";
            s += "short intent_code" + "\t" + "68B" + "\t" + "2B" + "\t" + intent_code + "\n";
            s += "short datatype" + "\t" + "70B" + "\t" + "2B" + "\t" + datatype + "\n";
            s += "short bitpix" + "\t" + "72B" + "\t" + "2B" + "\t" + bitpix + "\n";
            s += "short slice_start" + "\t" + "74B" + "\t" + "2B" + "\t" + slice_start + "\n";
            s += "float[] pixdim" + "\t" + "76B" + "\t" + "32B";
            for (int i = 0; i < pixdim.Length; i++)
            {
                s += "\t" + pixdim[i];
            }
            s += "\n";
            s += "float vox_offset" + "\t" + "108B" + "\t" + "4B" + "\t" + vox_offset + "\n";
            s += "float scl_slope" + "\t" + "112B" + "\t" + "4B" + "\t" + scl_slope + "\n";
            s += "float scl_inter" + "\t" + "116B" + "\t" + "4B" + "\t" + scl_inter + "\n";
            s += "short slice_end" + "\t" + "120B" + "\t" + "2B" + "\t" + slice_end + "\n";
            s += "char slice_code" + "\t" + "122B" + "\t" + "1B" + "\t" + slice_code + "\n";
            s += "char xyzt_units" + "\t" + "123B" + "\t" + "1B" + "\t" + xyzt_units + "\n";
            s += "float cal_max" + "\t" + "124B" + "\t" + "4B" + "\t" + cal_max + "\n";
            s += "float cal_min" + "\t" + "128B" + "\t" + "4B" + "\t" + cal_min + "\n";
            s += "float slice_duration" + "\t" + "132B" + "\t" + "4B" + "\t" + slice_duration + "\n";
            s += "float toffset" + "\t" + "136B" + "\t" + "4B" + "\t" + toffset + "\n";
            s += "int glmax" + "\t" + "140B" + "\t" + "4B" + "\t" + glmax + "\n";
            s += "int glmin" + "\t" + "144B" + "\t" + "4B" + "\t" + glmin + "\n";
            s += "short qform_code" + "\t" + "252B" + "\t" + "2B" + "\t" + qform_code + "\n";
            s += "short sform_code" + "\t" + "254B" + "\t" + "2B" + "\t" + sform_code + "\n";
            s += "float quatern_b" + "\t" + "256B" + "\t" + "4B" + "\t" + quatern_b + "\n";
            s += "float quatern_c" + "\t" + "260B" + "\t" + "4B" + "\t" + quatern_c + "\n";
            s += "float quatern_d" + "\t" + "264B" + "\t" + "4B" + "\t" + quatern_d + "\n";
            s += "float qoffset_x" + "\t" + "268B" + "\t" + "4B" + "\t" + qoffset_x + "\n";
            s += "float qoffset_y" + "\t" + "272B" + "\t" + "4B" + "\t" + qoffset_y + "\n";
            s += "float qoffset_z" + "\t" + "276B" + "\t" + "4B" + "\t" + qoffset_z + "\n";
            // Offsets and sizes in the table are fixed text, not computed from the array lengths,
            // so a longer array still prints every element under 16B.
            s += "float[] srow_x" + "\t" + "280B" + "\t" + "16B";
            for (int i = 0; i < srow_x.Length; i++)
            {
                s += "\t" + srow_x[i];
            }
            s += "\n";
            s += "float[] srow_y" + "\t" + "296B" + "\t" + "16B";
            for (int i = 0; i < srow_y.Length; i++)
            {
                s += "\t" + srow_y[i];
            }
            s += "\n";
            s += "float[] srow_z" + "\t" + "312B" + "\t" + "16B";
            for (int i = 0; i < srow_z.Length; i++)
            {
                s += "\t" + srow_z[i];
            }
            s += "\n";
            return s;
        }


        /// <summary>
        /// Reads the leading block of both files (either may be .gz) and prints index and both byte
        /// values for each of the first 348 positions where they differ. Extension bytes and voxel
        /// data are not compared. For example, datatype 4 versus 16 written on a little-endian
        /// machine prints "70 : 4 - 16". Both blocks must hold at least 348 bytes, or indexing
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static void compareHeaderByteWise(string fileNameOne, string fileNameTwo)
        {
            List<byte> first352bytesOne =NiftiHeader.getHeaderAsByteList(fileNameOne);
            List<byte> first352bytesTwo = NiftiHeader.getHeaderAsByteList(fileNameTwo);

            for(int i=0;i<348;i++)
            {
                if(first352bytesOne[i]!=first352bytesTwo[i])
                {
                    Console.WriteLine(i + " : " + first352bytesOne[i] + " - " + first352bytesTwo[i]);
                }
            }
        }
    }
}
