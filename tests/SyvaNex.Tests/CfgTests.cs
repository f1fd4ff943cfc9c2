/*
 * Tests the static Cfg table store and its two parsers. The constructor's Cfg.Reinit starts each
 * test on a fresh store at a new path, and Dispose closes it. Tables are numbered, rows are keyed
 * by a nonzero uint sid and cells by a field byte. Cells are written with Write(cfg, sid, field,
 * value) but read with Get(cfg, field, sid), in that other order. CfgParseTool turns rows of
 * strings, lists and dictionaries into typed cells using a config class's field enum and
 * FieldTypes. CfgFParse reads tab-separated text with a name row and a type row, and both parsers
 * write straight into Cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SyvaNex.Tests
{
    [Flags] public enum EKind { A = 1, B = 2, C = 4 }

    public class Point { public int X; public int Y; }

    public class ItemCfg
    {
        /// <summary>
        /// FieldTypes has one entry fewer than Field: it types the fields from Name onward, as the
        /// Get calls below show, while Sid is stored as a uint.
        /// </summary>
        public static Type[] FieldTypes = { typeof(string), typeof(int[]), typeof(List<int>), typeof(Dictionary<string, int>), typeof(EKind), typeof(Point), typeof(int), typeof(Version) };
        public enum Field : byte { Sid, Name, Arr, List, Dic, Kind, Pos, Hp, Ver }
    }

    public class Item { public string Name; public int Hp; public int Missing; }

    public class CfgTests : IDisposable
    {
        readonly string mPath = Path.Combine(TestUtil.NewDir(), "db");

        public CfgTests() => Cfg.Reinit(mPath);

        public void Dispose() => Cfg.Dispose();

        void WriteRows()
        {
            // Table 1 gets four fields, 0 to 3, and each row fills fields 1 to 3 with a string, an
            // int and a float.
            Cfg.WriteCfgFieldCount(1, 4);
            Cfg.Write(1, 10, 1, "Axe");
            Cfg.Write(1, 10, 2, 5);
            Cfg.Write(1, 10, 3, 1.5f);
            Cfg.Write(1, 20, 1, "Bow");
            Cfg.Write(1, 20, 2, 7);
            Cfg.Write(1, 20, 3, 2.5f);
            Cfg.WriteFlush();
        }

        [Fact]
        public void WrittenTableIsReadBackByAnotherInitAndSearched()
        {
            WriteRows();
            // Another process opening what a build tool wrote: the same pair under another name.
            string copy = Path.Combine(TestUtil.NewDir(), "db");
            File.Copy(mPath + Cfg.EXTENSION_HEAD, copy + Cfg.EXTENSION_HEAD);
            File.Copy(mPath + Cfg.EXTENSION_CONTENT, copy + Cfg.EXTENSION_CONTENT);
            Cfg.Dispose();
            // Dispose leaves no head file at the old path, so the reads below can only come from
            // the copy.
            Assert.False(File.Exists(mPath + Cfg.EXTENSION_HEAD));

            Assert.True(Cfg.Init(copy));
            Assert.Equal("Bow", Cfg.Get<string>(1, 1, 20));
            Assert.Equal(5, Cfg.Get(typeof(int), 1, 2, 10));
            Assert.True(Cfg.Contains(1, 20));
            // FindSid gives the sid of a row whose field values satisfy the predicate, and 0 when
            // none does; 0 cannot be a real sid since Write refuses it.
            Assert.Equal(20u, Cfg.FindSid<string>(1, 1, name => name == "Bow"));
            Assert.Equal(10u, Cfg.FindSid<string, int>(1, 1, 2, (name, hp) => hp == 5));
            Assert.Equal(20u, Cfg.FindSid<string, int, float>(1, 1, 2, 3, (name, hp, speed) => speed > 2));
            // The untyped form takes field types and field indexes as parallel arrays and passes
            // the values to the predicate as an object array in that order.
            Assert.Equal(20u, Cfg.FindSid(1, new[] { typeof(string), typeof(int) }, new byte[] { 1, 2 }, data => (int)data[1] == 7));
            Assert.Equal(0u, Cfg.FindSid<string>(1, 1, name => name == "None"));

            // A write after a read is appended, not written where the read stopped.
            Assert.Equal("Axe", Cfg.Get<string>(1, 1, 10));
            // Row 30 is written after reading row 10. Reading both afterwards shows the write did
            // not overwrite stored data.
            Cfg.Write(1, 30, 1, "Cannon");
            Assert.Equal(5, Cfg.Get<int>(1, 2, 10));
            Assert.Equal("Cannon", Cfg.Get<string>(1, 1, 30));
        }

        [Fact]
        public void MissingRowsAndFieldsAndZeroSid()
        {
            WriteRows();
            // Sid 0 is rejected with a plain Exception.
            Assert.Throws<Exception>(() => Cfg.Write(1, 0, 1, "x"));
            Assert.Throws<KeyNotFoundException>(() => Cfg.Get<string>(1, 1, 99));
            Cfg.WriteCfgFieldCount(2, 3);
            Cfg.Write(2, 1, 1, "only");
            // A row that exists but lacks the field also throws KeyNotFoundException, while TryGet
            // below returns the default instead: null for string, 0 for int.
            Assert.Throws<KeyNotFoundException>(() => Cfg.Get<int>(2, 2, 1));
            Assert.Null(Cfg.TryGet<string>(1, 1, 99));
            Assert.Equal(0, Cfg.TryGet<int>(2, 2, 1));
            Assert.Equal(0, Cfg.TryGet(typeof(int), 1, 2, 99));
            Assert.False(Cfg.Contains(3));

            Cfg.ClearAllCfg();
            Assert.False(Cfg.Contains(1));

            // Init or Reinit again, without Dispose, closes the open content file first.
            WriteRows();
            // Init over a store that is still open returns true. Reinit then starts empty, so
            // table 1 is gone.
            Assert.True(Cfg.Init(mPath));
            Cfg.Reinit(mPath);
            Assert.False(Cfg.Contains(1));
        }

        [Fact]
        public void CopyToFillsFieldsNamedByTheEnum()
        {
            WriteRows();
            var item = new Item { Missing = 3 };
            // Fields are matched by the enum's names: Name (1) and Hp (2) are copied. Sid has no
            // matching member on Item, and Missing is not named, so it keeps 3.
            Cfg.CopyTo(new Cfg.CopyToData { ToObj = item, Cfg = 1, Sid = 20, EnumFields = typeof(CopyFields) });
            Assert.Equal("Bow", item.Name);
            Assert.Equal(7, item.Hp);
            Assert.Equal(3, item.Missing);

            var ignored = new Item();
            // The set lists field bytes to skip, so excluding field 1 leaves Name null.
            Cfg.CopyTo(ignored, 1, 20, typeof(CopyFields), new HashSet<byte> { 1 });
            Assert.Null(ignored.Name);
        }

        enum CopyFields : byte { Sid, Name, Hp }

        static Dictionary<string, object> Row(string sid, string hp) => new Dictionary<string, object>
        {
            { "Sid", sid }, { "Name", "Axe" },
            { "Arr", new List<object> { "1", "2" } },
            { "List", new List<object> { "3" } },
            { "Dic", new Dictionary<object, object> { { "a", "4" } } },
            { "Kind", "A|C" },
            { "Pos", new Dictionary<object, object> { { "X", "5" }, { "Y", "6" } } },
            { "Hp", hp },
            { "Ver", "1.2" },
        };

        [Fact]
        public void ParsedRowsAreConvertedAndWritten()
        {
            // A custom converter for Version cells: "1.2" becomes its Minor, 2, which is stored
            // and read back below as an int.
            var custom = new Dictionary<Type, CallbackObj<object>> { { typeof(Version), v => new Version((string)v).Minor } };
            CfgParseTool.Parse(5, typeof(ItemCfg), new[] { Row("3", "12") }, custom);

            Assert.Equal(3u, Cfg.Get<uint>(5, 0, 3));
            Assert.Equal(new[] { 1, 2 }, Cfg.Get<int[]>(5, 2, 3));
            Assert.Equal(new List<int> { 3 }, Cfg.Get<List<int>>(5, 3, 3));
            Assert.Equal(4, Cfg.Get<Dictionary<string, int>>(5, 4, 3)["a"]);
            // The string "A|C" is parsed as flags A and C together, 1 + 4 = 5.
            Assert.Equal(EKind.A | EKind.C, Cfg.Get<EKind>(5, 5, 3));
            Assert.Equal(6, Cfg.Get<Point>(5, 6, 3).Y);
            Assert.Equal(12, Cfg.Get<int>(5, 7, 3));
            Assert.Equal(2, Cfg.Get<int>(5, 8, 3));

            // Parsing a table number already in use fails, even with no rows.
            Assert.Contains("already exists", Assert.Throws<Exception>(() => CfgParseTool.Parse(5, typeof(ItemCfg), new Dictionary<string, object>[0], custom)).Message);
            // A cell that cannot be converted, Hp "x", fails with a message naming the row's sid
            // and the field.
            var error = Assert.Throws<Exception>(() => CfgParseTool.Parse(6, typeof(ItemCfg), new[] { Row("4", "x") }, custom)).Message;
            Assert.Contains("sid:4", error);
            Assert.Contains("field:Hp", error);
        }

        enum TxtField : byte { Sid, Name, Hp, Kind, Extra }

        [Fact]
        public void TextTableIsParsed()
        {
            // Registers the test assembly so that the type name SyvaNex.Tests.EKind in the type
            // row can be found.
            Runtime.Add(typeof(EKind).Assembly);
            var infos = new List<CfgFParse.FieldInfo>();
            CallbackObj<object, CfgFParse.FieldInfo> custom = (cell, info) =>
            {
                infos.Add(info);
                return Array.ConvertAll(((string)cell).Split(','), int.Parse);
            };
            // Row one names the columns and row two gives their types. The columns are in another
            // order than TxtField and are matched by name, Name landing in field 1. Bow leaves Hp,
            // Kind and Extra empty, and Vec is a type the parser does not know, so its cells go to
            // the custom callback.
            string txt = "Name\tSid\tHp\tKind\tExtra\r\nstring\tuint\tint\tSyvaNex.Tests.EKind\tVec\r\nSword\t1\t10\tA|B\t1,2\r\nBow\t2\t\t\t\r\n";
            CfgFParse.Parse(7, typeof(TxtField), txt, custom);

            Assert.Equal("Sword", Cfg.Get<string>(7, 1, 1));
            Assert.Equal(10, Cfg.Get<int>(7, 2, 1));
            Assert.Equal(EKind.A | EKind.B, Cfg.Get<EKind>(7, 3, 1));
            Assert.Equal(new[] { 1, 2 }, Cfg.Get<int[]>(7, 4, 1));
            // The callback's FieldInfo reports Extra with Index 4 and the raw type name from the
            // type row.
            Assert.Equal(4, infos[0].Index);
            Assert.Equal("Vec", infos[0].TypeName);
            Assert.Equal(2u, Cfg.FindSid<string>(7, 1, name => name == "Bow"));
            // Empty cells are not stored, so Bow has no Hp field.
            Assert.Throws<KeyNotFoundException>(() => Cfg.Get<int>(7, 2, 2));

            Assert.Throws<Exception>(() => CfgFParse.Parse(7, typeof(TxtField), txt, custom));
            // Lines may end with a bare newline, and the bad Hp on sid 3 is reported the same way
            // as by CfgParseTool.
            var error = Assert.Throws<Exception>(() => CfgFParse.Parse(8, typeof(TxtField), "Sid\tHp\nuint\tint\n3\tx\n", custom)).Message;
            Assert.Contains("sid:3", error);
            Assert.Contains("field:Hp", error);
        }
    }
}
