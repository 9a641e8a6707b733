/*
 * Chunks call the Privedex file functions with paths relative to Application.persistentDataPath,
 * and the tests then read or change the files directly on disk. Saved files stay under saves/, in
 * a subfolder for each test. Encrypted saves are checked in two ways: they round-trip exactly
 * through Lua, and every load fails to false when the file is missing, damaged or was never
 * encrypted.
 */
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;
using static LuaToolkitTests;

// Scripts' files and encrypted saves under the persistent folder (Privedex file functions, GameMod.Encrypt).
[Collection("game")]
public class SaveFileTests
{
    public SaveFileTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
    }

    [Fact]
    public void ScriptsSaveAndLoadPlainAndEncryptedTexts()
    {
        // Neither call is given a folder, so saving under 'saves/j5' creates that folder if it is
        // missing, which IsDir then confirms.
        object[] r = Run(@"local a = Privedex.SaveDataText('saves/j5/plain.txt', 'plain text')
            local b = Privedex.SaveEncryptDataText('saves/j5/slot.sav', 'gold=120; name=héllo')
            return a, b, Privedex.LoadDataText('saves/j5/plain.txt'), Privedex.LoadEncryptDataText('saves/j5/slot.sav'),
                Privedex.IsFileExists('saves/j5/slot.sav'), Privedex.IsDir('saves/j5')");
        // The non-ASCII text round-trips unchanged through encryption.
        Assert.Equal(new object[] { true, true, "plain text", "gold=120; name=héllo", true, true }, r);
        byte[] disk = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "saves/j5/slot.sav"));
        // The encrypted file begins with the byte 1, and the plain text does not appear in it.
        Assert.Equal(1, disk[0]);
        Assert.DoesNotContain("gold=120", Encoding.UTF8.GetString(disk));
    }

    [Fact]
    public void MissingDamagedOrForeignSavesLoadAsFalse()
    {
        Run(@"Privedex.SaveEncryptDataText('saves/j5e/slot.sav', 'some save')
            Privedex.SaveDataText('saves/j5e/foreign.sav', 'not encrypted at all, long enough to pass as one')");
        string slot = Path.Combine(Application.persistentDataPath, "saves/j5e/slot.sav");
        byte[] b = File.ReadAllBytes(slot);
        // Flipping the lowest bit of the last byte is enough to make the load fail.
        b[b.Length - 1] ^= 1;
        File.WriteAllBytes(slot, b);
        object[] r = Run(@"return Privedex.LoadEncryptDataText('saves/j5e/missing.sav'),
            Privedex.LoadEncryptDataText('saves/j5e/slot.sav'), Privedex.LoadEncryptDataText('saves/j5e/foreign.sav')");
        Assert.Equal(new object[] { false, false, false }, r);
    }

    [Fact]
    public void DeleteFileByTypeRemovesOnlyTheMatchingSuffix()
    {
        string dir = Path.Combine(Application.persistentDataPath, "saves/j5d");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        foreach (string f in new[] { "a.sav", "b.txt", "c.SAV", "d.sav.bak", "sub/e.sav" }) { File.WriteAllText(Path.Combine(dir, f), f); }
        // The suffix match is case-sensitive and covers only the folder's own files. Of the five
        // files, only a.sav ends exactly in ".sav" at the top level.
        Assert.Equal(new object[] { true }, Run("return Privedex.DeleteFileByType('saves/j5d', '.sav')"));
        Assert.False(File.Exists(Path.Combine(dir, "a.sav")));
        Assert.All(new[] { "b.txt", "c.SAV", "d.sav.bak", "sub/e.sav" }, f => Assert.True(File.Exists(Path.Combine(dir, f))));
    }
}
