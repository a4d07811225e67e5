using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace FenveNor.Strings
  {
  /// <summary>
  /// Typed accessors over the SRApex string table.
  /// </summary>
  internal class SRApex
    {
    internal class Keys_SRApex
      {
      internal const string Apex = "Apex";
      internal const string SampleTypeNormal = "SampleTypeNormal";
      internal const string SampleTypeTWA = "SampleTypeTWA";
      internal const string SampleTypeUnknown = "SampleTypeUnknown";

      internal static System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FenveNor.Strings.SRApex.srt", typeof(SRApex).Assembly);
      private static System.Globalization.CultureInfo _culture = null;

      internal static string GetString(string key)
        {
        string str = resourceManager.GetString(key, _culture);
        return (str);
        }
      }

    internal static string Apex
      {
      get { return (Keys_SRApex.GetString(Keys_SRApex.Apex)); }
      }
    internal static string SampleTypeNormal
      {
      get { return (Keys_SRApex.GetString(Keys_SRApex.SampleTypeNormal)); }
      }
    internal static string SampleTypeTWA
      {
      get { return (Keys_SRApex.GetString(Keys_SRApex.SampleTypeTWA)); }
      }
    internal static string SampleTypeUnknown
      {
      get { return (Keys_SRApex.GetString(Keys_SRApex.SampleTypeUnknown)); }
      }
    }
  }
