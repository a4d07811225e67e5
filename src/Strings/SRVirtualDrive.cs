using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRVirtualDrive string table.
  /// </summary>
  internal class SRVirtualDrive
    {
    internal class Keys_SRVirtualDrive
      {
      internal const string NonOwnerRelease = "NonOwnerRelease";
      internal const string UnableToDeleteTempFolder = "UnableToDeleteTempFolder";
      internal const string UnableToReleaseVirtualDrive = "UnableToReleaseVirtualDrive";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRVirtualDrive.srt", typeof(SRVirtualDrive).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string NonOwnerRelease
      {
      get { return (Keys_SRVirtualDrive.GetString(Keys_SRVirtualDrive.NonOwnerRelease)); }
      }
    internal static string UnableToDeleteTempFolder
      {
      get { return (Keys_SRVirtualDrive.GetString(Keys_SRVirtualDrive.UnableToDeleteTempFolder)); }
      }
    internal static string UnableToReleaseVirtualDrive
      {
      get { return (Keys_SRVirtualDrive.GetString(Keys_SRVirtualDrive.UnableToReleaseVirtualDrive)); }
      }
    }
  }
