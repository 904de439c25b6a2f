#define DEBUG

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Swiss;

namespace PicasaDownloader {
  public partial class Form1 : Form {

    #region Designer Fields
    private IContainer components = null;
    private Button DownloadBtn;
    private System.ComponentModel.BackgroundWorker backgroundWorker1;
    private ProgressBar progressBar1;
    private Button ListBtn;
    private ListView listView1;
    internal ColumnHeader AlbumTitleColumn;
    internal ToolTip InfoToolTip = new ToolTip();
    internal ToolTip LinkToolTip = new ToolTip();
    internal ToolTip DownloadToolTip = new ToolTip();
    internal bool FullSizeDownload = false;
    internal string FullSizeDownloadModifier = "d/";
    private TextBox textBox1;
    private Label UserIdLbl;
    internal ColumnHeader NumberOfPhotosColumn;
    private LinkLabel InfoLbl;
    internal ColumnHeader UpdatedColumn;
    private string language;
    private ContextMenuStrip contextMenuStrip1;
    private ToolStripMenuItem InfoMenuItem;
    private ToolStripMenuItem PreviewMenuItem;
    private ToolStripSeparator toolStripMenuItem1;
    private ToolStripMenuItem CancelMenuItem;
    private Button SetupBtn;
    private string pattern;
    internal bool Abort = false;
    private Button TranslateBtn;
    private FolderBrowserDialog folderBrowserDialog1;
    internal ColumnHeader AlbumIdColumn;
    #endregion

    #region Codes
    internal const string AlbumUrl = "http://picasaweb.google.com/data/feed/base/user/{0}/albumid/{1}?category=photo&alt=json";
    internal const string AlbumsUrl = "http://picasaweb.google.com/data/feed/base/user/{0}?alt=json&kind=album&hl=nl&access=public";

    internal enum PatternItems : int {
      OriginalName=0, Number, Id, Owner, Album,
    } 

    private string AlbumUser {
      get {
        return this.textBox1.Text;
      }
      set {
        this.textBox1.Text = value;
      }
    }

    private string IniFileName {
      get {
        return Path.ChangeExtension(Application.ProductName, ".ini");
      }
    }

    private string Language {
      get { return this.language; }
      set { this.language = value; }
    }

    private string MyDownloadDir {
      get {
        using (IniFile ini = new IniFile(IniFileName)) {
          string dir = ini.ReadString("Setup", "DownloadPath", string.Format(@"{0}\PicasaDownloaded\", MyPictures));
          if (!dir.EndsWith("" + Path.DirectorySeparatorChar))
            dir += Path.DirectorySeparatorChar;
          if (ini.ValueExists("Setup", "DownloadPath") && Directory.Exists(dir))
            return dir;
          else {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            ini.WriteString("Setup", "DownloadPath", dir);
            ini.UpdateFile();
            return dir;
          }
        }
      }
      set {
        using (IniFile ini = new IniFile(IniFileName)) {
          if (value != ini.ReadString("Setup", "DownloadPath", value)) {
            ini.WriteString("Setup", "DownloadPath", value);
            ini.UpdateFile();
          }
        }
      }
    }

    private string MyPictures {
      get {
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      }
    }

    private string Pattern {
      get { return this.pattern; }
      set { this.pattern = value; }
    }

    public CustomTranslations CustomTranslation;
    public class CustomTranslations : Swiss.TranslationDlg.Translations {
      [Description("Tooltip")]
      public string sAlbumId = "Album Id:";
      [Description("Messages")]
      public string sAlbumsFetched = "{0} Album(s) Fetched.";
      [Description("Messages")]
      public string sEscape = "Aborting download, Escape key pressed.";
      [Description("Messages")]
      public string sDownloaded = "Downloaded";
      [Description("Setup")]
      public string sEnterNamingPattern = "Enter naming pattern:";
      [Description("Messages")]
      public string sFetchingAlbum = "Fetching Album {0} of {1}.";
      [Description("Messages")]
      public string sFetchingAlbumsOf = "Fetching Albums of {0}.";
      [Description("Tooltip")]
      public string sHeight = "Height:";
      [Description("Patterns")]
      public string sId = "Id";
      [Description("Errors")]
      public string sIssuesWithFile = "Some issue with the file name: {0}!";
      [Description("Tooltip")]
      public string sNone = "none";
      [Description("Setup")]
      public string sNotCaseSensitive = "Items are not case-sensitive.";
      [Description("Patterns")]
      public string sNumber = "Number";
      [Description("Tooltip")]
      public string sNumberOfPhotos = "Number of Photos:";
      [Description("Patterns")]
      public string sOriginalName = "Original Name";
      [Description("Patterns")]
      public string sOwner = "Owner";
      [Description("Patterns")]
      public string sAlbum = "Album";
      [Description("Errors")]
      public string sPicasaDown = "Either Picasa is down or you don't have Internet access or your computer is behind a firewall!";
      [Description("Messages")]
      public string sPublicAlbumsFound = "{0} Public Album(s) found.";
      [Description("Tooltip")]
      public string sSubTitle = "Subtitle:";
      [Description("Setup")]
      public string sSupportedPatterns = "Supported Patterns Items are:";
      [Description("Tooltip")]
      public string sTitle = "Title:";
      [Description("Messages")]
      public string sTranslating = "Translating UI.";
      [Description("Tooltip")]
      public string sType = "Type:";
      [Description("Tooltip")]
      public string sUserId = "User Id:";
      [Description("Errors")]
      public string sUserNotFound = "Picasa user not found!";
      [Description("Tooltip")]
      public string sWidth = "Width:";

      [Description("Buttons")]
      public string cDownloadBtn {
        get { return fForm.DownloadBtn.Text; }
        set {
          Rectangle s = SetText(fForm.DownloadBtn, value);
          fForm.progressBar1.Width = fForm.progressBar1.Width - s.Width;
        }
      }
      [Description("Buttons")]
      public string cListBtn {
        get { return fForm.ListBtn.Text; }
        set {
          Rectangle s = SetText(fForm.ListBtn, value);
          fForm.textBox1.Width = fForm.textBox1.Width - s.Width;
        }
      }
      [Description("Buttons")]
      public string cSetupBtn {
        get { return fForm.SetupBtn.Text; }
        set {
          fForm.SetupBtn.Text = value;
        }
      }
      [Description("Buttons")]
      public string cTranslateBtn {
        get { return fForm.TranslateBtn.Text; }
        set {
          fForm.TranslateBtn.Text = value;
        }
      }
      [Description("Columns")]
      public string cAlbumIdColumn {
        get { return fForm.AlbumIdColumn.Text; }
        set {
          fForm.AlbumIdColumn.Text = value;
        }
      }
      [Description("Columns")]
      public string cAlbumTitleColumn {
        get { return fForm.AlbumTitleColumn.Text; }
        set {
          fForm.AlbumTitleColumn.Text = value;
        }
      }
      [Description("Columns")]
      public string cNumberOfPhotosColumn {
        get { return fForm.NumberOfPhotosColumn.Text; }
        set {
          fForm.NumberOfPhotosColumn.Text = value;
        }
      }
      [Description("Columns")]
      public string cUpdatedColumn {
        get { return fForm.UpdatedColumn.Text; }
        set {
          fForm.UpdatedColumn.Text = value;
        }
      }
      [Description("Labels")]
      public string cUserIdLbl {
        get { return fForm.UserIdLbl.Text; }
        set {
          Rectangle s = SetText(fForm.UserIdLbl, value);
          fForm.progressBar1.Width = fForm.progressBar1.Width - s.Width;
          fForm.textBox1.Width = fForm.textBox1.Width - s.Width;
          fForm.textBox1.Left = fForm.textBox1.Left + s.Width;
        }
      }
      [Description("Labels")]
      public string cInfoLbl {
        get { return fForm.InfoLbl.Text; }
        set {
          fForm.InfoLbl.Text = value;
        }
      }
      [Description("Menus")]
      public string cInfoMenu {
        get { return fForm.InfoMenuItem.Text; }
        set {
          fForm.InfoMenuItem.Text = value;
        }
      }
      [Description("Menus")]
      public string cPreviewMenuItem {
        get { return fForm.PreviewMenuItem.Text; }
        set {
          fForm.PreviewMenuItem.Text = value;
        }
      }
      [Description("Menus")]
      public string cCancelMenuItem {
        get { return fForm.CancelMenuItem.Text; }
        set {
          fForm.CancelMenuItem.Text = value;
        }
      }

      private Form1 fForm;
      public CustomTranslations(Form1 form) {
        fForm = form;
      }
    }
    #endregion Codes

    #region Records
    internal Summary summary = new Summary();

    internal struct PicasaEntry {
      internal string Album;
      internal string Filename;
      internal string Id;
      internal int Number;
      internal string Owner;
      internal string Pattern;
      internal string Subtitle;
      internal Uri ThumbUrl;
      internal string Title;
      internal Uri Url;
    }
    #endregion
    #region Windows Designer
    public Form1() {
      InitializeComponent();

      this.CustomTranslation = new CustomTranslations(this);

      using (IniFile ini = new IniFile(IniFileName)) {
        this.Language = ini.ReadString("Setup", "Language", "en");
        if (ini.ValueExists("Setup", "FullSizeDownloadModifier"))
          this.FullSizeDownloadModifier = ini.ReadString("Setup", "FullSizeDownloadModifier", this.FullSizeDownloadModifier);
        else {
          ini.WriteString("Setup", "FullSizeDownloadModifier", this.FullSizeDownloadModifier);
          ini.UpdateFile();
        }
      }

      AlbumUser = string.Empty;

      // Do some Inits

      // Make sure the download directory exists
      string downloaddir = MyDownloadDir;
      if (!Directory.Exists(downloaddir)) {
        Directory.CreateDirectory(downloaddir);
      }

      foreach (ColumnHeader ch in listView1.Columns) {
        ch.Width = -2;
      }
    }
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    private void InitializeComponent() {
      components = new System.ComponentModel.Container();
      this.DownloadBtn = new System.Windows.Forms.Button();
      this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.ListBtn = new System.Windows.Forms.Button();
      this.listView1 = new System.Windows.Forms.ListView();
      this.AlbumIdColumn = new System.Windows.Forms.ColumnHeader();
      this.AlbumTitleColumn = new System.Windows.Forms.ColumnHeader();
      this.UpdatedColumn = new System.Windows.Forms.ColumnHeader();
      this.NumberOfPhotosColumn = new System.Windows.Forms.ColumnHeader();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.InfoMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.PreviewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
      this.CancelMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.UserIdLbl = new System.Windows.Forms.Label();
      this.InfoLbl = new System.Windows.Forms.LinkLabel();
      this.SetupBtn = new System.Windows.Forms.Button();
      this.TranslateBtn = new System.Windows.Forms.Button();
      this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
      this.contextMenuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // DownloadBtn
      // 
      this.DownloadBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.DownloadBtn.AutoSize = true;
      this.DownloadBtn.Enabled = false;
      this.DownloadBtn.Location = new System.Drawing.Point(528, 227);
      this.DownloadBtn.Name = "DownloadBtn";
      this.DownloadBtn.Size = new System.Drawing.Size(75, 23);
      this.DownloadBtn.TabIndex = 1;
      this.DownloadBtn.Text = "Download";
      this.DownloadBtn.UseVisualStyleBackColor = true;
      this.DownloadBtn.Click += new System.EventHandler(this.DownloadBtn_Click);
      // 
      // backgroundWorker1
      // 
      this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BW_DoWork);
      this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BW_RunWorkerCompleted);
      this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BW_ProgressChanged);
      // 
      // progressBar1
      // 
      this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.progressBar1.Location = new System.Drawing.Point(12, 227);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(510, 23);
      this.progressBar1.TabIndex = 2;
      // 
      // ListBtn
      // 
      this.ListBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.ListBtn.AutoSize = true;
      this.ListBtn.Enabled = false;
      this.ListBtn.Location = new System.Drawing.Point(529, 10);
      this.ListBtn.Name = "ListBtn";
      this.ListBtn.Size = new System.Drawing.Size(75, 23);
      this.ListBtn.TabIndex = 3;
      this.ListBtn.Text = "List";
      this.ListBtn.UseVisualStyleBackColor = true;
      this.ListBtn.Click += new System.EventHandler(this.ListBtn_Click);
      // 
      // listView1
      // 
      this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.AlbumIdColumn,
            this.AlbumTitleColumn,
            this.UpdatedColumn,
            this.NumberOfPhotosColumn});
      this.listView1.ContextMenuStrip = this.contextMenuStrip1;
      this.listView1.FullRowSelect = true;
      this.listView1.HideSelection = false;
      this.listView1.Location = new System.Drawing.Point(13, 35);
      this.listView1.Name = "listView1";
      this.listView1.Size = new System.Drawing.Size(589, 186);
      this.listView1.TabIndex = 4;
      this.listView1.UseCompatibleStateImageBehavior = false;
      this.listView1.View = System.Windows.Forms.View.Details;
      this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
      this.listView1.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.listView1_ItemSelectionChanged);
      // 
      // AlbumIdColumn
      // 
      this.AlbumIdColumn.Text = "Album Id";
      // 
      // AlbumTitleColumn
      // 
      this.AlbumTitleColumn.Text = "Album Title";
      this.AlbumTitleColumn.Width = 85;
      // 
      // UpdatedColumn
      // 
      this.UpdatedColumn.Text = "Updated";
      // 
      // NumberOfPhotosColumn
      // 
      this.NumberOfPhotosColumn.Text = "# Photos";
      this.NumberOfPhotosColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.InfoMenuItem,
            this.PreviewMenuItem,
            this.toolStripMenuItem1,
            this.CancelMenuItem});
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(138, 76);
      this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
      // 
      // InfoMenuItem
      // 
      this.InfoMenuItem.Name = "InfoMenuItem";
      this.InfoMenuItem.Size = new System.Drawing.Size(137, 22);
      this.InfoMenuItem.Text = "Album Info";
      this.InfoMenuItem.Click += new System.EventHandler(this.InfoMenuItem_Click);
      // 
      // PreviewMenuItem
      // 
      this.PreviewMenuItem.Name = "PreviewMenuItem";
      this.PreviewMenuItem.Size = new System.Drawing.Size(137, 22);
      this.PreviewMenuItem.Text = "Preview";
      this.PreviewMenuItem.Click += new System.EventHandler(this.PreviewMenuItem_Click);
      // 
      // toolStripMenuItem1
      // 
      this.toolStripMenuItem1.Name = "toolStripMenuItem1";
      this.toolStripMenuItem1.Size = new System.Drawing.Size(134, 6);
      // 
      // CancelMenuItem
      // 
      this.CancelMenuItem.Name = "CancelMenuItem";
      this.CancelMenuItem.Size = new System.Drawing.Size(137, 22);
      this.CancelMenuItem.Text = "Cancel";
      // 
      // textBox1
      // 
      this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.textBox1.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
      this.textBox1.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
      this.textBox1.Location = new System.Drawing.Point(67, 12);
      this.textBox1.Name = "textBox1";
      this.textBox1.Size = new System.Drawing.Size(455, 20);
      this.textBox1.TabIndex = 5;
      this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
      this.textBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyDown);
      // 
      // UserIdLbl
      // 
      this.UserIdLbl.AutoSize = true;
      this.UserIdLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.UserIdLbl.Location = new System.Drawing.Point(13, 15);
      this.UserIdLbl.Name = "UserIdLbl";
      this.UserIdLbl.Size = new System.Drawing.Size(48, 13);
      this.UserIdLbl.TabIndex = 6;
      this.UserIdLbl.Text = "UserId:";
      // 
      // InfoLbl
      // 
      this.InfoLbl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.InfoLbl.Location = new System.Drawing.Point(177, 261);
      this.InfoLbl.Name = "InfoLbl";
      this.InfoLbl.Size = new System.Drawing.Size(427, 18);
      this.InfoLbl.TabIndex = 8;
      this.InfoLbl.TabStop = true;
      this.InfoLbl.Text = "Ready for use";
      // Mono draws and hit-tests a LinkLabel's text only where it is aligned left.
      this.InfoLbl.TextAlign = System.Drawing.ContentAlignment.TopLeft;
      this.InfoLbl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.InfoLabel_LinkClicked);
      // 
      // SetupBtn
      // 
      this.SetupBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.SetupBtn.AutoSize = true;
      this.SetupBtn.Location = new System.Drawing.Point(12, 256);
      this.SetupBtn.Name = "SetupBtn";
      this.SetupBtn.Size = new System.Drawing.Size(75, 23);
      this.SetupBtn.TabIndex = 9;
      this.SetupBtn.Text = "Setup";
      this.SetupBtn.UseVisualStyleBackColor = true;
      this.SetupBtn.Click += new System.EventHandler(this.SetupBtn_Click);
      // 
      // TranslateBtn
      // 
      this.TranslateBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.TranslateBtn.Location = new System.Drawing.Point(96, 256);
      this.TranslateBtn.Name = "TranslateBtn";
      this.TranslateBtn.Size = new System.Drawing.Size(75, 23);
      this.TranslateBtn.TabIndex = 11;
      this.TranslateBtn.Text = "Translate";
      this.TranslateBtn.UseVisualStyleBackColor = true;
      this.TranslateBtn.Click += new System.EventHandler(this.TranslateBtn_Click);
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(616, 291);
      this.Controls.Add(this.UserIdLbl);
      this.Controls.Add(this.TranslateBtn);
      this.Controls.Add(this.textBox1);
      this.Controls.Add(this.listView1);
      this.Controls.Add(this.progressBar1);
      this.Controls.Add(this.SetupBtn);
      this.Controls.Add(this.ListBtn);
      this.Controls.Add(this.DownloadBtn);
      this.Controls.Add(this.InfoLbl);
      this.KeyPreview = true;
      this.Name = "Form1";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.Text = "Picasa Downloader";
      this.Shown += new System.EventHandler(this.Form1_Shown);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
      this.contextMenuStrip1.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
