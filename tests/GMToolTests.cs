/*
 * Tests the GM tool's TCP link against GMServer, a small in-process server. GMServer accepts every
 * connection on a background thread and reads length-prefixed UTF-8 JSON messages per connection.
 * It keeps each connection's messages in a list guarded by one shared lock, and readers take
 * copies. The tests either start a separate player whose messages are found by a unique marker it
 * logs, or drive the started game's client from Lua while running frames, waiting with Until for
 * sockets that move in real time. The config test checks that GMTool.json written by one game is
 * read back by a newly started player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Xunit;

// A GM server on host:37406 for the test: it accepts every connection (each game started on this
// machine connects to 127.0.0.1) and keeps what each one sends, framed as README's GM wire says.
sealed class GMServer : IDisposable
{
    /// <summary>
    /// Msgs is written by the reader thread under the server's conns lock. Closed is volatile
    /// because the test thread polls it without that lock.
    /// </summary>
    public sealed class Conn { public Socket Socket; public readonly List<JsonNode> Msgs = new List<JsonNode>(); public volatile bool Closed; }

    readonly TcpListener listener;
    readonly List<Conn> conns = new List<Conn>();

    public GMServer(string host)
    {
        // GM_TOOL.TcpClient.port is the port the game itself dials, so a game configured for this
        // host connects here.
        listener = new TcpListener(IPAddress.Parse(host), GM_TOOL.TcpClient.port);
        listener.Start();
        new Thread(() =>
        {
            // The accept loop ends when Dispose stops the listener, which surfaces as one of these
            // two exceptions.
            try { while (true) { Serve(listener.AcceptSocket()); } } catch (SocketException) { } catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    void Serve(Socket s)
    {
        var c = new Conn { Socket = s };
        lock (conns) { conns.Add(c); }
        new Thread(() =>
        {
            try
            {
                // Each message is a 4-byte big-endian length followed by that many bytes; a head
                // of 00 00 01 02 announces 258 bytes. The loop stops once the peer closes the
                // socket.
                for (byte[] head; (head = Read(s, 4)) != null; )
                {
                    byte[] body = Read(s, (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3]);
                    if (body == null) { break; }
                    lock (conns) { c.Msgs.Add(JsonNode.Parse(Encoding.UTF8.GetString(body))); }
                }
            }
            catch (SocketException) { }
            // Set when the socket closes or fails, so a test that waits for it knows the
            // connection will send nothing more.
            c.Closed = true;
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Receive can return fewer bytes than asked for, so it is called again until size bytes have
    /// arrived. A return of 0 or less means the peer closed, and null is returned.
    /// </summary>
    static byte[] Read(Socket s, int size)
    {
        var b = new byte[size];
        for (int got = 0, n; got < size; got += n)
        {
            if ((n = s.Receive(b, got, size - got, SocketFlags.None)) <= 0) { return null; }
        }
        return b;
    }

    // The messages of the connection that sent a log line holding marker (so: this game's), or null.
    public List<JsonNode> MessagesOf(string marker, out Conn conn)
    {
        lock (conns)
        {
            // Entries without a text field count as empty. The first connection whose messages
            // contain marker anywhere in a text is the one chosen.
            conn = conns.FirstOrDefault(c => c.Msgs.Any(m => ((string)m["text"] ?? "").Contains(marker)));
            return conn == null ? null : conn.Msgs.ToList();
        }
    }

    public List<JsonNode> Messages(Conn c) { lock (conns) { return c.Msgs.ToList(); } }

    public Conn[] Conns { get { lock (conns) { return conns.ToArray(); } } }

    /// <summary>
    /// Only the low two bytes of the length are filled in; the 16-byte ping body used below is sent
    /// as 0, 0, 0, 16.
    /// </summary>
    public static void Send(Conn c, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        c.Socket.Send(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray());
    }

    public void Dispose()
    {
        listener.Stop();
        // Closing each socket ends its reader thread, which then marks the connection Closed.
        foreach (Conn c in Conns) { c.Socket.Close(); }
    }
}

// The GM tool: the game connects to the GM server in GMTool.json, sends its SystemInfo and every
// log line, and the scripts manage the connection and the GM settings (Privedex.GM*).
[Collection("game")]
public class GMToolTests
{
    readonly StartedGame game;
    public GMToolTests(StartedGame game) { this.game = game; }

    static object[] Run(string lua) { return LuaToolkitTests.Run(lua); }

    // Runs frames (or, with runFrames false, only waits) until done; a frame lasts at least 1 ms,
    // so that the sockets' real time keeps up with the game's clock.
    static void Until(Func<bool> done, bool runFrames = true)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out");
            if (runFrames) { EngineLoop.RunFrame(); }
            Thread.Sleep(runFrames ? 1 : 10);
        }
    }

    static bool Is(JsonNode m, string type, string text) { return (string)m["type"] == type && (string)m["text"] == text; }

    [Fact]
    public void TheStartSendsSystemInfoThenEveryLogLine()
    {
        string marker = "gm-test " + Guid.NewGuid().ToString("N");
        using (var server = new GMServer("127.0.0.1"))
        {
            // PlayerRun.Run starts a separate player that runs the chunk and quits after 200
            // frames. Its GM connection closes when that player ends.
            string log = PlayerRun.Run(null, "Privedex.LogWarning('" + marker + "')");
            Assert.Contains("player: quit after 200 frames", log);
            List<JsonNode> msgs = null;
            GMServer.Conn conn = null;
            // Waits until this player's connection is found and closed, so the list read next
            // holds everything it sent.
            Until(() => (msgs = server.MessagesOf(marker, out conn)) != null && conn.Closed, false);
            msgs = server.Messages(conn);

            // The expected order: the connect warning first, then SystemInfo, then only log
            // events.
            Assert.True(Is(msgs[0], "Warning", "GMTool client connected"));
            Assert.Equal("SystemInfo", (string)msgs[1]["event"]);
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)msgs[1]["UnityEngine.SystemInfo.deviceUniqueIdentifier"]);
            Assert.Equal(SystemInfo.processorCount.ToString(), (string)msgs[1]["UnityEngine.SystemInfo.processorCount"]);
            Assert.All(msgs.Skip(2), m => Assert.Equal("log", (string)m["event"]));
            Assert.Contains(msgs, m => Is(m, "Verbose", "[GameAppLoad] basic init done"));
            Assert.Contains(msgs, m => Is(m, "VerboseWarning", "[LUA]" + marker));
            Assert.Contains(msgs, m => Is(m, "Verbose", "player: quit after 200 frames"));
        }
    }

    // GMReconnect to an address where no server listens yet: the attempt fails and is retried every
    // 5 s, its error kept until the connection is up; received messages are taken off the stream;
    // a bad address changes nothing; GMReconnect(true) drops the connection.
    [Fact]
    public void ScriptsReconnectElsewhereRetryingEvery5sAndDisconnect()
    {
        Run("Privedex.GMReconnect(false, '127.0.0.2')");
        GM_TOOL.TcpClient first = GM_TOOL.TcpClient.instance;
        Until(() => GM_TOOL.TcpClient.instance != first);

        GM_TOOL.TcpClient retry = GM_TOOL.TcpClient.instance;
        float failed = Time.time;
        using (var server = new GMServer("127.0.0.2"))
        {
            // The server starts only now, so this connection can only come from a retry of the
            // failed attempt.
            Until(() => GM_TOOL.TcpClient.Connected);
            Assert.Same(retry, GM_TOOL.TcpClient.instance);
            // The 0.01 s margin allows for float rounding of a 5 s delay.
            Assert.True(Time.time - failed >= 4.99f, "retried after " + (Time.time - failed) + " s");
            Assert.Equal(true, Run("return Privedex.GetGMConnected()")[0]);
            GMServer.Conn conn = null;
            Until(() => server.Conns.Length == 1 && server.Messages(conn = server.Conns[0]).Count >= 3, false);
            List<JsonNode> msgs = server.Messages(conn);
            Assert.Equal("SystemInfo", (string)msgs[1]["event"]);
            // The error of the failed attempt is kept and sent as the first log message after
            // SystemInfo.
            Assert.Equal("Error", (string)msgs[2]["type"]);
            Assert.StartsWith("GMTool OnConnect error : System.Net.Sockets.SocketException", (string)msgs[2]["text"]);

            GMServer.Send(conn, "{\"event\":\"ping\"}");
            // Gives the message time to reach the game's socket before the frame that reads it.
            Thread.Sleep(200);
            // The frame runs on its own background thread with a 5 s join. If Tick keeps reading
            // the same message, the test fails instead of hanging, and the stuck thread does not
            // keep the process alive.
            var frame = new Thread(EngineLoop.RunFrame) { IsBackground = true };
            frame.Start();
            Assert.True(frame.Join(5000), "Tick keeps reading the same message");

            string marker = "gm-test " + Guid.NewGuid().ToString("N");
            // ErrorsOf must see exactly one error, and the same line must reach the server with
            // its stack trace appended.
            Assert.Single(StartedGame.ErrorsOf(() => FWDebugUtil.LogError(marker)));
            Until(() => server.MessagesOf(marker, out conn) != null, false);
            Assert.StartsWith("<Error>: " + marker + "\nStackTrack:\n", (string)server.Messages(conn).Last()["text"]);
            Assert.Equal("VerboseError", (string)server.Messages(conn).Last()["type"]);

            // The host name is not an IP address, so the reconnect changes nothing and the link
            // stays up.
            Assert.Equal(new object[] { true, false, true }, Run(@"Privedex.GMReconnect(false, 'gm.example')
                return Privedex.GetGMConnected(), Privedex.StrIsIP('gm.example'), Privedex.StrIsIP('127.0.0.2')"));
            Assert.Equal(false, Run("Privedex.GMReconnect(true); return Privedex.GetGMConnected()")[0]);
            Until(() => conn.Closed, false);
            Assert.Null(GM_TOOL.TcpClient.instance);
        }
    }

    [Fact]
    public void GMConfigSurvivesARestartThroughGMToolJson()
    {
        // gm_gone is set and then cleared with nil, which must remove its key from the file.
        Run(@"Privedex.SetGMConfig('gm_test', 'värde ✓'); Privedex.SetGMConfig('gm_empty', '')
            Privedex.SetGMConfig('gm_gone', 'x'); Privedex.SetGMConfig('gm_gone', nil)");
        string file = Path.Combine(game.Persistent, "gh", "GMTool.json");
        var cfg = JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8));
        Assert.Equal("127.0.0.1", (string)cfg["server_ip"]);
        Assert.Equal("värde ✓", (string)cfg["gm_test"]);
        Assert.Null(cfg["gm_gone"]);

        // A fresh persistent folder that holds only a copy of GMTool.json, so the new player's
        // settings can come only from that file.
        string persistent = Path.Combine(Path.GetTempPath(), "gm-restart-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(persistent, "gh"));
            File.Copy(file, Path.Combine(persistent, "gh", "GMTool.json"));
            string log = PlayerRun.Run(persistent, @"local P = Privedex
                P.Log('t: ' .. tostring(P.GetGMConfig('gm_test')) .. '|' .. tostring(P.GetGMConfig('gm_empty')) .. '|' .. tostring(P.GetGMConfig('gm_gone')))");
            // gm_empty was saved as an empty string but reads back as nil after the restart, the
            // same as the removed key.
            Assert.Contains("t: värde ✓|nil|nil", log);
        }
        finally
        {
            Directory.Delete(persistent, true);
        }
    }
}
