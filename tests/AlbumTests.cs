/*
 * Drives the main window through its album list, download, album info, preview, setup and status
 * link, with every web request going through the server in StandIn. Each test gets a fresh home
 * folder from the constructor, fills the user box and clicks List, selects rows, and then clicks a
 * button. Dialogs that a click opens, such as Summary, InputDialog and the folder browser, are
 * answered by callbacks registered with Ui.WhenShown before that click. Results are checked on the
 * controls, on the files in the download folder, and in the settings file read through
 * Ui.Settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

using Swiss;
using Xunit;

namespace PicasaDownloader.Tests {
  /// <summary>
  /// Listing, downloading and showing albums from the main window, against the stand-in server.
  /// </summary>
  public class AlbumTests {
    /// <summary>
    /// Folder name of album 1001 under the download folder: the id, then the title in brackets,
    /// with the ':' of the album's title "Summer: Holiday" shown as '#'.
    /// </summary>
    private const string Album = "1001 - (Summer# Holiday)";
    /// <summary>
    /// Home folder of this test; xUnit builds a new instance per test, so no test sees another's
    /// downloads or settings.
    /// </summary>
    private string home;

    /// <summary>
    /// Routes every web request to StandIn's server as the default proxy; tests that need other
    /// routing replace it afterwards.
    /// </summary>
    public AlbumTests() {
      home = Ui.NewHome();
      StandIn.Use();
    }

    /// <summary>
    /// Path of a file in album 1001's download folder; Downloaded("") gives the folder itself.
    /// </summary>
    private string Downloaded(string file) {
      return Path.Combine(home, "Pictures", "PicasaDownloaded", Album, file);
    }

    /// <summary>
    /// Fills the user box and clicks List, returning the album list the click fills.
    /// </summary>
    private static ListView List(Form1 form, string user) {
      Ui.Find<TextBox>(form, "textBox1").Text = user;
      Ui.Click(form, "ListBtn");
      return Ui.Find<ListView>(form, "listView1");
    }

    /// <summary>
    /// Selects and focuses a row, then pumps messages so the selection events run before the next
    /// click.
    /// </summary>
    private static void Select(ListView list, int index) {
      list.Items[index].Selected = true;
      list.Items[index].Focused = true;
      Application.DoEvents();
    }

    /// <summary>
    /// Disposing the image releases the file, which Image.FromFile holds open, so later downloads
    /// can overwrite it.
    /// </summary>
    private static Size SizeOf(string file) {
      using (Image image = Image.FromFile(file)) {
        return image.Size;
      }
    }

    [Fact]
    public void ListGivesARowPerAlbumAndRemembersTheUser() {
      // An existing album folder marks row 0 as already downloaded.
      Directory.CreateDirectory(Downloaded(""));
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          Assert.Equal(new[] { "1001", "1002" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
          Assert.Equal("Summer# Holiday", list.Items[0].SubItems[1].Text);
          // The date column shows the album's updated time as a local short date.
          Assert.Equal(DateTime.Parse("2009-08-02T18:30:00.000Z").ToShortDateString(), list.Items[0].SubItems[2].Text);
          Assert.Equal("Downloaded", list.Items[0].SubItems[3].Text);
          // Album 1002 has no folder, so its status stays blank.
          Assert.Equal("", list.Items[1].SubItems[3].Text);
          Assert.Equal("2 Public Album(s) found.", Ui.Find<LinkLabel>(form, "InfoLbl").Text);
          // A user that lists successfully is added to the box's autocompletion.
          Assert.Contains("alice", Ui.Find<TextBox>(form, "textBox1").AutoCompleteCustomSource.Cast<string>());
        }
      });
    }

    [Fact]
    public void AnUnknownUserIsNotFoundAndAnEmptyOneCannotBeListed() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "nobody");
          Assert.Empty(list.Items);
          Assert.Equal("Picasa user not found!", Ui.Find<LinkLabel>(form, "InfoLbl").Text);
          // A user not found is not added to the autocompletion.
          Assert.Empty(Ui.Find<TextBox>(form, "textBox1").AutoCompleteCustomSource);
          Ui.Find<TextBox>(form, "textBox1").Text = "";
          // An empty user name disables List.
          Assert.False(Ui.Find<Button>(form, "ListBtn").Enabled);
        }
      });
    }

    [Fact]
    public void DownloadSavesThePhotosUpTo1600pxAndCtrlDownloadTheOriginals() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          Select(list, 0);
          Ui.Click(form, "DownloadBtn");
          // The 400×300 photo keeps its size, while the 2000×1500 one comes down to 1600×1200, the
          // same 4:3 shape.
          Assert.Equal(new Size(400, 300), SizeOf(Downloaded("a b.jpg")));
          Assert.Equal(new Size(1600, 1200), SizeOf(Downloaded("big.jpg")));
          // The status column counts saved photos against the album's total, and the progress bar
          // ends at that count.
          Assert.Equal("2 of 2", list.Items[0].SubItems[3].Text);
          Assert.Equal(2, Ui.Find<ProgressBar>(form, "progressBar1").Value);
          Assert.Equal("1 Album(s) Fetched.", Ui.Find<LinkLabel>(form, "InfoLbl").Text);
          // What DownloadBtn_Click does when Ctrl is held.
          form.FullSizeDownload = true;
          // Downloads album 1001 again at full size, overwriting big.jpg with its 2000×1500
          // original.
          form.GetAlbums();
          Assert.Equal(new Size(2000, 1500), SizeOf(Downloaded("big.jpg")));
          // An empty album, whose feed has no entries
          list.Items[0].Selected = false;
          Select(list, 1);
          Ui.Click(form, "DownloadBtn");
          // No entries give "0 of 0", and Download is enabled again afterwards.
          Assert.Equal("0 of 0", list.Items[1].SubItems[3].Text);
          Assert.True(Ui.Find<Button>(form, "DownloadBtn").Enabled);
        }
      });
    }

    /// <summary>
    /// Each summary row as its column texts, in order.
    /// </summary>
    private static string[][] Rows(Summary summary) {
      return Ui.Find<ListView>(summary, "listView1").Items.Cast<ListViewItem>()
        .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
    }

    [Fact]
    public void EscapeDuringADownloadStopsItAtTheNextPhoto() {
      // Both are set on the UI thread and read after Ui.Run returns.
      bool enabled = false;
      string[] row = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          Select(list, 0);
          // Escape pressed on the window once the download has begun; it arrives while the first photo loads.
          LinkLabel status = Ui.Find<LinkLabel>(form, "InfoLbl");
          // Reacts only to the status text that starts a fetch, records whether the window is
          // enabled then, and sends Escape to the window with xdotool, waiting until it is sent.
          status.TextChanged += delegate {
            if (!status.Text.StartsWith("Fetching Album")) return;
            enabled = form.Enabled;
            Process.Start("xdotool", "windowfocus --sync " + form.Handle + " key Escape").WaitForExit();
          };
          // The summary opens at the end of the download; it is read and closed here so the click
          // on Download can return.
          Ui.WhenShown<Summary>(summary => {
            row = Assert.Single(Rows(summary));
            Ui.Click(summary, "CloseBtn");
          });
          // A click on the button gives it the focus.
          Ui.Find<Button>(form, "DownloadBtn").Focus();
          Ui.Click(form, "DownloadBtn");
          // The first photo was saved before the Escape was acted on, so one of two is counted.
          Assert.Equal("1 of 2", list.Items[0].SubItems[3].Text);
        }
      });
      // A disabled window takes no keys.
      Assert.True(enabled);
      // The summary names the photo the download stopped at and why.
      Assert.Equal(new[] { "Summer# Holiday", "big.jpg", "Aborting download, Escape key pressed." }, row);
      Assert.True(File.Exists(Downloaded("a b.jpg")));
      Assert.False(File.Exists(Downloaded("big.jpg")));
    }

    /// <summary>
    /// Sends the requests to the stand-in, but those for one photo to a port where nothing listens.
    /// </summary>
    private class Firewall : IWebProxy {
      /// <summary>
      /// Path ending of the requests sent to port 1, here "/big.jpg".
      /// </summary>
      public string Blocked;
      public ICredentials Credentials { get; set; }

      public Uri GetProxy(Uri destination) {
        // Requests whose path ends with Blocked go to port 1 on the local machine; all others go
        // to StandIn's server.
        return new Uri(destination.AbsolutePath.EndsWith(Blocked) ? "http://127.0.0.1:1/" : StandIn.Proxy);
      }

      public bool IsBypassed(Uri host) {
        // No host bypasses the proxy, so every request goes through GetProxy.
        return false;
      }
    }

    [Fact]
    public void APhotoThatCanNotBeFetchedIsListedInTheSummary() {
      // Replaces the proxy set by the constructor, so only big.jpg fails.
      WebRequest.DefaultWebProxy = new Firewall { Blocked = "/big.jpg" };
      string[][] rows = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          Select(list, 0);
          Ui.WhenShown<Summary>(summary => {
            rows = Rows(summary);
            Ui.Click(summary, "CloseBtn");
          });
          Ui.Click(form, "DownloadBtn");
        }
      });
      Assert.True(File.Exists(Downloaded("a b.jpg")));
      Assert.False(File.Exists(Downloaded("big.jpg")));
      // The failed photo's row carries the default translation's download-failure message.
      Assert.Equal(new[] { "Summer# Holiday", "big.jpg", new Form1.CustomTranslations(null).sPicasaDown }, Assert.Single(rows));
    }

    [Fact]
    public void AlbumInfoShowsTheAlbumInATooltip() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          string text = null;
          // With owner drawing, the Draw event hands over the text the tooltip shows.
          form.InfoToolTip.OwnerDraw = true;
          form.InfoToolTip.Draw += (sender, e) => text = e.ToolTipText;
          // Album Info on the row, then the text the tooltip draws
          Func<int, string> info = index => {
            text = null;
            Select(list, index);
            list.ContextMenuStrip.Items["InfoMenuItem"].PerformClick();
            for (int i = 0; i < 20 && text == null; i++) {
              Application.DoEvents();
              System.Threading.Thread.Sleep(50);
            }
            return text;
          };
          // The tooltip shows the title with its ':', unlike the list, and the first photo's size
          // and type.
          Assert.Equal("\r\nTitle: Summer: Holiday\r\nSubtitle: At sea\r\nUser Id: alice\r\nAlbum Id: 1001\r\n" +
            "Number of Photos: 2\r\nHeight: 300px\r\nWidth: 400px\r\nType: image/jpeg", info(0));
          Assert.Equal("Summer: Holiday", form.InfoToolTip.ToolTipTitle);
          // An empty album, with no subtitle
          list.Items[0].Selected = false;
          // Without subtitle and photos, those lines drop out and the count reads "none".
          Assert.Equal("\r\nTitle: Cakes & \"Candles\"\r\nUser Id: alice\r\nAlbum Id: 1002\r\nNumber of Photos: none", info(1));
        }
      });
    }

    [Fact]
    public void PreviewWritesAPageOfThumbnailsLinkingToThePhotos() {
      // The preview page is written to this fixed file in the temp folder; it is deleted first so
      // an old page can't pass the check.
      string page = Path.Combine(Path.GetTempPath(), "PicasaDownloader.html");
      File.Delete(page);
      string empty = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          ListView list = List(form, "alice");
          Select(list, 1);
          // Under Mono, Process.Start of the page throws after the page is written.
          Record.Exception(() => list.ContextMenuStrip.Items["PreviewMenuItem"].PerformClick());
          // The page of album 1002 is kept before album 1001's preview overwrites the file.
          empty = File.ReadAllText(page);
          list.Items[1].Selected = false;
          Select(list, 0);
          Record.Exception(() => list.ContextMenuStrip.Items["PreviewMenuItem"].PerformClick());
        }
      });
      // An empty album, whose title's markup characters the page shows as text
      XNamespace x = "http://www.w3.org/1999/xhtml";
      // The page is parsed as XML, which would fail on an unescaped '&'; DTD processing is set to
      // Ignore so a document type declaration neither stops nor changes the parse.
      XDocument document = XDocument.Load(XmlReader.Create(new StringReader(empty), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
      // In the title the quotes are shown as '#', while the meta description keeps them.
      Assert.Equal("Cakes & #Candles# by alice", document.Root.Element(x + "head").Element(x + "title").Value);
      Assert.Equal("Cakes & \"Candles\"", document.Descendants(x + "meta").Single(m => (string)m.Attribute("name") == "Description").Attribute("content").Value);
      Assert.Empty(document.Descendants(x + "img"));
      string html = File.ReadAllText(page);
      Assert.Contains("<title>Summer# Holiday by alice</title>", html);
      // Each photo links to its full image and shows its s144 thumbnail.
      Assert.Contains("href=\"http://picasaweb.google.com/photos/alice/1001/a b.jpg\"><img src=\"http://picasaweb.google.com/photos/alice/1001/s144/a b.jpg\"", html);
      Assert.Contains("href=\"http://picasaweb.google.com/photos/alice/1001/big.jpg\"><img src=\"http://picasaweb.google.com/photos/alice/1001/s144/big.jpg\"", html);
    }

    /// <summary>
    /// Opens Setup and enters the pattern in the input dialog, confirming with OK.
    /// </summary>
    private static void Setup(Form1 form, string pattern) {
      Ui.WhenShown<InputDialog>(dialog => {
        Ui.Find<TextBox>(dialog, "InputBox").Text = pattern;
        Ui.Click(dialog, "OKBtn");
      });
      Ui.Click(form, "SetupBtn");
    }

    [Fact]
    public void SetupStoresTheNamingPatternThatTheNextDownloadUses() {
      string shown = null, help = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          // The first Setup is cancelled, to read the pattern and help the dialog starts with.
          Ui.WhenShown<InputDialog>(dialog => {
            shown = dialog.Input;
            help = dialog.Help;
            Ui.Click(dialog, "CancelBtn");
          });
          Ui.Click(form, "SetupBtn");
          Setup(form, "{Album}-{NUMBER}.jpg");
          Select(List(form, "alice"), 0);
          Ui.Click(form, "DownloadBtn");
        }
      });
      Assert.Equal("{Original Name}", shown);
      // The help lists the pattern's placeholders, one per line.
      Assert.Contains("  {Original Name}\r\n  {Number}\r\n  {Id}\r\n  {Owner}\r\n  {Album}\r\n", help);
      using (IniFile ini = Ui.Settings()) {
        Assert.Equal("{Album}-{NUMBER}.jpg", ini.ReadString("Setup", "Pattern", ""));
      }
      // With this pattern the two photos are named after the album with their numbers 0001 and
      // 0002.
      Assert.True(File.Exists(Downloaded("Summer# Holiday-0001.jpg")));
      Assert.True(File.Exists(Downloaded("Summer# Holiday-0002.jpg")));
    }

    [Fact]
    public void APatternLeadingOutOfTheDownloadFolderIsListedInTheSummary() {
      string[] row = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          // A pattern whose name climbs three folders up from the album folder.
          Setup(form, "../../../{Original Name}");
          Select(List(form, "alice"), 0);
          Ui.WhenShown<Summary>(summary => {
            ListViewItem item = Ui.Find<ListView>(summary, "listView1").Items[0];
            // The summary's second column holds the file name tried, the third the message.
            row = new[] { item.SubItems[1].Text, item.SubItems[2].Text };
            Ui.Click(summary, "CloseBtn");
          });
          Ui.Click(form, "DownloadBtn");
        }
      });
      Assert.Equal("Some issue with the file name: " + row[0] + "!", row[1]);
      Assert.EndsWith("../../../a b.jpg", row[0]);
      // The photo is not written at the place the pattern points to.
      Assert.False(File.Exists(Path.Combine(Ui.Base, "a b.jpg")));
    }

    /// <summary>
    /// Raises the link's click with the chosen mouse button by invoking LinkLabel's protected
    /// OnLinkClicked.
    /// </summary>
    private static void ClickLink(LinkLabel link, MouseButtons button) {
      typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0], button) });
    }

    [Fact]
    public void TheStatusLinkChangesAndOpensTheDownloadFolder() {
      string chosen = Path.Combine(home, "Chosen");
      Directory.CreateDirectory(chosen);
      // Records the folder that the program opens Windows Explorer with.
      string bin = Path.Combine(home, "bin");
      Directory.CreateDirectory(bin);
      string opened = Path.Combine(home, "opened");
      File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
      Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
      Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          LinkLabel link = Ui.Find<LinkLabel>(form, "InfoLbl");
          // The window's private folder dialog, so the callback can set the path it returns.
          FolderBrowserDialog browser = (FolderBrowserDialog)typeof(Form1)
            .GetField("folderBrowserDialog1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
          // Answers the folder dialog opened by the right click: picks the folder and accepts.
          Ui.WhenShown<Form>(dialog => {
            browser.SelectedPath = chosen;
            ((Button)dialog.AcceptButton).PerformClick();
          });
          // Left click opens the download folder; right click lets the user choose another.
          ClickLink(link, MouseButtons.Left);
          Opened(opened, 1);
          ClickLink(link, MouseButtons.Right);
          ClickLink(link, MouseButtons.Left);
          Opened(opened, 2);
          Select(List(form, "alice"), 0);
          Ui.Click(form, "DownloadBtn");
        }
      });
      using (IniFile ini = Ui.Settings()) {
        Assert.Equal(chosen, ini.ReadString("Setup", "DownloadPath", ""));
      }
      Assert.True(File.Exists(Path.Combine(chosen, Album, "a b.jpg")));
      // The first folder is opened with '\' separators and a trailing '/', the chosen one with a
      // trailing '/'.
      Assert.Equal(new[] { Path.Combine(home, "Pictures") + "\\PicasaDownloaded\\/", chosen + "/" }, File.ReadAllLines(opened));
    }

    /// <summary>
    /// Waits up to 50 × 100 ms, five seconds, until the file has the given number of lines; on
    /// time-out it returns anyway and the later assertions fail.
    /// </summary>
    private static void Opened(string file, int times) {
      for (int i = 0; i < 50 && (!File.Exists(file) || File.ReadAllLines(file).Length < times); i++)
        System.Threading.Thread.Sleep(100);
    }

    [Fact]
    public void TheListedUsersAreOfferedAgainAtTheNextStart() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          List(form, "alice");
          // Closing the window saves the listed users, which the next window reads.
          form.Close();
        }
        using (Form1 form = Ui.Open()) {
          Assert.Equal(new[] { "alice" }, Ui.Find<TextBox>(form, "textBox1").AutoCompleteCustomSource.Cast<string>());
        }
      });
      using (IniFile ini = Ui.Settings()) {
        // The users are stored under Autocompletion, numbered from 1.
        Assert.Equal("alice", ini.ReadString("Autocompletion", "1", ""));
      }
    }
  }
}
