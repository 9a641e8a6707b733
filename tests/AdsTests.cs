using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static LuaToolkitTests;

// Scripts' ads, consent and purchases (Privedex.AdMob*, OpenGDPR, BuyItem) over the Java activity's stand-in,
// which answers a frame later through GoogleAdMobMgr and GoogleGDPRMgr and grants no purchase.
[Collection("game")]
public class AdsTests
{
    public AdsTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) { EngineLoop.RunFrame(); }
    }

    // Runs the steps, a few frames after each, and hands back the activity calls made ("Method arg,arg")
    // and the log lines, with the statuses the installed script callback saw ("slot:status:amount").
    static (List<string> calls, List<string> logs, string seen) Play(params string[] steps)
    {
        var calls = new List<string>();
        var logs = new List<string>();
        Action<string, object[]> onCall = (m, a) => calls.Add(m + " " + string.Join(",", a));
        LogCallback onLog = (text, trace, type) => logs.Add(text);
        AndroidJavaObject.OnCall += onCall;
        Application.logMessageReceived += onLog;
        try
        {
            Run(@"AdSeen = {}
                Privedex.AdMobInstall(function(slot, status, amount) AdSeen[#AdSeen + 1] = slot .. ':' .. status .. ':' .. amount end)
                Privedex.AdMobReset('app-id', 'banner-id', 'inters-id', 'reward-id', 0)");
            foreach (string step in steps) { Run(step); Frames(8); }
            string seen = (string)Run("Privedex.AdMobInstall(); Privedex.AdMobClearReward(); return table.concat(AdSeen, ' ')")[0];
            return (calls, logs, seen);
        }
        finally
        {
            AndroidJavaObject.OnCall -= onCall;
            Application.logMessageReceived -= onLog;
        }
    }

    [Fact]
    public void ScriptsSeeEachRewardedVideoStatusWithTheRewardAndPurchasesStayUnpaid()
    {
        var (calls, logs, seen) = Play("Privedex.OpenGDPR()",
            "Privedex.AdMobRequestRewardBasedVideo(); Privedex.AdMobSetStatus(2, 1)",
            "Privedex.AdMobShowRewardBasedVideo(); Privedex.AdMobSetStatus(2, 3)",
            "Privedex.BuyItem('noads')");
        // load and play are the script's own; the ad network answers loaded (2) and, after the reward, closed (0).
        Assert.Equal("2:1:0 2:2:0 2:3:0 2:0:10", seen);
        // No consent was given, so the request asks for non-personalised ads.
        Assert.Contains("AdmobRequestReward reward-id,1", calls);
        Assert.Contains(logs, l => l.Contains("BuyItem(\"noads\"): unpaid"));
    }

    [Fact]
    public void AClosedBannerShowsAgain()
    {
        var (calls, _, seen) = Play("Privedex.AdMobRequestBanner()", "Privedex.AdMobShowBanner()",
            "Privedex.AdMobCloseBanner()", "Privedex.AdMobShowBanner()");
        Assert.Equal("0:2:0", seen);
        // Loaded shows the banner at once; a second show while it shows is skipped.
        Assert.Equal(new[] { "AdmobRequestBanner", "AdmobShowBanner", "AdmobCloseBanner", "AdmobShowBanner" },
            calls.ConvertAll(c => c.Split(' ')[0]).FindAll(c => c.Contains("Banner")));
    }
}
