using System;
using System.IO;
using System.Linq;
using SyvaNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvaNex.Tests
{
    public class CompressTests
    {
        [Fact]
        public void BytesRoundTrip()
        {
            var data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            var packed = FCompress.CompressLZMA((byte[])data.Clone());
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data.Length, BitConverter.ToInt32(packed, 5));
            Assert.Equal(data, FCompress.UncompressLZMA(packed));
        }
    }
}
