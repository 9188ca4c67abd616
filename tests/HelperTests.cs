/*
 * Checks that ResizeBitmap scales the 1600 by 1200 test photo to fit a 640 by 640 box and keeps
 * its shape: 1600 × 0.4 = 640 and 1200 × 0.4 = 480.
 */
using System;
using System.Drawing;
using System.IO;
using NUnit.Framework;

[TestFixture]
public class HelperTests {
    [Test]
    public void ResizeBitmapShrinksAPhotoWithExifToFit() {
        string photo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../tests/data/photo.jpg");
        string resized = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");

        Assert.IsTrue(Helper.ResizeBitmap(photo, resized, new Size(640, 640)));
        using (Bitmap bmp = new Bitmap(resized))
            Assert.AreEqual(new Size(640, 480), bmp.Size);
        File.Delete(resized);
    }
}
