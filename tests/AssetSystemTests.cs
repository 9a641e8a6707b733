/*
 * Builds a throwaway data folder holding a zip package named in Resources/xpq3_idx and checks the
 * asset system over it. Each test starts from a reset engine and a freed manager, then starts the
 * manager and the worker the way the game does. Assets are requested with LoadAsync and completed
 * by running frames, while ABLoadText and ABLoadBytes read at once. Loose files under the data
 * folder override package entries of the same name and extension. Dispose frees the manager and
 * resets the engine before it puts back the global paths and deletes the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Waste;
using Xunit;

// Tests that reset the engine must not run beside the started game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The asset system over a data folder of its own: a package listed in Resources/xpq3_idx (a text,
// bytes and a prefab bundle) and loose override files, with the worker running as after the start.
[Collection("engine")]
public class AssetSystemTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps runs apart; Dispose deletes the whole tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "asset-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The global paths are saved here, before the constructor replaces them, so that Dispose can
    /// restore them for the tests that run afterwards.
    /// </summary>
    readonly string data, oldData = Application.dataPath, oldPersistent = Application.persistentDataPath;
    /// <summary>
    /// Ends on 255 so that a byte-exact round trip shows that no text decoding was applied to the
    /// entry.
    /// </summary>
    static readonly byte[] Blob = { 0, 1, 2, 255 };

    public AssetSystemTests()
    {
        // The engine and the manager are cleared before anything is built, so nothing loaded by an
        // earlier test survives into this one.
        EngineLoop.Reset();
        AssetBundleManager.Free();
        data = Path.Combine(root, "data");
        Directory.CreateDirectory(Path.Combine(data, "Resources"));
        File.WriteAllText(Path.Combine(data, "Resources", "xpq3_idx.txt"), "pack.xpq3");
        // The package is a plain zip: two raw entries and one nested bundle whose entry comment
        // marks it as an AssetBundle.
        using (var zip = ZipFile.Open(Path.Combine(data, "pack.xpq3"), ZipArchiveMode.Create))
        {
            Add(zip, "cfg/hello", Encoding.UTF8.GetBytes("héllo package"));
            Add(zip, "cfg/blob", Blob);
            Add(zip, "ui/box", Bundle("box.prefab",
                @"{ ""name"": ""Box"", ""components"": [ { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [2, 3, 1] } } ],
                    ""children"": [ { ""name"": ""Label"" } ] }"), "AssetBundle");
        }
        // The paths are switched before the manager and the worker start, so they work over this
        // folder and not over the game's own.
        Application.dataPath = data;
        Application.persistentDataPath = Path.Combine(root, "persistent");
        // As GameAppLoad.LoadRoutine starts them.
        AssetBundleManager.Init();
        AssetBundleWorker.Init();
        // Without this the worker's second job stays off, and package reads queued by LoadAsync
        // would never complete.
        AssetBundleWorker.EnableWork2(true);
    }

    public void Dispose()
    {
        // Freed before the engine reset, in the reverse of the order the constructor used.
        AssetBundleManager.Free();
        EngineLoop.Reset();
        Application.dataPath = oldData;
        Application.persistentDataPath = oldPersistent;
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A non-null comment also stores the entry uncompressed; entries without a comment use Optimal
    /// compression.
    /// </summary>
    static void Add(ZipArchive zip, string name, byte[] bytes, string comment = null)
    {
        ZipArchiveEntry e = zip.CreateEntry(name, comment == null ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
        if (comment != null) { e.Comment = comment; }
        using (Stream s = e.Open()) { s.Write(bytes, 0, bytes.Length); }
    }

    /// <summary>
    /// The inner archive is closed before ToArray so that its central directory has been written.
    /// leaveOpen true keeps the MemoryStream readable after that.
    /// </summary>
    static byte[] Bundle(string name, string text)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) { Add(zip, name, Encoding.UTF8.GetBytes(text)); }
        return ms.ToArray();
    }

    /// <summary>
    /// Waits at most 500 frames, with a 2 ms sleep after each one, so a load gets about a second of
    /// real time before the assert fails.
    /// </summary>
    static Request Load(string name)
    {
        Request req = AssetBundleManager.LoadAsync<UnityEngine.Object>(name);
        // Package data is read on the worker's thread: frames take a little real time here.
        for (int f = 0; f < 500 && !req.isDone; ++f) { EngineLoop.RunFrame(); System.Threading.Thread.Sleep(2); }
        Assert.True(req.isDone, name + " still loading");
        return req;
    }

    [Fact]
    public void LoadAsyncCompletesOverFramesWithThePackageData()
    {
        // This first request is still pending when it returns, which shows that package data never
        // arrives within the same call.
        Request first = AssetBundleManager.LoadAsync<UnityEngine.Object>("cfg/hello");
        Assert.False(first.isDone);
        int frame = Time.frameCount;
        // Load asks for the same name again; the asserts below show that the first request
        // completes with it.
        Request req = Load("cfg/hello");
        Assert.True(Time.frameCount > frame);
        Assert.True(first.isDone);
        var text = (RawAsset)req.data;
        Assert.Equal("héllo package", text.text);
        // Compared byte by byte with the 255 included.
        Assert.Equal(Blob, ((RawAsset)Load("cfg/blob").data).bytes);
        // Loaded once, it is handed out again at once while it is alive.
        Request again = AssetBundleManager.LoadAsync<UnityEngine.Object>("cfg/hello");
        Assert.True(again.isDone);
        Assert.Same(text, again.data);
    }

    [Fact]
    public void LoadAsyncBuildsAPrefabFromABundleInThePackage()
    {
        Request req = AssetBundleManager.LoadAsync<UnityEngine.Object>("ui/box");
        Assert.False(req.isDone);
        var go = Assert.IsType<GameObject>(Load("ui/box").asset);
        Assert.Equal("Box", go.name);
        Assert.Equal(new Vector3(2, 3, 1), go.GetComponent<BoxCollider>().size);
        Assert.Equal("Label", go.transform.GetChild(0).name);
    }

    /// <summary>
    /// Checks that a trailing CR LF in the index is not read as part of the package file name.
    /// </summary>
    [Fact]
    public void AnIndexSavedWithCrLfLineEndsOpensItsPackagesBundleEntries()
    {
        AssetBundleManager.Free();
        // The index already loaded by the constructor's Init is unloaded, so the next Init reads
        // the file rewritten below.
        Resources.UnloadAsset(Resources.Load<TextAsset>("xpq3_idx"));
        File.WriteAllText(Path.Combine(data, "Resources", "xpq3_idx.txt"), "pack.xpq3\r\n");
        AssetBundleManager.Init();
        Assert.Equal("Box", Assert.IsType<GameObject>(Load("ui/box").asset).name);
    }

    [Fact]
    public void AnAssetOfAnUnloadedBundleFailsAndTheLoadsBehindItGoOn()
    {
        AssetBundleManager.Free();
        // A second index, ab_idx, lists cards.bytes as a plain bundle; its entry path under
        // assets/data/ becomes the asset name ui/card.
        File.WriteAllText(Path.Combine(data, "Resources", "ab_idx.txt"), "cards.bytes");
        File.WriteAllBytes(Path.Combine(data, "cards.bytes"), Bundle("assets/data/ui/card.prefab", @"{ ""name"": ""Card"" }"));
        AssetBundleManager.Init();
        Assert.True(AssetBundleManager.Exists("ui/card"));

        // The card request is queued after its bundle is unloaded, and ui/box is requested after
        // the card. The box still loads, and the card request ends done with a null asset.
        AssetBundleManager.UnloadAssetBundle("cards.bytes");
        Request card = AssetBundleManager.LoadAsync<UnityEngine.Object>("ui/card");
        Assert.IsType<GameObject>(Load("ui/box").asset);
        Assert.True(card.isDone);
        Assert.Null(card.asset);
    }

    [Fact]
    public void TextAndBytesComeFromThePackageUnlessAnOverrideFileIsThere()
    {
        Assert.Equal("héllo package", AssetBundleManager.ABLoadText("cfg/hello", ".txt"));
        Assert.Equal(Blob, AssetBundleManager.ABLoadBytes("cfg/blob", ".bytes"));

        // Both override files begin with a UTF-8 byte order mark, and the asserts expect it
        // removed from the text and from the bytes alike.
        byte[] bom = { 0xEF, 0xBB, 0xBF };
        Directory.CreateDirectory(Path.Combine(data, "cfg"));
        File.WriteAllBytes(Path.Combine(data, "cfg", "hello.txt"), bom.Concat(Encoding.UTF8.GetBytes("over ride")).ToArray());
        File.WriteAllBytes(Path.Combine(data, "cfg", "blob.bytes"), bom.Concat(new byte[] { 9, 8 }).ToArray());
        Assert.Equal("over ride", AssetBundleManager.ABLoadText("cfg/hello", ".txt"));
        Assert.Equal(new byte[] { 9, 8 }, AssetBundleManager.ABLoadBytes("cfg/blob", ".bytes"));
        // Only the extension asked for overrides.
        Assert.Equal(Blob, AssetBundleManager.ABLoadBytes("cfg/blob", ".txt"));
    }

    [Fact]
    public void AnUnknownNameFailsWithoutThrowingAndStaysFailed()
    {
        // Load asserts that the request finished, so an unknown name ends in a completed request
        // and not in one left pending.
        Request req = Load("no/such");
        Assert.Null(req.asset);
        Assert.Null(req.data);
        Assert.Null(AssetBundleManager.ABLoadText("no/such", ".txt"));
        Assert.Null(AssetBundleManager.ABLoadBytes("no/such", ".bytes"));

        // A file that turns up later is not looked for again.
        Directory.CreateDirectory(Path.Combine(data, "Resources", "no"));
        File.WriteAllText(Path.Combine(data, "Resources", "no", "such.txt"), "late");
        // The name already failed once, so this request is done at once and null even though
        // Resources/no/such.txt now exists.
        Request again = AssetBundleManager.LoadAsync<UnityEngine.Object>("no/such");
        Assert.True(again.isDone);
        Assert.Null(again.asset);
    }
}
