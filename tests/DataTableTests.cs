using System;
using System.IO;
using System.Text;
using UnityEngine;
using Waste;
using Xunit;
using static LuaToolkitTests;

// The data tables as the started game has them: scripts load tables through Privedex.MB (from the
// data folder by uri, or from bytes they pass) and read the rows; C# reads the typed rows loaded at
// start. Test tables are written to a temp folder and named relative to the data folder.
[Collection("game")]
public class DataTableTests : IDisposable
{
    const string Fields = @"{ ""ignoreTitle"": 1, ""fields"": [ { ""name"": ""id"", ""type"": ""int"" }, { ""name"": ""speed"", ""type"": ""float"" },
        { ""name"": ""name"", ""type"": ""string"" }, { ""name"": ""items"", ""type"": ""int[]"" }, { ""name"": ""rates"", ""type"": ""float[]"" }, { ""name"": ""tags"", ""type"": ""string[]"" } ], ";
    const string Text = "id\tspeed\tname\titems\trates\ttags\n7\t1.5\tseven\t10#20#30\t0.5#1.25\ta#b\n3\t-2.25\tthree\t4\t2\tc\n";

    readonly string dir = Path.Combine(Path.GetTempPath(), "mb-tests-" + Guid.NewGuid().ToString("N"));
    public DataTableTests(StartedGame game)
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    // Writes NAME.json (listing the text file NAME, or `files` when given) and NAME.txt to the temp
    // folder; returns the uri Privedex.MB.Load takes.
    string Table(string name, string text, string files = null)
    {
        string txt = Path.GetRelativePath(Path.Combine(Application.dataPath, "mb"), Path.Combine(dir, name));
        File.WriteAllText(Path.Combine(dir, name + ".json"), Fields + @"""files"": [ """ + (files ?? txt) + @""" ] }");
        File.WriteAllText(Path.Combine(dir, name + ".txt"), text);
        return Path.GetRelativePath(Application.dataPath, Path.Combine(dir, name));
    }

    // A Lua string literal holding s as it is (long brackets would turn CR LF into LF).
    static string Lua(string s)
    {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
    }

    [Fact]
    public void ScriptsLoadATableFromItsFilesOrFromBytesAndReadRowsById()
    {
        const string read = @"
            local function read(ids, rows, fields)
                local r = ids[7]
                return #ids, rows[2].id, fields.speed, r.speed, r.name, #r.items, r.items[0], r.items[2], r.rates[1],
                    r.tags[2], ids[3].speed, ids[3].items[0], ids[5] == nil
            end";
        object[] expected = { 2.0, 3.0, 2.0, 1.5, "seven", 3.0, 10.0, 30.0, 1.25, "b", -2.25, 4.0, true };
        Assert.Equal(expected, Run(read + " return read(Privedex.MB.Load('" + Table("typed", Text) + "'))"));
        Assert.Equal(expected, Run(read + " return read(Privedex.MB.LoadData(" + Lua(Fields + @"""files"": [] }") + ", " + Lua(Text) + "))"));
    }

    [Fact]
    public void CellsFollowTheTextRulesAndBadInputGivesNothing()
    {
        string text = "id\tspeed\tname\titems\r\n1\t\t\"tab\there\nand \"\"quoted\"\"\"\t\r\n\r\n2\t5\tline\\nbreak\t1#2\r\n";
        object[] r = Run(@"local ids = Privedex.MB.LoadData(" + Lua(Fields + @"""files"": [] }") + ", " + Lua(text) + @")
            return #ids, ids[1].speed, ids[1].name, #ids[1].items, #ids[1].tags, ids[2].speed, ids[2].name, ids[2].items[1]");
        Assert.Equal(new object[] { 2.0, 0.0, "tab\there\nand \"quoted\"", 0.0, 0.0, 5.0, "line\nbreak", 2.0 }, r);

        r = Run("local M = Privedex.MB return select('#', M.Load('" + Path.GetRelativePath(Application.dataPath, Path.Combine(dir, "none")) + "')), "
            + "select('#', M.Load('" + Table("nofile", Text, "no-such-file") + "')), select('#', M.LoadData('{ \"fields\": 5', 'id\\n1\\n'))");
        Assert.Equal(new object[] { 0.0, 0.0, 0.0 }, r);
    }

    [Fact]
    public void LoadDataLeavesThePreloadedTablesInPlace()
    {
        var cfg = JsonUtility.FromJson<MBLoadAssistor.RawConfig>(Fields + @"""files"": [ ""x"" ] }");
        var file = new AssetBundleManager.RawAsset_File { mData = Encoding.UTF8.GetBytes(Text), mName = "x" };
        LuaToMB.AddCache("test/preloaded", cfg, new RawAsset[] { file });
        // Only the cache holds "test/preloaded": there is no such file.
        object[] r = Run(@"local n = select('#', Privedex.MB.LoadData(" + Lua(Fields + @"""files"": [] }") + ", " + Lua(Text) + @"))
            local ids = Privedex.MB.Load('test/preloaded')
            return n, ids and ids[7].name");
        Assert.Equal(new object[] { 3.0, "seven" }, r);
    }

    [Fact]
    public void ArraysReadFromZeroUntilScriptsSwitchToOneAndIterateEitherWay()
    {
        const string read = @"
            local a = Privedex.MB.Load('{0}')[7].items
            local it, s, k = Privedex.MB.Array.__pairs(a)
            local k1, v1 = it(s, k)
            return a[0], a[1], a[3], k1, v1";
        string uri = Table("arrays", Text);
        try
        {
            Assert.Equal(new object[] { 10.0, 20.0, null, 0.0, 10.0 }, Run(read.Replace("{0}", uri)));
            Run("Privedex.MB.Array.SetZeroIndex(false)");
            Assert.Equal(new object[] { null, 10.0, 30.0, 1.0, 10.0 }, Run(read.Replace("{0}", uri)));
        }
        finally
        {
            Run("Privedex.MB.Array.SetZeroIndex(true)");
        }
        // Rows walk in file order through the IdColumn's own iteration (Lua 5.1 has no __pairs).
        Assert.Equal(new object[] { "1:7 2:3 " }, Run(@"local s = ''
            for i, row in Privedex.MB.IdColumn.__pairs(Privedex.MB.Load('" + uri + @"')) do s = s .. i .. ':' .. row.id .. ' ' end
            return s"));
    }

    [Fact]
    public void ARowPastTheReservedCountIsDroppedAndTheRowsBeforeItStillRead()
    {
        var view = new MBViewInt<mb_data_define>();
        view.Reset(1);
        view.Add(new mb_data_define { id = 3 });
        view.Add(new mb_data_define { id = 5 });
        Assert.Equal(1, view.Count);
        Assert.Equal(3, view.Find(3).id);
        Assert.Null(view.Find(5));
    }

    [Fact]
    public unsafe void CSharpReadsTheTypedRowsLoadedAtStart()
    {
        Assert.Equal(new[] { 40f, 60f }, GameDefine.clickSize);
        Assert.Equal(100, GameDefine.goldinit);
        Assert.Equal("sound/win", mb_data_sound_list.Find(510).path);
        Assert.Equal(new[] { 509, 510 }, mb_data_sound_random.Find(1).sounds);
        Assert.Null(mb_data_define.Find(1));

        // A string cell's backslash-n is a newline, as on the scripts' side.
        char[] cell = "a\\nb\\\\n\\x".ToCharArray();
        fixed (char* p = cell)
        {
            Assert.Equal("a\nb\\\n\\x", new string(p, 0, MBContext.MakeStringNewline(p, cell.Length)));
        }
    }
}
