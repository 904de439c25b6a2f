/*
 * Tests the Swiss IniFile class on which the program's settings rest: parsing and rewriting text
 * with comments, typed and generic reads and writes, hex arrays with checksums, case-insensitive
 * sections and keys, files on disk, and encrypted values. It also covers IniFile's test-status
 * listing and the nesting of WaitCursor.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

using EncryptIt;
using Swiss;
using Xunit;

namespace PicasaDownloader.Tests {
  /// <summary>
  /// The rules that Swiss's own calls rest on.
  /// </summary>
  public class SwissTests {
    [Fact]
    public void TextKeepsCommentsPaddedToTheirColumn() {
      IniFile ini = new IniFile();
      // Text before any section is kept; ';' starts a comment, even inside a value like a path.
      ini.Text = "top=kept\n[Main]\n  Key = Value ; a comment\n; alone\nPath=C:\\x;y\n[Other]\nA=1\n";
      Assert.Equal("Value", ini.ReadString("Main", "Key", ""));
      Assert.Equal("a comment", ini.ReadComment("Main", "Key"));
      Assert.Equal("C:\\x", ini.ReadString("Main", "Path", ""));
      // Written back, each comment starts at column 72: "Key=" plus "Value" padded to 68 is 72,
      // and "Path=" plus 67 is also 72; a blank line is put before a following section.
      Assert.Equal("top=kept\n[Main]\nKey=" + "Value".PadRight(68) + ";a comment\n" + "".PadRight(72) + ";alone\n" +
        "Path=" + "C:\\x".PadRight(67) + ";y\n\n[Other]\nA=1\n", ini.Text);
      ini.CommentPadding = 12;
      // With CommentPadding 12, "Key=Value" (9 characters) is padded with 3 spaces to 12.
      Assert.Equal("Key=Value   ;a comment", ini.Text.Split('\n')[2]);
      // With comments ignored, the text after ';' stays in the value.
      ini.IgnoreComment = true;
      ini.Text = "[Main]\nPath=C:\\x;y\n";
      Assert.Equal("C:\\x;y", ini.ReadString("Main", "Path", ""));
    }

    [Fact]
    public void TypedReadsFallBackToTheirDefaults() {
      IniFile ini = new IniFile();
      ini.Text = "[T]\nInt=12\nBad=twelve\nBool=1\nWord=True\nByte=300\nWhen=2009-07-20 13:45:00\n";
      ini.WriteDouble("T", "Double", 2.5);
      Assert.Equal(12, ini.ReadInteger("T", "Int", 7));
      Assert.Equal(7, ini.ReadInteger("T", "Bad", 7));
      Assert.Equal(7, ini.ReadInteger("T", "Missing", 7));
      Assert.True(ini.ReadBool("T", "Bool", false));
      // Only a number counts as true; "True" falls back to false.
      Assert.False(ini.ReadBool("T", "Word", false));
      // 300 does not fit a byte, so the default 9 is returned.
      Assert.Equal(9, ini.ReadByte("T", "Byte", 9));
      Assert.Equal(2.5, ini.ReadDouble("T", "Double", 0));
      Assert.Equal(new DateTime(2009, 7, 20), ini.ReadDate("T", "When", DateTime.MinValue));
      Assert.Equal(new DateTime(1, 1, 1, 13, 45, 0), ini.ReadTime("T", "When", DateTime.MinValue));
      Assert.Equal(new DateTime(2009, 7, 20, 13, 45, 0), ini.ReadDateTime("T", "When", DateTime.MinValue));
      Assert.Equal(new DateTime(2000, 1, 1), ini.ReadDateTime("T", "Bad", new DateTime(2000, 1, 1)));
      // Read<T> by the default's type, and a DateTime default by its date and time parts
      Assert.Equal(12, ini.Read("T", "Int", 0));
      Assert.True(ini.Read("T", "Bool", false));
      Assert.Equal(new DateTime(2009, 7, 20), ini.Read("T", "When", new DateTime(2000, 1, 1)));
      Assert.Equal(new DateTime(1, 1, 1, 13, 45, 0), ini.Read("T", "When", new DateTime(0).AddHours(1)));
      Assert.Equal(new DateTime(2009, 7, 20, 13, 45, 0), ini.Read("T", "When", new DateTime(2000, 1, 1, 1, 0, 0)));
      // A float default comes back as given, though Int holds 12.
      Assert.Equal(1.5f, ini.Read("T", "Int", 1.5f));
      ini.Write("T", "Later", new DateTime(0).AddHours(2));
      // A time-only DateTime is written as its TimeSpan text.
      Assert.Equal(TimeSpan.FromHours(2).ToString(), ini.ReadString("T", "Later", ""));
    }

    [Fact]
    public void StructsAreHexWithAChecksumAndMustFitTheirArray() {
      IniFile ini = new IniFile();
      // WriteStruct returns the checksum that ReadStruct gives back on a matching read.
      Assert.Equal(0xFC, ini.WriteStruct("S", "Bytes", new byte[] { 1, 2 }));
      ini.WriteStruct("S", "Words", new ushort[] { 0x1234, 0xABCD });
      ini.Write("S", "Dwords", new uint[] { 0xDEADBEEF });
      // Values are written as upper-case hex, each ushort as four digits.
      Assert.Equal("1234ABCD", ini.ReadString("S", "Words", ""));
      ushort[] words = new ushort[2];
      Assert.Equal(ini.ReadChecksum("S", "Words"), ini.ReadStruct("S", "Words", ref words));
      Assert.Equal(new ushort[] { 0x1234, 0xABCD }, words);
      Assert.Equal(new uint[] { 0xDEADBEEF }, ini.Read("S", "Dwords", new uint[1]));
      Assert.Equal(new byte[] { 1, 2 }, ini.Read("S", "Bytes", new byte[2]));
      byte[] three = { 9, 9, 9 };
      // Two stored bytes don't fit an array of three, so ReadStruct returns 0 and leaves the array
      // unchanged.
      Assert.Equal(0, ini.ReadStruct("S", "Bytes", ref three));
      Assert.Equal(new byte[] { 9, 9, 9 }, three);
    }

    [Fact]
    public void SectionsAndKeysAreFoundIgnoringCase() {
      IniFile ini = new IniFile();
      ini.Text = "[A]\nx=1\ny=2\n[B]\nz=3\n";
      ini.WriteString("A", "New", "5");
      // "b" and "Z" find [B] and z, keeping the stored case; the value comes with comment "c"
      // padded so ';' is at column 72 (2 + 70).
      ini.WriteString("b", "Z", "6", "c");
      Assert.Equal("[A]\nx=1\ny=2\nNew=5\n\n[B]\nz=" + "6".PadRight(70) + ";c\n", ini.Text);
      Assert.Equal(new[] { "A", "B" }, ini.ReadSections().Cast<string>());
      Assert.Equal("2", ini.ReadSection("A")["y"]);
      Assert.Equal(new[] { "1", "2", "5" }, ini.ReadSectionValues("A").Cast<string>());
      Assert.True(ini.SectionExists("b") && ini.ValueExists("a", "X"));
      ini.DeleteKey("a", "X");
      ini.EraseSection("b");
      Assert.Equal("[A]\ny=2\nNew=5\n", ini.Text);
      ini.Clear();
      // After Clear the IniFile enumerates nothing.
      Assert.Empty(ini);
    }

    [Fact]
    public void FilesAreCreatedSavedAndRenamed() {
      string folder = Path.Combine(Ui.NewHome(), "ini");
      string first = Path.Combine(folder, "first.ini"), second = Path.Combine(folder, "second.ini");
      using (IniFile ini = new IniFile(first)) {
        // The constructor creates the file at once.
        Assert.True(File.Exists(first));
        ini.WriteInteger("S", "K", 1);
        Assert.True(ini.Dirty);
        ini.UpdateFile();
        // UpdateFile saves the changes and clears Dirty.
        Assert.False(ini.Dirty);
      }
      Assert.Equal("[S]\nK=1\n", File.ReadAllText(first));
      using (IniFile ini = new IniFile(first)) {
        Assert.Equal(1, ini.ReadInteger("S", "K", 0));
        ini.Rename(second);
      }
      Assert.False(File.Exists(first));
      Assert.Equal("[S]\nK=1\n", File.ReadAllText(second));
      // Renamed to its own name, and a section erased
      using (IniFile ini = new IniFile(second)) {
        // Renaming to the file's own name keeps the file.
        ini.Rename(second);
        Assert.True(File.Exists(second));
        ini.EraseSection("S");
        Assert.True(ini.Dirty);
      }
      using (IniFile ini = new IniFile("bare.ini")) {
        // A bare file name is placed in TranslationDlg.ResourcePath.
        Assert.Equal(Path.Combine(TranslationDlg.ResourcePath, "bare.ini"), ini.FileName);
      }
    }

    [Fact]
    public void AnEncryptedValueReadsBackOnlyWithItsSaltAndKeys() {
      IniFile ini = new IniFile();
      SaltAndKeys keys = new SaltAndKeys("a pass phrase", "the salt");
      ini.WriteEncryptedString("S", "P", "secret", keys);
      // The stored text is not the plain value.
      Assert.NotEqual("secret", ini.ReadString("S", "P", ""));
      Assert.Equal("secret", ini.ReadEncryptedString("S", "P", "", keys));
      Assert.Equal("none", ini.ReadEncryptedString("S", "Missing", "none", keys));
      string other = null;
      // With another pass phrase the read may throw or return other text; either way it is not the
      // secret.
      try {
        other = ini.ReadEncryptedString("S", "P", "", new SaltAndKeys("another phrase", "the salt"));
      } catch (CryptographicException) {
      }
      Assert.NotEqual("secret", other);
    }

    [Fact]
    public void TestStatusListsTheMethodsMarkedOrNot() {
      TextWriter console = Console.Out;
      StringWriter output = new StringWriter();
      // TestStatus writes to the console, so output is captured here and restored in the finally
      // block.
      Console.SetOut(output);
      try {
        new IniFile().TestStatus(false);
      } finally {
        Console.SetOut(console);
      }
      // Each method is listed as Class.Method()=tested or =untested; none is marked tested.
      Assert.Contains("IniFile.ReadStruct()=untested", output.ToString());
      Assert.DoesNotContain("=tested", output.ToString());
    }

    [Fact]
    public void AWaitCursorPutsBackTheCursorItReplaced() {
      Ui.Run(() => {
        Cursor.Current = Cursors.Hand;
        // Each WaitCursor restores the cursor it found, so the outer one puts Hand back after the
        // inner one ends.
        using (new WaitCursor()) {
          using (new WaitCursor()) {
          }
          Assert.Equal(Cursors.WaitCursor, Cursor.Current);
        }
        Assert.Equal(Cursors.Hand, Cursor.Current);
      });
    }
  }
}
