/*
 * Checks the texts that FinishPage shows once an upload ends. The page is reached only through
 * reflection, so one helper creates it, gives it an AppConfig, sets Failed if asked and calls
 * UpdateData before the labels are read.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

// FinishPage is internal to the exe: it is reached through reflection
[TestFixture]
public class FinishPageTests {
    private static Control ShowFinishPage(bool failed) {
        AppConfig conf = new AppConfig();
        conf.upload_album_title = "Summer Trip";
        // Two empty photos are enough, since only their count reaches the status line.
        conf.upload_photos.Add(new AppConfig.Photo());
        conf.upload_photos.Add(new AppConfig.Photo());

        Type type = typeof(AppConfig).Assembly.GetType("FinishPage");
        Control page = (Control)Activator.CreateInstance(type);
        type.GetProperty("AppConfig").SetValue(page, conf, null);
        if (failed) type.GetProperty("Failed").SetValue(page, true, null);
        type.GetMethod("UpdateData").Invoke(page, null);
        return page;
    }

    private static string Caption(Control page) {
        return (string)page.GetType().GetProperty("Caption").GetValue(page, null);
    }

    [Test]
    public void FinishPageTellsTheAlbumAndTheCount() {
        Control page = ShowFinishPage(false);
        Assert.AreEqual("Upload Completed", Caption(page));
        Assert.AreEqual("Album: Summer Trip", page.Controls["labelAlbum"].Text);
        Assert.AreEqual("2 photos uploaded.", page.Controls["labelStatus"].Text);
    }

    [Test]
    public void FinishPageTellsAFailedUpload() {
        Control page = ShowFinishPage(true);
        Assert.AreEqual("Upload Failed", Caption(page));
        // With Failed set, the status line carries no count.
        Assert.AreEqual("Failed to upload photos.", page.Controls["labelStatus"].Text);
    }

    [Test]
    public void PageRaisesResize() {
        Control page = ShowFinishPage(false);
        bool resized = false;
        page.Resize += delegate { resized = true; };
        // The new size must differ from the page's current one, or no Resize is raised.
        page.Size = new Size(524, 340);
        Assert.IsTrue(resized);
    }
}
