using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FenveNor.SingleInstanceModel
{
	/// <summary>
	/// Lets one copy of the program run at a time. The running copy holds a lock on a file in the
	/// temporary folder; a later copy cannot take it, and asks the running copy to show itself.
	/// </summary>
	public class SingleInstance
	{
		private const string PROGRAM_GUID = "5d0c4a3e-2f8b-4c61-9a47-0e3b7f1d6c28";
		private const int HWND_BROADCAST = 0xffff;

		/// <summary>
		/// The message the running copy's main window answers by showing itself.
		/// </summary>
		public static readonly int WM_SHOWFIRSTINSTANCE = RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|" + PROGRAM_GUID);

		private static FileStream lockFile = null;

		[DllImport("user32.dll")]
		private static extern int RegisterWindowMessage(string message);

		[DllImport("user32.dll")]
		private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Returns false when another copy already holds the lock.
		/// </summary>
		public static bool Start()
		{
			try
			{
				lockFile = new FileStream(Path.Combine(Path.GetTempPath(), PROGRAM_GUID + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				lockFile.Lock(0, 1);
			}
			catch (IOException)
			{
				if (lockFile != null)
				{
					lockFile.Close();
					lockFile = null;
				}
				return false;
			}
			return true;
		}

		public static void ShowFirstInstance()
		{
			PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
		}

		public static void Stop()
		{
			if (lockFile != null)
			{
				lockFile.Unlock(0, 1);
				lockFile.Close();
				lockFile = null;
			}
		}
	}
}
