/*
 * Defines a Lua registration hook whose Register method receives a Lua state pointer and does
 * nothing with it.
 */
using System;
using LuaInterface;

namespace GameMod
{
    public class LuaToHttpRequest
    {
        public static void Register(IntPtr L)
        {
        }
    }
}
