/*
 * Checks that the first start in a new home writes its setup values to the settings file and
 * creates the download folder under the home's Pictures folder.
 */
using System.IO;

using Swiss;
using Xunit;

namespace PicasaDownloader.Tests {
  public class StartTests {
    [Fact]
    public void TheFirstStartWritesItsSettingsAndMakesTheDownloadFolder() {
      string home = Ui.NewHome();
      Ui.Run(() => {
        using (Form1 form = Ui.Open()) {
          Assert.True(form.Visible);
        }
      });
      using (IniFile ini = Ui.Settings()) {
        // The value the first start writes as the modifier for full-size downloads.
        Assert.Equal("d/", ini.ReadString("Setup", "FullSizeDownloadModifier", ""));
        string downloadPath = ini.ReadString("Setup", "DownloadPath", "");
        Assert.StartsWith(Path.Combine(home, "Pictures"), downloadPath);
        Assert.True(Directory.Exists(downloadPath));
      }
      Assert.True(Directory.Exists(Path.Combine(home, "Pictures", "PicasaDownloaded")));
    }
  }
}
