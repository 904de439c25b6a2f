/*
 * Tests that drive Form1 and TranslationDlg inside Ui.Run, checking the .resource files under
 * TranslationDlg.ResourcePath and the Setup/Language value in the settings. Resource, Read,
 * Choose, Row and Raise are helpers shared by the tests. A handler registered with Ui.WhenShown
 * runs once the dialog opens, so each test registers it before the click on TranslateBtn that
 * opens the dialog. Values collected inside the handler are asserted after Ui.Run returns.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

using Swiss;
using Xunit;

namespace PicasaDownloader.Tests {
  /// <summary>
  /// Translating the program's texts through TranslationDlg, with the stand-in's translate_t page.
  /// </summary>
  public class TranslationTests {
    /// <summary>
    /// xUnit creates a new instance for every Fact, so these two calls run before each test.
    /// </summary>
    public TranslationTests() {
      Ui.NewHome();
      StandIn.Use();
    }

    /// <summary>
    /// For "de-DE" this gives ResourcePath/PicasaDownloader.de-DE.resource.
    /// </summary>
    private static string Resource(string language) {
      return Path.Combine(TranslationDlg.ResourcePath, "PicasaDownloader." + language + ".resource");
    }

    /// <summary>
    /// Copies every key and value of the language's resource file into a Hashtable; ResourceReader
    /// throws if the file does not exist.
    /// </summary>
    private static Hashtable Read(string language) {
      Hashtable texts = new Hashtable();
      using (ResourceReader reader = new ResourceReader(Resource(language))) {
        foreach (DictionaryEntry entry in reader)
          texts[entry.Key] = entry.Value;
      }
      return texts;
    }

    /// <summary>
    /// Matches by display text such as "German (Germany)" rather than by code; First throws if no
    /// item matches.
    /// </summary>
    private static void Choose(TranslationDlg dialog, string language) {
      ComboBox selector = Ui.Find<ComboBox>(dialog, "languageSelector");
      selector.SelectedItem = selector.Items.Cast<object>().First(item => item.ToString() == language);
    }

    /// <summary>
    /// IndexOfKey returns -1 for an unknown key, and the indexer then throws, so a missing row
    /// fails the test.
    /// </summary>
    private static ListViewItem Row(TranslationDlg dialog, string key) {
      ListView view = Ui.Find<ListView>(dialog, "TranslationView");
      return view.Items[view.Items.IndexOfKey(key)];
    }

    /// <summary>
    /// Calls a non-public On* handler by reflection, with e as its only argument, so the event is
    /// raised without real mouse or keyboard input.
    /// </summary>
    private static void Raise(Control control, string method, EventArgs e) {
      control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    [Fact]
    public void TheStartWritesTheEnglishTextsAndShowsTheChosenLanguage() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          Hashtable english = Read("en-US");
          // The English file must hold exactly one entry per public field and property of
          // Form1.CustomTranslations.
          Assert.Equal(typeof(Form1.CustomTranslations).GetFields().Length + typeof(Form1.CustomTranslations).GetProperties().Length, english.Count);
          Assert.Equal("{0} Album(s) Fetched.", english["sAlbumsFetched"]);
          Assert.Equal("List", english["cListBtn"]);
        }
        // Only cListBtn is written, so the German file is partial.
        using (ResourceWriter writer = new ResourceWriter(Resource("de-DE"))) {
          writer.AddResource("cListBtn", "Auflisten");
        }
        using (IniFile ini = Ui.Settings()) {
          ini.WriteString("Setup", "Language", "de-DE");
          ini.UpdateFile();
        }
        using (Form1 form = Ui.Open()) {
          Assert.Equal("Auflisten", Ui.Find<Button>(form, "ListBtn").Text);
        }
        // No file exists for xx-XX, so the next form must show the English text.
        using (IniFile ini = Ui.Settings()) {
          ini.WriteString("Setup", "Language", "xx-XX");
          ini.UpdateFile();
        }
        using (Form1 form = Ui.Open()) {
          Assert.Equal("List", Ui.Find<Button>(form, "ListBtn").Text);
        }
      });
      // Read after Ui.Run returns: the Language key must be absent, although xx-XX was the last
      // value written.
      using (IniFile ini = Ui.Settings()) {
        Assert.False(ini.ValueExists("Setup", "Language"));
      }
    }

    [Fact]
    public void TheDialogGroupsTheTextsAndLoadsTheChosenLanguage() {
      // ResourceWriter cannot create the file unless the directory exists, and no form has been
      // opened yet.
      Directory.CreateDirectory(TranslationDlg.ResourcePath);
      using (ResourceWriter writer = new ResourceWriter(Resource("nl-NL"))) {
        writer.AddResource("cListBtn", "Toon");
      }
      string[] groups = null, label = null;
      string original = null, translated = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          Ui.WhenShown<TranslationDlg>(dialog => {
            groups = Ui.Find<ListView>(dialog, "TranslationView").Groups.Cast<ListViewGroup>().Select(g => g.Header).ToArray();
            // Column 1 holds the English text and column 2 the translation.
            original = Row(dialog, "sAlbumsFetched").SubItems[1].Text;
            Choose(dialog, "Dutch (Netherlands)");
            translated = Row(dialog, "cListBtn").SubItems[2].Text;
            // The label joins the code and Google Translate's coverage, and is read again after
            // switching to German.
            label = new[] { Ui.Find<Label>(dialog, "label1").Text, null };
            Choose(dialog, "German (Germany)");
            label[1] = Ui.Find<Label>(dialog, "label1").Text;
            Ui.Click(dialog, "CancelBtn");
          });
          Ui.Click(form, "TranslateBtn");
        }
      });
      Assert.Equal(new[] { "Tooltip", "Messages", "Setup", "Patterns", "Errors", "Buttons", "Columns", "Labels", "Menus" }, groups);
      Assert.Equal("{0} Album(s) Fetched.", original);
      Assert.Equal("Toon", translated);
      Assert.Equal(new[] { "nl-NL | Google Translate unavailable", "de-DE | Google Translate available for: de" }, label);
    }

    [Fact]
    public void ProposalsFillTheTranslationsAndAMissingPlaceholderTurnsTheRowRed() {
      string[] proposed = null;
      bool[] red = null;
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          Ui.WhenShown<TranslationDlg>(dialog => {
            Choose(dialog, "German (Germany)");
            ListView view = Ui.Find<ListView>(dialog, "TranslationView");
            Row(dialog, "cListBtn").Selected = true;
            // Proposes a translation only for the selected cListBtn row.
            view.ContextMenuStrip.Items["proposeTranslationToolStripMenuItem"].PerformClick();
            string selected = Row(dialog, "cListBtn").SubItems[2].Text;
            // Filled before propose-all runs; the expected "kept" shows that propose-all leaves a
            // filled translation alone.
            Row(dialog, "sAlbumsFetched").SubItems[2].Text = "kept";
            view.ContextMenuStrip.Items["proposeAllToolStripMenuItem"].PerformClick();
            proposed = new[] { selected, Row(dialog, "sAlbumsFetched").SubItems[2].Text, Row(dialog, "sPublicAlbumsFound").SubItems[2].Text };
            // Edit in place: F2, then Escape drops the text and Enter keeps it.
            ListViewItem row = Row(dialog, "sFetchingAlbum");
            view.FocusedItem = row;
            Raise(view, "OnKeyUp", new KeyEventArgs(Keys.F2));
            // Single throws unless F2 opened exactly one TextBox inside the view.
            TextBox editor = view.Controls.OfType<TextBox>().Single();
            editor.Text = "dropped";
            // A letter whose code ends in 0x0D, as Enter's does
            Raise(editor, "OnKeyPress", new KeyPressEventArgs('č'));
            // 27 is Escape, so "dropped" is discarded and the row keeps its text, which the
            // expected "Fetching Album {0} of {1}." confirms.
            Raise(editor, "OnKeyPress", new KeyPressEventArgs((char)27));
            string afterEscape = row.SubItems[2].Text;
            bool redBefore = row.BackColor == System.Drawing.Color.Red;
            // The two column widths plus 5 pixels land inside the translation column, and the
            // row's top plus 2 lands inside the row.
            int x = view.Columns[0].Width + view.Columns[1].Width + 5;
            Raise(view, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, x, row.Bounds.Y + 2, 0));
            // The double click reuses the editor instance found after F2.
            editor.Text = "Album holen";
            // Enter commits "Album holen". It lacks the {0} and {1} of the English text, so the
            // row turns red.
            Raise(editor, "OnKeyPress", new KeyPressEventArgs('\r'));
            red = new[] { redBefore, row.BackColor == System.Drawing.Color.Red };
            proposed = proposed.Concat(new[] { afterEscape, row.SubItems[2].Text }).ToArray();
            Ui.Click(dialog, "CancelBtn");
          });
          Ui.Click(form, "TranslateBtn");
        }
      });
      Assert.Equal(new[] { "Auflisten", "kept", "{0} Öffentliche Album(s) gefunden.", "Fetching Album {0} of {1}.", "Album holen" }, proposed);
      Assert.Equal(new[] { false, true }, red);
    }

    [Fact]
    public void OkTranslatesTheWindowAndKeepsTheLanguageWhileCancelChangesNothing() {
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          // OK with no text translated keeps the window's texts
          Ui.WhenShown<TranslationDlg>(dialog => Ui.Click(dialog, "OKBtn"));
          Ui.Click(form, "TranslateBtn");
          // OK with nothing translated leaves the button's English text.
          Assert.Equal("List", Ui.Find<Button>(form, "ListBtn").Text);
          Ui.WhenShown<TranslationDlg>(dialog => {
            // "en", the language it opens with, has no entry of its own
            Ui.Click(dialog, "UseBtn");
            Choose(dialog, "German (Germany)");
            Ui.Click(dialog, "UseBtn");
            Ui.Click(dialog, "CancelBtn");
          });
          Ui.Click(form, "TranslateBtn");
          // Use was clicked for German, but Cancel writes no resource file.
          Assert.False(File.Exists(Resource("de-DE")));
          Assert.Equal("List", Ui.Find<Button>(form, "ListBtn").Text);

          Button list = Ui.Find<Button>(form, "ListBtn");
          int right = list.Right;
          Ui.WhenShown<TranslationDlg>(dialog => {
            Choose(dialog, "German (Germany)");
            Ui.Find<ListView>(dialog, "TranslationView").ContextMenuStrip.Items["proposeAllToolStripMenuItem"].PerformClick();
            // Propose-all fills the German texts, and Use then OK writes them and translates the
            // open form.
            Ui.Click(dialog, "UseBtn");
            Ui.Click(dialog, "OKBtn");
          });
          Ui.Click(form, "TranslateBtn");
          Assert.Equal("Auflisten", Read("de-DE")["cListBtn"]);
          Assert.Equal("Auflisten", list.Text);
          // The right edge stays put while the text changes, and the text box must still end at or
          // before the button's left edge.
          Assert.Equal(right, list.Right);
          Assert.True(Ui.Find<TextBox>(form, "textBox1").Right <= list.Left);
          Ui.Find<TextBox>(form, "textBox1").Text = "alice";
          Ui.Click(form, "ListBtn");
          // The album message now uses the German text, with {0} filled by the count.
          Assert.Equal("2 Öffentliche Album(s) gefunden.", Ui.Find<LinkLabel>(form, "InfoLbl").Text);
        }
      });
      using (IniFile ini = Ui.Settings()) {
        // OK stored de-DE as the language in the settings.
        Assert.Equal("de-DE", ini.ReadString("Setup", "Language", ""));
      }
    }
  }
}
