/*
 * Checks how AppConfig reads an upload list file and how it keeps a login in the current user's
 * registry. The login test writes a registry value directly, then reads, rewrites and removes it
 * through fresh AppConfig instances.
 */
using System;
using System.IO;
using Microsoft.Win32;
using NUnit.Framework;

[TestFixture]
public class AppConfigTests {
    [Test]
    public void LoadUploadListReadsTitleMaxSizeAndPhotos() {
        string list = Path.GetTempFileName();
        // Text after '#' and the spaces around it must be dropped and the blank line skipped. Each
        // bracketed name opens a photo whose title is that name.
        File.WriteAllText(list,
            "Title = Summer Trip   # the album\n" +
            "MaxSize = 640\n" +
            "\n" +
            "[beach.jpg]\n" +
            "Path = /photos/beach.jpg\n" +
            "Summary = At the beach\n" +
            "[tower.jpg]\n" +
            "Path = /photos/tower.jpg\n");
        AppConfig conf = new AppConfig();

        Assert.IsTrue(conf.LoadUploadList(list));
        // The file is deleted before the asserts, so every field below must already have been
        // copied during the load.
        File.Delete(list);

        Assert.AreEqual("Summer Trip", conf.upload_album_title);
        Assert.AreEqual(640, conf.max_size);
        Assert.AreEqual(2, conf.upload_photos.Count);
        Assert.AreEqual("beach.jpg", conf.upload_photos[0].title);
        Assert.AreEqual("/photos/beach.jpg", conf.upload_photos[0].path);
        Assert.AreEqual("At the beach", conf.upload_photos[0].summary);
        Assert.AreEqual("tower.jpg", conf.upload_photos[1].title);
        Assert.AreEqual("/photos/tower.jpg", conf.upload_photos[1].path);
        // A photo with no Summary line gets an empty string.
        Assert.AreEqual("", conf.upload_photos[1].summary);
    }

    [Test]
    public void LoadUploadListFailsOnMissingFile() {
        AppConfig conf = new AppConfig();
        Assert.IsFalse(conf.LoadUploadList("/nonexistent/list.ini"));
        Assert.AreEqual(0, conf.upload_photos.Count);
    }

    [Test]
    public void RememberedLoginIsReadBackAndStoredUnderTheUsersKey() {
        // as an earlier version stored it
        Registry.CurrentUser.CreateSubKey("Software\\DorveTo\\GPS\\WebAlbumTools\\GooglePicasa").SetValue("Auth",
            Helper.Encrypt("demo", "GPS") + " " + Helper.Encrypt("secret", "GPS"));
        AppConfig conf = new AppConfig();
        Assert.AreEqual("demo", conf.gdata.Username);
        Assert.AreEqual("secret", conf.gdata.Password);

        Assert.IsTrue(conf.WriteAuthRegistry());
        AppConfig next = new AppConfig();
        Assert.AreEqual("demo", next.gdata.Username);
        Assert.AreEqual("secret", next.gdata.Password);
        // A new AppConfig still reads the login back, but the rewritten value must no longer hold
        // the password encrypted with "GPS".
        StringAssert.DoesNotContain(Helper.Encrypt("secret", "GPS"), next.reg_auth);

        next.RemoveAuthRegistry();
        Assert.AreEqual("", new AppConfig().reg_auth);
    }
}
