/*
 * Defines the shared StartedGame fixture, which starts the game once in Develop mode over the
 * repository's data folder for every test in the "game" collection. It records the errors logged
 * during the start. ErrorsOf collects errors around any action, and DataDir finds the data folder
 * by walking up from the test binaries. GameStartTests checks that this start finished without
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// The game started once, as the player starts it (Develop mode over data/), for every test that
// needs the running game: the engine, Lua and the asset system are process-wide.
public class StartedGame
{
    /// <summary>
    /// Filled once in the constructor; tests read it and never change it.
    /// </summary>
    public readonly List<string> Errors = new List<string>(); // logged during the start
    /// <summary>
    /// The persistent folder is unique per run, so saved files such as GMTool.json start out empty.
    /// </summary>
    public readonly string Persistent = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

    public StartedGame()
    {
        Errors.AddRange(ErrorsOf(() =>
        {
            int frames;
            GameApp.GameChoose mode;
            Assert.True(Player.Configure(new[] { "--data", DataDir(), "--persistent", Persistent }, out frames, out mode));
            Player.StartScene(mode);
            // Runs at most 300 frames; if the app has not started by then, the tests that assert
            // IsAppStarted fail.
            for (int f = 0; f < 300 && !GameGlobal.IsAppStarted; ++f)
            {
                EngineLoop.RunFrame();
            }
        }));
    }

    // The errors logged while act runs.
    public static List<string> ErrorsOf(Action act)
    {
        var errors = new List<string>();
        LogCallback record = (text, trace, type) =>
        {
            // Only Log and Warning are left out, so Error, Assert and Exception entries are all
            // recorded.
            if (type != LogType.Log && type != LogType.Warning) { errors.Add(text); }
        };
        Application.logMessageReceived += record;
        // The handler is removed in finally, so a throwing act does not leave it attached to the
        // global event.
        try { act(); } finally { Application.logMessageReceived -= record; }
        return errors;
    }

    public static string DataDir()
    {
        // Walks up from the test binaries' folder to the first one containing
        // data/lua/src/module.json, and throws if it reaches the root without finding one.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string data = Path.Combine(d.FullName, "data");
            if (File.Exists(Path.Combine(data, "lua", "src", "module.json"))) { return data; }
        }
        throw new DirectoryNotFoundException("data/ not found above " + AppContext.BaseDirectory);
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<StartedGame> { }

[Collection("game")]
public class GameStartTests
{
    readonly StartedGame game;
    public GameStartTests(StartedGame game) { this.game = game; }

    [Fact]
    public void DevelopModeStartsOverTheDataFolderWithoutErrors()
    {
        Assert.True(GameGlobal.IsAppStarted);
        Assert.Empty(game.Errors);
        Assert.NotNull(GameAppVers.mRouteCfg);
        // After the start the loader's instance is cleared.
        Assert.Null(GameAppLoad.mInstance);
    }
}
