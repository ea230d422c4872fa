/*
 * Loads NIfTI volumes, plain or gzip-compressed, into float, 16-bit or 8-bit slice images, and
 * writes such images back as gzip-compressed NIfTI. Every reader first builds a NiftiHeader from
 * the file. It then reads the voxel bytes slice by slice (or the whole file at once in the _chunk
 * variant) and hands them to a decoder, which picks the image type from the bytes per voxel and
 * the header datatype. The typed wrappers call readNiftiGeneric and then convert whichever image
 * came back into the wanted type, if asked to. Writers either reuse the header bytes of an
 * existing file or fill a fresh NiftiHeader and call generateHeaderBytes; they write those bytes
 * into a GZipStream, then stream voxel data channel after channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Interfaces;



namespace ImageClasses
{
    /// <summary>
    /// Holds only static methods; the empty constructor sets up no state, so an instance adds
    /// nothing.
    /// </summary>
    public class NiftiImageReader
    {
        public NiftiImageReader()
        {
        }
        //it is possible to just temporarily pass a float image and elementwise convert it to byte later


        #region I/O NIFTI
        public static ImageRWfloat readNiftiVolumeFloat(string fileName, int c = 0, bool convertIfNecessary = true)
        {
            // readNiftiGeneric fills at most one of these three outputs, the one matching the
            // stored voxel size, and the other two come back null. So with convertIfNecessary
            // false, a 16-bit or 8-bit file makes this method return null. c selects which channel
            // of a multi-channel file is read.
            ImageRWfloat im32;
            IImageVolume16bitSlices im16;
            IImageVolume8bitSlices im8;
            readNiftiGeneric(fileName, out im32, out im16, out im8, c);

            if (im16 != null && convertIfNecessary)
            {
                // A new float image with the same geometry is filled slice by slice in parallel;
                // each z iteration writes only its own slice, so no two threads touch the same
                // voxels.
                im32 = ImageVolumeUtilities.newFloatSlicesImageLikeThis(im16);
                Parallel.For(0, im16.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im16.NrOfVoxelsY; y++)
                        for (int x = 0; x < im16.NrOfVoxelsX; x++)
                            im32[z, y, x] = (float)im16[z, y, x];
                });
            }
            else if (im8 != null && convertIfNecessary)
            {
                // Same parallel widening for 8-bit data; each byte value from 0 to 255 becomes the
                // equal float.
                im32 = ImageVolumeUtilities.newFloatSlicesImageLikeThis(im8);
                Parallel.For(0, im8.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im8.NrOfVoxelsY; y++)
                        for (int x = 0; x < im8.NrOfVoxelsX; x++)
                            im32[z, y, x] = (float)im8[z, y, x];
                });
            }
            return im32;
        }

        /// <summary>
        /// Returns the 16-bit image when the file stores 2 bytes per voxel; for float or 8-bit
        /// files it returns null unless one of the two flags asks for a conversion.
        /// convertFromFloatIfNecessary is checked before scaleFromFloatIfNecessary, so with both
        /// set the clamping copy wins. c picks the channel.
        /// </summary>
        public static IImageVolume16bitSlices readNiftiVolume16(string fileName,
            bool convertFromFloatIfNecessary = false, bool scaleFromFloatIfNecessary = false,int c = 0)

        {
            IImageVolume16bitSlices im16;
            ImageRWfloat im32;
            IImageVolume8bitSlices im8;
            readNiftiGeneric(fileName, out im32, out im16, out im8, c);
            // Clamping conversion: each float is limited to 0..16000 and rounded, e.g. -5 gives 0,
            // 12.6 gives 13 and 20000 gives 16000.
            if (im32 != null && convertFromFloatIfNecessary)
            {
                im16 = im32.newImageSlices16LikeThis();
                Parallel.For(0, im32.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im32.NrOfVoxelsY; y++)
                        for (int x = 0; x < im32.NrOfVoxelsX; x++)
                            im16[z, y, x] = (int)Math.Round(Math.Min(16000f, Math.Max(0f, im32[z, y, x])));
                });
            }
            else if (im32 != null && scaleFromFloatIfNecessary)
            {
                im16 = im32.newImageSlices16LikeThis();
                // min and max are found once over the whole volume before the parallel loop, so
                // every slice uses the same mapping.
                float min = im32.min();
                float max = im32.max();
                // A flat image would give a zero range; using 1 instead avoids dividing by zero
                // and maps every voxel to 0.
                float range = max > min ? max - min : 1f;
                // Each voxel becomes round(1000 * (v - min) / range), clamped to 0..1000: with min
                // 10 and max 110, a voxel of 60 maps to 500 and the maximum maps to 1000.
                Parallel.For(0, im32.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im32.NrOfVoxelsY; y++)
                        for (int x = 0; x < im32.NrOfVoxelsX; x++)
                            im16[z, y, x] = (int)Math.Round(1000f * Math.Min(1f, Math.Max(0f, im32[z, y, x] - min) / range));
                });
            }
            else if (im8 != null && convertFromFloatIfNecessary)
            {
                // For an 8-bit file this flag means a plain copy of each byte value into the
                // 16-bit image.
                im16 = ImageVolumeUtilities.newImageSlices16LikeThis(im8);
                Parallel.For(0, im8.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im8.NrOfVoxelsY; y++)
                        for (int x = 0; x < im8.NrOfVoxelsX; x++)
                            im16[z, y, x] = (int)im8[z, y, x];
                });
            }
            else if (im8 != null && scaleFromFloatIfNecessary)
            {
                im16 = ImageVolumeUtilities.newImageSlices16LikeThis(im8);
                // Same rescaling to 0..1000 for 8-bit input, done in double, with min and max
                // taken from the 8-bit image and the same fallback range of 1 for a flat volume.
                double min = im8.Min();
                double max = im8.Max();
                double range = max > min ? max - min : 1d;
                Parallel.For(0, im8.NrOfVoxelsZ, z =>
                {
                    for (int y = 0; y < im8.NrOfVoxelsY; y++)
                        for (int x = 0; x < im8.NrOfVoxelsX; x++)
                            im16[z, y, x] = (int)Math.Round(1000d * Math.Min(1d, Math.Max(0d, im8[z, y, x] - min) / range));
                });
            }
            
            return im16;
        }

        /// <summary>
        /// Reads channel 0 and returns the 8-bit image, or null when the file stores anything other
        /// than 1 byte per voxel; no conversion is attempted.
        /// </summary>
        public static IImageVolume8bitSlices readNiftiVolume8(string fileName)
        {
            ImageRWfloat im32;
            IImageVolume16bitSlices im16;
            IImageVolume8bitSlices im8;
            readNiftiGeneric(fileName, out im32, out im16, out im8);
            return im8;
        }

        //old simpe function only assumes stacked all
        public static List<ImageRWfloat> readNiftiFloatAllChannels_OLD(string fileName)
        {
            // The header is read here only for the channel count, and a count of 0 is treated as
            // one channel.
            NiftiHeader head = new NiftiHeader(fileName);
            List<ImageRWfloat> ims = new List<ImageRWfloat>();
            for (int c = 0; c < Math.Max(head.nChannels, 1); c++)
            {
                ImageRWfloat im32;
                IImageVolume16bitSlices im16;
                IImageVolume8bitSlices im8;
                // Each iteration reopens the file and reads from its start through channel c, so n
                // channels mean n*(n+1)/2 volume reads in total. Only float results are kept, so a
                // 16-bit or 8-bit file gives an empty list.
                readNiftiGeneric(fileName, out im32, out im16, out im8,c);
                if (im32 != null)
                    ims.Add(im32);
            }
            return ims;                        
        }

        public static List<ImageRWfloat> readNiftiFloatAllChannels(string fileName)
        {
            // The three lists created here are replaced by the out arguments of
            // readNiftiGenericAllChannels, which leaves each one null unless some channel produced
            // that image type.
            NiftiHeader head = new NiftiHeader(fileName);
            List<ImageRWfloat> ims = new List<ImageRWfloat>();
            List<IImageVolume16bitSlices> im16s = new List<IImageVolume16bitSlices>();
            List<IImageVolume8bitSlices> im8s = new List<IImageVolume8bitSlices>();
            readNiftiGenericAllChannels(fileName, out ims, out im16s, out im8s);
            // When the data is not float, each channel is read again through readNiftiVolumeFloat
            // with conversion on, so a 16-bit or 8-bit file still yields float images. For a float
            // file the list from the single pass is returned as is.
            if (im16s != null || im8s != null)
                ims = Enumerable.Range(0, Math.Max(head.nChannels, 1)).Select(c => readNiftiVolumeFloat(fileName, c)).ToList();
            return ims;
        }

        /// <summary>
        /// Reads one channel's voxel bytes slice by slice and decodes them. The stream is read in
        /// order, so to reach channel c the loop reads channels 0..c into the same slice arrays,
        /// each pass overwriting the last. With channel 2, three volumes are read and only the
        /// third is kept. Gzip handling is chosen only from a .gz ending of the file name.
        /// </summary>
        public static void readNiftiGeneric(string fileName, out ImageRWfloat im32,out IImageVolume16bitSlices im16,
            out IImageVolume8bitSlices im8,int channel=0)
        {
            NiftiHeader head = new NiftiHeader(fileName);
            // One byte array per z slice, each of NrOfVoxelsX*NrOfVoxelsY*nBytesPerVoxel bytes;
            // keeping slices separate lets the decoder work on them in parallel.
            byte[][] allBytes = new byte[head.NrOfVoxelsZ][];
            using FileStream fileOpen = new FileInfo(fileName).OpenRead();

            {
                if (fileName.EndsWith(".gz"))
                {
                    GZipStream decompressor = new GZipStream(fileOpen, CompressionMode.Decompress);
                    // Skips exactly as many bytes as headerBytes holds, so voxel data is taken to
                    // start right after those header bytes; vox_offset is not used on this path.
                    decompressSlice(decompressor, head.headerBytes.Length);
                    for (int c = 0; c <= channel; c++)
                        for (int i = 0; i < allBytes.Length; i++)
                             allBytes[i] = decompressSlice(decompressor,
                                                           head.NrOfVoxelsX * head.NrOfVoxelsY * head.nBytesPerVoxel);
                    decompressor.Close();
                }
                else
                {
                    // Same header skip and slice reads for an uncompressed file, read straight
                    // from the FileStream.
                    readSlice(fileOpen, head.headerBytes.Length);
                    for (int c = 0; c <= channel; c++)
                        for (int i = 0; i < allBytes.Length; i++)
                            allBytes[i] = readSlice(fileOpen, head.NrOfVoxelsX*head.NrOfVoxelsY*head.nBytesPerVoxel);
                }
            }
            fileOpen.Close();
            // The file is closed before decoding; the decoder works only on the byte arrays.
            readNiftiImageDataGeneric(head, allBytes, out im32, out im16, out im8);
        }

        /// <summary>
        /// Reads every channel in one pass. Channels lie one after another in the file, each as
        /// NrOfVoxelsZ consecutive slices, so the nested loops fill allBytes[channel][z] in exactly
        /// file order.
        /// </summary>
        public static void readNiftiGenericAllChannels(string fileName, out List<ImageRWfloat> imList32, out List<IImageVolume16bitSlices> imList16,
            out List<IImageVolume8bitSlices> imList8)
        {
            imList32 = null;
            imList16 = null;
            imList8 = null;
            NiftiHeader head = new NiftiHeader(fileName);
            // A header with no channel count is treated as one channel; this changes only the
            // header object read here.
            if (head.nChannels == 0)
                head.nChannels = 1;
            byte[][][] allBytes = new byte[head.nChannels][][];
            for (int i = 0; i < head.nChannels; i++)
            {

                allBytes[i] = new byte[head.NrOfVoxelsZ][];
            }
            using FileStream fileOpen = new FileInfo(fileName).OpenRead();
            if (fileName.EndsWith(".gz"))
            {
                GZipStream decompressor = new GZipStream(fileOpen, CompressionMode.Decompress);
                // Header bytes are skipped the same way as in readNiftiGeneric, by the length of
                // headerBytes.
                decompressSlice(decompressor, head.headerBytes.Length);
                for (int i = 0; i <  head.nChannels; i++)
                    for (int z = 0; z < head.NrOfVoxelsZ; z++)
                        allBytes[i][z] = decompressSlice(decompressor,
                                                      head.NrOfVoxelsX*head.NrOfVoxelsY*head.nBytesPerVoxel);
                decompressor.Close();
            }
            else
            {
                readSlice(fileOpen, head.headerBytes.Length);
                for (int i = 0;i < head.nChannels;i++)
                    for (int z = 0; z < head.NrOfVoxelsZ; z++)
                            allBytes[i][z] = readSlice(fileOpen, head.NrOfVoxelsX*head.NrOfVoxelsY*head.nBytesPerVoxel);
            }
            fileOpen.Close();
            // Each channel is decoded separately. A list is created only when the first image of
            // its type appears, so any list not matching the file's voxel type stays null, and all
            // three stay null if nothing could be decoded.
            for (int c=0;c < head.nChannels; c++)
            {
                ImageRWfloat im32;
                IImageVolume16bitSlices im16;
                IImageVolume8bitSlices im8;                   
                readNiftiImageDataGeneric(head, allBytes[c], out im32, out im16, out im8);
                if (im32 != null) {
                    if (imList32 == null)
                        imList32 = new List<ImageRWfloat>();
                    imList32.Add(im32);
                }
                if (im16 != null) {
                    if (imList16 == null)
                        imList16 = new List<IImageVolume16bitSlices>();
                    imList16.Add(im16);
                }
                if (im8 != null)
                {
                    if (imList8 == null)
                        imList8 = new List<IImageVolume8bitSlices>();
                    imList8.Add(im8);
                }
            }
        }

        //uses memory wastefully by loading in the whole file at once
        public static void readNiftiGeneric_chunk(string fileName, out ImageRWfloat im32,out IImageVolume16bitSlices im16,
            out IImageVolume8bitSlices im8)
        {
            // Loads the whole file, header included, into one array. Finding the voxel data is
            // left to readNiftiImageDataGeneric_chunk, which starts at vox_offset and reads only
            // one volume's worth of voxels.
            NiftiHeader head = new NiftiHeader(fileName);
            byte[] allBytes = null;
            using FileStream fileOpen = new FileInfo(fileName).OpenRead();
            if (fileName.EndsWith(".gz"))
            {
                GZipStream decompressor = new GZipStream(fileOpen, CompressionMode.Decompress);
                allBytes = decompressAll(decompressor);
                decompressor.Close();
            }
            else
            {
                allBytes = readAll(fileOpen);
            }
            fileOpen.Close();
            readNiftiImageDataGeneric_chunk(head, allBytes, out im32, out im16, out im8);
        }

        //uses memory wastefully as well as inefficiently

        public static void readNiftiImageDataGeneric_chunk(NiftiHeader header, byte[] allBytes, out ImageRWfloat im32,
            out IImageVolume16bitSlices im16, out IImageVolume8bitSlices im8)
        {
            // All three outputs start null; only the one matching the voxel size gets an image.
            im32 = null;
            im16 = null;
            im8 = null;
            bool littleEndian = header.littleEndian;
            int nBytes = header.nBytesPerVoxel;
            int xdim = header.NrOfVoxelsX;
            int ydim = header.NrOfVoxelsY;
            int zdim = header.NrOfVoxelsZ;

            // When the header gives no usable bytes per voxel, the size is guessed from the buffer
            // length (header included), trying 8, 4, 2, then 1 byte. With 10x10x10 voxels and a
            // 4352-byte buffer, 4352 is below 8000 but at least 4000, so 4 bytes are assumed. A
            // buffer shorter than one byte per voxel returns with all outputs null.
            if (nBytes <= 0)
            {
                if (allBytes.Length >= 8 * xdim * ydim * zdim)
                    nBytes = 8;
                else if (allBytes.Length >= 4 * xdim * ydim * zdim)
                    nBytes = 4;
                else if (allBytes.Length >= 2 * xdim * ydim * zdim)
                    nBytes = 2;
                else if (allBytes.Length >= 1 * xdim * ydim * zdim)
                    nBytes = 1;
                else
                    return;
            }

            if (nBytes == 8 || nBytes == 4)
            {
                // 8-byte and 4-byte voxels both go into a float image; 8-byte doubles are narrowed
                // to float when stored.
                im32 = new ImageRWfloatSlices(xdim, ydim, zdim, header.VoxelSizeX, header.VoxelSizeY,header.VoxelSizeZ); 
            }
            else if (nBytes == 2)
            {
                im16 = new ImageRWslices16(xdim,ydim,zdim,header.VoxelSizeX,header.VoxelSizeY,header.VoxelSizeZ,false);
                // The header's scl_inter and scl_slope are kept on the 16-bit image rather than
                // applied to the stored values.
                im16.Intercept = header.scl_inter;
                im16.Slope = header.scl_slope;
            }
            else if (nBytes == 1)
            {
                im8 = new ImageRWslices8(xdim,ydim,zdim,header.VoxelSizeX,header.VoxelSizeY,header.VoxelSizeZ);
            }

            // allBytes holds the whole file, so reading starts at the header's vox_offset, cast to
            // int.
            int byteLocation = (int) header.vox_offset;

            for (int z = 0; z < zdim; z++)
            {
                for (int y = 0; y < ydim; y++)
                {
                    for (int x = 0; x < xdim; x++)
                    {
                        //don't have to test for nBytes==2, this will be determined by the given header
                        if (nBytes == 8)
                        {
                            byte[] bytes = new byte[] { allBytes[byteLocation], allBytes[byteLocation + 1],
                                                     allBytes[byteLocation + 2], allBytes[byteLocation + 3],
                                                     allBytes[byteLocation + 4], allBytes[byteLocation + 5],
                                                     allBytes[byteLocation + 6], allBytes[byteLocation + 7] };
                            // When header.littleEndian is true the bytes are reversed before
                            // BitConverter reads them, and left in file order otherwise.
                            // BitConverter itself uses the machine's byte order.
                            if (littleEndian)
                                Array.Reverse(bytes);
                            im32[z, y, x] = (float)BitConverter.ToDouble(bytes, 0);
                        }
                        else if (nBytes == 4)
                        {
                            byte[] bytes = new byte[] { allBytes[byteLocation], allBytes[byteLocation + 1],
                                                     allBytes[byteLocation + 2], allBytes[byteLocation + 3]};
                            if (littleEndian)
                                Array.Reverse(bytes);
                            im32[z, y, x] = BitConverter.ToSingle(bytes, 0);
                        }

                        // Two-byte voxels are read as unsigned 16-bit, with the two bytes swapped
                        // under the same littleEndian rule; this path does not look at datatype.
                        if (nBytes == 2)
                        {
                            byte[] bytes;
                            if (littleEndian)
                                bytes = new byte[] { allBytes[byteLocation + 1], allBytes[byteLocation] };
                            else
                                bytes = new byte[] { allBytes[byteLocation], allBytes[byteLocation + 1] };

                            im16[z, y, x] = (int)BitConverter.ToUInt16(bytes, 0);
                        }
                        else if (nBytes == 1)
                        {
                            im8[z, y, x] = allBytes[byteLocation];
                        }
                        // byteLocation advances by the voxel size after every voxel, so voxels are
                        // consumed with x fastest, then y, then z.
                        byteLocation += nBytes;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one channel held as per-slice byte arrays into exactly one image type. The type
        /// is chosen by bytes per voxel and, for 4-byte and 2-byte data, by the header datatype.
        /// The outputs are assigned only after the parallel loop finishes, so they never refer to a
        /// partly filled image.
        /// </summary>
        public static void readNiftiImageDataGeneric(NiftiHeader header, byte[][] allBytes, out ImageRWfloat im32out, 
            out IImageVolume16bitSlices im16out, out IImageVolume8bitSlices im8out)
        {
            im32out = null;
            im16out = null;
            im8out = null;
            bool littleEndian = header.littleEndian;
            int nBytes = header.nBytesPerVoxel;
            int xdim = header.NrOfVoxelsX;
            int ydim = header.NrOfVoxelsY;
            int zdim = header.NrOfVoxelsZ;

            // Without a positive byte count nothing is decoded and all outputs stay null; unlike
            // the chunk decoder, there is no size guessing here.
            if (nBytes <= 0)
            {
                return;                
            }

            ImageRWfloat im32 = null;
            IImageVolume16bitSlices im16 = null;
            IImageVolume8bitSlices im8 = null;
            if (nBytes == 8 || nBytes == 4)
            {
                im32 = new ImageRWfloatSlices(xdim, ydim, zdim, header.VoxelSizeX, header.VoxelSizeY,header.VoxelSizeZ); 
            }
            else if (nBytes == 2)
            {
                im16 = new ImageRWslices16(xdim, ydim, zdim, header.VoxelSizeX, header.VoxelSizeY, header.VoxelSizeZ,false);
                // For datatype 4 (signed 16-bit), the stored values are shifted up by 1024 below,
                // so the image gets intercept -1024 and slope 1 to undo that shift. Other 2-byte
                // types keep the header's scaling.
                im16.Intercept = header.datatype == 4 ? -1024 : header.scl_inter;
                im16.Slope = header.datatype == 4 ? 1 : header.scl_slope;
            }
            else if (nBytes == 1)
            {
                im8 = new ImageRWslices8(xdim, ydim, zdim, header.VoxelSizeX, header.VoxelSizeY, header.VoxelSizeZ);
            }
			// Slices are decoded in parallel. Each z has its own byte array and its own
			// byteLocation starting at 0, so iterations share nothing but the image, and each
			// writes only its own slice of it.
			Parallel.For(0, zdim, z =>
            {
                int byteLocation = 0;
                byte[] allSliceBytes = allBytes[z];
                for (int y = 0; y < ydim; y++)
                {
                    for (int x = 0; x < xdim; x++)
                    {
                        //don't have to test for nBytes==2, this will be determined by the given header
                        if (nBytes == 8)
                        {
                            byte[] bytes = new byte[] { allSliceBytes[byteLocation], allSliceBytes[byteLocation + 1],
                                                     allSliceBytes[byteLocation + 2], allSliceBytes[byteLocation + 3],
                                                     allSliceBytes[byteLocation + 4], allSliceBytes[byteLocation + 5],
                                                     allSliceBytes[byteLocation + 6], allSliceBytes[byteLocation + 7] };
                            if (littleEndian)
                                Array.Reverse(bytes);
                            im32[z, y, x] = (float)BitConverter.ToDouble(bytes, 0);
                        }
                        else if (nBytes == 4 && header.datatype == 8)
                        {
                            // Datatype 8 marks 4-byte signed integers, which are read as Int32 and
                            // converted to float; any other 4-byte type falls to the next branch
                            // and is read as a 32-bit float.
                            byte[] bytes = new byte[] { allSliceBytes[byteLocation], allSliceBytes[byteLocation + 1], 
                                                        allSliceBytes[byteLocation + 2], allSliceBytes[byteLocation + 3] };
                            if (littleEndian){
				                   Array.Reverse(bytes);							
							}
                            im32[z, y, x] =  (float)BitConverter.ToInt32(bytes, 0);
                        }
                        else if (nBytes == 4)
                        {
                            byte[] bytes = new byte[] { allSliceBytes[byteLocation], allSliceBytes[byteLocation + 1],
                                                     allSliceBytes[byteLocation + 2], allSliceBytes[byteLocation + 3]};
                            if (littleEndian)
                                Array.Reverse(bytes);
                            im32[z, y, x] = BitConverter.ToSingle(bytes, 0);
                        }
                        
                        // Datatype 512 is read as unsigned 16-bit and stored unchanged.
                        if (nBytes == 2 && header.datatype == 512)
                        {
                            byte[] bytes;
                            if (littleEndian)
                                bytes = new byte[] { allSliceBytes[byteLocation + 1], allSliceBytes[byteLocation] };
                            else
                                bytes = new byte[] { allSliceBytes[byteLocation], allSliceBytes[byteLocation + 1] };

                            im16[z, y, x] = (int) BitConverter.ToUInt16(bytes, 0);
						}
						else if (nBytes == 2 && header.datatype == 4)
						{
							byte[] bytes;
                            if (littleEndian)
                                bytes = new byte[] { allSliceBytes[byteLocation + 1], allSliceBytes[byteLocation] };
                            else
                                bytes = new byte[] { allSliceBytes[byteLocation], allSliceBytes[byteLocation + 1] };

							// Signed values get the header scaling when scl_slope is non-zero, are
							// truncated to int and shifted by +1024, then clamped at 0. A raw
							// -1000 with slope 1 and intercept 0 becomes 24, which the image's
							// intercept of -1024 turns back into -1000. A raw -2000 becomes -976
							// and is stored as 0.
							int temp = (int)BitConverter.ToInt16(bytes, 0);
							temp = (int)(header.scl_slope != 0 ? temp * header.scl_slope + header.scl_inter : temp) + 1024;													
							if (temp < 0)
								temp = 0;

							im16[z, y, x] = temp;
                        }
                        else if (nBytes == 1)
                        {
                            // Single bytes are stored as they are, with no datatype check.
                            im8[z, y, x] = allSliceBytes[byteLocation];
                        }
                        byteLocation += nBytes;
                    }
                }
            });
            im32out = im32;
            im16out = im16;
            im8out = im8;

        }

        /// <summary>
        /// Fills a buffer of nBytes from the gzip stream, looping because a single Read can return
        /// fewer bytes than asked. If the stream ends early the loop stops and the rest of the
        /// buffer stays zero, so a short file yields zero-valued voxels.
        /// </summary>
        private static byte[] decompressSlice(GZipStream fs, int nBytes)
        {
            byte[] raw = new byte[nBytes];
            int offset = 0;
            while (offset < nBytes)
            {
                int read = fs.Read(raw, offset, nBytes - offset);
                if (read <= 0)
                    break;
                offset += read;
            }
            return raw;
        }
        /// <summary>
        /// Same loop for an uncompressed FileStream, with the same zero-filled tail when the file
        /// ends early.
        /// </summary>
        private static byte[] readSlice(FileStream fs, int nBytes)
        {
            byte[] raw = new byte[nBytes];
            int offset = 0;
            while (offset < nBytes)
            {
                int read = fs.Read(raw, offset, nBytes - offset);
                if (read <= 0)
                    break;
                offset += read;
            }
            return raw;
        }

        //reads am entire GZip file into an in-memory byte array
        private static byte[] decompressAll(GZipStream fs)
        {
            // Copies the stream in 4096-byte chunks into a MemoryStream until Read returns 0, then
            // returns the collected bytes as one array.
            const int bufferLength = 4096;
            byte[] buffer = new byte[bufferLength];
            using (MemoryStream ms = new MemoryStream())
            {
                int count = 0;
                do
                {
                    count = fs.Read(buffer, 0, bufferLength);
                    if (count > 0)
                    {
                        ms.Write(buffer, 0, count);
                    }
                }
                while (count > 0);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Uncompressed twin of decompressAll: the same 4096-byte chunk loop, reading from the
        /// FileStream's current position to its end.
        /// </summary>
        private static byte[] readAll(FileStream fs)
        {
            const int bufferLength = 4096;
            byte[] buffer = new byte[bufferLength];
            using (MemoryStream ms = new MemoryStream())
            {
                int count = 0;
                do
                {
                    count = fs.Read(buffer, 0, bufferLength);
                    if (count > 0)
                    {
                        ms.Write(buffer, 0, count);
                    }
                }
                while (count > 0);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes floatIm using another NIfTI file's header bytes unchanged, so the output's
        /// dimensions, voxel sizes and datatype come from that file and must fit floatIm. Each
        /// slice is encoded in the old header's voxel format. The output is always gzip-compressed,
        /// whatever newFileName ends with.
        /// </summary>
        public static void writeNiftiVolumeFromExistingHeader(string oldHeaderFileName, string newFileName, ImageRWfloat floatIm)
        {
            NiftiHeader head = new NiftiHeader(oldHeaderFileName);

            using FileStream f = File.Create(newFileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);

            // Each z slice goes through the writer matching the old header: 1 byte, 2 bytes,
            // 4-byte integer for datatype 8, other 4-byte data as float, or 8-byte double.
            for (int z = 0; z < floatIm.NrOfVoxelsZ; z++)
            {
                if (head.nBytesPerVoxel == 1)
                    writeBytesIntoGZ(zip, floatIm, z);
                else if (head.nBytesPerVoxel == 2)
                    writeShortsIntoGZ(zip, floatIm,z);
                else if (head.nBytesPerVoxel == 4 && head.datatype == 8)
                    writeIntsIntoGZ(zip, floatIm, z);
				else if (head.nBytesPerVoxel == 4)
					WriteFloatsIntoGZ(zip, floatIm, z);
                else if (head.nBytesPerVoxel == 8)
                    writeDoublesIntoGZ(zip, floatIm, z);
            }

            // Closing the gzip stream before the file stream flushes the compressed tail into the
            // file; the using declarations dispose both again when the method ends.
            zip.Close();
            f.Close();
        }

        /// <summary>
        /// Multi-channel form: after the old header, writes the channels one after another, each as
        /// a full run of slices.
        /// </summary>
        public static void writeNiftiVolumeFromExistingHeader(string oldHeaderFileName, string newFileName, List<ImageRWfloat> channelIms)
        {
            NiftiHeader head = new NiftiHeader(oldHeaderFileName);
            // The number of images must equal the old header's channel count, with 0 counted as 1;
            // on a mismatch the method returns without creating the file.
            if (Math.Max(head.nChannels, 1) != channelIms.Count)
                return;
            using FileStream f = File.Create(newFileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);
            for (int c = 0; c < channelIms.Count; c++)
            {
                ImageRWfloat floatIm = channelIms[c];
                for (int z = 0; z < floatIm.NrOfVoxelsZ; z++)
                {
                    if (head.nBytesPerVoxel == 1)
                        writeBytesIntoGZ(zip, floatIm, z);
                    else if (head.nBytesPerVoxel == 2)
                        writeShortsIntoGZ(zip, floatIm, z);
                    else if (head.nBytesPerVoxel == 4 && head.datatype == 8)
                        writeIntsIntoGZ(zip, floatIm, z);
					else if (head.nBytesPerVoxel == 4)
						WriteFloatsIntoGZ(zip, floatIm, z);
                    else if (head.nBytesPerVoxel == 8)
                        writeDoublesIntoGZ(zip, floatIm, z);
                }
            }


            zip.Close();
            f.Close();
        }

        //volume real-valued writers

        public static void writeNiftiVolume(string fileName, ImageRWfloat floatIm)
        {
            // A single image is written as a one-channel array through the overloads below.
            writeNiftiVolume(fileName, new ImageRWfloat[] { floatIm });
        }

        public static void writeNiftiVolume(string fileName, ImageRWfloat[] channelIms)
        {
            // Array form forwards to the list overload.
            writeNiftiVolume(fileName, channelIms.ToList());
        }

        /// <summary>
        /// Writes float channels into a fresh header with datatype 16 and 4 bytes per voxel. One
        /// image gives a 3D header, several give 4D with the count in dim[4], and an empty list
        /// returns before any file is created. Geometry and voxel sizes come from the first image
        /// only, so the other channels must share them to be read back correctly.
        /// </summary>
        public static void writeNiftiVolume(string fileName, List<ImageRWfloat> channelIms)
        {
            // scan becomes scan.nii.gz; any name not already ending in .nii.gz gets that whole
            // suffix appended.
            if (!fileName.EndsWith(".nii.gz"))
                fileName += ".nii.gz";
            //currently, only the most basic header info gets written!!!!!!!!

            NiftiHeader head = new NiftiHeader();
            head.nChannels = channelIms.Count;
            head.nBytesPerVoxel = 4;
			head.datatype = 16;
            if (channelIms.Count == 1)
            {
                head.nDimensions = 3;
            }
            else if (channelIms.Count > 1)
            {
                head.nDimensions = 4;
            }
            else
            {
                return;
            }

            head.dim = new short[5];
            head.dim[0] = (short) head.nDimensions;
            head.dim[1] = (short)channelIms[0].NrOfVoxelsX;
            head.dim[2] = (short)channelIms[0].NrOfVoxelsY;
            head.dim[3] = (short)channelIms[0].NrOfVoxelsZ;
            head.dim[4] = (short)channelIms.Count;

            head.pixdim = new float[4];
            head.pixdim[0] = 1f;
            head.pixdim[1] = (float)channelIms[0].VoxelSizeX;
            head.pixdim[2] = (float)channelIms[0].VoxelSizeY;
            head.pixdim[3] = (float)channelIms[0].VoxelSizeZ;
            // generateHeaderBytes must run after all fields are set, since headerBytes is what
            // gets written next.
            head.generateHeaderBytes();

            using FileStream f = File.Create(fileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);

            //now do the actual writing of the image contents, distinguishing
            //between different datatype, incurring some switching overhead
            for (int c = 0; c < channelIms.Count; c++)
            {
                ImageRWfloat floatIm = channelIms[c];
				// With 4 bytes per voxel, each channel is encoded as a whole volume into one
				// buffer and sent with one Write call.
				if (head.nBytesPerVoxel == 4)
				{
					WriteVolIntoGZ(zip,floatIm);
				}
                else
				{
					for (int z = 0; z < floatIm.NrOfVoxelsZ; z++)
					{
						if (head.nBytesPerVoxel == 2)
							writeShortsIntoGZ(zip, floatIm, z);
						else if (head.nBytesPerVoxel == 8)
							writeDoublesIntoGZ(zip, floatIm, z);
					}
				}
            }


            zip.Close();
            f.Close();
        }

        //volume integer-valued writers

        public static void writeNiftiVolume(string fileName, IImageVolume8bitSlices[] channelIms)
        {
            // Array form forwards to the list overload.
            writeNiftiVolume(fileName, channelIms.ToList());
        }

        /// <summary>
        /// 8-bit counterpart of the float list writer, at one byte per voxel and bitpix 8. It makes
        /// the same 3D or 4D header choice and returns early in the same way on an empty list.
        /// </summary>
        public static void writeNiftiVolume(string fileName, List<IImageVolume8bitSlices> channelIms)
        {
            if (!fileName.EndsWith(".nii.gz"))
                fileName += ".nii.gz";


            NiftiHeader head = new NiftiHeader();
            head.nChannels = channelIms.Count;
            head.nBytesPerVoxel = 1;
            head.datatype = 2; //unsigned char, as opposed to 1 = 1-bit binary
            head.bitpix = 8;

            if (channelIms.Count == 1)
            {
                head.nDimensions = 3;

            }
            else if (channelIms.Count > 1)
            {
                head.nDimensions = 4;
            }
            else
            {
                return;
            }

            head.dim = new short[5];
            head.dim[0] = (short)head.nDimensions;
            head.dim[1] = (short)channelIms[0].NrOfVoxelsX;
            head.dim[2] = (short)channelIms[0].NrOfVoxelsY;
            head.dim[3] = (short)channelIms[0].NrOfVoxelsZ;
            head.dim[4] = (short)channelIms.Count;

            head.pixdim = new float[4];
            head.pixdim[0] = 1f;
            head.pixdim[1] = (float)channelIms[0].VoxelSizeX;
            head.pixdim[2] = (float)channelIms[0].VoxelSizeY;
            head.pixdim[3] = (float)channelIms[0].VoxelSizeZ;
            head.generateHeaderBytes();

            using FileStream f = File.Create(fileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);

            // Channels are written in list order, each as one whole-volume buffer, matching the
            // channel-major layout the readers expect.
            for (int c = 0; c < channelIms.Count; c++)
            {
                IImageVolume8bitSlices byteIm = channelIms[c];
                WriteVolIntoGZ(zip, byteIm);
            }
            zip.Close();
            f.Close();
        }

        /// <summary>
        /// Single 8-bit volume writer. Unlike the list writers, it fills all eight dim entries and
        /// sets qform code 1 with quaternion parameters b=0, c=0, d=1.
        /// </summary>
        public static void writeNiftiVolume(string fileName, IImageVolume8bitSlices labelIm8)
        {
            // Suffixes are added step by step: scan gets .nii and then .gz, while scan.nii only
            // gets .gz, giving scan.nii.gz in both cases.
            if (!fileName.EndsWith(".nii.gz"))
            {
                if (!fileName.EndsWith(".nii"))
                    fileName += ".nii";
                if (!fileName.EndsWith(".gz"))
                    fileName += ".gz";
            }

            NiftiHeader head = new NiftiHeader();
            head.nChannels = 1;
            head.nBytesPerVoxel = 1;
            head.datatype = 2; //unsigned char, as opposed to 1 = 1-bit binary
            head.bitpix = 8;
            head.nDimensions = 3;

            head.dim = new short[8];
            head.dim[0] = (short)head.nDimensions;
            head.dim[1] = (short)labelIm8.NrOfVoxelsX;
            head.dim[2] = (short)labelIm8.NrOfVoxelsY;
            head.dim[3] = (short)labelIm8.NrOfVoxelsZ;
            head.dim[4] = 1;
            head.dim[5] = 1;
            head.dim[6] = 1;
            head.dim[7] = 1;

            head.pixdim = new float[4];
            head.pixdim[0] = 1f;
            head.pixdim[1] = (float)labelIm8.VoxelSizeX;
            head.pixdim[2] = (float)labelIm8.VoxelSizeY;
            head.pixdim[3] = (float)labelIm8.VoxelSizeZ;
            head.qform_code = 1;
            head.quatern_b = 0f;
            head.quatern_c = 0f;
            head.quatern_d = 1f;

            head.generateHeaderBytes();

            using FileStream f = File.Create(fileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);

            //now do the actual writing of the image contents, distinguishing
            //between different datatype, incurring some switching overhead
            for (int z = 0; z < labelIm8.NrOfVoxelsZ; z++)
            {
                // nBytesPerVoxel is set to 1 above, so this test holds for every slice, and each
                // is written as raw bytes.
                if (head.nBytesPerVoxel == 1)
                    writeBytesIntoGZ(zip, labelIm8, z);
            }

            zip.Close();
            f.Close();
        }

        /// <summary>
        /// Single 16-bit volume writer with datatype 512, bitpix 16 and xyzt_units 2, plus the same
        /// dim and qform settings as the 8-bit single-volume writer. The image's Slope and
        /// Intercept are not copied into the header.
        /// </summary>
        public static void writeNiftiVolume(string fileName, IImageVolume16bitSlices im16)
        {
            if (!fileName.EndsWith(".nii.gz"))
            {
                if (!fileName.EndsWith(".nii"))
                    fileName += ".nii";
                if (!fileName.EndsWith(".gz"))
                    fileName += ".gz";
            }

            NiftiHeader head = new NiftiHeader();
            head.nChannels = 1;
            head.nBytesPerVoxel = 2;
            head.datatype = 512; //unsigned short
            head.bitpix = 16;
            head.xyzt_units = 2;
            head.nDimensions = 3;

            head.dim = new short[8];
            head.dim[0] = (short)head.nDimensions;
            head.dim[1] = (short)im16.NrOfVoxelsX;
            head.dim[2] = (short)im16.NrOfVoxelsY;
            head.dim[3] = (short)im16.NrOfVoxelsZ;
            head.dim[4] = 1;
            head.dim[5] = 1;
            head.dim[6] = 1;
            head.dim[7] = 1;

            head.pixdim = new float[4];
            head.pixdim[0] = 1f;
            head.pixdim[1] = (float)im16.VoxelSizeX;
            head.pixdim[2] = (float)im16.VoxelSizeY;
            head.pixdim[3] = (float)im16.VoxelSizeZ;
            head.qform_code = 1;
            head.quatern_b = 0f;
            head.quatern_c = 0f;
            head.quatern_d = 1f;

            head.generateHeaderBytes();

            using FileStream f = File.Create(fileName);
            using GZipStream zip = new GZipStream(f, CompressionMode.Compress);
            //first write header
            zip.Write(head.headerBytes, 0, head.headerBytes.Length);

            //now do the actual writing of the image contents, distinguishing
            //between different datatype, incurring some switching overhead
            for (int z = 0; z < im16.NrOfVoxelsZ; z++)
            {
                // Each slice is packed as unsigned shorts in the machine's byte order.
                if (head.nBytesPerVoxel == 2)
                    writeShortsIntoGZ(zip, im16, z);
            }

            zip.Close();
            f.Close();
        }

        /// <summary>
        /// Packs one z slice of an 8-bit image, x fastest then y, into a single buffer, so the gzip
        /// stream gets one Write per slice.
        /// </summary>
        private static void writeBytesIntoGZ(GZipStream zip,IImageVolume8bitSlices labelIm, int zz)
        {
            int sizeofTransfer = 1;
            int bytesBufferLength = labelIm.NrOfVoxelsX * labelIm.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < labelIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < labelIm.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = new byte[] { labelIm[zz, yy, xx] };
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }
        /// <summary>
        /// Float-to-byte slice writer used with existing headers; for values within 0..255 the cast
        /// to byte drops the fraction.
        /// </summary>
        private static void writeBytesIntoGZ(GZipStream zip, ImageRWfloat floatIm, int zz)
        {
            int bytesBufferLength = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                {
                    bytesBuffer[byteCount] = (byte)floatIm[zz, yy, xx];
                    byteCount++;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }
        private static void writeIntsIntoGZ(GZipStream zip, ImageRWfloat floatIm, int zz)
        {
            // sizeofTransfer is the length BitConverter returns for an int, 4; the first voxel is
            // used only to obtain that length. BitConverter writes in the machine's byte order.
            int sizeofTransfer = BitConverter.GetBytes((int)floatIm[zz, 0, 0]).Length;
            int bytesBufferLength = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = BitConverter.GetBytes((int)floatIm[zz, yy, xx]);
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }
        private static void writeShortsIntoGZ(GZipStream zip, ImageRWfloat floatIm, int zz)
        {
            // Values are truncated to UInt16 before encoding, so 12.7 is written as 12; each voxel
            // takes 2 bytes.
            int sizeofTransfer = BitConverter.GetBytes((UInt16)floatIm[zz, 0, 0]).Length;
            int bytesBufferLength = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = BitConverter.GetBytes((UInt16)floatIm[zz, yy, xx]);
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }
        private static void writeShortsIntoGZ(GZipStream zip, IImageVolume16bitSlices im16, int zz)
        {
            // Same two-byte packing for a 16-bit image, whose values are cast to UInt16 as stored.
            int sizeofTransfer = BitConverter.GetBytes((UInt16)im16[zz, 0, 0]).Length;
            int bytesBufferLength = im16.NrOfVoxelsX * im16.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < im16.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < im16.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = BitConverter.GetBytes((UInt16)im16[zz, yy, xx]);
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }

        private static void WriteFloatsIntoGZ(GZipStream zip, ImageRWfloat floatIm, int zz)
        {
            // Each float takes 4 bytes, copied into the slice buffer in x-fastest order.
            int sizeofTransfer = BitConverter.GetBytes(floatIm[zz, 0, 0]).Length;
            int bytesBufferLength = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = BitConverter.GetBytes(floatIm[zz, yy, xx]);
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }

		private static void WriteVolIntoGZ(GZipStream zip, ImageRWfloat floatIm)
		{      
			// Builds the whole volume in one buffer, with slice z starting at z*sliceBytes: with
			// 256x256 float slices of 262144 bytes, slice 3 starts at 786432. Each parallel
			// iteration writes only its own range, so slices can be filled in any order and still
			// land in file order.
			int sizeofTransfer = BitConverter.GetBytes(floatIm[0, 0, 0]).Length;
            int sliceBytes = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY * sizeofTransfer;
            byte[] volBuf = new byte[floatIm.NrOfVoxelsZ * sliceBytes];
			Parallel.For(0, floatIm.NrOfVoxelsZ, z =>
            {
                int byteCount = z * sliceBytes;
                for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                    {
                        byte[] bytes = BitConverter.GetBytes(floatIm[z, yy, xx]);
                        Buffer.BlockCopy(bytes, 0, volBuf, byteCount, bytes.Length);
                        byteCount += bytes.Length;
                    }
                }
            });
			// A single Write after all slices are filled keeps the compressed output in z order.
			zip.Write(volBuf, 0, volBuf.Length);
		}

        private static void WriteVolIntoGZ(GZipStream zip, IImageVolume8bitSlices byteIm)
        {
            // Byte version of the whole-volume writer, one byte per voxel; each parallel iteration
            // writes only its own slice's range.
            int sizeofTransfer = 1;
            int sliceBytes = byteIm.NrOfVoxelsX * byteIm.NrOfVoxelsY * sizeofTransfer;
            byte[] volBuf = new byte[byteIm.NrOfVoxelsZ * sliceBytes];
            Parallel.For(0, byteIm.NrOfVoxelsZ, z =>
            {
                int byteCount = z * sliceBytes;
                for (int yy = 0; yy < byteIm.NrOfVoxelsY; yy++)
                {
                    for (int xx = 0; xx < byteIm.NrOfVoxelsX; xx++)
                    {
                        volBuf[byteCount] = byteIm[z, yy, xx];
                        byteCount++;
                    }
                }
            });
            zip.Write(volBuf, 0, volBuf.Length);
        }


        private static void writeDoublesIntoGZ(GZipStream zip, ImageRWfloat floatIm, int zz)
        {
            // Each float is widened to double and takes 8 bytes; widening is exact, so the written
            // values equal the stored floats.
            int sizeofTransfer = BitConverter.GetBytes((double)(floatIm[zz, 0, 0])).Length;
            int bytesBufferLength = floatIm.NrOfVoxelsX * floatIm.NrOfVoxelsY * sizeofTransfer;
            byte[] bytesBuffer = new byte[bytesBufferLength];
            int byteCount = 0;
            for (int yy = 0; yy < floatIm.NrOfVoxelsY; yy++)
            {
                for (int xx = 0; xx < floatIm.NrOfVoxelsX; xx++)
                {
                    byte[] bytes = BitConverter.GetBytes((double)floatIm[zz, yy, xx]);
                    Array.Copy(bytes, 0, bytesBuffer, byteCount, bytes.Length);
                    byteCount += bytes.Length;
                }
            }
            zip.Write(bytesBuffer, 0, bytesBufferLength);
        }        


        #endregion

    }
}
