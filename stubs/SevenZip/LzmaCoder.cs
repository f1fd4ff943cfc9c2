// Stand-in for the 7-Zip LZMA SDK's Encoder and Decoder (outside code that NuGet does not serve).
// Only the members FCompress calls; the work is handed on to SharpCompress's LzmaStream.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder : ICoder, IWriteCoderProperties
    {
        public void WriteCoderProperties(Stream outStream)
        {
            using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, Stream.Null))
            {
                outStream.Write(lzma.Properties, 0, lzma.Properties.Length);
            }
        }

        /// <summary>
        /// Each call is one whole LZMA stream; disposing the LzmaStream flushes it and leaves
        /// outStream open, so one encoder serves several calls.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, outStream))
            {
                inStream.CopyTo(lzma);
            }
        }
    }

    public class Decoder : ICoder, ISetDecoderProperties
    {
        private byte[] mProperties;

        public void SetDecoderProperties(byte[] properties)
        {
            mProperties = properties;
        }

        /// <summary>
        /// inSize is not handed on: callers give the whole input's length, and an unknown input
        /// size (-1) lets LzmaStream stop at the stream's own end, an empty one included.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(mProperties, inStream, -1, outSize);
            lzma.CopyTo(outStream);
        }
    }
}
