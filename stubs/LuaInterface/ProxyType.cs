// Stand-in for uLua's ProxyType (uLua is not here): a .NET type handed to Lua as an object.
using System;

namespace LuaInterface
{
    public partial class ProxyType
    {
        readonly Type proxy;

        public Type UnderlyingSystemType
        {
            get { return proxy; }
        }
    }
}
