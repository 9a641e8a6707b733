/// <summary>
/// The frames bound to one event name (M5UI2DParent), each at most once, in binding order.
/// </summary>
public class BetterListOnEvent
{
	public BetterList<LuaCSFrame> list = new BetterList<LuaCSFrame>();

	public void AddCheck(LuaCSFrame frame)
	{
		if (!list.Contains(frame))
			list.Add(frame);
	}

	public void RemoveCheck(LuaCSFrame frame)
	{
		list.Remove(frame);
	}
}
