using System;
using System.Windows.Forms;

namespace FenveNor
  {
  static class Program
    {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(String[] args)
      {
      // Allow only one instance to run
      if (!SingleInstanceModel.SingleInstance.Start())
        {
        // Another copy already holds the single-instance lock, so bring that copy forward and exit
        // before any resources are loaded.
        SingleInstanceModel.SingleInstance.ShowFirstInstance();
        return;
        }

      // Do this early, we don't want to rely on resources during parameter processing strings
      CommandLineModel.CommandLine.Process(args);

      ResourceModel.Resource.Initialise();
      IniFileModel.IniFile.Initialise();

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(MainForm.Instance);

      // Release the single-instance lock only after the message loop ends.
      SingleInstanceModel.SingleInstance.Stop();
      }
    }
  }
