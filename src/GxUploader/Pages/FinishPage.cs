using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

class FinishPage : Page
{
    private Label labelAlbum;
    private Label labelStatus;
    private System.Threading.Timer timer;
    /// <summary>
    /// Seconds left before the page asks to close: the timer ticks at once and then every second,
    /// showing 15 down to 1, and on the tick after that, when this reaches 0, it requests the
    /// close.
    /// </summary>
    int pending = 15;
    private bool failed = false;

    public FinishPage()
    {
        _button_mask = BUTTON_FINISH;
        
        InitializeComponent();
        // InitializeComponent must run first, because this writes into the labels it creates.
        UpdateData();
        
        ValidateState();
    }

    public override bool Failed
    {
        get
        {
            return failed;
        }
        set
        {
            // Can only set to true, since failed == true means
            // that the state cannot be "reset" by setting it to
            // false...
            failed = true;
        }
    }

    private void InitializeComponent()
    {
        SuspendLayout();

        labelAlbum = new Label();
        labelStatus = new Label();

        Controls.Add(labelAlbum);
        Controls.Add(labelStatus);
        
        int first_line_y = 64;
        int calc_start_x = HasSidebar() ? SIDEBAR_IMAGE_WIDTH : 0;

        // 
        // labelAlbum
        // 
        labelAlbum.Location = new Point(calc_start_x + 12, first_line_y);
        labelAlbum.Name = "labelAlbum";
        labelAlbum.Size = new Size(200, 20 * 2);        // 2 lines
        labelAlbum.Text = "";
        labelAlbum.Font = new Font(Font.Name, 10, FontStyle.Bold, Font.Unit);
        labelAlbum.TextAlign = ContentAlignment.BottomLeft;

        // 
        // labelStatus
        // 
        labelStatus.Location = new Point(labelAlbum.Location.X,
                                         labelAlbum.Location.Y + labelAlbum.Size.Height + 8);
        labelStatus.Name = "labelStatus";
        labelStatus.Size = new Size(200, 5 * 16);       // 5 lines
        labelStatus.Text = "";
        labelStatus.TextAlign = ContentAlignment.TopLeft;

        ResumeLayout(false);
    }

    /// <summary>
    /// Returning true shifts both labels right by SIDEBAR_IMAGE_WIDTH in InitializeComponent.
    /// </summary>
    protected override bool HasSidebar()
    {
        return true;
    }

    public override void OnEnterPage()
    {
        // A failed page gets no countdown, so this page never closes itself.
        if (!Failed)
        {
            timer = new System.Threading.Timer(new TimerCallback(TimerCallback), null, 0, 1000);
        }
    }

    protected override void OnResize(EventArgs args)
    {
        base.OnResize(args);
        ResizeFitRight(labelAlbum, this, 8);
        ResizeFitRight(labelStatus, this, 8);
    }

    protected override void ValidateState()
    {
        base.ValidateState();
        NotifyUpdated();
    }

    /// <summary>
    /// Called when the page was notified of an external update of
    /// app_conf (the configuration)
    /// </summary>
    public override void UpdateData()
    {
        if (app_conf != null)
        {
            labelAlbum.Text = String.Format(L10N.Get("FINISH_ALBUM_DESC"),
                                            app_conf.upload_album_title);
        }

        if (failed)
        {
            Caption = L10N.Get("FINISH_TITLE_FAILED");
            labelStatus.Text = L10N.Get("FINISH_STATUS_FAILED");
        }
        else
        {
            Caption = L10N.Get("FINISH_TITLE");

            if (app_conf != null)
            {
                // The count picks the word: 1 gives WORD_PHOTO, while 0 or 3 give WORD_PHOTOS.
                int photos = app_conf.upload_photos.Count;

                labelStatus.Text = String.Format(L10N.Get("FINISH_STATUS_OK"),
                                                 photos,
                                                 photos == 1
                                                 ? L10N.Get("WORD_PHOTO")
                                                 : L10N.Get("WORD_PHOTOS"));
            }
        }
    }

    public void TimerCallback(Object obj)
    {
        // the timer ticks on a pool thread: the page is updated on the thread that owns it
        if (InvokeRequired)
        {
            // Invoke waits until the call has run on the UI thread; the return keeps this tick
            // from running twice.
            Invoke(new TimerCallback(TimerCallback), obj);
            return;
        }

        if (pending <= 0)
        {
            // Okay, paint it black -- the Wizard will close it.
            NotifyUpdated(Action.Close);
            // The rest of this tick still runs, so the caption briefly shows (0) and pending drops
            // to -1.
            timer.Dispose();
        }

        if (!Failed)
        {
            Caption = L10N.Get("FINISH_TITLE") + "  (" + pending + ")";
        }

        pending--;
    }
}
