using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRTuff string table.
  /// </summary>
  internal class SRTuff
    {
    internal class Keys_SRTuff
      {
      internal const string Tuff = "Tuff";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRTuff.srt", typeof(SRTuff).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string Tuff
      {
      get { return (Keys_SRTuff.GetString(Keys_SRTuff.Tuff)); }
      }
    }
  }
