/*
 * Maps drive letters to fresh temporary folders with DefineDosDevice and removes those mappings
 * again. A folder is created under the temp path on demand and handed to the next drive created.
 * At that point virtualFolder drops it, and the slot in driveLetters and drivePaths takes over
 * ownership. DestroyVirtualDrive unmaps a letter and deletes its folder. Initialise clears the
 * slot tables, and Shutdown destroys each recorded drive before clearing them. GetResource and
 * FreeResource form a separate single-owner claim keyed by a GUID string the caller supplies.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace FenveNor.VirtualDriveModel
  {
  class VirtualDrive
    {
    #region DefineDosDevice

    private const int MAX_DRIVES = 26;

    public const char UNUSED_DRIVE_LETTER = ' ';
    public const char LOWEST_DRIVE_LETTER = 'A';

    /// <summary>
    /// Indexed by the letter minus 'A'. A space marks a free slot, and drivePaths holds the folder
    /// mapped at the same index, or an empty string when the slot is free.
    /// </summary>
    public static char[] driveLetters = new char[MAX_DRIVES];
    public static string[] drivePaths = new string[MAX_DRIVES];

    /// <summary>
    /// Flag values for the first argument of DefineDosDevice; creation passes 0 and removal passes
    /// DDD_REMOVE_DEFINITION.
    /// </summary>
    internal const UInt32 DDD_RAW_TARGET_PATH = 0x00000001;
    internal const UInt32 DDD_REMOVE_DEFINITION = 0x00000002;
    internal const UInt32 DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
    internal const UInt32 DDD_NO_BROADCAST_SYSTEM = 0x00000008;

    public enum DriveType : uint
      {
      Unknown = 0,
      Error = 1,
      Removable = 2,
      Fixed = 3,
      Remote = 4,
      CDROM = 5,
      RAMDisk = 6,
      }

    public class NonOwnerException : Exception
      {
      public NonOwnerException()
        {
        }
      public NonOwnerException(string message) : base(message)
        {
        }
      public NonOwnerException(string message, Exception inner) : base(message, inner)
        {
        }
      protected NonOwnerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }
      }

    [DllImport("kernel32.dll")]
    public static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

    [DllImport("kernel32.dll")]
    public static extern DriveType GetDriveType([MarshalAs(UnmanagedType.LPStr)] string lpRootPathName);

    [DllImport("Kernel32.dll")]
    internal static extern uint QueryDosDevice(string lpDeviceName, string lpTargetPath, uint ucchMax);

    [DllImport("kernel32.dll")]
    static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    #endregion

    #region Resource Locking

    /// <summary>
    /// Claims ownership only when nobody holds it. Any further call, even with the same GUID,
    /// returns false until FreeResource releases the claim.
    /// </summary>
    public static bool GetResource(string newOwnerGuid)
      {
      lock (resourceLock)
        {
        if (resourceOwnerGuid == null)
          {
          resourceOwnerGuid = newOwnerGuid;
          return (true);
          }
        }

      return (false);
      }

    /// <summary>
    /// The release has to use the GUID that made the claim; any other value throws
    /// NonOwnerException and leaves the owner unchanged. Passing null when nobody owns it matches
    /// and changes nothing.
    /// </summary>
    public static void FreeResource(string lastOwnerGuid)
      {
      lock (resourceLock)
        {
        if (resourceOwnerGuid == lastOwnerGuid)
          resourceOwnerGuid = null;
        else
          throw new NonOwnerException(Strings.SRVirtualDrive.NonOwnerRelease);
        }
      }
    #endregion

    #region Storage Structures
    /// <summary>
    /// Holds a created folder that is waiting to be mapped; it is set back to null once a drive
    /// takes the folder.
    /// </summary>
    private static string virtualFolder = null;
    private static object resourceLock = new object();
    private static string resourceOwnerGuid = null;

    #endregion

    #region Class Constructor
    public static bool Initialise()
      {
      ClearDown();
      return (true);
      }

    /// <summary>
    /// Each known drive is destroyed, with its Retry/Cancel prompts. The slots are then cleared
    /// whether or not those calls succeeded, and any folder not yet mapped is deleted.
    /// </summary>
    public static bool Shutdown()
      {
      // Delete all virtual drives that we know about
      for (int driveIndex = 0; driveIndex < driveLetters.Length; driveIndex++)
        {
        char driveLetter = driveLetters[driveIndex];

        if (driveLetter != UNUSED_DRIVE_LETTER)
          DestroyVirtualDrive(driveLetter);
        }
      // Clear the information about the virtual drives
      ClearDown();

      // Destroy our virtual folder
      DestroyVirtualFolder();
      return (true);
      }

    private static void ClearDown()
      {
      // Clear all the virtual drive letters
      for (int driveIndex = 0; driveIndex < driveLetters.Length; driveIndex++)
        driveLetters[driveIndex] = UNUSED_DRIVE_LETTER;

      // And the drive paths
      for (int driveIndex = 0; driveIndex < drivePaths.Length; driveIndex++)
        drivePaths[driveIndex] = String.Empty;
      }
    #endregion

    private static int DriveLetterToIndex(char driveLetter)
      {
      // Expects an uppercase letter: 'E' is 69, giving index 4, while 'A' gives 0 and 'Z' gives
      // 25, the last of the MAX_DRIVES slots.
      return ((int)driveLetter - (int)'A');// (int)'A' == 65
      }

    public static string CreateVirtualFolder()
      {
      // Dump any unwanted folders
      DestroyVirtualFolder();

      // Build the path
      try
        {
        // GetTempPath ends with a directory separator, so the random name is appended as a new
        // child folder of the temp directory. An existing unmapped folder was deleted just before
        // this.
        virtualFolder = Path.GetTempPath() + Path.GetRandomFileName();
        Directory.CreateDirectory(virtualFolder);
        }
      catch (PathTooLongException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (DirectoryNotFoundException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (IOException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (UnauthorizedAccessException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (ArgumentNullException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (ArgumentException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }
      catch (NotSupportedException exc)
        {
        MainForm.Instance.ApplicationMessageBox(exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        virtualFolder = null;
        }

      // Each of the caught failures shows its message and returns null, which CreateVirtualDrive
      // treats as a failure to create the drive.
      return (virtualFolder);
      }

    private static void DestroyVirtualFolder()
      {
      try
        {
        // Delete errors are swallowed, and the finally block clears the field either way, so a
        // folder that could not be deleted is no longer tracked.
        if (virtualFolder != null)
          Directory.Delete(virtualFolder, true);
        }
      catch
        {
        }
      finally
        {
        virtualFolder = null;
        }
      }

    public static char CreateVirtualDrive()
      {
      // Only the first letter of the returned list is used; a null or empty list means no letter
      // is free.
      string driveList = UtilityModel.Utility.FindNextAvailableDriveLetter();

      if (driveList == null)
        return (UNUSED_DRIVE_LETTER);

      if (driveList.Length < 1)
        return (UNUSED_DRIVE_LETTER);

      return (CreateVirtualDrive(driveList[0]));
      }

    public static char CreateVirtualDrive(char driveLetter)
      {
      string virtualPath;

      // A folder left unclaimed by an earlier failed attempt is reused instead of creating
      // another.
      if (virtualFolder != null)
        virtualPath = virtualFolder;
      else
        virtualPath = CreateVirtualFolder();

      if (virtualPath == null)
        return (UNUSED_DRIVE_LETTER);

      string driveName = driveLetter + ":";

      // Flag 0 creates the mapping; for example, letter 'E' becomes "E:" pointing at the temp
      // folder.
      if (DefineDosDevice(0, driveName, virtualPath) == true)
        {
        driveLetters[DriveLetterToIndex(driveLetter)] = driveLetter;
        drivePaths[DriveLetterToIndex(driveLetter)] = virtualPath;
        // The slot now owns the folder, so the next drive gets a fresh one.
        virtualFolder = null;
        return (driveLetter);
        }
      else
        {
        // After a failure, virtualFolder stays set so the next attempt can reuse it.
        driveLetters[DriveLetterToIndex(driveLetter)] = UNUSED_DRIVE_LETTER;
        drivePaths[DriveLetterToIndex(driveLetter)] = String.Empty;
        return (UNUSED_DRIVE_LETTER);
        }
      }

    /// <summary>
    /// Unmaps the letter and deletes its folder, asking Retry or Cancel after each failure. Returns
    /// true only when the folder is deleted and the slot is cleared. Setting cancelled to true ends
    /// the loop.
    /// </summary>
    public static bool DestroyVirtualDrive(char driveLetter)
      {
      bool cancelled = false;
      bool successful = false;
      bool success = true;

      string driveName = driveLetter + ":";
      // The path recorded when the drive was created; for an unused slot it is empty.
      string virtualPath = drivePaths[DriveLetterToIndex(driveLetter)];

      while (cancelled == false)
        {
        // The letter is unmapped only while "E:\" still resolves. On a retry after a failed
        // delete, the mapping is already gone, so this step is skipped.
        if (Directory.Exists(driveName + System.IO.Path.DirectorySeparatorChar))
          {
          // A failed unmap prompts the user. Retry restarts the loop; Cancel sets success to
          // false, so the folder is kept and the method returns false.
          if (DefineDosDevice(DDD_REMOVE_DEFINITION, driveName, virtualPath) == false)
            if (MainForm.Instance.ApplicationMessageBox(Strings.SRVirtualDrive.UnableToReleaseVirtualDrive, Application.ProductName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
              {
              cancelled = true;
              success = false;
              }
            else
              continue;
          }

        if (success)
          {
          try
            {
            // The recursive delete removes everything written through the drive. Any exception
            // counts as a failure and leads to the Retry or Cancel prompt below.
            Directory.Delete(virtualPath, true);
            successful = true;
            }
          catch (Exception)
            {
            successful = false;
            }

          if (successful)
            {
            driveLetters[DriveLetterToIndex(driveLetter)] = UNUSED_DRIVE_LETTER;
            drivePaths[DriveLetterToIndex(driveLetter)] = String.Empty;
            return (true);
            }
          else
            {
            if (MainForm.Instance.ApplicationMessageBox(Strings.SRVirtualDrive.UnableToDeleteTempFolder, Application.ProductName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
              cancelled = true;
            }
          }
        }

      return (false);
      }
    }
  }
