using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRCel63x string table.
  /// </summary>
  internal class SRCel63x
    {
    internal class Keys_SRCel63x
      {
      internal const string Cel63x = "Cel63x";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRCel63x.srt", typeof(SRCel63x).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string Cel63x
      {
      get { return (Keys_SRCel63x.GetString(Keys_SRCel63x.Cel63x)); }
      }
    }
  }
