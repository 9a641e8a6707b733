/*
 * Checks the device and language calls that scripts make in the started game, and the parsing of
 * MBLocalization's text files. The first test switches Application.systemLanguage, runs the same
 * chunk under Chinese and English, and compares the language code, the asset URI and one loaded
 * text. Its finally block restores the language and reloads the previous texts. The second test
 * calls LoadTexts on a default text and an overriding one, and looks keys up with Find.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Device, language and texts as scripts get them in the started game (Privedex.GetDeviceID, IsCN,
// GetLang, CONST.SetL10nName, MakeLangAssetUri, LoadLangFile, GetRandomName), and MBLocalization's
// rules for the text files.
[Collection("game")]
public class LocalisationTests
{
    public LocalisationTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
    }

    /// <summary>
    /// The chunk sets the L10n name from the system language before building the URI, so the texts
    /// loaded follow that language.
    /// </summary>
    const string Chunk = @"local lang = Privedex.GetLang()
        Privedex.CONST.SetL10nName(lang)
        local uri = Privedex.MakeLangAssetUri('game')
        local t = Privedex.LoadLangFile(uri)
        return Privedex.IsCN(), lang, uri, t.gold, t.missing, Privedex.GetDeviceID(), Privedex.GetRandomName(true)";

    [Fact]
    public void ScriptsGetTheDeviceAndTheTextsOfTheSystemLanguage()
    {
        SystemLanguage system = Application.systemLanguage;
        string l10n = MBLocalization.instance.l10nName;
        try
        {
            Application.systemLanguage = SystemLanguage.ChineseSimplified;
            object[] cn = LuaToolkitTests.Run(Chunk);
            Application.systemLanguage = SystemLanguage.English;
            object[] en = LuaToolkitTests.Run(Chunk);

            string id = SystemInfo.deviceUniqueIdentifier;
            Assert.Equal(new object[] { true, "zh_cn", "l10n/zh_cn/text/game", "金币", null, id }, cn[..6]);
            Assert.Equal(new object[] { false, "en_us", "l10n/en_us/text/game", "Gold", null, id }, en[..6]);
            // Random names follow a pattern of one capital, three lowercase letters and two
            // digits.
            Assert.Matches(new Regex("^[A-Z][a-z]{3}[0-9]{2}$"), (string)en[6]);
        }
        finally
        {
            Application.systemLanguage = system;
            // Reloads the texts that were in use before, so later tests in the shared game are not
            // left with the last language set here.
            MBLocalization.instance.RetryLoad(l10n);
        }
    }

    [Fact]
    public void OverridingTextsReplaceTheDefaultsKeyByKey()
    {
        // The default text has a BOM, CR LF line ends, a line commented out with # and a line
        // without '='. The override text replaces b and adds c.
        MBLocalization.TextInfo[] t = MBLocalization.LoadTexts(
            "\uFEFFa=一\r\n# b=注释\nb=二\nno text here\n",
            "b=Two=2\\nlines\nc=Three");
        Assert.Equal("一", MBLocalization.Find(t, "a"));
        // Only the first '=' splits key from value, and the escaped \n in the file becomes a real
        // newline.
        Assert.Equal("Two=2\nlines", MBLocalization.Find(t, "b"));
        Assert.Equal("Three", MBLocalization.Find(t, "c"));
        // Three keys in all: a override does not add duplicate entries for the keys it replaces.
        Assert.Equal(3, t.Length);
        Assert.Null(MBLocalization.Find(t, "missing"));
        Assert.Null(MBLocalization.Find(null, "a"));
    }
}
