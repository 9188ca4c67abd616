/*
 * Checks that L10N.Load takes strings only from the block of the given language in Strings.ini.
 * L10N keeps its strings statically, so each test first builds an AppConfig to restore the English
 * defaults.
 */
using System;
using System.IO;
using NUnit.Framework;

[TestFixture]
public class L10NTests {
    private static readonly string STRINGS_INI = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings.ini");

    [Test]
    public void LoadTakesTheBlockOfTheLanguage() {
        new AppConfig();    // the built-in English strings
        Assert.IsTrue(L10N.Load(STRINGS_INI, "jpn"));
        Assert.AreEqual("ログイン", L10N.Get("LOGIN_TITLE"));
        // Keys match whatever their case.
        Assert.AreEqual("アップロード失敗", L10N.Get("finish_title_failed"));
    }

    [Test]
    public void LoadKeepsTheDefaultsForAnotherLanguage() {
        new AppConfig();
        Assert.IsTrue(L10N.Load(STRINGS_INI, "ENU"));
        Assert.AreEqual("Login", L10N.Get("LOGIN_TITLE"));
        Assert.AreEqual("Upload Failed", L10N.Get("FINISH_TITLE_FAILED"));
    }
}
