/*
 * Tests Lua addons in the running game. TempData points Application.dataPath at a fresh temporary
 * folder, writes addon files there and lists them in LuaToAddonMgr.mAddons. The tests then load
 * addons from Lua or C#, call into them and check that the shared Lua stack at m_L is back at its
 * starting height. The reload tests swap the private static watcher instance by reflection so that
 * LuaToLoadAddon.Init builds one over the current folder, drive it with EngineLoop.RunFrame, and
 * put the previous watcher back in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using LuaInterface;
using UnityEngine;
using Xunit;
using static LuaToolkitTests;

// Lua addons in the started game: listed addons resolve on demand into tables of their own, C#
// calls into them, and the per-frame GlobalTimer reloads an addon whose file changed.
[Collection("game")]
public class LuaAddonTests
{
    readonly StartedGame game;
    public LuaAddonTests(StartedGame game) { this.game = game; }

    // A data folder of addon files (Application.dataPath while the test runs), its addons listed
    // in the game's addon table as the manifest lists them.
    sealed class TempData : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the data path from
        /// before the swap, and Dispose restores it.
        /// </summary>
        readonly string saved = Application.dataPath;
        /// <summary>
        /// The folder name is unique for each instance. The folder itself is only created when
        /// Write runs.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "addon-tests-" + Guid.NewGuid().ToString("N"));
        readonly List<string> names = new List<string>();
        public TempData() { Application.dataPath = dir; }

        public string Write(string file, string code)
        {
            // For example, "lua/ulua/at_a" becomes dir/lua/ulua/at_a.bytes, and CreateDirectory
            // makes every missing folder above it.
            string path = Path.Combine(dir, file + ".bytes");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, code);
            return path;
        }

        public void Addon(string name, params string[] files)
        {
            // The indexer replaces any entry of the same name. LUA_NOREF leaves the module
            // unresolved until it is first loaded.
            LuaToAddonMgr.mAddons[name] = new LuaToAddonMgr.AddonStruct { m_Name = name, m_Files = files, m_Ref_Module = LuaToAddon.LUA_NOREF };
            names.Add(name);
        }

        public void Dispose()
        {
            Application.dataPath = saved;
            foreach (string n in names) { LuaToAddonMgr.mAddons.Remove(n); }
            // Deletion is recursive, so it removes every addon file written into the folder.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AnAddonOfTwoFilesLoadsIntoItsOwnTableAndIsCalledFromCSharp()
    {
        using (var d = new TempData())
        {
            d.Write("lua/ulua/at_a", "function Greet(who, n) Last = who .. n .. Mark() end");
            d.Write("lua/ulua/at_b", "function Mark() return AddonTestGlobal end");
            d.Addon("addon_test", "lua/ulua/at_a", "lua/ulua/at_b");
            // The three results are: the load succeeded, Mark sits in the addon's table, and Greet
            // did not leak into _G.
            Assert.Equal(new object[] { true, true, true }, Run(@"AddonTestGlobal = '!'
                return Privedex.LoadModule('addon_test'), addon_test.Mark ~= nil, rawget(_G, 'Greet') == nil"));

            int top = LuaDLL.lua_gettop(LuaToAddonMgr.m_L);
            // Greet sets Last to "hi" .. 2 .. Mark(), and Mark returns the global '!', giving
            // "hi2!" inside the addon's table.
            LuaToAddonMgr.Call("addon_test", "Greet", "hi", 2);
            Assert.Equal(top, LuaDLL.lua_gettop(LuaToAddonMgr.m_L));
            Assert.Equal(new object[] { "hi2!" }, Run("return addon_test.Last"));

            // Both the C# and the Lua lookup of an unknown addon report failure, log the message
            // and leave the stack height unchanged.
            List<string> errors = StartedGame.ErrorsOf(() =>
            {
                Assert.False(LuaToAddonMgr.CallCheck("addon_nope", "Greet"));
                Assert.Equal(new object[] { false }, Run("return Privedex.LoadModule('addon_nope')"));
            });
            Assert.Equal(top, LuaDLL.lua_gettop(LuaToAddonMgr.m_L));
            Assert.Contains(errors, e => e.Contains("failed get module addon_nope"));
        }
    }

    [Fact]
    public void AChangedAddonFileIsReloadedOnceAfterTheSettleTime()
    {
        using (var d = new TempData())
        {
            string file = d.Write("lua/ulua/at_reload", "loads = (loads or 0) + 1");
            d.Addon("addon_reload", "lua/ulua/at_reload");
            Assert.NotNull(LuaToAddonMgr.GetModule(LuaToAddonMgr.m_L, "addon_reload"));
            // A watcher over the addons as they stand now, in this data folder; the start's comes back after.
            FieldInfo watcher = typeof(LuaToLoadAddon).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            object started = watcher.GetValue(null);
            watcher.SetValue(null, null);
            LuaToLoadAddon.Init();
            try
            {
                // The file is rewritten with the same code, but its write time is pushed one
                // second ahead so it reads as changed.
                File.SetLastWriteTime(d.Write("lua/ulua/at_reload", "loads = (loads or 0) + 1"), DateTime.Now.AddSeconds(1));
                var clock = Stopwatch.StartNew();
                long reloadedAt = -1;
                while (clock.ElapsedMilliseconds < 4000)
                {
                    EngineLoop.RunFrame();
                    // Lua numbers come back as double. Only the first frame that sees a second
                    // load is recorded.
                    if (reloadedAt < 0 && (double)Run("return addon_reload.loads")[0] > 1) { reloadedAt = clock.ElapsedMilliseconds; }
                    Thread.Sleep(20);
                }
                Assert.Equal(new object[] { 2.0 }, Run("return addon_reload.loads"));
                // The reload must land after the two-second settle time and happen only once, so
                // loads ends at exactly 2.
                Assert.InRange(reloadedAt, 2000, 4000);
            }
            finally
            {
                watcher.SetValue(null, started);
            }
        }
    }

    // A global function named by a registry ref (here tostring) is found in the globals and called.
    [Fact]
    public void CSharpCallsAGlobalFunctionByTheRefOfItsName()
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = LuaDLL.lua_gettop(L);
        // The function named by the ref stays on the stack, and 42 is pushed as its single
        // argument. CallFunction(1, 1) leaves one result, which is why the height is top + 1
        // before settop restores it.
        Assert.True(LuaToAddonMgr.CallCheckGlobal(LuaToAddonMgr.m_ref_tostring));
        LuaDLL.lua_pushnumber(L, 42);
        Assert.True(LuaToAddonMgr.CallFunction(1, 1));
        Assert.Equal("42", LuaDLL.lua_tostring(L, -1));
        Assert.Equal(top + 1, LuaDLL.lua_gettop(L));
        LuaDLL.lua_settop(L, top);
    }

    // A watcher made while the loose-file folder is missing has no paths to watch; its timed
    // checks on the frames after find nothing and log nothing.
    [Fact]
    public void AWatcherMadeWithoutTheLooseFileFolderChecksOnQuietly()
    {
        FieldInfo watcher = typeof(LuaToLoadAddon).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        object started = watcher.GetValue(null);
        string saved = Application.dataPath;
        watcher.SetValue(null, null);
        try
        {
            // This folder is never created, and the data path is put back right after Init, so
            // only the watcher's construction sees it missing.
            Application.dataPath = Path.Combine(Path.GetTempPath(), "addon-tests-none-" + Guid.NewGuid().ToString("N"));
            LuaToLoadAddon.Init();
            Application.dataPath = saved;
            var clock = Stopwatch.StartNew();
            List<string> errors = StartedGame.ErrorsOf(() =>
            {
                while (clock.ElapsedMilliseconds < 600)
                {
                    EngineLoop.RunFrame();
                    Thread.Sleep(20);
                }
            });
            Assert.Empty(errors);
        }
        finally
        {
            Application.dataPath = saved;
            watcher.SetValue(null, started);
        }
    }
}
