using System.Collections.Generic;

namespace GameScript
{
	/// <summary>
	/// The Lua handlers of network commands: command id to the registry reference of the Lua
	/// function that Privedex._Internal_InsertEvent stored for it.
	/// </summary>
	public static class LuaGlobalEvent
	{
		public static Dictionary<int, int> m_luaHandlers = new Dictionary<int, int>();
	}
}
