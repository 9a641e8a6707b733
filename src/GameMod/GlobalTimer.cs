using System;
using System.Collections.Generic;
using LuaInterface;
using UnityEngine;

namespace GameMod
{
	/// <summary>
	/// The per-frame service that scripts lean on: it counts Update ticks (tickUpdate), runs the
	/// timers made by Privedex._Internal_CreateTimer, and steps the Lua collector while the Lua heap
	/// is above luaGCTrigger KB; it also drives the reload of changed addon files (LuaToLoadAddon).
	/// LuaToAddonMgr adds it to the GameApp object when the core module loads; Unload removes it
	/// with its timers.
	/// </summary>
	public class GlobalTimer : MonoBehaviour
	{
		public static GlobalTimer instance { get; private set; }

		public int tickUpdate;
		/// <summary>
		/// Lua heap size in KB above which each frame runs one collector step of luaGCStep.
		/// </summary>
		public int luaGCTrigger = 4096;
		public int luaGCStep = 64;
		public bool luaGCLogEnable;

		class Timer
		{
			public LuaFunction updater;
			public string command;
			public int interval;
			public int next;
		}

		readonly List<Timer> mTimers = new List<Timer>();

		void Awake()
		{
			instance = this;
		}

		static int Now()
		{
			return (int)(Time.realtimeSinceStartup * 1000f);
		}

		/// <summary>
		/// Calls updater(command) every interval milliseconds (every frame for 0 or less), from the
		/// frame after this one. A command has one timer: creating it again replaces the function
		/// and the interval.
		/// </summary>
		public void CreateTimer(LuaFunction updater, string command, int interval)
		{
			Timer t = mTimers.Find(x => x.command == command);
			if (t == null)
			{
				t = new Timer { command = command };
				mTimers.Add(t);
			}
			else if (t.updater != updater)
			{
				t.updater.Dispose();
			}
			t.updater = updater;
			t.interval = interval;
			t.next = Now() + interval;
		}

		void Update()
		{
			tickUpdate++;
			int now = Now();
			// A timer function may create timers: only the ones present at the start run now.
			for (int i = 0, n = mTimers.Count; i < n; i++)
			{
				Timer t = mTimers[i];
				if (now < t.next)
					continue;
				// Keeps the rhythm of the interval; after a long frame it starts again from now.
				t.next += t.interval;
				if (t.next <= now)
					t.next = now + t.interval;
				t.updater.VCall(t.command);
			}
			StepLuaGC();
			LuaToLoadAddon.Tick();
		}

		void StepLuaGC()
		{
			if (LuaToAddonMgr.m_L == IntPtr.Zero)
				return;
			double kb = CollectGarbage("count", 0);
			if (kb < luaGCTrigger)
				return;
			CollectGarbage("step", luaGCStep);
			if (luaGCLogEnable)
				FWDebugUtil.Log("[LuaGC] step {0}: {1:F0} KB -> {2:F0} KB", luaGCStep, kb, CollectGarbage("count", 0));
		}

		/// <summary>
		/// Lua's collectgarbage(opt, arg), returning its first result as a number.
		/// </summary>
		static double CollectGarbage(string opt, int arg)
		{
			IntPtr L = LuaToAddonMgr.m_L;
			LuaDLL.lua_getglobal(L, "collectgarbage");
			LuaDLL.lua_pushstring(L, opt);
			LuaDLL.lua_pushinteger(L, arg);
			LuaDLL.lua_call(L, 2, 1);
			double ret = LuaDLL.lua_tonumber(L, -1);
			LuaDLL.lua_pop(L, 1);
			return ret;
		}

		void OnDestroy()
		{
			for (int i = 0; i < mTimers.Count; i++)
				mTimers[i].updater.Dispose();
			mTimers.Clear();
			if (instance == this)
				instance = null;
		}

		/// <summary>
		/// Stops every timer and removes the component; the next core module load adds a new one.
		/// </summary>
		public static void Unload()
		{
			if (instance == null)
				return;
			GlobalTimer timer = instance;
			instance = null;
			Destroy(timer);
		}
	}
}
