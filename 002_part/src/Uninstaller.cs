/*
 * Removes an installed copy of the program from its folder once the user confirms, looping while
 * Program.IsRunningFrom reports the folder in use. Program folders and files are always deleted,
 * and user data and settings only if a second question, defaulting to No, is answered Yes.
 * Shortcuts and the per-user uninstall registry key go next, then a detached cmd deletes the
 * running exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Quita LiveCutter de la carpeta donde está. Lo que tenga que ver con el usuario
/// (clips, cuentas conectadas, lo aprendido por la IA) solo se borra si lo confirma.
/// </summary>
static class Uninstaller {
	/// <summary>
	/// Returns 1 if the user cancels at the first two prompts, otherwise 0; delete errors are
	/// swallowed, so 0 does not prove everything was removed.
	/// </summary>
	public static int Run(string dir) {
		string nombre = "LiveCutter";
		// The name from this file names the shortcuts and the registry key, so if it is unreadable
		// the default is used and differently named entries stay behind.
		try { nombre = Program.SafeName(File.ReadAllText(Path.Combine(dir, "instalador\\nombre.txt")).Trim()); } catch { }
		if (MessageBox.Show("¿Desinstalar " + nombre + " de\n" + dir + "?",
				"Desinstalar LiveCutter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
		while (Program.IsRunningFrom(dir)) {
			if (MessageBox.Show("LiveCutter está abierto. Ciérralo y pulsa Reintentar.",
					"Desinstalar LiveCutter", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return 1;
		}
		bool conDatos = MessageBox.Show(
			"¿Borrar también tus clips, las cuentas de redes conectadas y lo aprendido por la IA?\n\nPulsa «No» para conservarlos en " + dir + ".",
			"Desinstalar LiveCutter", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
		var carpetas = new List<string> { ".venv", "src", "instalador", "launcher", "work" };
		var archivos = new List<string> { "LiveCutter.exe", "LiveCutter.bat", "iniciar.bat", "README.md", "pyproject.toml", "instalacion.log", "diagnostico.txt", "layout_prueba.jpg" };
		if (conDatos) { carpetas.AddRange(new[] { "clips", "cuentas", "ia", "copias" }); archivos.AddRange(new[] { "livecutter.toml", "licencia.json" }); }
		foreach (string c in carpetas) DeleteDir(Path.Combine(dir, c));
		foreach (string f in archivos) { try { File.Delete(Path.Combine(dir, f)); } catch { } }
		string[] accesos = {
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), nombre + ".lnk"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), nombre + ".lnk"),
		};
		foreach (string a in accesos) { try { File.Delete(a); } catch { } }
		// Passing false means a missing key raises no error.
		try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + nombre, false); } catch { }
		MessageBox.Show("LiveCutter se ha desinstalado." + (conDatos ? "" : "\n\nTus clips y datos siguen en " + dir + ".") +
			"\n\nPython, ffmpeg, Deno y Ollama (con su modelo de IA) se quedan porque otros programas pueden usarlos. Si no los quieres, quítalos desde Configuración > Aplicaciones.",
			"Desinstalar LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Information);
		// este exe sigue en ejecución; lo borra un cmd aparte y se lleva la carpeta si queda vacía
		string yo = Application.ExecutablePath;
		try {
			// Three pings wait about two seconds so this process can exit and release its exe;
			// rmdir without /s fails on a non-empty folder, so kept data survives.
			var si = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + yo + "\" & rmdir \"" + dir + "\"") {
				CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
			Process.Start(si);
		} catch { }
		return 0;
	}
	/// <summary>
	/// If Directory.Delete throws, it falls back to rmdir /s /q, waiting at most 120000 ms and
	/// ignoring the result.
	/// </summary>
	static void DeleteDir(string d) {
		if (!Directory.Exists(d)) return;
		try { Directory.Delete(d, true); return; } catch { }
		try {
			var si = new ProcessStartInfo("cmd.exe", "/c rmdir /s /q \"" + d + "\"") { CreateNoWindow = true, UseShellExecute = false };
			var p = Process.Start(si); p.WaitForExit(120000);
		} catch { }
	}
}
