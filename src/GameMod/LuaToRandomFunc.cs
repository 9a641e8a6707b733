/*
 * Registers five random-number functions under the LuaToGameFunc library name. Each one converts
 * its Lua number arguments and forwards them to a static xd_rand method. srand hands its seed to
 * g_srand and pushes nothing; the other four each push one result.
 */
using System;
using LuaInterface;
using Waste;
using UnityEngine;
namespace GameMod
{
	public class LuaToRandomFunc
    {
        /// <summary>
        /// The using block opens the module, so every FunctionX call inside it is added under that
        /// library name.
        /// </summary>
        public static void Register(IntPtr L)
        {
            using (LuaRgsHelper.RgsModule rgs = LuaRgsHelper.RgsM(LuaToGameFunc.libName))
            {
                LuaRgsHelper.FunctionX("srand", srand);
                LuaRgsHelper.FunctionX("rand_float_range", rand_float_range);
                LuaRgsHelper.FunctionX("rand_float0", rand_float0);
                LuaRgsHelper.FunctionX("rand_int", rand_int);
                LuaRgsHelper.FunctionX("rand_float", rand_float);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int srand(IntPtr L)
        {
            // The Lua number is cast to uint, so a fractional seed such as 42.9 becomes 42.
            uint seed = (uint)LuaDLL.lua_tonumber(L, 1);
            xd_rand.g_srand(seed);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int rand_float_range(IntPtr L)
        {
            float RangeVal = (float)LuaDLL.lua_tonumber(L, 1);
            LuaRgsHelper.Put<float>(xd_rand.g_float_range(RangeVal));
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int rand_float0(IntPtr L)
        {
            float Val = (float)LuaDLL.lua_tonumber(L, 1);
            LuaRgsHelper.Put<float>(xd_rand.g_float0(Val));
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int rand_int(IntPtr L)
        {
            // Both bounds are truncated to int before the call, so (1.9, 6.2) reaches g_rand as
            // (1, 6).
            int minVal = (int)LuaDLL.lua_tonumber(L, 1);
            int maxVal = (int)LuaDLL.lua_tonumber(L, 2);
            LuaRgsHelper.Put<int>(xd_rand.g_rand(minVal, maxVal));
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int rand_float(IntPtr L)
        {
            // Unlike the other functions, this one first checks that args 1 and 2 are numbers and
            // raises a Lua error when they are not. The float arguments select the float overload
            // of g_rand.
            if (LuaRgsHelper.CheckTypes(1, typeof(float), typeof(float)))
            {
                float minVal = (float)LuaDLL.lua_tonumber(L, 1);
                float maxVal = (float)LuaDLL.lua_tonumber(L, 2);
                LuaRgsHelper.Put<float>(xd_rand.g_rand(minVal, maxVal));
                return 1;
            }
            LuaDLL.luaL_error(L, "invalid arguments to method: rand_float(minVal, maxVal)");
            LuaDLL.lua_pushnil(L);
            return 1;
        }
    }
}
