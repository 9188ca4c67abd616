/*
 * Runs a wizard that uploads the photos listed in an input file. Main removes the optional -v and
 * -l flags and builds the shared AppConfig, which loads any saved credentials from the current
 * user's registry and fills L10N.Dict with English defaults; L10N.Load then runs after those
 * defaults are in place. MainProc parses the upload list and runs MainForm, which steps through
 * the login, settings, upload and finish pages. Every page receives the same AppConfig and reports
 * changes through its Updated event. After the form closes, files queued in del_files are deleted,
 * and AppConfig.return_code becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Resources;
using System.Security.Cryptography;
using Microsoft.Win32;
using Path = System.IO.Path;
using Google.GData.Client;


// Main
//   MainForm
//     Page (LoginPage, SettingsPage, UploadPage, FinishPage)
    
    
/////////////////////////////////////////////////////////////////////////////
//
// PicasaWebUploader
//

class PicasaWebUploader {
    /// <summary>
    /// Set once in Main and then read by MainForm and every page; null until Main runs.
    /// </summary>
    private static AppConfig app_conf = null;

    public static AppConfig AppConfig {
        get { return app_conf; }
    }

    public static int Main(string[] args) {
        string[] new_args = null;
        string lang_name = null;

        int argc = 0;
        bool verbose = false;
        // -v is recognized only as the first argument and -l only after it, with -l taking the
        // next argument as the language name. For example, "-v -l ja in out" gives argc 3, and "-l
        // ja in out" gives argc 2.
        if (args.Length > 1 && args[0] == "-v") {
            verbose = true;
            argc ++;
        }
        
        if (args.Length > 1 + argc && args[argc] == "-l") {
            lang_name = args[argc + 1];
            argc += 2;
        }

        // Only the arguments left after the flags are passed on, and MainProc requires exactly two
        // of them.
        new_args = new string[args.Length - argc];
        Array.Copy(args, argc, new_args, 0, new_args.Length);

        // Any exception from building the config, loading strings or running the wizard shows a
        // generic error and makes Main return -1.
        try {
            app_conf = new AppConfig(); // load credential

            // load strings
            L10N.Load(Path.Combine(Helper.GetExeDir(), "Strings.ini"), lang_name);

            app_conf.verbose = verbose;

            return MainProc(new_args);

        } catch (Exception e) {
            string s = String.Format(L10N.Get("ERROR_EXEC"), L10N.Get("APP_NAME"));
            MessageBox.Show(s, L10N.Get("APP_NAME"));
            Console.Error.WriteLine(e);
        }

        return -1;
    }

    public static int MainProc(string[] args) {
        if (args.Length != 2) {
            MessageBox.Show(L10N.Get("ERROR_ARGUMENTS"), L10N.Get("APP_NAME"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Console.Error.WriteLine("Usage: {0} <input-file> <output-file>",
                Helper.GetExeName());
            return -1;
        }
        
        app_conf.input_file = args[0];
        app_conf.output_file = args[1];
        // Fails when parsing throws, or when no titled [section] produced a photo.
        if (!app_conf.LoadUploadList(args[0]) || app_conf.upload_photos.Count == 0) {
            MessageBox.Show(L10N.Get("ERROR_ARGUMENTS"), L10N.Get("APP_NAME"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return -1;
        }
        
        // Blocks until the wizard form has closed.
        Application.Run(new MainForm());
        
        // delete temp file, ignore errors
        for (int i = 0; i < app_conf.del_files.Count; i ++) {
            string del_file = app_conf.del_files[i];
            try {
                File.Delete(del_file);
            } catch {}
        }
        
        if (app_conf.verbose) Console.Error.WriteLine("Return Code: " + AppConfig.return_code);
        return AppConfig.return_code;
    }
}


/// <summary>
/// Mutable state shared by the whole wizard: the GData client and its credentials, the input and
/// output paths, the album and photo settings parsed from the input, the album list, the temp files
/// to delete and the exit code.
/// </summary>
public class AppConfig {
    private const string REG_ROOT = "Software\\DorveTo\\GPS\\WebAlbumTools\\GooglePicasa";
    public const string DEFAULT_FONT = "Tahoma";

    public GDataHelper gdata = null;

    /// <summary>
    /// Holds the raw registry value that credentials were decoded from; it stays empty if nothing
    /// was stored or decoding failed.
    /// </summary>
    public string reg_auth = "";
    /// <summary>
    /// Returned by MainProc as the exit code; OnFormClosing sets it to 1 when the user confirms
    /// cancelling.
    /// </summary>
    public int return_code = 0;
    
    public string input_file = "";          // input
    public string output_file = "";         // output
    /// <summary>
    /// One [section] of the input file: title comes from the section header, and path and summary
    /// come from its options.
    /// </summary>
    public class Photo {
        public string title = "";
        public string path = "";
        public string summary = "";
        public string photo_id = "";
        public int width = 0;
        public int height = 0;
        public uint size = 0;
        public string url = "";
        public string download_url = "";
        public string thumb_url = "";
    }
    public string upload_album_title = "";
    public string upload_album_desc = "";
    public string upload_album_name = "";
    public string new_album_access = "";
    public bool create_new_album = true;
    /// <summary>
    /// Read from maxsize outside any section; it stays 0 if the key is absent.
    /// </summary>
    public int max_size = 0;
    public bool verbose = false;
    
    public List<Photo> upload_photos = new List<Photo>();
    public List<GDataHelper.Album> albums = null;
    public List<string> del_files = new List<string>();
    
    /// <summary>
    /// If the application config has a ClientLoginHandler setting, that value replaces the handler
    /// of the GData request factory. The cast assumes the factory is a GDataGAuthRequestFactory.
    /// </summary>
    public AppConfig() {
        gdata = new GDataHelper("lh2", "YOUR_APPLICATION_NAME");
        string handler = ConfigurationManager.AppSettings["ClientLoginHandler"];
        if (handler != null) ((GDataGAuthRequestFactory)gdata.RequestFactory).Handler = handler;
        ReadAuthRegistry();
        LoadDefaultStrings();
    }
    
    public void ReadAuthRegistry() {
        // Creating the key first ensures that OpenSubKey finds it.
        Registry.CurrentUser.CreateSubKey(REG_ROOT).Close();
        RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_ROOT);
        
        string s = key.GetValue("Auth") as string;
        key.Close();
        if (s == null) return;
        
        // The Auth value holds two whitespace-separated encoded fields, username first and then
        // password. Both must be non-empty.
        String[] a = Regex.Split(s, "\\s+");
        if (a.Length > 1 && a[0] != "" && a[1] != "") {
            // Helper.Decrypt is tried only when Unprotect throws CryptographicException. Any other
            // failure is swallowed, leaving gdata without credentials and reg_auth empty.
            try {
                string gmail, pass;
                try {
                    gmail = Helper.Unprotect(a[0]);
                    pass = Helper.Unprotect(a[1]);
                } catch (CryptographicException) {  // stored by an earlier version
                    gmail = Helper.Decrypt(a[0], "GPS");
                    pass = Helper.Decrypt(a[1], "GPS");
                }
                gdata.SetCredentials(gmail, pass);
                reg_auth = s;
            } catch {}
        }
    }

    /// <summary>
    /// Encodes the current gdata username and password with Helper.Protect and joins them with one
    /// space, the layout ReadAuthRegistry splits. Returns false if the key cannot be opened for
    /// writing or if encoding or writing throws; the key is closed either way.
    /// </summary>
    public bool WriteAuthRegistry() {
        Registry.CurrentUser.CreateSubKey(REG_ROOT).Close();
        RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_ROOT, true);
        if (key == null) return false;
        
        try {
            string gmail = Helper.Protect(gdata.Username);
            string pass = Helper.Protect(gdata.Password);
            key.SetValue("Auth", gmail + " " + pass);
        } catch (Exception e) {
            Console.Error.WriteLine(e);
            return false;
        } finally {
            key.Close();
        }

        return true;
    }
    
    public void RemoveAuthRegistry() {
        // Errors here, including a missing key or a missing Auth value, are ignored.
        RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_ROOT, true);
        try {
            key.DeleteValue("Auth");
        } catch {}
    }

    /// <summary>
    /// Reads a UTF-8, INI-style list. Options before the first [section] set the album title and
    /// maxsize, and each [title] section starts a photo that takes path and summary. Keys are
    /// case-insensitive, and unknown keys are ignored. Returns false on any exception, such as an
    /// unreadable file or a non-numeric maxsize.
    /// </summary>
    public bool LoadUploadList(string conf_file) {
        StreamReader sr = null;
        try {
            sr = new StreamReader(conf_file, Encoding.UTF8);
            
            string line;
            Photo photo = new Photo();
            Regex rex_section = new Regex(@"^\[([^\]]*)\]\s*$");
            Regex rex_option = new Regex(@"^\s*([^=]+)\s*=\s*(.*)\s*$");
            while ((line = sr.ReadLine()) != null) {
                // Everything from the first # to the end of the line is dropped, so a value cannot
                // contain #.
                line = Regex.Replace(line, @"#.*$", "");
                line = Regex.Replace(line, @"\s*$", "");
                
                Match m = rex_section.Match(line);
                if (m.Success) {
                    // Adds the previous photo to the list. An empty header "[]" gives an empty
                    // title, so that section is never added and its options fall into the
                    // album-level branch below.
                    if (photo.title != "") {
                        upload_photos.Add(photo);
                    }

                    photo = new Photo();
                    photo.title = m.Groups[1].Value;
                    continue;
                }

                m = rex_option.Match(line);
                if (!m.Success) continue;

                // The key group also captures the spaces before "=", so they are trimmed here. For
                // example, "Path = C:\a.jpg" yields the key "path" and the value "C:\a.jpg".
                string key = Regex.Replace(m.Groups[1].Value, @"\s*$", "").ToLower();
                string value = m.Groups[2].Value;
                
                if (photo.title == "") {
                    // not in section
                    switch (key) {
                    case "title":
                        upload_album_title = value;
                        break;
                    case "maxsize":
                        // Convert.ToInt32 throws on a non-numeric value, which makes the whole
                        // load return false.
                        max_size = Convert.ToInt32(value);
                        break;
                    }
                }
                else {
                    // in section
                    switch (key) {
                    case "path":
                        photo.path = value;
                        break;
                    case "summary":
                        photo.summary = value;
                        break;
                    }
                }
            }
            // The last section has no following header to add it, so it is added here.
            if (photo.title != "") upload_photos.Add(photo);
        } catch (Exception e) {
            Console.Error.WriteLine(e);
            return false;
        } finally {
            if (sr != null) sr.Close();
        }
        
        return true;
    }
    
    /// <summary>
    /// Fills L10N.Dict with English text for every key the UI uses. The {0} and {1} placeholders
    /// are filled by String.Format at the call sites, for example the app name in ERROR_EXEC.
    /// </summary>
    private void LoadDefaultStrings() {
        L10N.Dict["APP_NAME"]         = "Share Wizard";

        L10N.Dict["BUTTON_NEXT"]      = "&Next";
        L10N.Dict["BUTTON_BACK"]      = "&Back";
        L10N.Dict["BUTTON_CANCEL"]    = "&Cancel";
        L10N.Dict["BUTTON_FINISH"]    = "&Finish";
        L10N.Dict["ASK_CANCEL"]       = "Cancel uploading photos?";

        L10N.Dict["LOGIN_TITLE"]           = "Login";
        L10N.Dict["LOGIN_INFO"]            = "To upload photos to Picasa Web Albime, please enter your username and password of Google Account.";
        L10N.Dict["LOGIN_CAUTION"]         = "This program is only for uploading photos. It will not collect your username and password.";
        L10N.Dict["LOGIN_USERNAME_LABEL"]  = "Username:";
        L10N.Dict["LOGIN_PASSWORD_LABEL"]  = "Password:";
        L10N.Dict["LOGIN_BUTTON_LOGIN"]    = "&Login";
        L10N.Dict["LOGIN_REMEMBER"]        = "Remember username and password?";

        L10N.Dict["SETTING_TITLE"]         = "Upload Settings";
        L10N.Dict["SETTING_WEB_ALBUM"]     = "Web Album";
        L10N.Dict["SETTING_CREATE_ALBUM"]  = "Create a new web album";
        L10N.Dict["SETTING_ADD_TO_ALBUM"]  = "Add to an existing web album";
        L10N.Dict["SETTING_ALBUM_TITLE"]   = "Album Title:";
        L10N.Dict["SETTING_ALBUM_DESC"]    = "Description (optional):";
        L10N.Dict["SETTING_VISIBILITY"]    = "Visibility";
        L10N.Dict["SETTING_PUBLIC_LABEL"]  = "Public (for albums you want to show publicly)";
        L10N.Dict["SETTING_UNLISTED_LABEL"]  = "Unlisted (for albums that you only want to share with select people)";
        L10N.Dict["SETTING_PUBLIC_DESC"]   = "This album is public.";
        L10N.Dict["SETTING_UNLISTED_DESC"]  = "This album is unlisted.";
        L10N.Dict["SETTING_ALBUM_INFO"]    = "This album contains {0} {1}";
        L10N.Dict["SETTING_DOWNLOAD_ALBUM_LIST"] = "Downloading, please wait...";
        L10N.Dict["SETTING_RESIZE_INFO"]   = "To optimize upload, the photos will be resized to {0}x{1} pixels.";

        L10N.Dict["UPLOAD_TITLE"]          = "Uploading photos";
        L10N.Dict["UPLOAD_STATUS"]         = "{0} of {1} uploading";

        L10N.Dict["FINISH_TITLE"]          = "Upload Completed";
        L10N.Dict["FINISH_TITLE_FAILED"]   = "Upload Failed";
        L10N.Dict["FINISH_STATUS_FAILED"]  = "Failed to upload photos.";
        L10N.Dict["FINISH_STATUS_OK"]      = "{0} {1} uploaded.";
        L10N.Dict["FINISH_ALBUM_DESC"]     = "Album: {0}";
        
        L10N.Dict["WORD_PHOTO"]            = "photo";
        L10N.Dict["WORD_PHOTOS"]           = "photos";
        L10N.Dict["ERROR_EXEC"]            = "Failed to execute {0}";
        L10N.Dict["ERROR_ARGUMENTS"]       = "Invalid arguments";
        L10N.Dict["ERROR_GET_ALBUM_LIST"]  = "Failed to retrieve the album list";
        L10N.Dict["ERROR_LOGIN"]           = "Please provide the correct username and password.";
        L10N.Dict["ERROR_NETWORK_SETTINGS"]  = "A network error has occurred. Please check your network settings.";
    }
}


/////////////////////////////////////////////////////////////////////////////
//
// MainForm
//

public class MainForm : Form {
    private Button buttonCancel;
    private Button buttonNext;
    private Button buttonFinish;
    private GroupBox groupBoxSep;

    private LoginPage pageLogin;
    private SettingsPage pageSettings;
    private UploadPage pageUpload;
    private FinishPage pageFinish;
    /// <summary>
    /// All four pages share the origin and the same size, and SetPage keeps exactly one of them
    /// visible.
    /// </summary>
    private Page[] pages;

    /// <summary>
    /// null until OnShown. It is set to pageFinish before closing so that OnFormClosing skips the
    /// cancel prompt.
    /// </summary>
    private Page current_page;

    public string DEFAULT_FONT = "Tahoma";
    private AppConfig app_conf = PicasaWebUploader.AppConfig;
    private System.ComponentModel.Container components = null;

    public MainForm() {
        InitializeComponent();
        UpdateUI();
    }

    protected override void Dispose( bool disposing ) {
        if( disposing ) {
            if (components != null) {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    private void InitializeComponent() {
        System.Resources.ResourceManager resources = 
            new System.Resources.ResourceManager("App", this.GetType().Assembly);
        this.Icon = (System.Drawing.Icon)(resources.GetObject("$this.Icon"));

        this.buttonCancel = new System.Windows.Forms.Button();
        this.buttonNext = new System.Windows.Forms.Button();
        this.buttonFinish = new System.Windows.Forms.Button();
        this.groupBoxSep = new System.Windows.Forms.GroupBox();
        this.SuspendLayout();

        // 
        // buttonNext
        // 
        this.buttonNext.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
        this.buttonNext.Location = new System.Drawing.Point(292, 363);
        this.buttonNext.Name = "buttonNext";
        this.buttonNext.Size = new System.Drawing.Size(108, 23);
        this.buttonNext.TabIndex = 9;
        this.buttonNext.TabStop = true;
        this.buttonNext.Text = L10N.Get("BUTTON_NEXT");
        this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
        // 
        // buttonCancel
        // 
        this.buttonCancel.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
        this.buttonCancel.Location = new System.Drawing.Point(408, 363);
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new System.Drawing.Size(108, 23);
        this.buttonCancel.TabIndex = 10;
        this.buttonCancel.TabStop = true;
        this.buttonCancel.Text = L10N.Get("BUTTON_CANCEL");
        this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
        // 
        // buttonFinish
        // 
        this.buttonFinish.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
        this.buttonFinish.Location = new System.Drawing.Point(408, 363);
        this.buttonFinish.Name = "buttonFinish";
        this.buttonFinish.Size = new System.Drawing.Size(108, 23);
        this.buttonFinish.TabIndex = 10;
        this.buttonFinish.TabStop = true;
        this.buttonFinish.Text = L10N.Get("BUTTON_FINISH");
        this.buttonFinish.Click += new System.EventHandler(this.buttonFinish_Click);
        // 
        // groupBoxSep
        // 
        this.groupBoxSep.Location = new System.Drawing.Point(4, 340);
        this.groupBoxSep.Name = "groupBoxSep";
        this.groupBoxSep.Size = new System.Drawing.Size(516, 8);
        this.groupBoxSep.TabStop = false;
        // 
        // MainForm
        // 
        this.ClientSize = new System.Drawing.Size(524, 400);
        this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
        this.BackColor = System.Drawing.SystemColors.Control;
        this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.buttonNext,
            this.buttonCancel,
            this.buttonFinish,
            this.groupBoxSep});
        this.Font = new System.Drawing.Font(DEFAULT_FONT, 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "MainForm";
        this.Text = L10N.Get("APP_NAME");
        this.AcceptButton = buttonNext;

        // 
        // pages
        // 
        pageLogin          = new LoginPage();
        pageSettings       = new SettingsPage();
        pageUpload         = new UploadPage();
        pageFinish         = new FinishPage();
        pages = new Page[] {
            pageLogin,
            pageSettings,
            pageUpload,
            pageFinish
        };
        
        pageLogin.NextPage = pageSettings;
        pageSettings.NextPage = pageUpload;
        pageUpload.NextPage = pageFinish;
        
        foreach (Page page in pages) {
            this.Controls.Add(page);
            
            page.AppConfig = app_conf; // Pass AppConfig down
            page.Location = new System.Drawing.Point(0, 0);
            page.PageSize = new System.Drawing.Size(524, 340);
            page.Updated += new Page.PageEventHandler(this.page_Updated);
        }
        
        this.ResumeLayout(false);
    }
    #endregion

    /// <summary>
    /// Hides every page, shows the target and calls its UpdateData, then calls OnLeavePage on the
    /// old page before OnEnterPage on the new one. Buttons are refreshed last, so they reflect the
    /// entered page.
    /// </summary>
    private void SetPage(Page page) {
        foreach (Page p in pages) {
            p.Visible = false;
        }
        
        page.Visible = true;
        page.UpdateData();

        if (current_page != null)
            current_page.OnLeavePage();
        current_page = page;
        if (current_page != null)
            current_page.OnEnterPage();

        UpdateUI();
    }

    /// <summary>
    /// Next is shown only if the page wants it and has a successor. Cancel and Finish sit at the
    /// same position, so the page's flags decide which one is visible.
    /// </summary>
    private void UpdateUI() {
        if (current_page == null)
            return;
        
        buttonNext.Enabled = current_page.CanNext();
        buttonCancel.Enabled = current_page.CanCancel();

        buttonNext.Visible = current_page.HasNextButton
            && current_page.NextPage != null;
        buttonCancel.Visible = current_page.HasCancelButton;
        buttonFinish.Visible = current_page.HasFinishButton;
    }
    
    /// <summary>
    /// The first page is set only once the form is on screen, so UpdateUI in the constructor does
    /// nothing while current_page is null.
    /// </summary>
    protected override void OnShown(EventArgs e) {
        this.SetPage(pageLogin);
    }

    protected override void OnResize(EventArgs args) {
        base.OnResize(args);
    }

    /// <summary>
    /// Closing goes through OnFormClosing, which asks for confirmation unless the current page is
    /// pageFinish.
    /// </summary>
    private void buttonCancel_Click(object sender, EventArgs e) {
        this.Close();
    }

    private void buttonFinish_Click(object sender, EventArgs e) {
        this.Close();
    }

    /// <summary>
    /// NextPage is read before ClickNext runs. The page does its work in ClickNext and can return
    /// false to stay where it is.
    /// </summary>
    private void buttonNext_Click(object sender, EventArgs e) {
        Cursor.Current = Cursors.WaitCursor;
        Page page = current_page.NextPage;
        if (current_page.ClickNext() && page != null)
            this.SetPage(page);
    }

    /// <summary>
    /// Pages raise Updated so the buttons are refreshed. GoNext advances only if CanNext allows it.
    /// Close switches current_page to pageFinish first, so OnFormClosing neither prompts nor sets
    /// return_code.
    /// </summary>
    private void page_Updated(object sender, Page.Action action) {
        this.UpdateUI();
        
        switch (action) {
        case Page.Action.GoNext:
            if (current_page.CanNext())
                this.SetPage(current_page.NextPage);
            break;
        case Page.Action.Close:
            current_page = pageFinish;
            this.Close();
            break;
        }
    }
    
    /// <summary>
    /// Outside the finish page, the current page is paused while a Yes/No dialog, defaulting to No,
    /// asks about cancelling, and is resumed afterwards. No cancels the close. Yes calls
    /// ClickCancel on the page and sets return_code to 1.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (current_page == pageFinish)
            return;
        
        if (current_page != null) current_page.Pause();
        string text = L10N.Get("ASK_CANCEL");
        string caption = L10N.Get("APP_NAME");
        DialogResult result = MessageBox.Show(this, text, caption,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (current_page != null) current_page.Resume();
        
        e.Cancel = result == DialogResult.No;
        if (!e.Cancel && (current_page != null)) current_page.ClickCancel();
        if (!e.Cancel)
            app_conf.return_code = 1;
    }
}
