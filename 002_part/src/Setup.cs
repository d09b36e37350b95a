/*
 * A Windows Forms installer. Main reads command-line switches and either hands the executable's
 * own folder to the uninstaller or shows SetupForm. In SetupForm the user picks a subtitle and
 * title mode (preselected from the NVIDIA memory that nvidia-smi reports), an install folder and
 * shortcuts. On Install, the form extracts the embedded payload.zip, copies itself as
 * desinstalar.exe and runs instalador\instalar.ps1 through PowerShell. The script's output drives
 * the window: "##" marker lines fill and update the step list, percentage lines go to the status
 * label, and everything else goes to a bounded log box. The field ps is non-null only while the
 * script runs, and OnExit and KillTree each clear it, so an exit or cancel is handled once.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class Program {
  // Precísimo en pantallas escaladas: sin esto Windows estira la ventana (mal).
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

  [STAThread]
  static int Main(string[] args) {
    // Any exception from the native call is swallowed, so the installer still starts if the DPI
    // call is unavailable.
    try { SetProcessDPIAware(); } catch {}
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    // Uninstall mode is chosen by the executable's name, which is why Extract copies this exe as
    // desinstalar.exe; the name is lowercased, so "Desinstalar.exe" also matches.
    bool uninstall = Path.GetFileName(Application.ExecutablePath)
      .ToLowerInvariant().StartsWith("desinstalar");
    string dir = null, name = "LiveCutter";
    bool shortcuts = true, auto = false;
    foreach (string raw in args) {
      // Switch names are matched lowercased, but the /dir= and /nombre= values are cut from raw,
      // so their case is kept. Unknown arguments are ignored, and a repeated switch overrides an
      // earlier one.
      string a = raw.ToLowerInvariant();
      // Substring(5) and Substring(8) drop exactly "/dir=" and "/nombre="; for example
      // /dir="D:\Apps\LC" yields D:\Apps\LC once the quotes are trimmed.
      if (a == "/uninstall") uninstall = true;
      else if (a == "/noshortcuts") shortcuts = false;
      else if (a == "/auto") auto = true;
      else if (a.StartsWith("/dir=")) dir = raw.Substring(5).Trim('"');
      else if (a.StartsWith("/nombre=")) name = SafeName(raw.Substring(8).Trim('"'));
    }
    // The uninstaller's return value becomes the process exit code, and the setup form is never
    // shown in this mode.
    if (uninstall)
      return Uninstaller.Run(Path.GetDirectoryName(Application.ExecutablePath));
    Application.Run(new SetupForm(dir, name, shortcuts, auto));
    return 0;
  }

  /// <summary>
  /// Removes every character that is invalid in a file name, then trims; for example "Live:Cutter "
  /// becomes "LiveCutter". An empty result falls back to "LiveCutter", because the name becomes a
  /// folder name in the default path and is passed to the script.
  /// </summary>
  public static string SafeName(string s) {
    foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), "");
    s = s.Trim();
    return s.Length == 0 ? "LiveCutter" : s;
  }

  // True si LiveCutter está en marcha (su app o sus directos vigilados):
  // en Windows no se puede sustituir con el programa abierto.
  public static bool IsRunningFrom(string dir) {
    // A process counts only if its main module lies under <dir>\.venv, compared lowercased, so
    // copies of python installed elsewhere do not block the install.
    string vdir = Path.Combine(dir, ".venv").ToLowerInvariant();
    foreach (string name in new[] { "pythonw", "python", "livecutter" }) {
      foreach (var proc in Process.GetProcessesByName(name)) {
        try {
          // Reading MainModule can throw for some processes, such as those of other users; the
          // empty catch skips them instead of aborting the scan.
          if (proc.MainModule.FileName.ToLowerInvariant().StartsWith(vdir)) return true;
        } catch {}
      }
    }
    return false;
  }
}

class SetupForm : Form {
  // Paleta "estudio" (alineada con la app).
  static readonly Color Bg = Color.FromArgb(17, 21, 28);
  static readonly Color Panel2 = Color.FromArgb(24, 30, 40);
  static readonly Color Text1 = Color.FromArgb(235, 240, 247);
  static readonly Color Muted = Color.FromArgb(150, 162, 180);
  static readonly Color Blue = Color.FromArgb(47, 128, 237);
  static readonly Color Green = Color.FromArgb(70, 200, 120);
  static readonly Color Yellow = Color.FromArgb(240, 190, 60);
  static readonly Color Red = Color.FromArgb(240, 100, 100);

  /// <summary>
  /// Ansi strips terminal escape sequences such as colour codes from the script's output before
  /// parsing. Pct recognises progress text such as "45%" or "12.5 %".
  /// </summary>
  static readonly Regex Ansi = new Regex(@"\x1b\[[0-9;?]*[A-Za-z]");
  static readonly Regex Pct = new Regex(@"\d+(\.\d+)?\s?%");

  string dir;
  readonly string appName;
  readonly bool shortcuts;

  Panel welcome, progress;
  TextBox dirBox, log;
  CheckBox desktopBox;
  RadioButton aiRadio, rulesRadio, noneRadio;
  /// <summary>
  /// -1 means no NVIDIA card was found or its memory could not be read.
  /// </summary>
  int vramMb = -1;
  Label title, subtitle, status;
  ProgressBar bar;
  ListView steps;
  Button mainBtn, detailsBtn, logBtn;
  /// <summary>
  /// ps is the running PowerShell process; done, fails and warns count the markers of the current
  /// run, ended records that ##END arrived, and finished switches the main button to open or retry.
  /// </summary>
  Process ps;
  int done, fails, warns;
  bool ended, finished;

  public SetupForm(string dirArg, string name, bool shortcuts, bool auto) {
    this.shortcuts = shortcuts;
    appName = name;
    // Without /dir= the default is %LOCALAPPDATA%\Programs\<name>; this value only seeds dirBox,
    // and MainClick rereads it from the box.
    dir = dirArg ?? Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Programs\\" + name);

    Text = "Instalar LiveCutter";
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    AutoScaleMode = AutoScaleMode.Dpi;
    AutoScaleDimensions = new SizeF(96f, 96f);
    ClientSize = new Size(760, 720);
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Bg;
    ForeColor = Text1;
    Font = new Font("Segoe UI", 10f);

    Panel header = new Panel {
      Dock = DockStyle.Top, Height = 92, BackColor = Panel2,
    };
    title = new Label {
      Text = "Instalar LiveCutter", Font = new Font("Segoe UI Semibold", 18f),
      AutoSize = true, Location = new Point(28, 16),
    };
    subtitle = new Label {
      Text = "Clips automáticos de tus directos, con subtítulos y títulos hechos por IA.",
      ForeColor = Muted, AutoSize = true, Location = new Point(30, 56),
    };
    header.Controls.Add(title);
    header.Controls.Add(subtitle);

    mainBtn = MakeButton("Instalar", true);
    mainBtn.Location = new Point(600, 665);
    mainBtn.Size = new Size(132, 38);
    mainBtn.Click += MainClick;

    BuildWelcome();
    BuildProgress();

    Controls.Add(welcome);
    Controls.Add(progress);
    Controls.Add(header);
    Controls.Add(mainBtn);

    // Both panels have the same bounds below the header, so only one of them is shown at a time.
    progress.Visible = false;
    FormClosing += OnClosing;
    // With /auto the install starts as soon as the window appears, using the preselected mode,
    // folder and checkbox.
    if (auto) Shown += (s, e) => MainClick(null, EventArgs.Empty);
  }

  Button MakeButton(string text, bool primary) {
    Button b = new Button {
      Text = text, FlatStyle = FlatStyle.Flat,
      BackColor = primary ? Blue : Panel2, ForeColor = Text1,
      Cursor = Cursors.Hand,
    };
    b.FlatAppearance.BorderColor = primary ? Blue : Color.FromArgb(60, 70, 85);
    return b;
  }

  // VRAM de la NVIDIA en MiB (-1 si no hay o no se puede leer).
  static int DetectVram() {
    try {
      // Prefers nvidia-smi.exe in the System folder and otherwise relies on PATH. If the program
      // is missing, Process.Start throws and the catch returns -1.
      string smi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
      var psi = new ProcessStartInfo(File.Exists(smi) ? smi : "nvidia-smi",
                                     "--query-gpu=memory.total --format=csv,noheader,nounits");
      psi.UseShellExecute = false; psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      using (var p = Process.Start(psi)) {
        // Standard output is read to the end before waiting, so the process cannot stall on a full
        // pipe. With several cards only the first line is used, and Trim removes the "\r"; for
        // example "8192\r\n" gives 8192.
        string o = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(5000)) return -1;
        int v;
        return int.TryParse(o.Split('\n')[0].Trim(), out v) ? v : -1;
      }
    } catch { return -1; }
  }

  /// <summary>
  /// Places the radio at y with its description 24 px below. All radios share one parent panel, so
  /// checking one unchecks the others.
  /// </summary>
  RadioButton Choice(Panel parent, string text, string desc, int y) {
    RadioButton r = new RadioButton {
      Text = text, Location = new Point(30, y),
      AutoSize = true, ForeColor = Text1,
      Font = new Font("Segoe UI Semibold", 10f),
    };
    Label d = new Label {
      Text = desc, Location = new Point(48, y + 24),
      Size = new Size(690, 38), ForeColor = Muted,
    };
    parent.Controls.Add(r); parent.Controls.Add(d);
    return r;
  }

  void BuildWelcome() {
    welcome = new Panel { Location = new Point(0, 92), Size = new Size(760, 560) };
    Label info = new Label {
      Location = new Point(30, 18), Size = new Size(700, 66), ForeColor = Text1,
      Text = "Pulsa Instalar y el instalador hace todo solo: el programa, Python, ffmpeg, Deno, WebView2 y Edge.\n" +
             "Lo que ya tengas instalado se reutiliza y no hace falta reiniciar.",
    };
    Label modeTitle = new Label {
      Text = "¿Cómo quieres los subtítulos y los títulos?", Location = new Point(30, 92),
      AutoSize = true, ForeColor = Text1,
      Font = new Font("Segoe UI Semibold", 11f),
    };
    welcome.Controls.Add(info);
    welcome.Controls.Add(modeTitle);

    // GPU -> qué elegir. Solo es una recomendación: el usuario manda.
    vramMb = DetectVram();
    // The threshold is 6000 MiB. An 8192 MiB card gives "8 GB" and preselects AI; a 4096 MiB card
    // gives "4 GB" and preselects rules-only.
    bool strong = vramMb >= 6000;
    String gpuNote = vramMb >= 0
      ? "Tu tarjeta gráfica tiene " + (vramMb / 1024.0).ToString("0.#") + " GB."
      : "No se ve una tarjeta NVIDIA en este PC.";

    aiRadio = Choice(welcome, "Inteligencia artificial" + (strong ? "  (recomendado para tu PC)" : ""),
      "Subtítulos con Whisper, y títulos y hashtags de una IA en tu PC que aprende de tus correcciones. " +
      "Descarga 8-13 GB (según tu tarjeta). Para ir fluido: NVIDIA de 6 GB o más.",
      122);
    rulesRadio = Choice(welcome, "Solo reglas" + (strong ? "" : "  (recomendado para tu PC)"),
      "Subtítulos con Whisper, pero los títulos se arman con reglas fijas (lo que se dice y el tipo de momento). " +
      "Sin IA de títulos: más ligero, unos 0,5-3 GB.",
      190);
    noneRadio = Choice(welcome, "Ninguna",
      "Ni subtítulos ni IA: solo detecta y corta los mejores momentos, con títulos sencillos. No descarga modelos: " +
      "lo más ligero, para PCs modestos. Todo esto se puede cambiar después en Configuración.",
      258);
    // "Ninguna" is never preselected; the user must choose it.
    aiRadio.Checked = strong;
    rulesRadio.Checked = !strong;

    Label gpu = new Label {
      Text = gpuNote, Location = new Point(30, 326), AutoSize = true, ForeColor = Muted,
    };
    Label pathLabel = new Label {
      Text = "Carpeta de instalación", Location = new Point(30, 368),
      AutoSize = true, ForeColor = Muted,
    };
    dirBox = new TextBox {
      Text = dir, Location = new Point(30, 394), Size = new Size(560, 28),
      BackColor = Panel2, ForeColor = Text1, BorderStyle = BorderStyle.FixedSingle,
    };
    Button browse = MakeButton("Cambiar…", false);
    browse.Location = new Point(600, 392);
    browse.Size = new Size(132, 30);
    browse.Click += (s, e) => {
      using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
        fb.Description = "Elige dónde instalar LiveCutter (se creará la carpeta LiveCutter dentro).";
        // The chosen folder always gets a "LiveCutter" subfolder appended, whatever /nombre= said.
        if (fb.ShowDialog(this) == DialogResult.OK)
          dirBox.Text = Path.Combine(fb.SelectedPath, "LiveCutter");
      }
    };

    desktopBox = new CheckBox {
      Text = "Crear acceso directo en el escritorio", Checked = true,
      Location = new Point(30, 438), AutoSize = true, ForeColor = Text1,
    };
    Label note = new Label {
      Location = new Point(30, 474), Size = new Size(700, 40), ForeColor = Muted,
      Text = "Si Windows pide permiso para instalar algún componente (por ejemplo WebView2), acéptalo.",
    };

    welcome.Controls.AddRange(new Control[] {
      gpu, pathLabel, dirBox, browse, desktopBox, note,
    });
  }

  /// <summary>
  /// The returned words are passed unchanged to the script as its -Ia value.
  /// </summary>
  string AiMode() {
    if (aiRadio.Checked) return "ia";
    if (rulesRadio.Checked) return "reglas";
    return "ninguna";
  }

  void BuildProgress() {
    progress = new Panel { Location = new Point(0, 92), Size = new Size(760, 560) };
    steps = new ListView {
      Location = new Point(28, 16), Size = new Size(704, 400),
      View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None,
      BackColor = Bg, ForeColor = Text1, BorderStyle = BorderStyle.None,
    };
    steps.Columns.Add("", 40);
    steps.Columns.Add("Paso", 290);
    steps.Columns.Add("Estado", 370);

    bar = new ProgressBar { Location = new Point(28, 426), Size = new Size(704, 10) };
    status = new Label {
      Location = new Point(28, 442), Size = new Size(704, 22),
      ForeColor = Muted, AutoEllipsis = true,
    };
    log = new TextBox {
      Location = new Point(28, 468), Size = new Size(704, 88),
      Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
      BackColor = Panel2, ForeColor = Muted, BorderStyle = BorderStyle.None,
      Font = new Font("Consolas", 8.5f), Visible = false,
    };
    progress.Controls.AddRange(new Control[] { steps, bar, status, log });

    detailsBtn = MakeButton("Ver detalles", false);
    detailsBtn.Location = new Point(28, 665);
    detailsBtn.Size = new Size(132, 38);
    detailsBtn.Visible = false;
    // Toggling the log redoes the vertical layout. With the log shown and the sizes unscaled,
    // steps ends at 236, the bar is at 246, status at 262 and the log at 288 with height 268.
    // Hidden, the values return to the original 426, 442 and 468 with height 88.
    detailsBtn.Click += (s, e) => {
      log.Visible = !log.Visible;
      steps.Height = log.Visible ? 220 : 400;
      bar.Top = steps.Bottom + 10;
      status.Top = bar.Bottom + 6;
      log.Top = status.Bottom + 4;
      log.Height = 560 - log.Top - 4;
      detailsBtn.Text = log.Visible ? "Ocultar detalles" : "Ver detalles";
    };
    logBtn = MakeButton("Abrir registro", false);
    logBtn.Location = new Point(170, 665);
    logBtn.Size = new Size(132, 38);
    logBtn.Visible = false;
    logBtn.Click += (s, e) => {
      // Opens instalacion.log from the install folder in Notepad; if that fails, nothing happens.
      try { Process.Start("notepad.exe", "\"" + Path.Combine(dir, "instalacion.log") + "\""); }
      catch { }
    };
    Controls.Add(detailsBtn);
    Controls.Add(logBtn);
  }

  // Botón principal: instala / cancela / reintenta / abre.
  void MainClick(object sender, EventArgs e) {
    if (finished) {
      if (fails == 0) {
        try {
          ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "LiveCutter.exe"));
          psi.WorkingDirectory = dir;
          Process.Start(psi);
        } catch { }
        Close();
      } else {
        StartScript();
      }
      return;
    }
    if (ps != null) { CancelInstall(); return; }
    try {
      // GetFullPath turns a relative entry into an absolute path against the current directory,
      // and throws on invalid text, which keeps the user on the welcome panel.
      dir = Path.GetFullPath(dirBox.Text.Trim());
    } catch (Exception ex) {
      MessageBox.Show(this, "La carpeta de instalación no es válida:\n\n" + ex.Message,
        "LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    // This check runs before extraction because files held open by a running copy cannot be
    // replaced.
    if (Program.IsRunningFrom(dir)) {
      MessageBox.Show(this,
        "LiveCutter está abierto. Ciérralo (también los directos que esté vigilando) y vuelve a pulsar Instalar.",
        "LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    welcome.Visible = false;
    progress.Visible = true;
    detailsBtn.Visible = true;
    title.Text = "Instalando LiveCutter…";
    subtitle.Text = dir;
    try {
      // A failed extraction closes the whole installer; no script is started.
      Extract();
    } catch (Exception ex) {
      MessageBox.Show(this, "No se pudo copiar el programa a " + dir + ":\n\n" + ex.Message,
        "LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Error);
      Close();
      return;
    }
    StartScript();
  }

  // Extrae el programa (embebido en el .exe como payload.zip) en la carpeta elegida.
  void Extract() {
    // Only src is wiped, so files dropped from the new payload do not linger there, while other
    // content in the folder, such as .venv, is kept and overwritten file by file.
    Directory.CreateDirectory(dir);
    string src = Path.Combine(dir, "src");
    if (Directory.Exists(src)) Directory.Delete(src, true); // reinstalación limpia
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using (ZipArchive zip = new ZipArchive(s)) {
      foreach (ZipArchiveEntry entry in zip.Entries) {
        string rel = entry.FullName.Replace('/', '\\');
        // Entries ending in a backslash are directory entries; folders are instead created from
        // each file's path.
        if (rel.EndsWith("\\")) continue;
        string target = Path.GetFullPath(Path.Combine(dir, rel));
        // After GetFullPath, an entry whose ".." segments lead outside dir no longer starts with
        // dir and is skipped.
        if (!target.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue; // anti zip-slip
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        entry.ExtractToFile(target, true);
      }
    }
    // Copia este .exe como desinstalar.exe: arrancado con ese nombre hace de desinstalador.
    string self = Application.ExecutablePath;
    string copy = Path.Combine(dir, "desinstalar.exe");
    // When this exe already is dir\desinstalar.exe, the copy is skipped, since a file cannot be
    // copied onto itself.
    if (!string.Equals(Path.GetFullPath(self), copy, StringComparison.OrdinalIgnoreCase))
      File.Copy(self, copy, true);
  }

  void StartScript() {
    // Resetting the counters and the list lets a retry reuse the same form state from scratch.
    finished = false; ended = false; done = 0; fails = 0; warns = 0;
    steps.Items.Clear();
    mainBtn.Text = "Cancelar";
    mainBtn.BackColor = Panel2;
    mainBtn.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 85);
    logBtn.Visible = false;
    title.Text = "Instalando LiveCutter…";
    string script = Path.Combine(dir, "instalador\\instalar.ps1");
    // Trailing backslashes (a drive root such as D:\) are doubled, so the last one does not escape
    // the closing quote.
    string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -AppDir \"" + Regex.Replace(dir, @"\\+$", "$0$0") + "\"";
    // With /noshortcuts both -Shortcuts and -Desktop are left out, whatever the checkbox says.
    if (shortcuts)
      args += " -Shortcuts" + (desktopBox.Checked ? " -Desktop" : "");
    args += " -Name \"" + appName + "\"";
    args += " -Ia " + AiMode();

    ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", args) {
      UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
      WorkingDirectory = dir,
    };
    ps = new Process { StartInfo = psi, EnableRaisingEvents = true };
    // Data events arrive on worker threads; BeginInvoke moves each line to the UI thread, and both
    // streams share OnLine.
    ps.OutputDataReceived += (o, ev) => {
      if (ev.Data != null) BeginInvoke(new Action<string>(OnLine), ev.Data);
    };
    ps.ErrorDataReceived += (o, ev) => {
      if (ev.Data != null) BeginInvoke(new Action<string>(OnLine), ev.Data);
    };
    // After KillTree ps is null, so the killed process's exit is not posted to a form that may
    // already be closed.
    ps.Exited += (o, ev) => { if (o == ps) BeginInvoke(new Action(OnExit)); };
    ps.Start();
    // The asynchronous reads can only begin after Start, and they must begin for the Data events
    // to fire.
    ps.BeginOutputReadLine();
    ps.BeginErrorReadLine();
  }

  void OnLine(string raw) {
    string line = Ansi.Replace(raw, "").Trim();
    if (line.Length == 0) return;
    // Marker lines have the form "##KIND|n|message", with n counted from 1. Splitting into at most
    // three fields lets the message itself contain '|'. For example, "##OK|2|Listo" marks the
    // second row green.
    if (line.StartsWith("##")) {
      string[] f = line.Substring(2).Split(new[] { '|' }, 3);
      // A missing or non-numeric index parses as 0, which becomes -1 and is then rejected by
      // Valid.
      int n = f.Length > 1 ? ParseInt(f[1]) - 1 : -1;
      string msg = f.Length > 2 ? f[2] : "";
      switch (f[0]) {
        case "PLAN":
          steps.Items.Clear();
          // For PLAN the second field lists step names separated by ';'; for example
          // "##PLAN|A;B;C" makes three pending rows and sets the bar maximum to 3.
          foreach (string p in f[1].Split(';')) {
            ListViewItem it = new ListViewItem(new[] { "·", p, "Pendiente" });
            it.ForeColor = Muted;
            steps.Items.Add(it);
          }
          bar.Maximum = steps.Items.Count;
          bar.Value = 0;
          break;
        case "STEP":
          if (!Valid(n)) break;
          Set(n, "…", "En curso", Text1);
          status.Text = steps.Items[n].SubItems[1].Text + "…";
          steps.EnsureVisible(n);
          break;
        case "OK":
          if (!Valid(n)) break;
          Set(n, "✔", msg.Length > 0 ? msg : "Listo", Green);
          Advance();
          break;
        case "WARN":
          if (!Valid(n)) break;
          warns++;
          Set(n, "⚠", msg, Yellow);
          Advance();
          break;
        case "FAIL":
          if (!Valid(n)) break;
          fails++;
          Set(n, "✖", msg, Red);
          Advance();
          break;
        case "END":
          ended = true;
          break;
      }
      return;
    }
    // Percentage lines only update the status label, cut to 140 characters, and are not logged.
    if (Pct.IsMatch(line)) {
      status.Text = line.Length > 140 ? line.Substring(0, 140) : line;
      return;
    }
    // Once the log passes 400000 characters, its oldest 200000 are dropped.
    if (log.TextLength > 400000)              // registro acotado: sin congelarse
      log.Text = log.Text.Substring(200000);  // en instalaciones largas
    log.AppendText(line + "\r\n");
  }

  static int ParseInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
  bool Valid(int n) { return n >= 0 && n < steps.Items.Count; }

  /// <summary>
  /// The Min clamp keeps the bar within range if more finishing markers arrive than planned steps.
  /// </summary>
  void Advance() {
    done++;
    bar.Value = Math.Min(bar.Maximum, done);
  }

  /// <summary>
  /// Sub-item 0 is the icon column and 2 is the status column; the colour applies to the whole row.
  /// </summary>
  void Set(int n, string icon, string text, Color c) {
    ListViewItem it = steps.Items[n];
    it.SubItems[0].Text = icon;
    it.SubItems[2].Text = text;
    it.ForeColor = c;
    it.ToolTipText = text;
  }

  void OnExit() {
    // A null ps means KillTree already ran, so the exit of a killed process is ignored.
    if (ps == null) return;
    ps = null;
    finished = true;
    if (!ended && fails == 0) fails = 1; // se cortó a la mitad: cuenta como fallo
    // The bar fills completely even if some steps never reported.
    bar.Value = bar.Maximum;
    logBtn.Visible = true;
    if (fails == 0) {
      title.Text = warns == 0 ? "¡LiveCutter está listo!" : "LiveCutter está instalado (con avisos)";
      status.Text = warns == 0
        ? "Todo instalado y configurado. Tienes LiveCutter en el menú Inicio" + (desktopBox.Checked ? " y en el escritorio." : ".")
        : "Funciona, pero revisa los pasos en amarillo: el programa explica qué falta.";
      mainBtn.Text = "Abrir LiveCutter";
    } else {
      title.Text = "La instalación no terminó";
      status.Text = "Revisa los pasos en rojo. Puedes reintentar: lo que ya se instaló no se repite.";
      mainBtn.Text = "Reintentar";
    }
    mainBtn.BackColor = Blue;
    mainBtn.FlatAppearance.BorderColor = Blue;
  }

  void CancelInstall() {
    // Anything but Yes leaves the script running. After KillTree clears ps, Close no longer
    // triggers the prompt in OnClosing.
    if (MessageBox.Show(this,
        "¿Cancelar la instalación? Puedes volver a abrir el instalador más tarde y seguirá donde lo dejó.",
        "LiveCutter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      return;
    KillTree();
    Close();
  }

  void KillTree() {
    if (ps == null) return;
    try {
      // The script's output is no longer read, so no line is posted to a form that may already be
      // closed.
      ps.CancelOutputRead(); ps.CancelErrorRead();
      // /T ends PowerShell together with every process it started, and /F forces it; the kill gets
      // up to 5 seconds.
      ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/T /F /PID " + ps.Id);
      psi.CreateNoWindow = true; psi.UseShellExecute = false;
      using (Process tk = Process.Start(psi)) tk.WaitForExit(5000);
    } catch { }
    // ps is cleared even if the kill failed, so OnExit ignores that process.
    ps = null;
  }

  void OnClosing(object sender, FormClosingEventArgs e) {
    // The prompt appears only while a script is running; answering No keeps the window open.
    if (ps == null) return;
    if (MessageBox.Show(this, "La instalación sigue en marcha. ¿Cancelarla y cerrar?",
        "LiveCutter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
      e.Cancel = true; return;
    }
    KillTree();
  }
}
