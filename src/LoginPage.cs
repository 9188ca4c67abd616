/*
 * A wizard page that collects a username and password and authenticates through app_conf.gdata.
 * Text edits call ValidateState, which raises Updated so the host can refresh its buttons from
 * CanNext. Login marks the page busy, shows an error dialog on failure, reloads the album list,
 * and on success raises GoNext and then saves or removes stored credentials according to the
 * checkbox.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

class LoginPage : Page {
	// controls
	private Label labelInfo;
	private Label labelCaution;
	private Label labelUsername;
	private Label labelPassword;
	private TextBox textBoxUsername;
	private TextBox textBoxPassword;
	private Button buttonLogin;
	private CheckBox checkBoxRemember;

	// is authenticating
	private bool is_busy = false;

	public LoginPage() {
		_button_mask = BUTTON_NEXT | BUTTON_CANCEL;
		InitializeComponent();
		ValidateState();
	}

	void InitializeComponent() {
		this.SuspendLayout();

		Caption = L10N.Get("LOGIN_TITLE");

		// make labels
		labelInfo = new Label();
		labelCaution = new Label();
		labelUsername = new Label();
		labelPassword = new Label();
		textBoxUsername = new TextBox();
		textBoxPassword = new TextBox();
		buttonLogin = new Button();
		checkBoxRemember = new CheckBox();

		// bind controls
		this.Controls.Add(labelInfo);
		this.Controls.Add(labelCaution);
		this.Controls.Add(labelUsername);
		this.Controls.Add(textBoxUsername);
		this.Controls.Add(labelPassword);
		this.Controls.Add(textBoxPassword);
		this.Controls.Add(buttonLogin);
		this.Controls.Add(checkBoxRemember);

		// base position
		int pos_y = CAPTION_HEIGHT + 4;
		int pos_x = (HasSidebar()) ? SIDEBAR_IMAGE_WIDTH : 0;

		// information label
		labelInfo.Location = new Point(pos_x + 8, pos_y);
		labelInfo.Name = "labelInfo";
		labelInfo.Size = new Size(64, 40);
		labelInfo.TabStop = false;
		labelInfo.Text = L10N.Get("LOGIN_INFO");
		labelInfo.TextAlign = ContentAlignment.MiddleLeft;

		// caution label
		labelCaution.Location = new Point(pos_x + 8, pos_y);
		labelCaution.Name = "labelCaution";
		labelCaution.Size = new Size(64, 64);
		labelCaution.TabStop = false;
		labelCaution.Text = L10N.Get("LOGIN_CAUTION");
		labelCaution.BackgroundImage = SystemIcons.Warning.ToBitmap();
		labelCaution.BackgroundImageLayout = ImageLayout.None;
		labelCaution.Padding = new Padding(labelCaution.BackgroundImage.Width + 4, 0, 0, 0);
		labelCaution.ForeColor = Color.DarkRed;
		labelCaution.TextAlign = ContentAlignment.TopLeft;
		labelCaution.Font = new Font(this.Font.Name, 8.0f);

		// username label
		labelUsername.AutoSize = true;
		labelUsername.Location = new Point(pos_x + 16, pos_y + labelInfo.Size.Height + 24);
		labelUsername.Name = "labelUsername";
		labelUsername.Size = new Size(72, 16);
		labelUsername.TabStop = false;
		labelUsername.Text = L10N.Get("LOGIN_USERNAME_LABEL");
		labelUsername.TextAlign = ContentAlignment.MiddleRight;

		// password label
		labelPassword.AutoSize = true;
		labelPassword.Location = new Point(labelUsername.Location.X, labelUsername.Location.Y + 24);
		labelPassword.Name = "labelPassword";
		labelPassword.Size = new Size(labelUsername.Size.Width, labelUsername.Size.Height);
		labelUsername.TabStop = false;
		labelPassword.Text = L10N.Get("LOGIN_PASSWORD_LABEL");
		labelPassword.TextAlign = ContentAlignment.MiddleRight;

		// username textbox
		textBoxUsername.Location = new Point(labelUsername.Location.X + labelUsername.Size.Width + 10, labelUsername.Location.Y);
		textBoxUsername.Name = "textBoxUsername";
		textBoxUsername.Size = new Size(144, 21);
		textBoxUsername.TabIndex = 1;
		textBoxUsername.Text = "";
		textBoxUsername.TextChanged += new System.EventHandler(this.login_TextChanged);

		// password textbox
		textBoxPassword.Location = new Point(textBoxUsername.Location.X, labelPassword.Location.Y);
		textBoxPassword.Name = "textBoxPassword";
		textBoxPassword.PasswordChar = '*';
		textBoxPassword.Size = new Size(textBoxUsername.Size.Width, textBoxUsername.Size.Height);
		textBoxPassword.TabIndex = 2;
		textBoxPassword.Text = "";
		textBoxPassword.TextChanged += new System.EventHandler(this.login_TextChanged);

		// remember checkbox
		checkBoxRemember.AutoSize = false;
		checkBoxRemember.Location = new Point(textBoxPassword.Location.X, textBoxPassword.Location.Y + textBoxPassword.Size.Height + 4);
		checkBoxRemember.Name = "checkBoxRemember";
		checkBoxRemember.Size = new Size(205, 32);
		checkBoxRemember.TabIndex = 3;
		checkBoxRemember.Text = L10N.Get("LOGIN_REMEMBER");
		checkBoxRemember.UseVisualStyleBackColor = true;

		// login button
		buttonLogin.Size = new Size(107, 22);
		buttonLogin.Location = new Point(textBoxPassword.Location.X + textBoxPassword.Size.Width - buttonLogin.Size.Width, checkBoxRemember.Location.Y + checkBoxRemember.Size.Height + 4);
		buttonLogin.Name = "buttonLogin";
		buttonLogin.TabIndex = 4;
		buttonLogin.Text = L10N.Get("LOGIN_BUTTON_LOGIN");
		buttonLogin.Enabled = false;
		buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);

		this.ResumeLayout(false);
	}

	protected override void OnResize(EventArgs args) {
		base.OnResize(args);
		ResizeFitRight(labelInfo, this, 8);
		ResizeFitRight(labelCaution, this, 8);
		ResizeFitRight(checkBoxRemember, this, 8);
		// Pins the caution label to the page bottom: with a PageSize height of 300 and a label
		// height of 64, Y becomes 300 - 64 - 4 = 232.
		labelCaution.Location = new Point(labelCaution.Location.X, PageSize.Height - labelCaution.Size.Height - 4);
	}

	/// <summary>
	/// Update page's data properties when reloaded
	/// </summary>
	public override void UpdateData() {
		if(app_conf.gdata != null) {
			textBoxUsername.Text = app_conf.gdata.Username;
			textBoxPassword.Text = app_conf.gdata.Password;
			// Remember is shown checked only when stored registry credentials are non-empty.
			checkBoxRemember.Checked = app_conf.reg_auth != "";
		}
	}

	/// <summary>
	/// [OVERRIDE] Validate the current status of the page (like CanNext() and such)
	/// </summary>
	protected override void ValidateState() {
		base.ValidateState();
		NotifyUpdated();
	}

	public override bool CanNext() {
		// Next needs both fields filled, a following page set, and no login in progress.
		return textBoxUsername.Text != "" && textBoxPassword.Text != "" && NextPage != null && !is_busy;
	}

	protected override bool HasSidebar() { return true; }

	public bool Login() {
		// set the cursor as wait cursor
		Cursor.Current = Cursors.WaitCursor;

		// lock buttons
		bool enabled = buttonLogin.Enabled;
		// While is_busy is true, CanNext returns false, so the host disables Next during
		// authentication.
		is_busy = true;
		buttonLogin.Enabled = false;
		NotifyUpdated();

		app_conf.gdata.SetCredentials(textBoxUsername.Text, textBoxPassword.Text);

		string title = L10N.Get("APP_NAME");
		string errmsg = "";
		bool success = false;

		// try to login
		try {
			if(!(success = app_conf.gdata.GenerateAuthToken())) errmsg = L10N.Get("ERROR_LOGIN");
		} catch(System.Net.WebException e) {
			errmsg = L10N.Get("ERROR_LOGIN");
			// A WebException without a response means no server reply, so the network-settings
			// message replaces the generic login error.
			if(e.Response == null) errmsg = L10N.Get("ERROR_NETWORK_SETTINGS");
		} catch {
			errmsg = string.Format(L10N.Get("ERROR_EXEC"), title);
		}

		// show errors
		if(errmsg != "") MessageBox.Show(this, errmsg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

		// reload albums
		app_conf.albums = app_conf.gdata.GetAlbumList();

		// unlock buttons
		is_busy = false;
		// Restores the enabled state captured before locking.
		buttonLogin.Enabled = enabled;
		NotifyUpdated();

		// next step
		if(success) {
			NotifyUpdated(Action.GoNext);

			// write data as default if checked
			if(checkBoxRemember.Checked)
				app_conf.WriteAuthRegistry();
			else
				app_conf.RemoveAuthRegistry();
		}

		return success;
	}

	public override bool ClickNext() {
		return Login();
	}

	private void login_TextChanged(object sender, EventArgs e) {
		ValidateState();
		buttonLogin.Enabled = CanNext();
	}

	private void buttonLogin_Click(object sender, EventArgs e) {
		Login();
	}

	private void login_KeyPress(object sender, KeyPressEventArgs e) {
		Console.WriteLine(e.KeyChar);
	}
}
