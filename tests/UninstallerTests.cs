using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// El desinstalador corre en su propio proceso: borra su propio exe.
public class UninstallerTests {
  const string Title = "Desinstalar LiveCutter";

  // Una carpeta como la deja el instalador, con datos del usuario (clips, livecutter.toml).
  static string Layout(string dir) {
    File.Copy(Path.Combine(Host.Bin, "LiveCutter-Setup.exe"), Path.Combine(dir, "desinstalar.exe"));
    File.Copy(Path.Combine(Host.Bin, "LiveCutter.exe"), Path.Combine(dir, "LiveCutter.exe"));
    foreach (string d in new[] { "instalador", "src", ".venv", "clips" })
      Directory.CreateDirectory(Path.Combine(dir, d));
    File.WriteAllText(Path.Combine(dir, "instalador", "nombre.txt"), "Mi LiveCutter");
    File.WriteAllText(Path.Combine(dir, "instalacion.log"), "##END\r\n");
    File.WriteAllText(Path.Combine(dir, "clips", "clip.mp4"), "");
    File.WriteAllText(Path.Combine(dir, "livecutter.toml"), "modo_ia = \"ia\"\n");
    return Path.Combine(dir, "desinstalar.exe");
  }

  [Theory]
  [InlineData(false)]
  [InlineData(true)]
  public void RemovesTheProgramAndTheDataOnlyIfAsked(bool deleteData) {
    string dir = Host.NewDir();
    string exe = Layout(dir);
    using (var p = Host.Mono(exe, "")) {
      Host.Key(Title, "Return");
      // «No» es el botón por defecto; Tab pasa a «Sí».
      Host.Key(Title, deleteData ? "Tab Return" : "Return");
      // Mientras el último mensaje sigue abierto el exe está en uso: aún no se borra.
      Host.Xdotool("search --sync --name \"" + Title + "\"");
      Thread.Sleep(3000);
      bool kept = File.Exists(exe);
      Host.Key(Title, "Return");
      Assert.True(p.WaitForExit(10000));
      Assert.Equal(0, p.ExitCode);
      Assert.True(kept);
    }
    Host.Until(() => !File.Exists(exe), 10, "borrar desinstalar.exe");
    if (deleteData) {
      Host.Until(() => !Directory.Exists(dir), 10, "borrar la carpeta");
    } else {
      Assert.Equal(new[] { "clips" }, Directory.GetDirectories(dir).Select(Path.GetFileName));
      Assert.Equal(new[] { "livecutter.toml" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }
  }

  [Fact]
  public void CancelWhileTheAppRunsRemovesNothing() {
    string dir = Host.NewDir();
    Host.MakeVenv(dir);
    string exe = Layout(dir);
    using (var app = Host.StartApp(dir))
    using (var p = Host.Mono(exe, "")) {
      try {
        Host.Until(() => Program.IsRunningFrom(dir), 30, "la app");
        Host.Key(Title, "Return");
        // «Reintentar» es el botón por defecto; Tab pasa a «Cancelar».
        Host.Key(Title, "Tab Return");
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(1, p.ExitCode);
      } finally { app.Kill(); }
    }
    foreach (string f in new[] { "desinstalar.exe", "LiveCutter.exe", "instalacion.log", ".venv/Scripts/pythonw.exe", "instalador/nombre.txt" })
      Assert.True(File.Exists(Path.Combine(dir, f)), f);
  }
}
