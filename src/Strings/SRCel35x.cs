using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRCel35x string table.
  /// </summary>
  internal class SRCel35x
    {
    internal class Keys_SRCel35x
      {
      internal const string Cel35x = "Cel35x";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRCel35x.srt", typeof(SRCel35x).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string Cel35x
      {
      get { return (Keys_SRCel35x.GetString(Keys_SRCel35x.Cel35x)); }
      }
    }
  }
