/*
 * Runs an unattended update in a borderless window. It stops the two running applications, runs
 * the kernel and touchscreen installers one after the other, can detach and reattach a SQL Server
 * Express database, can restart both applications, and then reboots Windows. Each step is a
 * BackgroundWorker whose RunWorkerCompleted handler sets the label and starts the next worker, so
 * the step order is fixed by that chain. All workers report through one progress handler, and the
 * UpdateProgressbar flag decides whether that handler shows or hides the bar. The words
 * "Database", "Demo" and "Firmware" on the command line select the optional steps.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;
using System.Security.AccessControl;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Threading;

namespace Setup
{
  public class MainForm : Form
  {
    /// <summary>
    /// These are flags for ExitWindowsEx. RebootCommand passes EWX_REBOOT alone, without EWX_FORCE.
    /// </summary>
    internal const int EWX_SHUTDOWN = 1;
    internal const int EWX_REBOOT = 2;
    internal const int EWX_FORCE = 4;
    internal const int SE_PRIVILEGE_ENABLED = 2;
    internal const int TOKEN_QUERY = 8;
    internal const int TOKEN_ADJUST_PRIVILEGES = 32;
    /// <summary>
    /// ExitWindowsEx needs this privilege to be enabled in the calling process's token before it
    /// can reboot, so AdjustToken enables it first.
    /// </summary>
    internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

    private System.Windows.Forms.ProgressBar UpdateBar;
    private System.Windows.Forms.Label lblInstallationName;
    private System.Windows.Forms.Timer StartTimer;
    private System.ComponentModel.BackgroundWorker bwStartTouchScreenSetup;
    private System.ComponentModel.BackgroundWorker bwKillTouchScreen;
    private System.ComponentModel.BackgroundWorker bwKillKernel;
    private System.ComponentModel.BackgroundWorker bwStartKernelSetup;
    private System.ComponentModel.BackgroundWorker bwStartKernelTouchScreenSoftware;
    private System.Windows.Forms.Panel panel1;
    private System.ComponentModel.BackgroundWorker bwWaitReboot;

    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

    /// <summary>
    /// Mirrors the native structure with exactly one privilege entry, whose LUID is held as a
    /// single 64-bit value. Pack = 1 keeps the fields at offsets 0, 4 and 12. Default packing would
    /// align the Int64 to offset 8 and misplace it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TOKEN_PRIVILEGES
    {
      public Int32 Count;
      public Int64 Luid;
      public Int32 Attr;
    }

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TOKEN_PRIVILEGES newst, int len, IntPtr prev, IntPtr relen);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool ExitWindowsEx(int flg, int rea);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr h);

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.UpdateBar = new System.Windows.Forms.ProgressBar();
      this.lblInstallationName = new System.Windows.Forms.Label();
      this.StartTimer = new System.Windows.Forms.Timer(this.components);
      this.bwStartTouchScreenSetup = new System.ComponentModel.BackgroundWorker();
      this.bwKillTouchScreen = new System.ComponentModel.BackgroundWorker();
      this.bwKillKernel = new System.ComponentModel.BackgroundWorker();
      this.bwStartKernelSetup = new System.ComponentModel.BackgroundWorker();
      this.bwStartKernelTouchScreenSoftware = new System.ComponentModel.BackgroundWorker();
      this.panel1 = new System.Windows.Forms.Panel();
      this.bwWaitReboot = new System.ComponentModel.BackgroundWorker();
      this.SuspendLayout();
      // 
      // UpdateBar
      // 
      this.UpdateBar.Location = new System.Drawing.Point(39, 56);
      this.UpdateBar.Name = "UpdateBar";
      this.UpdateBar.Size = new System.Drawing.Size(470, 5);
      this.UpdateBar.TabIndex = 0;
      this.UpdateBar.Value = 50;
      this.UpdateBar.Visible = false;
      // 
      // lblInstallationName
      // 
      this.lblInstallationName.AutoSize = true;
      this.lblInstallationName.Location = new System.Drawing.Point(39, 28);
      this.lblInstallationName.Name = "lblInstallationName";
      this.lblInstallationName.Size = new System.Drawing.Size(94, 13);
      this.lblInstallationName.TabIndex = 3;
      this.lblInstallationName.Text = "Kernel Software ...";
      this.lblInstallationName.Visible = false;
      // 
      // StartTimer
      // 
      this.StartTimer.Enabled = true;
      this.StartTimer.Interval = 250;
      this.StartTimer.Tick += new System.EventHandler(this.StartTimer_Tick);
      // 
      // bwStartTouchScreenSetup
      // 
      this.bwStartTouchScreenSetup.WorkerReportsProgress = true;
      this.bwStartTouchScreenSetup.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwStartTouchScreenSetup_DoWork);
      this.bwStartTouchScreenSetup.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwStartTouchScreenSetup_RunWorkerCompleted);
      this.bwStartTouchScreenSetup.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // bwKillTouchScreen
      // 
      this.bwKillTouchScreen.WorkerReportsProgress = true;
      this.bwKillTouchScreen.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwKillTouchScreen_DoWork);
      this.bwKillTouchScreen.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwKillTouchScreen_Completed);
      this.bwKillTouchScreen.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // bwKillKernel
      // 
      this.bwKillKernel.WorkerReportsProgress = true;
      this.bwKillKernel.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwKillKernel_DoWork);
      this.bwKillKernel.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwKillKernel_Completed);
      this.bwKillKernel.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // bwStartKernelSetup
      // 
      this.bwStartKernelSetup.WorkerReportsProgress = true;
      this.bwStartKernelSetup.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwStartKernelSetup_DoWork);
      this.bwStartKernelSetup.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwStartKernelSetupCompleted);
      this.bwStartKernelSetup.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // bwStartKernelTouchScreenSoftware
      // 
      this.bwStartKernelTouchScreenSoftware.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwStartKernelTouchScreenSoftware_DoWork);
      this.bwStartKernelTouchScreenSoftware.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwStartKernelTouchScreenSoftware_RunWorkerCompleted);
      this.bwStartKernelTouchScreenSoftware.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // panel1
      // 
      this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.panel1.Location = new System.Drawing.Point(0, 2);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(537, 101);
      this.panel1.TabIndex = 4;
      // 
      // bwWaitReboot
      // 
      this.bwWaitReboot.WorkerReportsProgress = true;
      this.bwWaitReboot.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwWaitReboot_DoWork);
      this.bwWaitReboot.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwWaitReboot_RunWorkerCompleted);
      this.bwWaitReboot.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Worker_ProgressChanged);
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(539, 105);
      this.Controls.Add(this.lblInstallationName);
      this.Controls.Add(this.UpdateBar);
      this.Controls.Add(this.panel1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "MainForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "TTG-7000 Software Update Application";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    /// <summary>
    /// Read by Worker_ProgressChanged on the UI thread. Completed handlers set it to true before
    /// starting a worker. Workers set it to false just before their final ReportProgress(0), so
    /// that last report hides the bar.
    /// </summary>
    Boolean UpdateProgressbar = false;

    public MainForm()
    {
      InitializeComponent();
    }

    private void RebootCommand()
    {
      AdjustToken();
      ExitWindowsEx(EWX_REBOOT, 0);
    }
    /// <summary>
    /// Opens this process's token with adjust and query rights and looks up the local LUID of the
    /// shutdown privilege into tp.Luid. It then enables that privilege as the only entry (Count =
    /// 1). Passing 0 and IntPtr.Zero means the previous state is not returned.
    /// </summary>
    private void AdjustToken()
    {
      TOKEN_PRIVILEGES tp;
      IntPtr hproc = GetCurrentProcess();
      IntPtr htok = IntPtr.Zero;
      OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
      tp.Count = 1;
      tp.Luid = 0;
      tp.Attr = SE_PRIVILEGE_ENABLED;
      LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
      AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
      CloseHandle(htok);
    }

    /// <summary>
    /// The timer is disabled first so that it fires only once. A second tick would call
    /// RunWorkerAsync on a busy worker, which throws.
    /// </summary>
    private void StartTimer_Tick(object sender, EventArgs e)
    {
      StartTimer.Enabled = false;
      lblInstallationName.Text = "Closing TTG-7000 TouchScreen Software ...";
      lblInstallationName.Visible = true;
      Thread.Sleep(1000);
      UpdateProgressbar = true;
      bwKillTouchScreen.RunWorkerAsync();
    }

    private void bwKillTouchScreen_DoWork(object sender, DoWorkEventArgs e)
    {
      // Only the first matching process is killed. The loop then reports 0, 5, …, 100 in 21 steps
      // of 500 ms, a fixed wait of about 10.5 seconds. When no process is found, the wait is
      // skipped.
      Process[] AllProcesses = Process.GetProcessesByName("TPGETouchScreen");
      if (AllProcesses.Length != 0)
      {
        AllProcesses[0].Kill();
        for (int i = 0; i <= 20; i++)
        {
          bwKillTouchScreen.ReportProgress(i * 5);
          Thread.Sleep(500);
        }
      }   
      UpdateProgressbar = false ;
      bwKillTouchScreen.ReportProgress(0);
    }

    /// <summary>
    /// Runs on the UI thread because the workers were created there, so the controls can be touched
    /// directly. Values never exceed 100 because the wait loops wrap to 0.
    /// </summary>
    void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      if (UpdateProgressbar)
      {
        UpdateBar.Visible = true;
        UpdateBar.Value = e.ProgressPercentage;
      }
      else UpdateBar.Visible = false;
    }

    private void bwKillTouchScreen_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      lblInstallationName.Text = "Closing TTG-7000 Kernel Software ...";
      UpdateProgressbar = true;
      bwKillKernel.RunWorkerAsync();
    }

    private void bwKillKernel_DoWork(object sender, DoWorkEventArgs e)
    {
      // Same fixed wait as for the touchscreen process, here applied to the kernel process.
      Process[] AllProcesses = Process.GetProcessesByName("TPGEKernel");
      if (AllProcesses.Length != 0)
      {
        AllProcesses[0].Kill();
        for (int i = 0; i <= 20; i++)
        {
          bwKillKernel.ReportProgress(i * 5);
          Thread.Sleep(500);
        }
      }
      UpdateProgressbar = false;
      bwKillKernel.ReportProgress(0);
    }

    private void bwKillKernel_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      lblInstallationName.Text = "TTG-7000 Kernel Software Setup ...";
      UpdateProgressbar = true;
      // Each mode test is a substring search of the whole command line, including the program
      // path. When both words appear, "Database" wins over "Demo". The second DetachDatabase
      // argument asks SMO to update statistics before detaching.
      if (Environment.CommandLine.IndexOf("Database") != -1)
      {
        // TPGE is detached only if it is attached, as after a partial update it may not be.
        Server server = new Server(Environment.MachineName + @"\SQLEXPRESS");
        server.ConnectionContext.Connect();
        if (server.Databases.Contains("TPGE"))
          server.DetachDatabase("TPGE", true);
        server.ConnectionContext.Disconnect();
      }
      else
      {
        if (Environment.CommandLine.IndexOf("Demo") != -1)
        {
          Server server = new Server(Environment.MachineName + @"\SQLEXPRESS");
          server.ConnectionContext.Connect();
          for (int i = 0; i < server.Databases.Count; i++)
          {
            // Only the database named exactly "TPGE" is detached.
            if (server.Databases[i].Name == "TPGE")
            {
              server.DetachDatabase("TPGE", true);
              break;
            }
          }
          server.ConnectionContext.Disconnect();
        }
      }

      // The kernel installer starts only after any detach has finished, because the detach runs
      // synchronously on this thread.
      bwStartKernelSetup.RunWorkerAsync();
    }
    private void bwStartKernelSetup_DoWork(object sender, DoWorkEventArgs e)
    {
      Process[] ProcList;
      int CountUp = 0;
      String ExePath;

      // The path is built from the current working directory, not from this program's location.
      ExePath = Environment.CurrentDirectory + @"\Kernel\Kernel.exe";
      Process.Start(ExePath);
      Thread.Sleep(500);
      // The 500 ms pause lets the started installer show up in the process list. If no process of
      // that name is found at this first check, the loop is skipped and the step ends at once.
      ProcList = Process.GetProcessesByName("Kernel");
      while (ProcList.Length != 0)
      {
        ProcList = Process.GetProcessesByName("Kernel");
        Thread.Sleep(500);
        CountUp += 5;
        // The bar cycles rather than measuring real progress. After 20 polls CountUp is 100; the
        // 21st makes it 105, which resets it to 0.
        if (CountUp > 100) CountUp = 0;
        bwStartKernelSetup.ReportProgress(CountUp);
      }
      UpdateProgressbar = false;
      bwStartKernelSetup.ReportProgress(0);
    }
    private void bwStartKernelSetupCompleted(object sender, RunWorkerCompletedEventArgs e)
    { 
      lblInstallationName.Text = "TTG-7000 TouchScreen Software Setup ...";
      UpdateProgressbar = true;
      // If the kernel installer could not be started, the old database files are kept.
      if (e.Error == null && Environment.CommandLine.IndexOf("Database") != -1)
      {
        // File.Delete does nothing when the file does not exist, so a missing file does not stop
        // the chain.
        File.Delete(@"c:\program files\ZALLENIX\TTG7000\TPG_E Database\TPGE.mdf");
        File.Delete(@"c:\program files\ZALLENIX\TTG7000\TPG_E Database\TPGE_log.ldf");
      }
      bwStartTouchScreenSetup.RunWorkerAsync();
    }
    private void bwStartTouchScreenSetup_DoWork(object sender, DoWorkEventArgs e)
    {
      Process[] ProcList;
      int CountUp = 0;
      String ExePath;
      
      ExePath = Environment.CurrentDirectory + @"\Touchscreen\Touchscreen.exe";
      Process.Start(ExePath);
      Thread.Sleep(500);
      // Waits on the touchscreen installer in the same polling loop as the kernel step, and with
      // the same wrap-around progress.
      ProcList = Process.GetProcessesByName("Touchscreen");
      while (ProcList.Length != 0)
      {
        ProcList = Process.GetProcessesByName("Touchscreen");
        Thread.Sleep(500);
        CountUp += 5;
        if (CountUp > 100) CountUp = 0;
        bwStartTouchScreenSetup.ReportProgress(CountUp);
      }
      UpdateProgressbar = false;
      bwStartTouchScreenSetup.ReportProgress(0); 
    }
    private void bwStartTouchScreenSetup_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      lblInstallationName.Text = "Start TTG-7000 Kernel and TouchScreen Software ...";
      UpdateProgressbar = true;

      // Attaches the database from the fixed folder under the same instance name that was used for
      // the detach.
      if ((Environment.CommandLine.IndexOf("Database") != -1) ||
          (Environment.CommandLine.IndexOf("Demo") != -1))
      {
        Server server = new Server(Environment.MachineName + @"\SQLEXPRESS");
        server.ConnectionContext.Connect();
        StringCollection strColl = new StringCollection();
        strColl.Add(@"c:\Program Files\ZALLENIX\TTG7000\TPG_E Database\TPGE.MDF");
        strColl.Add(@"c:\Program Files\ZALLENIX\TTG7000\TPG_E Database\TPGE_LOG.LDF");
        server.AttachDatabase("TPGE", strColl,AttachOptions.None);
        server.ConnectionContext.Disconnect();
      }
      // Only "Firmware" or "Demo" restart the applications and then wait for the touchscreen one
      // to exit. In every other case the machine reboots right away.
      if ((Environment.CommandLine.IndexOf("Firmware") != -1) ||
          (Environment.CommandLine.IndexOf("Demo") != -1))
        bwStartKernelTouchScreenSoftware.RunWorkerAsync();
      else RebootCommand();
    }

    private void bwStartKernelTouchScreenSoftware_DoWork(object sender, DoWorkEventArgs e)
    {
      string SystemDir = Environment.SystemDirectory ;
      // The root comes from the system folder. For example, a system directory of
      // C:\Windows\system32 gives C:\, whose trailing backslash lets the relative paths be
      // appended directly.
      string RootDir = Directory.GetDirectoryRoot(SystemDir);
      string ExePath = RootDir + @"Program Files\ZALLENIX\TTG7000\Kernel\TPGEKernel.EXE";

      Process.Start(ExePath);
      ExePath = RootDir+ @"Program Files\ZALLENIX\TTG7000\Touchscreen\TPGETouchScreen.EXE";
      string Config = RootDir+ @"Program Files\ZALLENIX\TTG7000\Touchscreen\Programming\TTG7000SWUpdate.config";
      // In Demo mode the touchscreen application starts with no argument. Otherwise the
      // configuration file path is passed as its argument string.
      if (Environment.CommandLine.IndexOf("Demo") != -1)
        Process.Start(ExePath);
      else 
        Process.Start(ExePath,Config);
    }

    private void bwStartKernelTouchScreenSoftware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      lblInstallationName.Text = "Programming DSP and Firmware ...";
      UpdateProgressbar = true;
      // The wait starts right after both launches have been issued.
      bwWaitReboot.RunWorkerAsync();
    }

    private void bwWaitReboot_DoWork(object sender, DoWorkEventArgs e)
    {
      Process[] ProcList;
      int CountUp = 0;

      ProcList = Process.GetProcessesByName("TPGETouchScreen");
      // The loop polls until no touchscreen process remains, so the reboot comes only after that
      // application exits. If it is not running at the first check, the reboot follows at once.
      while (ProcList.Length != 0)
      {
        ProcList = Process.GetProcessesByName("TPGETouchScreen");
        Thread.Sleep(500);
        CountUp += 5;
        if (CountUp > 100) CountUp = 0;
        bwWaitReboot.ReportProgress(CountUp);
      }
    }

    private void bwWaitReboot_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // This is the last step of the chain that restarts the applications.
      RebootCommand();
    }
  }
}
