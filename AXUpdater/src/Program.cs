using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Upgrade program: AXUpdater.exe appPath version installer [installer arguments...]. Runs the
/// installer behind the status window, then starts the app again when it succeeded.
/// </summary>
internal static class Program {
  [STAThread]
  private static int Main(string[] args) {
    if (args.Length < 3) {
      Console.Error.WriteLine("usage: AXUpdater.exe <appPath> <version> <installer> [installer arguments...]");
      return 2;
    }
    int exitCode = 1;
    UpdateStatusWindow window = new UpdateStatusWindow(args[0], args[1]);
    window.Shown += delegate {
      new Thread(() => {
        window.SetStatus("正在安装新版本，请不要关闭电脑");
        try {
          string arguments = string.Join(" ", args.Skip(3).Select(value => "\"" + value.Replace("\"", "\\\"") + "\""));
          using (Process installer = Process.Start(args[2], arguments)) {
            installer.WaitForExit();
            if (installer.ExitCode == 0) exitCode = 0;
          }
        } catch {
        }
        if (exitCode == 0) {
          window.SetCompleted();
          Thread.Sleep(1500);
          Process.Start(args[0]);
        } else {
          window.SetFailed();
          // Long enough to read the failure message before the window closes.
          Thread.Sleep(4000);
        }
        window.BeginInvoke(new Action(window.Close));
      }) { IsBackground = true }.Start();
    };
    Application.Run(window);
    return exitCode;
  }
}
