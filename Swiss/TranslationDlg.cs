/*
 * A modal dialog for editing UI text translations that are stored as .NET resource files under the
 * user's application-data folder. A Translations object, which callers subclass, exposes its texts
 * as public string fields and properties; reflection reads them into a three-column list of key,
 * original and translation, and writes them back by key. Loading layers the en-US resource file
 * onto the originals and the target-language file onto the translations. Users edit cells in
 * place, may ask Google Translate for proposals, and on OK the translation column is saved. The
 * static helpers seed the en-US file once and later apply a saved language to a Translations
 * object at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Swiss
{
    public class TranslationDlg : Form, IDisposable
    {
        /// <summary>
        /// Base for the caller's string table: the public fields and properties of the runtime
        /// subclass are the translatable texts, and only those marked with a DescriptionAttribute
        /// appear in the dialog, grouped by that description.
        /// </summary>
        public class Translations
        {
            #region Constructors

            public Translations()
            {
            }

            #endregion Constructors

            #region Fields

            /// <summary>
            /// Only set by the dialog constructor; both properties are internal, so the public-only
            /// reflection used for loading, saving and TranslateMember never lists them as texts.
            /// </summary>
            System.Globalization.CultureInfo currentCultureInfo;
            System.Globalization.RegionInfo currentRegionInfo;

            #endregion Fields

            #region Properties

            /// <summary>
            /// Gets or sets the current culture info.
            /// </summary>
            /// <value>The current culture info.</value>
            internal System.Globalization.CultureInfo CurrentCultureInfo
            {
                get { return currentCultureInfo; }
                set { currentCultureInfo = value; }
            }

            /// <summary>
            /// Gets or sets the current region info.
            /// </summary>
            /// <value>The current region info.</value>
            internal System.Globalization.RegionInfo CurrentRegionInfo
            {
                get { return currentRegionInfo; }
                set { currentRegionInfo = value; }
            }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Sets a control's Text and returns how much its Bounds moved or grew as a result, so
            /// the caller can shift neighbours; for example, an auto-sizing label that goes from
            /// width 35 to 60 yields a rectangle whose Width is 25 and whose other members are 0.
            /// </summary>
            public System.Drawing.Rectangle SetText(Control c, string text)
            {
                System.Drawing.Rectangle rc = (System.Drawing.Rectangle)c.GetType().GetProperty("Bounds").GetValue(c, null);
                c.GetType().GetProperty("Text").SetValue(c, text, null);
                System.Drawing.Rectangle ra = (System.Drawing.Rectangle)c.GetType().GetProperty("Bounds").GetValue(c, null);
                return new System.Drawing.Rectangle(
                    ra.Left - rc.Left, ra.Top - rc.Top, ra.Width - rc.Width, ra.Height - rc.Height);
            }

            /// <summary>
            /// Looks for a public property named Key first and then a public field; the member must
            /// accept a string, or SetValue throws. Keys with no matching member are only reported
            /// to the debug output.
            /// </summary>
            internal void TranslateMember(string Key, string Value)
            {
                System.Reflection.PropertyInfo pi = GetType().GetProperty(Key);
                if (pi != null)
                {
                    pi.SetValue(this, Value, null);
                }
                else
                {
                    System.Reflection.FieldInfo fi = GetType().GetField(Key);
                    if (fi != null)
                    {
                        fi.SetValue(this, Value);
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine(string.Format("Translation property or field not found: {0}", Key));
                    }
                }
            }

            #endregion Methods
        }

        /// <summary>
        /// Combo box entry: Name is the culture's English name and is shown through ToString (and
        /// so is the sort key), while Value is its IETF tag.
        /// </summary>
        private class LanguageComboBoxItem
        {
            #region Fields

            public string Name;
            public string Value;

            #endregion Fields

            #region Constructors

            public LanguageComboBoxItem(string Name, string Value)
            {
                this.Name = Name;
                this.Value = Value;
            }

            #endregion Constructors

            #region Methods

            public override string ToString()
            {
                return Name;
            }

            #endregion Methods
        }

        /// <summary>
        /// Folder that holds every resource file: the roaming application-data folder plus the
        /// product name. When the product name is empty, the last segment of the executable's
        /// directory, passed through Path.ChangeExtension, is used instead. The folder is not
        /// created here.
        /// </summary>
        public static string ResourcePath
        {
            get
            {
                string exepath = Path.GetDirectoryName(Application.ExecutablePath);
                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string apppath = Application.ProductName;
                if (string.IsNullOrEmpty(apppath))
                {
                    string[] parts = exepath.Split(Path.DirectorySeparatorChar);
                    apppath = Path.ChangeExtension(parts[parts.Length - 1], "");
                }
                return Path.Combine(appdata, apppath);
            }
        }

        /// <summary>
        /// Static, so it is shared between every dialog instance and the rest of the program; it
        /// holds the language the user chose to apply.
        /// </summary>
        private static string useLanguage;

        public static string UseLanguage
        {
            get { return useLanguage; }
            set { useLanguage = value; }
        }

        private System.Windows.Forms.ListView listView1;

        private System.Windows.Forms.Button CancelBtn;
        private System.Windows.Forms.Button OKBtn;
        private ComboBox languageSelector;
        private ListView TranslationView;
        private ColumnHeader idHeader;
        private ColumnHeader fromHeader;
        private ColumnHeader toHeader;
        /// <summary>
        /// Maps each language tag offered by Google Translate (such as "de" or "zh-CN") to its
        /// display name; it stays empty when the page can't be fetched, and then no proposals are
        /// offered.
        /// </summary>
        private Dictionary<string, string> GoogleTranslations = new Dictionary<string, string>();
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem proposeTranslationToolStripMenuItem;
        private ToolStripMenuItem proposeAllToolStripMenuItem;
        private Button UseBtn;
        private Label label1;
        /// <summary>
        /// Floating editor placed over a list view cell; its Tag holds the sub-item being edited,
        /// or null when no edit is pending.
        /// </summary>
        private TextBox textBox;
        private string language;

        /// <summary>
        /// SetGoogleLanguages performs a network request, so building the dialog waits for it.
        /// Language stays null with this constructor until a language is selected.
        /// </summary>
        public TranslationDlg()
        {
            InitializeComponent();
            textBox = new TextBox();
            textBox.Hide();
            SetGoogleLanguages();
            AddLocales();
        }

        /// <summary>
        /// Translation must be assigned before SetLanguage: selecting the combo entry raises
        /// SelectedIndexChanged, whose handler calls LoadTranslation, which reflects over
        /// Translation. The list is therefore loaded by that handler and again by the explicit call
        /// below.
        /// </summary>
        public TranslationDlg(Translations Translation, string TranslateTo)
            : this()
        {
            this.Translation = Translation;
            SetLanguage(TranslateTo);
            LoadTranslation(TranslateTo);
            // Publishes the dialog's language up front so callers see it even if the Set language
            // button is never pressed.
            UseLanguage = Language;

            Translation.CurrentCultureInfo = System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag(TranslateTo);
            // RegionInfo can't be built from a neutral culture such as "de", only from a specific
            // one such as "de-DE", so the region is left unchanged for neutral tags.
            if (!Translation.CurrentCultureInfo.IsNeutralCulture)
            {
            	Translation.CurrentRegionInfo = new System.Globalization.RegionInfo(Translation.CurrentCultureInfo.LCID);
            }
        }

        /// <summary>
        /// True when Google lists the exact tag or its part before the first hyphen; for "de-DE"
        /// both "de-DE" and "de" are tried. Language must be non-null here.
        /// </summary>
        private bool CanTranslate
        {
            get
            {
                string l = Language;
                if (l.Contains('-'))
                {
                    l = l.Remove(l.IndexOf('-'));
                }
                return GoogleTranslations.ContainsKey(Language) || GoogleTranslations.ContainsKey(l);
            }
        }

        private string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Same lookup as CanTranslate, but returns whichever key matched, preferring the full tag,
        /// or an empty string when neither is listed.
        /// </summary>
        private string SupportedLanguage
        {
            get
            {
                string l = Language;
                if (l.Contains('-'))
                {
                    l = l.Remove(l.IndexOf('-'));
                }
                if (GoogleTranslations.ContainsKey(Language))
                {
                    return Language;
                }
                if (GoogleTranslations.ContainsKey(l))
                {
                    return l;
                }
                return "";
            }
        }

        private Translations Translation
        {
            get { return translation; }
            set { translation = value; }
        }

        /// <summary>
        /// Frees the designer's component container (which owns the context menu) before the form
        /// itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void System.IDisposable.Dispose()
        {
            base.Dispose();
        }

        #region Private Fields

        private System.ComponentModel.IContainer components = null;
        private Translations translation;

        #endregion Private Fields

        #region Private Methods

        /// <summary>
        /// Reads the whole response into memory and then picks a text encoding. The charset comes
        /// from the Content-Type header if present; otherwise the body is scanned as ASCII for
        /// "charset=" and cut at the next double quote, so a body containing charset=utf-8"&gt;
        /// yields utf-8 after the trailing quote and '&gt;' are trimmed. With no charset, or one
        /// that Encoding.GetEncoding rejects, the body is decoded as ASCII.
        /// </summary>
        private static String DecodeData(System.Net.WebResponse w)
        {
            string charset = null;
            string contenttype = w.Headers["content-type"];
            if (contenttype != null)
            {
                int ix = contenttype.IndexOf("charset=");
                if (ix != -1)
                {
                    charset = contenttype.Substring(ix + 8);
                    System.Console.WriteLine("Detected Charset: " + charset);
                }
            }
            // The body is buffered so it can be read twice: once as ASCII to find a meta charset
            // and once with the chosen encoding.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            byte[] buf = new byte[1024];
            System.IO.Stream s = w.GetResponseStream();
            int nr = s.Read(buf, 0, buf.Length);
            while (nr > 0)
            {
                ms.Write(buf, 0, nr);
                nr = s.Read(buf, 0, buf.Length);
            }
            s.Close();

            if (charset == null)
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                System.IO.StreamReader sr1 = new System.IO.StreamReader(ms, System.Text.Encoding.ASCII);
                string s1 = sr1.ReadToEnd();
                if (s1 != null)
                {
                    int ix1 = s1.IndexOf("charset=");
                    int ex = -1;
                    if (ix1 != -1)
                    {
                        ex = s1.IndexOf("\"", ix1);
                        if (ex != -1)
                        {
                            int mk = ix1 + 8;
                            charset = s1.Substring(mk, ex - mk + 1); // expects ISO-8859-1
                            charset = charset.TrimEnd(new char[] { '>', '\"' });
                            System.Console.WriteLine("META: charset=" + charset);
                        }
                    }
                }
            }
            System.Text.Encoding encoding = null;
            if (charset == null)
            {
                encoding = System.Text.Encoding.ASCII;
            }
            else
            {
                try
                {
                    encoding = System.Text.Encoding.GetEncoding(charset);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Exception: GetEncoding: " + charset);
                    System.Console.WriteLine(e.ToString());
                    encoding = System.Text.Encoding.ASCII;
                }
            }
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            StreamReader sr = new System.IO.StreamReader(ms, encoding);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Fills the selector with every specific culture plus installed Win32 ones; setting Sorted
        /// orders entries by English name.
        /// </summary>
        private void AddLocales()
        {
            languageSelector.Items.Clear();
            // Obtain all specific cultures on the computer.
            System.Globalization.CultureInfo[] cultures =
                 System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures |
                 System.Globalization.CultureTypes.InstalledWin32Cultures);
            foreach (System.Globalization.CultureInfo culture in cultures)
            {
                languageSelector.Items.Add(new LanguageComboBoxItem(culture.EnglishName, culture.IetfLanguageTag));
            }
            languageSelector.Sorted = true;
        }

        /// <summary>
        /// The item key is the string id, which LoadTranslation later finds with IndexOfKey. The
        /// translation column starts empty, and groups are created on first use and shared by name.
        /// </summary>
        private int AddTranslationItem(string Key, string Value, string Group)
        {
            ListViewItem lvi = TranslationView.Items.Add(Key, Key, -1);
            lvi.SubItems.Add(Value);
            lvi.SubItems.Add("");
            if (TranslationView.Groups[Group] == null)
            {
                TranslationView.Groups.Add(Group, Group);
            }
            lvi.Group = TranslationView.Groups[Group];
            return lvi.Index;
        }

        /// <summary>
        /// Rows are painted red when the translated and the original text hold different
        /// placeholders. The pattern only matches single-digit placeholders such as {0}.
        /// </summary>
        private void CheckItem(ListViewItem lvi)
        {
            // Compares the distinct, sorted sets of placeholders. For an original "Saved {0} of
            // {1}" and a translation "{1} von {0} gespeichert" both sets are {0},{1}, so the row
            // stays normal; an empty translation turns the row red whenever the original holds any
            // placeholder.
            if (!System.Text.RegularExpressions.Regex.Matches(lvi.SubItems[2].Text, "{(\\d)}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Distinct().OrderBy(v => v).SequenceEqual(
                System.Text.RegularExpressions.Regex.Matches(lvi.SubItems[1].Text, "{(\\d)}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Distinct().OrderBy(v => v)))
            {
                lvi.BackColor = System.Drawing.Color.Red;
            }
            else
            {
                lvi.BackColor = System.Drawing.SystemColors.Window;
            }
        }

        /// <summary>
        /// Rechecks every row, because a single edit is committed through the shared editor without
        /// tracking which row changed.
        /// </summary>
        private void CheckItems()
        {
            foreach (ListViewItem lvi in TranslationView.Items)
            {
                CheckItem(lvi);
            }
            TranslationView.Update();
        }

        /// <summary>
        /// Any failure, whether in the request, the response or decoding, is swallowed and returns
        /// null; both callers treat null or empty as "no page".
        /// </summary>
        private String GetWebPage(Uri url)
        {
            using (new WaitCursor())
            {
                try
                {
                    // This is the default URL we work with
                    System.Net.HttpWebRequest httpReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

                    // This is the response info back from the website
                    System.Net.HttpWebResponse httpResp = (System.Net.HttpWebResponse)httpReq.GetResponse();

                    return DecodeData(httpResp);
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Debug.WriteLine(exc.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole list for one language in three passes: reflected members supply
        /// default originals, the en-US file overrides the originals, and the target file fills the
        /// translation column. Member values must be non-null, since ToString is called on them.
        /// </summary>
        private void LoadTranslation(string TranslatingTo)
        {
            string resourcepath = string.Empty;

            Language = TranslatingTo;

            TranslationView.Items.Clear();
            TranslationView.Groups.Clear();
            // Only public members of the runtime type are listed, and the loop skips those without
            // a DescriptionAttribute.
            for (int i = 0; i < Translation.GetType().GetFields().Length; i++)
            {
                System.Reflection.FieldInfo fi = Translation.GetType().GetFields()[i];
                string Group = "None";
                System.ComponentModel.DescriptionAttribute[] attrs =
                    (System.ComponentModel.DescriptionAttribute[])
                        fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute),
                            false);  
                if (attrs.Length > 0)
                {
                    Group = attrs[0].Description;
                }
                else
                {
                    continue;
                }
                string Key = fi.Name;
                string Value = fi.GetValue(Translation).ToString();
                AddTranslationItem(Key, Value, Group);
            }
            for (int i = 0; i < Translation.GetType().GetProperties().Length; i++)
            {
                System.Reflection.PropertyInfo fi = Translation.GetType().GetProperties()[i];
                string Group = "None";
                System.ComponentModel.DescriptionAttribute[] attrs =
                    (System.ComponentModel.DescriptionAttribute[])
                        fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute),
                            false);
                if (attrs.Length > 0)
                {
                    Group = attrs[0].Description;
                }
                else
                {
                    continue;
                }
                string Key = fi.Name;
                string Value = fi.GetValue(Translation, null).ToString();
                AddTranslationItem(Key, Value, Group);
            }
            // The originals always come from the en-US file, whatever language is being edited.
            // Keys found only in a file are added under the "None" group with "**Error**" as their
            // original text.
            resourcepath = Path.Combine(ResourcePath, String.Format("PicasaDownloader.{0}.resource", "en-US"));
            if (File.Exists(resourcepath))
            {
                System.Diagnostics.Debug.WriteLine("Loading translation: " + resourcepath);
                System.Resources.ResourceReader rr = new System.Resources.ResourceReader(resourcepath);
                foreach (System.Collections.DictionaryEntry rkv in rr)
                {
                	string Key = (string)rkv.Key;
                    string Value = (string)rkv.Value;
                    string Group = "None";
                    int index = TranslationView.Items.IndexOfKey(Key);
                    if (index == -1)
                    {
                    	index = AddTranslationItem(Key, "**Error**", Group);
                    }
                    TranslationView.Items[index].SubItems[1].Text = Value;
                }
                rr.Close();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Missing {translation: " + resourcepath);
            }
            this.TranslationView.Update();
            // Runs after the en-US pass, so keys present only in the target file still get a row,
            // and rows the file doesn't name keep an empty translation.
            resourcepath = Path.Combine(ResourcePath, String.Format("PicasaDownloader.{0}.resource", Language));
            if (File.Exists(resourcepath))
            {
                System.Diagnostics.Debug.WriteLine("Loading translation: " + resourcepath);
                System.Resources.ResourceReader rr = new System.Resources.ResourceReader(resourcepath);
                foreach (System.Collections.DictionaryEntry rkv in rr)
                {
                	string Key = (string)rkv.Key;
                    string Value = (string)rkv.Value;
                    string Group = "None";
                    int index = TranslationView.Items.IndexOfKey(Key);
                    if (index == -1)
                    {
                    	index = AddTranslationItem(Key, "**Error**", Group);
                    }
                    TranslationView.Items[index].SubItems[2].Text = Value;
                }
                rr.Close();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Missing translation: " + resourcepath);
            }

            // -2 is the list view's autosize setting based on the header; the placeholder check
            // runs last, once both text columns are filled.
            TranslationView.Columns[0].Width = -2;
            CheckItems();
        }

        /// <summary>
        /// Overwrites any existing file for this language and writes every row, including empty
        /// translations. Translate later leaves the members of those empty strings unchanged.
        /// </summary>
        private void SaveTranslation(string TranslateTo)
        {
            // Language is updated so it matches the file being written.
            Language = TranslateTo;

            string resourcepath = Path.Combine(ResourcePath, String.Format("PicasaDownloader.{0}.resource", TranslateTo));

            System.Diagnostics.Debug.WriteLine("Saving translation: " + resourcepath);
            System.Resources.ResourceWriter rw = new System.Resources.ResourceWriter(resourcepath);
            foreach (ListViewItem lvi in TranslationView.Items)
            {
            	rw.AddResource(lvi.Text, lvi.SubItems[2].Text);
            }
            rw.Close();
        }

        /// <summary>
        /// Scrapes the language list from Google Translate's page: each option element whose value
        /// is two letters with an optional "-xx" suffix becomes an entry. For instance, an option
        /// with value "zh-CN" and text "Chinese (Simplified)" gives the key "zh-CN" and that name.
        /// When a tag appears more than once, its first name is kept.
        /// </summary>
        private void SetGoogleLanguages()
        {
            GoogleTranslations.Clear();
			// get setable languages
            string srcurl = String.Format("http://www.google.com/translate_t?hl={0}", "en");
            String WebData = GetWebPage(new Uri(srcurl));
            if (!String.IsNullOrEmpty(WebData))
            {
                System.Text.RegularExpressions.Regex Option = new System.Text.RegularExpressions.Regex("<option[ \\t]*value=\"(?<lang>..)(?<langsuffix>-..)?\">(?<name>[\\w]*)([ ])*(?<namesuffix>\\((\\w)*\\)?)?</option>");
                for (System.Text.RegularExpressions.Match idMatch = Option.Match(WebData); idMatch.Success; idMatch = idMatch.NextMatch())
                {
                	string ietflang = idMatch.Groups["lang"].Value + idMatch.Groups["langsuffix"].Value;
                    string namesuffix = String.IsNullOrEmpty(idMatch.Groups["namesuffix"].Value)?"":" " + idMatch.Groups["namesuffix"].Value;
                    string langname = idMatch.Groups["name"].Value + namesuffix;
                    System.Diagnostics.Debug.WriteLine(ietflang + " = " + langname);
					if (!GoogleTranslations.ContainsKey(ietflang))
                    {
                    	GoogleTranslations.Add(ietflang, langname);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the combo entry whose tag equals TranslateTo and shows the tag and the proposal
        /// status in the label; the label reads "none" when no entry matches. Changing the
        /// selection raises SelectedIndexChanged, which calls this method again, but by then the
        /// same item is already selected, so nothing further is raised.
        /// </summary>
        private void SetLanguage(string TranslateTo)
        {
            Language = TranslateTo;
            label1.Text = "none";
            foreach (Object o in languageSelector.Items)
            {
                TranslationDlg.LanguageComboBoxItem l = (TranslationDlg.LanguageComboBoxItem)o;
                if (l.Value.Equals(Language))
                {
                    languageSelector.SelectedItem = l;
                    if (CanTranslate)
                    {
                        label1.Text = l.Value + " | Google Translate available for: " + SupportedLanguage;
                    }
                    else
                    {
                        label1.Text = l.Value + " | Google Translate unavailable";
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Asks Google Translate for an English-to-target proposal. Region suffixes are dropped
        /// except for Chinese, so "de-DE" becomes "de" while "zh-TW" is kept. On any failure the
        /// original English text is returned unchanged, which the proposal then stores as the
        /// translation.
        /// </summary>
        private string Suggest(String TranslatingTo, String value)
        {
            string l = TranslatingTo;
            if (l.Contains('-') && !l.StartsWith("zh"))
            {
                l = l.Remove(l.IndexOf('-'));
            }
            string url = String.Format("http://www.google.com/translate_t?hl={0}&ie=UTF-8&text={1}&langpair={2}", "en", System.Web.HttpUtility.UrlEncode(value), String.Format("en|{0}", l));
            System.Diagnostics.Debug.WriteLine("Google Translate Url: " + url);
            String WebData = GetWebPage(new Uri(url));
			if (!String.IsNullOrEmpty(WebData))
            {
                // The last capture is the innermost span of the result box, that is, the
                // translated text, still HTML-encoded.
                System.Text.RegularExpressions.Regex ex = new System.Text.RegularExpressions.Regex("<span id=result_box(.*)><span(.*)>(.*)</span></span>");
                System.Text.RegularExpressions.GroupCollection gc = ex.Match(WebData).Groups;
                if (gc.Count == 4)
                {
                    String decoded = System.Web.HttpUtility.HtmlDecode(gc[gc.Count - 1].Value);
                    // Placeholders returned in parentheses are turned back into braces, so "Datei
                    // (0) gespeichert" becomes "Datei {0} gespeichert"; like CheckItem, this
                    // handles single digits only.
                    for (System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(decoded, @"\((\d)\)"); m.Success; m = m.NextMatch())
                    {
                        decoded = decoded.Replace(string.Format("({0})", m.Groups[1].Value), "{" + m.Groups[1].Value + "}");
                    }
                    return decoded;
                }
            }
            return value;
        }

        /// <summary>
        /// Only rows with all three columns are touched. The translation column is resized to fit
        /// its content (-1) and the row is rechecked for placeholders.
        /// </summary>
        private void TranslateItem(ListViewItem lvi)
        {
            if (lvi != null && lvi.SubItems.Count == 3)
            {
                lvi.SubItems[2].Text = Suggest(Language, lvi.SubItems[1].Text);
                TranslationView.Columns[2].Width = -1;
                CheckItem(lvi);
                TranslationView.Update();
            }
        }

        private void TranslationDlg_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        #endregion Private Methods

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            listView1 = new System.Windows.Forms.ListView();
            CancelBtn = new System.Windows.Forms.Button();
            OKBtn = new System.Windows.Forms.Button();
            languageSelector = new ComboBox();
            TranslationView = new ListView();
            idHeader = new ColumnHeader();
            fromHeader = new ColumnHeader();
            toHeader = new ColumnHeader();
            contextMenuStrip1 = new ContextMenuStrip(components);
            proposeTranslationToolStripMenuItem = new ToolStripMenuItem();
            proposeAllToolStripMenuItem = new ToolStripMenuItem();
            UseBtn = new Button();
            label1 = new Label();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // listView1
            // 
            listView1.Location = new System.Drawing.Point(0, 0);
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(121, 97);
            listView1.TabIndex = 0;
            listView1.UseCompatibleStateImageBehavior = false;
            // 
            // CancelBtn
            // 
            CancelBtn.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            CancelBtn.Location = new System.Drawing.Point(346, 231);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new System.Drawing.Size(75, 23);
            CancelBtn.TabIndex = 1;
            CancelBtn.Text = "Cancel";
            CancelBtn.UseVisualStyleBackColor = true;
            // 
            // OKBtn
            // 
            OKBtn.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            OKBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            OKBtn.Location = new System.Drawing.Point(427, 231);
            OKBtn.Name = "OKBtn";
            OKBtn.Size = new System.Drawing.Size(75, 23);
            OKBtn.TabIndex = 2;
            OKBtn.Text = "OK";
            OKBtn.UseVisualStyleBackColor = true;
            // 
            // languageSelector
            // 
            languageSelector.Anchor = (System.Windows.Forms.AnchorStyles)(AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            languageSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            languageSelector.FormattingEnabled = true;
            languageSelector.Location = new System.Drawing.Point(13, 13);
            languageSelector.Name = "languageSelector";
            languageSelector.Size = new System.Drawing.Size(381, 21);
            languageSelector.TabIndex = 3;
            languageSelector.SelectedIndexChanged += new EventHandler(languageSelector_SelectedIndexChanged);
            // 
            // TranslationView
            // 
            TranslationView.Activation = ItemActivation.OneClick;
            TranslationView.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            TranslationView.Columns.AddRange(new ColumnHeader[] { idHeader, fromHeader, toHeader });
            TranslationView.ContextMenuStrip = contextMenuStrip1;
            TranslationView.FullRowSelect = true;
            TranslationView.GridLines = true;
            TranslationView.Location = new System.Drawing.Point(13, 41);
            TranslationView.MultiSelect = false;
            TranslationView.Name = "TranslationView";
            TranslationView.Size = new System.Drawing.Size(489, 184);
            TranslationView.TabIndex = 4;
            TranslationView.UseCompatibleStateImageBehavior = false;
            TranslationView.View = View.Details;
            TranslationView.MouseDoubleClick += new MouseEventHandler(TranslationView_MouseDoubleClick);
            TranslationView.KeyUp += new KeyEventHandler(TranslationView_KeyUp);
            // 
            // idHeader
            // 
            idHeader.Text = "String Id";
            // 
            // fromHeader
            // 
            fromHeader.Text = "Original Text";
            fromHeader.Width = 190;
            // 
            // toHeader
            // 
            toHeader.Text = "Translated Text";
            toHeader.Width = 143;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { proposeTranslationToolStripMenuItem, proposeAllToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new System.Drawing.Size(181, 48);
            contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(contextMenuStrip1_Opening);
            // 
            // proposeTranslationToolStripMenuItem
            // 
            proposeTranslationToolStripMenuItem.Name = "proposeTranslationToolStripMenuItem";
            proposeTranslationToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            proposeTranslationToolStripMenuItem.Text = "Propose Translation";
            proposeTranslationToolStripMenuItem.Click += new EventHandler(proposeTranslationToolStripMenuItem_Click);
            // 
            // proposeAllToolStripMenuItem
            // 
            proposeAllToolStripMenuItem.Name = "proposeAllToolStripMenuItem";
            proposeAllToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            proposeAllToolStripMenuItem.Text = "Propose All";
            proposeAllToolStripMenuItem.Click += new EventHandler(proposeAllToolStripMenuItem_Click);
            // 
            // UseBtn
            // 
            UseBtn.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right);
            UseBtn.Location = new System.Drawing.Point(400, 11);
            UseBtn.Name = "UseBtn";
            UseBtn.Size = new System.Drawing.Size(102, 23);
            UseBtn.TabIndex = 6;
            UseBtn.Text = "Set language";
            UseBtn.UseVisualStyleBackColor = true;
            UseBtn.Click += new EventHandler(UseBtn_Click);
            // 
            // label1
            // 
            label1.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left);
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 240);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(35, 13);
            label1.TabIndex = 7;
            label1.Text = "label1";
            // 
            // TranslationDlg
            // 
            AcceptButton = OKBtn;
            CancelButton = CancelBtn;
            ClientSize = new System.Drawing.Size(510, 266);
            Controls.Add(label1);
            Controls.Add(TranslationView);
            Controls.Add(UseBtn);
            Controls.Add(languageSelector);
            Controls.Add(OKBtn);
            Controls.Add(CancelBtn);
            Name = "TranslationDlg";
            SizeGripStyle = SizeGripStyle.Show;
            Text = "Translation";
            Shown += new EventHandler(TranslationDlg_Shown);
            PreviewKeyDown += new PreviewKeyDownEventHandler(TranslationDlg_PreviewKeyDown);
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Windows Form Designer generated code

        /// <summary>
        /// The editor's parent is set to the list view so its location is in the list view's client
        /// coordinates; the handlers are attached once, when the form is first shown.
        /// </summary>
        void TranslationDlg_Shown(object sender, EventArgs e)
        {
            textBox.Parent = TranslationView;
            textBox.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
            textBox.LostFocus += new EventHandler(textBox_Leave);
        }

        /// <summary>
        /// F2 edits the focused row. The loop ends with left and right bounding the last column, so
        /// with the three columns here the editor covers the translation cell.
        /// </summary>
        void TranslationView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                ListViewItem lvi = ((ListView)sender).FocusedItem;
                if (lvi != null)
                {
                    int left = 0;
                    int right = ((ListView)sender).Columns[0].Width;
                    for (int index = 1; index < ((ListView)sender).Columns.Count; index++)
                    {
                        left = right;
                        right = right + ((ListView)sender).Columns[index].Width;
                    }
                    textBox.Size = new System.Drawing.Size(right - left,
                        lvi.Bounds.Bottom - lvi.Bounds.Top);

                    textBox.Location = new System.Drawing.Point(left, lvi.Bounds.Y);
                    textBox.Tag = lvi.SubItems[2];
                    textBox.Text = lvi.SubItems[2].Text;
                    textBox.Show();
                    textBox.SelectAll();
                    textBox.Focus();
                }
            }
        }

        /// <summary>
        /// Maps the click's x to a column by adding up the column widths. With widths 100, 190 and
        /// 143 and x = 350, the loop leaves left = 290 and right = 433, and the check after the
        /// loop yields column 2. Clicks exactly on a column boundary match no column and are
        /// ignored, and only column 2 is editable.
        /// </summary>
        void TranslationView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int x = e.X;
            int y = e.Y;
            ListViewItem lvi = ((ListView)sender).GetItemAt(x, y);
            if (lvi == null)
            {
                return;
            }
            int left = 0;
            int right = ((ListView)sender).Columns[0].Width;
            int index = -1;
            for (int c = 1; c < ((ListView)sender).Columns.Count; c++)
            {
                if (left < x && x < right)
                {
                    index = c - 1;
                    break;
                }
                left = right;
                right = right + ((ListView)sender).Columns[c].Width;
            }
            if (index == -1 && left < x && x < right)
            {
                index = ((ListView)sender).Columns.Count - 1;
            }
            if (index == -1)
            {
                return;
            }
            if (index == 2)
            {
                textBox.Size = new System.Drawing.Size(right - left,
                    lvi.Bounds.Bottom - lvi.Bounds.Top);

                textBox.Location = new System.Drawing.Point(left, lvi.Bounds.Y);
                textBox.Tag = lvi.SubItems[index];
                textBox.Text = lvi.SubItems[index].Text;
                textBox.Show();
                textBox.SelectAll();
                textBox.Focus();
            }
        }

        /// <summary>
        /// Disables itself until another language is chosen; the selector's handler enables it
        /// again.
        /// </summary>
        private void UseBtn_Click(object sender, EventArgs e)
        {
            // With no combo entry selected, the dialog's own language is kept.
            UseLanguage = languageSelector.SelectedItem == null ? Language : ((TranslationDlg.LanguageComboBoxItem)languageSelector.SelectedItem).Value;
            UseBtn.Enabled = false;
        }

        /// <summary>
        /// Enabled state is recomputed only when a row is selected; with no selection the items
        /// keep whatever state they had before.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (TranslationView.SelectedItems.Count != 0)
            {
                proposeAllToolStripMenuItem.Enabled = CanTranslate;
                proposeTranslationToolStripMenuItem.Enabled = CanTranslate;
            }
        }

        /// <summary>
        /// Runs on user selection and also when SetLanguage selects an entry in code, reloading the
        /// list for the chosen tag.
        /// </summary>
        private void languageSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetLanguage(((TranslationDlg.LanguageComboBoxItem)languageSelector.SelectedItem).Value);
            LoadTranslation(((TranslationDlg.LanguageComboBoxItem)languageSelector.SelectedItem).Value);
            UseBtn.Enabled = true;
        }

        /// <summary>
        /// Proposes only for rows whose translation is still empty, with one web request per row
        /// made in turn on the UI thread.
        /// </summary>
        private void proposeAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (new WaitCursor())
            {
                foreach (ListViewItem lvi in TranslationView.Items)
                {
                    if (lvi.SubItems.Count == 3 && string.IsNullOrEmpty(lvi.SubItems[2].Text))
                    {
                        TranslateItem(lvi);
                    }
                }
            }
        }

        private void proposeTranslationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (TranslationView.SelectedItems.Count != 0)
            {
                TranslateItem(TranslationView.SelectedItems[0]);
            }
        }

        /// <summary>
        /// Enter commits the text to the sub-item held in Tag, and Escape discards it. Tag is
        /// cleared before Hide, so if hiding the focused editor raises LostFocus, textBox_Leave
        /// finds nothing to commit and does not write Escape-discarded text.
        /// </summary>
        void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            switch ((int)e.KeyChar)
            {
                case 13:
                    if (textBox.Tag != null)
                    {
                        ((ListViewItem.ListViewSubItem)textBox.Tag).Text = textBox.Text;
                        CheckItems();
                        textBox.Tag = null;
                    }
                    textBox.Hide();
                    break;
                case 27:
                    textBox.Tag = null;
                    textBox.Hide();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Leaving the editor commits a pending edit, which is the same effect as Enter.
        /// </summary>
        void textBox_Leave(object sender, EventArgs e)
        {
            if (textBox.Tag != null)
            {
                ((ListViewItem.ListViewSubItem)textBox.Tag).Text = textBox.Text;
                CheckItems();
                textBox.Tag = null;
            }
            textBox.Hide();
        }

        /// <summary>
        /// Shows the dialog modally and returns true only on OK. The file written is named after
        /// the language selected when the dialog closed, which may differ from TranslateTo.
        /// </summary>
        public static bool Execute(Translations Translations, string TranslateTo)
        {
            using (TranslationDlg d = new TranslationDlg(Translations, TranslateTo))
            {
                if (d.ShowDialog() == DialogResult.OK)
                {
                    d.SaveTranslation(d.Language);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        #region Public Methods

        /// <summary>
        /// Creates the en-US file only when it does not exist yet, from every public field and
        /// property whether or not it has a DescriptionAttribute. Members whose value is null are
        /// skipped, so an existing file is never refreshed here.
        /// </summary>
        public static void InitialTranslation(Translations Translations)
        {
            if (Translations != null)
            {
                // Check .resource of TranslateTo
                String resourcepath = Path.Combine(ResourcePath, String.Format("PicasaDownloader.{0}.resource", "en-US"));
                if (!File.Exists(resourcepath))
                {
                    System.Diagnostics.Debug.WriteLine("Creating initial translation: " + resourcepath);
                    System.Resources.ResourceWriter rw = new System.Resources.ResourceWriter(resourcepath);
                    // Create initial translations
                    for (int i = 0; i < Translations.GetType().GetFields().Length; i++)
                    {
                        System.Reflection.FieldInfo fi = Translations.GetType().GetFields()[i];
                        if (fi.GetValue(Translations) != null)
                        {
                            rw.AddResource(fi.Name, fi.GetValue(Translations).ToString());
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine(string.Format("Field {0} is null", fi.Name));
                        }
                    }
                    for (int i = 0; i < Translations.GetType().GetProperties().Length; i++)
                    {
                        System.Reflection.PropertyInfo fi = Translations.GetType().GetProperties()[i];
                        if (fi.GetValue(Translations, null) != null)
                        {
                            rw.AddResource(fi.Name, fi.GetValue(Translations, null).ToString());
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine(string.Format("Property {0} is null", fi.Name));
                        }
                    }
                    rw.Close();
                }
            }
        }

        /// <summary>
        /// Applies a saved language to Translation through TranslateMember. It returns false
        /// without changes when the file for TranslatingTo is missing, and true otherwise.
        /// </summary>
        public static bool Translate(string TranslatingTo, Translations Translation)
        {
            // Check .resource of TranslateTo
            String resourcepath = Path.Combine(ResourcePath, String.Format("PicasaDownloader.{0}.resource", TranslatingTo));
            if (File.Exists(resourcepath))
            {
                System.Resources.ResourceReader rr = new System.Resources.ResourceReader(resourcepath);
                foreach (System.Collections.DictionaryEntry rkv in rr)
                {
                    // A text not translated yet keeps the text it has.
                    if (!string.IsNullOrEmpty((string)rkv.Value))
                    {
                        string key = (string)rkv.Key;
                        Translation.TranslateMember(key, (string)rkv.Value);
                    }
                }
                rr.Close();
            }
            else
            {
                return false;
            }
            return true;
        }

        #endregion Public Methods
    }
}
