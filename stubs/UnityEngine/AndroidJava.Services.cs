// Stand-in for the services behind the game's Java activity (the ad network, the consent form and the store
// are not here). It answers AndroidJavaObject.OnCall as the activity would, with UnitySendMessage to a root
// object by name, at the end of the frame after the call (the steps of a shown ad a frame apart):
// - AdmobRequestReward/Inters/Banner: the ad loads (GoogleAdMobMgr's HandleRewardBasedVideoLoaded,
//   HandleInterstitialLoaded, HandleAdLoaded).
// - AdmobShowReward/Inters: a loaded ad plays once: opened, (started, completed, rewarded "coins|10", as
//   Google's test rewarded unit grants,) closed. An ad not loaded does not show.
// - ShowGDPR: no one is here to consent, so the form answers GoogleGDPRMgr "NON_PERSONALIZED".
// - BuyItem, Restore, CheckBill: the store grants nothing; the purchase is reported unpaid, there are no bills.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AndroidJavaObject
    {
        static readonly List<KeyValuePair<int, string[]>> answers = new List<KeyValuePair<int, string[]>>();
        static readonly HashSet<string> loadedAds = new HashSet<string>();

        static AndroidJavaObject()
        {
            OnCall += Answer;
            EngineLoop.AfterFrame += SendAnswers;
        }

        static void Answer(string method, object[] args)
        {
            switch (method)
            {
                case "AdmobRequestReward": Load("Reward", "HandleRewardBasedVideoLoaded"); break;
                case "AdmobRequestInters": Load("Inters", "HandleInterstitialLoaded"); break;
                case "AdmobRequestBanner": Load("Banner", "HandleAdLoaded"); break;
                case "AdmobShowReward":
                    Show("Reward", "HandleRewardBasedVideoOpened", "HandleRewardBasedVideoStarted", "HandleRewardBasedVideoCompleted",
                        "HandleRewardBasedVideoRewarded:coins|10", "HandleRewardBasedVideoClosed");
                    break;
                case "AdmobShowInters": Show("Inters", "HandleInterstitialOpened", "HandleInterstitialClosed"); break;
                case "ShowGDPR": Later(1, "GoogleGDPRMgr", "HandleConsentStatus", "NON_PERSONALIZED"); break;
                case "BuyItem":
                case "Restore":
                case "CheckBill":
                    Debug.Log("[AndroidJava] store: " + method + "(" + Join(args) + "): unpaid, no bills (nothing is granted here)");
                    break;
            }
        }

        static void Load(string kind, string loaded)
        {
            loadedAds.Add(kind);
            Later(1, "GoogleAdMobMgr", loaded, null);
        }

        // Each "Handle...[:text]" a frame after the one before.
        static void Show(string kind, params string[] callbacks)
        {
            if (!loadedAds.Remove(kind))
            {
                Debug.Log("[AndroidJava] ad network: no " + kind + " ad loaded, nothing shown");
                return;
            }
            for (int i = 0; i < callbacks.Length; i++)
            {
                string[] c = callbacks[i].Split(':');
                Later(i + 1, "GoogleAdMobMgr", c[0], c.Length > 1 ? c[1] : null);
            }
        }

        static void Later(int frames, string target, string method, string text)
        {
            answers.Add(new KeyValuePair<int, string[]>(Time.frameCount + frames, new[] { target, method, text }));
        }

        static void SendAnswers()
        {
            foreach (KeyValuePair<int, string[]> a in answers.ToArray())
            {
                if (a.Key > Time.frameCount) continue;
                answers.Remove(a);
                GameObject go = EngineLoop.s_Roots.Find(r => r.name == a.Value[0] && !r.m_Destroyed);
                if ((object)go != null)
                    go.SendMessage(a.Value[1], a.Value[2], SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
