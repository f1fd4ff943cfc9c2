/*
 * Compresses and decompresses data with the LZMA encoder and decoder, working on byte arrays or on
 * files. Each single-input compressor writes the same layout: the 5 coder property bytes, then the
 * uncompressed length as a 4-byte uint from BitConverter, then the LZMA stream. The decompressors
 * read those 9 header bytes back and use the stored length as the output size to decode. The
 * byte-array overloads without cache streams create two MemoryStreams and delegate to the
 * overloads that take them. The multi-file compressor uses its own layout, with one property
 * header and an 8-byte length before each file's stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SevenZip.Compression.LZMA;

namespace SyvaNex
{
    /// <summary>
    /// 压缩
    /// </summary>
    public static class FCompress
    {
        #region Encoder
        /// 压缩方法
        public static byte[] CompressLZMA(byte[] bytes)
        {
            // Both streams are disposed when the delegated call returns, so the returned array is
            // the only result.
            using (MemoryStream cacheOutMemory = new MemoryStream())
            using (MemoryStream cacheInMemory = new MemoryStream())
            {
                return CompressLZMA(bytes, cacheInMemory, cacheOutMemory);
            }
        }

        /// 压缩
        public static byte[] CompressLZMA(byte[] bytes, MemoryStream cacheInMemory, MemoryStream cacheOutMemory)
        {
            // The caches are written from their current position and their full Length is used
            // later, so both must be empty when passed in; leftover content would be encoded or
            // returned with the result. Rewinding to 0 lets the encoder read what was just
            // written.
            cacheInMemory.Write(bytes, 0, bytes.Length);
            cacheInMemory.Position = 0;

            var encoder = new Encoder();
            encoder.WriteCoderProperties(cacheOutMemory);
            // The stored length tells the decoder how many bytes to produce; e.g. a 1000-byte
            // input stores 1000 here, after the 5 property bytes, so the compressed stream starts
            // at offset 9.
            cacheOutMemory.Write(BitConverter.GetBytes((uint)bytes.Length), 0, 4);
            encoder.Code(cacheInMemory, cacheOutMemory, cacheInMemory.Length, -1, null);
            // The input array is reused as the output buffer: Array.Resize gives it the compressed
            // length and allocates a new array when the size differs, but when the sizes match it
            // keeps the caller's array, which the Read below then overwrites.
            Array.Resize(ref bytes, (int)cacheOutMemory.Length);
            cacheOutMemory.Position = 0;
            cacheOutMemory.Read(bytes, 0, bytes.Length);
            return bytes;
        }
        
        /// <summary>
        /// Compresses a whole file in memory into the 9-byte-header layout, then writes it to
        /// outFile, or over inFile when outFile is null or empty.
        /// </summary>
        public static void CompressLZMA(string inFile, string outFile = null)
        {
            var encoder = new Encoder();
            using (var cacheOutMemory = new MemoryStream())
            {
                using (FileStream fileInMemory = new FileStream(inFile, FileMode.Open, FileAccess.ReadWrite))
                {
                    encoder.WriteCoderProperties(cacheOutMemory);
                    cacheOutMemory.Write(BitConverter.GetBytes((uint)fileInMemory.Length), 0, 4);
                    encoder.Code(fileInMemory, cacheOutMemory, fileInMemory.Length, -1, null);
                }

                // The input FileStream is already closed here, so inFile can be deleted and
                // rewritten.
                if (String.IsNullOrEmpty(outFile))
                {
                    File.Delete(inFile);
                    File.WriteAllBytes(inFile, cacheOutMemory.ToArray());
                }
                else
                {
                    // The parent folder of outFile is created first, since File.WriteAllBytes does
                    // not create directories.
                    String dir = Path.GetDirectoryName(outFile);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllBytes(outFile, cacheOutMemory.ToArray());
                }
            }
        }

        /// 多个文件一起压缩
        public static void CompressLZMAFiles(String[] inFiles, String outFile)
        {
            // One encoder and one property header serve every file; each file then follows as an
            // 8-byte Int64 length and its own LZMA stream, back to back in input order.
            var encoder = new Encoder();
            using (FileStream fs = File.Open(outFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                // OpenOrCreate does not truncate, so the length is reset to drop older content
                // beyond what is written now.
                fs.SetLength(0);
                encoder.WriteCoderProperties(fs);
                foreach (String path in inFiles)
                {
                    using (FileStream fileInMemory = File.Open(path, FileMode.Open, FileAccess.Read))
                    {
                        fs.Write(BitConverter.GetBytes((Int64)fileInMemory.Length), 0, 8);
                        encoder.Code(fileInMemory, fs, fileInMemory.Length, -1, null);
                    }
                }
            }
        }

        #endregion Encoder

        /// <summary>
        /// Decompresses a file in the 9-byte-header layout into memory, then writes the result to
        /// outFile, or over inFile when outFile is null or empty.
        /// </summary>
        public static void UncompressLZMA(string inFile, string outFile = null)
        {
            using (var cacheOutMemory = new MemoryStream())
            {
                UncompressLZMA(inFile, cacheOutMemory);
                if (string.IsNullOrEmpty(outFile))
                {
                    File.Delete(inFile);
                    File.WriteAllBytes(inFile, cacheOutMemory.ToArray());
                }
                else
                {
                    String dir = Path.GetDirectoryName(outFile);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllBytes(outFile, cacheOutMemory.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads the 5 property bytes and the 4 length bytes, then decodes the rest into outStream;
        /// outStream is neither rewound nor disposed here.
        /// </summary>
        public static void UncompressLZMA(string inFile, Stream outStream)
        {
            var decoder = new Decoder();
            using (FileStream fileInMemory = new FileStream(inFile, FileMode.Open, FileAccess.Read))
            {
                var properties = new byte[5];
                fileInMemory.Read(properties, 0, 5);

                var fileLengthBytes = new byte[4];
                fileInMemory.Read(fileLengthBytes, 0, 4);
                decoder.SetDecoderProperties(properties);
                decoder.Code(fileInMemory, outStream, fileInMemory.Length, BitConverter.ToUInt32(fileLengthBytes, 0), null);
            }
        }

        /// <summary>
        /// Runs the streaming decompression on the thread pool; outStream should not be used until
        /// the task finishes.
        /// </summary>
        public static Task UncompressLZMAAsync(string inFile, Stream outStream) => Task.Run(() => UncompressLZMA(inFile, outStream));

        #region Decoder
        /// 解压
        public static byte[] UncompressLZMA(byte[] bytes)
        {
            using (MemoryStream cacheOutMemory = new MemoryStream())
            using (MemoryStream cacheInMemory = new MemoryStream())
            {
                return UncompressLZMA(bytes, cacheInMemory, cacheOutMemory);
            }
        }

        /// 解压
        public static byte[] UncompressLZMA(byte[] bytes, MemoryStream cacheInMemory, MemoryStream cacheOutMemory)
        {
            // This mirrors the compressing overload: the input must start with the 9-byte header,
            // and the caches must be empty for the same reason.
            cacheInMemory.Write(bytes, 0, bytes.Length);
            cacheInMemory.Position = 0;
            var decoder = new Decoder();
            byte[] properties = new byte[5];
            cacheInMemory.Read(properties, 0, 5);

            byte[] fileLengthBytes = new byte[4];
            cacheInMemory.Read(fileLengthBytes, 0, 4);
            decoder.SetDecoderProperties(properties);
            decoder.Code(cacheInMemory, cacheOutMemory, cacheInMemory.Length, BitConverter.ToUInt32(fileLengthBytes, 0), null);
            // As in compression, the input array is resized to the decompressed length and filled
            // from the output cache, staying the caller's array when the sizes match.
            Array.Resize(ref bytes, (int)cacheOutMemory.Length);
            cacheOutMemory.Position = 0;
            cacheOutMemory.Read(bytes, 0, bytes.Length);
            return bytes;
            #endregion Decoder
        }
    }
}
