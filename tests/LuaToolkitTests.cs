/*
 * Each test registers C# functions into a Lua module of its own with Register, runs a chunk with
 * Run, and then checks two things: what the C# side read and what Lua got back. Every chunk runs
 * on the one shared state LuaToAddonMgr.m_L. Lua globals that a test sets, such as Got, Box and
 * Fired, are cleared by a later chunk of the same test so that no later test sees them. The "game"
 * collection shares the StartedGame fixture and runs these tests one after another.
 */
using System;
using System.Linq;
using System.Text;
using LuaInterface;
using UnityEngine;
using Xunit;
using static LuaRgsHelper;

// The Lua toolkit as the started game has it: C# functions registered with LuaRgsHelper (RgsM,
// FunctionX; PropertyX through the game's own GameObject bindings), called from Lua chunks.
[Collection("game")]
public class LuaToolkitTests
{
    public LuaToolkitTests(StartedGame game)
    {
        // The fixture is taken only for its side effect, so the constructor checks that the game
        // really started before any test touches the Lua state.
        Assert.True(GameGlobal.IsAppStarted);
    }

    internal static void Register(string module, params (string name, LuaCSFunction fn)[] fns)
    {
        // The FunctionX calls are made while the scope opened by RgsM is live, which is why chunks
        // reach each function as module.name, for example TV.args.
        using (RgsM(module))
        {
            foreach (var f in fns) { FunctionX(f.name, f.fn); }
        }
    }

    // Runs a chunk and hands back its results as the toolkit reads them (Get<object>).
    internal static object[] Run(string chunk)
    {
        // Results are whatever sits above the saved top, so values already on the shared stack are
        // never read or dropped.
        IntPtr L = LuaToAddonMgr.m_L;
        int top = LuaDLL.lua_gettop(L);
        byte[] b = Encoding.UTF8.GetBytes(chunk);
        // Compilation must succeed. A syntax error fails here, before anything runs.
        Assert.Equal(0, LuaDLL.luaL_loadbuffer(L, b, b.Length, "test"));
        int err = LuaDLL.lua_pcall(L, 0, -1, 0);
        // Absolute stack indices are read. For example, with top 3 and two results, Get<object>
        // reads slots 4 and 5.
        object[] r = Enumerable.Range(top + 1, LuaDLL.lua_gettop(L) - top).Select(i => Get<object>(i)).ToArray();
        // The stack is restored before asserting, so a failing chunk still leaves the shared state
        // balanced for the next test.
        LuaDLL.lua_settop(L, top);
        Assert.True(err == 0, err == 0 ? "" : (string)r[0]);
        return r;
    }

    [Fact]
    public void NumbersStringsBooleansNilAndTablesCrossBothWays()
    {
        object[] seen = null;
        Register("TV", ("args", L =>
        {
            LuaTable t = Get<LuaTable>(6);
            // The ??= keeps only the first call's reading, so the second call in the select('#',
            // ...) below cannot overwrite it. The value 7.9 read as int comes back as 7, and nil
            // read as string comes back as null.
            seen ??= new object[] { Get<double>(1), Get<int>(2), Get<string>(3), Get<bool>(4), Get<string>(5), t["x"], t[1] };
            Put(Get<double>(1) * 2);
            Put(Get<string>(3).ToUpperInvariant());
            Put(!Get<bool>(4));
            Put<string>(null);
            Put(t);
            // Returning 5 exposes all five pushed values, including the nil in fourth place. That
            // is why select('#') counts 5.
            return 5;
        }));
        object[] r = Run(@"local t = { x = 4, 'a' }
            local a, b, c, d, e = TV.args(2.5, 7.9, 'héllo', false, nil, t)
            return a, b, c, d == nil, e == t, select('#', TV.args(1, 1, '', true, nil, {}))");
        Assert.Equal(new object[] { 2.5, 7, "héllo", false, null, 4.0, "a" }, seen);
        // Numbers come back as double. The check e == t being true shows that the same table, not
        // a copy, crossed back.
        Assert.Equal(new object[] { 5.0, "HÉLLO", true, true, true, 5.0 }, r);
    }

    [Fact]
    public void UnityObjectsArePushedWeakAndReachTheGameObjectProperties()
    {
        var go = new GameObject("Box");
        new GameObject("Child").transform.parent = go.transform;
        Register("TU", ("make", L => { Put(go); return 1; }),
                       ("name", L => { GameObject g = Get<GameObject>(1); Put(g == null ? null : g.name); return 1; }));
        try
        {
            object[] r = Run(@"Box = TU.make()
                Box.GO_active = false
                return TU.name(Box), Box.GO_active, Box.GO_childCount");
            Assert.Equal(new object[] { "Box", false, 1.0 }, r);
            Assert.False(go.activeSelf);
            // The translator keeps the pushed GameObject only through a WeakReference, so Lua
            // holding Box does not keep it alive.
            Assert.Contains(LuaToAddonMgr.mTranslator.objects.Values, o => o is WeakReference w && ReferenceEquals(w.Target, go));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(go);
        }
        // A destroyed object the script still holds reads back as nothing.
        Assert.Equal(new object[] { null }, Run("local n = TU.name(Box); Box = nil; return n"));
    }

    [Fact]
    public void LuaFunctionsCrossBothWaysAndAreCalledFromCSharp()
    {
        LuaFunction kept = null;
        Register("TF", ("keep", L => { kept = Get<LuaFunction>(1); return 0; }),
                       ("give", L => { Put(kept); return 1; }));
        object[] r = Run(@"local f = function(s, n) Got = s .. n end
            TF.keep(f)
            local g = TF.give()
            g('x', 1)
            return rawequal(f, g), Got");
        // The check rawequal(f, g) being true shows that a function taken as LuaFunction and put
        // back is the very same Lua function.
        Assert.Equal(new object[] { true, "x1" }, r);

        // The game calls a kept function back as GlobalTimer does (VCall).
        kept.VCall("y", 2);
        // The chunk reads Got and clears it, so the global does not leak.
        Assert.Equal(new object[] { "y2" }, Run("local g = Got; Got = nil; return g"));
    }

    [Fact]
    public void CSharpExceptionsReachLuaAsErrorsWithTheStackBalanced()
    {
        // boom pushes a value before throwing, to show that the partial push is discarded. fn asks
        // for a function where the chunk passes the number 5.
        Register("TE", ("boom", L => { Put("half-pushed"); throw new InvalidOperationException("boom 42"); }),
                       ("fn", L => { Get<LuaFunction>(1); return 0; }),
                       ("add", L => { Put(Get<double>(1) + Get<double>(2)); return 1; }));
        int top = LuaDLL.lua_gettop(LuaToAddonMgr.m_L);
        // Each pcall runs twice: once to count its results with select('#') and once to take them.
        object[] r = Run(@"local n1, ok1, e1 = select('#', pcall(TE.boom)), pcall(TE.boom)
            local n2, ok2, e2 = select('#', pcall(TE.fn, 5)), pcall(TE.fn, 5)
            return n1, ok1, e1, n2, ok2, e2, TE.add(1, 2)");
        // Two results, false and the message, mean the "half-pushed" value never reached Lua.
        Assert.Equal(new object[] { 2.0, false }, r.Take(2));
        Assert.Contains("InvalidOperationException: boom 42", (string)r[2]);
        Assert.Equal(new object[] { 2.0, false }, r.Skip(3).Take(2));
        Assert.Contains("bad function", (string)r[5]);
        // add still works after both failures, so the state was left usable.
        Assert.Equal(3.0, r[6]);
        Assert.Equal(top, LuaDLL.lua_gettop(LuaToAddonMgr.m_L));

        // Uncaught in Lua, the error reaches the caller of the chunk with the message.
        var e = Assert.ThrowsAny<Exception>(() => Run("TE.boom()"));
        Assert.Contains("boom 42", e.Message);
        Assert.Equal(top, LuaDLL.lua_gettop(LuaToAddonMgr.m_L));
    }

    // The overload checks (IsType) answer false for another kind of object or for nothing.
    [Fact]
    public void TypeChecksAnswerFalseForAnotherObjectOrNothing()
    {
        var go = new GameObject("Typed");
        UILabel label = go.AddComponent<UILabel>();
        Register("TT", ("go", L => { Put(go); return 1; }), ("label", L => { Put(label); return 1; }),
                       ("is", L =>
                       {
                           // Each character shows one check on argument 1. A GameObject passes
                           // only IsType<GameObject> and does not pass as its Transform. The label
                           // passes only the runtime-type form for UIWidget, and nil passes
                           // nothing.
                           bool[] r = { IsType<GameObject>(1), IsType<Transform>(1), IsType<UISprite>(1), IsType<Texture2D>(1), IsType(1, typeof(UIWidget)) };
                           Put(string.Concat(r.Select(b => b ? "1" : "0")));
                           return 1;
                       }));
        try
        {
            Assert.Equal(new object[] { "10000", "00001", "00000" }, Run("return TT.is(TT.go()), TT.is(TT.label()), TT.is(nil)"));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(go);
        }
    }

    // A delegate invoked on another state (a finished coroutine here) gets its argument there.
    [Fact]
    public void ADelegateInvokedOnAnotherStateTakesItsArgumentThere()
    {
        IntPtr co = IntPtr.Zero;
        LuaFunction f = null;
        Register("TL", ("thread", L => { co = L; return 0; }), ("keep", L => { f = Get<LuaFunction>(1); return 0; }));
        // TL.thread runs inside the coroutine, so co records that coroutine's state, and resume
        // runs it to its end. The function kept afterwards sets the global Got.
        Run("Co = coroutine.create(function() TL.thread() end); coroutine.resume(Co); TL.keep(function(s) Got = s end)");
        int top = LuaDLL.lua_gettop(LuaToAddonMgr.m_L);
        // The call goes through the finished coroutine's state, and the unchanged top shows it
        // pushed nothing onto the main state's stack.
        MakeDelegateV<string>(f).InvokeL(co, "on thread");
        Assert.Equal(top, LuaDLL.lua_gettop(LuaToAddonMgr.m_L));
        Assert.Equal(new object[] { "on thread" }, Run("local g = Got; Got = nil; Co = nil; return g"));
    }

    // An NGUI event list read from Lua gets an empty entry, which fires nothing until a function is set.
    [Fact]
    public void AnEventListReadFromLuaFiresOnlyOnceAFunctionIsSet()
    {
        var list = new System.Collections.Generic.List<EventDelegate>();
        Register("TD", ("get", L => { EventDelegate_Put(list); return 1; }), ("set", L => { EventDelegate_Set(list); return 0; }));
        // Reading the list from Lua is what adds the empty entry. The first Execute then fires
        // nothing.
        Run("TD.get()");
        EventDelegate.Execute(list);
        Run("TD.set(nil, nil, function() Fired = (Fired or 0) + 1 end)");
        EventDelegate.Execute(list);
        // Setting the function fills the existing entry, so the list keeps one entry and Fired
        // ends at exactly 1.
        Assert.Single(list);
        Assert.Equal(new object[] { 1.0 }, Run("local n = Fired; Fired = nil; return n"));
    }
}
