// Stand-in for uLua's Debugger (uLua is not here): its log calls go to UnityEngine.Debug.
namespace LuaInterface
{
    public static partial class Debugger
    {
        public static void LogError(string str, params object[] args)
        {
            UnityEngine.Debug.LogError(args != null && args.Length > 0 ? string.Format(str, args) : str);
        }
    }
}
