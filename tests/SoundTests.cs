using System;
using System.Linq;
using Xunit;

// Sounds and music as scripts play them in the started game (Privedex.Game_*), over the sound_list
// table and the blank clips of data/, and the player's audio settings across a restart.
[Collection("game")]
public class SoundTests
{
    readonly StartedGame game;
    public SoundTests(StartedGame game) { this.game = game; }

    [Fact]
    public void SoundsPlayByNameAndIdAndTheSettingsOutliveARestart()
    {
        object[] r = LuaToolkitTests.Run(@"local P = Privedex
            Win, Reset = P.Game_PlaySound('sound/win'), P.Game_PlaySound(509)
            local a, b = P.Game_IsSoundPlaying(Win), P.Game_IsSoundPlaying(Reset)
            P.Game_StopSound(Win)
            return Win, Reset, a, b, P.Game_IsSoundPlaying(Win), P.Game_IsSoundPlaying(Reset)");
        Assert.NotEqual(0.0, r[0]);
        Assert.NotEqual(0.0, r[1]);
        Assert.NotEqual(r[0], r[1]);
        Assert.Equal(new object[] { true, true, false, true }, r.Skip(2));
        uint reset = Convert.ToUInt32(r[1]);
        Assert.Equal(1f, AudioSourceMgr.GetSound(reset).volume);
        try
        {
            LuaToolkitTests.Run("Privedex.Game_SetSoundEnable(false)");
            // What plays is silenced at once.
            Assert.Equal(0f, AudioSourceMgr.GetSound(reset).volume);

            string log = PlayerRun.Run(game.Persistent, "Privedex.Log('t: sound enable {0}', tostring(Privedex.Game_GetSoundEnable()))");
            Assert.Contains("t: sound enable false", log);
        }
        finally
        {
            LuaToolkitTests.Run("Privedex.Game_SetSoundEnable(true); Privedex.Game_StopSound(Reset)");
        }
    }

    [Fact]
    public void AnUnknownSoundIdOrNameGivesNoHandle()
    {
        object[] r = null;
        var errors = StartedGame.ErrorsOf(() => r = LuaToolkitTests.Run(@"local P = Privedex
            return P.Game_PlaySound(9999), P.Game_PlaySound('sound/none'), P.Game_PlayMusic(9999, true),
                P.Game_PlayMusic('sound/none', true), P.Game_IsSoundPlaying(0)"));
        Assert.Equal(new object[] { 0.0, 0.0, 0.0, 0.0, false }, r);
        // The name is reported as the asset system reports a name it cannot load, and once.
        Assert.Equal(new[] { "Asset Error : Commit null sound/none" }, errors);
    }
}
