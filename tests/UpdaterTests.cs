/*
 * The constructor copies the data folder and rewrites update/clicfg inside vers-config.xpq3 so
 * that the update route and the ping target use the ports of this test's listener and UDP socket.
 * It also starts the server and echo threads and hooks the log. Each test stocks files with Offer,
 * can set cutAfter, and then calls Run. Run drives frames until its condition holds, and the test
 * checks the recorded requests, log lines, PlayerPrefs and files on disk. The lock on log also
 * guards requests and errors, because the server thread and the log callback write to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The hot updater as the player starts it in Updater mode, over a copy of data/ whose route config
// points at this test's own HTTP server and UDP echo on 127.0.0.1. The server holds version.json
// and the patch 1.1.zip, which adds cfg/hello to the package game.xpq3 of the update folder.
[Collection("engine")]
public class UpdaterTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    readonly string data, persistent, oldData = Application.dataPath, oldPersistent = Application.persistentDataPath;
    readonly bool oldStarted = GameGlobal.IsAppStarted;
    /// <summary>
    /// Port 0 lets the system pick free ports, which are read back in the constructor.
    /// </summary>
    readonly TcpListener http = new TcpListener(IPAddress.Loopback, 0);
    readonly UdpClient echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly List<string> requests = new List<string>(), log = new List<string>(), errors = new List<string>();
    /// <summary>
    /// -1 means that no answer is cut short.
    /// </summary>
    int cutAfter = -1;
    /// <summary>
    /// The entry is stored uncompressed, so the patch is larger than 5000 bytes and a cut at 3000
    /// falls inside it.
    /// </summary>
    static readonly byte[] Patch = Zip("game.xpq3/cfg/hello", new string('u', 5000));

    public UpdaterTests()
    {
        EngineLoop.Reset();
        // The updater tests need the app marked as not started. The previous value is restored in
        // Dispose.
        GameGlobal.IsAppStarted = false;
        data = Path.Combine(root, "data");
        persistent = Path.Combine(root, "persistent");
        PlayerRun.CopyData(data);
        http.Start();
        using (var zip = ZipFile.Open(Path.Combine(data, "vers-config.xpq3"), ZipArchiveMode.Update))
        {
            zip.GetEntry("update/clicfg").Delete();
            Add(zip, "update/clicfg", string.Format("{{ \"Dev\": {{ \"update\": \"http://127.0.0.1:{0}/update/\" }}, \"Ping\": {{ \"local\": \"127.0.0.1:{1}\" }} }}",
                ((IPEndPoint)http.LocalEndpoint).Port, ((IPEndPoint)echo.Client.LocalEndPoint).Port));
        }
        // Background threads do not keep the test process alive. Both loops end when Dispose
        // closes their socket.
        new Thread(Serve) { IsBackground = true }.Start();
        new Thread(Echo) { IsBackground = true }.Start();
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        EngineLoop.Reset();
        http.Stop();
        echo.Close();
        GameGlobal.IsAppStarted = oldStarted;
        Application.dataPath = oldData;
        Application.persistentDataPath = oldPersistent;
        Directory.Delete(root, true);
    }

    void OnLog(string text, string trace, LogType type)
    {
        // Only LogType.Log goes to log. Every other type is counted as an error.
        lock (log) { (type == LogType.Log ? log : errors).Add(text); }
    }

    static void Add(ZipArchive zip, string name, string text)
    {
        // Entries are stored uncompressed.
        using (var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open())) { w.Write(text); }
    }

    static byte[] Zip(string name, string text)
    {
        var ms = new MemoryStream();
        // Passing true keeps the memory stream open after the archive is disposed, so ToArray can
        // read it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) { Add(zip, name, text); }
        return ms.ToArray();
    }

    void Offer(string version, byte[] patch, string md5)
    {
        // The size and md5 in version.json are taken from the patch as given, so a wrong md5 can
        // be offered for a correct file.
        files["/update/version.json"] = Encoding.UTF8.GetBytes(string.Format(
            "{{\"version\": \"{0}\", \"patch\": \"1.1.zip\", \"size\": {1}, \"md5\": \"{2}\"}}", version, patch.Length, md5));
        files["/update/1.1.zip"] = patch;
    }

    // HTTP/1.0 with Range: one request a connection; the first answer for the patch stops after
    // cutAfter bytes when that is set.
    void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient c = http.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var r = new StreamReader(s, Encoding.ASCII);
                    // The second token of the request line is the path.
                    string path = r.ReadLine().Split(' ')[1], range = null, line;
                    while (!string.IsNullOrEmpty(line = r.ReadLine()))
                    {
                        // The value after "bytes=" is kept, for example "3000-".
                        if (line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase)) { range = line.Substring(13); }
                    }
                    // A request is recorded as path, space, range, for example "/update/1.1.zip
                    // 3000-".
                    lock (log) { requests.Add(path + " " + range); }
                    byte[] body;
                    if (!files.TryGetValue(path, out body))
                    {
                        s.Write(Encoding.ASCII.GetBytes("HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n"));
                        continue;
                    }
                    // A range such as "3000-" gives 3000, and "0-" gives 0, which is answered with
                    // 200 rather than 206.
                    int from = range == null ? 0 : int.Parse(range.TrimEnd('-'));
                    s.Write(Encoding.ASCII.GetBytes(string.Format("HTTP/1.0 {0}\r\nContent-Length: {1}\r\n\r\n",
                        from > 0 ? "206 Partial Content" : "200 OK", body.Length - from)));
                    int n = body.Length - from;
                    // The header still announces the full length, but only cutAfter bytes are sent
                    // before the connection closes. cutAfter is reset, so only the first .zip
                    // answer is cut.
                    if (cutAfter > 0 && path.EndsWith(".zip")) { n = cutAfter; cutAfter = -1; }
                    s.Write(body, from, n);
                }
            }
        }
        catch (Exception) { }
    }

    void Echo()
    {
        try
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] b = echo.Receive(ref from);
                // Every datagram is sent back unchanged to whoever sent it.
                echo.Send(b, b.Length, from);
            }
        }
        catch (Exception) { }
    }

    // Starts the game as the player does in Updater mode, then runs frames in real time (the
    // downloads are real) until done holds.
    void Run(Func<bool> done)
    {
        int frames;
        GameApp.GameChoose mode;
        // The arguments are parsed as the player parses its command line, and the mode must come
        // out as Updater.
        Assert.True(Player.Configure(new[] { "--data", data, "--persistent", persistent, "--mode", "Updater" }, out frames, out mode));
        Player.StartScene(mode);
        // Frames run for at most 5000 iterations, with a 1 ms sleep between them so the real
        // downloads can progress.
        for (int f = 0; f < 5000 && !done(); ++f) { EngineLoop.RunFrame(); Thread.Sleep(1); }
        // A failure shows the whole log and the errors as its message.
        lock (log) { Assert.True(done(), string.Join("\n", log.Concat(errors))); }
    }

    string[] Requests(string path)
    {
        lock (log) { return requests.Where(r => r.StartsWith(path)).ToArray(); }
    }

    bool Logged(string start, int count = 1)
    {
        lock (log) { return log.Count(l => l.StartsWith(start)) >= count; }
    }

    [Fact]
    public void ANewerPackageIsDownloadedCheckedAndAppliedThenTheGameStarts()
    {
        // The md5 is lowercase hex, the form the script's log line is expected to show.
        string md5 = Convert.ToHexStringLower(MD5.HashData(Patch));
        Offer("1.1", Patch, md5);
        // The previous app version left a downloaded config without a route section; the first
        // run of this version wipes it before reading the config.
        Directory.CreateDirectory(Path.Combine(persistent, "updates"));
        File.WriteAllBytes(Path.Combine(persistent, "updates", "vers-config.xpq3"), Zip("update/clicfg", "{}"));
        // The stored client version 0.9 counts as an earlier app version, which triggers the wipe
        // of the downloaded config.
        File.WriteAllText(Path.Combine(persistent, "PlayerPrefs.json"), "{ \"String\": { \"m9syAppVerS1\": \"0.9\" } }");
        object before = GameAppLoad.mInstance;

        // The game has started once GameAppLoad.mInstance is a new instance.
        Run(() => GameAppLoad.mInstance != before);

        Assert.True(Logged("LUA: md5 " + md5 + ", expected " + md5));
        Assert.Equal("1.1", PlayerPrefs.GetString(GameAppVers.mPrefsClientVer, ""));
        using (ZipArchive pkg = ZipFile.OpenRead(Path.Combine(persistent, "updates", "game.xpq3")))
        using (var r = new StreamReader(pkg.GetEntry("cfg/hello").Open()))
        {
            // The patch entry "game.xpq3/cfg/hello" ends up as cfg/hello inside updates/game.xpq3.
            Assert.Equal(new string('u', 5000), r.ReadToEnd());
        }
        Assert.False(File.Exists(Path.Combine(persistent, "updates", "vers-config.xpq3")));
        Assert.False(File.Exists(Path.Combine(persistent, "downloads", "1.1.zip")));
        // The update screen shows the first half of the bar, the update's, as done.
        GameUpdater screen = EngineLoop.GetRootGameObjects().Single(g => g.name == "GameUpdater").GetComponent<GameUpdater>();
        // The expected text is formatted the same way, so the check does not depend on the
        // culture.
        Assert.Equal(0.5f.ToString("P0"), screen.m_ProgressText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void APackageWhoseMd5DoesNotMatchExitsOneAndTheScriptRunsAgain()
    {
        Offer("1.1", Patch, new string('0', 32));

        // The second md5 line shows that the script ran again after the failed check.
        Run(() => Logged("LUA: md5 ", 2));

        // Both downloads start at 0, so the rejected file is not resumed.
        Assert.Equal(new[] { "/update/1.1.zip 0-", "/update/1.1.zip 0-" }, Requests("/update/1.1.zip"));
        Assert.Equal(2, Requests("/update/version.json").Length);
        Assert.Equal("", PlayerPrefs.GetString(GameAppVers.mPrefsClientVer, ""));
        Assert.False(File.Exists(Path.Combine(persistent, "updates", "game.xpq3")));
    }

    [Fact]
    public void AnInterruptedDownloadResumesWithRange()
    {
        Offer("1.1", Patch, Convert.ToHexStringLower(MD5.HashData(Patch)));
        cutAfter = 3000;
        object before = GameAppLoad.mInstance;

        Run(() => GameAppLoad.mInstance != before);

        // The first answer stopped after 3000 bytes, and the second request continues from exactly
        // there.
        Assert.Equal(new[] { "/update/1.1.zip 0-", "/update/1.1.zip 3000-" }, Requests("/update/1.1.zip"));
        Assert.Equal("1.1", PlayerPrefs.GetString(GameAppVers.mPrefsClientVer, ""));
        Assert.True(File.Exists(Path.Combine(persistent, "updates", "game.xpq3")));
    }

    [Fact]
    public void AnErrorInTheScriptIsLoggedWithItsTracebackAndEndsTheUpdate()
    {
        // No patch named: the script fails on the version file's answer.
        files["/update/version.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.1\"}");

        Run(() => errors.Count >= 2);

        Assert.Contains("stack traceback", errors[0]);
        Assert.Contains("wrong exit type", errors[1]);
        // The version file was fetched only once, so after this error the script does not run
        // again.
        Assert.Single(Requests("/update/version.json"));
    }
}
