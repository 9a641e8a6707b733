/// <summary>
/// The store plugin's C# side. Purchases and restores go to the Java activity's store, which records
/// what is paid as bills (see peltatro); do_cmd answers the plugin's queries.
/// </summary>
public class iap
{
	public static iap instance { get; private set; }

	public static void Init()
	{
		if (instance == null)
			instance = new iap();
	}

	public void BuyItem(string channel)
	{
		FWDebugUtil.Log("[iap] BuyItem {0}", channel);
		peltatro.CurrentActivity().Call("BuyItem", channel);
	}

	public void Restore()
	{
		FWDebugUtil.Log("[iap] Restore");
		peltatro.CurrentActivity().Call("Restore");
	}

	/// <summary>
	/// "npa": 1 when ads must be non-personalised (the consent answer), else 0. Other commands: -1.
	/// </summary>
	public int do_cmd(string cmd, string arg)
	{
		if (cmd == "npa")
			return GoogleGDPRMgr.nonPersonalized ? 1 : 0;
		FWDebugUtil.LogWarning("[iap] unknown command {0}", cmd);
		return -1;
	}
}
