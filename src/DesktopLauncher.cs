/*
 * Runs a hidden Node.js service script from the launcher's own folder and reports whether it
 * started. A named mutex derived from that folder makes launches from the same folder wait for
 * each other. Launch picks a node.exe, requires major version 24 or newer, starts the script with
 * a unique temp result path, then polls that file until it reads OK or ERROR. Failures become a
 * message box and exit code 1, and the temp file is deleted either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class DesktopLauncher
{
  [STAThread]
  private static int Main()
  {
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    // The GUID makes the result path unique per run, so overlapping launches never read each
    // other's answer.
    string result = Path.Combine(Path.GetTempPath(), "sectionworks-field-" + Guid.NewGuid().ToString("N") + ".ready");
    try
    {
      using (Mutex mutex = new Mutex(false, LockName(folder)))
      {
        bool locked = false;
        try
        {
          // An abandoned mutex counts as acquired because its previous holder has died. After 15
          // seconds without the lock, the launcher exits with 0 and shows nothing.
          try { locked = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
          catch (AbandonedMutexException) { locked = true; }
          if (!locked) return 0;
          return Launch(folder, result);
        }
        finally
        {
          if (locked) mutex.ReleaseMutex();
        }
      }
    }
    catch (Exception exception)
    {
      ShowError(exception.Message);
      return 1;
    }
    finally
    {
      // File.Delete does not throw when the file never appeared, and delete failures are ignored
      // so cleanup cannot hide the real result.
      try { File.Delete(result); }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
      }
    }
  }

  private static int Launch(string folder, string result)
  {
    string service = Path.Combine(folder, "desktop.mjs");
    if (!File.Exists(service)) throw new InvalidOperationException("Keep the launcher in the Sectionworks folder with desktop.mjs. Extract the entire ZIP before opening the game.");
    string node = FindNode(folder);
    if (node == null || !SupportsSQLite(node, folder)) throw new InvalidOperationException("Extract the entire game ZIP, or install Node.js 24 or newer for the source checkout.");

    ProcessStartInfo start = HiddenProcess(node, Quote(service) + " --launch-result " + Quote(result), folder);
    using (Process process = Process.Start(start))
    {
      Stopwatch wait = Stopwatch.StartNew();
      while (wait.Elapsed < TimeSpan.FromSeconds(15))
      {
        if (File.Exists(result))
        {
          string answer = null;
          try { answer = File.ReadAllText(result); }
          catch (IOException)
          {
          }
          // The trailing newline marks a finished write. A partial or unreadable file is retried
          // on the next poll, and "ERROR\nPort busy\n" surfaces as "Port busy".
          if (answer != null && answer.EndsWith("\n", StringComparison.Ordinal))
          {
            if (answer.StartsWith("OK\n", StringComparison.Ordinal)) return 0;
            if (answer.StartsWith("ERROR\n", StringComparison.Ordinal)) throw new InvalidOperationException(answer.Substring(6).Trim());
          }
        }
        // An exited process counts as a failure only when it left no result file. A file that is
        // still being written keeps the loop polling until the 15-second limit.
        if (process.HasExited && !File.Exists(result))
        {
          throw new InvalidOperationException("The local game service stopped before it could open. Check that the entire game folder is present.");
        }
        Thread.Sleep(65);
      }
    }
    throw new TimeoutException("The local game service took too long to start. Try opening the launcher again.");
  }

  private static ProcessStartInfo HiddenProcess(string program, string args, string folder)
  {
    ProcessStartInfo start = new ProcessStartInfo(program, args);
    start.WorkingDirectory = folder;
    start.UseShellExecute = false;
    start.CreateNoWindow = true;
    start.WindowStyle = ProcessWindowStyle.Hidden;
    return start;
  }

  private static bool SupportsSQLite(string node, string folder)
  {
    ProcessStartInfo start = HiddenProcess(node, "--version", folder);
    start.RedirectStandardOutput = true;
    using (Process process = Process.Start(start))
    {
      if (!process.WaitForExit(3500) || process.ExitCode != 0) return false;
      string version = process.StandardOutput.ReadToEnd().Trim().TrimStart('v');
      int major;
      // "v24.1.0" is trimmed to "24.1.0", split to "24", and parsed as 24, which passes. Text that
      // does not parse fails.
      return int.TryParse(version.Split('.')[0], out major) && major >= 24;
    }
  }

  private static string FindNode(string folder)
  {
    // Search order: bundled runtime, then both Program Files roots, then each PATH entry.
    string bundled = Path.Combine(folder, "runtime", "node.exe");
    if (File.Exists(bundled)) return bundled;

    foreach (string root in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
    {
      string installed = Path.Combine(root, "nodejs", "node.exe");
      if (File.Exists(installed)) return installed;
    }

    string[] folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
    foreach (string raw in folders)
    {
      try
      {
        // Quotes are stripped and variables expanded, and relative entries are skipped. Entries
        // with invalid path characters throw ArgumentException and are ignored.
        string directory = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        if (!Path.IsPathRooted(directory)) continue;
        string command = Path.Combine(directory, "node.exe");
        if (File.Exists(command)) return command;
      }
      catch (ArgumentException)
      {
      }
    }
    return null;
  }

  private static string LockName(string folder)
  {
    using (SHA256 hash = SHA256.Create())
    {
      // Upper-casing makes the same folder spelled in a different case share one lock. The Local\
      // prefix scopes the mutex to the current session.
      return @"Local\SectionworksField-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Replace("-", "");
    }
  }

  private static string Quote(string path)
  {
    // Wrapping in quotes keeps paths with spaces as a single argument.
    return "\"" + path + "\"";
  }

  private static void ShowError(string message)
  {
    MessageBox.Show(message, "Sectionworks Field", MessageBoxButtons.OK, MessageBoxIcon.Error);
  }
}
