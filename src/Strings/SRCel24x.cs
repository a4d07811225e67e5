using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRCel24x string table.
  /// </summary>
  internal class SRCel24x
    {
    internal class Keys_SRCel24x
      {
      internal const string Cel24x = "Cel24x";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRCel24x.srt", typeof(SRCel24x).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string Cel24x
      {
      get { return (Keys_SRCel24x.GetString(Keys_SRCel24x.Cel24x)); }
      }
    }
  }
