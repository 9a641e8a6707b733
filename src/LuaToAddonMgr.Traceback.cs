using System;
using System.Runtime.InteropServices;
using System.Text;

public partial class LuaToAddonMgr
{
	/// <summary>
	/// Where the native short_src buffer starts inside lua_Debug (it follows lastlinedefined).
	/// </summary>
	static readonly int mShortSrcOffset = (int)Marshal.OffsetOf(typeof(SLuaDLL.lua_Debug), "src0");

	/// <summary>
	/// Appends the Lua call stack of m_L, innermost level first, in the form of Lua's own
	/// traceback ("file:line: in function 'name'").
	/// </summary>
	unsafe static void MakeTraceback(StringBuilder sb)
	{
		var L = m_L;
		if (L == IntPtr.Zero) return;
		sb.Append("stack traceback:");
		SLuaDLL.lua_Debug ar = default(SLuaDLL.lua_Debug);
		for (int level = 0; SLuaDLL.lua_getstack(L, level, &ar) != 0; ++level)
		{
			SLuaDLL.lua_getinfo(L, "Snl", &ar);
			string src = CString((byte*)&ar + mShortSrcOffset);
			sb.Append("\n\t").Append(src).Append(':');
			if (ar.currentline > 0)
				sb.Append(ar.currentline).Append(':');
			if (ar.namewhat != null && *ar.namewhat != 0)
				sb.Append(" in function '").Append(CString(ar.name)).Append('\'');
			else if (*ar.what == 'm')
				sb.Append(" in main chunk");
			else if (*ar.what == 'C' || *ar.what == 't')
				sb.Append(" ?");
			else
				sb.Append(" in function <").Append(src).Append(':').Append(ar.linedefined).Append('>');
		}
	}

	unsafe static string CString(byte* p)
	{
		return p == null ? "" : Marshal.PtrToStringUTF8((IntPtr)p);
	}
}
