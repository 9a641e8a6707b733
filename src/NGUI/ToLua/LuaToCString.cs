using System;

namespace NGUI.ToLua
{
	/// <summary>
	/// Registered with the other libraries at start-up; it adds no functions to Lua.
	/// </summary>
	public class LuaToCString
	{
		public static void Register(IntPtr L)
		{
		}
	}
}
