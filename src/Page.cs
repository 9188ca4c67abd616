using System;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Base panel for wizard pages, with a caption strip, an optional left sidebar, a button mask and
/// an Updated event for whoever hosts the page.
/// </summary>
class Page : Panel {
	/// <summary>
	/// type of action to notify callbacks
	/// </summary>
	public enum Action {
		None = 0,
		GoBack,
		GoNext,
		Cancel,
		Finish,
		Close,
	}

	/// <summary>
	/// signature of notification callbacks
	/// </summary>
	public delegate void PageEventHandler(object sender, Action action);

	// page size for page control layout
	protected Size page_size = new Size(0, 0);

	// width (and height) of page sidebar image
	protected const int SIDEBAR_IMAGE_WIDTH = 160;
	protected const int SIDEBAR_IMAGE_HEIGHT = 300;

	// a caption for the page
	protected Label labelCaption;
	protected Label labelSidebar;

	// associated data
	protected AppConfig app_conf = null;
	protected Page page_prev = null;
	protected Page page_next = null;

	// button availability
	protected uint _button_mask = BUTTON_NEXT | BUTTON_CANCEL;
	/// <summary>
	/// These are bit flags combined with |, so BUTTON_NEXT | BUTTON_CANCEL is 0x6.
	/// </summary>
	protected const uint BUTTON_BACK = 0x0001;
	protected const uint BUTTON_NEXT = 0x0002;
	protected const uint BUTTON_CANCEL = 0x0004;
	protected const uint BUTTON_FINISH = 0x0008;

	// caption height
	protected const int CAPTION_HEIGHT = 56;

	// titlebar image
	protected const string TITLEBAR_IMAGE = "titlebar.jpg";
	protected const string SIDEBAR_IMAGE = "sidebar.jpg";

	public Page() {
		// HasSidebar is virtual and runs here, before derived constructors, so overrides must not
		// read derived fields.
		InitializeComponent();
	}

	public string Caption {
		get { return labelCaption != null ? labelCaption.Text : ""; }
		set {
			if(labelCaption != null) labelCaption.Text = value;
		}
	}

	public AppConfig AppConfig {
		get { return app_conf; }
		set { app_conf = value; }
	}

	/// <summary>
	/// [UTILITY] Get/Set reference to the previous page
	/// </summary>
	public Page PreviousPage {
		get { return page_prev; }
		set { page_prev = value; }
	}

	/// <summary>
	/// [UTILITY] Get/Set reference to the next page
	/// </summary>
	public Page NextPage {
		get { return page_next; }
		set { page_next = value; }
	}

	/// <summary>
	/// [UTILITY] Check if page may have an error that blocks the current work
	/// </summary>
	/// <returns>false if always has no error (default)</returns>
	public virtual bool Failed {
		// The setter drops the value. A page that reports failures must override both accessors.
		get { return false; }
		set {}
	}

	/// <summary>
	/// [UTILITY] Check if the page has the left sidebar
	/// </summary>
	/// <returns>false if the page has not sidebar (default)</returns>
	protected virtual bool HasSidebar() { return false; }

	/// <summary>
	/// [UTILITY] Check if the page has the "Back" button
	/// </summary>
	/// <returns>false if the page has not occur (default)</returns>
	public bool HasBackButton {
		get { return (_button_mask &  BUTTON_BACK) != 0; }
	}

	/// <summary>
	/// [UTILITY] Check if the page has the "Next" button
	/// </summary>
	/// <returns>true if the page has occur (default)</returns>
	public bool HasNextButton {
		get { return (_button_mask & BUTTON_NEXT) != 0; }
	}

	/// <summary>
	/// [UTILITY] Check if the page has the "Cancel" button
	/// </summary>
	/// <returns>true if the page has occur (default)</returns>
	public bool HasCancelButton {
		get { return (_button_mask & BUTTON_CANCEL) != 0; }
	}

	/// <summary>
	/// [UTILITY] Check if the page has the "Finish" button
	/// </summary>
	/// <returns>false if the page has not occur (default)</returns>
	public bool HasFinishButton {
		get { return (_button_mask & BUTTON_FINISH) != 0; }
	}

	/// <summary>
	/// Image load errors are swallowed and leave no background. The titlebar image is only loaded
	/// when there is no sidebar, and labelSidebar is only added to Controls when HasSidebar is
	/// true.
	/// </summary>
	void InitializeComponent() {
		this.TabStop = false;

		// setup a form caption
		labelCaption = new Label();
		labelCaption.Dock = DockStyle.Top;
		labelCaption.Font = new Font("Tahoma", 10.0f, FontStyle.Bold);
		labelCaption.Name = "labelCaption";
		labelCaption.Size = new Size(labelCaption.Size.Width, CAPTION_HEIGHT);
		labelCaption.TextAlign = ContentAlignment.MiddleLeft;
		labelCaption.Padding = new Padding(4);

		// set a caption background image
		if(!HasSidebar()) {
			try {
				string imagepath = Helper.GetExeDir() + "\\" + TITLEBAR_IMAGE;
				labelCaption.BackgroundImage = new Bitmap(imagepath);
				labelCaption.BackgroundImageLayout = ImageLayout.Stretch;
			} catch {
				labelCaption.BackgroundImage = null;
			}
		}

		// setup region of the image on the left side
		labelSidebar = new Label();
		labelSidebar.Dock = DockStyle.Left;
		labelSidebar.Name = "labelSidebar";
		labelSidebar.Size = new Size(SIDEBAR_IMAGE_WIDTH, SIDEBAR_IMAGE_HEIGHT);

		// set an image on the sidebar
		if(HasSidebar()) {
			try {
				string imagepath = Helper.GetExeDir() + "\\" + SIDEBAR_IMAGE;
				labelSidebar.BackgroundImage = new Bitmap(imagepath);
				labelSidebar.BackgroundImageLayout = ImageLayout.Stretch;
			} catch {
				labelSidebar.BackgroundImage = null;
			}
		}

		// bind labels
		this.Controls.Add(labelCaption);
		if(HasSidebar()) this.Controls.Add(labelSidebar);

		// override default fonts
		this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);

		Caption = "";
	}

	/// <summary>
	/// Check if "Back" can be pressed
	/// </summary>
	/// <returns>true if it can be pressed (default false)</returns>
	public virtual bool CanBack() { return false; }

	/// <summary>
	/// Check if "Next" can be pressed
	/// </summary>
	/// <returns>true if it can be pressed (default false)</returns>
	public virtual bool CanNext() { return false; }

	/// <summary>
	/// Check if "Cancel" can be pressed
	/// </summary>
	/// <returns>true if it can be pressed (default true)</returns>
	public virtual bool CanCancel() { return true; }

	/// <summary>
	/// Check if "Finish" can be pressed
	/// </summary>
	/// <returns>true if it can be pressed (default false)</returns>
	public virtual bool CanFinish() { return false; }

	/// <summary>
	/// Update page's data properties when reloaded
	/// </summary>
	public virtual void UpdateData() {}

	/// <summary>
	/// Validate the current status of the page (like CanNext() and such)
	/// </summary>
	protected virtual void ValidateState() {}

	/// <summary>
	/// Notify the page has switched in
	/// </summary>
	public virtual void OnEnterPage() {}

	/// <summary>
	/// Notify the page has switched out
	/// </summary>
	public virtual void OnLeavePage() {}

	/// <summary>
	/// Pause the work of the page
	/// </summary>
	public virtual void Pause() {}

	/// <summary>
	/// Resume the work of the page
	/// </summary>
	public virtual void Resume() {}

	/// <summary>
	/// Callback event handler
	/// </summary>
	public event PageEventHandler Updated = null;

	/// <summary>
	/// Notify the page has been updated (ex - to update UI controls)
	/// </summary>
	protected void NotifyUpdated() {
		NotifyUpdated(Action.None);
	}
	protected void NotifyUpdated(Action a) {
		// Handlers run synchronously before this returns. With no subscriber the call does
		// nothing.
		if(Updated != null)	Updated(this, a);
	}

	public virtual bool ClickBack() { return true; }
	public virtual bool ClickNext() { return true; }
	public virtual bool ClickCancel() { return true; }
	public virtual bool ClickFinish() { return true; }

	public Size PageSize {
		get { return page_size; }
		set {
			page_size = value;
			// Setting Size raises OnResize when the size changes. The resize helpers measure
			// against PageSize rather than ClientSize.
			Size = page_size;
		}
	}

	protected override void OnResize(EventArgs args) {
		base.OnResize(args);
		labelCaption.Location = new Point(0, 0);
		ResizeFitHorz(labelCaption, this, 0);
		// Reapplied after the width fit so the caption height stays CAPTION_HEIGHT.
		labelCaption.Size = new Size(labelCaption.Size.Width, CAPTION_HEIGHT);
	}

	public static void ResizeFitHorz(Control control, Control container) {
		// Uses the current X as padding so both margins match. X 8 on a 500-wide page gives a
		// width of 484.
		ResizeFitHorz(control, container, control.Location.X);
	}

	public static void ResizeFitHorz(Control control, Control container, int padding) {
		// PageSize is 0 by 0 until it is set, so a fit made before then computes from zero width.
		if(container is Page) control.Size = new Size(((Page)container).PageSize.Width - padding * 2, control.Size.Height);
		else control.Size = new Size(container.ClientSize.Width - padding * 2, control.Size.Height);
	}

	public static void ResizeFitRight(Control control, Control container, int padding) {
		// Stretches from the current X to the right edge, less padding. X 168, width 500 and
		// padding 8 give 324.
		if(container is Page) control.Size = new Size(((Page)container).PageSize.Width - control.Location.X - padding, control.Size.Height);
		else control.Size = new Size(container.ClientSize.Width - control.Location.X - padding, control.Size.Height);
	}
}
