/*
 * Drives SetupForm through its private fields and methods with the Host helpers, then checks the
 * step rows, title, log box and files on disk. Some tests run the real installer. Others write a
 * stub instalar.ps1 with Script, or call OnLine directly with protocol lines (##PLAN, ##STEP,
 * ##OK, ##WARN, ##FAIL, ##END). Tests that run a script wait on the form's private finished flag
 * or on the log file, each with a timeout. NVIDIA_VRAM_MB steers the recommended mode, and is
 * cleared in finally blocks so later tests see no card.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InstallerTests {
  /// <summary>
  /// Joins each item's first three subitems as "mark name: detail", one line per row, so a whole
  /// list compares as one string such as "✔ Uno: Listo".
  /// </summary>
  static string Rows(SetupForm form) {
    return string.Join("\n", Host.Field<ListView>(form, "steps").Items.Cast<ListViewItem>()
      .Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text + ": " + i.SubItems[2].Text));
  }

  static string Title(SetupForm form) { return Host.Field<Label>(form, "title").Text; }

  // Un instalar.ps1 de prueba en dir, para los trabajos que no necesitan el de verdad.
  static void Script(string dir, string body) {
    Directory.CreateDirectory(Path.Combine(dir, "instalador"));
    // The param line declares the arguments the form passes, so a stub body can read $Ia and
    // $AppDir as the retry test does.
    File.WriteAllText(Path.Combine(dir, "instalador", "instalar.ps1"),
      "param($AppDir, [switch]$Shortcuts, [switch]$Desktop, $Name, $Ia)\n" + body);
  }

  [Fact]
  public void InstallsWithTheScriptThenOpensTheApp() {
    string dir = Path.Combine(Host.NewDir(), "LiveCutter");
    string toml = Path.Combine(dir, "livecutter.toml");
    Directory.CreateDirectory(dir);
    // The toml starts in "ia" mode; the run ends in rules mode, as the row asserted below shows,
    // so only modo_ia must change and the [directos] table must survive.
    File.WriteAllText(toml, "modo_ia = \"ia\"\n[directos]\ncanal = \"yo\"\n");
    using (var form = new SetupForm(dir, "Mi LiveCutter", true, true)) {
      form.Show();
      // 180 seconds leaves room for a real venv and pip install.
      Host.Until(() => Host.Field<bool>(form, "finished"), 180, "fin de la instalación");
      string rows = Rows(form);
      Assert.Contains("✔ Python: Python 3", rows);
      Assert.Contains("✔ LiveCutter: Instalado", rows);
      Assert.Contains("✔ Subtítulos y títulos: Modo reglas", rows);
      Assert.Contains("⚠ Accesos directos", rows);
      Assert.Contains("⚠ Desinstalador", rows);
      Assert.Equal("LiveCutter está instalado (con avisos)", Title(form));
      Assert.Equal("Mi LiveCutter", File.ReadAllText(Path.Combine(dir, "instalador", "nombre.txt")));
      // The final ##END line, with CRLF, shows the script ran to the end rather than being cut
      // off.
      Assert.EndsWith("##END\r\n", File.ReadAllText(Path.Combine(dir, "instalacion.log")));
      Assert.True(File.Exists(Path.Combine(dir, ".venv", "Scripts", "pythonw.exe")));
      Assert.True(File.Exists(Path.Combine(dir, "desinstalar.exe")));
      Assert.Equal("modo_ia = \"reglas\"\n[directos]\ncanal = \"yo\"\n", File.ReadAllText(toml));

      // The details button reveals the log box, which holds the pip output.
      Host.Field<Button>(form, "detailsBtn").PerformClick();
      Assert.Contains("Successfully installed livecutter", Host.Field<TextBox>(form, "log").Text);
      Assert.True(Host.Field<TextBox>(form, "log").Visible);
      Host.Field<Button>(form, "logBtn").PerformClick();
      // search --sync blocks until the Notepad window opens; it is then killed so it does not
      // linger.
      string notepad = Host.Xdotool("search --sync --name \"instalacion.log - Bloc de notas\"");
      Host.Xdotool("windowkill " + notepad);

      // After a finished install the main button launches the app and closes the form; AppLog
      // records the arguments and working folder.
      Host.Field<Button>(form, "mainBtn").PerformClick();
      Assert.True(form.IsDisposed);
    }
    Assert.Equal("gui -c livecutter.toml | " + dir, Host.AppLog(dir));
  }

  [Fact]
  public void ScriptLinesBecomeRowsStatusOrLog() {
    using (var form = new SetupForm(Host.NewDir(), "LiveCutter", true, false)) {
      form.Show();
      Action<string> line = l => Host.Call(form, "OnLine", l);
      // The plan creates three rows, all pending with the "·" mark.
      line("##PLAN|Uno;Dos;Tres");
      line("##STEP|1");
      Assert.Equal("Uno…", Host.Field<Label>(form, "status").Text);
      // An empty detail shows as "Listo".
      line("##OK|1|");
      // The detail is everything after the second bar, so "falta|algo" stays whole.
      line("##WARN|2|falta|algo");
      // Indexes 4, 0 and x are out of range or not numbers, and leave every row unchanged.
      line("##FAIL|4|fuera");
      line("##OK|0|fuera");
      line("##FAIL|x|fuera");
      // A progress line with a percentage goes to the status label, not the log.
      line("Descargando modelo 45.2 %");
      // ANSI colour codes are stripped before the text reaches the log.
      line("\x1b[32mhola\x1b[0m");
      Assert.Equal("✔ Uno: Listo\n⚠ Dos: falta|algo\n· Tres: Pendiente", Rows(form));
      Assert.Equal("Descargando modelo 45.2 %", Host.Field<Label>(form, "status").Text);
      Assert.Equal("hola\r\n", Host.Field<TextBox>(form, "log").Text);
      // With one OK and one WARN settled, the bar reads 2.
      Assert.Equal(2, Host.Field<ProgressBar>(form, "bar").Value);

      // Sin ##END el script se cortó: cuenta como fallo y se ofrece reintentar.
      Host.Set(form, "ps", Process.GetCurrentProcess());
      Host.Call(form, "OnExit");
      Assert.Equal("La instalación no terminó", Title(form));
      Assert.Equal("Reintentar", Host.Field<Button>(form, "mainBtn").Text);
    }
  }

  [Fact]
  public void RetryRerunsTheScriptWithoutExtracting() {
    string dir = Host.NewDir();
    // The OK detail echoes $Ia and $AppDir, so the row shows which arguments the retry passed.
    Script(dir, "'##PLAN|Uno'; '##STEP|1'; \"##OK|1|otra vez $Ia en $AppDir\"; '##END'");
    // Una carpeta que acaba en barra invertida, como la raíz «D:\», llega entera al script. Aquí
    // la barra es parte del nombre de la carpeta de trabajo, que mkdir crea tal cual.
    Host.Run("mkdir", "'" + dir + "\\'", dir);
    using (var form = new SetupForm(dir + "\\", "LiveCutter", false, false)) {
      form.Show();
      // A finished run with one failure makes the main button retry instead of launching the app.
      Host.Set(form, "finished", true);
      Host.Set(form, "fails", 1);
      Host.Field<Button>(form, "mainBtn").PerformClick();
      Host.Until(() => Host.Field<bool>(form, "finished"), 60, "fin del reintento");
      // Ia arrives as "reglas", and AppDir keeps its trailing backslash.
      Assert.Equal("✔ Uno: otra vez reglas en " + dir + "\\", Rows(form));
      Assert.Equal("¡LiveCutter está listo!", Title(form));
      // No LiveCutter.exe means the retry ran the script alone, without extracting the payload.
      Assert.False(File.Exists(Path.Combine(dir, "LiveCutter.exe")));
    }
  }

  [Fact]
  public void CancelAsksThenKillsTheScriptsWholeTree() {
    string dir = Host.NewDir();
    // The child shell prints its pid and then becomes sleep 60, so killing only the script would
    // leave it running.
    Script(dir, "'##PLAN|Uno'; '##STEP|1'; sh -c 'echo hijo $$; exec sleep 60'");
    using (var form = new SetupForm(dir, "LiveCutter", false, false)) {
      form.Show();
      Host.Call(form, "StartScript");
      var log = Host.Field<TextBox>(form, "log");
      Host.Until(() => log.Text.Contains("hijo"), 30, "el proceso hijo");
      var script = Host.Field<Process>(form, "ps");
      // The pid is taken from the "hijo <pid>" log line, to watch that process's /proc stat.
      string stat = "/proc/" + int.Parse(log.Text.Split(' ')[1]) + "/stat";

      // Answering No to the close prompt keeps both the form and the script alive.
      Host.Answer("No", form.Close);
      Assert.True(form.Visible);
      Assert.False(script.HasExited);

      Host.Answer("Yes", Host.Field<Button>(form, "mainBtn").PerformClick);
      Assert.True(form.IsDisposed);
      Assert.True(script.WaitForExit(5000));
      // El hijo queda zombi hasta que lo recoja otro proceso: basta con que ya no corra.
      Host.Until(() => !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z"), 5, "fin del hijo");
      // A cancelled run never sets finished.
      Assert.False(Host.Field<bool>(form, "finished"));
    }
  }

  [Theory]
  [InlineData("8192", "aiRadio", "Tu tarjeta gráfica tiene 8 GB.")]
  [InlineData(null, "rulesRadio", "No se ve una tarjeta NVIDIA en este PC.")]
  public void GpuMemoryDecidesTheRecommendedMode(string vram, string radio, string note) {
    // The variable is set before the form is built.
    Environment.SetEnvironmentVariable("NVIDIA_VRAM_MB", vram);
    try {
      using (var form = new SetupForm(null, "LiveCutter", true, false)) {
        var choice = Host.Field<RadioButton>(form, radio);
        Assert.True(choice.Checked);
        Assert.EndsWith("(recomendado para tu PC)", choice.Text);
        Assert.Contains(Host.Field<Panel>(form, "welcome").Controls.Cast<Control>(), c => c.Text == note);
      }
    } finally { Environment.SetEnvironmentVariable("NVIDIA_VRAM_MB", null); }
  }

  [Fact]
  public void CommandLineInstallsUnattendedWithASafeName() {
    string dir = Path.Combine(Host.NewDir(), "Prog");
    string log = Path.Combine(dir, "instalacion.log");
    string models = Host.NewDir();
    // Con 8 GB de tarjeta el modo por defecto es «ia», que descarga el modelo con Ollama.
    Environment.SetEnvironmentVariable("NVIDIA_VRAM_MB", "8192");
    Environment.SetEnvironmentVariable("OLLAMA_MODELS", models);
    // /nombre=Mi/Live must be saved with the slash removed, and /noshortcuts must leave out the
    // shortcut step.
    using (var p = Host.Mono(Path.Combine(Host.Bin, "LiveCutter-Setup.exe"), "/auto \"/dir=" + dir + "\" /nombre=Mi/Live /noshortcuts")) {
      try {
        // With no form to watch, the test polls the log for ##END, and kills the process in
        // finally in case it stays open.
        Host.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("##END"), 180, "fin de la instalación");
      } finally {
        p.Kill();
        Environment.SetEnvironmentVariable("NVIDIA_VRAM_MB", null);
      }
    }
    Assert.Equal("MiLive", File.ReadAllText(Path.Combine(dir, "instalador", "nombre.txt")));
    Assert.DoesNotContain("Accesos directos", File.ReadAllText(log));
    Assert.Contains("##OK|7|Modelo", File.ReadAllText(log));
    // OLLAMA_MODELS points at an empty folder, so exactly one file there shows the model download
    // ran.
    Assert.Single(Directory.GetFiles(models));
    Assert.Equal("modo_ia = \"ia\"", File.ReadAllText(Path.Combine(dir, "livecutter.toml")).Trim());
  }

  [Fact]
  public void InstallRefusesWhileTheAppRunsFromTheFolder() {
    string dir = Host.NewDir();
    Host.MakeVenv(dir);
    using (var app = Host.StartApp(dir))
    using (var form = new SetupForm(dir, "LiveCutter", true, false)) {
      try {
        form.Show();
        // Waits until Program.IsRunningFrom sees the app, so the refusal path is what gets tested.
        Host.Until(() => Program.IsRunningFrom(dir), 30, "la app");
        // The refusal message is answered OK, after which the form stays on the welcome panel and
        // writes nothing.
        Host.Answer("OK", Host.Field<Button>(form, "mainBtn").PerformClick);
        Assert.True(Host.Field<Panel>(form, "welcome").Visible);
        Assert.False(File.Exists(Path.Combine(dir, "desinstalar.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "LiveCutter.exe")));
      } finally { app.Kill(); }
    }
  }
}
