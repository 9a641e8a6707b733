using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using UnityEngine;

// The host's part: does what Unity does for the start scene and nothing more. It sets the engine
// stand-in's paths and settings, creates the GameApp object, runs the frame loop for a number of
// frames or until the game quits, then sends OnApplicationQuit.
public static class Player
{
    // The frames after which PrintWidgets runs (--widgets N, repeatable).
    static readonly HashSet<int> widgetFrames = new HashSet<int>();

    public static int Main(string[] args)
    {
        int frames;
        GameApp.GameChoose mode;
        if (!Configure(args, out frames, out mode)) { return 2; }
        StartScene(mode);
        for (int f = 0; f < frames && !EngineLoop.QuitRequested; ++f)
        {
            EngineLoop.RunFrame();
            if (widgetFrames.Contains(Time.frameCount)) { PrintWidgets(); }
        }
        EngineLoop.SendApplicationQuit();
        Debug.Log("player: quit after " + Time.frameCount + " frames");
        return 0;
    }

    public static bool Configure(string[] args, out int frames, out GameApp.GameChoose mode)
    {
        frames = 600;
        mode = GameApp.GameChoose.Develop;
        Application.dataPath = Path.GetFullPath("data");
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-persistent");
        for (int i = 0; i < args.Length; i += 2)
        {
            string v = i + 1 < args.Length ? args[i + 1] : null;
            switch (v == null ? null : args[i])
            {
                case "--data": Application.dataPath = Path.GetFullPath(v); break;
                case "--persistent": Application.persistentDataPath = Path.GetFullPath(v); break;
                case "--mode": mode = Enum.Parse<GameApp.GameChoose>(v, true); break;
                case "--frames": frames = int.Parse(v); break;
                case "--platform": Application.platform = Enum.Parse<RuntimePlatform>(v, true); break;
                case "--language": Application.systemLanguage = Enum.Parse<SystemLanguage>(v, true); break;
                case "--input": InputDevice.Load(v); break;
                case "--widgets": widgetFrames.Add(int.Parse(v)); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return false;
            }
        }
        return true;
    }

    // In place of a screen: each visible widget, one a line, with its path, its rectangle on the screen
    // (left,bottom width x height, in the pixels of the input file), what it draws (a sprite name, a
    // text, a texture), and "touch" when an enabled collider on it takes touches.
    public static void PrintWidgets()
    {
        Debug.Log("player: widgets at frame " + Time.frameCount);
        foreach (UIWidget w in UnityEngine.Object.FindObjectsOfType<UIWidget>())
        {
            Camera cam = NGUITools.FindCameraForLayer(w.gameObject.layer);
            if (!w.isVisible || cam == null) { continue; }
            Vector3 a = cam.WorldToScreenPoint(w.worldCorners[0]), b = cam.WorldToScreenPoint(w.worldCorners[2]);
            string path = w.name;
            for (Transform t = w.transform.parent; t != null; t = t.parent) { path = t.name + "/" + path; }
            string draws = w is UISprite sp ? "sprite " + sp.spriteName
                : w is UILabel lb ? "text \"" + lb.text.Replace("\n", "\\n") + "\""
                : w is UITexture ? "texture" : w.GetType().Name;
            Collider c = w.GetComponent<Collider>();
            Debug.Log(string.Format("widget {0} {1:0},{2:0} {3:0}x{4:0} {5}{6}", path, Math.Min(a.x, b.x), Math.Min(a.y, b.y),
                Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), draws, c != null && c.enabled ? " touch" : ""));
        }
    }

    // The start scene: NGUI's UI root and the GameApp object, with gamePlay set before it wakes.
    public static GameApp StartScene(GameApp.GameChoose mode)
    {
        PointGMToolAtThisMachine();
        UIRootOfTheScene();
        var go = new GameObject("GameApp");
        go.SetActive(false);
        var app = go.AddComponent<GameApp>();
        app.gamePlay = mode;
        go.SetActive(true);
        return app;
    }

    // The UI root as NGUI sets one up, on the UI layer (5): a UIRoot fitting a 1080x1920 screen, and
    // below it the orthographic Camera that draws the layer and the UICamera that sends it the touches.
    static void UIRootOfTheScene()
    {
        var root = new GameObject("UI Root");
        root.layer = 5;
        UIRoot uiRoot = root.AddComponent<UIRoot>();
        uiRoot.scalingStyle = UIRoot.Scaling.Constrained;
        uiRoot.manualWidth = 1080;
        uiRoot.manualHeight = 1920;
        var cam = new GameObject("Camera");
        cam.layer = 5;
        cam.transform.SetParent(root.transform, false);
        Camera camera = cam.AddComponent<Camera>();
        camera.orthographicSize = 1f;
        camera.nearClipPlane = -10f;
        camera.cullingMask = 1 << 5;
        cam.AddComponent<UICamera>();
    }

    // The GM tool connects at start to GMTool.json's server_ip and falls back to an address on
    // another network; the player's setting points it at this machine unless one is set.
    static void PointGMToolAtThisMachine()
    {
        string file = Path.Combine(Application.persistentDataPath, "gh", "GMTool.json");
        var cfg = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
        cfg ??= new JsonObject();
        if (cfg["server_ip"] != null) { return; }
        cfg["server_ip"] = "127.0.0.1";
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, cfg.ToJsonString());
    }
}
