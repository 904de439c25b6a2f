/*
 * Lists a user's public Picasa web albums from a JSON feed and downloads the photos of the
 * selected albums into one folder per album under the download directory. ListAlbums fills the
 * list view. DownloadBtn_Click runs GetAlbums, which calls GetAlbum for each selected album.
 * GetAlbum hands each photo to the background worker as a PicasaEntry, and BW_DoWork fetches it
 * through GetBitmap and saves it under a name built from the naming pattern. GetAlbum waits for
 * each photo before starting the next while pumping messages, so Escape can set Abort, which the
 * album and photo loops both check. Problems are collected in summary and shown in one dialog at
 * the end; the pattern, language and autocompletion entries are kept in the INI file.
 */
#define DEBUG

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;

using Swiss;

namespace PicasaDownloader {
  public partial class Form1 : Form {

    #region Delegates & Handlers
    /// <summary>
    /// Runs on the background worker thread with the PicasaEntry that GetAlbum passed to
    /// RunWorkerAsync. It downloads one photo, builds its target path from Pattern, and saves it as
    /// JPEG; each failure becomes a summary entry instead of an exception.
    /// </summary>
    private void BW_DoWork(object sender, DoWorkEventArgs e) {
      //
      PicasaEntry pe = (PicasaEntry)e.Argument;
      // Starts as false so that every early exit and every caught failure reports no save; only a
      // finished Save sets it to true.
      e.Result = false;
      //
      try {
        // GetBitmap returns null after adding its own summary entry, so a null bitmap just skips
        // saving; a using block accepts null.
        using (Bitmap bitmap = GetBitmap(pe))
        if (bitmap != null) {
          string downloadDir = MyDownloadDir;
          // The album folder is plain concatenation of the directory, Id and Album, e.g. "D:\p\",
          // "42" and "Trip" give "D:\p\42 - (Trip)". ListAlbums tests for this same shape to mark
          // albums as downloaded.
          string path = string.Format(@"{0}{1} - ({2})", downloadDir, pe.Id, pe.Album);
          //
          #region Pattern
          string s = pe.Url.ToString();
          string fn = s.Split('/').Last();
          // The whole pattern is lowercased so placeholders match in any case; literal text in the
          // pattern therefore also comes out lowercase, while substituted values keep their case.
          // A blank pattern falls back to the original file name.
          string p = this.Pattern.ToLower();
          if (string.IsNullOrEmpty(p.Trim())) p = fn;
          p = p.Replace("{" + CustomTranslation.sOriginalName.ToLower() + "}", fn);
          // D4 pads to at least four digits: 7 becomes "0007", while 12345 stays "12345".
          p = p.Replace("{" + CustomTranslation.sNumber.ToLower() + "}", pe.Number.ToString("D4"));
          p = p.Replace("{" + CustomTranslation.sId.ToLower() + "}", pe.Id);
          p = p.Replace("{" + CustomTranslation.sOwner.ToLower() + "}", pe.Owner);
          p = p.Replace("{" + CustomTranslation.sAlbum.ToLower() + "}", pe.Album);
          //
          string filename = string.Format(@"{0}\{1}", path, p);
          // Substituted feed values or the pattern itself may contain separators or "..", so the
          // final path is resolved first, and the photo is skipped with a summary entry when it
          // lands outside the download directory.
          if (!IsInsideFolder(filename, downloadDir)) {
            summary.Add(pe.Album, filename, string.Format(CustomTranslation.sIssuesWithFile, filename));
            return;
          }
          try {
            //
            if (!Directory.Exists(Path.GetDirectoryName(filename)))
              Directory.CreateDirectory(Path.GetDirectoryName(filename));
            // Through a FileStream: MONO_IOMAP maps the Windows path for managed file access only.
            using (FileStream file = File.Create(filename))
              bitmap.Save(file, ImageFormat.Jpeg);
            //
            Debug.WriteLine(string.Format(
              "Saved: \"{0} - ({1})\\{2}\" at {3}x{4}", pe.Id, pe.Album, fn, bitmap.Width, bitmap.Height));
            e.Result = true;
          } catch (ExternalException) {
            // Bitmap.Save reports GDI+ failures as ExternalException; that case is logged under
            // the target file name and leaves Result false.
            summary.Add(pe.Album, filename, string.Format(CustomTranslation.sIssuesWithFile, filename));
          }
          #endregion
        }
      } catch (Exception ex) {
        // Any other failure, such as an invalid path in GetFullPath or a failed CreateDirectory,
        // is logged under the feed's file name.
        summary.Add(pe.Album, pe.Filename, ex.Message);
      }
    }

    /// <summary>
    /// Both paths are made absolute before comparing, so relative parts are resolved. Appending a
    /// separator to the root stops prefix matches on sibling folders: root "C:\dl" becomes
    /// "C:\dl\", which "C:\dl\a.jpg" starts with but "C:\dl2\a.jpg" does not. The comparison
    /// ignores case.
    /// </summary>
    private static bool IsInsideFolder(string file, string folder) {
      string root = Path.GetFullPath(folder);
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        root += Path.DirectorySeparatorChar;
      return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Left empty; GetAlbum updates the progress bar and list view itself on the UI thread.
    /// </summary>
    private void BW_ProgressChanged(object sender, ProgressChangedEventArgs e) {
    }

    private void BW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
    }

    /// <summary>
    /// Clears earlier messages and resets Abort before the run, then shows the summary dialog only
    /// when the run added any messages.
    /// </summary>
    private void DownloadBtn_Click(object sender, EventArgs e) {
      summary.Clear();
      Abort = false;
      // Whether Ctrl is held is read at click time; GetAlbum then adds FullSizeDownloadModifier to
      // every photo URL in this run.
      this.FullSizeDownload = ((ModifierKeys & Keys.Control) == Keys.Control);
      this.GetAlbums();
      if (summary.HasMessages()) {
        summary.ResizeColumns();
        summary.ShowDialog();
      }
    }

    /// <summary>
    /// Sets the tool tip timings, loads Pattern and the remembered user names from the INI file,
    /// and then applies the stored language.
    /// </summary>
    private void Form1_Shown(object sender, EventArgs e) {
      textBox1.Focus();
      this.InfoToolTip.AutoPopDelay = 5000;
      this.InfoToolTip.InitialDelay = 250;
      this.InfoToolTip.ReshowDelay = 50;
      this.InfoToolTip.ShowAlways = true;
      using (IniFile ini = new IniFile(IniFileName)) {
        // Until Setup saves a pattern, the default is the original-name placeholder, which keeps
        // the server's file names.
        this.Pattern = ini.ReadString("Setup", "Pattern", "{"+CustomTranslation.sOriginalName+"}");
        StringCollection valuenames = ini.ReadSectionValues("Autocompletion");
        foreach (string valuename in valuenames) {
          textBox1.AutoCompleteCustomSource.Add(valuename);
        }
      }
      //
      this.LinkToolTip.AutoPopDelay = 2500;
      this.LinkToolTip.InitialDelay = 250;
      this.LinkToolTip.ReshowDelay = 50;
      this.LinkToolTip.ShowAlways = true;
      this.LinkToolTip.ToolTipTitle = "Help";
      this.LinkToolTip.SetToolTip(this.InfoLbl, "Click left to open the Download Directory\r\nClick right to change the Download Directory");
      //
      this.DownloadToolTip.AutoPopDelay = 2500;
      this.DownloadToolTip.InitialDelay = 250;
      this.DownloadToolTip.ReshowDelay = 50;
      this.DownloadToolTip.ShowAlways = true;
      this.DownloadToolTip.ToolTipTitle = "Help";
      this.DownloadToolTip.SetToolTip(this.DownloadBtn, "Click to Download upto 1600px\r\nCtrl-Click to try to Download at Original Resolution");
      //
      TranslationDlg.InitialTranslation(this.CustomTranslation);
      // When Translate returns false, the stored Language key is removed from the INI file.
      if (!TranslationDlg.Translate(this.Language, this.CustomTranslation)) {
        using (IniFile ini = new IniFile(IniFileName)) {
          ini.DeleteKey("Setup", "Language");
          ini.UpdateFile();
        }
      }
    }

    private void ListBtn_Click(object sender, EventArgs e) {
      ListAlbums();
    }

    /// <summary>
    /// Shows the current pattern for editing, with help text that lists every placeholder in its
    /// translated spelling; OK stores the new pattern in memory and in the INI file.
    /// </summary>
    private void SetupBtn_Click(object sender, EventArgs e) {
      using (IniFile ini = new IniFile(IniFileName)) {
        using (InputDialog inputDialog = new InputDialog(
          "Picasa Downloader - " + this.SetupBtn.Text, CustomTranslation.sEnterNamingPattern,
          ini.ReadString("Setup", "Pattern", "{" + CustomTranslation.sOriginalName + "}"))) {
          inputDialog.Help = CustomTranslation.sSupportedPatterns + "\r\n\r\n";
          foreach (string p in Enum.GetNames(typeof(PatternItems))) {
            // Each PatternItems name needs a matching "s"-prefixed field on CustomTranslation,
            // e.g. Number needs sNumber. Without it GetField returns null and the next line
            // throws.
            System.Reflection.FieldInfo fieldInfo = this.CustomTranslation.GetType().GetField("s" + p);
            inputDialog.Help += "  {" + fieldInfo.GetValue(this.CustomTranslation).ToString() + "}\r\n";
          }
          inputDialog.Help += "\r\n" + CustomTranslation.sNotCaseSensitive;
          //
          switch (inputDialog.ShowDialog(this)) {
            case DialogResult.OK:
              this.Pattern = inputDialog.Input;
              ini.WriteString("Setup", "Pattern", this.Pattern, "-");
              ini.UpdateFile();
              break;
            // Cancel leaves Pattern and the INI file unchanged.
            case DialogResult.Cancel:
              Debug.WriteLine(inputDialog.Input);
              break;
          }
        }
      }
    }

    private void TranslateBtn_Click(object sender, EventArgs e) {
      // The language is applied and saved only when the dialog returns true; UseLanguage holds the
      // choice.
      if (TranslationDlg.Execute(this.CustomTranslation, this.Language)) {
        TranslationDlg.Translate(TranslationDlg.UseLanguage, this.CustomTranslation);
        using (IniFile ini = new IniFile(IniFileName)) {
          this.Language = TranslationDlg.UseLanguage;
          ini.WriteString("Setup", "Language", this.Language);
          ini.UpdateFile();
        }
      }
    }

    private void contextMenuStrip1_Opening(object sender, CancelEventArgs e) {
      // Album info describes a single album, so the menu item is enabled only with exactly one
      // selection.
      InfoMenuItem.Enabled = (this.listView1.SelectedItems.Count == 1);
    }

    private void InfoLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      // A left click opens the folder in Explorer; any other button opens the folder browser, and
      // MyDownloadDir changes only on OK.
      if (e.Button == MouseButtons.Left) {
        System.Diagnostics.Process.Start("explorer.exe", "\"" + this.MyDownloadDir + "\"");
      } else {
        folderBrowserDialog1.SelectedPath = this.MyDownloadDir;
        folderBrowserDialog1.ShowNewFolderButton = true;
        folderBrowserDialog1.Description = "Select the Download Directory";
        if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
          this.MyDownloadDir = folderBrowserDialog1.SelectedPath;
      }
    }

    private void listView1_DoubleClick(object sender, EventArgs e) {
      ShowAlbumInfoTip();
    }

    private void listView1_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {
      // Download needs at least one selected album.
      this.DownloadBtn.Enabled = ((ListView)sender).SelectedIndices.Count > 0;
    }

    private void PreviewMenuItem_Click(object sender, EventArgs e) {
      using (new WaitCursor()) {
        // Acts only when the first selected item also has focus. The HTML goes to a fixed file
        // name in the temp folder, which is overwritten on every preview, and is then handed to
        // Process.Start.
        if (listView1.SelectedItems.Count > 0 && listView1.SelectedItems[0].Focused) {
          Debug.WriteLine(listView1.SelectedItems[0].Text);
          string a = listView1.SelectedItems[0].Text;
          string s = this.GetAlbumThumbs(a);
          if (!string.IsNullOrEmpty(s)) {
            string path = Path.Combine(Path.GetTempPath(), "PicasaDownloader.html");
            File.WriteAllText(path, s);
            Process.Start(path);
          }
        }
      }
    }
    private void InfoMenuItem_Click(object sender, EventArgs e) {
      ShowAlbumInfoTip();
    }
    #endregion
    private void textBox1_TextChanged(object sender, EventArgs e) {
      // Enabling depends on AlbumUser, not directly on the box text.
      ListBtn.Enabled = !string.IsNullOrEmpty(this.AlbumUser);
    }

    private void Form1_KeyDown(object sender, KeyEventArgs e) {
      // Abort is read by GetAlbums between albums and by GetAlbum before each photo; GetAlbum
      // pumps messages while a photo downloads, so this handler runs during a download.
      if (e.KeyCode == Keys.Escape) {
        Debug.WriteLine("Detected Escape Key");
        this.Abort = true;
      } else {
        e.Handled = false;
      }
    }

    private void textBox1_KeyDown(object sender, KeyEventArgs e) {
      // Enter starts ListAlbums only when the box has text.
      if (e.KeyCode == Keys.Return) {
        Debug.WriteLine("Detected Enter Key");
        if (!string.IsNullOrEmpty(textBox1.Text)) {
          ListAlbums();
        }
      }
    }

    private void Form1_FormClosed(object sender, FormClosedEventArgs e) {
      using (IniFile ini = new IniFile(IniFileName)) {
        // The section is erased first, so names removed from the list do not survive. Keys are
        // 1-based positions, e.g. a list of "x" and "y" is written as 1=x and 2=y; Form1_Shown
        // reads them back in order. ListAlbums adds a name only once, so IndexOf gives each name
        // its own key.
        ini.EraseSection("Autocompletion");
        foreach (string valuename in textBox1.AutoCompleteCustomSource)
          ini.WriteString("Autocompletion", (textBox1.AutoCompleteCustomSource.IndexOf(valuename)+1).ToString(), valuename);
        ini.UpdateFile();
      }
    }
    //====================================================================================
    internal string CleanupTitle(string title) {
      // Turn the illegal filename characters in hashtags
      //   / ? < > \\ : * | " ”
      char[] c = new char[]{'/', '?', '<', '>', '\\', ':', '*', '|', '"', '”'};
      // Each listed character becomes '#', e.g. "a/b:c" gives "a#b#c". '#' is not in the list, so
      // a second call changes nothing.
      string Title = title;
      foreach (char a in c) {
        Title = Title.Replace(a, '#');
      }
      return Title;
    }

    /// <summary>
    /// Downloads every photo of one album and returns the photo count, which is the progress bar
    /// maximum. When the feed cannot be fetched, that maximum is not reset, so the count from the
    /// previous album is returned and the row shows "Error".
    /// </summary>
    internal int GetAlbum(string AlbumId) {
      PicasaEntry pe = default(PicasaEntry);
      using (new WaitCursor()) {
        int index = -1;
        // The row index is used for progress text in the last column; -1 means the album is not in
        // the list, and those updates are skipped.
        foreach (ListViewItem lvi in this.listView1.Items) {
          if (lvi.Text == AlbumId) index = lvi.Index;
        }
        System.Uri url = new System.Uri(string.Format(AlbumUrl, this.AlbumUser, AlbumId));
        string response = GetWebPage(url);
        if (!string.IsNullOrEmpty(response)) {
          JObject jsonObject = JObject.Parse(response);
          JObject feed = (JObject)jsonObject["feed"];
          // An album with no photos has no "entry" array; an empty array makes the loop run zero
          // times.
          JArray photos = (JArray)feed["entry"] ?? new JArray();
          progressBar1.Minimum = 0;
          progressBar1.Value = 0;
          progressBar1.Maximum = photos.Count;
          //
          pe.Album = CleanupTitle((string)feed["title"]["$t"]);
          pe.Pattern = this.Pattern;
          pe.Title = (string)feed["title"]["$t"];
          pe.Subtitle = (string)feed["subtitle"]["$t"];
          // The owner is the third segment from the end of the feed id and the album id is the
          // last. For example, "a/user/U/albumid/A" splits into five parts, giving U at index 2
          // and A last.
          string[] uri = ((string)feed["id"]["$t"]).Split('/');
          pe.Owner = uri[uri.Length-3];
          pe.Id = uri.Last();
          foreach (JObject item in photos) {
            // With FullSizeDownload set, the modifier is inserted right after the last '/', in
            // front of the file name segment, before the Uri is built.
            string s = (string)item["content"]["src"];
            // remove %20s from url (or rather turn them into spaces)
            s = s.Replace("%20", " ");
            // remove %22s from url (or rather turn them into quotes)
            s = s.Replace("%22", "\"");
            // remove %27s from url (or rather turn them into quotes)
            s = s.Replace("%27", "'");
            //
            if (this.FullSizeDownload) s = s.Insert(s.LastIndexOf("/")+1, this.FullSizeDownloadModifier);
            Debug.WriteLine("Downloading: \"" + s + "\"");
            //
            pe.Url = new System.Uri(s);
            pe.Title = (string)item["content"]["title"];
            pe.Filename = s.Split('/').Last();
            JArray medias = (JArray)item["media$group"]["media$thumbnail"];
            pe.ThumbUrl = new Uri((string)medias[0]["url"]);
            // Number is 1-based because Value is raised only after each photo finishes: the first
            // photo gets 1.
            pe.Number = progressBar1.Value + 1;
            //
            if (Abort) {
              summary.Add(pe.Album, pe.Filename, CustomTranslation.sEscape);
              break;
            }
            //
            if (index != -1) {
              // Before each photo, the row shows how many photos are already done, e.g. "3 of 20"
              // while the fourth downloads.
              listView1.Items[index].SubItems[listView1.Items[index].SubItems.Count - 1].Text = 
                string.Format("{0} of {1}", progressBar1.Value, progressBar1.Maximum);
            }
            // Only one worker exists, so each photo must finish before the next RunWorkerAsync.
            // The loop pumps UI messages until then, which keeps the window live and lets Escape
            // reach Form1_KeyDown.
            backgroundWorker1.RunWorkerAsync(pe);
            while (backgroundWorker1.IsBusy) System.Windows.Forms.Application.DoEvents();
            progressBar1.Increment(1);
          }
          // The final count is written after the loop, so an aborted album shows how far it got.
          if (index != -1) {
            listView1.Items[index].SubItems[listView1.Items[index].SubItems.Count - 1].Text = 
              string.Format("{0} of {1}", progressBar1.Value, progressBar1.Maximum);
          }
        } else {
          if (index != -1) {
            listView1.Items[index].SubItems[listView1.Items[index].SubItems.Count - 1].Text = 
              "Error";
          }
        }
        return progressBar1.Maximum;
      }
    }

    /// <summary>
    /// Builds an HTML gallery page for one album, with each thumbnail linking to its full photo,
    /// and returns it as a string. It returns null when the feed cannot be fetched. It ignores
    /// Abort and the progress bar.
    /// </summary>
    internal string GetAlbumThumbs(string AlbumId) {
      string template =
        "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n" +
        "<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\">\r\n" +
        "  <head>\r\n" +
        "    <title>{0} by {1}</title>\r\n" +
        "    <meta name=\"Generator\" content=\"PicasaDownloader\" />\r\n" +
        "    <meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\" />\r\n" +
        "    <meta name=\"Author\" content=\"{1}\" />\r\n" +
        "    <meta name=\"Keywords\" content=\"Picasa, PicasaDownloader, {1}\" />\r\n" +
        "    <meta name=\"Description\" content=\"{2}\" />\r\n" +
        "    <style type=\"text/css\">\r\n" +
        "{3}    </style>\r\n" +
        "  </head>\r\n" +
        "  <body>\r\n" +
        "{4}  </body>\r\n" +
        "</html>\r\n";
      string body = string.Empty;
      // Padding in pixels added to the larger thumbnail side to get the box height.
      int margin = 10;
      string style = "div.img\r\n  {" +
        "\r\n  margin:2px;" +
        "\r\n  border:1px solid #FFE4B5;" +
        "\r\n  background-color:#FFE4B5; " +
        "\r\n  height:auto;" +
        "\r\n  width:auto;" +
        "\r\n  float:left;" +
        "\r\n  text-align:center;" +
        "\r\n  }" +
        "\r\ndiv.img img\r\n  {" +
        "\r\n  display:inline;" +
        "\r\n  margin:3px;" +
        "\r\n  border:1px solid #FFE4B5;" +
        "\r\n  }" +
        "\r\ndiv.img a:hover img\r\n  {" +
        "\r\n  border:1px solid #0000ff;" +
        "\r\n  }" +
        "\r\ndiv.desc\r\n  {" +
        "\r\n  border:medium none;" +
        "\r\n  background-color:white;" +
        "\r\n  text-align:center;" +
        "\r\n  font-weight:normal;" +
        "\r\n  margin:2px;" +
        "\r\n  padding:2px;" +
        "\r\n  font: 11px/1.4em Arial, sans-serif;" +
        "\r\n  }" +
        "\r\n";
      PicasaEntry pe = default(PicasaEntry);
      using (new WaitCursor()) {
        int index = -1;
        foreach (ListViewItem lvi in this.listView1.Items) {
          if (lvi.Text == AlbumId) index = lvi.Index;
        }
        System.Uri url = new System.Uri(string.Format(AlbumUrl, this.AlbumUser, AlbumId));
        string response = GetWebPage(url);
        // Counts the thumbnails placed on the page; only the first one adds size classes to the
        // style sheet.
        int thumb = 0;
        if (!string.IsNullOrEmpty(response)) {
          JObject jsonObject = JObject.Parse(response);
          JObject feed = (JObject)jsonObject["feed"];
          JArray photos = (JArray)feed["entry"] ?? new JArray();
          //
          pe.Album = CleanupTitle((string)feed["title"]["$t"]);
          pe.Title = (string)feed["title"]["$t"];
          pe.Subtitle = (string)feed["subtitle"]["$t"];
          string[] uri = ((string)feed["id"]["$t"]).Split('/');
          pe.Owner = uri[uri.Length-3];
          pe.Id = uri.Last();
          foreach (JObject item in photos) {
            string s = (string)item["content"]["src"];
            // remove %20s from url (or rather turn them into spaces)
            s = s.Replace("%20", " ");
            // remove %22s from url (or rather turn them into quotes)
            s = s.Replace("%22", "\"");
            // remove %27s from url (or rather turn them into quotes)
            s = s.Replace("%27", "'");
            //
            pe.Url = new Uri(s);
            pe.Filename = s.Split('/').Last();
            JArray medias = (JArray)item["media$group"]["media$thumbnail"];
            // Uses the second thumbnail when at least two exist, else the only one: with 3 entries
            // medias[1] is used, with 1 medias[0], and photos with none are left out of the page.
            int thumb_ = Math.Min(2, medias.Count);
            if (thumb_ > 0) {
              pe.ThumbUrl = new Uri((string)medias[thumb_-1]["url"]);
              int w = (int)medias[thumb_-1]["width"];
              int h = (int)medias[thumb_-1]["height"];
              // For a 144x96 thumbnail, height is 10 + 144 = 154. The classes built below are
              // div.img96, 112px wide, and div.img144, 160px wide, both 154px tall.
              int height = margin + Math.Max(w,h);
              if (thumb == 0) {
                style += "div.img" + h.ToString() + " { \r\n" +
                  "  width:" + (h+16).ToString() + "px; \r\n" +
                  "  height:" + height.ToString() + "px; \r\n" +
                  "  position:relative; \r\n" +
                  "  color:#FFE4B5; \r\n" +
                  "  border:medium none; \r\n" +
                  "  margin:auto;\r\n" +
                  "}\r\n";
                style += "div.img" + w.ToString() + " { \r\n" +
                  "  width:" + (w+16).ToString() + "px; \r\n" +
                  "  height:" + height.ToString() + "px; \r\n" +
                  "  position:relative; \r\n" +
                  "  color:#FFE4B5; \r\n" +
                  "  border:medium none; \r\n" +
                  "  margin:auto;\r\n" +
                  "}\r\n";
              }
              // Each photo uses the class named after its own width, while only the first photo's
              // sizes get classes; all feed values are HTML-encoded before insertion.
              body += string.Format("<div class=\"img\"><div class=\"img" + w.ToString() + "\"><a onclick=\"window.open(this.href,'_blank');return false;\" href=\"{0}\"><img src=\"{1}\" alt=\"{2}\" /></a></div><div class=\"desc\">{2}</div></div>\r\n", WebUtility.HtmlEncode(pe.Url.ToString()), WebUtility.HtmlEncode(pe.ThumbUrl.ToString()), WebUtility.HtmlEncode(pe.Filename));
              thumb++;
            }
          }
          // The style sheet's braces are passed as an argument, so string.Format does not parse
          // them. The title here is the album title, since this method never sets pe.Title per
          // photo.
          return string.Format(template, WebUtility.HtmlEncode(pe.Album), WebUtility.HtmlEncode(pe.Owner), WebUtility.HtmlEncode(pe.Title), style, body);
        } else {
          if (index != -1) {
            listView1.Items[index].SubItems[listView1.Items[index].SubItems.Count - 1].Text = 
              "Error";
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Downloads all selected albums in turn, showing "n of total" in InfoLbl, and stops between
    /// albums once Abort is set.
    /// </summary>
    internal void GetAlbums() {
      int Total;
      int cnt;
      using (new WaitCursor()) {
        Abort = false;
        // The form stays enabled, so that the Escape key reaches Form1_KeyDown.
        Control[] enabled = this.Controls.Cast<Control>().Where(c => c.Enabled).ToArray();
        // Only controls enabled at this point are disabled and later re-enabled, so controls that
        // were already disabled stay that way.
        foreach (Control c in enabled) c.Enabled = false;
        Total = listView1.SelectedItems.Count;
        cnt = 1;
        //
        foreach (ListViewItem lvi in this.listView1.SelectedItems) {
          if (Abort) break;
          this.InfoLbl.Text = string.Format(CustomTranslation.sFetchingAlbum, cnt, Total);
          this.Update();
          this.GetAlbum(lvi.Text);
          cnt++;
        }
        this.InfoLbl.Text = string.Format(CustomTranslation.sAlbumsFetched, Total);
        foreach (Control c in enabled) c.Enabled = true;
      }
    }

    /// <summary>
    /// Fetches one photo and decodes it into a Bitmap. A failed request, including an HTTP error
    /// status, adds a summary entry and returns null.
    /// </summary>
    internal Bitmap GetBitmap(PicasaEntry pe) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pe.Url);
      HttpWebResponse response = null;
      try {
        response = (HttpWebResponse)request.GetResponse();
      } catch (Exception) {
          summary.Add(pe.Album, pe.Filename, CustomTranslation.sPicasaDown);
          return null;
      }
      // The response is closed, so that it frees its connection; the Bitmap keeps a copy of it.
      MemoryStream stream = new MemoryStream();
      // The MemoryStream is not disposed here; a Bitmap made from a stream relies on that stream
      // for as long as the Bitmap lives.
      using (response)
        response.GetResponseStream().CopyTo(stream);
      return new Bitmap(stream);
    }

    /// <summary>
    /// Downloads the whole response body as text, read as UTF-8. Any failure returns null, which
    /// every caller treats like an empty response.
    /// </summary>
    internal string GetWebPage(Uri url) {
      using (new WaitCursor()) {
        StringBuilder stringBuilder = new StringBuilder();
        try {
          byte[] buf = new byte[8192];
          // A stateful Decoder carries a multi-byte UTF-8 sequence that is split across two
          // 8192-byte reads over into the next call, so such characters are not corrupted. The
          // char buffer is sized for the largest result of one read.
          Decoder decoder = Encoding.UTF8.GetDecoder();
          char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
          HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
          HttpWebResponse response = (HttpWebResponse)request.GetResponse();
          Stream resStream = response.GetResponseStream();
          string tempString = null;
          int count = 0;
          do {
            count = resStream.Read(buf, 0, buf.Length);
            if (count != 0) {
              int charCount = decoder.GetChars(buf, 0, count, chars, 0);
              tempString = new string(chars, 0, charCount);
              stringBuilder.Append(tempString);
            }
          } while (count > 0);
          response.Close();
        } catch (Exception ex) {
          Debug.WriteLine(ex.Message);
          return null;
        }
        return stringBuilder.ToString();
      }
    }

    /// <summary>
    /// Replaces the list with the public albums of AlbumUser. The whole form is disabled during the
    /// fetch, since this loop has no Abort check.
    /// </summary>
    internal void ListAlbums() {
      using (new WaitCursor()) {
        Abort = false;
        this.Enabled = false;
        listView1.BeginUpdate();
        try {
          listView1.Items.Clear();
          DownloadBtn.Enabled = false;
          this.InfoLbl.Text = string.Format(CustomTranslation.sFetchingAlbumsOf, AlbumUser);
          this.Update();
          System.Uri url = new System.Uri(string.Format(AlbumsUrl, AlbumUser));
          string response = GetWebPage(url);
          if (!string.IsNullOrEmpty(response)) {
            JObject jsonObject = JObject.Parse(response);
            JObject feed = (JObject)jsonObject["feed"];
            JArray albums = (JArray)feed["entry"];
            if (albums != null) {
              foreach (JObject item in albums) {
                string id = (string)item["id"]["$t"];
                // The list key is the last URL segment up to any query, e.g. "x/y/123?z" gives
                // "123"; GetAlbum and the other per-album calls use it as the album id.
                string pid = id.Split('/').Last().Split('?').First();
                string ti = CleanupTitle((string)item["title"]["$t"]);
                // Columns in order: id, cleaned title, updated date, and a downloaded marker.
                ListViewItem lvi = listView1.Items.Add(pid);
                lvi.SubItems.Add(ti);
                lvi.SubItems.Add(string.Empty);
                try {
                  DateTime pubdate = DateTime.Parse((string)item["published"]["$t"]);
                  DateTime upddate = DateTime.Parse((string)item["updated"]["$t"]);
                  lvi.SubItems[lvi.SubItems.Count - 1].Text = upddate.ToShortDateString();
                } finally {
                }
                // Add a check for an existing folder (local copy of that album)
                string folder = string.Format(@"{0}{1} - ({2})", MyDownloadDir, pid, CleanupTitle(ti));
                // The test uses the same folder shape as BW_DoWork, so an album counts as
                // downloaded as soon as its folder exists, even if it is incomplete.
                if (Directory.Exists(folder))
                  lvi.SubItems.Add(CustomTranslation.sDownloaded);
                else
                  lvi.SubItems.Add(string.Empty);
              }
              // Width -1 sizes a column to its longest item; -2 on the last column sizes it to its
              // header and fills the remaining width.
              foreach (ColumnHeader ch in listView1.Columns) {
                if (ch.Index != listView1.Columns.Count-1) ch.Width = -1;
                else ch.Width = -2;
              }
            }
            InfoLbl.Text = string.Format(CustomTranslation.sPublicAlbumsFound, listView1.Items.Count);
          } else {
            InfoLbl.Text = CustomTranslation.sUserNotFound;
          }
          // A user name is remembered for autocompletion only when at least one album was found,
          // and only once.
          if (listView1.Items.Count > 0)
            if (!textBox1.AutoCompleteCustomSource.Contains(AlbumUser))
              textBox1.AutoCompleteCustomSource.Add(AlbumUser);
        } finally {
          // Runs even when parsing throws, so the form is never left disabled and the list view
          // never stays in update mode.
          this.Enabled = true;
          listView1.EndUpdate();
        }
      }
    }

    /// <summary>
    /// Fetches the focused album's feed and shows its title, ids, photo count and the first photo's
    /// size and type in a tool tip near the bottom of the form.
    /// </summary>
    internal void ShowAlbumInfoTip() {
      using (new WaitCursor()) {
        if (listView1.SelectedItems.Count > 0 && listView1.SelectedItems[0].Focused) {
          Debug.WriteLine(listView1.SelectedItems[0].Text);
          string a = listView1.SelectedItems[0].Text;
          System.Uri url = new System.Uri(string.Format(AlbumUrl, AlbumUser, a));
          string response = GetWebPage(url);
          if (!string.IsNullOrEmpty(response)) {
            JObject jsonObject = JObject.Parse(response);
            JObject feed = (JObject)jsonObject["feed"];
            JArray photos = (JArray)feed["entry"] ?? new JArray();
            //
            string s = "\r\n";
            s += CustomTranslation.sTitle + " " + (string)feed["title"]["$t"] + "\r\n";
            if (!string.IsNullOrEmpty((string)feed["subtitle"]["$t"])) s += CustomTranslation.sSubTitle + " " + (string)feed["subtitle"]["$t"] + "\r\n";
            string[] uri = ((string)feed["id"]["$t"]).Split('/');
            s += CustomTranslation.sUserId + " " + uri[uri.Length - 3] + "\r\n";
            s += CustomTranslation.sAlbumId + " " + uri.Last() + "\r\n";
            // Size and type come from the first photo's first media$content entry; without photos
            // or such an entry, the photo count shows sNone.
            if (photos.Count > 0 && ((JArray)photos[0]["media$group"]["media$content"]).Count > 0) {
              s += CustomTranslation.sNumberOfPhotos + " " + photos.Count.ToString() + "\r\n";
              s += CustomTranslation.sHeight + " " + photos[0]["media$group"]["media$content"][0]["height"] + "px\r\n";
              s += CustomTranslation.sWidth + " " + photos[0]["media$group"]["media$content"][0]["width"] + "px\r\n";
              s += CustomTranslation.sType + " " + photos[0]["media$group"]["media$content"][0]["type"];
            } else {
              s += CustomTranslation.sNumberOfPhotos + " " + CustomTranslation.sNone;
            }
            InfoToolTip.ToolTipTitle = (string)feed["title"]["$t"];
            // Shown at InfoLbl's left edge, 16px above the form's bottom, for 5000 ms.
            InfoToolTip.Show(s, this, InfoLbl.Left, this.Height-16, 5000);
          }
        }
      }
    }
  }
}
