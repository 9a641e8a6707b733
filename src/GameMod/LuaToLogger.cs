/*
 * Gives Lua scripts a set of logging functions that build one message from the call's arguments
 * and send it to the debug log at a chosen level. Each LuaCSFunction wrapper passes its level to
 * LogCommon. LogCommon reads argument 1 as a composite format string and converts arguments 2
 * onward with ArgToObject before formatting. ArgToObject falls back to Lua's global tostring for
 * values it cannot map directly. Every message is built in one shared static StringBuilder, so
 * messages are built one at a time. LogPerf instead times a single call made through
 * LuaToAddonMgr.
 */
using System;
using System.Text;
using LuaInterface;

namespace GameMod
{
    public static class LuaToLogger
    {
        /// <summary>
        /// This buffer is reset by setting Length to 0 before each message. It starts with room for
        /// 4000 characters.
        /// </summary>
        private static StringBuilder sb = new StringBuilder(4000);

        private static void LogCommon(IntPtr L, GM_TOOL.LOG_TYPE logType)
        {
            int argCount = LuaDLL.lua_gettop(L);
            // If there are no arguments, or Get returns null for argument 1, the format is empty
            // and the message is just the prefix.
            string format;
            if (argCount > 0)
            {
                format = LuaRgsHelper.Get<string>(1);
                if (format == null)
                {
                    format = string.Empty;
                }
            }
            else
            {
                format = string.Empty;
            }

            if (argCount > 1)
            {
                // Lua index i maps to args[i - 2]. For log("{0} of {1}", 3, 5), argCount is 3,
                // args has 2 slots, and the message becomes "[LUA]3 of 5".
                object[] args = new object[argCount - 1];
                for (int i = 2; i <= argCount; i++)
                {
                    args[i - 2] = ArgToObject(L, i);
                }
                sb.Length = 0;
                sb.Append("[LUA]");
                // AppendFormat throws FormatException when the format refers to an index past
                // args.Length or has unbalanced braces.
                sb.AppendFormat(format, args);
            }
            else
            {
                sb.Length = 0;
                sb.Append("[LUA]");
                // With no extra arguments the format is appended verbatim, so braces in it are not
                // interpreted as placeholders.
                sb.Append(format);
            }

            string message = sb.ToString();
            // Any level other than Error, Warning or Note goes to the plain log, including the
            // None that Log passes.
            switch (logType)
            {
                case GM_TOOL.LOG_TYPE.Error:
                    FWDebugUtil.LogError(message);
                    break;
                case GM_TOOL.LOG_TYPE.Warning:
                    FWDebugUtil.LogWarning(message);
                    break;
                case GM_TOOL.LOG_TYPE.Note:
                    FWDebugUtil.LogNote(message);
                    break;
                default:
                    FWDebugUtil.Log(message);
                    break;
            }
        }

        /// <summary>
        /// Strings, numbers, booleans and userdata are read directly, and nil becomes the text
        /// "(nil)". Any other type, or userdata for which GetLuaObject returns null, goes through
        /// the tostring fallback below.
        /// </summary>
        public static object ArgToObject(IntPtr L, int idx)
        {
            LuaTypes argType = LuaDLL.lua_type(L, idx);
            object result = null;
            switch (argType)
            {
                case LuaTypes.LUA_TSTRING:
                    result = LuaDLL.lua_tostring(L, idx);
                    break;
                case LuaTypes.LUA_TNUMBER:
                    result = LuaDLL.lua_tonumber(L, idx);
                    break;
                case LuaTypes.LUA_TBOOLEAN:
                    result = LuaDLL.lua_toboolean(L, idx);
                    break;
                case LuaTypes.LUA_TNIL:
                    result = "(nil)";
                    break;
                case LuaTypes.LUA_TUSERDATA:
                    result = LuaScriptMgr.GetLuaObject(L, idx);
                    break;
            }

            if (result == null)
            {
                // The global tostring is used, so the text follows any __tostring metamethod. The
                // one pushed result is popped again, so the stack ends at its starting height.
                LuaDLL.lua_getglobal(L, "tostring");
                LuaDLL.lua_pushvalue(L, idx);
                LuaDLL.lua_call(L, 1, 1);
                // The string is read before the pop, while the result is still on the stack.
                result = LuaDLL.lua_tostring(L, -1);
                LuaDLL.lua_pop(L, 1);
            }
            return result;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int LogError(IntPtr L)
        {
            LogCommon(L, GM_TOOL.LOG_TYPE.Error);
            // Returning 0 tells Lua that nothing was pushed back as a result.
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int Log(IntPtr L)
        {
            LogCommon(L, GM_TOOL.LOG_TYPE.None);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int LogWarning(IntPtr L)
        {
            LogCommon(L, GM_TOOL.LOG_TYPE.Warning);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int LogNote(IntPtr L)
        {
            LogCommon(L, GM_TOOL.LOG_TYPE.Note);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int LogPerf(IntPtr L)
        {
            // Argument 1 names the timing scope. The traceback function is pushed, then the value
            // that was on top before it is copied above it, and that pair is handed to
            // CallFunction inside the timed block.
            string perfName = LuaDLL.lua_tostring(L, 1);
            using (Waste.TinyPerf perf = new Waste.TinyPerf(perfName, true))
            {
                LuaDLL.lua_pushstdcallcfunction(L, LuaToAddonMgr.mBaseState.tracebackFunction, 0);
                LuaDLL.lua_pushvalue(L, -2);
                LuaToAddonMgr.CallFunction(0, 0);
            }
            return 0;
        }
    }
}
