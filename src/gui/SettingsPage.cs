/*
 * Wizard page where the user either creates a new web album (title, description, public or
 * unlisted) or adds photos to an existing one picked from a list. The album list is fetched
 * through app_conf.gdata the first time the add option is chosen, then cached in albums. Its order
 * matches the combo box items, so SelectedIndex can index it. Text edits and option switches call
 * ValidateState, which notifies the wizard to re-check CanNext. ClickNext then copies the chosen
 * settings into app_conf, where the upload page reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal class SettingsPage : Page {
  /// <summary>
  /// Used by both the public radio button and labelVisibility, so an existing album's access shows
  /// in the same colour as the matching option.
  /// </summary>
  static readonly Color COLOR_PUBLIC = System.Drawing.Color.DarkGreen;
  static readonly Color COLOR_UNLISTED = System.Drawing.Color.Brown;
  private System.Windows.Forms.GroupBox groupBoxWebAlbum;
  private System.Windows.Forms.RadioButton radioButtonCreate;
  private System.Windows.Forms.RadioButton radioButtonAdd;
  private System.Windows.Forms.Label labelAlbumTitle;
  private System.Windows.Forms.Label labelAlbumInfo;
  private System.Windows.Forms.TextBox textBoxAlbumTitle;
  private System.Windows.Forms.ComboBox comboBoxAlbumTitle;
  private System.Windows.Forms.Label labelAlbumDesc;
  private System.Windows.Forms.TextBox textBoxAlbumDesc;
  private System.Windows.Forms.GroupBox groupBoxVisibility;
  private System.Windows.Forms.RadioButton radioButtonPublic;
  private System.Windows.Forms.RadioButton radioButtonUnlisted;
  private System.Windows.Forms.Label labelVisibility;
  private System.Windows.Forms.Label labelInfo;

  /// <summary>
  /// Stays null until the first fetch. Its items are added to the combo box in the same order, so
  /// both share indexes.
  /// </summary>
  List<GDataHelper.Album> albums = null;

  /// <summary>
  /// ValidateState runs after the controls exist, so the first Next state reflects the empty title.
  /// </summary>
  public SettingsPage() : base() {
    _button_mask = BUTTON_NEXT | BUTTON_CANCEL;
    InitializeComponent();
    ValidateState();
  }

  private void InitializeComponent() {
    this.SuspendLayout();

    this.Caption = L10N.Get("SETTING_TITLE");

    //
    // groupBoxWebAlbum
    //
    this.groupBoxWebAlbum = new System.Windows.Forms.GroupBox();
    this.radioButtonCreate = new System.Windows.Forms.RadioButton();
    this.radioButtonAdd = new System.Windows.Forms.RadioButton();
    this.labelAlbumTitle = new System.Windows.Forms.Label();
    this.labelAlbumInfo = new System.Windows.Forms.Label();
    this.textBoxAlbumTitle = new System.Windows.Forms.TextBox();
    this.comboBoxAlbumTitle = new System.Windows.Forms.ComboBox();
    this.labelAlbumDesc = new System.Windows.Forms.Label();
    this.textBoxAlbumDesc = new System.Windows.Forms.TextBox();
    //
    // groupBoxVisibility
    //
    this.groupBoxVisibility = new System.Windows.Forms.GroupBox();
    this.radioButtonPublic = new System.Windows.Forms.RadioButton();
    this.radioButtonUnlisted = new System.Windows.Forms.RadioButton();
    this.labelVisibility = new System.Windows.Forms.Label();
    //
    // labelInfo
    //
    this.labelInfo = new System.Windows.Forms.Label();

    //
    // SettingsPage
    //
    int top = 64;
    Font font_bold = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
    this.Controls.Add(this.groupBoxVisibility);
    this.Controls.Add(this.groupBoxWebAlbum);
    this.Controls.Add(this.labelInfo);
    //
    // groupBoxWebAlbum
    //
    this.groupBoxWebAlbum.Location = new System.Drawing.Point(8, top);
    this.groupBoxWebAlbum.Name = "groupBoxWebAlbum";
    this.groupBoxWebAlbum.Size = new System.Drawing.Size(408, 172);
    this.groupBoxWebAlbum.Font = font_bold;
    this.groupBoxWebAlbum.TabStop = false;
    this.groupBoxWebAlbum.Text = L10N.Get("SETTING_WEB_ALBUM");
    this.groupBoxWebAlbum.Controls.Add(this.radioButtonCreate);
    this.groupBoxWebAlbum.Controls.Add(this.radioButtonAdd);
    this.groupBoxWebAlbum.Controls.Add(this.textBoxAlbumTitle);
    this.groupBoxWebAlbum.Controls.Add(this.comboBoxAlbumTitle);
    this.groupBoxWebAlbum.Controls.Add(this.labelAlbumTitle);
    this.groupBoxWebAlbum.Controls.Add(this.labelAlbumInfo);
    this.groupBoxWebAlbum.Controls.Add(this.labelAlbumDesc);
    this.groupBoxWebAlbum.Controls.Add(this.textBoxAlbumDesc);
    foreach (Control c in groupBoxWebAlbum.Controls) {
      c.Font = this.Font;
    }
    //
    // radioButtonCreate
    //
    this.radioButtonCreate.Checked = true;
    this.radioButtonCreate.Location = new System.Drawing.Point(10, 19);
    this.radioButtonCreate.Name = "radioButtonCreate";
    this.radioButtonCreate.Size = new System.Drawing.Size(384, 16);
    this.radioButtonCreate.TabIndex = 0;
    this.radioButtonCreate.TabStop = true;
    this.radioButtonCreate.Text = L10N.Get("SETTING_CREATE_ALBUM");
    this.radioButtonCreate.CheckedChanged += new System.EventHandler(this.radioButtonWebAlbum_CheckedChanged);
    //
    // radioButtonAdd
    //
    this.radioButtonAdd.Location = new System.Drawing.Point(10, 37);
    this.radioButtonAdd.Name = "radioButtonAdd";
    this.radioButtonAdd.Size = new System.Drawing.Size(384, 16);
    this.radioButtonAdd.TabIndex = 0;
    this.radioButtonCreate.TabStop = true;
    this.radioButtonAdd.Text = L10N.Get("SETTING_ADD_TO_ALBUM");

    //
    // labelAlbumTitle
    // 
    this.labelAlbumTitle.Location = new System.Drawing.Point(8, 56);
    this.labelAlbumTitle.Name = "labelAlbumTitle";
    this.labelAlbumTitle.Size = new System.Drawing.Size(320, 16);
    this.labelAlbumTitle.Text = L10N.Get("SETTING_ALBUM_TITLE");
    this.labelAlbumTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

    //
    // labelAlbumInfo
    // 
    this.labelAlbumInfo.Location = new System.Drawing.Point(8, 56);
    this.labelAlbumInfo.Name = "labelAlbumInfo";
    this.labelAlbumInfo.Size = new System.Drawing.Size(320, 16);
    this.labelAlbumInfo.Text = "";
    this.labelAlbumInfo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    this.labelAlbumInfo.ForeColor = System.Drawing.Color.DarkBlue;

    //
    // textBoxAlbumTitle
    // 
    this.textBoxAlbumTitle.Location = new System.Drawing.Point(8, 74);
    this.textBoxAlbumTitle.Name = "textBoxAlbumTitle";
    this.textBoxAlbumTitle.Size = new System.Drawing.Size(392, 21);
    this.textBoxAlbumTitle.TabIndex = 1;
    this.textBoxAlbumTitle.Text = "";
    this.textBoxAlbumTitle.ImeMode = System.Windows.Forms.ImeMode.On;
    this.textBoxAlbumTitle.TextChanged += new System.EventHandler(this.textBoxAlbumTitle_TextChanged);
    //
    // comboBoxAlbumTitle
    // 
    this.comboBoxAlbumTitle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
    this.comboBoxAlbumTitle.Location = new System.Drawing.Point(textBoxAlbumTitle.Location.X, textBoxAlbumTitle.Location.Y);
    this.comboBoxAlbumTitle.Name = "comboBoxAlbumTitle";
    this.comboBoxAlbumTitle.Size = new System.Drawing.Size(208, 21);
    this.comboBoxAlbumTitle.TabIndex = 1;
    this.comboBoxAlbumTitle.Visible = false;
    this.comboBoxAlbumTitle.SelectedIndexChanged += new System.EventHandler(this.comboBoxAlbumTitle_SelectedIndexChanged);

    //
    // labelAlbumDesc
    // 
    this.labelAlbumDesc.Location = new System.Drawing.Point(8, textBoxAlbumTitle.Location.Y + textBoxAlbumTitle.Size.Height + 4);
    this.labelAlbumDesc.Name = "labelAlbumDesc";
    this.labelAlbumDesc.Size = new System.Drawing.Size(320, 16);
    this.labelAlbumDesc.Text = L10N.Get("SETTING_ALBUM_DESC");
    this.labelAlbumDesc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
    //
    // textBoxAlbumDesc
    // 
    this.textBoxAlbumDesc.Location = new System.Drawing.Point(8, labelAlbumDesc.Location.Y + labelAlbumDesc.Size.Height + 2);
    this.textBoxAlbumDesc.Name = "textBoxAlbumDesc";
    this.textBoxAlbumDesc.Size = new System.Drawing.Size(392, 48);
    this.textBoxAlbumDesc.Multiline = true;
    this.textBoxAlbumDesc.ScrollBars = ScrollBars.Vertical;
    this.textBoxAlbumDesc.TabIndex = 1;
    this.textBoxAlbumDesc.TabStop = true;
    this.textBoxAlbumDesc.Text = "";
    this.textBoxAlbumDesc.ImeMode = System.Windows.Forms.ImeMode.On;
    this.textBoxAlbumDesc.AcceptsReturn = true;

    //
    // groupBoxVisibility
    //
    this.groupBoxVisibility.Controls.Add(this.labelVisibility);
    this.groupBoxVisibility.Controls.Add(this.radioButtonUnlisted);
    this.groupBoxVisibility.Controls.Add(this.radioButtonPublic);
    this.groupBoxVisibility.Location = new System.Drawing.Point(8, groupBoxWebAlbum.Location.Y + groupBoxWebAlbum.Size.Height + 4);
    this.groupBoxVisibility.Font = font_bold;
    this.groupBoxVisibility.Name = "groupBoxVisibility";
    this.groupBoxVisibility.Size = new System.Drawing.Size(408, 60);
    this.groupBoxVisibility.TabStop = false;
    this.groupBoxVisibility.Text = L10N.Get("SETTING_VISIBILITY");
    foreach (Control c in groupBoxVisibility.Controls) {
      c.Font = this.Font;
    }

    //
    // radioButtonPublic
    //
    this.radioButtonPublic.Checked = true;
    this.radioButtonPublic.Location = new System.Drawing.Point(10, 18);
    this.radioButtonPublic.Name = "radioButtonPublic";
    this.radioButtonPublic.Size = new System.Drawing.Size(382, 16);
    this.radioButtonPublic.TabIndex = 0;
    this.radioButtonPublic.TabStop = true;
    this.radioButtonPublic.Text = L10N.Get("SETTING_PUBLIC_LABEL");
    this.radioButtonPublic.ForeColor = COLOR_PUBLIC;
    //
    // radioButtonUnlisted
    //
    this.radioButtonUnlisted.Location = new System.Drawing.Point(10, 36);
    this.radioButtonUnlisted.Name = "radioButtonUnlisted";
    this.radioButtonUnlisted.Size = new System.Drawing.Size(382, 16);
    this.radioButtonUnlisted.TabIndex = 1;
    this.radioButtonUnlisted.TabStop = true;
    this.radioButtonUnlisted.Text = L10N.Get("SETTING_UNLISTED_LABEL");
    this.radioButtonUnlisted.ForeColor = COLOR_UNLISTED;
    //
    // labelVisibility
    // 
    this.labelVisibility.Location = new System.Drawing.Point(10, 18);
    this.labelVisibility.Name = "labelVisibility";
    this.labelVisibility.Size = new System.Drawing.Size(320, 16);
    this.labelVisibility.Text = L10N.Get("SETTING_PUBLIC_DESC");
    this.labelVisibility.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
    this.labelVisibility.ForeColor = COLOR_PUBLIC;
    this.labelVisibility.Visible = false;

    //
    // labelInfo
    //
    this.labelInfo.AutoSize = false;
    this.labelInfo.Location = new System.Drawing.Point(groupBoxVisibility.Location.X, groupBoxVisibility.Location.Y + groupBoxVisibility.Size.Height);
    this.labelInfo.Name = "labelInfo";
    this.labelInfo.Size = new System.Drawing.Size(64, 32);
    this.labelInfo.TabStop = false;
    this.labelInfo.ForeColor = System.Drawing.Color.DarkBlue;
    this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

    this.ResumeLayout(false);
  }

  /// <summary>
  /// Stretches each control to its container's width. The title label keeps its natural width, so
  /// the right-aligned info label placed at the same spot stays readable.
  /// </summary>
  protected override void OnResize(System.EventArgs args) {
    base.OnResize(args);
    ResizeFitHorz(groupBoxWebAlbum, this);
    ResizeFitHorz(groupBoxVisibility, this);
    ResizeFitHorz(radioButtonCreate, groupBoxWebAlbum);
    ResizeFitHorz(radioButtonAdd, groupBoxWebAlbum);
    ResizeFitHorz(labelAlbumInfo, groupBoxWebAlbum);
    ResizeFitHorz(textBoxAlbumTitle, groupBoxWebAlbum);
    ResizeFitHorz(comboBoxAlbumTitle, groupBoxWebAlbum);
    ResizeFitHorz(labelAlbumDesc, groupBoxWebAlbum);
    ResizeFitHorz(textBoxAlbumDesc, groupBoxWebAlbum);
    ResizeFitHorz(radioButtonPublic, groupBoxVisibility);
    ResizeFitHorz(radioButtonUnlisted, groupBoxVisibility);
    ResizeFitHorz(labelVisibility, groupBoxVisibility);
    labelAlbumTitle.Size = labelAlbumTitle.PreferredSize;
    // labelInfo takes all page height left below the visibility box. For example, the box sits at
    // y=240 (64+172+4) with height 60, so a page height of 400 leaves 100 pixels.
    int height = this.page_size.Height - groupBoxVisibility.Location.Y - groupBoxVisibility.Size.Height;
    labelInfo.Size = new System.Drawing.Size(64, height);
    ResizeFitRight(labelInfo, this, 8);
  }

  protected override void ValidateState() {
    base.ValidateState();
    NotifyUpdated();
  }

  public override bool CanNext() {
    // Next is allowed only when the active input has text: the title box when creating, the combo
    // selection when adding.
    if (radioButtonCreate.Checked) {
      if (textBoxAlbumTitle.Text != null && textBoxAlbumTitle.Text != "")
        return true;
    } else {
      if (comboBoxAlbumTitle.Text != null && comboBoxAlbumTitle.Text != "")
        return true;
    }
    return false;
  }

  public override void OnEnterPage() {
    if (app_conf != null) {
      textBoxAlbumTitle.Text = app_conf.upload_album_title;
      // The resize note appears only for a positive max_size, which is passed as both format
      // arguments.
      if (app_conf.max_size > 0)
        labelInfo.Text = string.Format(L10N.Get("SETTING_RESIZE_INFO"), app_conf.max_size, app_conf.max_size);
    }
  }

  public override bool ClickNext() {
    if (radioButtonCreate.Checked) {
      app_conf.upload_album_title = textBoxAlbumTitle.Text;
      app_conf.upload_album_desc = textBoxAlbumDesc.Text;
      app_conf.create_new_album = true;
      // The unlisted option is stored as the access string "private".
      app_conf.new_album_access = radioButtonPublic.Checked ? "public" : "private";
    } else {
      // SelectedIndex indexes albums directly because the combo items were filled from that list
      // in order.
      GDataHelper.Album album = albums[comboBoxAlbumTitle.SelectedIndex];
      app_conf.upload_album_title = album.title;
      app_conf.upload_album_desc = album.desc;
      app_conf.upload_album_name = album.name;
      app_conf.create_new_album = false;
    }
    return true;
  }

  private void radioButtonWebAlbum_CheckedChanged(object sender, System.EventArgs e) {
    bool create = radioButtonCreate.Checked;
    
    // The typed description is saved before an existing album's text replaces it, and restored
    // when switching back to create.
    if (create) {
      // Create a new album
      textBoxAlbumDesc.Text = app_conf.upload_album_desc;
      textBoxAlbumDesc.ReadOnly = false;
    } else {
      // Add to an existing album
      app_conf.upload_album_desc = textBoxAlbumDesc.Text;
      textBoxAlbumDesc.ReadOnly = true;
    }
    // The list is fetched only once and later switches reuse albums. A list already held in
    // app_conf.albums skips the download.
    if (!create && albums == null) {
      // Get the album list
      labelAlbumInfo.Visible = true;
      labelAlbumInfo.Text = L10N.Get("SETTING_DOWNLOAD_ALBUM_LIST");
      // Refresh repaints the label now, because the fetch below blocks the UI thread.
      labelAlbumInfo.Refresh();
      Cursor.Current = Cursors.WaitCursor;
      
      try {
        app_conf.gdata.GenerateAuthToken();
        if (app_conf.albums != null) albums = app_conf.albums;
        else albums = app_conf.gdata.GetAlbumList();
      } catch (Exception excp) {
        // Errors are only logged. albums stays null, and the branch below reports that.
        Console.Error.WriteLine(excp);
      }
      labelAlbumInfo.Text = "";
      if (albums != null) {
        comboBoxAlbumTitle.Items.Clear();
        foreach (GDataHelper.Album album in albums) {
          comboBoxAlbumTitle.Items.Add(album);
        }
        if (comboBoxAlbumTitle.Items.Count > 0)
          comboBoxAlbumTitle.SelectedIndex = 0;
      } else {
        MessageBox.Show(this, L10N.Get("ERROR_GET_ALBUM_LIST"), L10N.Get("APP_NAME"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Setting create re-enters this handler with create true, which restores the create-mode
        // controls. The return skips the updates below.
        radioButtonCreate.Checked = true;
        return;
      }
    }
    textBoxAlbumTitle.Visible = create;
    comboBoxAlbumTitle.Visible = !create;
    radioButtonPublic.Visible = create;
    radioButtonUnlisted.Visible = create;
    labelVisibility.Visible = !create;
    labelAlbumInfo.Visible = !create;
    ValidateState();
  }

  private void textBoxAlbumTitle_TextChanged(object sender, System.EventArgs e) {
    ValidateState();
  }

  private void comboBoxAlbumTitle_SelectedIndexChanged(object sender, System.EventArgs e) {
    int index = comboBoxAlbumTitle.SelectedIndex;
    GDataHelper.Album album = albums[index];
    if (album != null) {
      // Access 0 shows as public; any other value shows as unlisted.
      labelVisibility.Text = album.access == 0 ? L10N.Get("SETTING_PUBLIC_DESC") : L10N.Get("SETTING_UNLISTED_DESC");
      labelVisibility.ForeColor = album.access == 0 ? COLOR_PUBLIC : COLOR_UNLISTED;
      labelAlbumInfo.Text = string.Format(L10N.Get("SETTING_ALBUM_INFO"), album.numphotos, album.numphotos == 1 ? L10N.Get("WORD_PHOTO") : L10N.Get("WORD_PHOTOS"));
      textBoxAlbumDesc.Text = album.desc;
    }
  }
}
