/*
 * Tests the DesktopLauncher assembly from outside by laying a fresh game folder under the build's
 * output folder for each test. Each test then either runs the launcher's Main in a separate
 * AppDomain or calls its private LockName and Launch methods by reflection. Lay must run first,
 * since Start and Launch read desktop.mjs and runtime/node.exe from that folder. Each folder is
 * named by a new GUID, so tests don't reuse each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LauncherTests
{
  /// <summary>
  /// Marks that Lay should copy the build's own desktop.mjs rather than write the given text.
  /// </summary>
  private const string Stub = "stub";
  // Shell words for the Node.js that runtime/node.exe links to, read in the build's output folder.
  private const string Bundled = "$PWD/runtime/node.exe";
  /// <summary>
  /// Links the runtime to whichever node the shell finds; the theory expects this to fail the same
  /// way as having no runtime at all.
  /// </summary>
  private const string Machine = "$(command -v node)";

  private static readonly Type Launcher = Assembly.Load("DesktopLauncher").GetType("DesktopLauncher");
  private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

  // Lays a game folder as the build does, with the given service (none when null) and runtime.
  private static string Lay(string service, string runtime)
  {
    // The trailing separator matters, because the ln command below appends runtime/node.exe
    // straight onto this string.
    string folder = Path.Combine(Output, Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    Directory.CreateDirectory(Path.Combine(folder, "runtime"));
    File.Copy(Path.Combine(Output, "DesktopLauncher.exe"), Path.Combine(folder, "DesktopLauncher.exe"));
    if (service != null) File.WriteAllText(Path.Combine(folder, "desktop.mjs"), service == Stub ? File.ReadAllText(Path.Combine(Output, "desktop.mjs")) : service);
    if (runtime != null)
    {
      // The runtime is shell text, not a path, so sh expands $PWD or $(command -v node); setting
      // WorkingDirectory to Output makes $PWD the output folder.
      ProcessStartInfo link = new ProcessStartInfo("sh", "-c \"ln -s " + runtime + " " + folder + "runtime/node.exe\"");
      link.WorkingDirectory = Output;
      link.UseShellExecute = false;
      Process.Start(link).WaitForExit();
    }
    return folder;
  }

  // Runs Main as a user's start does, with the folder as the launcher's own, on a thread of its own.
  private static int Start(string folder)
  {
    AppDomain domain = AppDomain.CreateDomain("launch", null, new AppDomainSetup { ApplicationBase = folder });
    int code = -1;
    // ExecuteAssembly runs the launcher's entry point in the new domain, whose ApplicationBase
    // makes the laid folder the launcher's own; Join waits for it before the domain is unloaded.
    Thread main = new Thread(() => code = domain.ExecuteAssembly(Path.Combine(folder, "DesktopLauncher.exe")));
    main.Start();
    main.Join();
    AppDomain.Unload(domain);
    return code;
  }

  [Fact]
  public void OpensTheGame()
  {
    string folder = Lay(Stub, Bundled);
    Assert.Equal(0, Start(folder));
    Assert.True(File.Exists(Path.Combine(folder, "save.db")));
    // A finished launch should leave no ready marker behind in the temp folder.
    Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "sectionworks-field-*.ready"));
  }

  [Fact]
  public void WaitsForTheFolderLockThenExitsQuietly()
  {
    string folder = Lay(Stub, Bundled);
    string name = (string)Launcher.GetMethod("LockName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { folder });
    // Creating the mutex already owned by this thread makes the launcher find the folder in use.
    using (Mutex mutex = new Mutex(true, name))
    {
      Stopwatch wait = Stopwatch.StartNew();
      Assert.Equal(0, Start(folder));
      // Exit code 0 after at least 14 seconds shows the launcher waited for the lock, then gave up
      // without an error.
      Assert.True(wait.Elapsed >= TimeSpan.FromSeconds(14));
      mutex.ReleaseMutex();
    }
    // Giving up means the game never opened, so no save was made.
    Assert.False(File.Exists(Path.Combine(folder, "save.db")));
  }

  [Theory]
  [InlineData(null, Bundled, "Keep the launcher in the Sectionworks folder with desktop.mjs. Extract the entire ZIP before opening the game.")]
  [InlineData(Stub, null, "Extract the entire game ZIP, or install Node.js 24 or newer for the source checkout.")]
  [InlineData(Stub, Machine, "Extract the entire game ZIP, or install Node.js 24 or newer for the source checkout.")]
  [InlineData(Stub, Bundled, "file is not a database")]
  [InlineData("", Bundled, "The local game service stopped before it could open. Check that the entire game folder is present.")]
  [InlineData("setTimeout(() => {}, 20000);", Bundled, "The local game service took too long to start. Try opening the launcher again.")]
  public void SaysWhyTheGameCannotOpen(string service, string runtime, string message)
  {
    string folder = Lay(service, runtime);
    // Every case gets an unreadable save.db; only the stub with the bundled runtime gets far
    // enough to report it.
    File.WriteAllText(Path.Combine(folder, "save.db"), "plain text");
    MethodInfo launch = Launcher.GetMethod("Launch", BindingFlags.NonPublic | BindingFlags.Static);
    // Invoke wraps whatever Launch throws in TargetInvocationException, so the launcher's own
    // message is on InnerException.
    TargetInvocationException error = Assert.Throws<TargetInvocationException>(() => launch.Invoke(null, new object[] { folder, Path.Combine(folder, "answer") }));
    Assert.Equal(message, error.InnerException.Message);
  }
}
