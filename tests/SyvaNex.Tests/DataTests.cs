/*
 * Round-trip tests for FBytes, the binary buffer with paired Write and Read calls, and for the
 * FCompress LZMA helpers and FIO file helpers. Each buffer test writes values in one order, sets
 * Pos back to 0 and reads them in the same order, so any write added here needs its matching read
 * at the same place. Object tests register the test assembly with Runtime first, because decoding
 * rebuilds the types the bytes name. Compression tests check the packed byte layout as well as the
 * round trip. The file tests work in fresh temporary folders from TestUtil.NewDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SevenZip.Compression.LZMA;
using Xunit;

namespace SyvaNex.Tests
{
    /// <summary>
    /// Holds one field of each shape the encoder is asked to handle: string, int array, list,
    /// dictionary, enum, and an object-typed field whose runtime type (Point below) comes back
    /// after decoding.
    /// </summary>
    public class Hero { public string Name; public int[] Levels; public List<string> Tags; public Dictionary<int, float> Stats; public EKind Kind; public object Extra; }

    public class BytesTests
    {
        [Fact]
        public void PrimitivesArraysAndStringsRoundTrip()
        {
            // The buffer is built with 4 while far more bytes follow, so the writes below rely on
            // it growing.
            var bytes = new FBytes(4);
            bytes.Write((byte)7); bytes.Write(true); bytes.Write(-5); bytes.Write(6u); bytes.Write((short)-7); bytes.Write((ushort)8);
            bytes.Write(-9L); bytes.Write(10UL); bytes.Write(1.25f); bytes.Write(2.5); bytes.Write("héllo");
            bytes.Write(new[] { 1, 2 }); bytes.Write(new[] { new[] { "a" }, new[] { "b", "c" } }); bytes.Write(new[] { new[] { new[] { 3L } } });
            // Values sit on each side of common size limits: 200 is over a signed byte, -300 is
            // negative, 70000 is over 16 bits and 5000000000 is over 32 bits; ReadInteger returns
            // each as a long.
            bytes.WriteInteger(200); bytes.WriteInteger(-300); bytes.WriteInteger(70000); bytes.WriteInteger(5000000000);
            bytes.Write(0.57); bytes.Write(1.06f);
            // Only the last float is written with FloatPrecision 0; the read side switches to 0 at
            // the same point.
            bytes.FloatPrecision = 0;
            bytes.Write(0.1f);

            bytes.Pos = 0;
            // The earlier floats are read with FloatPrecision 10000. The read side sets 0 again
            // only before the last float, matching where the writer switched.
            bytes.FloatPrecision = 10000;
            Assert.Equal(7, bytes.ReadByte()); Assert.True(bytes.ReadBool()); Assert.Equal(-5, bytes.ReadInt()); Assert.Equal(6u, bytes.ReadUInt());
            Assert.Equal(-7, bytes.ReadShort()); Assert.Equal(8, bytes.ReadUShort()); Assert.Equal(-9L, bytes.ReadLong()); Assert.Equal(10UL, bytes.ReadULong());
            Assert.Equal(1.25f, bytes.ReadFloat()); Assert.Equal(2.5, bytes.ReadDouble()); Assert.Equal("héllo", bytes.ReadStr());
            Assert.Equal(new[] { 1, 2 }, bytes.ReadIntArr());
            // The jagged array {{"a"},{"b","c"}} keeps its inner lengths, so [1][1] is "c".
            Assert.Equal("c", bytes.ReadStrArr2()[1][1]);
            Assert.Equal(3L, bytes.ReadLongArr3()[0][0][0]);
            Assert.Equal(new long[] { 200, -300, 70000, 5000000000 }, new[] { bytes.ReadInteger(), bytes.ReadInteger(), bytes.ReadInteger(), bytes.ReadInteger() });
            Assert.Equal(0.57, bytes.ReadDouble()); Assert.Equal(1.06f, bytes.ReadFloat());
            bytes.FloatPrecision = 0;
            Assert.Equal(0.1f, bytes.ReadFloat());
            // Pos ending exactly at Length shows every read consumed the same number of bytes its
            // write produced.
            Assert.Equal(bytes.Length, bytes.Pos);
        }

        [Fact]
        public void ObjectsAndCollectionsEncodeAndDecode()
        {
            Runtime.Add(typeof(Hero).Assembly);
            var hero = new Hero
            {
                Name = "Ann", Levels = new[] { 1, 300 }, Tags = new List<string> { "x" },
                Stats = new Dictionary<int, float> { { 1, 0.5f } }, Kind = EKind.B, Extra = new Point { X = 4 },
            };
            // Encode leaves its buffer positioned after the data; wrapping GetRealSizeBytes in a
            // new FBytes gives a buffer that is read from the start.
            var copy = FBytes.Decode<Hero>(new FBytes(FBytes.Encode(hero).GetRealSizeBytes()));
            Assert.Equal("Ann", copy.Name);
            Assert.Equal(new[] { 1, 300 }, copy.Levels);
            Assert.Equal("x", copy.Tags.Single());
            Assert.Equal(0.5f, copy.Stats[1]);
            Assert.Equal(EKind.B, copy.Kind);
            Assert.Equal(4, ((Point)copy.Extra).X);
            // Trailing null fields end where the object ends, not in the next value.
            var heroes = FBytes.Decode<List<Hero>>(FBytes.Encode(new List<Hero> { new Hero { Name = "a" }, new Hero { Name = "b" } }).Also(b => b.Pos = 0));
            Assert.Equal("b", heroes[1].Name);
            // Boxed elements of an object array decode back to their own types, an int and a
            // string.
            Assert.Equal(new object[] { 1, "a" }, FBytes.Decode<object[]>(FBytes.Encode(new object[] { 1, "a" }).Also(b => b.Pos = 0)));
            // A type the bytes name is made only from added assemblies or built-in values.
            Assert.ThrowsAny<Exception>(() => FBytes.Decode<object[]>(FBytes.Encode(new object[] { new System.Text.StringBuilder() }).Also(b => b.Pos = 0)));
        }

        [Fact]
        public void CopyToAndContactKeepTheData()
        {
            var dest = new FBytes(new byte[] { 1, 2, 3, 4, 5 });
            // The source holds one byte, 9, and it lands on dest index 1, so 1,2,3,4,5 becomes
            // 1,9,3,4,5.
            new FBytes(new byte[] { 9 }).CopyTo(dest, 0, 1, 1);
            Assert.Equal(new byte[] { 1, 9, 3, 4, 5 }, dest.GetRealSizeBytes());

            dest.Pos = 0;
            dest.ReadByte();
            // Pos is 1 after ReadByte, yet the 6 is appended after all five bytes and not at Pos.
            dest.Contact(new FBytes(new byte[] { 6 }));
            Assert.Equal(new byte[] { 1, 9, 3, 4, 5, 6 }, dest.GetRealSizeBytes());
        }
    }

    static class FBytesTestExt
    {
        /// <summary>
        /// Runs the action on the buffer and returns that same buffer, so a rewind of Pos can be
        /// chained inside a Decode call.
        /// </summary>
        public static FBytes Also(this FBytes bytes, Action<FBytes> action) { action(bytes); return bytes; }
    }

    public class CompressTests
    {
        /// <summary>
        /// 5000 bytes repeating 0 to 6, repetitive enough that the packed form is shorter.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();

        [Fact]
        public void BytesRoundTrip()
        {
            // Passes a clone so the shared Data array stays intact whatever the call does with its
            // argument.
            var packed = FCompress.CompressLZMA((byte[])Data.Clone());
            Assert.True(packed.Length < Data.Length);
            // The first 5 bytes are the coder properties; the uncompressed length is read starting
            // at byte 5.
            Assert.Equal(Data.Length, BitConverter.ToInt32(packed, 5));
            Assert.Equal(Data, FCompress.UncompressLZMA(packed));
            // Empty input packs and unpacks to an empty array.
            Assert.Empty(FCompress.UncompressLZMA(FCompress.CompressLZMA(new byte[0])));
        }

        [Fact]
        public void FilesInPlaceToPathsAndStreams()
        {
            // Both the packed target and the out target sit in folders that do not exist yet, so
            // the path overloads have to create them.
            string dir = TestUtil.NewDir(), file = Path.Combine(dir, "a.bin"), packed = Path.Combine(dir, "sub", "a.lzma");
            File.WriteAllBytes(file, Data);
            FCompress.CompressLZMA(file, packed);
            FCompress.UncompressLZMA(packed, Path.Combine(dir, "out", "a.bin"));
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(dir, "out", "a.bin")));

            // With one argument the file is compressed in place, so its content no longer matches
            // Data.
            FCompress.CompressLZMA(file);
            Assert.NotEqual(Data, File.ReadAllBytes(file));
            var ms = new MemoryStream();
            // Another loader reading the same file at once.
            using (File.OpenRead(file)) FCompress.UncompressLZMAAsync(file, ms).Wait();
            Assert.Equal(Data, ms.ToArray());
            // The one-argument uncompress restores the original bytes in place.
            FCompress.UncompressLZMA(file);
            Assert.Equal(Data, File.ReadAllBytes(file));
        }

        [Fact]
        public void FilesArchiveHoldsEachLengthThenItsStream()
        {
            string dir = TestUtil.NewDir(), a = Path.Combine(dir, "a"), output = Path.Combine(dir, "all");
            File.WriteAllBytes(a, Data);
            FCompress.CompressLZMAFiles(new[] { a }, output);

            var all = File.ReadAllBytes(output);
            // Archive layout: 5 property bytes, then an 8-byte length for the file, then its
            // compressed stream. With one file that stream starts at 5 + 8 = 13.
            Assert.Equal(Data.Length, BitConverter.ToInt64(all, 5));
            var decoder = new Decoder();
            decoder.SetDecoderProperties(all.Take(5).ToArray());
            var result = new MemoryStream();
            // Input size -1 leaves the stream end open; output size Data.Length tells the decoder
            // when to stop.
            decoder.Code(new MemoryStream(all, 13, all.Length - 13), result, -1, Data.Length, null);
            Assert.Equal(Data, result.ToArray());
        }
    }

    public class FileTests
    {
        [Fact]
        public void CopyDirSkipsExcludedAndReportsProgress()
        {
            string src = TestUtil.NewDir(), dest = Path.Combine(TestUtil.NewDir(), "copy");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            FIO.Write(Path.Combine(src, "a.txt"), "A");
            FIO.Write(Path.Combine(src, "sub", "b.txt"), new byte[] { 66 });
            FIO.Write(Path.Combine(src, "skip.meta"), "M");
            var progress = new List<int>();
            // Only the first call passes a progress callback. The assertion further down expects
            // two calls, each reporting 3: the three files in src, skip.meta included.
            FIO.CopyDir(src, dest, "*", new[] { ".meta" }, (from, to, index, count) => progress.Add(count));

            Assert.Equal("A", FIO.ReadString(Path.Combine(dest, "a.txt")));
            Assert.Equal(new byte[] { 66 }, FIO.ReadBytes(Path.Combine(dest, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "skip.meta")));
            // A source given with a trailing separator copies into dest all the same.
            FIO.CopyDir(src + Path.DirectorySeparatorChar, dest);
            Assert.Equal("A", FIO.ReadString(Path.Combine(dest, "a.txt")));
            Assert.Equal(new[] { 3, 3 }, progress);

            // ClearDir empties the folder but leaves it in place; DelDirectory then reports true
            // for a folder it removed.
            FIO.ClearDir(dest);
            Assert.Empty(Directory.GetFileSystemEntries(dest));
            Assert.True(FIO.DelDirectory(dest, true));
            // DelFile on a missing path returns false rather than throwing.
            Assert.False(FIO.DelFile(Path.Combine(src, "none")));
        }

        [Fact]
        public void OldestFileAndDirectoryGoFirst()
        {
            string dir = TestUtil.NewDir();
            FIO.Write(Path.Combine(dir, "old"), "1");
            Directory.CreateDirectory(Path.Combine(dir, "oldDir"));
            // Keeps the file times of the old and new entries more than a second apart.
            Thread.Sleep(1100);
            FIO.Write(Path.Combine(dir, "new"), "2");
            Directory.CreateDirectory(Path.Combine(dir, "newDir"));
            // Each call removes one entry, the oldest of its kind, leaving only new and newDir.
            FIO.DelOldestFile(dir);
            FIO.DelOldestDirectory(dir);
            Assert.Equal(new[] { "new", "newDir" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void PathsAndHashes()
        {
            // The parts are joined onto the application base directory; with no parts the base
            // directory itself comes back.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "a", "b"), FIO.GetCurDirPath("a", "b"));
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, FIO.GetCurDirPath());
            var bytes = new byte[] { 1, 2, 3 };
            // An MD5 digest is 16 bytes, and the byte array and stream overloads agree on it.
            Assert.Equal(16, FIO.GetMD5(bytes).Length);
            Assert.Equal(FIO.GetMD5(bytes), FIO.GetMD5(new MemoryStream(bytes)));
            Assert.Equal(FUtils.Md5("abc"), FIO.GetMD5("abc"));
        }
    }
}
