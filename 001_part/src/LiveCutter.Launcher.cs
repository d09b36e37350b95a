using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

// Lanzador sin consola de LiveCutter.
// Asume que está instalado -junto a .venv- en la raíz del proyecto.
static class LiveCutterLauncher
{
    [STAThread]
    static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string pythonw = Path.Combine(here, @".venv\Scripts\pythonw.exe");
        if (!File.Exists(pythonw))
        {
            MessageBox.Show("No se encuentra " + pythonw + "\n\nLiveCutter no está instalado del todo: " +
                            "vuelve a abrir el instalador (LiveCutter-Setup.exe).",
                            "LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        string argTail = "-m livecutter.cli gui";
        if (File.Exists(Path.Combine(here, "livecutter.toml"))) {
            // The relative path resolves against WorkingDirectory, which must remain the install
            // folder.
            argTail += " -c livecutter.toml";
        }

        var psi = new ProcessStartInfo(pythonw, argTail);
        psi.WorkingDirectory = here;
        // Must stay false, or Process.Start rejects the custom EnvironmentVariables.
        psi.UseShellExecute = false;
        // Garantiza que se ven las herramientas instaladas con WinGet aunque
        // el PATH del proceso en ejecución no las incluya aún.
        string wingetLinks = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Microsoft\WinGet\Links");
        // Registry Machine and User paths come first so tools installed after this launcher
        // started are still found. Earlier entries win over the inherited PATH, and an empty value
        // leaves only a harmless extra semicolon.
        psi.EnvironmentVariables["PATH"] =
            (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "")
            + ";" + (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "")
            + ";" + wingetLinks
            + ";" + (Environment.GetEnvironmentVariable("PATH") ?? "");

        try { Process.Start(psi); }
        catch (Exception e)
        {
            MessageBox.Show("No se pudo abrir LiveCutter:\n" + e.Message,
                            "LiveCutter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // Process.Start does not wait, so 0 only means the interface started.
        return 0;
    }
}
