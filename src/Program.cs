/*
 * Reads the positional command-line arguments into static setup state and a DownloadController,
 * then runs the progress window until it closes.
 */
using System;
using System.Windows.Forms;
using EftUpdateAgent.Vo;

namespace EftUpdateAgent
{
    internal static class Program
    {
        /// <summary>
        /// 应用程序的主入口点：Update.exe [setup|update] [official|private|internal] [folder] [autorun]
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            // No first argument, or any first argument other than setup in any case, means an
            // update. Arguments are positional, so giving a folder requires a run model before it.
            SetupTypes setupType = SetupTypes.Update;
            if (args.Length > 0 && args[0].ToLower() == "setup")
            {
                setupType = SetupTypes.Setup;
            }
            RunModels runModel = args.Length > 1 ? DownloadController.GetRunModel(args[1]) : DownloadController.GetBaseRunModelFromConfig();
            if (args.Length > 2)
            {
                SetupController.SetupFolder = args[2];
            }
            SetupController.AutoRun = args.Length > 3 && args[3].ToLower() == "autorun";

            Application.EnableVisualStyles();
            Application.Run(new UpdateForm(new DownloadController(setupType, runModel)));
        }
    }
}
