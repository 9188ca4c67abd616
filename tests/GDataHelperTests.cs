/*
 * Runs GDataHelper and the upload page against a PicasaWebStub.exe process. The process is started
 * once for the whole fixture, on the port of the PicasaWebBaseUrl setting, with the single account
 * demo:secret and its own temporary data folder. All tests share that server, so albums made by
 * one test remain for the later ones.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

// GDataHelper and the upload page, as AppConfig sets them up, against the stand-in server of stubs/PicasaWeb
[TestFixture]
public class GDataHelperTests {
    private Process stub;
    private string data_dir;

    [TestFixtureSetUp]
    public void StartStub() {
        int port = new Uri(ConfigurationManager.AppSettings["PicasaWebBaseUrl"]).Port;
        // A new folder for each run keeps albums from earlier runs out of the name checks.
        data_dir = Path.Combine(Path.GetTempPath(), "stub-data-" + Guid.NewGuid());
        ProcessStartInfo info = new ProcessStartInfo("mono", String.Format("\"{0}\" --port {1} --data \"{2}\" demo:secret",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PicasaWebStub.exe"), port, data_dir));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        stub = Process.Start(info);
        // Reading the first line blocks until the server reports that it listens, so no test
        // connects before it is ready.
        stub.StandardOutput.ReadLine();     // listening
    }

    [TestFixtureTearDown]
    public void StopStub() {
        stub.Kill();
        if (Directory.Exists(data_dir)) Directory.Delete(data_dir, true);
    }

    private static GDataHelper Login(string password) {
        // Each call takes the GDataHelper of a new AppConfig, so tests never share a helper.
        GDataHelper gdata = new AppConfig().gdata;
        gdata.SetCredentials("demo", password);
        return gdata;
    }

    [Test]
    public void LoginTakesTheRightPasswordOnly() {
        GDataHelper gdata = Login("secret");
        Assert.IsTrue(gdata.GenerateAuthToken());
        Assert.AreNotEqual("", gdata.AuthToken);

        // The server knows only demo:secret, so the wrong password must make the token request
        // fail.
        Assert.IsFalse(Login("wrong").GenerateAuthToken());
    }

    [Test]
    public void NewAlbumIsCreatedWithAUniqueName() {
        GDataHelper gdata = Login("secret");
        GDataHelper.Album album = gdata.NewAlbum("Summer & Sea", "private", "Holiday");
        Assert.AreEqual("Summer & Sea", album.title);
        Assert.AreEqual("Holiday", album.desc);
        Assert.AreEqual(1, album.access);
        Assert.AreEqual(0, album.numphotos);
        // The name drops the spaces and the ampersand: "Summer & Sea" becomes "SummerSea".
        Assert.AreEqual("SummerSea", album.name);

        // "Summer Sea" also yields SummerSea, which now exists, so the new album gets SummerSea2.
        Assert.AreEqual("SummerSea2", gdata.NewAlbum("Summer Sea", "public").name);
    }

    [Test]
    public void AlbumListHoldsTheAccountsAlbums() {
        GDataHelper gdata = Login("secret");
        gdata.NewAlbum("Listed", "public", "In the list");

        List<GDataHelper.Album> albums = gdata.GetAlbumList();
        GDataHelper.Album album = albums.Find(a => a.name == "Listed");
        Assert.IsNotNull(album);
        Assert.AreEqual("Listed", album.title);
        Assert.AreEqual("In the list", album.desc);
        Assert.AreEqual(0, album.access);

        Assert.IsNull(Login("wrong").GetAlbumList());
    }

    [Test]
    public void UploadPhotoSendsTheImageAndItsGeotag() {
        GDataHelper gdata = Login("secret");
        GDataHelper.Album album = gdata.NewAlbum("Uploads", "public");
        string photo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../tests/data/photo.jpg");

        GDataHelper.PhotoEntry entry = gdata.UploadPhoto(photo, album.name, "photo.jpg", "Tokyo");
        Assert.IsNotNull(entry);
        Assert.AreEqual("photo.jpg", entry.Title.Text);
        Assert.AreEqual("1600", entry.Data["width"]);
        Assert.AreEqual("1200", entry.Data["height"]);
        Assert.AreEqual(new FileInfo(photo).Length.ToString(), entry.Data["size"]);
        StringAssert.EndsWith("/" + entry.Data["id"] + "/photo.jpg", entry.Data["downloadUrl"]);
        StringAssert.EndsWith("/photo.jpg", entry.Data["thumbnail:144x108"]);
        StringAssert.EndsWith("#" + entry.Data["id"], entry.Data["link:alternate"]);

        string atom = File.ReadAllText(Path.Combine(data_dir, "demo/Uploads/" + entry.Data["id"] + ".xml"));
        // The entry the server saves must carry the place "Tokyo" as this gml:pos position.
        StringAssert.Contains("<gml:pos>35.658581 139.745433</gml:pos>", atom);
        Assert.AreEqual(1, gdata.GetAlbumList().Find(a => a.name == "Uploads").numphotos);

        // Uploading to an album name that doesn't exist yields null.
        Assert.IsNull(gdata.UploadPhoto(photo, "NoSuchAlbum", "photo.jpg", "Tokyo"));
    }

    // the upload page as the wizard runs it (UploadPage is internal: reached through reflection)
    private static Control RunUploadPage(string output, bool cancel) {
        AppConfig conf = new AppConfig();
        conf.gdata.SetCredentials("demo", "secret");
        conf.upload_album_title = "Upload Page";
        conf.new_album_access = "public";
        // The 1600-wide test photo is sent 640 wide, which the output check for Width = 640 relies
        // on.
        conf.max_size = 640;
        conf.output_file = output;
        AppConfig.Photo photo = new AppConfig.Photo();
        photo.title = "photo.jpg";
        photo.path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../tests/data/photo.jpg");
        conf.upload_photos.Add(photo);

        Type type = typeof(AppConfig).Assembly.GetType("UploadPage");
        Control page = (Control)Activator.CreateInstance(type);
        type.GetProperty("AppConfig").SetValue(page, conf, null);
        // Gives the page its handle on this thread before OnEnterPage starts the worker.
        page.CreateControl();
        System.ComponentModel.BackgroundWorker worker = (System.ComponentModel.BackgroundWorker)type
            .GetField("backgroundWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
        // Pausing before entering keeps the worker from finishing the single photo before the
        // cancel arrives.
        if (cancel) type.GetMethod("Pause").Invoke(page, null);   // paused, as while the Cancel box is up
        type.GetMethod("OnEnterPage").Invoke(page, null);
        if (cancel) {
            type.GetMethod("ClickCancel").Invoke(page, null);
            type.GetMethod("Resume").Invoke(page, null);
        }
        // The worker's progress and completion handlers run through this thread's message queue,
        // so the test pumps it until the worker stops.
        while (worker.IsBusy) {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // One last pass handles any message still queued after IsBusy turns false.
        Application.DoEvents();
        return page;
    }

    private static bool Failed(Control page) {
        return (bool)page.GetType().GetProperty("Failed").GetValue(page, null);
    }

    [Test]
    public void UploadPageUploadsOnTheWorkerAndWritesTheOutput() {
        string output = Path.GetTempFileName();
        // Any control access from the worker thread now throws, so a pass shows the page touches
        // its controls only on this thread. The flag is static, hence the reset in finally.
        Control.CheckForIllegalCrossThreadCalls = true;
        try {
            Assert.IsFalse(Failed(RunUploadPage(output, false)));
        } finally {
            Control.CheckForIllegalCrossThreadCalls = false;
        }
        string text = File.ReadAllText(output);
        File.Delete(output);
        StringAssert.Contains("Title = Upload Page", text);
        StringAssert.Contains("[photo.jpg]", text);
        StringAssert.Contains("Width = 640", text);
        // The album title "Upload Page" becomes the album name UploadPage in the download path.
        StringAssert.Contains("Download URL = http://127.0.0.1:18880/data/media/demo/UploadPage/", text);
    }

    [Test]
    public void CancelledUploadWritesNoOutput() {
        // A fresh name is not created on disk, unlike GetTempFileName, so the File.Exists check
        // shows the page wrote nothing.
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        Assert.IsTrue(Failed(RunUploadPage(output, true)));
        Assert.IsFalse(File.Exists(output));
    }
}
