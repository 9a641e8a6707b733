using System;
using LuaInterface;

/// <summary>
/// Helpers for C functions called from Lua that do not go through LuaRgsHelper.SafeCall.
/// </summary>
public static class LuaRaw
{
	/// <summary>
	/// Turns a C# exception caught inside a C function into a Lua error, as SafeCall does; raised
	/// on L, so it does not return to the caller.
	/// </summary>
	public static void Error(string where, IntPtr L, Exception ex)
	{
		LuaDLL.luaL_error(L, "[" + where + "] : exception \n" + ex.ToString());
	}
}
