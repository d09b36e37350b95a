/*
 * Runs a copy of LiveCutter.exe under Mono from a temporary folder. Checks that it starts the venv
 * app with livecutter.toml from its own folder, and that it exits with code 1 when pythonw is
 * missing.
 */
using System.IO;
using Xunit;

public class LauncherTests {
  [Fact]
  public void StartsTheAppWithItsConfigFromItsOwnFolder() {
    string dir = Host.NewDir();
    File.Copy(Path.Combine(Host.Bin, "LiveCutter.exe"), Path.Combine(dir, "LiveCutter.exe"));
    Host.MakeVenv(dir);
    File.WriteAllText(Path.Combine(dir, "livecutter.toml"), "modo_ia = \"reglas\"\n");
    using (var p = Host.Mono(Path.Combine(dir, "LiveCutter.exe"), "")) {
      Assert.True(p.WaitForExit(30000));
      Assert.Equal(0, p.ExitCode);
    }
    Assert.Equal("gui -c livecutter.toml | " + dir, Host.AppLog(dir));
  }

  [Fact]
  public void WithoutPythonwItSaysSoAndExits1() {
    string dir = Host.NewDir();
    File.Copy(Path.Combine(Host.Bin, "LiveCutter.exe"), Path.Combine(dir, "LiveCutter.exe"));
    using (var p = Host.Mono(Path.Combine(dir, "LiveCutter.exe"), "")) {
      // Return dismisses the message window titled exactly LiveCutter, so the launcher can exit.
      Host.Key("^LiveCutter$", "Return");
      Assert.True(p.WaitForExit(10000));
      Assert.Equal(1, p.ExitCode);
    }
  }
}
