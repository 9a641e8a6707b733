/*
 * Registers ScrollSurface as a Lua class deriving from Component. The class gets a ResetItem
 * method and a read-only GO_index property that returns the surface's gid.
 */
using System;
using LuaInterface;
using Waste;
using UnityEngine;
using GameMod;

namespace NGUI.ToLua
{
    public class LuaToScrollSurface
    {
		/// <summary>
		/// Class name under which Lua sees ScrollSurface; it is passed to RgsClass.
		/// </summary>
		private const string TypeOfScrollSurface = "ScrollSurface";
		/// <summary>
		/// The delegates are held in static fields so they stay referenced for as long as native
		/// Lua code may call them.
		/// </summary>
		private static LuaCSFunction get_Surface_gidLC = new LuaCSFunction(get_Surface_gid);
        static LuaCSFunction ResetItemLC = new LuaCSFunction(ResetItem);
        public static void Register(IntPtr L)
        {
            using (LuaRgsHelper.RgsObject rgsHelper = LuaRgsHelper.RgsClass<ScrollSurface, Component>(LuaToScrollSurface.TypeOfScrollSurface))
            {
				LuaRgsHelper.ClassType<ScrollSurface>();
            	LuaRgsHelper.FunctionX("ResetItem", ResetItemLC);
                // The null setter leaves GO_index readable but not writable from Lua.
                LuaRgsHelper.PropertyX("GO_index", get_Surface_gidLC, null);
            }
        }

		/// <summary>
		/// Getter behind GO_index. It raises a Lua error and returns no value when arg 1 yields no
		/// ScrollSurface.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int get_Surface_gid(IntPtr L)
        {
            ScrollSurface comp = LuaRgsHelper.Get<ScrollSurface>(1);
            if (comp == null)
            {
				LuaDLL.luaL_error(L, "invalid arguments to method: ScrollSurface.gid");
                return 0;
            }
            LuaRgsHelper.Put<int>(comp.gid);
            return 1;
        }

        /// <summary>
        /// Calls ResetItem on the ScrollSurface passed as self in arg 1 and returns nothing to Lua.
        /// A missing surface raises a Lua error.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int ResetItem(IntPtr L)
        {
            ScrollSurface comp = LuaRgsHelper.Get<ScrollSurface>(1);
            if (comp != null)
            {
                comp.ResetItem();
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: ScrollSurface.ResetItem");
            }
            return 0;
        }
    }
}
