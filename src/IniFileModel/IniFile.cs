#region Using directives
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using FenveNor;
using FenveNor.CommandLineModel;
using FenveNor.Strings;
#endregion

namespace FenveNor.IniFileModel {
  /// <summary>
  /// Read and write initialisation files.
  /// </summary>
  /// <remarks>
  /// This class provides strings, ints, longs and floats all as either read or write (Read... or Write...), but note
  /// that the "write" methods do not write to the file (which would be grossly inefficient), but to memory only.
  /// To write to the file use Write().
  /// <para>
  /// The read methods provide a return value from the file if the section and entry pair exist. If the entry
  /// does not exist, the default value is provided.
  /// </para>
  /// <para>
  /// The xml format is as follows:
  /// </para>
  /// <BLOCKQUOTE><CODE>
  /// &lt;section name="example section"><br />
  /// &lt;entry name="example entry">ABC DEF HIJ&lt;/entry><br />
  /// &lt;/section><br />
  /// </CODE></BLOCKQUOTE>
  /// </remarks>
  ///
  public class IniFile {
    // Valid
    private static bool initialised = false;
    // Dirty
    private static bool dirty = false;

    // Files are written to this encoding
    private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
    
    // Write the xml file version: initial version 1
    private static int writeVersion = 1;

    // path is the complete path of the ini file
    private static string path;
    // the product that uses this file
    private static string root;
    // the XmlDocument
    private static XmlDocument xmlDocument;
    
    // file version that we read: -1 == bad
    private static int readVersion;
    
    // default environment
    private static string environment = DEFAULT;

    /// <summary>
    /// An entry whose stored text is exactly two double-quote characters reads back as an empty
    /// string, and an empty write is stored as this marker. This lets an explicitly empty entry be
    /// told apart from a missing one, which returns the default.
    /// </summary>
    private const string EMPTY_STRING = "\"\"";
    /// <summary>
    /// Bad file version
    /// </summary>
    public const int BAD_VERSION = -1;
    /// <summary>
    /// Increment for future improvements
    /// </summary>
    public const int WRITE_VERSION = 1;

    // constant tags in the xml file
    /// <summary>
    /// File extension: ".xml"
    /// </summary>
    public const string FILE_EXTENSION = ".xml";
    /// <summary>
    /// default directory name: "default"
    /// </summary>
    public const string DEFAULT_DIR = "default";

    /// <summary>
    /// XML file structure: "section"
    /// </summary>
    public const string SECTION = "section";
    /// <summary>
    /// XML file structure: "name"
    /// </summary>
    public const string NAME = "name";
    /// <summary>
    /// XML file structure: "entry"
    /// </summary>
    public const string ENTRY = "entry";

    // constant sections
    public const string THIS_FILE = "thisFile";
    /// <summary>
    /// Section names, matched exactly against the name attribute of a section element.
    /// </summary>
    public const string STARTUP = "startup";
    public const string MAIN_FORM = "mainForm";
    public const string DEBUG = "debug";

    // constant entries;
    public const string MINIMISE_ON_STARTUP = "minimiseOnStartup";
    /// <summary>
    /// Entry names, matched exactly against the name attribute of an entry element within a
    /// section.
    /// </summary>
    public const string OPEN_EXPLORER_WINDOW_AFTER_DOWNLOAD =
        "openExplorerWindowAfterDownload";
    public const string LANGUAGE = "language";
    public const string COMMUNICATIONS = "communications";
    public const string SETTINGS = "settings";
    public const string SEARCH_INTERVAL = "searchInterval";
    public const string VERSION = "version";
    public const string USE_DEFAULT_LANGUAGE = "useDefaultLanguage";
    public const string PORT = "port";
    public const string USE_USB_INTERFACE = "useUsbInterface";

    /// <summary>
    /// Also the fallback environment, which becomes the last folder in the settings path when no
    /// /env switch is given.
    /// </summary>
    public const string DEFAULT = "default";
    public const string LANGUAGE_DEFAULT = "en-US";

    // Settings: common values
    public const string TRUE = "true";
    public const string FALSE = "false";
    public const string YES = "yes";
    public const string NO = "no";

    // Main form windows states
    public const string MINIMISED = "minimised";
    public const string NORMAL = "normal";
    public const string MAXIMISED = "maximised";

    /// <summary>
    /// These values match the command-line switch names in CommandLine.
    /// </summary>
    public const string CEL_24X = "cel-24x";
    public const string CEL_35X = "cel-35x";
    public const string CEL_63X = "cel-63x";
    public const string TUFF = "tuff";
    public const string APEX = "apex";

    public const string ACTIVE_IN_SEARCH = "activeInSearch";

    public const string OUTPUT_FORMAT = "outputFormat";

    /// <summary>
    /// What's the read and write file format?
    /// </summary>
    public static int ReadVersion {
      // Holds BAD_VERSION (-1) when the file has no readable version entry. It stays 0 before
      // Initialise runs.
      get {
        return readVersion;
      }
    }

    /// <summary>
    /// Read-only access to the environment
    /// </summary>
    public static string Environment {
      get {
        return environment;
      }
    }

    /// <summary>
    /// True if the ini file is dirty and needs saving to disk
    /// </summary>
    public static bool IsDirty {
      get {
        return dirty;
      }
    }

    /// <summary>
    /// Initialise the readVersion, path, root and xmlDocument by reading the file held in the
    /// user's application data folder for the current environment.
    /// </summary>
    public static void Initialise() {
      // Command-line switches must already have been processed. Otherwise the lookup returns null
      // and the default environment is used.
      environment = CommandLine.GetParameter(CommandLine.PARAM_ENV);
      // "/env:" with nothing after the colon gives an empty string, not null, so it is kept as the
      // environment name.
      if (environment == null)
        environment = DEFAULT;

      // Read sets every path and document field. If any step fails, initialised stays false, and
      // reads return defaults while Write does nothing.
      Read();
    }

    /// <summary>
    /// Read initialisation data
    /// </summary>
    private static void Read() {
      // set the file name from the application
      root = Application.ProductName;

      // build a suitable path
      path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
          + @"\" + Application.CompanyName;

      // does the path exist?
      if (!System.IO.Directory.Exists(path)) {
        // create the path
        try {
          // Each folder level is created on its own, so a failure can be reported against the
          // level that caused it. Giving up leaves the class uninitialised.
          System.IO.Directory.CreateDirectory(path);
        }
        catch (Exception exception) {
          MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
      }

      // build a suitable path
      path = path + @"\" + Application.ProductName;

      // does the path exist?
      if (!System.IO.Directory.Exists(path)) {
        // create the path
        try {
          System.IO.Directory.CreateDirectory(path);
        }
        catch (Exception exception) {
          MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
      }

      // build a suitable path
      path = path + @"\" + environment;

      // does the path exist?
      if (!System.IO.Directory.Exists(path)) {
        // create the path
        try {
          System.IO.Directory.CreateDirectory(path);
        }
        catch (Exception exception) {
          MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
      }

      // add the filename and extension
      path = path + @"\" + Application.ProductName + FILE_EXTENSION;

      // make sure the file exists
      if (!System.IO.File.Exists(path)) {
        // create whatsits?
        if (!WriteBasicIniFile()) {
          // The error has already been shown to the user. Without a file there is nothing to load.
          return;
        }
      }

      // use an xml document to read xml
      System.IO.StreamReader streamReader = null;
      try {
        // create a new xml document
        xmlDocument = new XmlDocument();

        // instantiate a stream reader so the encoding can be ensured
        streamReader =
          new System.IO.StreamReader(path, encoding);

        // use a text reader for loading
        XmlTextReader xmlTextReader = new
            XmlTextReader(streamReader);
        // do not resolve external entities
        xmlTextReader.XmlResolver = null;

        // load the document
        xmlDocument.Load(xmlTextReader);

        // clean up
        xmlTextReader.Close();
        streamReader.Close();
      }

      // exception
      catch (Exception exception) {
        // the reader is closed on failure too
        if (streamReader != null)
          streamReader.Close();
        // A document that failed to load has no root, so it is dropped: reads then give the
        // defaults and writes do nothing.
        xmlDocument = null;
        // display the exception
        MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      // we have initialised
      initialised = true;

      // read the file version
      readVersion = ReadInt(THIS_FILE, VERSION, BAD_VERSION);
      // ignore the write
      WriteInt(THIS_FILE, VERSION, writeVersion);

      // version problem?
      if (readVersion == BAD_VERSION) {
        // A missing or non-numeric version entry yields BAD_VERSION, and the file is then treated
        // as unusable.
        MessageBox.Show(SRGeneral.ErrorBadIniVersion, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        initialised = false;
        return;
      }
      // A file written by a later format is refused rather than read. Write then does nothing, so
      // such a file is never overwritten.
      if (readVersion > WRITE_VERSION) {
        MessageBox.Show(SRGeneral.ErrorLaterIniVersion, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        initialised = false;
      }
    }

    /// <summary>
    /// Write the memory version to the file
    /// </summary>
    /// <returns></returns>
    public static bool Write() {
      // do nothing if the write failed or we haven't been initialised
      if (!initialised)
        return true;

      // do nothing if not dirty
      if (!dirty)
        return true;

      // The document is written to a new file first, so a failed save leaves the old file as it
      // was.
      string newPath = path + ".new";

      // write the document
      System.IO.StreamWriter streamWriter = null;
      try {
        // instantiate a stream writer so the encoding can be ensured
        streamWriter =
          new System.IO.StreamWriter(newPath, false, encoding);

        // write the document
        xmlDocument.Save(streamWriter);

        // close the writer
        streamWriter.Close();
      }

      // exception
      catch (Exception exception) {
        // the writer is closed on failure too
        if (streamWriter != null)
          streamWriter.Close();
        // present the exception
        MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Dirty stays set, so a later call tries the save again.
        return false;
      }

      // kill the physical file and put the new one in its place
      try {
        if (System.IO.File.Exists(path))
          System.IO.File.Delete(path);
        System.IO.File.Move(newPath, path);
      }
      catch (Exception exception) {
        MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }

      // memory no longer dirty
      dirty = false;

      // Returns true when there is nothing to save. False means only that an error was shown.
      return true;
    }

    /// <summary>
    /// Create the ini file from the default held in the executable's resources
    /// </summary>
    private static bool WriteBasicIniFile() {
      // use the main executable name to get the assembly
      string executable = Application.ProductName;

      // The resource name is ProductName + ".IniFileModel.DefaultIniFile.xml". This assumes
      // ProductName equals both the assembly name and the root namespace. A missing resource gives
      // a null stream, which the handler reports.
      try {
        // search for the executable assembly
        Assembly assembly = Assembly.Load(executable);

        // get a stream for the assembly file
        Stream stream = assembly.GetManifestResourceStream(executable + ".IniFileModel.DefaultIniFile.xml");

        // an XML document for loading
        XmlDocument xmlDocument = new XmlDocument();

        // instantiate an xml text reader
        XmlTextReader xmlTextReader = new XmlTextReader(stream);
        // do not resolve external entities
        xmlTextReader.XmlResolver = null;

        // load the document
        xmlDocument.Load(xmlTextReader);

        // instantiate a writer so the encoding can be ensured; the file is created only once the
        // default has loaded
        XmlTextWriter xmlTextWriter = new XmlTextWriter(path, encoding);

        // write the document
        xmlDocument.Save(xmlTextWriter);

        // close the reader and writer
        xmlTextReader.Close();
        xmlTextWriter.Close();
        stream.Close();
      }

      // exception
      catch (Exception exception) {
        MessageBox.Show(exception.Message, executable, MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }

      // On success the new file holds the default content and is read back in Read.
      return true;
    }

    /// <summary>
    /// Read a string for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="defaultValue">Value returned if none specified</param>
    /// <returns>The section/entry value</returns>
    public static string ReadString(string section, string entry,
        string defaultValue) {
      // failed initialisation?
      if (!initialised) return defaultValue;

      // no document
      if (xmlDocument == null) return defaultValue;

      // get the root node
      XmlElement root = xmlDocument.DocumentElement;

      // get a node at the supplied xpath
      XmlNode xmlNode = root.SelectSingleNode(GetSectionPath(section)
          + @"/" + GetEntryPath(entry));

      // Only the first matching entry in the first matching section is returned. Duplicates
      // further down are ignored.
      if (xmlNode != null) {
        // return an empty string?
        if (xmlNode.InnerText == EMPTY_STRING) return string.Empty;

        // The text is returned untrimmed, so surrounding whitespace in the file is part of the
        // value.
        return xmlNode.InnerText;
      }

      // return the default if the xml node search failed
      return defaultValue;
    }

    /// <summary>
    /// Write a section/entry pair
    /// </summary>
    /// <remarks>
    /// If the section does not exist already, then add a new one. If the entry does not exist already,
    /// then add a new one.
    /// </remarks>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="newValue">Value of that entry</param>
    public static void WriteString(string section, string entry,
        string newValue) {
      // do nothing if no document
      if (xmlDocument == null) return;

      // get the root node
      XmlElement root = xmlDocument.DocumentElement;

      // get a node at the section location
      XmlNode sectionNode = root.SelectSingleNode(GetSectionPath(section));

      // exists?
      if (sectionNode == null) {
        // add a new section element
        XmlElement newSection = xmlDocument.CreateElement(SECTION);
        // named with the section name
        XmlAttribute name = xmlDocument.CreateAttribute(NAME);
        // New sections and entries are appended at the end of their parent, so the file keeps its
        // existing order.
        name.Value = section;
        newSection.Attributes.Append(name);

        // add the new element in place of the node!
        sectionNode = root.AppendChild(newSection);
      }

      // get a node at the entry location relative to the section that we have just located or added
      XmlNode entryNode = sectionNode.SelectSingleNode(GetEntryPath(entry));

      // exists?
      if (entryNode == null) {
        // add a new entry element
        XmlElement newEntry = xmlDocument.CreateElement(ENTRY);
        // named with the entry name
        XmlAttribute name = xmlDocument.CreateAttribute(NAME);
        name.Value = entry;
        newEntry.Attributes.Append(name);

        // add the new element in place of the node!
        entryNode = sectionNode.AppendChild(newEntry);
      }

      // make an empty string exception
      if (newValue.Length == 0) {
        entryNode.InnerText = EMPTY_STRING;
      } else {
        entryNode.InnerText = newValue;
      }

      // memory is now dirty
      dirty = true;
    }

    /// <summary>
    /// Read an int for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="defaultValue">Value returned if none specified</param>
    /// <returns>The section/entry value</returns>
    public static int ReadInt(string section, string entry, int defaultValue) {
      try {
        // The default goes through as a string, so a missing entry still converts. Conversion uses
        // the current culture. Non-numeric or overflowing text falls back to the default, for
        // example "abc" or "3000000000" for an int.
        return Convert.ToInt32(ReadString(section, entry, Convert.ToString(defaultValue)));
      }
      // default value if error
      catch (Exception) {
        return defaultValue;
      }
    }

    /// <summary>
    /// Write an int for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="newValue">Int value of that entry</param>
    public static void WriteInt(string section, string entry, int newValue) {
      // Stored with the current culture, matching how ReadInt parses it.
      WriteString(section, entry, Convert.ToString(newValue));
    }

    /// <summary>
    /// Read a long for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="defaultValue">Value returned if none specified</param>
    /// <returns>The section/entry value</returns>
    public static long ReadLong(string section, string entry, long defaultValue) {
      try {
        // Same rule as ReadInt, with a 64-bit range.
        return Convert.ToInt64(ReadString(section, entry, Convert.ToString(defaultValue)));
      }
      // default value if error
      catch (Exception) {
        return defaultValue;
      }
    }

    /// <summary>
    /// Write an long for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="newValue">Long value of that entry</param>
    public static void WriteLong(string section, string entry, long newValue) {
      WriteString(section, entry, Convert.ToString(newValue));
    }

    /// <summary>
    /// Read a bool for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <returns>The section/entry value</returns>
    public static bool ReadBool(string section, string entry, bool defaultValue) {
      // get the value as a string
      string value = ReadString(section, entry, string.Empty);

      // Both a missing entry and an entry stored as the empty marker give the default.
      if (value == string.Empty)
        return defaultValue;

      // Only the exact lowercase text "true" is true. "True", "yes" and "1" read as false.
      if (value == TRUE)
        return true;

      return false;
    }

    /// <summary>
    /// Write a bool for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="newValue">Bool value of that entry</param>
    public static void WriteBool(string section, string entry, bool newValue) {
      // write it as a string
      if (newValue)
        WriteString(section, entry, TRUE);
      else
        WriteString(section, entry, FALSE);
    }

    /// <summary>
    /// Read a double for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="defaultValue">Value returned if none specified</param>
    /// <returns>The section/entry value</returns>
    public static double ReadDouble(string section, string entry,
        double defaultValue) {
      try {
        // Written and parsed with the current culture. A file saved as "1,5" under a comma-decimal
        // culture fails to parse under a dot-decimal culture and returns the default.
        return Convert.ToDouble(ReadString(section, entry, Convert.ToString(defaultValue)));
      }
      // default value if error
      catch (Exception) {
        return defaultValue;
      }
    }

    /// <summary>
    /// Write a double for a section/entry pair
    /// </summary>
    /// <param name="section">Section name</param>
    /// <param name="entry">Entry name within that section</param>
    /// <param name="newValue">Double value of that entry</param>
    public static void WriteDouble(string section, string entry,
        double newValue) {
      WriteString(section, entry, Convert.ToString(newValue));
    }

    /// <summary>
    /// Test to see if a section exists
    /// </summary>
    /// <param name="section">Section name</param>
    /// <returns>True if the section exists</returns>
    public static bool TestForSection(string section) {
      // failed initialisation?
      if (!initialised) return false;

      // no document
      if (xmlDocument == null) return false;

      // get the root node
      XmlElement root = xmlDocument.DocumentElement;

      // get a node at the section location
      XmlNode sectionNode = root.SelectSingleNode(GetSectionPath(section));

      // Returns false when the class is uninitialised, even if the file has the section.
      return sectionNode != null;
    }

    /// <summary>
    /// Delete a named section
    /// </summary>
    /// <param name="section">Section name</param>
    /// <returns>True if succesful, false if navigation failed</returns>
    public static bool DeleteSection(string section) {
      // failed initialisation?
      if (!initialised) return false;

      // no document
      if (xmlDocument == null) return false;

      // get the root node
      XmlElement root = xmlDocument.DocumentElement;

      // get a node at the section location
      XmlNode sectionNode = root.SelectSingleNode(GetSectionPath(section));

      // Only the first section with that name is removed, and the document is then dirty.
      if (sectionNode != null) {
        root.RemoveChild(sectionNode);
        dirty = true;
      }

      // Returns true whether or not the section existed.
      return true;
    }

    /// <summary>
    /// Navigate to a section
    /// </summary>
    /// <param name="section">The section name</param>
    private static string GetSectionPath(string section) {
      // The name is placed inside double quotes in XPath. A name containing a double quote makes
      // the expression invalid, and SelectSingleNode throws. Example: "startup" gives
      // section[@name="startup"].
      return @"section[@name=""" + section + @"""]";
    }

    /// <summary>
    /// Navigate to an entry
    /// </summary>
    /// <param name="entry">The entry name</param>
    private static string GetEntryPath(string entry) {
      // Relative to a section node. For example, "port" gives entry[@name="port"].
      return @"entry[@name=""" + entry + @"""]";
    }
  }
}
