using UnityEngine;

/// <summary>
/// The platform helper: device id, language, clock, and the store's bills. Bills (purchase
/// records not yet consumed) live in the Java activity; CheckBill asks it to hand them over and
/// DeleteBill consumes one.
/// </summary>
public static class peltatro
{
	/// <summary>
	/// The game's Java activity (UnityPlayer.currentActivity).
	/// </summary>
	internal static AndroidJavaObject CurrentActivity()
	{
		AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		return jc.GetStatic<AndroidJavaObject>("currentActivity");
	}

	public static string GetDeviceID()
	{
		return SystemInfo.deviceUniqueIdentifier;
	}

	/// <summary>
	/// The language name the texts use: "zh_cn" for any Chinese system language, else "en_us".
	/// </summary>
	public static string GetCurLang()
	{
		return GameUpdater.IsCN() == 1 ? "zh_cn" : "en_us";
	}

	/// <summary>
	/// Whole seconds on the engine's real-time clock (since start-up).
	/// </summary>
	public static int GetCurTime()
	{
		return (int)Time.realtimeSinceStartup;
	}

	public static void DeleteBill(string content)
	{
		CurrentActivity().Call("DeleteBill", content);
	}

	public static void CheckBill()
	{
		CurrentActivity().Call("CheckBill");
	}
}
