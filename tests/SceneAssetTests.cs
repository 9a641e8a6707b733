/*
 * PlayerRun starts Player.dll in its own dotnet process over a fresh temp copy of the data folder.
 * In that copy the module list gains a "run" module holding the given Lua, and appload is extended
 * so that it loads "run" after the normal load. Standard output and error are returned as one
 * string. SceneAssetTests passes the Lua and an extra package, then checks the printed lines.
 * PrefabPoolTests runs in-process: it points Application.dataPath at its own temp folder with one
 * prefab, spawns and recycles instances, and restores everything in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Waste;
using Xunit;

// Runs the player as a user does, in a process of its own, over a copy of data/ whose appload also
// loads the given addon ("run"), and hands back what it printed. Without a persistent folder, it
// gets an empty one of its own.
static class PlayerRun
{
    // A copy of the game's data folder at dir.
    public static void CopyData(string dir)
    {
        // The relative layout is kept, and File.Copy throws if a file already exists, so dir must
        // be a new folder.
        string src = StartedGame.DataDir();
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
    }

    public static string Run(string persistent, string addon, Action<string> addData = null)
    {
        string root = Path.Combine(Path.GetTempPath(), "player-run-" + Guid.NewGuid().ToString("N"));
        string data = Path.Combine(root, "data");
        // Without a given persistent folder, the run gets one inside root, which is deleted with
        // it. A given folder is left in place.
        persistent ??= Path.Combine(root, "persistent");
        try
        {
            CopyData(data);
            string manifest = Path.Combine(data, "lua", "src", "module.json");
            var modules = JsonNode.Parse(File.ReadAllText(manifest));
            // This adds, or replaces, the "run" entry so that the addon file becomes a loadable
            // module.
            modules["run"] = JsonNode.Parse(@"{ ""files"": [""lua/ulua/run""], ""visible"": true }");
            File.WriteAllText(manifest, modules.ToJsonString());
            File.WriteAllText(Path.Combine(data, "lua", "ulua", "run.bytes"), addon);
            // The appended Lua keeps the existing Load as load0 and wraps it, so the addon loads
            // only after the normal load has finished.
            File.AppendAllText(Path.Combine(data, "lua", "ulua", "appload.bytes"),
                "\nlocal load0 = Load\nfunction Load() load0(); Privedex.LoadModule(\"run\") end\n");
            // The caller may add files to the copied data folder before the player starts.
            addData?.Invoke(data);

            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "--data", data, "--persistent", persistent, "--frames", "200" })
            {
                psi.ArgumentList.Add(a);
            }
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                string log = p.StandardOutput.ReadToEnd() + err.Result;
                // ReadToEnd returns when the child closes its output, and the exit must follow
                // within 60 seconds.
                Assert.True(p.WaitForExit(60000));
                return log;
            }
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

[Collection("game")]
public class SceneAssetTests
{
    // A package holding the prefab "ui/panel" as an asset bundle entry.
    static void AddPanelPackage(string data)
    {
        // The inner zip, holding panel.prefab, is built in memory. Passing true keeps the stream
        // open so its bytes can be read afterwards.
        var bundle = new MemoryStream();
        using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, true))
        using (var s = zip.CreateEntry("panel.prefab").Open())
        {
            s.Write(Encoding.UTF8.GetBytes(@"{ ""name"": ""Panel"", ""children"": [ { ""name"": ""Label"" } ] }"));
        }
        using (var zip = ZipFile.Open(Path.Combine(data, "panel.xpq3"), ZipArchiveMode.Create))
        {
            // The whole inner zip is stored uncompressed as the entry "ui/panel", with the comment
            // "AssetBundle".
            ZipArchiveEntry e = zip.CreateEntry("ui/panel", CompressionLevel.NoCompression);
            e.Comment = "AssetBundle";
            using (var s = e.Open()) { s.Write(bundle.ToArray()); }
        }
        // The package is listed in xpq3_idx.txt so that the player includes it.
        File.AppendAllText(Path.Combine(data, "Resources", "xpq3_idx.txt"), "\npanel.xpq3");
    }

    [Fact]
    public void TheStartWaitsForPostedAssetsThenAScriptLoadsAPreloadedPrefabAndAScene()
    {
        // The ticker runs once a frame and moves through the steps in order. Returning false keeps
        // it going. In the 'scene' step it returns true once the scene is no longer loading. The
        // LoadAsset callbacks advance step, so each load's own frame ends the wait.
        string log = PlayerRun.Run(null, @"
            local P, frame, step = Privedex, 0, 'wait'
            local n = P.AppLoad_PostRequest({ 'update/clicfg', 'ui/panel' })
            local function loadPanel(tag)
                P.LoadAsset('ui/panel', function(go) P.Log('t: {0} {1}', tag, tostring(go)); step = tag end)
            end
            P.AppLoad_SetTicker(function()
                frame = frame + 1
                if step == 'wait' then
                    if not P.AppLoad_WaitRequest(n) then return false end
                    P.Log('t: {0} requests done at frame {1}', n, frame)
                    P.AppLoad_SetStarted(true)
                    P.SceneLoad_Preload('ui/panel.prefab')
                    step = 'preload'
                elseif step == 'preload' then
                    loadPanel('loaded')
                elseif step == 'loaded' then
                    P.UnloadAsset('ui/panel')
                    P.SceneLoad_PreloadClear()
                    step = 'unloaded'
                elseif step == 'unloaded' then
                    P.SceneLoad_Preload('ui/panel.prefab')
                    step = 'preload2'
                elseif step == 'preload2' then
                    loadPanel('again')
                elseif step == 'again' then
                    P.LoadScene('Game', true)
                    step = 'scene'
                elseif step == 'scene' then
                    P.Log('t: progress {0} loading {1}', P.SceneLoad_GetProgress(), tostring(P.SceneLoad_IsLoading()))
                    return not P.SceneLoad_IsLoading()
                end
                return false
            end)", AddPanelPackage);

        // n is 2 because two requests were posted.
        Assert.Contains("t: 2 requests done at frame", log);
        Assert.Contains("AppLoad start time", log);
        Assert.Contains("GameAppLoad: total time", log);
        // The capture holds the object's tostring, including its trailing word, so two different
        // instances give two different strings.
        string first = Regex.Match(log, @"t: loaded (Panel \(UnityEngine.GameObject\): \w+)").Groups[1].Value;
        string again = Regex.Match(log, @"t: again (Panel \(UnityEngine.GameObject\): \w+)").Groups[1].Value;
        // Unloaded, the bundle's prefab is destroyed and the next load makes it anew.
        Assert.NotEqual("", first);
        Assert.NotEqual("", again);
        Assert.NotEqual(first, again);
        string[] progress = Regex.Matches(log, @"t: progress (\S+) loading (\w+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
        // The progress 0.3 is a float widened to double, which gives the long decimal.
        Assert.Contains("0.30000001192092896 true", progress);
        Assert.Equal("1 false", progress.Last());
        Assert.DoesNotContain("[Error]", log);
    }
}

// The prefab pool over a data folder of its own, as the board, widgets and Lua's GO_AddChild use it.
[Collection("engine")]
public class PrefabPoolTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "pool-tests-" + Guid.NewGuid().ToString("N"));
    readonly string oldData = Application.dataPath;

    public PrefabPoolTests()
    {
        // The loop and the bundle manager are cleared before dataPath moves, so nothing from the
        // game's data stays loaded.
        EngineLoop.Reset();
        AssetBundleManager.Free();
        Directory.CreateDirectory(Path.Combine(data, "Resources", "ui"));
        File.WriteAllText(Path.Combine(data, "Resources", "xpq3_idx.txt"), "");
        File.WriteAllText(Path.Combine(data, "Resources", "ui", "box.prefab"),
            @"{ ""name"": ""Box"", ""components"": [ { ""type"": ""UnityEngine.BoxCollider"" },
                { ""type"": ""UnityEngine.Transform"", ""fields"": { ""localScale"": [2, 2, 1] } } ] }");
        Application.dataPath = data;
        AssetBundleManager.Init();
    }

    public void Dispose()
    {
        AssetBundleManager.Free();
        EngineLoop.Reset();
        Application.dataPath = oldData;
        Directory.Delete(data, true);
    }

    [Fact]
    public void SpawnedInstancesGoUnderTheirParentAndRecycledOnesAreSpawnedAgain()
    {
        var parent = new GameObject("Parent") { layer = 5 };
        BoxCollider box = parent.Spawn<BoxCollider>("ui/box", new Vector3(3, 4, 0));
        GameObject go = box.gameObject;
        Assert.Same(parent.transform, go.transform.parent);
        // The spawned instance takes the layer of its parent.
        Assert.Equal(5, go.layer);
        Assert.Equal(new Vector3(3, 4, 0), go.transform.localPosition);
        Assert.Equal(new Vector3(2, 2, 1), go.transform.localScale);

        go.transform.localScale = Vector3.one;
        // After recycling, the instance is inactive and detached from its parent, and the next
        // spawn of "ui/box" reuses it.
        go.GreenRecycle();
        Assert.False(go.activeSelf);
        Assert.Equal(0, parent.transform.childCount);
        var other = new GameObject("Other");
        GameObject again = other.SpawnGameObject("ui/box");
        Assert.Same(go, again);
        Assert.True(again.activeSelf);
        Assert.Equal(Vector3.zero, again.transform.localPosition);
        // The scale that was set to one before recycling is reset to the prefab's 2,2,1, and the
        // position becomes zero because no position was given.
        Assert.Equal(new Vector3(2, 2, 1), again.transform.localScale);
        // The only pooled instance is now in use, so a new one is made.
        Assert.NotSame(go, parent.SpawnGameObject("ui/box"));

        // An object the pool did not make is destroyed; an unknown prefab spawns nothing.
        var loose = new GameObject("Loose");
        loose.GreenRecycle();
        // A frame runs before the check, and only after it does the loose object read as
        // destroyed.
        EngineLoop.RunFrame();
        Assert.True(loose == null);
        Assert.Null(parent.SpawnGameObject("ui/none"));
    }
}
