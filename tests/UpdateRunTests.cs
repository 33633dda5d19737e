/*
 * Runs Setup end to end in a private folder and checks what it changed. The constructor copies the
 * medium into that folder, and Seed can write the SQLEXPRESS.databases list and old TPGE files
 * there. Run launches Setup, asserts a zero exit code and the expected setup.log lines, and
 * returns stdout for the reboot check.
 */
using System.Diagnostics;
using Xunit;

// Each test copies the built update medium to a fresh folder, starts Setup.exe there under Mono
// and Xvfb as a user would, and checks what the run left behind.
public class UpdateRunTests : IDisposable
{
  const string Reboot = "ExitWindowsEx: reboot (flags 2)";
  /// <summary>
  /// Its casing differs from Attached, but the instance compares file names ignoring case.
  /// </summary>
  const string Data = @"c:\program files\ZALLENIX\TTG7000\TPG_E Database\";
  const string Attached = @"TPGE|c:\Program Files\ZALLENIX\TTG7000\TPG_E Database\TPGE.MDF|c:\Program Files\ZALLENIX\TTG7000\TPG_E Database\TPGE_LOG.LDF";
  /// <summary>
  /// Expected setup.log lines in order; Run drops the first missingInstallers entries, so 2 leaves
  /// only the Touchscreen pair.
  /// </summary>
  static readonly string[] Installers = { "Kernel begins", "Kernel ends", "Touchscreen begins", "Touchscreen ends" };

  readonly string dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

  public UpdateRunTests()
  {
    string medium = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../medium"));
    // Because dir does not exist yet, cp creates it as a copy of medium instead of nesting medium
    // inside it.
    Process.Start("cp", new[] { "-r", medium, dir })!.WaitForExit();
  }

  public void Dispose() => Directory.Delete(dir, true);

  string PathOf(string name) => Path.Combine(dir, name);

  Process Start(string file, params string[] args) =>
    Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true })!;

  string Run(string option = "", int missingInstallers = 0)
  {
    Process run = Start("xvfb-run", "-a", "mono", "Setup.exe", option);
    // Reading starts before waiting so a full stdout pipe cannot stall Setup.
    Task<string> output = run.StandardOutput.ReadToEndAsync();
    if (!run.WaitForExit(60000)) run.Kill(true);
    Assert.Equal(0, run.ExitCode);
    Assert.Equal(Installers.Skip(missingInstallers), File.ReadAllLines(PathOf("setup.log")));
    return output.Result;
  }

  /// <summary>
  /// With no arguments the list file is empty, so TPGE starts detached; the old text marks whether
  /// the files get replaced.
  /// </summary>
  void Seed(params string[] databases)
  {
    File.WriteAllLines(PathOf("SQLEXPRESS.databases"), databases);
    File.WriteAllText(PathOf(Data + "TPGE.mdf"), "old data");
    File.WriteAllText(PathOf(Data + "TPGE_log.ldf"), "old log");
  }

  [Fact]
  public void PlainRunInstallsBothAndReboots()
  {
    Assert.Contains(Reboot, Run());
  }

  [Fact]
  public void ClosesTouchscreenThenKernelSoftware()
  {
    Process touchscreen = Start(PathOf("TPGETouchScreen")), kernel = Start(PathOf("TPGEKernel"));
    Assert.Contains(Reboot, Run());
    Assert.True(touchscreen.HasExited && kernel.HasExited);
    // Checks that the touchscreen program was closed before the kernel program.
    Assert.True(touchscreen.ExitTime < kernel.ExitTime);
  }

  [Fact]
  public void DatabaseAttachesFreshFiles()
  {
    Seed(Attached);
    Assert.Contains(Reboot, Run("Database"));
    Assert.Equal(new[] { Attached }, File.ReadAllLines(PathOf("SQLEXPRESS.databases")));
    // Both files must be empty, meaning neither seeded text remains.
    Assert.Equal("", File.ReadAllText(PathOf(Data + "TPGE.mdf")) + File.ReadAllText(PathOf(Data + "TPGE_log.ldf")));
  }

  [Fact]
  public void DatabaseAttachesWhenTPGEWasNotAttached()
  {
    Seed();
    Assert.Contains(Reboot, Run("Database"));
    Assert.Equal(new[] { Attached }, File.ReadAllLines(PathOf("SQLEXPRESS.databases")));
  }

  [Fact]
  public void DatabaseKeepsTheOldFilesWithoutKernelInstaller()
  {
    Seed(Attached);
    // Without Kernel.exe, Run expects setup.log to skip both Kernel lines.
    File.Delete(PathOf("Kernel/Kernel.exe"));
    Assert.Contains(Reboot, Run("Database", 2));
    Assert.Equal(new[] { Attached }, File.ReadAllLines(PathOf("SQLEXPRESS.databases")));
    Assert.Equal("old data", File.ReadAllText(PathOf(Data + "TPGE.mdf")));
  }

  [Fact]
  public void DemoKeepsTheOldFiles()
  {
    Seed(Attached);
    Assert.Contains(Reboot, Run("Demo"));
    Assert.Equal(new[] { Attached }, File.ReadAllLines(PathOf("SQLEXPRESS.databases")));
    Assert.Equal("old data", File.ReadAllText(PathOf(Data + "TPGE.mdf")));
  }

  [Fact]
  public void DemoLeavesOtherDatabasesAlone()
  {
    Seed("TPGE_Archive|archive.mdf");
    Assert.Contains(Reboot, Run("Demo"));
    // The other database stays first, and TPGE is added after it.
    Assert.Equal(new[] { "TPGE_Archive|archive.mdf", Attached }, File.ReadAllLines(PathOf("SQLEXPRESS.databases")));
  }
}
