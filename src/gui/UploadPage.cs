/*
 * Wizard page that uploads each photo in app_conf.upload_photos on a BackgroundWorker. For the
 * current photo it shows a thumbnail, name and count, and the progress bar advances by one per
 * photo. OnEnterPage starts the worker. DoWork creates the album first if requested, resizes each
 * photo to a temporary file when needed, uploads it with retries, and records the returned IDs,
 * sizes and URLs on the photo. Only when every photo succeeds does it write a metadata file; any
 * failure or cancel ends the loop early with upload_failed still true. RunWorkerCompleted then
 * advances the wizard and passes the failure to the next page and the return code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal class UploadPage : Page {
  private bool paused = false;
  /// <summary>
  /// Starts true and is cleared only after the loop over all photos finishes. An early return or
  /// cancel therefore leaves the page marked failed.
  /// </summary>
  bool upload_failed = true;
  /// <summary>
  /// Set by the worker while it runs. CanNext reads it to keep Next disabled until completion.
  /// </summary>
  bool in_progress = false;

  public override bool Failed { get { return upload_failed; } }

  private System.Windows.Forms.PictureBox pictureBoxThumb;
  private System.Windows.Forms.ProgressBar progressBarUpload;
  private System.Windows.Forms.Label labelAlbum;
  private System.Windows.Forms.Label labelName;
  private System.Windows.Forms.Label labelStatus;
  private System.ComponentModel.BackgroundWorker backgroundWorker;

  public UploadPage() : base() {
    _button_mask = BUTTON_NEXT | BUTTON_CANCEL;
    InitializeComponent();
    ValidateState();
  }

  #region Windows Form Designer generated code
  private void InitializeComponent() {
    // Suspend the layout logic for the form
    this.SuspendLayout();

    Caption = L10N.Get("UPLOAD_TITLE");

    //
    // pictureBoxThumb
    // 
    this.pictureBoxThumb = new System.Windows.Forms.PictureBox();
    //
    // progressBarUpload
    // 
    this.progressBarUpload = new System.Windows.Forms.ProgressBar();
    //
    // labelAlbum
    // 
    this.labelAlbum = new System.Windows.Forms.Label();
    //
    // labelName
    // 
    this.labelName = new System.Windows.Forms.Label();
    //
    // labelStatus
    // 
    this.labelStatus = new System.Windows.Forms.Label();
    //
    // backgroundWorker
    // 
    this.backgroundWorker = new System.ComponentModel.BackgroundWorker();

    //
    // UploadPage
    // 
    this.Controls.Add(this.progressBarUpload);
    this.Controls.Add(this.pictureBoxThumb);
    this.Controls.Add(this.labelAlbum);
    this.Controls.Add(this.labelName);
    this.Controls.Add(this.labelStatus);

    int top = 64;

    //
    // pictureBoxThumb
    // 
    this.pictureBoxThumb.Location = new System.Drawing.Point(8, top + 24);
    this.pictureBoxThumb.Name = "pictureBoxThumb";
    this.pictureBoxThumb.Size = new System.Drawing.Size(144, 144);
    this.pictureBoxThumb.BackColor = System.Drawing.SystemColors.Control;
    this.pictureBoxThumb.TabStop = false;
    this.pictureBoxThumb.SizeMode = PictureBoxSizeMode.Zoom;

    //
    // progressBarUpload
    // 
    this.progressBarUpload.Size = new System.Drawing.Size(298, 22);
    this.progressBarUpload.Location = new System.Drawing.Point(pictureBoxThumb.Location.X + pictureBoxThumb.Size.Width + 8,
      pictureBoxThumb.Location.Y + (pictureBoxThumb.Size.Height - progressBarUpload.Size.Height) / 2 + 4);
    this.progressBarUpload.Name = "progressBarUpload";
    this.progressBarUpload.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
    this.progressBarUpload.TabStop = false;
    this.progressBarUpload.Step = 1;
    this.progressBarUpload.Value = 0;
    this.progressBarUpload.Maximum = 100;
    this.progressBarUpload.Minimum = 0;

    //
    // labelAlbum
    // 
    this.labelAlbum.Size = new System.Drawing.Size(200, 16);
    this.labelAlbum.Location = new System.Drawing.Point(progressBarUpload.Location.X,
      progressBarUpload.Location.Y - 48);
    this.labelAlbum.Name = "labelAlbum";
    this.labelAlbum.Text = "";
    this.labelAlbum.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
    this.labelAlbum.Font = new Font("Tahoma", 11F, FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(0)));
    this.labelAlbum.ForeColor = System.Drawing.Color.DarkBlue;

    //
    // labelName
    // 
    this.labelName.Size = new System.Drawing.Size(200, 16);
    this.labelName.Location = new System.Drawing.Point(progressBarUpload.Location.X + 2,
      progressBarUpload.Location.Y - 24);
    this.labelName.Name = "labelName";
    this.labelName.Text = "";
    this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
    this.labelName.Font = new Font("Tahoma", 9F, FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(0)));

    //
    // labelStatus
    // 
    this.labelStatus.Location = new System.Drawing.Point(progressBarUpload.Location.X + 2, 
      progressBarUpload.Location.Y + progressBarUpload.Height + 8);
    this.labelStatus.Name = "labelStatus";
    this.labelStatus.Size = new System.Drawing.Size(200, 16);
    this.labelStatus.Text = "";
    this.labelStatus.Font = new Font("Tahoma", this.Font.Size, this.Font.Style, this.Font.Unit);
    this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

    //
    // backgroundWorker
    //
    this.backgroundWorker.WorkerReportsProgress = true;
    this.backgroundWorker.WorkerSupportsCancellation = true;
    this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
    this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
    this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);

    ((System.ComponentModel.ISupportInitialize)(this.pictureBoxThumb)).BeginInit();
    // Resume the layout logic for the form
    this.ResumeLayout(false);
  }
  #endregion

  protected override void ValidateState() {
    base.ValidateState();
    NotifyUpdated();
  }

  public override void OnEnterPage() {
    // The bar's maximum is the photo count, so the worker reports the number of finished photos
    // rather than a percentage.
    progressBarUpload.Maximum = app_conf.upload_photos.Count;
    progressBarUpload.Minimum = 0;
    progressBarUpload.Value = 0;
    labelAlbum.Text = app_conf.upload_album_title;
    backgroundWorker.RunWorkerAsync();
  }

  protected override void OnResize(System.EventArgs args) {
    base.OnResize(args);
    ResizeFitRight(progressBarUpload, this, 8);
    ResizeFitRight(labelStatus, this, 8);
    ResizeFitRight(labelName, this, 8);
  }

  public override bool CanNext() {
    return !in_progress;
  }

  public override bool ClickCancel() {
    // The worker sees cancellation only at the start of the next photo; the photo in progress
    // finishes first.
    backgroundWorker.CancelAsync();
    return true;
  }

  /// <summary>
  /// The worker polls this flag every 100 ms before each photo.
  /// </summary>
  public override void Pause() { paused = true; }
  public override void Resume() { paused = false; }

  private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
    in_progress = true;
    // Controls and page notifications go through Invoke because this method runs on the worker
    // thread.
    Invoke(new MethodInvoker(NotifyUpdated));
    string album_name = app_conf.upload_album_name;
    bool create_album = app_conf.create_new_album;
    app_conf.gdata.GenerateAuthToken();
    Pen pen_border = new Pen(Color.FromArgb(64, 64, 64), 2);
    for (int i = 0; i < app_conf.upload_photos.Count; i++) {
      while (paused) System.Threading.Thread.Sleep(100);
      if (backgroundWorker.CancellationPending) {
        e.Cancel = true;
        return;
      }
      AppConfig.Photo photo = app_conf.upload_photos[i];
      Invoke((MethodInvoker)delegate {
        labelStatus.Text = string.Format(L10N.Get("UPLOAD_STATUS"), i + 1, app_conf.upload_photos.Count);
        labelName.Text = photo.title;
      });

      Bitmap bmp = new Bitmap(photo.path);
      // The thumbnail fits the picture box's client area. resize_size differs from the original
      // size only when max_size is set and shrinks the image.
      Size image_size = pictureBoxThumb.ClientSize;
      Size thumb_size = Helper.GetShrinkToFitSize(bmp.Size, image_size);
      Size resize_size = bmp.Size;
      if (app_conf.max_size > 0) 
        resize_size = Helper.GetShrinkToFitSize(bmp.Size, new Size(this.AppConfig.max_size, this.AppConfig.max_size));
      Image thumb = bmp.GetThumbnailImage(thumb_size.Width, thumb_size.Height, null, IntPtr.Zero);
      Graphics thumb_gc = Graphics.FromImage(thumb);
      thumb_gc.DrawRectangle(pen_border, 1, 1, thumb_size.Width - 2, thumb_size.Height - 2);
      thumb_gc.Dispose();
      Invoke((MethodInvoker)delegate {
        // The previous thumbnail is disposed only after the new one is shown, on the UI thread.
        Image old_thumb = pictureBoxThumb.Image;
        pictureBoxThumb.Image = thumb;
        if (old_thumb != null) old_thumb.Dispose();
        pictureBoxThumb.Refresh();
      });

      // The album is created once, before the first upload, and its name is used for every photo.
      // If creation fails, the worker returns with upload_failed still true.
      if (create_album) {
        create_album = false;
        string title = app_conf.upload_album_title;
        string access = app_conf.new_album_access;
        string desc = app_conf.upload_album_desc;
        if (app_conf.verbose) Console.WriteLine("Create Album: {0}, {1}, {2}", title, access, desc);
        GDataHelper.Album album = app_conf.gdata.NewAlbum(title, access, desc);
        if (album == null) return;
        album_name = album.name;
        if (app_conf.verbose) Console.WriteLine("Album '{0}' created.", album.name);
      }

      GDataHelper.PhotoEntry upload_entry = null;
      string resized_path = null;
      string upload_path = photo.path;
      if (resize_size != bmp.Size) {
        // GetTempFileName creates an empty file; deleting it lets the resizer write a fresh file
        // at that path. If resizing fails, the original path is uploaded.
        resized_path = Path.GetTempFileName();
        File.Delete(resized_path);
        Size size = new Size(this.AppConfig.max_size, this.AppConfig.max_size);
        if (Helper.ResizeBitmap(upload_path, resized_path, size))
          upload_path = resized_path;
      }
      bmp.Dispose();
      
      if (app_conf.verbose) Console.WriteLine("Upload Photo: {0}", photo.title);
      // Up to three attempts, one second apart. A null entry after all three ends the run as
      // failed.
      for (int retry = 0; retry < 3; retry++) {
        upload_entry = app_conf.gdata.UploadPhoto(upload_path, album_name, photo.title, photo.summary);
        if (upload_entry != null) break;
        if (app_conf.verbose) Console.WriteLine("Upload Photo: {0} {1} failed, retrying...", photo.title, retry + 1);
        System.Threading.Thread.Sleep(1000);
      }
      if (app_conf.verbose) Console.WriteLine("Upload Photo: {0} {1}", photo.title, upload_entry == null ? "failed" : "OK");
      try {
        if (resized_path != null) File.Delete(resized_path);
      } catch {
        if (app_conf.verbose) Console.WriteLine("Failed to delete temporary file: " + resized_path);
        // A temporary file that cannot be deleted now is queued in del_files.
        app_conf.del_files.Add(resized_path);
      }
      if (upload_entry == null) return;
      photo.photo_id = upload_entry.Data["id"];
      photo.width  = int.Parse(upload_entry.Data["width"]);
      photo.height = int.Parse(upload_entry.Data["height"]);
      photo.size   = uint.Parse(upload_entry.Data["size"]);

      photo.url = upload_entry.Data["link:alternate"];
      photo.download_url = upload_entry.Data["downloadUrl"];

      List<string> thumb_url_list = upload_entry.Data.KeysWithPrefix("thumbnail:");
      // Each thumbnail key overwrites thumb_url, so the last key returned is kept.
      foreach (string turl in thumb_url_list)
        photo.thumb_url = upload_entry.Data[turl];

      string url = photo.download_url;
      // Inserts "/s800" before the last slash, so a/b/c.jpg becomes a/b/s800/c.jpg. The stored
      // width and height are shrunk to fit 800 by 800 to match.
      for (int pos = url.Length - 1; pos >= 0; pos--) {
        if (url[pos] == '/') {
          photo.download_url = url.Insert(pos, "/s800");
          Size resized = Helper.GetShrinkToFitSize(new Size(photo.width, photo.height), new Size(800, 800));
          photo.width = resized.Width;
          photo.height = resized.Height;
          break;
        }
      }
      
      backgroundWorker.ReportProgress(i + 1, null);
    }
    upload_failed = false;
    // Write the output metadata
    StreamWriter output = new StreamWriter(app_conf.output_file, false, System.Text.Encoding.UTF8);
    output.WriteLine("[]");
    output.WriteLine("Title = " + app_conf.upload_album_title);
    output.WriteLine();

    foreach (AppConfig.Photo photo in app_conf.upload_photos) {
      output.WriteLine("[{0}]", photo.title);
      output.WriteLine("Path = " + photo.path);
      output.WriteLine("Size = " + photo.size);
      output.WriteLine("Width = " + photo.width);
      output.WriteLine("Height = " + photo.height);
      output.WriteLine("ID = " + photo.photo_id);
      output.WriteLine("URL = " + photo.url);
      output.WriteLine("Download URL = " + photo.download_url);
      output.WriteLine("Thumbnail URL = " + photo.thumb_url);
      output.WriteLine();
    }
    output.Close();
    Thread.Sleep(500);
  }
  
  private void backgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
    progressBarUpload.Value = e.ProgressPercentage;
  }

  private void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
    in_progress = false;
    // The wizard moves on whether or not the upload succeeded. A failure is passed to the next
    // page and becomes return code 1.
    NotifyUpdated(Page.Action.GoNext);
    if (page_next != null) {
      if (upload_failed) {
        page_next.Failed = true;
      }
      page_next.UpdateData();
    }
    if (upload_failed) {
      app_conf.return_code = 1;
    }
  }
}
