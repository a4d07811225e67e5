using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FenveNor.WinApiModel
{
	/// <summary>
	/// Window calls that Windows Forms does not offer.
	/// </summary>
	public class WinApi
	{
		/// <summary>
		/// How long ShowToFront waits for a minimised window to be restored.
		/// </summary>
		private const int RESTORE_TIMEOUT = 2000;

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Shows the form and makes it the foreground window. A window manager may restore a
		/// minimised window only after a round trip, and showing it before that minimises it
		/// again, so the form is shown once it is restored.
		/// </summary>
		public static void ShowToFront(IntPtr window)
		{
			Form form = (Form)Control.FromHandle(window);
			Stopwatch waited = Stopwatch.StartNew();

			while (form.WindowState == FormWindowState.Minimized && waited.ElapsedMilliseconds < RESTORE_TIMEOUT)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			form.Show();
			SetForegroundWindow(window);
		}
	}
}
