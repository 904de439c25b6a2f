/*
 * Builds the test data folder with two albums of user alice, a translation file and JPEG photos,
 * then starts the PicasaWebServer on that folder. Tests reach the server by setting it as the
 * default web proxy with Use, or by taking its address from Proxy.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

using PicasaWeb;

namespace PicasaDownloader.Tests {
  /// <summary>
  /// The stand-in server, started in this process on a free port with the tests' own data, and
  /// reached as the program reaches it: as the web proxy.
  /// </summary>
  internal static class StandIn {
    /// <summary>
    /// The data folder that the static constructor fills and the server serves.
    /// </summary>
    public static readonly string Data = Path.Combine(Ui.Base, "data");
    private static readonly PicasaWebServer Server;

    static StandIn() {
      // Album 1001 holds a 400×300 photo and a 2000×1500 one, the second larger than a normal
      // download keeps.
      Photo("alice/1001/a b.jpg", 400, 300);
      Photo("alice/1001/big.jpg", 2000, 1500);
      File.WriteAllText(Path.Combine(Data, "alice/1001/album.txt"),
        "title=Summer: Holiday\nsubtitle=At sea\nupdated=2009-08-02T18:30:00.000Z\n");
      Directory.CreateDirectory(Path.Combine(Data, "alice/1002"));
      // Album 1002 has only a title and no photos, so its feed has no entries.
      File.WriteAllText(Path.Combine(Data, "alice/1002/album.txt"), "title=Cakes & \"Candles\"\n");
      File.WriteAllText(Path.Combine(Data, "de.txt"), "album=Album\nalbums=Alben\nfetched=abgerufen\nlist=Auflisten\npublic=Öffentliche\nfound=gefunden\n");
      // Given port 0, the server's actual port is read back through Server.Port.
      Server = new PicasaWebServer(Data, 0);
    }

    public static string Proxy {
      get { return "http://127.0.0.1:" + Server.Port + "/"; }
    }

    public static void Use() {
      WebRequest.DefaultWebProxy = new WebProxy(Proxy);
    }

    /// <summary>
    /// Writes a solid-coloured JPEG of the given size, creating its folders first.
    /// </summary>
    private static void Photo(string name, int width, int height) {
      string file = Path.Combine(Data, name);
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      using (Bitmap bitmap = new Bitmap(width, height))
      using (Graphics graphics = Graphics.FromImage(bitmap)) {
        graphics.Clear(Color.SteelBlue);
        bitmap.Save(file, ImageFormat.Jpeg);
      }
    }
  }
}
