/*
 * Keeps Lua callback functions in a table keyed by a command type and command pair, holding each
 * one through a Lua registry reference so it stays alive between calls. Lua registers functions
 * with SetOnCallBack and removes them with RemoveCallBack. InvokeCallBack looks up the key and
 * runs the function through LuaFunc.Call with three integers and the data bytes. Dispose releases
 * every registry reference and empties the table. The static InvokeSignalS separately forwards SDK
 * status codes to M5UI2DParent.CallOnEvent by their STATUS name.
 */
using System;
using UnityEngine;
using XDSDK;

using System.Collections.Generic;
using LuaInterface;


/////////////////////////////////////////////////////////////
/// 回调监听
/////////////////////////////////////////////////////////////

class xd_callback2 : System.IDisposable
{
	/// 对lua回调监听函数的管理
    public class LuaFunc
    {
        /// <summary>
        /// Registry reference to the function; a negative value (LUA_NOREF) means none is held,
        /// which Unref and Call both check.
        /// </summary>
        public int m_ref = LuaIndexes.LUA_NOREF;
        public string m_name;

        public LuaFunc() { }

        /// 删除一个引用
        public void Unref()
        {
            if (m_ref < 0)
                return;

            IntPtr L = LuaToAddonMgr.m_L;
            LuaDLL.luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, m_ref);
            m_ref = LuaIndexes.LUA_NOREF;
        }

        /// 产生一个引用
        public void Ref(int index)
        {
            // Releases any earlier reference first, then pushes a copy of the value at index,
            // which luaL_ref pops into the registry, leaving the stack as it was.
            Unref();

            IntPtr L = LuaToAddonMgr.m_L;
            LuaDLL.lua_pushvalue(L, index);
            m_ref = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        }

        /// 执行lua的回调函数
        public static void Call(int r, int cmdType, int cmd, int param, byte[] data)
        {
            // A negative reference does nothing. The traceback function is pushed before the
            // callback so it sits beneath it on the stack, followed by four arguments: cmdType,
            // cmd, param and data.
            if (r < 0)
                return;

            IntPtr L = LuaToAddonMgr.m_L;
            LuaDLL.lua_pushstdcallcfunction(L, LuaToAddonMgr.mBaseState.tracebackFunction);

            LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, r); //获取函数

            LuaDLL.lua_pushinteger(L, cmdType);
            LuaDLL.lua_pushinteger(L, cmd);     //参数1
            LuaDLL.lua_pushinteger(L, param);   //参数2

            //参数3
            if (data == null ||
                data.Length <= 0)
                LuaDLL.lua_pushnil(L);
            else
                LuaDLL.lua_pushlstring(L, data, data.Length);

            // The 4 here matches the four values pushed after the function.
            LuaToAddonMgr.CallFunction(4, 0);
        }
    }

    private Dictionary<int, LuaFunc> callBackMapLua = null;
    public xd_callback2()
    {
        callBackMapLua = new Dictionary<int, LuaFunc>(10);
    }

    public void InvokeCallBack(int cmdType, int cmd, int param, byte[] data)
    {
        int eventKey = MakeEventKey(cmdType, cmd);

        LuaFunc func = null;
        // Keys with no registered function are ignored.
        if (callBackMapLua.TryGetValue(eventKey, out func))
        {
            LuaFunc.Call(func.m_ref, cmdType, cmd, param, data);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

	/// 析构
    protected void Dispose(bool disposing)
    {
        // Clears the callbacks whether or not disposing is true.
        ClearLuaCallback();
    }

    private int MakeEventKey(int cmdType, int cmd)
    {
        // Packs cmdType into the high 16 bits and cmd into the low bits, e.g. cmdType 2 and cmd 5
        // give 0x20005; keys stay distinct only while cmd fits in 0..65535.
        return (cmdType << 0x10) | cmd;
    }
    #region lua调用回调函数
    /// <summary>
    /// A non-function value or an empty name raises a Lua error. For a key already in use, a
    /// matching name re-references the new function; a different name is ignored and the old entry
    /// is kept.
    /// </summary>
    public void SetOnCallBack(int cmdType, int cmd, int index, string name)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        LuaTypes type = LuaDLL.lua_type(L, index);
        if (type != LuaTypes.LUA_TFUNCTION)
        {
            LuaDLL.luaL_error(L, "xd_callback : bad callback function type");
            return;
        }

        if (string.IsNullOrEmpty(name) == true)
        {
            LuaDLL.luaL_error(L, "xd_callback : bad callback function name");
            return;
        }

        int eventKey = MakeEventKey(cmdType, cmd);

        LuaFunc func = null;
        if (callBackMapLua.TryGetValue(eventKey, out func))
        {
            if (func.m_name == name)
            {
                func.Ref(index);

                return;
            }
        }
        else
        {
            LuaFunc new_func = new LuaFunc { m_name = name };
            new_func.Ref(index);
            callBackMapLua.Add(eventKey, new_func);
        }

    }


    /// <summary>
    /// Removes the entry only when the stored name equals name; otherwise the registration stays.
    /// </summary>
    public void RemoveCallBack(int cmdType, int cmd, int index, string name)
    {
        int eventKey = MakeEventKey(cmdType, cmd);

        LuaFunc func = null;
        if (callBackMapLua.TryGetValue(eventKey, out func) == false)
        {
            return;
        }

        //找到方法
        if (string.Compare(func.m_name, name) == 0)
        {
            func.Unref();

            //再从callBackMap中去除掉
            callBackMapLua.Remove(eventKey);
        }
    }


    /// <summary>
    /// Returns early when the Lua state pointer is zero, because unreferencing needs a live state;
    /// in that case the entries are left in place.
    /// </summary>
    private void ClearLuaCallback()
    {
        IntPtr L = LuaToAddonMgr.m_L;
        if (L == IntPtr.Zero)
            return;

        if (callBackMapLua == null)
            return;

        foreach (var item in callBackMapLua)
        {
            item.Value.Unref();
        }
        callBackMapLua.Clear();
    }
    #endregion

    /// <summary>
    /// The listed status codes are forwarded by their STATUS enum name; any other code is ignored.
    /// </summary>
    public	static	void	InvokeSignalS(int msg, string data = null)
    {
        switch (msg)
        {
            //sdk
            case (int)STATUS.INIT_SUC:           
            case (int)STATUS.INIT_FAIL:            
            case (int)STATUS.LOGIN_SUCCESS:       
            case (int)STATUS.LOGIN_FIAL:
                M5UI2DParent.CallOnEvent(((STATUS)msg).ToString());
                break;
            //支付
            case (int)STATUS.PAY_SUCCESS:              
            case (int)STATUS.PAY_CANCEL:              
            case (int)STATUS.PAY_FAILED:              
            case (int)STATUS.PAY_PARAM_ERROR:
                M5UI2DParent.CallOnEvent(((STATUS)msg).ToString());
                break;
            //激活
            case (int)STATUS.ACTIVITY_SUCCESS:           
            case (int)STATUS.ACTIVITY_ACCOUNTFALED:           
            case (int)STATUS.ACTIVITY_PARAMERROR:
                M5UI2DParent.CallOnEvent(((STATUS)msg).ToString());
                break; 
        }
                
    }
}
