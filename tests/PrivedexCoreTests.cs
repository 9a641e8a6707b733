/*
 * A chunk exercises Privedex through LuaToolkitTests.Run on the shared state. Afterwards the C#
 * side checks what the chunk left behind: log lines caught through Application.logMessageReceived,
 * the registry ref kept for an event handler, and the fire times of a timer that runs over real
 * engine frames. The timer is created in the first Run, and its fires are read only after
 * EngineLoop frames have run. The second test checks that a failed protected call and a destroyed
 * object both read as false.
 */
using System;
using System.Collections.Generic;
using GameMod;
using LuaInterface;
using UnityEngine;
using Xunit;
using static LuaToolkitTests;

// The Privedex core as scripts use it in the started game: protected calls, checks, logging,
// timers on the frame clock, network handler refs and the seedable random numbers.
[Collection("game")]
public class PrivedexCoreTests
{
    readonly StartedGame game;
    public PrivedexCoreTests(StartedGame game) { this.game = game; }

    [Fact]
    public void AScriptCallsLogsRunsATimerAndDrawsRandomNumbers()
    {
        var logs = new List<string>();
        LogCallback log = (text, trace, type) => logs.Add(text);
        Application.logMessageReceived += log;
        object[] r;
        try
        {
            r = Run(@"local ok, sum = Privedex.PCall(function(a, b) return a + b end, 2, 3)
                Privedex.Log('{braces} stay {0}')
                Privedex.Log('{0} and {1}', 'one', 2)
                TimerFires = {}
                Privedex._Internal_CreateTimer(function(cmd) TimerFires[#TimerFires + 1] = Privedex.GetUnityTickCount() end, 'test_t100', 100)
                TestHandler = function() end
                Privedex._Internal_InsertEvent(4242, TestHandler)
                local lo, hi = 6, 1
                for i = 1, 2000 do local v = Privedex.rand_int(1, 6); lo = math.min(lo, v); hi = math.max(hi, v) end
                Privedex.srand(7); local a = Privedex.rand_int(1, 1000) .. ' ' .. Privedex.rand_int(1, 1000)
                Privedex.srand(7); local b = Privedex.rand_int(1, 1000) .. ' ' .. Privedex.rand_int(1, 1000)
                return ok, sum, Privedex.Check(1), lo, hi, a == b");
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
        // 2000 draws of rand_int(1, 6) reach both ends, so lo and hi are 1 and 6. Reseeding with
        // srand(7) repeats the same two draws.
        Assert.Equal(new object[] { true, 5.0, true, 1.0, 6.0, true }, r);
        // A call with no arguments leaves the braces as they are. With arguments, {0} and {1} are
        // replaced.
        Assert.Contains("[LUA]{braces} stay {0}", logs);
        Assert.Contains("[LUA]one and 2", logs);

        IntPtr L = LuaToAddonMgr.m_L;
        // m_luaHandlers maps the event id to a registry ref. rawgeti pushes the stored function,
        // and setfield pops it into a global so that Lua can compare it.
        LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, GameScript.LuaGlobalEvent.m_luaHandlers[4242]);
        LuaDLL.lua_setfield(L, LuaIndexes.LUA_GLOBALSINDEX, "TestHandlerRef");
        Assert.Equal(new object[] { true }, Run("local same = rawequal(TestHandlerRef, TestHandler); TestHandlerRef = nil; return same"));

        // The timer only fires as frames run, so 70 frames are run here after the chunk that
        // created it.
        for (int f = 0; f < 70; ++f) { EngineLoop.RunFrame(); }
        // The timer is created again under the name 'test_t100' with a far longer interval, so it
        // stops adding fires before later tests run frames.
        object[] fires = Run(@"local t = TimerFires
            Privedex._Internal_CreateTimer(function() end, 'test_t100', 1000000000)
            return unpack(t)");
        Assert.InRange(fires.Length, 9, 12);
        double frameMs = Time.deltaTime * 1000;
        // Fire times are tick counts, and each gap must be within one frame of 100 ms. For
        // example, with deltaTime 0.016 the range is 84 to 116.
        for (int i = 1; i < fires.Length; ++i) { Assert.InRange((double)fires[i] - (double)fires[i - 1], 100 - frameMs, 100 + frameMs); }
    }

    [Fact]
    public void FailingCallsAndDeadValuesReadFalse()
    {
        var go = new GameObject("Doomed");
        // Put pushes go onto the stack, and setfield pops it into the global Doomed.
        LuaRgsHelper.Put(go);
        LuaDLL.lua_setfield(LuaToAddonMgr.m_L, LuaIndexes.LUA_GLOBALSINDEX, "Doomed");
        object[] alive = Run("return Privedex.Check(Doomed)");
        UnityEngine.Object.DestroyImmediate(go);
        object[] r = null;
        // ErrorsOf collects the errors logged while the chunk runs, which is where PCall's failure
        // report lands.
        List<string> errors = StartedGame.ErrorsOf(() => r = Run(@"local ok, err = Privedex.PCall(function() error('boom 7') end)
            local dead = Privedex.Check(Doomed)
            Doomed = nil
            return ok, err, Privedex.Check(0), dead"));
        Assert.Equal(new object[] { true }, alive);
        Assert.Equal(false, r[0]);
        Assert.Contains("boom 7", (string)r[1]);
        // r[2..] holds the last two results: Check(0) and Check on the destroyed object.
        Assert.Equal(new object[] { false, false }, r[2..]);
        Assert.Contains(errors, e => e.Contains("[PCall] failed") && e.Contains("boom 7"));
    }
}
