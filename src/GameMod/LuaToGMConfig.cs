/*
 * Exposes the GM tool's network client to Lua. Each method is a Lua C function: it reads its
 * arguments through LuaRgsHelper, calls the static TcpClient and returns the number of values it
 * pushed back. GMLoad attaches the client to the GameApp object. The other methods act on that
 * same static client, through its connection or through settings read and written by name with
 * LoadConfig and SaveConfig.
 */
using System;
using System.Net;
using GM_TOOL;
using LuaInterface;
using Waste;
using UnityEngine;
namespace GameMod
{
    public class LuaToGMConfig
    {
        /// <summary>
        /// Lua arg 1 picks the mode. True only drops an open connection; false reconnects to the
        /// address given in arg 2. Both paths return 0, so Lua receives no result.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GMReconnect(IntPtr L)
        {
            bool disconnectOnly = LuaRgsHelper.Get<bool>(1);
            if (disconnectOnly)
            {
                if (TcpClient.Connected)
                {
                    TcpClient.DisconnectServer();
                }
            }
            else
            {
                string strIp = LuaRgsHelper.Get<string>(2);
                IPAddress ip;
                if (!IPAddress.TryParse(strIp, out ip))
                {
                    return 0;
                }

                TcpClient.ReconnectServer(strIp);
            }

            return 0;
        }

        /// <summary>
        /// Takes a setting name in arg 1 and pushes the string that TcpClient.LoadConfig returns
        /// for it, hence the single result.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetGMConfig(IntPtr L)
        {
            string property = LuaRgsHelper.Get<string>(1);
            LuaRgsHelper.Put<string>(TcpClient.LoadConfig(property));
            return 1;
        }

        /// <summary>
        /// Stores the string in arg 2 under the name in arg 1. Nothing is pushed.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetGMConfig(IntPtr L)
        {
            string property = LuaRgsHelper.Get<string>(1);
            string value = LuaRgsHelper.Get<string>(2);
            TcpClient.SaveConfig(property, value);
            return 0;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetGMConnected(IntPtr L)
        {
            LuaRgsHelper.Put<bool>(TcpClient.Connected);
            return 1;
        }

        /// <summary>
        /// Passes the GameApp singleton's GameObject to TcpClient.Load, so GameApp.mInstance must
        /// exist when Lua calls this.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GMLoad(IntPtr L)
        {
            TcpClient.Load(GameApp.mInstance.gameObject);
            return 0;
        }

        /// <summary>
        /// Reads arg 1 straight from the Lua stack and pushes true only when IPAddress.TryParse
        /// accepts it, which matches the check GMReconnect applies.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int StrIsIP(IntPtr L)
        {
            string str = LuaDLL.lua_tostring(L, 1);
            IPAddress ip;
            if (!IPAddress.TryParse(str, out ip))
            {
                LuaDLL.lua_pushboolean(L, false);
            }
            else
            {
                LuaDLL.lua_pushboolean(L, true);
            }

            return 1;
        }
    }
}
