using UnityEngine;

/// <summary>
/// Consent to personalised ads (GDPR). The Java activity's consent form (ShowGDPR, opened by
/// Privedex.OpenGDPR) answers with UnitySendMessage("GoogleGDPRMgr", "HandleConsentStatus", status),
/// status "PERSONALIZED" or "NON_PERSONALIZED". The answer is kept in PlayerPrefs across runs; the ad
/// requests read it through iap.do_cmd("npa").
/// </summary>
public class GoogleGDPRMgr : MonoBehaviour
{
	const string PrefsKey = "GDPR_NPA";
	static GameObject mGameObject;

	public static bool nonPersonalized { get; private set; }

	public static void Init()
	{
		if (mGameObject != null)
			return;
		nonPersonalized = PlayerPrefs.GetInt(PrefsKey, 0) == 1;
		mGameObject = new GameObject("GoogleGDPRMgr");
		DontDestroyOnLoad(mGameObject);
		mGameObject.AddComponent<GoogleGDPRMgr>();
	}

	void HandleConsentStatus(string status)
	{
		FWDebugUtil.Log("[GDPR] consent {0}", status);
		nonPersonalized = status == "NON_PERSONALIZED";
		PlayerPrefs.SetInt(PrefsKey, nonPersonalized ? 1 : 0);
		PlayerPrefs.Save();
	}
}
