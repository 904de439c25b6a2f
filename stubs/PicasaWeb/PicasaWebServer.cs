// Stand-in for the Picasa Web Albums data API (picasaweb.google.com) and for Google Translate's
// old translate_t page (www.google.com): neither answers any more, and this machine has no
// network. It listens on 127.0.0.1 only and answers requests sent to it as an HTTP proxy
// (http_proxy=http://127.0.0.1:8123), computing each answer from the files of its data folder:
//   <user>/<album id>/*.jpg        the album's photos
//   <user>/<album id>/album.txt    lines title=, subtitle=, published=, updated= (ISO 8601)
//   <lang>.txt                     the glossary for translating into <lang>: lines english=translation
// Usage: PicasaWeb.exe [port] [data folder]   (defaults: 8123 and the data folder beside it)

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Newtonsoft.Json.Linq;

namespace PicasaWeb {
  public class PicasaWebServer : IDisposable {
    private const string Site = "http://picasaweb.google.com";
    private const int MaxSize = 1600;
    private static readonly int[] ThumbSizes = { 72, 144, 288 };

    private string data;
    private TcpListener listener;

    /// <summary>
    /// Starts serving at once; port 0 takes a free port, which Port tells.
    /// </summary>
    public PicasaWebServer(string dataFolder, int port) {
      data = dataFolder;
      listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port {
      get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public void Dispose() {
      listener.Stop();
    }

    static void Main(string[] args) {
      int port = args.Length > 0 ? int.Parse(args[0]) : 8123;
      string folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
      using (PicasaWebServer server = new PicasaWebServer(folder, port)) {
        Console.WriteLine("Serving {0} at 127.0.0.1:{1}", folder, server.Port);
        Thread.Sleep(Timeout.Infinite);
      }
    }

    private void Serve() {
      while (true) {
        TcpClient client;
        try {
          client = listener.AcceptTcpClient();
        } catch (Exception) {
          return; // stopped
        }
        ThreadPool.QueueUserWorkItem(delegate {
          try {
            Handle(client);
          } catch (IOException) {
            // the client hung up
          }
        });
      }
    }

    private void Handle(TcpClient client) {
      using (client) {
        NetworkStream stream = client.GetStream();
        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
        string[] request = (reader.ReadLine() ?? "").Split(' ');
        string host = "";
        string line;
        while (!string.IsNullOrEmpty(line = reader.ReadLine())) {
          if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line.Substring(5).Trim();
        }
        int status = 200;
        string type = "text/plain";
        byte[] body;
        try {
          // A proxy request names the whole URL; a direct one only its path.
          Uri url = new Uri(request[1].StartsWith("/") ? "http://" + host + request[1] : request[1]);
          body = Answer(url, ref type);
          if (body == null) {
            status = 404;
            body = Encoding.ASCII.GetBytes("Not Found");
          }
        } catch (Exception ex) {
          status = 500;
          type = "text/plain";
          body = Encoding.UTF8.GetBytes(ex.Message);
        }
        byte[] head = Encoding.ASCII.GetBytes(string.Format(
          "HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
          status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Error", type, body.Length));
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
      }
    }

    /// <summary>
    /// The body for the URL, and its content type; null where nothing is found.
    /// </summary>
    private byte[] Answer(Uri url, ref string type) {
      string[] path = url.AbsolutePath.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
      Dictionary<string, string> query = Query(url.Query);
      if (url.Host == "www.google.com" && url.AbsolutePath == "/translate_t") {
        type = "text/html; charset=UTF-8";
        return query.ContainsKey("text") ? Translation(query["text"], query["langpair"]) : Languages();
      }
      // A real HTTP proxy would forward a request for any other host; this one answers only these
      // two hosts and gives 404 for the rest.
      if (url.Host != "picasaweb.google.com") return null;
      type = "application/json; charset=UTF-8";
      // data/feed/base/user/{user}[/albumid/{id}]
      if (string.Join("/", path.Take(4)) == "data/feed/base/user") {
        // The query's kind, hl and access values are ignored and every album folder is listed,
        // whereas the Picasa feed asked with access=public left out albums that were not public.
        if (path.Length == 5) return Albums(path[4]);
        if (path.Length == 7 && path[5] == "albumid") return Album(path[4], path[6]);
      }
      // photos/{user}/{id}/[d/ | s72/ | s144/ | s288/]{file}
      type = "image/jpeg";
      if (path[0] == "photos" && (path.Length == 4 || path.Length == 5)) {
        string file = Path.Combine(data, path[1], path[2], path[path.Length - 1]);
        if (!File.Exists(file)) return null;
        if (path.Length == 4) return Scaled(file, MaxSize, false);
        if (path[3] == "d") return File.ReadAllBytes(file);
        int size;
        if (path[3].StartsWith("s") && int.TryParse(path[3].Substring(1), out size) && ThumbSizes.Contains(size))
          return Scaled(file, size, true);
      }
      return null;
    }

    private static Dictionary<string, string> Query(string query) {
      Dictionary<string, string> values = new Dictionary<string, string>();
      foreach (string pair in query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
        int eq = pair.IndexOf('=');
        if (eq > 0) values[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
      }
      return values;
    }

    #region Picasa Web Albums
    private byte[] Albums(string user) {
      string folder = Path.Combine(data, user);
      if (!Directory.Exists(folder)) return null;
      JArray entries = new JArray();
      foreach (string album in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal)) {
        Dictionary<string, string> info = AlbumInfo(album);
        entries.Add(new JObject(
          new JProperty("id", Text(string.Format("{0}/data/entry/base/user/{1}/albumid/{2}?alt=json&hl=en_US", Site, user, Path.GetFileName(album)))),
          new JProperty("published", Text(info["published"])),
          new JProperty("updated", Text(info["updated"])),
          new JProperty("title", Text(info["title"]))));
      }
      return Json(new JObject(new JProperty("entry", entries)));
    }

    private byte[] Album(string user, string id) {
      string folder = Path.Combine(data, user, id);
      if (!Directory.Exists(folder)) return null;
      Dictionary<string, string> info = AlbumInfo(folder);
      JArray entries = new JArray();
      foreach (string file in Directory.GetFiles(folder, "*.jpg").OrderBy(f => f, StringComparer.Ordinal)) {
        Size original;
        using (Image image = Image.FromFile(file)) {
          original = image.Size;
        }
        string url = PhotoUrl(user, id, "", file);
        Size size = Fit(original, MaxSize, false);
        JArray thumbnails = new JArray();
        foreach (int max in ThumbSizes) {
          Size thumb = Fit(original, max, true);
          thumbnails.Add(new JObject(
            new JProperty("url", PhotoUrl(user, id, "s" + max + "/", file)),
            new JProperty("height", thumb.Height),
            new JProperty("width", thumb.Width)));
        }
        entries.Add(new JObject(
          new JProperty("content", new JObject(new JProperty("type", "image/jpeg"), new JProperty("src", url))),
          new JProperty("media$group", new JObject(
            new JProperty("media$content", new JArray(new JObject(
              new JProperty("url", url),
              new JProperty("height", size.Height),
              new JProperty("width", size.Width),
              new JProperty("type", "image/jpeg")))),
            new JProperty("media$thumbnail", thumbnails)))));
      }
      return Json(new JObject(
        new JProperty("id", Text(string.Format("{0}/data/feed/base/user/{1}/albumid/{2}", Site, user, id))),
        new JProperty("title", Text(info["title"])),
        new JProperty("subtitle", Text(info["subtitle"])),
        new JProperty("entry", entries)));
    }

    /// <summary>
    /// album.txt's lines key=value over the defaults: the folder's name as title, no subtitle,
    /// and the folder's time as published and updated dates.
    /// </summary>
    private static Dictionary<string, string> AlbumInfo(string folder) {
      string time = Directory.GetLastWriteTimeUtc(folder).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
      Dictionary<string, string> info = new Dictionary<string, string>();
      info["title"] = Path.GetFileName(folder);
      info["subtitle"] = "";
      info["published"] = time;
      info["updated"] = time;
      string file = Path.Combine(folder, "album.txt");
      if (File.Exists(file)) {
        foreach (string line in File.ReadAllLines(file)) {
          int eq = line.IndexOf('=');
          if (eq > 0) info[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
      }
      return info;
    }

    private static string PhotoUrl(string user, string id, string modifier, string file) {
      return string.Format("{0}/photos/{1}/{2}/{3}{4}", Site, Uri.EscapeDataString(user), Uri.EscapeDataString(id),
        modifier, Uri.EscapeDataString(Path.GetFileName(file)));
    }

    /// <summary>
    /// The size with its longer side at most max; with always, exactly max.
    /// </summary>
    private static Size Fit(Size size, int max, bool always) {
      int longer = Math.Max(size.Width, size.Height);
      if (!always && longer <= max) return size;
      return new Size(Math.Max(1, size.Width * max / longer), Math.Max(1, size.Height * max / longer));
    }

    private static byte[] Scaled(string file, int max, bool always) {
      using (Image image = Image.FromFile(file)) {
        Size size = Fit(image.Size, max, always);
        if (size == image.Size) return File.ReadAllBytes(file);
        using (Bitmap bitmap = new Bitmap(image, size))
        using (MemoryStream stream = new MemoryStream()) {
          bitmap.Save(stream, ImageFormat.Jpeg);
          return stream.ToArray();
        }
      }
    }

    private static JObject Text(string value) {
      return new JObject(new JProperty("$t", value));
    }

    private static byte[] Json(JObject feed) {
      // A feed with no entries has no "entry" at all.
      if (!feed["entry"].HasValues) feed.Remove("entry");
      return Encoding.UTF8.GetBytes(new JObject(new JProperty("feed", feed)).ToString());
    }
    #endregion

    #region Google Translate
    private byte[] Languages() {
      StringBuilder html = new StringBuilder("<html><head><title>Translate</title></head><body>\n<select name=tl>\n");
      foreach (string glossary in Directory.GetFiles(data, "*.txt").OrderBy(f => f, StringComparer.Ordinal)) {
        string lang = Path.GetFileNameWithoutExtension(glossary);
        // Only languages that have a glossary file here are offered, not every language the real
        // translate_t page listed.
        html.AppendFormat("<option value=\"{0}\">{1}</option>\n", lang, CultureInfo.GetCultureInfo(lang).EnglishName);
      }
      html.Append("</select>\n</body></html>\n");
      return Encoding.UTF8.GetBytes(html.ToString());
    }

    /// <summary>
    /// Word by word from the glossary of the langpair's target; words it doesn't know stay.
    /// </summary>
    private byte[] Translation(string text, string langpair) {
      string file = Path.Combine(data, langpair.Substring(langpair.IndexOf('|') + 1) + ".txt");
      if (!File.Exists(file)) return null;
      Dictionary<string, string> glossary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
        int eq = line.IndexOf('=');
        if (eq > 0) glossary[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
      }
      // Google Translate rendered whole phrases; here each run of letters is swapped on its own,
      // so word order, grammar and punctuation stay as sent.
      string translated = Regex.Replace(text, @"\p{L}+", m => glossary.ContainsKey(m.Value) ? glossary[m.Value] : m.Value);
      return Encoding.UTF8.GetBytes(string.Format(
        "<html><head><title>Translate</title></head><body>\n<span id=result_box class=\"short_text\"><span title=\"{0}\">{1}</span></span>\n</body></html>\n",
        WebUtility.HtmlEncode(text), WebUtility.HtmlEncode(translated)));
    }
    #endregion
  }
}
