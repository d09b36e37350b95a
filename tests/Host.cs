using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Lo que comparten las pruebas: rutas, procesos, ventanas (xdotool) y los campos privados de SetupForm.
static class Host {
  public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  public static readonly string Root = FindRoot(Bin);
  public static readonly string Stubs = Path.Combine(Root, "stubs");

  static string FindRoot(string d) {
    while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
    return d;
  }

  public static string NewDir() {
    string d = Path.Combine(Path.GetTempPath(), "livecutter-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    Directory.CreateDirectory(d);
    return d;
  }

  public static Process Start(string file, string args, string cwd) {
    var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = cwd, RedirectStandardOutput = true };
    return Process.Start(psi);
  }

  public static Process Mono(string exe, string args) {
    return Start("mono", "\"" + exe + "\" " + args, Path.GetTempPath());
  }

  public static void Run(string file, string args, string cwd) {
    using (var p = Start(file, args, cwd)) {
      p.StandardOutput.ReadToEnd();
      if (!p.WaitForExit(120000) || p.ExitCode != 0) throw new Exception(file + " " + args + " falló");
    }
  }

  // Espera a que se cumpla cond, atendiendo mientras los mensajes de las ventanas de la prueba.
  public static void Until(Func<bool> cond, int seconds, string what) {
    var sw = Stopwatch.StartNew();
    while (!cond()) {
      if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("No llegó: " + what);
      Application.DoEvents();
      Thread.Sleep(50);
    }
  }

  // La carpeta como la deja el instalador: la app de stubs/ en su .venv, instalada por su pip.
  public static void MakeVenv(string dir) {
    string app = Path.Combine(Stubs, "livecutter");
    foreach (string f in Directory.GetFiles(app, "*", SearchOption.AllDirectories)) {
      string target = Path.Combine(dir, f.Substring(app.Length + 1));
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      File.Copy(f, target, true);
    }
    Run(Path.Combine(Stubs, "py"), "-m venv .venv", dir);
    Run(Path.Combine(dir, ".venv", "Scripts", "python.exe"), "-m pip install -e .", dir);
  }

  public static Process StartApp(string dir) {
    return Start(Path.Combine(dir, ".venv", "Scripts", "pythonw.exe"), "-m livecutter.cli gui", dir);
  }

  // La línea que la app arrancada desde dir deja en work/gui.log; luego la cierra (la misma
  // búsqueda que Program.IsRunningFrom).
  public static string AppLog(string dir) {
    string log = Path.Combine(dir, "work", "gui.log");
    try {
      Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"), 30, "la app");
      return File.ReadAllText(log).Trim();
    } finally {
      foreach (var p in Process.GetProcessesByName("pythonw"))
        try { if (p.MainModule.FileName.StartsWith(dir)) p.Kill(); } catch { }
    }
  }

  public static string Xdotool(string args) {
    using (var p = Start("xdotool", args, Path.GetTempPath())) {
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return o.Trim();
    }
  }

  // Contesta con keys el cuadro de mensaje de otro proceso titulado title, y espera a que se cierre.
  public static void Key(string title, string keys) {
    string id = Xdotool("search --sync --name \"" + title + "\"").Split('\n')[0];
    Xdotool("key --window " + id + " " + keys);
    Until(() => !Xdotool("search --name \"" + title + "\"").Split('\n').Contains(id), 10, "cerrar " + title);
  }

  // Pulsa el botón button del cuadro de mensaje que open abre en este proceso.
  public static void Answer(string button, Action open) {
    var timer = new System.Windows.Forms.Timer { Interval = 200 };
    timer.Tick += (s, e) => {
      foreach (Form f in Application.OpenForms)
        foreach (Control c in f.Controls)
          if (c is Button && c.Text == button && !(f is SetupForm)) { timer.Stop(); ((Button)c).PerformClick(); return; }
    };
    timer.Start();
    try { open(); } finally { timer.Dispose(); }
  }

  public static T Field<T>(object o, string name) {
    return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
  }

  public static void Set(object o, string name, object value) {
    o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
  }

  public static void Call(object o, string name, params object[] args) {
    o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
  }
}
