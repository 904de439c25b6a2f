using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Swiss;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PicasaDownloader.Tests {
  /// <summary>
  /// Runs the program's windows as its Main does, in a per-user folder of the test's own.
  /// </summary>
  internal static class Ui {
    /// <summary>
    /// A new temporary per-user folder: ApplicationData (XDG_CONFIG_HOME) and, through its
    /// user-dirs.dirs, the Pictures folder.
    /// </summary>
    public static readonly string Base = Path.Combine(Path.GetTempPath(), "PicasaDownloader.Tests", Guid.NewGuid().ToString("N"));

    public static string NewHome() {
      string home = Path.Combine(Base, Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(home, ".config"));
      File.WriteAllText(Path.Combine(home, ".config", "user-dirs.dirs"),
        string.Format("XDG_PICTURES_DIR=\"{0}\"\n", Path.Combine(home, "Pictures")));
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
      return home;
    }

    /// <summary>
    /// The program's settings, found as the program finds them: the product's name with .ini, a bare
    /// file name that IniFile puts in the per-user folder. The tests run in the test host's
    /// AppDomain, so the product is the test host.
    /// </summary>
    public static IniFile Settings() {
      return new IniFile(Path.ChangeExtension(Application.ProductName, ".ini"));
    }

    private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

    /// <summary>
    /// Returns once the window thread has opened the display, and throws if it could not: under
    /// Mono that at times fails, and the test host lets the thread die unseen, so each test would
    /// wait for it for ever.
    /// </summary>
    static Ui() {
      Exception failure = null;
      ManualResetEventSlim ready = new ManualResetEventSlim();
      Thread thread = new Thread(() => {
        try {
          SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        } catch (Exception ex) {
          failure = ex;
          return;
        } finally {
          ready.Set();
        }
        foreach (Action action in Work.GetConsumingEnumerable())
          action();
      });
      thread.IsBackground = true;
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      ready.Wait();
      if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>
    /// Runs body on the one thread that holds the windows, with the window's synchronization
    /// context, as Main does.
    /// </summary>
    public static void Run(Action body) {
      Exception failure = null;
      using (ManualResetEventSlim done = new ManualResetEventSlim()) {
        Work.Add(() => {
          try {
            body();
          } catch (Exception ex) {
            failure = ex;
          } finally {
            done.Set();
          }
        });
        done.Wait();
      }
      if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>
    /// Shows a new main window, as Application.Run does.
    /// </summary>
    public static Form1 Open() {
      Form1 form = new Form1();
      form.Show();
      Application.DoEvents();
      return form;
    }

    public static T Find<T>(Control parent, string name) where T : Control {
      return (T)parent.Controls.Find(name, true).Single();
    }

    public static void Click(Control parent, string name) {
      Find<Button>(parent, name).PerformClick();
      Application.DoEvents();
    }

    /// <summary>
    /// Calls handle with the dialog of type T once it is open, from inside its modal loop.
    /// </summary>
    public static void WhenShown<T>(Action<T> handle) where T : Form {
      System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
      timer.Tick += delegate {
        T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal);
        if (dialog != null) {
          timer.Stop();
          handle(dialog);
        }
      };
      timer.Start();
    }
  }
}
