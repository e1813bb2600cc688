/*
 * Checks the machine's Windows, .NET Framework and PowerShell versions, then unpacks the setup
 * archive embedded in the executable into a fresh temporary folder and runs the install script
 * from there with Windows PowerShell. Main owns that folder: it picks the unique path, and its
 * finally block deletes it after RunSetup has waited for the script to finish. Any failure becomes
 * exit code 1 with an error dialog, and check mode suppresses every dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

internal static class SetupLauncher {
  [STAThread]
  private static int Main(string[] arguments) {
    // Check mode needs exactly one argument equal to "--check"; any other arguments mean a normal
    // install.
    bool checkOnly = arguments.Length == 1 && arguments[0] == "--check";
    string folder = Path.Combine(Path.GetTempPath(), "SOLDARO-Setup-" + Guid.NewGuid().ToString("N"));
    try {
      CheckWindows();
      return RunSetup(folder, checkOnly);
    } catch (Exception error) {
      if (!checkOnly) MessageBox.Show(error.Message, "SOLDARO-7 · Ошибка установки", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    } finally {
      // Delete errors are swallowed, so the script's exit code or the 1 from the catch block is
      // still returned.
      try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }

  private static void CheckWindows() {
    OperatingSystem system = Environment.OSVersion;
    // Versions below 6.1 fail, and 6.1 fails only when no service pack is reported; 6.2 passes
    // whatever its service pack.
    if (system.Version < new Version(6, 1) || (system.Version.Major == 6 && system.Version.Minor == 1 && system.ServicePack.Length == 0)) {
      throw new InvalidOperationException("Для Guardian требуется Windows 7 с пакетом SP1 или более новая Windows.");
    }
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
      // A missing key reads as release 0, which is below the threshold, so it fails.
      int release = key == null ? 0 : Convert.ToInt32(key.GetValue("Release", 0));
      if (release < 528040) {
        throw new InvalidOperationException("Сначала установите .NET Framework 4.8 с сайта Microsoft, затем повторите запуск SOLDARO Guardian.");
      }
    }
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine")) {
      Version version;
      // A missing key or an unparsable version string counts as too old.
      if (key == null || !Version.TryParse(Convert.ToString(key.GetValue("PowerShellVersion")), out version) || version < new Version(5, 1)) {
        throw new InvalidOperationException("Сначала установите Windows Management Framework 5.1 (PowerShell 5.1), затем повторите запуск SOLDARO Guardian.");
      }
    }
  }

  private static int RunSetup(string folder, bool checkOnly) {
    Directory.CreateDirectory(folder);
    using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLDARO.Setup.zip")) {
      using (ZipArchive archive = new ZipArchive(source)) {
        // The trailing separator stops a sibling folder whose name starts with the same text from
        // passing the prefix test.
        string root = folder + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries) {
          // GetFullPath resolves ".." segments, so an entry such as "../x" lands outside the
          // folder and is rejected.
          string path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
          if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Недопустимый путь в архиве установки.");
          // An empty Name marks a directory entry, whose FullName ends in a slash.
          if (entry.Name.Length == 0) Directory.CreateDirectory(path);
          else {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            entry.ExtractToFile(path);
          }
        }
      }
    }
    ProcessStartInfo info = new ProcessStartInfo {
      FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
      Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + Path.Combine(folder, "Install-SOLDARO.ps1") + "\"" + (checkOnly ? " -CheckOnly" : ""),
      WorkingDirectory = folder,
      UseShellExecute = false,
      CreateNoWindow = true
    };
    using (Process process = Process.Start(info)) {
      process.WaitForExit();
      if (process.ExitCode != 0 && !checkOnly) MessageBox.Show("Не удалось открыть установщик SOLDARO.", "SOLDARO-7", MessageBoxButtons.OK, MessageBoxIcon.Error);
      // The script's exit code becomes the launcher's exit code.
      return process.ExitCode;
    }
  }
}
