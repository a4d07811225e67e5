/*
 * Runs the application's main window: a borderless form placed at the bottom-right of the screen's
 * working area, which hides to a tray icon when minimised and shows one panel per instrument in a
 * PanelManager. MainForm_Load creates five Instrument objects with matching panels and menu items,
 * starts their thread functions and a background thread that cycles the tray icon, and then shows
 * the form. MainForm_FormClosed stops those threads, shuts down the virtual drives and saves two
 * startup options to the INI file. Worker threads reach the UI through public methods that call
 * themselves again through Invoke when InvokeRequired is true. As a result, status text, progress,
 * message boxes, HID location and drive creation all run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using System.Threading;

using FenveNor;
using FenveNor.ClientAreaButtonModel;
using FenveNor.ControlModel;
using FenveNor.InstrumentModel;
using FenveNor.InstrumentModel.ApexModel;
using FenveNor.InstrumentModel.TuffModel;
using FenveNor.InstrumentModel.Cel24xModel;
using FenveNor.InstrumentModel.Cel35xModel;
using FenveNor.InstrumentModel.Cel63xModel;
using FenveNor.IniFileModel;
using FenveNor.ResourceModel;
using FenveNor.SingleInstanceModel;
using FenveNor.Strings;
using FenveNor.VirtualDriveModel;
using FenveNor.WinApiModel;

namespace FenveNor
{
	public class MainForm : Form
	{
		#region Constructors

		// ====================================================================================================
		// MainForm:
		// ====================================================================================================
		//
		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			// Clear out the sample panels from the PanelManager.
			//
			if (!this.DesignMode)
			{
				// Outside the designer, any panels the designer left in the manager are removed,
				// so MainForm_Load starts from an empty list and index 0 becomes the first
				// instrument it adds.
				panels.ManagedPanels.Clear();
			}

			// The animation object only loads its icons here; its thread starts later in
			// MainForm_Load, and from then on it calls back into this form's UpdateNotifyIcon.
			notifyIconAnimation = new NotifyIconAnimation(this);

			// Paired with VirtualDrive.Shutdown near the end of MainForm_FormClosed.
			VirtualDrive.Initialise();
		}

		#endregion

		#region Private Classes

		// ====================================================================================================
		// Instruments:
		// ====================================================================================================
		// Manage the available instruments.
		//
		public class Instruments
		{
			/// <summary>
			/// Taken by AddInstrument, Count and GetInstrument around their access to
			/// instrumentList.
			/// </summary>
			private object			locker = new object();
			/// <summary>
			/// Instrument objects in the order they were added; the options dialog relies on this
			/// order, since tab i is built from and copied back to instrument i.
			/// </summary>
			private ArrayList		instrumentList = new ArrayList();

			// ----------------------------------------------------------------------------------------------------
			public Instruments()
			{
			}

			// ----------------------------------------------------------------------------------------------------
			~Instruments()
			{
				instrumentList.Clear();
			}

			// ----------------------------------------------------------------------------------------------------
			public void AddInstrument(Instrument instrument)
			{
				lock (locker)
				{
					instrumentList.Add(instrument);
				}
			}

			// ----------------------------------------------------------------------------------------------------
			public int Count
			{
				get
				{
					int count = 0;

					lock (locker)
					{
						count = instrumentList.Count;
					}

					return count;
				}
			}

			// ----------------------------------------------------------------------------------------------------
			public Instrument GetInstrument(int index)
			{
				Instrument	instrument = null;

				// Any out-of-range index, negative ones included, gives null rather than an
				// exception; with five instruments, index 5 returns null.
				if ((index < 0) || (index >= instrumentList.Count))
				{
					return instrument;
				}

				lock (locker)
				{
					instrument = instrumentList[index] as Instrument;
				}

				return instrument;
			}

			// ----------------------------------------------------------------------------------------------------
			public void StartThreadFunctions()
			{
				// Called once from MainForm_Load after all five instruments have been added; each
				// instrument's thread is started in list order.
				foreach (Instrument instrument in instrumentList)
				{
					instrument.StartThreadFunction();
				}
			}

			// ----------------------------------------------------------------------------------------------------
			public void KillThreadFunctions()
			{
				// Called from MainForm_FormClosed; the instruments are stopped one after another,
				// so the total wait is the sum of their individual stops.
				foreach (Instrument instrument in instrumentList)
				{
					instrument.KillThreadFunction();
				}
			}
		}

		// ====================================================================================================
		// NotifyIconAnimation:
		// ====================================================================================================
		//
		// Animate the NotifyIcon.
		//
		private class NotifyIconAnimation
		{
			#region Fields

			// ----------------------------------------------------------------------------------------------------
			// ThreadData:
			// ----------------------------------------------------------------------------------------------------
			// Thread data is placed inside a helper class so that value types can be shared between threads.
			//
			public class ThreadData
			{
				/// <summary>
				/// Written by the UI side to ask ThreadFunction's loop to end; the loop reads it at
				/// the top of each pass.
				/// </summary>
				private bool			threadStop = false;
				/// <summary>
				/// Set in ThreadFunction's finally block once the loop has ended, whether by
				/// request or by abort.
				/// </summary>
				private bool			threadStopped = false;
				/// <summary>
				/// Every getter and setter of both properties takes this lock, so each flag is
				/// written on one thread and read on another only under the lock.
				/// </summary>
				private object			locker = new object();

				// ------------------------------------------------------------------------------------------------
				public ThreadData()
				{
				}

				// ------------------------------------------------------------------------------------------------
				~ThreadData()
				{
				}

				// ------------------------------------------------------------------------------------------------
				public bool ThreadStop
				{
					get
					{
						bool	threadStopValue = false;

						lock (locker)
						{
							threadStopValue = threadStop;
						}

						return threadStopValue;
					}

					set
					{
						lock (locker)
						{
							threadStop = value;
						}
					}
				}

				// ------------------------------------------------------------------------------------------------
				public bool ThreadStopped
				{
					get
					{
						bool	threadStoppedValue = false;

						lock (locker)
						{
							threadStoppedValue = threadStopped;
						}

						return threadStoppedValue;
					}

					set
					{
						lock (locker)
						{
							threadStopped = value;
						}
					}
				}
			}

			/// <summary>
			/// The form whose UpdateNotifyIcon the animation thread calls on every pass.
			/// </summary>
			private MainForm		form = null;
			public ThreadData		myThreadData = new ThreadData();
			private Thread			myThread = null;
			/// <summary>
			/// Starts unsignalled; ThreadFunction waits on it with a 200 ms timeout, and
			/// KillThreadFunction sets it to end that wait early.
			/// </summary>
			private ManualResetEvent myThreadEvent = new ManualResetEvent(false);
			/// <summary>
			/// Current frame, kept in the range 0 to icons.Count - 1 by IncrementIconIndex.
			/// </summary>
			private int				iconIndex = 0;
			/// <summary>
			/// Animation frames, in the order they are shown.
			/// </summary>
			private ArrayList		icons = new ArrayList();

			#endregion

			#region Methods

			// ----------------------------------------------------------------------------------------------------
			public NotifyIconAnimation(MainForm formIn)
			{
				form = formIn;

				// Three frames are loaded in this order, so the index cycles 0, 1, 2, 0 and so on.
				icons.Add(Resource.GetIcon("Icons.NotificationIcon.ico"));
				icons.Add(Resource.GetIcon("Icons.NotificationIcon1.ico"));
				icons.Add(Resource.GetIcon("Icons.NotificationIcon2.ico"));
			}

			// ----------------------------------------------------------------------------------------------------
			~NotifyIconAnimation()
			{
				// If myThread is still set when the object is finalised, the same stop sequence
				// runs; after a normal KillThreadFunction call it does nothing, because myThread
				// is then null.
				KillThreadFunction();
			}

			// ----------------------------------------------------------------------------------------------------
			public Icon CurrentIcon
			{
				get
				{
					// Returns null when no icons were loaded or the index is past the end, and the
					// caller assigns that null straight to the tray icon.
					if (icons.Count < 1)
					{
						return null;
					}

					if (iconIndex >= icons.Count)
					{
						return null;
					}

					return icons[iconIndex] as Icon;
				}
			}

			// ----------------------------------------------------------------------------------------------------
			public void IncrementIconIndex()
			{
				if (icons.Count > 0)
				{
					// Wraps to zero after the last frame: with three icons, index 2 goes back to
					// 0.
					iconIndex++;
					if (iconIndex >= icons.Count)
					{
						iconIndex = 0;
					}
				}
			}

			// ----------------------------------------------------------------------------------------------------
			public void StartThreadFunction()
			{
				// IsBackground is left at its default of false, so this thread keeps the process
				// alive until KillThreadFunction ends it.
				myThread = new Thread(new ThreadStart(this.ThreadFunction));
				myThread.Name = "NotifyIconAnimation.Thread";
				// The UI thread's cultures are copied, so culture-dependent work on the new thread
				// matches the form.
				myThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
				myThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
				myThread.Start();
			}

			// ----------------------------------------------------------------------------------------------------
			// KillThreadFunction: this waits for the thread to exit before continuing, before doing
			// this it 'pokes' the thread with an event to promote an immediate exit.
			//
			public void KillThreadFunction()
			{
				if (myThread != null)
				{
					//
					// Stop the thread.
					//
					myThreadData.ThreadStop = true;
					// Wakes the thread from its 200 ms wait, so it checks ThreadStop at once
					// rather than when the timeout runs out.
					myThreadEvent.Set();
					// Gives the loop half a second to leave by itself before Abort is used.
					Thread.Sleep(500);
	
					if (myThread.IsAlive)
					{
						// Abort raises ThreadAbortException inside ThreadFunction, whose catch and
						// finally still let ThreadStopped be set; Join then waits until the thread
						// has finished.
						myThread.Abort();
						myThread.Join();
					}
	
					// With the reference cleared, later calls, including the one from the
					// finaliser, do nothing.
					myThread = null;
				}
			}

			// ----------------------------------------------------------------------------------------------------
			// ThreadFunction:
			// ----------------------------------------------------------------------------------------------------
			//
			// This animates the notify icon.
			//
			private void ThreadFunction()
			{
				try
				{
					//
					// Stay in the loop until told to leave (by the MainForm.)
					//
					while (!myThreadData.ThreadStop)
					{
						// Returns after 200 ms, or as soon as KillThreadFunction signals, which
						// gives at most about five frame changes a second.
						myThreadEvent.WaitOne(200, false);
						// A manual-reset event stays signalled until it is reset, so it is cleared
						// here; otherwise every later wait would return at once.
						myThreadEvent.Reset();

						//
						// Update my form's shared status.
						//
						if (form != null)
						{
							// UpdateNotifyIcon marshals through Invoke, so this thread blocks
							// until the UI thread has swapped the icon.
							form.UpdateNotifyIcon();
						}
					}
				}
				catch (ThreadAbortException)
				{
				}
				finally
				{
					//
					// Update my thread data to indicate that the thread has stopped.
					//
					myThreadData.ThreadStopped = true;
				}
			}

			#endregion
		}

		#endregion

		#region Local Variables

		// ----------------------------------------------------------------------------------------------------
		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Made visible only when the form is minimised and hidden; RestoreWindow and closing the
		/// form hide it again.
		/// </summary>
		private NotifyIcon						notifyIcon;
		private ContextMenuStrip				notifyIconMenuStrip;
		private ToolStripMenuItem				openMainFormMenuOption;
		private Panel							borderOuterPanel;
		private Panel							borderInnerPanel;
		private ClientAreaCloseButton			clientAreaCloseButton;
		private ClientAreaMinButton				clientAreaMinimiseButton;
		private Label							titleText;
		/// <summary>
		/// Used as a one-shot timer: InitiateTimer sets the interval and enables it, and timer_Tick
		/// disables it before acting.
		/// </summary>
		private System.Windows.Forms.Timer		timer;
		private System.Windows.Forms.ToolStripMenuItem optionsMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
		/// <summary>
		/// Holds one ManagedPanel per instrument; UpdateStatus writes into the first control of
		/// whichever panel is selected.
		/// </summary>
		private PanelManager					panels;
		private System.Windows.Forms.ToolStripMenuItem instrumentsMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private ToolStripMenuItem				minimiseOnStartupMenuItem;
		private ToolStripMenuItem				openExplorerWindowAfterDownloadMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem aboutFenveNorMenuItem;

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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.notifyIconMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.openMainFormMenuOption = new System.Windows.Forms.ToolStripMenuItem();
			this.openExplorerWindowAfterDownloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.minimiseOnStartupMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.instrumentsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.optionsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.aboutFenveNorMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.borderOuterPanel = new System.Windows.Forms.Panel();
			this.borderInnerPanel = new System.Windows.Forms.Panel();
			this.clientAreaCloseButton = new FenveNor.ClientAreaButtonModel.ClientAreaCloseButton();
			this.clientAreaMinimiseButton = new FenveNor.ClientAreaButtonModel.ClientAreaMinButton();
			this.panels = new FenveNor.ControlModel.PanelManager();
			this.titleText = new System.Windows.Forms.Label();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.notifyIconMenuStrip.SuspendLayout();
			this.borderOuterPanel.SuspendLayout();
			this.borderInnerPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.notifyIconMenuStrip;
			resources.ApplyResources(this.notifyIcon, "notifyIcon");
			this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
			// 
			// notifyIconMenuStrip
			// 
			this.notifyIconMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.openMainFormMenuOption,
				this.openExplorerWindowAfterDownloadMenuItem,
				this.minimiseOnStartupMenuItem,
				this.instrumentsMenuItem,
				this.optionsMenuItem,
				this.toolStripMenuItem1,
				this.aboutFenveNorMenuItem,
				this.toolStripMenuItem2,
				this.exitMenuItem});
			this.notifyIconMenuStrip.Name = "notifyIconMenuStrip";
			resources.ApplyResources(this.notifyIconMenuStrip, "notifyIconMenuStrip");
			this.notifyIconMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.notifyIconMenuStrip_Opening);
			// 
			// openMainFormMenuOption
			// 
			this.openMainFormMenuOption.Name = "openMainFormMenuOption";
			resources.ApplyResources(this.openMainFormMenuOption, "openMainFormMenuOption");
			this.openMainFormMenuOption.Click += new System.EventHandler(this.openMainFormMenuOption_Click);
			// 
			// openExplorerWindowAfterDownloadMenuItem
			// 
			this.openExplorerWindowAfterDownloadMenuItem.Name = "openExplorerWindowAfterDownloadMenuItem";
			resources.ApplyResources(this.openExplorerWindowAfterDownloadMenuItem, "openExplorerWindowAfterDownloadMenuItem");
			this.openExplorerWindowAfterDownloadMenuItem.Click += new System.EventHandler(this.openExplorerWindowAfterDownloadMenuItem_Click);
			// 
			// minimiseOnStartupMenuItem
			// 
			this.minimiseOnStartupMenuItem.Name = "minimiseOnStartupMenuItem";
			resources.ApplyResources(this.minimiseOnStartupMenuItem, "minimiseOnStartupMenuItem");
			this.minimiseOnStartupMenuItem.Click += new System.EventHandler(this.minimiseOnStartupMenuItem_Click);
			// 
			// instrumentsMenuItem
			// 
			this.instrumentsMenuItem.Name = "instrumentsMenuItem";
			resources.ApplyResources(this.instrumentsMenuItem, "instrumentsMenuItem");
			// 
			// optionsMenuItem
			// 
			this.optionsMenuItem.Name = "optionsMenuItem";
			resources.ApplyResources(this.optionsMenuItem, "optionsMenuItem");
			this.optionsMenuItem.Click += new System.EventHandler(this.optionsMenuItem_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
			// 
			// aboutFenveNorMenuItem
			// 
			this.aboutFenveNorMenuItem.Name = "aboutFenveNorMenuItem";
			resources.ApplyResources(this.aboutFenveNorMenuItem, "aboutFenveNorMenuItem");
			this.aboutFenveNorMenuItem.Click += new System.EventHandler(this.aboutFenveNorMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Name = "exitMenuItem";
			resources.ApplyResources(this.exitMenuItem, "exitMenuItem");
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// borderOuterPanel
			// 
			this.borderOuterPanel.BackColor = System.Drawing.SystemColors.ControlLight;
			this.borderOuterPanel.Controls.Add(this.borderInnerPanel);
			resources.ApplyResources(this.borderOuterPanel, "borderOuterPanel");
			this.borderOuterPanel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.borderOuterPanel.Name = "borderOuterPanel";
			// 
			// borderInnerPanel
			// 
			resources.ApplyResources(this.borderInnerPanel, "borderInnerPanel");
			this.borderInnerPanel.BackColor = System.Drawing.SystemColors.Control;
			this.borderInnerPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.borderInnerPanel.Controls.Add(this.clientAreaCloseButton);
			this.borderInnerPanel.Controls.Add(this.clientAreaMinimiseButton);
			this.borderInnerPanel.Controls.Add(this.panels);
			this.borderInnerPanel.Controls.Add(this.titleText);
			this.borderInnerPanel.Name = "borderInnerPanel";
			// 
			// clientAreaCloseButton
			// 
			resources.ApplyResources(this.clientAreaCloseButton, "clientAreaCloseButton");
			this.clientAreaCloseButton.Name = "clientAreaCloseButton";
			this.clientAreaCloseButton.Click += new System.EventHandler(this.clientAreaCloseButton_Click);
			// 
			// clientAreaMinimiseButton
			// 
			resources.ApplyResources(this.clientAreaMinimiseButton, "clientAreaMinimiseButton");
			this.clientAreaMinimiseButton.Name = "clientAreaMinimiseButton";
			this.clientAreaMinimiseButton.Click += new System.EventHandler(this.clientAreaMinimiseButton_Click);
			// 
			// panels
			// 
			resources.ApplyResources(this.panels, "panels");
			this.panels.Name = "panels";
			this.panels.SelectedIndex = -1;
			this.panels.SelectedPanel = null;
			// 
			// titleText
			// 
			resources.ApplyResources(this.titleText, "titleText");
			this.titleText.Name = "titleText";
			// 
			// timer
			// 
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// MainForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ContextMenuStrip = this.notifyIconMenuStrip;
			this.Controls.Add(this.borderOuterPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "MainForm";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Shown += new System.EventHandler(this.MainForm_Shown);
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.notifyIconMenuStrip.ResumeLayout(false);
			this.borderOuterPanel.ResumeLayout(false);
			this.borderInnerPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		// ----------------------------------------------------------------------------------------------------
		private static MainForm					instance = null;

		// ----------------------------------------------------------------------------------------------------
		private int								defaultWidth = -1;
		/// <summary>
		/// Together with defaultWidth, this holds the form's designed size, captured at the start
		/// of MainForm_Load; ShowAboveSystemTray places the form with it. Both stay -1 until then.
		/// </summary>
		private int								defaultHeight = -1;
		/// <summary>
		/// What the next timer tick does; assigned only by InitiateTimer.
		/// </summary>
		private ETimerAction						timerAction = ETimerAction.NONE;
		/// <summary>
		/// Loaded from and saved to the INI STARTUP section; when true, MainForm_Shown schedules a
		/// minimise.
		/// </summary>
		private bool							minimiseOnStartup = false;
		private NotifyIconAnimation				notifyIconAnimation = null;

		// System.Threading values.
		//
		private object							locker = new object();
		/// <summary>
		/// Last state that was not minimised, recorded by MainForm_Resize and reapplied by
		/// RestoreWindow, so a maximised window comes back maximised.
		/// </summary>
		private FormWindowState					restoreWindowState = FormWindowState.Normal;
		/// <summary>
		/// Read and written through the OpenExplorerWindowAfterDownload property, which takes
		/// locker.
		/// </summary>
		private bool							openExplorerWindowAfterDownload = true;
		/// <summary>
		/// Filled in MainForm_Load in the same order as the panels and the Instruments menu items.
		/// </summary>
		private Instruments						instruments = new Instruments();

		#endregion

		#region Properties

		// ----------------------------------------------------------------------------------------------------
		public static MainForm Instance
		{
			get
			{
				// Created on first access and returned on every later access; the null check takes
				// no lock.
				if (instance == null)
				{
					instance = new MainForm();
				}

				return instance;
			}
		}

		// ----------------------------------------------------------------------------------------------------
		public bool OpenExplorerWindowAfterDownload
		{
			get
			{
				bool	openExplorerWindowAfterDownloadValue = false;

				// Every read and write of the option goes through locker, so callers on any thread
				// see it under the same lock.
				lock (locker)
				{
					openExplorerWindowAfterDownloadValue = openExplorerWindowAfterDownload;
				}

				return openExplorerWindowAfterDownloadValue;
			}

			set
			{
				lock (locker)
				{
					openExplorerWindowAfterDownload = value;
				}
			}
		}

		#endregion

		// ====================================================================================================
		// WndProc:
		// ====================================================================================================
		//
		/// <summary>
		/// System Message Processing.
		/// </summary>
		/// <param name="m"></param>
		protected override void WndProc(ref Message m)
		{
			// Check for system message from calling instances
			if (m.Msg == SingleInstance.WM_SHOWFIRSTINSTANCE)
			{
				// When the show-first-instance message arrives, the window is brought back exactly
				// as on a tray double-click.
				RestoreWindow();
			}

			// Every message, including the one handled above, still goes to the default handler.
			base.WndProc(ref m);
		}

		// ----------------------------------------------------------------------------------------------------
		#region Delegates

		// ----------------------------------------------------------------------------------------------------
		private delegate Process OpenExplorerWindowDelegate(string path);
		/// <summary>
		/// Starts Explorer on the given path and returns its Process; when called from another
		/// thread, it runs itself on the UI thread and hands back the same Process.
		/// </summary>
		public Process OpenExplorerWindow(string path)
		{
			// Same pattern as the other public methods here: on the UI thread the work is done
			// directly, otherwise the method calls itself through a delegate with Invoke and
			// blocks until it returns.
			if (InvokeRequired == false)
			{
				Process process = Process.Start("explorer.exe", path);
				return process;
			}

			OpenExplorerWindowDelegate openExplorerWindowDelegate = new OpenExplorerWindowDelegate(OpenExplorerWindow);
			return (Process) Invoke(openExplorerWindowDelegate, new object[1] { path });
		}

		// ----------------------------------------------------------------------------------------------------
		#endregion

		private void MainForm_Load(object sender, EventArgs e)
		{
			// Captured before anything moves or resizes the form; ShowAboveSystemTray, called at
			// the end of Load, needs the designed size here rather than -1.
			defaultWidth = this.Width;
			defaultHeight = this.Height;

			titleText.BackColor = Color.FromArgb(204, 204, 153);

			//
			// The 'TranspBkgrd.sdc' design panel manager can't be used as it uses the text colour for the panel colour!
			//
			Bitmap bitmap = Resource.GetBitmap("Bitmaps.BackgroundLogo.bmp");
			// The colour of the top-left pixel becomes transparent, so the logo's background
			// colour drops out whatever it is.
			bitmap.MakeTransparent(bitmap.GetPixel(0, 0));
			borderInnerPanel.BackgroundImageLayout = ImageLayout.None;
			borderInnerPanel.BackgroundImage = bitmap;

			// A transparent manager lets the inner panel's background logo show through the
			// instrument panels.
			panels.BackColor = Color.Transparent;

			// The current field values act as defaults when the INI has no entry: false for
			// minimising on startup, true for opening Explorer.
			minimiseOnStartup = IniFile.ReadBool(IniFile.STARTUP, IniFile.MINIMISE_ON_STARTUP, minimiseOnStartup);
			OpenExplorerWindowAfterDownload = IniFile.ReadBool(IniFile.STARTUP, IniFile.OPEN_EXPLORER_WINDOW_AFTER_DOWNLOAD, OpenExplorerWindowAfterDownload);

			if (notifyIconAnimation != null)
			{
				// The handle exists by the time Load runs, so the animation thread's first Invoke
				// into the form has a window to marshal to.
				notifyIconAnimation.StartThreadFunction();
			}
			
			// Each instrument is added to the list and given a panel and a checked menu item in
			// the same sequence, so list index i, panel index i and options tab i refer to the
			// same instrument.
			instruments.AddInstrument(new Apex());
			ManagedPanel apexPanel = new ManagedPanel();
			apexPanel.BackColor = Color.Transparent;
			// The instrument control is the panel's first and only control, which is what
			// UpdateStatus looks for at Controls[0].
			apexPanel.Controls.Add(new ApexControl());
			panels.Controls.Add(apexPanel);
			ToolStripMenuItem apexMenuItem = new System.Windows.Forms.ToolStripMenuItem("Apex");
			apexMenuItem.Checked = true;
			apexMenuItem.Click += new System.EventHandler(this.ApexPumpMenuClick);
			instrumentsMenuItem.DropDownItems.Add(apexMenuItem);

			instruments.AddInstrument(new Tuff());
			ManagedPanel	tuffPanel = new ManagedPanel();
			tuffPanel.BackColor = Color.Transparent;
			tuffPanel.Controls.Add(new TuffControl());
			panels.Controls.Add(tuffPanel);
			ToolStripMenuItem tuffMenuItem = new System.Windows.Forms.ToolStripMenuItem("TUFF");
			tuffMenuItem.Checked = true;
			tuffMenuItem.Click += new System.EventHandler(this.TuffPumpMenuClick);
			instrumentsMenuItem.DropDownItems.Add(tuffMenuItem);

			instruments.AddInstrument(new Cel24x());
			ManagedPanel	cel24xPanel = new ManagedPanel();
			cel24xPanel.BackColor = Color.Transparent;
			cel24xPanel.Controls.Add(new Cel24XControl());
			panels.Controls.Add(cel24xPanel);
			ToolStripMenuItem cel24xMenuItem = new System.Windows.Forms.ToolStripMenuItem("CEL-24X");
			cel24xMenuItem.Checked = true;
			cel24xMenuItem.Click += new System.EventHandler(this.Cel24xMenuClick);
			instrumentsMenuItem.DropDownItems.Add(cel24xMenuItem);

			instruments.AddInstrument(new Cel35x());
			ManagedPanel	cel35xPanel = new ManagedPanel();
			cel35xPanel.BackColor = Color.Transparent;
			cel35xPanel.Controls.Add(new Cel35xControl());
			panels.Controls.Add(cel35xPanel);
			ToolStripMenuItem cel35xMenuItem = new System.Windows.Forms.ToolStripMenuItem("CEL-35X");
			cel35xMenuItem.Checked = true;
			cel35xMenuItem.Click += new System.EventHandler(this.Cel35xMenuClick);
			instrumentsMenuItem.DropDownItems.Add(cel35xMenuItem);

			instruments.AddInstrument(new Cel63x());
			ManagedPanel	cel63xPanel = new ManagedPanel();
			cel63xPanel.BackColor = Color.Transparent;
			cel63xPanel.Controls.Add(new Cel63XControl());
			panels.Controls.Add(cel63xPanel);
			ToolStripMenuItem cel63xMenuItem = new System.Windows.Forms.ToolStripMenuItem("CEL-63X");
			cel63xMenuItem.Checked = true;
			cel63xMenuItem.Click += new System.EventHandler(this.Cel63xMenuClick);
			instrumentsMenuItem.DropDownItems.Add(cel63xMenuItem);

			// Selected before UpdateStatus runs, because UpdateStatus reads panels.SelectedPanel
			// and the designer left the index at -1.
			panels.SelectedIndex = 0;

			//
			// Show the current status.
			//
			Icon icon = Resource.GetIcon("Icons.ApplicationIcon.ico");
			this.Icon = icon;
			// Reaches the full overload with progress untouched, so only the title label and the
			// selected control's body text and image change.
			UpdateStatus(Strings.SRGeneral.HumanFriendlyApplicationName, Strings.SRGeneral.Waiting, icon);

			//
			// Start test the USB ports.
			//
			instruments.StartThreadFunctions();

			//
			// Make the application window always visible above the system tray notifier.
			//
			ShowAboveSystemTray();
		}

		// ====================================================================================================
		// MainForm_Shown: required to make a minimised window work after being loaded.
		// ====================================================================================================
		//
		private void MainForm_Shown(object sender, EventArgs e)
		{
			// The minimise is deferred through the timer with a 1000 ms interval, so it happens
			// after Shown has returned.
			if (minimiseOnStartup)
			{
				InitiateTimer(ETimerAction.MINIMISE_MAIN_WINDOW);
			}
		}

		// ----------------------------------------------------------------------------------------------------
		private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			//
			// Save the options set by the user.
			//
			IniFile.WriteBool(IniFile.STARTUP, IniFile.MINIMISE_ON_STARTUP, minimiseOnStartup);
			// Both options are written into IniFile here; the file itself is saved further down,
			// and only if IsDirty.
			IniFile.WriteBool(IniFile.STARTUP, IniFile.OPEN_EXPLORER_WINDOW_AFTER_DOWNLOAD, OpenExplorerWindowAfterDownload);

			//
			// Kill the threads.
			//
			if (notifyIconAnimation != null)
			{
				// The animation thread is stopped before the tray icon is hidden, so it no longer
				// swaps the icon once the icon is gone.
				notifyIconAnimation.KillThreadFunction();
			}

			// The tray icon goes with the window, also when it was closed from the tray.
			notifyIcon.Visible = false;

			// Instrument threads are stopped before VirtualDrive.Shutdown removes the drives.
			instruments.KillThreadFunctions();

			//
			// Destroy all the drives we own.
			//
			VirtualDrive.Shutdown();

			//
			// Save my local settings, Windows forms will only save them
			// if any local values have been changed.
			//
			if (IniFile.IsDirty)
			{
				// IniFile is saved only when something in it changed.
				IniFile.Write();
			}
		}

		// ====================================================================================================
		// MainForm_Resize:
		// ====================================================================================================
		//
		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			// Minimised means "hide to tray": the form is hidden and the tray icon shown. Normal
			// and Maximized are stored as the state RestoreWindow returns to.
			switch (this.WindowState)
			{
				case FormWindowState.Normal:
					restoreWindowState = this.WindowState;
					break;

				case FormWindowState.Minimized:
					this.Hide();
					notifyIcon.Visible = true;
					break;

				case FormWindowState.Maximized:
					restoreWindowState = this.WindowState;
					break;
			}
		}

		// ====================================================================================================
		// notifyIcon_MouseDoubleClick:
		// ====================================================================================================
		// Reveal the windows.
		//
		private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			RestoreWindow();
		}

		// ====================================================================================================
		// RestoreWindow:
		// ====================================================================================================
		// Reveal and bring to the front the windows.
		//
		private void RestoreWindow()
		{
			// The form is shown, the tray icon is hidden and the stored state is reapplied;
			// setting Normal or Maximized here runs MainForm_Resize again, which records that same
			// state.
			this.Show();
			notifyIcon.Visible = false;
			this.WindowState = restoreWindowState;
			// Brings the window to the foreground through the WinApi wrapper, using the form's
			// native handle.
			WinApi.ShowToFront(this.Handle);
		}

		// ====================================================================================================
		// LocateHid:
		// ====================================================================================================
		// Add the HID device to HID chain.
		//
		private delegate bool LocateHidDelegate(FenveNor.UsbModel.Hid hid);
		public bool LocateHid(FenveNor.UsbModel.Hid hid)
		{
			if (InvokeRequired == false)
			{
				// The Hid search is given this form's handle and always runs on the UI thread;
				// from another thread, its bool comes back through Invoke.
				return hid.LocateHID(this.Handle, false);
			}

			LocateHidDelegate	locateHidDelegate = new LocateHidDelegate(LocateHid);

			bool	result = false;
			result = (bool) Invoke(locateHidDelegate, new object[1] { hid });

			return result;
		}

		// ====================================================================================================
		// UpdateNotifyIcon:
		// ====================================================================================================
		//
		private delegate void UpdateNotifyIconDelegate();
		public void UpdateNotifyIcon()
		{
			if (InvokeRequired == false)
			{
				// The index advances before it is read: with three frames and index 0, the first
				// call shows frame 1.
				notifyIconAnimation.IncrementIconIndex();
				notifyIcon.Icon = notifyIconAnimation.CurrentIcon;
				return;
			}

			UpdateNotifyIconDelegate updateNotifyIconDelegate = new UpdateNotifyIconDelegate(this.UpdateNotifyIcon);
			// Called from the animation thread, this is the path normally taken.
			Invoke(updateNotifyIconDelegate);
		}

		// ====================================================================================================
		// InitiateTimer:
		// ====================================================================================================
		//
		public enum ETimerAction
		{
			/// <summary>
			/// A tick with NONE only disables the timer.
			/// </summary>
			NONE,
			MINIMISE_MAIN_WINDOW
		}

		private delegate void InitiateTimerDelegate(ETimerAction newTimerAction);
		/// <summary>
		/// Stores the action, picks the interval (100 ms for NONE, 1000 ms for a minimise) and
		/// enables the timer; a second call before the tick replaces the pending action and
		/// restarts the timer.
		/// </summary>
		public void InitiateTimer(ETimerAction newTimerAction)
		{
			if (InvokeRequired == false)
			{
				timerAction = newTimerAction;
				switch (timerAction)
				{
					case ETimerAction.NONE:
						timer.Interval = 100;
						break;

					case ETimerAction.MINIMISE_MAIN_WINDOW:
						timer.Interval = 1000;
						break;
				}
				timer.Enabled = true;
				return;
			}

			InitiateTimerDelegate	initiateTimerDelegate = new InitiateTimerDelegate(this.InitiateTimer);
			Invoke(initiateTimerDelegate, new object[1] { newTimerAction });
		}

		// ====================================================================================================
		// ApplicationMessageBox:
		// ====================================================================================================
		//
		private delegate DialogResult ApplicationMessageBoxDelegate(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
		public DialogResult ApplicationMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			if (InvokeRequired == false)
			{
				// The form is repositioned and restored from the tray first, so the box is owned
				// by a visible window.
				ShowAboveSystemTray();
				return MessageBox.Show(this, text, caption, buttons, icon);
			}

			ApplicationMessageBoxDelegate	applicationMessageBoxDelegate = new ApplicationMessageBoxDelegate(this.ApplicationMessageBox);
			// The DialogResult comes back through Invoke, so a worker thread blocks until the user
			// answers.
			return (DialogResult) Invoke(applicationMessageBoxDelegate, new object[4] { text, caption, buttons, icon });
		}

		// ====================================================================================================
		// UpdateStatus:
		// ====================================================================================================
		//
		public enum EProgressShow
		{
			/// <summary>
			/// HIDE and SHOW set ProgressVisible; UNCHANGED matches no case in the full
			/// UpdateStatus, so visibility is left alone.
			/// </summary>
			HIDE,
			SHOW,
			UNCHANGED
		}

		/// <summary>
		/// Matches the seven-argument overload, which every shorter overload calls.
		/// </summary>
		private delegate void UpdateStatusDelegate(string newTitleText, string newBodyText, Icon newIcon, int newProgressMin, int newProgressMax, int newProgressValue, EProgressShow newProgressVisible);

		/// <summary>
		/// Each short overload fills the parts it leaves out with null or -1, which the full
		/// overload reads as "leave unchanged".
		/// </summary>
		public void UpdateStatus(string newTitleText, string newBodyText, Icon newIcon)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(newTitleText, newBodyText, newIcon, -1, -1, -1, EProgressShow.UNCHANGED);
		}

		public void UpdateStatus(string newTitleText, string newBodyText)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(newTitleText, newBodyText, null, -1, -1, -1, EProgressShow.UNCHANGED);
		}

		public void UpdateStatus(Icon newIcon)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(null, null, newIcon, -1, -1, -1, EProgressShow.UNCHANGED);
		}

		public void UpdateStatus(int newProgressMin, int newProgressMax, int newProgressValue, EProgressShow newProgressVisible)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(null, null, null, newProgressMin, newProgressMax, newProgressValue, newProgressVisible);
		}

		public void UpdateStatus(int newProgressMin, int newProgressMax, int newProgressValue)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(null, null, null, newProgressMin, newProgressMax, newProgressValue, EProgressShow.UNCHANGED);
		}

		/// <summary>
		/// Only the value changes: UpdateStatus(40) sets ProgressValue to 40 and keeps minimum,
		/// maximum and visibility.
		/// </summary>
		public void UpdateStatus(int newProgressValue)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(null, null, null, -1, -1, newProgressValue, EProgressShow.UNCHANGED);
		}

		public void UpdateStatus(EProgressShow newProgressVisible)
		{
			// Delegate through to the intermediate method.
			UpdateStatus(null, null, null, -1, -1, -1, newProgressVisible);
		}

		public void UpdateStatus(string newTitleText, string newBodyText, Icon newIcon, int newProgressMin, int newProgressMax, int newProgressValue, EProgressShow newProgressVisible)
		{
			if (InvokeRequired == false)
			{
				InstrumentControl ic;
				// Updates go to the selected panel's first control; if that is not an
				// InstrumentControl, nothing changes, not even the title label.
				ic = panels.SelectedPanel.Controls[0] as InstrumentControl;
				if (ic == null)
				{
					return;
				}

				if (newTitleText != null)
				{
					titleText.Text = newTitleText;
					// Refresh repaints the label at once rather than waiting for the next paint
					// message.
					titleText.Refresh();
				}

				if (newBodyText != null)
				{
					ic.BodyText = newBodyText;
				}

				if (newIcon != null)
				{
					ic.Image = newIcon.ToBitmap();
				}

				// Negative numbers mean "leave unchanged", so only values of zero or more are
				// applied; UpdateStatus(0, 100, 0) sets all three.
				if (newProgressMin >= 0) { ic.ProgressMinimum = newProgressMin; }
				if (newProgressMax >= 0) { ic.ProgressMaximum = newProgressMax; }
				if (newProgressValue >= 0) { ic.ProgressValue = newProgressValue; }
				switch (newProgressVisible)
				{
					case EProgressShow.HIDE: ic.ProgressVisible = false; break;
					case EProgressShow.SHOW: ic.ProgressVisible = true; break;
				}
				return;
			}

			// Runs this same overload on the UI thread and blocks the caller until it completes.
			UpdateStatusDelegate updateStatusDelegate = new UpdateStatusDelegate(this.UpdateStatus);
			Invoke(updateStatusDelegate, new object[7] { newTitleText, newBodyText, newIcon, newProgressMin, newProgressMax, newProgressValue, newProgressVisible });
		}

		// ====================================================================================================
		// ShowAboveSystemTray:
		// ====================================================================================================
		//
		private delegate void ShowAboveSystemTrayDelegate();
		public void ShowAboveSystemTray()
		{
			if (InvokeRequired == false)
			{
				// Make the application window always visible above the system tray notifier.
				this.StartPosition = FormStartPosition.Manual;
				// The working area leaves out the taskbar, and the form's bottom-right corner is
				// put at its bottom-right: an area with right 1920 and bottom 1040 and a 300x200
				// form give a top-left of (1620, 840).
				Rectangle r = Screen.GetWorkingArea(this);
				this.SetBounds((r.Right - defaultWidth), (r.Bottom - defaultHeight), defaultWidth, defaultHeight);

				// RestoreWindow then shows the form, so this also brings it back from the tray.
				RestoreWindow();
			}
			else
			{
				ShowAboveSystemTrayDelegate showAboveSystemTrayDelegate = new ShowAboveSystemTrayDelegate(this.ShowAboveSystemTray);
				Invoke(showAboveSystemTrayDelegate);
			}
		}

		#region Virtual Drive

		// ----------------------------------------------------------------------------------------------------
		// CreateVirtualFolder:
		// ----------------------------------------------------------------------------------------------------
		private delegate string CreateVirtualFolderDelegate();
		public string CreateVirtualFolder()
		{
			string virtualFolder = null;

			if (InvokeRequired == false)
			{
				// Folder creation is left to VirtualDrive on the UI thread, and its string is
				// returned unchanged to whichever thread asked.
				virtualFolder = VirtualDrive.CreateVirtualFolder();
			}
			else
			{
				CreateVirtualFolderDelegate createVirtualFolderDelegate = new CreateVirtualFolderDelegate(this.CreateVirtualFolder);
				virtualFolder = (string) Invoke(createVirtualFolderDelegate);
			}

			return virtualFolder;
		}

		// ----------------------------------------------------------------------------------------------------
		// CreateDrive:
		// ------------
		// This will create a virtual volume of the pre-existing virtual disk image
		// and return its associated drive letter.
		//
		private delegate char CreateDriveDelegate(string driveName);
		public char CreateDrive(string driveName)
		{
			// A space means no drive; it is both the starting value and what the check below
			// treats as failure.
			char driveLetter = ' ';

			if (InvokeRequired == false)
			{
				// The status steps run in order on the UI thread: creating; then, if a letter came
				// back, formatting with the progress bar shown; then back to Waiting with the
				// value set to 0 and the bar hidden.
				UpdateStatus(null, SRGeneral.CreatingDrive);
				driveLetter = VirtualDrive.CreateVirtualDrive();

				//
				// Once the driver has mounted and prompted windows to mount a drive, then the drive may have
				// become visible to the application, thus there may be attempts to access it for formatting.
				//
				if (driveLetter != ' ')
				{
					UpdateStatus(null, SRGeneral.FormattingDrive);
					UpdateStatus(EProgressShow.SHOW);
				}

				UpdateStatus(null, SRGeneral.Waiting, null, -1, -1, 0, EProgressShow.HIDE);
			}
			else
			{
				CreateDriveDelegate createDriveDelegate = new CreateDriveDelegate(this.CreateDrive);
				driveLetter = (char) Invoke(createDriveDelegate, new object[1] { driveName } );
			}

			return driveLetter;
		}

		/// <summary>
		/// Progress arrives as uint and is cast to int before going through UpdateStatus, which
		/// marshals to the UI thread if needed; a value above int.MaxValue becomes negative and is
		/// ignored.
		/// </summary>
		public void OnFormatCallback(uint Progress)
		{
			UpdateStatus((int) Progress);
		}

		// ----------------------------------------------------------------------------------------------------
		// DestroyDrive: NB: this is only safe if the drive letter wasn't assigned by a user
		//               as the drive will be destroyed. For testing reasons at the moment
		//               it's assigned after the driver has mounted the drive.
		private delegate bool DestroyDriveDelegate(char driveLetter);
		public bool DestroyDrive(char driveLetter)
		{
			bool	result = false;

			if (InvokeRequired == false)
			{
				UpdateStatus(null, SRGeneral.RemovingDrive);
				// True only when VirtualDrive reports that the drive was destroyed; either way,
				// the status then returns to the application name, Waiting and the form's icon.
				if (VirtualDrive.DestroyVirtualDrive(driveLetter))
				{
					result = true;
				}
				UpdateStatus(SRGeneral.HumanFriendlyApplicationName, SRGeneral.Waiting, this.Icon);
				return result;
			}

			DestroyDriveDelegate destroyDriveDelegate = new DestroyDriveDelegate(this.DestroyDrive);
			result = (bool) Invoke(destroyDriveDelegate, new object[1] { driveLetter } );

			return result;
		}

		#endregion

		private void ApexPumpMenuClick(object sender, EventArgs e)
		{
		}

		private void TuffPumpMenuClick(object sender, EventArgs e)
		{
		}

		private void Cel24xMenuClick(object sender, EventArgs e)
		{
		}

		private void Cel35xMenuClick(object sender, EventArgs e)
		{
		}

		private void Cel63xMenuClick(object sender, EventArgs e)
		{
		}

		// ====================================================================================================
		// openMainFormMenuOption_Click:
		// ====================================================================================================
		//
		private void openMainFormMenuOption_Click(object sender, EventArgs e)
		{
			// This item is enabled only while the form is minimised, which is when it sits hidden
			// in the tray.
			RestoreWindow();
		}

		// ----------------------------------------------------------------------------------------------------
		private void clientAreaCloseButton_Click(object sender, EventArgs e)
		{
			clientAreaCloseButton.ResetToDefaultState();
			// Closing runs MainForm_FormClosing and MainForm_FormClosed, which stop the threads
			// and save the options.
			this.Close();
		}

		// ----------------------------------------------------------------------------------------------------
		private void clientAreaMinimiseButton_Click(object sender, EventArgs e)
		{
			clientAreaMinimiseButton.ResetToDefaultState();
			// Setting Minimized fires MainForm_Resize, which hides the form and shows the tray
			// icon.
			this.WindowState = FormWindowState.Minimized;
		}

		// ----------------------------------------------------------------------------------------------------
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// A pending timer action, such as the startup minimise, is cancelled before the
			// closing status is shown.
			timer.Enabled = false;
			UpdateStatus(SRGeneral.HumanFriendlyApplicationName, SRGeneral.ClosingApplication, this.Icon);
		}

		// ----------------------------------------------------------------------------------------------------
		private void timer_Tick(object sender, EventArgs e)
		{
			// Disabled first, so each InitiateTimer call produces exactly one tick.
			timer.Enabled = false;
			switch (timerAction)
			{
				case ETimerAction.NONE:
					break;

				case ETimerAction.MINIMISE_MAIN_WINDOW:
					// Goes through MainForm_Resize, hiding the form to the tray.
					this.WindowState = FormWindowState.Minimized;
					break;
			}
		}

		// ====================================================================================================
		// optionsMenuItem_Click:
		// ====================================================================================================
		//
		private void optionsMenuItem_Click(object sender, EventArgs e)
		{
			// Each instrument adds its tab page in list order; on OK, the page at the same index
			// is handed back to that instrument, and on any other result nothing is copied back.
			OptionsFormModel.OptionsForm	optionsForm = new OptionsFormModel.OptionsForm();

			// The wait cursor covers only the building of the tabs, not the time the dialog is
			// open.
			this.Cursor = Cursors.WaitCursor;

			for (int i = 0; i < instruments.Count; i++)
			{
				Instrument instrument = instruments.GetInstrument(i);
				optionsForm.AddOptionTab(instrument.OptionTabPage);
			}

			this.Cursor = Cursors.Default;

			// The dialog is disposed on both the cancel path and the OK path.
			if (optionsForm.ShowDialog() != DialogResult.OK)
			{
				optionsForm.Dispose();
				return;
			}

			for (int i = 0; i < instruments.Count; i++)
			{
				Instrument instrument = instruments.GetInstrument(i);
				instrument.OptionTabPage = optionsForm.GetTabPage(i);
			}
			optionsForm.Dispose();
		}

		// ====================================================================================================
		// exitMenuItem_Click:
		// ====================================================================================================
		//
		private void exitMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		// ====================================================================================================
		// notifyIconMenuStrip_Opening:
		// ====================================================================================================
		//
		private void notifyIconMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			// Open is enabled only while minimised, when the form is hidden in the tray.
			if (this.WindowState != FormWindowState.Minimized)
			{
				openMainFormMenuOption.Enabled = false;
			}
			else
			{
				openMainFormMenuOption.Enabled = true;
			}

			// The check marks are refreshed from the stored values each time the menu opens.
			minimiseOnStartupMenuItem.Checked = minimiseOnStartup;
			openExplorerWindowAfterDownloadMenuItem.Checked = OpenExplorerWindowAfterDownload;
		}

		// ====================================================================================================
		// minimiseOnStartupMenuItem_Click:
		// ====================================================================================================
		//
		private void minimiseOnStartupMenuItem_Click(object sender, EventArgs e)
		{
			// Toggles by reading the current check mark, so a checked item turns the option off;
			// the new value reaches the INI file when the form closes.
			minimiseOnStartup = !minimiseOnStartupMenuItem.Checked;
			minimiseOnStartupMenuItem.Checked = minimiseOnStartup;
		}

		// ====================================================================================================
		// openExplorerWindowAfterDownloadMenuItem_Click:
		// ====================================================================================================
		//
		private void openExplorerWindowAfterDownloadMenuItem_Click(object sender, EventArgs e)
		{
			// Same toggle, stored through the locked property so that reads from other threads use
			// the same lock.
			OpenExplorerWindowAfterDownload = !openExplorerWindowAfterDownloadMenuItem.Checked;
			openExplorerWindowAfterDownloadMenuItem.Checked = OpenExplorerWindowAfterDownload;
		}

		// ====================================================================================================
		// aboutFenveNorMenuItem_Click:
		// ====================================================================================================
		//
		private void aboutFenveNorMenuItem_Click(object sender, EventArgs e)
		{
			// Shown modally and disposed once the user closes it.
			HelpModel.AboutModel.AboutForm	about = new HelpModel.AboutModel.AboutForm();
			about.ShowDialog();
			about.Dispose();
		}
	}
}
