/*
 * Gives typed access to the strings in the embedded resource "FenveNor.Strings.SRGeneral.srt".
 * Each property or method passes one key constant to the nested Keys_SRGeneral.GetString. That
 * method looks the key up through one shared ResourceManager, in the culture held by Culture. The
 * members that take arguments also run the text through String.Format. Keys are matched by exact
 * name, so each constant has to match an entry in that resource.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  internal class SRGeneral
    {
    /// <summary>
    /// Holds the key names, the resource manager and the culture override that sit behind the outer
    /// class's members.
    /// </summary>
    internal class Keys_SRGeneral
      {
      /// <summary>
      /// The value of each constant equals its name, which is the entry name in the resource.
      /// Renaming a constant's value without renaming the entry makes the lookup return null.
      /// </summary>
      internal const string Application = "Application";
      internal const string BadLanaguage = "BadLanaguage";
      internal const string ClosingApplication = "ClosingApplication";
      internal const string CreatingDrive = "CreatingDrive";
      internal const string DB24Running = "DB24Running";
      internal const string DownloadBlockXOfY = "DownloadBlockXOfY";
      internal const string DownloadComplete = "DownloadComplete";
      internal const string DownloadIncomplete = "DownloadIncomplete";
      internal const string DownloadRunXOfY = "DownloadRunXOfY";
      internal const string DriveCreated = "DriveCreated";
      internal const string ErrorBadIniVersion = "ErrorBadIniVersion";
      internal const string ErrorLaterIniVersion = "ErrorLaterIniVersion";
      internal const string ErrorWritingIniClose = "ErrorWritingIniClose";
      internal const string False = "False";
      internal const string FormattingDrive = "FormattingDrive";
      internal const string HumanFriendlyApplicationName = "HumanFriendlyApplicationName";
      internal const string Instrument = "Instrument";
      internal const string InstrumentDetected = "InstrumentDetected";
      internal const string InstrumentEmpty = "InstrumentEmpty";
      internal const string Low = "Low";
      internal const string No = "No";
      internal const string Null = "Null";
      internal const string Ok = "Ok";
      internal const string OpenCloseSyncException = "OpenCloseSyncException";
      internal const string PartNumber = "PartNumber";
      internal const string PortUnavailable = "PortUnavailable";
      internal const string ProcessRunXOfY = "ProcessRunXOfY";
      internal const string RemovingDrive = "RemovingDrive";
      internal const string SerialNumberChanged = "SerialNumberChanged";
      internal const string TransferRun = "TransferRun";
      internal const string True = "True";
      internal const string UnableToDownloadInstrument = "UnableToDownloadInstrument";
      internal const string Unknown = "Unknown";
      internal const string UnresolvedError = "UnresolvedError";
      internal const string USBNotFound = "USBNotFound";
      internal const string Version = "Version";
      internal const string Waiting = "Waiting";
      internal const string WriteRunXOfY = "WriteRunXOfY";
      internal const string Yes = "Yes";

      /// <summary>
      /// Created once, when the class is first used. It reads resources under this base name from
      /// this class's assembly and from any culture-specific satellites.
      /// </summary>
      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRGeneral.srt", typeof(SRGeneral).Assembly);
      /// <summary>
      /// When this is null, ResourceManager uses the thread's current UI culture, which
      /// Resource.Initialise may set from the command line.
      /// </summary>
      private static System.Globalization.CultureInfo _culture = null;

      internal static CultureInfo Culture
        {
        get { return (_culture); }
        set { _culture = value; }
        }

      /// <summary>
      /// Returns null when the key is absent from every resource set that is searched.
      /// </summary>
      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      /// <summary>
      /// The arguments fill placeholders by position: with args 3 and 10, {0} becomes 3 and {1}
      /// becomes 10. If the lookup returns null, String.Format throws ArgumentNullException.
      /// </summary>
      internal static string GetString(string key, params object[] args)
        {
        string str = resourceManager.GetString(key, _culture);
        str = String.Format(str, args);
        return (str);
        }
      }

    /// <summary>
    /// Forwards to the nested class, so setting it changes every later lookup made through this
    /// class. Setting null goes back to the current UI culture.
    /// </summary>
    internal static CultureInfo Culture
      {
      get { return (Keys_SRGeneral.Culture); }
      set { Keys_SRGeneral.Culture = value; }
      }

    /// <summary>
    /// Each plain property does a fresh lookup on every read; nothing is stored in this class
    /// between reads.
    /// </summary>
    internal static string Application
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Application)); }
      }
    /// <summary>
    /// Resource.Initialise calls this when a language name cannot be turned into a culture, and
    /// passes that name as {0}.
    /// </summary>
    internal static string BadLanaguage(string language)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.BadLanaguage,language));
      }
    internal static string ClosingApplication
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.ClosingApplication)); }
      }
    internal static string CreatingDrive
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.CreatingDrive)); }
      }
    internal static string DB24Running
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.DB24Running)); }
      }
    /// <summary>
    /// run becomes {0} and runTotal becomes {1}; for example, block 2 of 7 passes 2 and 7.
    /// </summary>
    internal static string DownloadBlockXOfY(int run, int runTotal)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.DownloadBlockXOfY, run, runTotal));
      }
    /// <summary>
    /// runCount is the only argument and fills {0}.
    /// </summary>
    internal static string DownloadComplete(int runCount)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.DownloadComplete, runCount));
      }
    /// <summary>
    /// downloaded fills {0} and available fills {1}.
    /// </summary>
    internal static string DownloadIncomplete(int downloaded, int available)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.DownloadIncomplete, downloaded, available));
      }
    internal static string DownloadRunXOfY(int run, int runTotal)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.DownloadRunXOfY, run, runTotal));
      }
    /// <summary>
    /// instrument fills {0} and drive fills {1}.
    /// </summary>
    internal static string DriveCreated(string instrument, string drive)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.DriveCreated, instrument, drive));
      }
    internal static string ErrorBadIniVersion
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.ErrorBadIniVersion)); }
      }
    internal static string ErrorLaterIniVersion
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.ErrorLaterIniVersion)); }
      }
    internal static string ErrorWritingIniClose
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.ErrorWritingIniClose)); }
      }
    internal static string False
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.False)); }
      }
    internal static string FormattingDrive
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.FormattingDrive)); }
      }
    internal static string HumanFriendlyApplicationName
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.HumanFriendlyApplicationName)); }
      }
    internal static string Instrument
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Instrument)); }
      }
    /// <summary>
    /// instrument fills {0}; InstrumentEmpty, PortUnavailable and UnableToDownloadInstrument take
    /// it in the same position.
    /// </summary>
    internal static string InstrumentDetected(string instrument)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.InstrumentDetected, instrument));
      }
    internal static string InstrumentEmpty(string instrument)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.InstrumentEmpty, instrument));
      }
    internal static string Low
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Low)); }
      }
    internal static string No
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.No)); }
      }
    /// <summary>
    /// Null is an ordinary key here, and its text is whatever the resource holds for that name.
    /// </summary>
    internal static string Null
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Null)); }
      }
    internal static string Ok
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Ok)); }
      }
    internal static string OpenCloseSyncException
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.OpenCloseSyncException)); }
      }
    internal static string PartNumber
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.PartNumber)); }
      }
    internal static string PortUnavailable(string instrument)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.PortUnavailable, instrument));
      }
    /// <summary>
    /// Uses the same argument order as DownloadRunXOfY, and WriteRunXOfY follows the same order.
    /// </summary>
    internal static string ProcessRunXOfY(int run, int runTotal)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.ProcessRunXOfY, run, runTotal));
      }
    internal static string RemovingDrive
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.RemovingDrive)); }
      }
    /// <summary>
    /// instrument, startSerialNumber and endSerialNumber fill {0}, {1} and {2}, in that order.
    /// </summary>
    internal static string SerialNumberChanged(string instrument, string startSerialNumber, string endSerialNumber)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.SerialNumberChanged, instrument, startSerialNumber, endSerialNumber));
      }
    /// <summary>
    /// filename fills {0}.
    /// </summary>
    internal static string TransferRun(String filename)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.TransferRun, filename));
      }
    /// <summary>
    /// Like the other plain properties, this returns the resource text in the current lookup
    /// culture, not the Boolean literal.
    /// </summary>
    internal static string True
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.True)); }
      }
    internal static string UnableToDownloadInstrument(string instrument)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.UnableToDownloadInstrument, instrument));
      }
    internal static string Unknown
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Unknown)); }
      }
    internal static string UnresolvedError
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.UnresolvedError)); }
      }
    internal static string USBNotFound
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.USBNotFound)); }
      }
    internal static string Version
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Version)); }
      }
    internal static string Waiting
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Waiting)); }
      }
    internal static string WriteRunXOfY(int run, int runTotal)
      {
      return (Keys_SRGeneral.GetString(Keys_SRGeneral.WriteRunXOfY, run, runTotal));
      }
    /// <summary>
    /// Yes and No are looked up on each read, so a change to Culture shows on the next access.
    /// </summary>
    internal static string Yes
      {
      get { return (Keys_SRGeneral.GetString(Keys_SRGeneral.Yes)); }
      }
    }
  }
