/*
 * Checks CommandLine parsing and IniFile's read, write, delete and error rules against real
 * settings files. IniFile reads the file of the environment named on the command line, so every
 * read goes through Initialise. Initialise sets /env: first and runs IniFile.Initialise on a
 * thread, so the test thread can answer any message box it raises. Round trips write values, call
 * Write, and initialise again to read them back.
 */
using System.IO;
using System.Threading;
using FenveNor.CommandLineModel;
using FenveNor.IniFileModel;
using FenveNor.Strings;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// Command line parsing and the settings file's rules.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void CommandLineTakesTheValueAfterTheFirstColonAndTheLastOccurrence()
        {
            // The later /env:second wins over /env:test; /apex and /language: give empty values;
            // plain has no slash and the bare / has no name, so neither counts; /port:COM1:9600
            // splits at the first colon only.
            CommandLine.Process(new[] { "/env:test", "/apex", "/language:", "plain", "/", "/port:COM1:9600", "/env:second" });
            Assert.Equal("second", CommandLine.GetParameter("env"));
            Assert.Equal("", CommandLine.GetParameter("apex"));
            Assert.Equal("", CommandLine.GetParameter("language"));
            Assert.Equal("COM1:9600", CommandLine.GetParameter("port"));
            Assert.False(CommandLine.ParameterExists("plain"));
            Assert.False(CommandLine.ParameterExists(""));

            // Processing null drops the parameters from the call before.
            CommandLine.Process(null);
            Assert.False(CommandLine.ParameterExists("env"));
        }

        /// <summary>
        /// Reads the settings of an environment; returns the message it reported, if asked for.
        /// </summary>
        private static string Initialise(string environment, bool reports = false)
        {
            CommandLine.Process(new[] { "/env:" + environment });
            Thread initialise = new Thread(IniFile.Initialise);
            initialise.Start();
            // The message box is dismissed before the Join, since initialisation waits on it.
            string message = reports ? ProgramRun.DismissMessageBox() : null;
            Assert.True(initialise.Join(10000));
            return message;
        }

        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            File.Delete(ProgramRun.SettingsFile("rules"));
            Initialise("rules");
            IniFile.WriteString("test", "empty", "");
            IniFile.WriteInt("test", "number", 42);
            IniFile.WriteString("test", "text", "abc");
            IniFile.WriteString("test", "capital", "True");
            IniFile.WriteBool("test", "flag", true);
            Assert.True(IniFile.Write());

            Initialise("rules");
            Assert.Equal(1, IniFile.ReadVersion);
            // A stored empty string comes back as it is, while a missing entry gives the default.
            Assert.Equal("", IniFile.ReadString("test", "empty", "default"));
            Assert.Equal("default", IniFile.ReadString("test", "missing", "default"));
            Assert.Equal(42, IniFile.ReadInt("test", "number", 0));
            // The text "abc" is not a number, so the default 7 is returned.
            Assert.Equal(7, IniFile.ReadInt("test", "text", 7));
            // A stored True reads as false even against a default of true, while the empty entry
            // gives back its default of true.
            Assert.False(IniFile.ReadBool("test", "capital", true));
            Assert.True(IniFile.ReadBool("test", "flag", false));
            Assert.True(IniFile.ReadBool("test", "empty", true));

            Assert.True(IniFile.Write());
            // Deleting the section is written out too, and after re-reading the section is gone.
            Assert.True(IniFile.DeleteSection("test"));
            Assert.True(IniFile.Write());
            Initialise("rules");
            Assert.False(IniFile.TestForSection("test"));
        }

        [Theory]
        [InlineData("<entry name=\"version\">one</entry>")]
        [InlineData("<entry name=\"version\">2</entry>")]
        public void BadOrLaterVersionIsReportedAndTheFileIsLeftAlone(string version)
        {
            string file = ProgramRun.SettingsFile("version");
            ProgramRun.WriteSettings("version");
            // The version entry is replaced and a test section with flag true is added before the
            // closing root tag.
            string content = File.ReadAllText(file).Replace("<entry name=\"version\">1</entry>", version).Replace("</FenveNor>", "<section name=\"test\"><entry name=\"flag\">true</entry></section></FenveNor>");
            File.WriteAllText(file, content);

            // Version 2 is later than supported, while "one" is not a version at all; each gives
            // its own message.
            Assert.Equal(version.Contains(">2<") ? SRGeneral.ErrorLaterIniVersion : SRGeneral.ErrorBadIniVersion, Initialise("version", true));
            // The added flag reads as the default false, so nothing from the rejected file is
            // taken in.
            Assert.False(IniFile.ReadBool("test", "flag", false));
            IniFile.WriteBool("test", "flag", false);
            Assert.True(IniFile.Write());
            // Write reports success, yet the file keeps exactly the text the test put there.
            Assert.Equal(content, File.ReadAllText(file));
        }

        [Fact]
        public void MalformedFileIsReportedAndWritesGoNowhere()
        {
            ProgramRun.WriteSettings("malformed", "test", "flag", "true");
            string file = ProgramRun.SettingsFile("malformed");
            // Removing the closing root tag leaves the XML unreadable.
            File.WriteAllText(file, File.ReadAllText(file).Replace("</FenveNor>", ""));

            Assert.NotEmpty(Initialise("malformed", true));
            IniFile.WriteBool("test", "flag", false);
            // The written false is not seen: the read returns the default true.
            Assert.True(IniFile.ReadBool("test", "flag", true));
        }
    }
}
