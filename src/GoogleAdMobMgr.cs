using UnityEngine;

/// <summary>
/// Owns the "GoogleAdMobMgr" object, which carries GoogleMobileAdsComponent once scripts install
/// ads. The Java activity answers the ad calls with UnitySendMessage("GoogleAdMobMgr", name, text),
/// name being one of the component's Handle* methods: the one-string and no-argument ones receive
/// the message as it is. The reward comes as "type|amount" and is split here for the component's
/// two-argument HandleRewardBasedVideoRewarded.
/// </summary>
public class GoogleAdMobMgr : MonoBehaviour
{
	static GameObject mGameObject;

	public static void Init()
	{
		if (mGameObject != null)
			return;
		mGameObject = new GameObject("GoogleAdMobMgr");
		DontDestroyOnLoad(mGameObject);
		mGameObject.AddComponent<GoogleAdMobMgr>();
	}

	/// <summary>
	/// Null before Init.
	/// </summary>
	public static GameObject GetGameObject()
	{
		return mGameObject;
	}

	void HandleRewardBasedVideoRewarded(string typeAndAmount)
	{
		GoogleMobileAdsComponent ad = GetComponent<GoogleMobileAdsComponent>();
		if (ad == null)
			return;
		string[] parts = typeAndAmount.Split(new char[] { '|' }, 2);
		ad.HandleRewardBasedVideoRewarded(parts[0], parts.Length > 1 ? parts[1] : string.Empty);
	}
}
