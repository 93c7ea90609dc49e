using System;
using System.IO;
using System.Windows.Forms;

namespace IxdeVio
{
    /// <summary>
    /// Launcher.exe: <c>--cli &lt;command&gt;</c> runs the command line, <c>--selfupdate-worker</c>
    /// swaps in a staged launcher, anything else opens the launcher window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string exePath = SelfUpdate.CurrentExePath();
            string exeDir = Path.GetDirectoryName(exePath);
            if (args.Length > 0 && args[0] == "--cli") return Cli.Run(args, exeDir);
            if (args.Length > 0 && args[0] == SelfUpdate.WorkerArg) return SelfUpdate.WorkerMain(args);
            bool justApplied = SelfUpdate.ArgPresent(args, SelfUpdate.AppliedArg) || SelfUpdate.ArgPresent(args, SelfUpdate.FailedArg);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(exeDir, exePath, true, justApplied));
            return 0;
        }
    }
}
