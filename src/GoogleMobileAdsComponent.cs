/*
 * Drives AdMob banner, interstitial and rewarded ads by calling Java methods on the current
 * Android activity, and tracks a state for each ad kind. Request and Show methods call into the
 * activity. The public Handle methods record load, failure, close and reward events by moving a
 * kind's entry in nStatus between free and waitplay and by storing the reward amount in nDone.
 * Once per frame, Update compares nStatus with nReported and raises onStatusChanged for each kind
 * whose value changed. Several changes within one frame therefore collapse into the last one.
 * Scripts attach through SetScriptFunc and onStatusChanged, and OnDestroy drops both.
 */
using UnityEngine;
using System;
using LuaInterface;

internal class GoogleMobileAdsComponent : MonoBehaviour
{
    /// <summary>
    /// These are the values stored in nStatus. The handlers here only set free and waitplay, while
    /// scripts can write any value through GO_AdMobSetStatus.
    /// </summary>
    public enum StatusInt
    {
        free,
        load,
        waitplay,
        play
    };
    /// <summary>
    /// Used as the index into nStatus and nReported. max gives the array length and is not an ad
    /// kind.
    /// </summary>
    public enum AdsType
    {
        banner,
        inters,
        reward,
        max
    };

    /// <summary>
    /// The four ids are set from scripts by GO_AdMobReset. The ad ids are used by the Request
    /// methods only when test mode is off.
    /// </summary>
    public string appId { get; set; }
    public string bannerId { get; set; }
    public string intersId { get; set; }
    public string rewardId { get; set; }

    /// <summary>
    /// NonSerialized keeps Unity from serializing the delegate. It receives the ad kind index, the
    /// new status and the current nDone.
    /// </summary>
    [NonSerialized]
    public StatusIntDelegate onStatusChanged;

    /// <summary>
    /// nStatus is written by the ad callbacks and by scripts; nReported is the last value reported.
    /// Update fires onStatusChanged only when the two differ.
    /// </summary>
    internal int[] nStatus = new int[(int)AdsType.max];
    internal int[] nReported = new int[(int)AdsType.max];
    /// <summary>
    /// Read by GO_AdMobStatic. It starts at 1 and nothing here changes it.
    /// </summary>
    internal int admob_static = 1;

    /// <summary>
    /// Kept so the Lua function can be disposed when it is replaced or when the component is
    /// destroyed.
    /// </summary>
    private LuaFunction callbackFunc;
    /// <summary>
    /// Holds the reward amount from the last rewarded event until GO_AdMobClearReward sets it back
    /// to 0. It is passed along with every status change.
    /// </summary>
    internal int nDone = 0;
    /// <summary>
    /// Stops ShowBanner from calling the activity again while the banner is flagged as showing.
    /// CloseBanner and a failed banner load clear it.
    /// </summary>
    private bool mShowingBanner = false;

    public delegate void StatusIntDelegate(int id, int nStatus, int nDone);


    /// <summary>
    /// An earlier function is not disposed here, which is why GO_AdMobInstall calls ClearScriptFunc
    /// first.
    /// </summary>
    public void SetScriptFunc(LuaFunction func)
    {
        callbackFunc = func;
    }

    public void ClearScriptFunc()
    {
        // The field is set to null before Dispose, so it never refers to a disposed function.
        LuaFunction backup = callbackFunc;
        callbackFunc = null;
        if (backup != null)
        {
            backup.Dispose();
            backup = null;
        }
    }

    void OnDestroy()
    {
        onStatusChanged = null;
        ClearScriptFunc();
    }

    /// <summary>
    /// Returns the component on GO_ad, adding one when lookup finds none.
    /// </summary>
    internal static GoogleMobileAdsComponent CheckArg(GameObject GO_ad)
    {
        GoogleMobileAdsComponent ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(GO_ad);
        if (ad == null)
        {
            ad = GO_ad.AddComponent<GoogleMobileAdsComponent>();
        }
        return ad;
    }
    // Use this for initialization
    void Awake()
    {
        // Starting both arrays equal means Update reports nothing until a status really changes.
        for (int i = 0; i < (int)AdsType.max; i++)
        {
            nStatus[i] = (int)StatusInt.free;
            nReported[i] = (int)StatusInt.free;
        }
    }

    void Start()
    {
    }

    public void HandleAdLoaded()
    {
        FWDebugUtil.Log("HandleAdLoaded event received");
        // A loaded banner is marked waitplay and shown at once. ShowBanner skips the call if the
        // banner is already flagged as showing.
        nStatus[(int)AdsType.banner] = (int)StatusInt.waitplay;
        // auto open
        ShowBanner();
    }

    public void HandleAdFailedToLoad(string msg)
    {
        FWDebugUtil.Log("HandleFailedToReceiveAd event received with message: {0}", msg);
        // Clearing the flag lets the banner be shown again after a later successful load.
        mShowingBanner = false;
        nStatus[(int)AdsType.banner] = (int)StatusInt.free;
    }

    public void HandleAdOpened()
    {
        FWDebugUtil.Log("HandleAdOpened event received");
    }

    public void HandleAdClosed()
    {
        FWDebugUtil.Log("HandleAdClosed event received");
        nStatus[(int)AdsType.banner] = (int)StatusInt.free;
    }

    public void HandleAdLeftApplication()
    {
        FWDebugUtil.Log("HandleAdLeftApplication event received");
    }

    public void HandleInterstitialLoaded()
    {
        FWDebugUtil.Log("HandleInterstitialLoaded event received");
        nStatus[(int)AdsType.inters] = (int)StatusInt.waitplay;
    }

    public void HandleInterstitialFailedToLoad(string msg)
    {
        FWDebugUtil.Log("HandleInterstitialFailedToLoad event received with message: {0}", msg);
        nStatus[(int)AdsType.inters] = (int)StatusInt.free;
    }

    public void HandleInterstitialOpened()
    {
        FWDebugUtil.Log("HandleInterstitialOpened event received");
    }

    public void HandleInterstitialClosed()
    {
        FWDebugUtil.Log("HandleInterstitialClosed event received");
        // Two UI events are raised before the interstitial slot is freed.
        M5UI2DParent.CallOnEvent("SCENE_VIDEOMUSIC_VERBOSE");
        M5UI2DParent.CallOnEvent("ADMOB_INTERS_CLOSED");
        nStatus[(int)AdsType.inters] = (int)StatusInt.free;
    }

    public void HandleInterstitialLeftApplication()
    {
        FWDebugUtil.Log("HandleInterstitialLeftApplication event received");
    }

    public void HandleRewardBasedVideoLoaded()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoLoaded event received");
        nStatus[(int)AdsType.reward] = (int)StatusInt.waitplay;
    }

    public void HandleRewardBasedVideoFailedToLoad(string msg)
    {
        FWDebugUtil.Log("HandleRewardBasedVideoFailedToLoad event received with message: {0}", msg);
        nStatus[(int)AdsType.reward] = (int)StatusInt.free;
    }

    public void HandleRewardBasedVideoOpened()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoOpened event received");
    }

    public void HandleRewardBasedVideoStarted()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoStarted event received");
    }

    public void HandleRewardBasedVideoClosed()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoClosed event received");
        M5UI2DParent.CallOnEvent("SCENE_VIDEOMUSIC_VERBOSE");
        nStatus[(int)AdsType.reward] = (int)StatusInt.free;
    }

    public void HandleRewardBasedVideoRewarded(string type, string amount)
    {
        FWDebugUtil.Log("HandleRewardBasedVideoRewarded event received for {0} {1}", type, amount);
        // int.Parse throws FormatException for a non-integer amount such as "1.5", and nDone then
        // keeps its old value.
        nDone = int.Parse(amount);
    }

    public void HandleRewardBasedVideoLeftApplication()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoLeftApplication event received");
    }

    public void HandleRewardBasedVideoCompleted()
    {
        FWDebugUtil.Log("HandleRewardBasedVideoCompleted event received");
    }

    void Update()
    {
        // For example, if nStatus[1] goes free, then waitplay, then free again between two frames,
        // nReported already holds free and no callback fires.
        for (int i = 0; i < (int)AdsType.max; i++)
        {
            if (nReported[i] != nStatus[i])
            {
                nReported[i] = nStatus[i];
                if (onStatusChanged != null)
                {
                    onStatusChanged(i, nReported[i], nDone);
                }
            }
        }
    }

    /*
    ALL public function call outside
    */
    public void RequestRewardBasedVideo()
    {
        // Any non-zero TestADS selects the fixed test ad unit id instead of rewardId.
        int nTest = GameGlobal.TestADS;

        // The flag is 1 only when do_cmd returns exactly 1, and 0 otherwise.
        int nNPA = 0;
        // NPA /non-personalized
        if (iap.instance.do_cmd("npa", string.Empty) == 1)
        {
            nNPA = 1;
        }

        string _rewardId = string.Empty;
        if (nTest == 0)
            _rewardId = rewardId;
        else
            _rewardId = "ca-app-pub-3940256099942544/5224354917";
        FWDebugUtil.Log("admob testmode: {0}, rewardid: {1}, npa: {2}", nTest, _rewardId, nNPA);

        // The Java method receives the ad unit id and the 0/1 flag, in that order. The activity is
        // looked up anew on every call.
        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        jo_.Call("AdmobRequestReward", _rewardId, nNPA);
    }

    public void RequestInterstitial()
    {
        // This follows the same flow as the rewarded request, with the interstitial id and its own
        // Java method.
        int nTest = GameGlobal.TestADS;

        int nNPA = 0;
        // NPA /non-personalized
        if (iap.instance.do_cmd("npa", string.Empty) == 1)
        {
            nNPA = 1;
        }

        string _intersId = string.Empty;
        if (nTest == 0)
            _intersId = intersId;
        else
            _intersId = "ca-app-pub-3940256099942544/1033173712";
        FWDebugUtil.Log("admob testmode: {0}, intersid: {1}, npa: {2}", nTest, _intersId, nNPA);

        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        jo_.Call("AdmobRequestInters", _intersId, nNPA);
    }

    public void RequestBanner()
    {
        // Requesting does not set mShowingBanner. The banner is shown when HandleAdLoaded runs.
        int nTest = GameGlobal.TestADS;

        int nNPA = 0;
        // NPA /non-personalized
        if (iap.instance.do_cmd("npa", string.Empty) == 1)
        {
            nNPA = 1;
        }

        string _bannerId = string.Empty;
        if (nTest == 0)
            _bannerId = bannerId;
        else
            _bannerId = "ca-app-pub-3940256099942544/6300978111";
        FWDebugUtil.Log("admob testmode: {0}, bannerid: {1}, npa: {2}", nTest, _bannerId, nNPA);

        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        jo_.Call("AdmobRequestBanner", _bannerId, nNPA);
    }

    public void CloseBanner()
    {
        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        // Clearing the flag lets a later ShowBanner show the banner again.
        jo_.Call("AdmobCloseBanner");
        mShowingBanner = false;
    }

    public void ShowRewardBasedVideo()
    {
        // nStatus is not checked first, so the activity is called whatever state is recorded.
        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        jo_.Call("AdmobShowReward");
    }

    public void ShowInterstitial()
    {
        AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
        jo_.Call("AdmobShowInters");
    }

    public void ShowBanner()
    {
        // Repeat calls are ignored until CloseBanner or a failed load clears the flag.
        if (!mShowingBanner)
        {
            AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
            jo_.Call("AdmobShowBanner");
            mShowingBanner = true;
        }
    }
}
