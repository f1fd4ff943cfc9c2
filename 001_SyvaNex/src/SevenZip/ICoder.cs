using System;
using System.IO;

namespace SevenZip
{

    /// <summary>
    /// Provides access to compression parameters
    /// </summary>
    public enum CoderPropID
    {
        DefaultProp = 0,
        DictionarySize = 1,
        UsedMemorySize = 2,
        Order = 3,
        BlockSize = 4,
        PosStateBits = 5,
        LitContextBits = 6,
        LitPosBits = 7,
        NumFastBytes = 8,
        MatchFinder = 9,
        MatchFinderCycles = 10,
        NumPasses = 11,
        Algorithm = 12,
        NumThreads = 13,
        EndMarker = 14
    };

    /// <summary>
    /// The ICoder interface
    /// </summary>
    public interface ICoder
    {
        /// <summary>
        /// Codes streams.
        /// </summary>
        /// <param name="inStream">Input Stream.</param>
        /// <param name="outStream">Output Stream.</param>
        /// <param name="inSize">Input Size. -1 if unknown.</param>
        /// <param name="outSize">Output Size. -1 if unknown.</param>
        /// <param name="progress">Callback progress reference.</param>
        /// <exception cref="SevenZip.DataErrorExceprion">if input stream is not valid</exception>
        void Code(Stream inStream, Stream outStream,
            long inSize, long outSize, ICodeProgress progress);
    };

    /// <summary>
    /// Provides the fields that represent properties idenitifiers for compressing.
    /// </summary>
    public interface ISetCoderProperties
    {
        /// <summary>
        /// propIDs and properties are parallel arrays, where index i of one pairs with index i of
        /// the other.
        /// </summary>
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    };

    /// <summary>
    /// Provides the field that represent the byte size of the properties.
    /// </summary>
    public interface IWriteCoderProperties
    {
        /// <summary>
        /// Writes the encoder settings that a decoder later reads through SetDecoderProperties.
        /// </summary>
        void WriteCoderProperties(System.IO.Stream outStream);
    }

    /// <summary>
    /// Provides the fields that represent properties for decompressing. 
    /// </summary>
    public interface ISetDecoderProperties
    {
        /// <summary>
        /// Takes the property bytes produced by WriteCoderProperties.
        /// </summary>
        void SetDecoderProperties(byte[] properties);
    }

    /// <summary>
    /// The ICodeProgress interface. Provides fields for set progress of the compressing.
    /// </summary>
    public interface ICodeProgress
    {
        /// <summary>
        /// Callback progress fields.
        /// </summary>
        /// <param name="inSize">
        /// input value. -1 if unknown.
        /// </param>
        /// <param name="outSize">
        /// output value. -1 if unknown.
        /// </param>
        void SetProgress(Int64 inSize, Int64 outSize);
    };
}
