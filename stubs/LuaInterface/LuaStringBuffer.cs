// Stand-in for uLua's LuaStringBuffer (uLua is not here): the bytes of a Lua string, embedded zeros included.
using System;
using System.Runtime.InteropServices;

public partial class LuaStringBuffer
{
    public byte[] buffer;

    /// <summary>Copies len bytes from source (as given by lua_tolstring).</summary>
    public LuaStringBuffer(IntPtr source, int len)
    {
        buffer = new byte[len];
        if (len > 0) Marshal.Copy(source, buffer, 0, len);
    }
}
