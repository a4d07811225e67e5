/*
 * Loads the thread culture, localized strings and embedded images for the application. Initialise
 * reads an optional language from the command line, so CommandLine.Process has to run before it.
 * It then sets up the string resource manager and loads the assembly that GetBitmap, GetCursor and
 * GetIcon read from. Each getter builds its manifest resource name as the product name, a dot,
 * then the path it is given.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace FenveNor.ResourceModel
  {
  public class Resource
    {
    public Resource()
      {
      }

    /// <summary>
    /// Built in Initialise; its base name is the product name followed by ".Resources.Strings".
    /// </summary>
    static ResourceManager stringResources;
    static Assembly assembly;

    public static void Initialise()
      {
      // The language switch is optional; without it, the thread keeps the cultures it already had.
      if (FenveNor.CommandLineModel.CommandLine.ParameterExists(FenveNor.CommandLineModel.CommandLine.LANGUAGE))
        {
        String language = FenveNor.CommandLineModel.CommandLine.GetParameter(FenveNor.CommandLineModel.CommandLine.LANGUAGE);
        CultureInfo oldUICulture = Thread.CurrentThread.CurrentUICulture;
        CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;

        // The UI culture and the formatting culture take the same name, so a name such as "fr-FR"
        // changes both the strings and number formats. An invalid name makes the CultureInfo
        // constructor throw, and the catch puts both cultures back before reporting the error
        // through SRGeneral.
        try
          {
          Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
          Thread.CurrentThread.CurrentCulture = new CultureInfo(language);
          }
        catch (Exception)
          {
          Thread.CurrentThread.CurrentUICulture = oldUICulture;
          Thread.CurrentThread.CurrentCulture = oldCulture;
          MessageBox.Show(Strings.SRGeneral.BadLanaguage(language), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }

      // Both lookups go through Application.ProductName, so the assembly name and the prefix of
      // the embedded resource names have to match it.
      stringResources = new ResourceManager(Application.ProductName + ".Resources.Strings", Assembly.GetExecutingAssembly());
      assembly = System.Reflection.Assembly.Load(Application.ProductName);
      }

    /// <summary>
    /// Returns null for a null path, a missing resource or unreadable data. Before Initialise,
    /// assembly is null, and the exception that follows is caught and also gives null.
    /// </summary>
    public static Bitmap GetBitmap(String path)
      {
      if (path == null)
        return (null);

      Stream st;
      Bitmap bm = null;

      try
        {
        st = assembly.GetManifestResourceStream(Application.ProductName + "." + path);

        // A missing resource gives a null stream rather than an exception, so the bitmap stays
        // null.
        if (st != null)
          bm = (Bitmap)Bitmap.FromStream(st);
        }
      catch (Exception)
        {
        bm = null;
        }

      return (bm);
      }

    /// <summary>
    /// Uses the same name lookup and null handling as GetBitmap, but wraps the stream in a Cursor.
    /// </summary>
    public static Cursor GetCursor(String path)
      {
      if (path == null)
        return (null);

      Stream st;
      Cursor cr = null;

      try
        {
        st = assembly.GetManifestResourceStream(Application.ProductName + "." + path);

        if (st != null)
          cr = new Cursor(st);
        }
      catch (Exception)
        {
        cr = null;
        }

      return (cr);
      }

    /// <summary>
    /// Uses the same name lookup and null handling as GetBitmap, but builds an Icon from the
    /// stream.
    /// </summary>
    public static Icon GetIcon(String path)
      {
      if (path == null)
        return (null);

      Stream st;
      Icon ic = null;

      try
        {
        st = assembly.GetManifestResourceStream(Application.ProductName + "." + path);

        if (st != null)
          ic = new Icon(st);
        }
      catch (Exception)
        {
        ic = null;
        }

      return (ic);
      }
    }
  }
