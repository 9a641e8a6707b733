using System;
using System.IO;
using UnityEngine;

// The host's part: does what Unity does for the start scene and nothing more. It sets the engine
// stand-in's paths and settings, creates the GameApp object, runs the frame loop for a number of
// frames or until the game quits, then sends OnApplicationQuit.
public static class Player
{
    public static int Main(string[] args)
    {
        int frames = 600;
        var mode = GameApp.GameChoose.Develop;
        Application.dataPath = Path.GetFullPath("data");
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-persistent");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--data": Application.dataPath = Path.GetFullPath(v); break;
                case "--persistent": Application.persistentDataPath = Path.GetFullPath(v); break;
                case "--mode": mode = Enum.Parse<GameApp.GameChoose>(v, true); break;
                case "--frames": frames = int.Parse(v); break;
                case "--platform": Application.platform = Enum.Parse<RuntimePlatform>(v, true); break;
                case "--language": Application.systemLanguage = Enum.Parse<SystemLanguage>(v, true); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }

        // The start scene: the GameApp object, with gamePlay set before it wakes.
        var app = new GameObject("GameApp");
        app.SetActive(false);
        app.AddComponent<GameApp>().gamePlay = mode;
        app.SetActive(true);

        for (int f = 0; f < frames && !EngineLoop.QuitRequested; ++f)
        {
            EngineLoop.RunFrame();
        }
        EngineLoop.SendApplicationQuit();
        Debug.Log("player: quit after " + Time.frameCount + " frames");
        return 0;
    }
}
