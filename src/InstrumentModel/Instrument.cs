/*
 * Base for a polled instrument: StartThreadFunction runs ThreadFunction, which wakes every 250 ms
 * or when myThreadEvent is set, and while activeInSearch is true opens the port and acts on
 * SearchForInstrument's result. A new instrument reserves a VirtualDrive resource, downloads,
 * reports through ShowDownloadResult and, on success, creates a drive. After LOST_RETRY_MAX
 * consecutive misses the loop calls Close and destroys the drive. The hooks are virtual with
 * neutral defaults for subclasses to replace. The stop flags are shared with callers under a
 * mutex, and KillThreadFunction ends the thread.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using FenveNor.Strings;
using FenveNor.UtilityModel;
using FenveNor.ResourceModel;
using FenveNor.VirtualDriveModel;

namespace FenveNor.InstrumentModel
{
	/// <summary>
	/// Summary description for Instrument.
	/// </summary>
	/// 
    public class Instrument
	{
        // Max number of times to lose a instrument before being classed as disconnected
        protected const int LOST_RETRY_MAX = 3;

        #region Protected Class Data
        // Class data
        protected string lastStartSerialNumber = string.Empty;
        /// <summary>
        /// Start and end serial numbers are read here only by the INSTRUMENT_CHANGED status
        /// message.
        /// </summary>
        protected string lastEndSerialNumber = string.Empty;
        protected string instrumentName = SRGeneral.Instrument;
        /// <summary>
        /// A fresh GUID per instance, used as the key for VirtualDrive.GetResource and FreeResource
        /// around each download.
        /// </summary>
        protected string instrumentGuid = Utility.GetNewGuid();
        /// <summary>
        /// While false the polling loop only waits and never touches the port.
        /// </summary>
        protected bool activeInSearch = false;
        /// <summary>
        /// A space means no drive; the loop compares against ' ' before destroying a drive and
        /// after CreateDrive.
        /// </summary>
        protected char driveLetter = ' ';
        /// <summary>
        /// Cleared by ScrapLastDetection and put back by the loop after a tolerated miss.
        /// </summary>
        protected string lastFoundSerialNumber = null;
        /// <summary>
        /// These counts feed the DownloadComplete and DownloadIncomplete status messages.
        /// </summary>
        protected int lastDownloadRunCount = 0;
        protected int lastDownloadRecoveredCount = 0;
        /// <summary>
        /// Replaced with a new folder from CreateVirtualFolder just before each download.
        /// </summary>
        protected string virtualFolder = null;
        /// <summary>
        /// Consecutive FOUND_NO results; reset to 0 by any other detection or on reaching
        /// LOST_RETRY_MAX.
        /// </summary>
        protected int lostRetry;
        #endregion

        #region Private Thread Data
        // Thread data
        private string threadGuid = null;
        private Thread myThread = null;
        /// <summary>
        /// Manual-reset event that KillThreadFunction sets to cut the 250 ms wait short; the loop
        /// resets it after every wait.
        /// </summary>
        protected ManualResetEvent myThreadEvent = new ManualResetEvent(false);
        protected bool threadStop = false;
        protected bool threadStopped = false;
        /// <summary>
        /// Taken only by the ThreadStop and ThreadStopped accessors.
        /// </summary>
        protected Mutex mutex = new Mutex();
        #endregion

        public Instrument()
		{
		}

		/// <summary>
		/// Stops the polling thread if it is still held when the object is finalized.
		/// </summary>
		~Instrument()
		{
            KillThreadFunction();
		}

        #region Show Download Result
        protected virtual string FullTitle
        {
            get
            {
                return Application.ProductName + " - " + InstrumentName;
            }
        }

        /// <summary>
        /// The loop ignores PORT_BUSY and FOUND_GREY. FOUND_SAME has no case in its switch, so it
        /// also does nothing.
        /// </summary>
        protected enum EDetection
        {
            PORT_BUSY,
            FOUND_GREY,
            FOUND_NO,
            FOUND_SAME,
            FOUND_DIFFERENT,
        }

        public enum EDownloadResult
        {
            OK,                 // Download completed as expected
            PORT_UNAVAILABLE,   // Port not available
            UNRESOLVED_ERROR,   // Unresolver error
            BAD_COMMUNICATIONS, // Unable to communicate
            INSTRUMENT_EMPTY,   // No data in the instrument
            DOWNLOAD_INCOMPLETE,// Download did not complete
            INSTRUMENT_CHANGED, // Instrument changed during download
            NO_DRIVE            // Drive not created
        }

        protected virtual void ShowDownloadResult(EDownloadResult result)
        {
            // For example "Product - Instrument", the same text FullTitle builds.
            string deviceName = Application.ProductName + " - " + InstrumentName;

            // PORT_UNAVAILABLE and NO_DRIVE reach default and leave the status unchanged; every
            // reported case hides the progress display.
            switch (result)
            {
                case EDownloadResult.OK:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.DownloadComplete(lastDownloadRecoveredCount),
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                    break;
                case EDownloadResult.UNRESOLVED_ERROR:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.UnresolvedError,
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                   break;
                case EDownloadResult.BAD_COMMUNICATIONS:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.UnableToDownloadInstrument(InstrumentName),
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                    break;
                case EDownloadResult.INSTRUMENT_EMPTY:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.InstrumentEmpty(InstrumentName),
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                    break;
                case EDownloadResult.DOWNLOAD_INCOMPLETE:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.DownloadIncomplete(lastDownloadRecoveredCount, lastDownloadRunCount),
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                    break;
                case EDownloadResult.INSTRUMENT_CHANGED:
                    MainForm.Instance.UpdateStatus(
                        deviceName, SRGeneral.SerialNumberChanged(InstrumentName, lastStartSerialNumber, lastEndSerialNumber),
                        null, -1, -1, -1, MainForm.EProgressShow.HIDE
                        );
                    break;
                default:
                break;
            }
        }
        #endregion

        #region Public Control Functions
        /// <summary>
        /// The loop calls this after LOST_RETRY_MAX misses, just before the FOUND_NO case destroys
        /// the drive.
        /// </summary>
        public virtual void Close()
        {
        }
        #endregion

        /// <summary>
        /// The loop disposes the icon through a using block, so an override must return an icon the
        /// caller may dispose.
        /// </summary>
        protected virtual Icon InstrumentIcon
        {
            get
            {
                return Resource.GetIcon("Icons.ApplicationIcon.ico");
            }
        }

        #region Serial Number Tracking
        /// <summary>
        /// Default for SearchForInstrument until explicit over-ride required
        /// </summary>
        virtual protected EDetection SearchForInstrument()
        {
            return EDetection.FOUND_NO;
        }
        #endregion

        /// <summary>
        /// Called if download of instrumen was aborted
        /// </summary>
        virtual protected void ScrapLastDetection()
        {
            // The loop calls this when VirtualDrive.GetResource refuses a download, dropping the
            // remembered serial number.
            lastFoundSerialNumber = null;
        }

        /// <summary>
        /// Default for DownloadInstrument until explicit over-ride required
        /// </summary>
        virtual protected EDownloadResult DownloadInstrument()
        {
            return EDownloadResult.UNRESOLVED_ERROR;
        }

        /// <summary>
        /// Open port to instrument, return FALSE id port is unavailable
        /// </summary>
        virtual protected bool OpenPortToInstrument()
        {
            // Reporting the port as open lets the loop go on to SearchForInstrument on every pass.
            return true;
        }

        /// <summary>
        /// Close port to instrument
        /// </summary>
        virtual protected void ClosePortToInstrument()
        {
        }

        virtual public string InstrumentName
        {
            get
            {
                return this.instrumentName;
            }
        }

        #region Thread Control
        public string ThreadGuid
        {
            get
            {
                // Created on first read and then returned unchanged for the life of the object.
                if (threadGuid == null)
                {
                    threadGuid = Utility.GetNewGuid();
                }
                return threadGuid;
            }
        }

        public bool ThreadStop
        {
            get
            {
                // The value is copied before ReleaseMutex so the returned value is the one read
                // under the lock.
                mutex.WaitOne();
                bool value = this.threadStop;
                mutex.ReleaseMutex();
                return value;
            }
            set
            {
                mutex.WaitOne();
                this.threadStop = value;
                mutex.ReleaseMutex();
            }
        }

        public bool ThreadStopped
        {
            get
            {
                mutex.WaitOne();
                bool value = this.threadStopped;
                mutex.ReleaseMutex();
                return value;
            }
            set
            {
                mutex.WaitOne();
                this.threadStopped = value;
                mutex.ReleaseMutex();
            }
        }

        public void StartThreadFunction()
        {
            // Each call builds a new thread and stores it in myThread, which KillThreadFunction
            // uses to stop it.
            myThread = new Thread(new ThreadStart(ThreadFunction));
            // The full type name is used, for example "FenveNor.InstrumentModel.Instrument.Thread"
            // for this base class.
            myThread.Name = this.GetType().ToString() + ".Thread";
            // Copies the caller's cultures so SRGeneral strings built on the thread match the UI
            // language.
            myThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            myThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            myThread.Start();
        }

        public void KillThreadFunction()
        {
            if (myThread != null)
            {
                // Setting the flag before the event wakes the thread from its wait so the while
                // check sees the stop at once.
                this.ThreadStop = true;
                this.myThreadEvent.Set();
                // Gives the loop 500 ms to exit normally. A thread still busy, for example inside
                // DownloadInstrument, is aborted and joined. ThreadFunction catches the abort and
                // its finally still sets ThreadStopped.
                Thread.Sleep(500);
                if (myThread.IsAlive)
                {
                    myThread.Abort();
                    myThread.Join();
                }
                // Cleared so later calls, including the one from the finalizer, do nothing.
                myThread = null;
            }
        }
        #endregion

		protected virtual void ThreadFunction()
		{
            // Declared outside the loop, but each pass overwrites it before reading.
            EDetection detection = EDetection.FOUND_NO;
            try
            {
                while (!ThreadStop)
                {
                    // Wait polling period
                    myThreadEvent.WaitOne(250, false);
                    // Without this reset a signaled manual-reset event would keep WaitOne
                    // returning at once and the loop would stop waiting between polls.
                    myThreadEvent.Reset();

                    // Check if active
                    if (activeInSearch)
                    {
                        // Has port opened OK
                        if (OpenPortToInstrument())
                        {
                            // Saved because SearchForInstrument may change lastFoundSerialNumber;
                            // it is restored when a miss is tolerated.
                            string last = lastFoundSerialNumber;

                            // Search for instrument
                            detection = SearchForInstrument();

                            // If not detected increment lost retry counter
                            if (detection == EDetection.FOUND_NO)
                            {
                                // Trace with LOST_RETRY_MAX 3: misses one and two become
                                // FOUND_GREY and keep the drive. Miss three resets the counter to
                                // 0, calls Close and keeps FOUND_NO, so the drive is destroyed.
                                lostRetry++;

                                // If threshold reached then the instrument is really gone
                                if (lostRetry >= LOST_RETRY_MAX)
                                {
                                    lostRetry = 0;
                                    Close();
                                }
                                else
                                {
                                    // There are still some retries left
                                    // Leave the drive & serial number the way it was
                                    detection = EDetection.FOUND_GREY;    // Fake it so that the condition is ignored
                                    lastFoundSerialNumber = last;
                                }
                            }
                            else
                            {
                                lostRetry = 0;
                            }

                            switch (detection)
                            {
                                // Instrument not detected 
                                case EDetection.FOUND_NO:

                                    // driveLetter is cleared only when DestroyDrive succeeds, so a
                                    // failed destroy is tried again on the next FOUND_NO.
                                    if (driveLetter != ' ')
                                    {
                                        if (MainForm.Instance.DestroyDrive(driveLetter))
                                        {
                                            driveLetter = ' ';
                                        }
                                    }
                                    break;

                                case EDetection.FOUND_DIFFERENT:

                                    // Only one holder of this GUID's resource proceeds to
                                    // download; on refusal the detection is scrapped.
                                    if (VirtualDrive.GetResource(instrumentGuid))
                                    {
                                        using (Icon instrumentIcon = this.InstrumentIcon)
                                        {
                                            MainForm.Instance.UpdateStatus(
                                                Application.ProductName, SRGeneral.InstrumentDetected(this.InstrumentName), instrumentIcon
                                                );
                                        }
                                        MainForm.Instance.ShowAboveSystemTray();
                                        virtualFolder = MainForm.Instance.CreateVirtualFolder();
                                        // Runs on the polling thread, so the wait for completion
                                        // and any abort from KillThreadFunction happen here.
                                        EDownloadResult result = DownloadInstrument();
                                        ShowDownloadResult(result);
                                        if (result == EDownloadResult.OK)
                                        {
                                            // Create the network drive
                                            driveLetter = MainForm.Instance.CreateDrive(InstrumentName);
                                            if (driveLetter != ' ')
                                            {
                                                // For example drive letter 'E' gives "E:\".
                                                string driveRoot = driveLetter.ToString() + @":\";

                                                // Update status
                                                MainForm.Instance.UpdateStatus(
                                                    Application.ProductName,
                                                    SRGeneral.DriveCreated(InstrumentName, driveRoot)
                                                    );

                                                // Open a window at the drive
                                                if (MainForm.Instance.OpenExplorerWindowAfterDownload)
                                                {
                                                    MainForm.Instance.OpenExplorerWindow(driveRoot);
                                                }
                                            }
                                        }
                                        // Freed after every download attempt, whatever the result,
                                        // and the main window is then scheduled to minimise.
                                        VirtualDrive.FreeResource(instrumentGuid);
                                        MainForm.Instance.InitiateTimer(MainForm.ETimerAction.MINIMISE_MAIN_WINDOW);
                                    }
                                    else
                                    {
                                        ScrapLastDetection();
                                    }
                                    break;

                                case EDetection.PORT_BUSY:
                                    // intentionally empty

                                case EDetection.FOUND_GREY:
                                    // intentionally empty
                                    break;
                            }
                            // Reached after every search once the port opened; when
                            // OpenPortToInstrument returns false nothing is closed.
                            ClosePortToInstrument();
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Signaled to stop, drop through
            }
            finally
            {
                // Set on both normal exit and abort, so callers can poll ThreadStopped for
                // completion.
                ThreadStopped = true;
            }
		}

        #region Instrument Specific Data Read/Write Functions
        // Instrument specific detail
        // Manages reading and writing to instrument
        // TO BE OVER-RIDDEN
        virtual public void WriteInfoToDrive()
        {
        }

        /// <summary>
        /// Default does nothing; subclasses supply the instrument-specific clearing.
        /// </summary>
        virtual public void ClearRunData()
        {
        }

        /// <summary>
        /// Default returns null when no model can be read.
        /// </summary>
        virtual protected string ReadModel()
        {
            return null;
        }
        #endregion

        #region Model Already Present
        virtual protected bool IsPermittedModel(string model)
        {
            // Default permits no model.
            return false;
        }
        #endregion

        #region Remember Last State Between Sessions
        /// <summary>
        /// The default getter returns a new empty tab each time, and the default setter discards
        /// the value.
        /// </summary>
        virtual protected InstrumentOptionTab OptionTab
        {
            get
            {
                return new InstrumentOptionTab();
            }
            set
            {
                // To be over-ridden
            }
        }

        public TabPage OptionTabPage
        {
            get
            {
                // Each read builds a new page titled with InstrumentName that holds the option tab
                // as its only control.
                TabPage tabPage = new TabPage(InstrumentName);
                InstrumentOptionTab tab = OptionTab;
                tabPage.Controls.Add(tab);
                return tabPage;

            }
            set
            {
                // Expects the first control to be the InstrumentOptionTab placed by the getter;
                // any other layout makes the cast or index throw.
                InstrumentOptionTab tab = (InstrumentOptionTab)value.Controls[0];
                OptionTab = tab;
            }
        }
        #endregion
    }
}
