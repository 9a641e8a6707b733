using System;

namespace NGUI.ToLua
{
	/// <summary>
	/// Registered with the other libraries at start-up. The scripts that used it are not in the
	/// repository and nothing in the C# code names one of its functions, so it adds nothing to Lua.
	/// </summary>
	public class LuaToCString
	{
		public static void Register(IntPtr L)
		{
		}
	}
}
