/// <summary>
/// Analytics: the Firebase app is made at start (GameApp disposes it on quit); events go to the
/// Java activity's Firebase Analytics.
/// </summary>
public static class GoogleFirebaseMgr
{
	public static void Init()
	{
		// The SDK starts with its default app, which is made on first use.
		Firebase.FirebaseApp app = Firebase.FirebaseApp.DefaultInstance;
		FWDebugUtil.LogNote("[Firebase] started");
	}

	public static void LogEvent(string name, string value)
	{
		peltatro.CurrentActivity().Call("FirebaseLogEvent", name, value);
	}
}
