/*
 * Calls the static helpers directly, with no scene or host. FUtils covers bit masks, enums,
 * reflective field copying, templates, formatting, hashing, shuffling and text encodings;
 * FDateTimeUtils, Runtime and Lang are also tested. The only shared state is Runtime's assembly
 * list, which the lookup test adds to and then restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Unity puts scripts in the global namespace by default.
public class GlobalNote { public int Id; }

namespace SyvaNex.Tests
{
    public class UtilTests
    {
        public class Named { public string Name = "Ann"; public int Hp = 3; public int[] Arr = { 1 }; public long Big; }

        [Fact]
        public void BitMasksAndEnums()
        {
            // By default HexIf holds when the first value has every bit of the second: 0110
            // contains 0010, but 0101 lacks 0010. With false, one shared bit is enough, as 0101
            // and 0110 share 0100.
            Assert.True(FUtils.HexIf(0b0110, 0b0010));
            Assert.False(FUtils.HexIf(0b0101, 0b0110));
            Assert.True(FUtils.HexIf(0b0101, 0b0110, false));
            Assert.False(FUtils.HexIf(EKind.A, EKind.B));
            // Expected to hold when every bit of the first value lies within the second: 01 is
            // within 11, but 100 is not.
            Assert.True(FUtils.CheckHaxState(0b01, 0b11));
            Assert.False(FUtils.CheckHaxState(0b100, 0b11));
            Assert.Equal(EKind.C, FUtils.EnumParse<EKind>("C"));
            // Names joined by '|' are OR-ed together; an empty string gives 0 and an unknown name
            // throws.
            Assert.Equal(6u, FUtils.EnumsParse(typeof(EKind), "B|C"));
            Assert.Equal(0u, FUtils.EnumsParse(typeof(EKind), ""));
            Assert.ThrowsAny<ArgumentException>(() => FUtils.EnumsParse(typeof(EKind), "Z"));
        }

        [Fact]
        public void FieldCopyAndTemplates()
        {
            var src = new Named();
            var dest = new Named { Name = "x", Hp = 0 };
            FUtils.CopyObjFields(src, dest);
            Assert.Equal("Ann", dest.Name);
            Assert.NotSame(src.Arr, dest.Arr);

            // Keys match field names ignoring case, and numbers are converted between long and int
            // to fit the field. A key with no matching field, such as "none", is skipped. Before
            // this, the copy above placed the array in a new instance rather than sharing it.
            FUtils.DicToObjFields(new Dictionary<string, object> { { "hp", 9L }, { "big", 5 }, { "none", 1 } }, dest);
            Assert.Equal(9, dest.Hp);
            Assert.Equal(5L, dest.Big);
            // Null values copy as null.
            FUtils.CopyObjFields(new Named { Arr = null }, dest);
            Assert.Null(dest.Arr);
            FUtils.DicToObjFields(new Dictionary<string, object> { { "name", null }, { "hp", 4 } }, dest);
            Assert.Null(dest.Name);
            Assert.Equal(4, dest.Hp);

            // Each {$Field} is replaced by that field's value; a name with no field throws a plain
            // Exception.
            Assert.Equal("hi Ann, 3", FUtils.ReplaceStrWithBindObj(src, "hi {$Name}, {$Hp}"));
            Assert.Throws<Exception>(() => FUtils.ReplaceStrWithBindObj(src, "{$Nope}"));
            Assert.True(FUtils.TypeIsBuiltIn(typeof(int)));
            Assert.False(FUtils.TypeIsBuiltIn(typeof(Named)));
            // GlobalNote has no namespace, and it still must not count as built in.
            Assert.False(FUtils.TypeIsBuiltIn(typeof(GlobalNote)));
        }

        [Fact]
        public void StrFormatListsArraysAndMaps()
        {
            // Lists and arrays print as "[4 , 5] " and maps as "{a:1 } ", each with a trailing
            // space. Arguments are joined by spaces, and null prints as null.
            Assert.Equal("[4 , 5] ", FUtils.StrFormat(new List<int> { 4, 5 }));
            Assert.Equal("[4 , 5] ", FUtils.StrFormat(new[] { 4, 5 }));
            Assert.Equal("{a:1 } ", FUtils.StrFormat(new Dictionary<string, int> { { "a", 1 } }));
            Assert.Equal("x null", FUtils.StrFormat("x", null));
            Assert.EndsWith("] x ", FUtils.StrFormatWithDate("x"));
            Func<string> caller = () => FUtils.GetDebugCallStack();
            Assert.Contains(nameof(StrFormatListsArraysAndMaps), caller());
        }

        [Fact]
        public void HashesShufflesEncodingsAndTime()
        {
            Assert.Equal(16, FUtils.Md5("abc").Length);
            Assert.Equal(FUtils.Md5(new MemoryStream(Encoding.UTF8.GetBytes("abc"))), FUtils.Md5("abc"));
            Assert.Equal(FUtils.Md5Number("abc"), FUtils.Md5Number("abc"));
            Assert.NotEqual(FUtils.Md5Number("abc"), FUtils.Md5Number("abd"));

            var list = Enumerable.Range(0, 20).ToList();
            FUtils.listRamdom(list);
            Assert.Equal(Enumerable.Range(0, 20), list.OrderBy(i => i));
            var array = Enumerable.Range(0, 20).ToArray();
            FUtils.arrayRamdom(array);
            Assert.Equal(Enumerable.Range(0, 20), array.OrderBy(i => i));
            // Every order of three items is about equally likely (1/6 each, 4500 of 27000).
            var orders = Enumerable.Range(0, 27000).Select(i => { var three = new[] { 0, 1, 2 }; FUtils.arrayRamdom(three); return string.Concat(three); })
                .Concat(Enumerable.Range(0, 27000).Select(i => { var three = new List<int> { 0, 1, 2 }; FUtils.listRamdom(three); return "L" + string.Concat(three); }));
            // Six array orders and six list orders marked "L" make twelve groups, each held within
            // 300 of the expected 4500.
            Assert.All(orders.GroupBy(order => order), order => Assert.InRange(order.Count(), 4200, 4800));

            string dir = TestUtil.NewDir(), file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "añb", Encoding.Unicode);
            // WriteAllText with Encoding.Unicode writes a UTF-16 byte order mark, which
            // getEncoding is expected to recognise.
            using (var fs = File.OpenRead(file)) Assert.Equal(Encoding.Unicode, FUtils.getEncoding(fs));
            File.WriteAllText(Path.Combine(dir, "b.bin"), "x");
            // One file is counted as converted, and a.txt then reads back correctly as UTF-8.
            Assert.Equal(1, FUtils.ConverEncoding(dir));
            Assert.Equal("añb", File.ReadAllText(file, Encoding.UTF8));

            Assert.True(FUtils.TestCodeRunMilliseconds(3, () => { }) >= 0);
            FUtils.TestCodeRunMemory(3, () => { });
            var now = new DateTime(2024, 5, 6, 7, 8, 9);
            // Timestamps are in whole seconds, so a time with no milliseconds survives the round
            // trip through uint. The millisecond form is exactly 1000 times the seconds.
            Assert.Equal(now, FDateTimeUtils.GetDate((uint)FDateTimeUtils.GetTimestamp(now)));
            Assert.Equal(FDateTimeUtils.GetTimestamp(now) * 1000, FDateTimeUtils.GetTimestampMilliseconds(now));
        }

        [Fact]
        public void RuntimeSearchesAddedAssembliesFirst()
        {
            Assert.Null(Runtime.GetType(""));
            Assert.Equal(typeof(int), Runtime.GetType("System.Int32"));
            Runtime.Add(typeof(Named).Assembly);
            // Once its assembly is added, a lower-cased name with the true flag finds the nested
            // type, whose name uses '+'. Instance passes extra arguments to the constructor, as
            // Version(1, 2) shows.
            Assert.Equal(typeof(Named), Runtime.GetType("syvanex.tests.utiltests+named", true));
            Assert.IsType<Named>(Runtime.Instance("SyvaNex.Tests.UtilTests+Named"));
            Assert.IsType<Named>(Runtime.Instance<Named>());
            Assert.Equal(new Version(1, 2), Runtime.Instance(typeof(Version), 1, 2));
            Runtime.Remove(typeof(Named).Assembly);
        }

        [Fact]
        public void LanguagePackFillsArguments()
        {
            // Lines split on \r\n or \n, and a key ends at the first '=', so "url" maps to "a=b".
            // A line with no '=' gives "", and {0} and {1} take the arguments passed to get.
            Lang.init("hello=Hello {0} and {1}!\r\nurl=a=b\nbroken");
            Assert.Equal("Hello Ann and Bo!", Lang.get("hello", "Ann", "Bo"));
            Assert.Equal("a=b", Lang.get("url"));
            Assert.Equal("", Lang.get("broken"));
        }
    }
}
