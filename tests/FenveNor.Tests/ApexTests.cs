/*
 * Runs the program against a simulated Apex pump on a link in the per-process test folder, and
 * checks the CSV files it writes, named by serial number and sample start. Each test writes its
 * own settings environment, starts the simulator and the program, then waits on the texts the
 * status panel recorded. The drive's loss and return are driven by hiding and restoring the
 * simulator's data file.
 */
using System.IO;
using System.Linq;
using FenveNor.IniFileModel;
using FenveNor.Strings;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// The Apex pump on a serial port, through the simulated pump.
    /// </summary>
    public class ApexTests
    {
        private static readonly string Link = Path.Combine(ProgramRun.Root, "ttyApex");

        /// <summary>
        /// There are three blocks, with dates in day/month/year order as the expected file names
        /// show. The two Normal blocks on one day become one sample and the TWA block another, so
        /// three blocks give two files.
        /// </summary>
        private const string Pump = "serial = 7654321\nmodel = 511\n"
            + "N 1 01/06/24 09:00:00 01:00:00 01:00:00 2.00 20.0 E0\n"
            + "N 2 01/06/24 10:30:00 00:30:00 00:30:00 2.00 26.0 E1\n"
            + "T 1 02/06/24 08:00:00 02:00:00 02:00:00 1.50 18.5 E0\n";

        private static ProgramRun Start(string environment)
        {
            // The settings are triples of section, entry and value. They turn the CEL-24X search
            // off and give the Apex the link as a serial port, not USB.
            ProgramRun.WriteSettings(environment, "apex", "activeInSearch", "true", "apex", "useUsbInterface", "false", "apex", "port", Link,
                "cel-24x", "activeInSearch", "false", "startup", "openExplorerWindowAfterDownload", "false");
            return new ProgramRun("/env:" + environment);
        }

        [Fact]
        public void PumpIsDownloadedToADriveThatGoesWithThePumpAndComesBack()
        {
            using (Simulator pump = new Simulator("apex-sim.py", Link, Pump))
            using (ProgramRun run = Start("apex"))
            {
                run.WaitForStatus(SRGeneral.DriveCreated("Apex", @"C:\"));
                run.AssertShownInOrder(SRGeneral.InstrumentDetected("Apex"), SRGeneral.DownloadBlockXOfY(3, 3), SRGeneral.DownloadComplete(3));

                Assert.Equal(new[] { "7654321_2024-06-01_09-00-00.csv", "7654321_2024-06-02_08-00-00.csv" }, ProgramRun.DriveFiles());
                string[] first = File.ReadAllLines(Path.Combine(ProgramRun.Drive, "7654321_2024-06-01_09-00-00.csv"));
                // Traced from the two Normal blocks: 01:00:00 plus 00:30:00 gives 01:30:00, and
                // the second block starts at 10:30:00, so the sample ends at 11:00:00. The volume
                // is 2.00 × 90 min = 180.0, and the time-weighted temperature is (20.0 × 60 + 26.0
                // × 30) / 90 = 22.0.
                Assert.Equal(new[] { "<ApexData>", "\"Version\",\"109-04\"", "<SampleData>", "\"Type\",\"Normal\"", "\"StartTime\",\"2024-06-01 09:00:00\"",
                    "\"EndTime\",\"2024-06-01 11:00:00\"", "\"Duration\",\"01:30:00\"", "\"PumpOnDuration\",\"01:30:00\"", "\"FlowRate\",\"2.00\"",
                    "\"Volume\",\"180.0\"", "\"AverageTemperature\",\"22.0\"", "<Event1>" }, first.Take(12));
                Assert.Contains("\"Error\",\"Temporary blockage\"", first);
                string[] last = File.ReadAllLines(Path.Combine(ProgramRun.Drive, "7654321_2024-06-02_08-00-00.csv"));
                // The TWA block runs 120 min at 1.50, so its volume is also 180.0.
                Assert.Contains("\"Type\",\"TWA\"", last);
                Assert.Contains("\"Volume\",\"180.0\"", last);

                run.AssertDriveGoesAndComesBack(
                    () => File.Move(pump.DataFile, pump.DataFile + ".away"),
                    () => File.Move(pump.DataFile + ".away", pump.DataFile),
                    SRGeneral.DriveCreated("Apex", @"C:\"));
                // Downloading again rewrites the same two names, so the count stays two.
                Assert.Equal(2, ProgramRun.DriveFiles().Length);
            }
        }

        [Fact]
        public void EmptyPumpIsReportedEmpty()
        {
            using (new Simulator("apex-sim.py", Link, "serial = 7654321\nmodel = 510\n"))
            using (ProgramRun run = Start("apexempty"))
            {
                run.WaitForStatus(SRGeneral.InstrumentEmpty("Apex"));
                Assert.False(Directory.Exists(ProgramRun.Drive));
            }
        }

        [Fact]
        public void SampleFileThatCannotBeWrittenFailsTheDownload()
        {
            // The program starts before the simulator, so the status hook is in place before any
            // download can begin.
            using (ProgramRun run = Start("apexunwritable"))
            {
                run.BlockFileWhenShown(SRGeneral.DownloadBlockXOfY(3, 3), "7654321_2024-06-01_09-00-00.csv");
                using (new Simulator("apex-sim.py", Link, Pump))
                {
                    run.WaitForStatus(SRGeneral.UnresolvedError);
                    Assert.False(Directory.Exists(ProgramRun.Drive));
                }
            }
        }

        [Fact]
        public void BlockNumbersAreTriedWithTwoAndThreeDigits()
        {
            using (new Simulator("apex-sim.py", Link, "digits = 3\n" + Pump))
            using (ProgramRun run = Start("apexdigits"))
            {
                // This waits up to 30 s rather than the default 20 s.
                run.WaitForStatus(SRGeneral.DriveCreated("Apex", @"C:\"), 30000);
                Assert.Equal(2, ProgramRun.DriveFiles().Length);
            }
        }

        [Fact]
        public void OptionTabPortAndSearchTakeEffectAndAreSaved()
        {
            // A named port must be one the system lists, so the pump is put on a USB serial device.
            using (new Simulator("apex-sim.py", "/dev/ttyUSB7", Pump))
            {
                // No apex entries are written, so the search, interface and port read back below
                // are set by the Options dialog.
                ProgramRun.WriteSettings("apexoptions", "cel-24x", "activeInSearch", "false", "startup", "openExplorerWindowAfterDownload", "false");
                using (ProgramRun run = new ProgramRun("/env:apexoptions"))
                {
                    // Page 0 of the Options tabs is the Apex page.
                    run.ChangeOptions(0, apex =>
                    {
                        ProgramRun.SearchBox(apex).Checked = true;
                        ProgramRun.PortList(apex).SelectedItem = "/dev/ttyUSB7";
                    });
                    run.WaitForStatus(SRGeneral.DriveCreated("Apex", @"C:\"));
                    Assert.True(IniFile.ReadBool("apex", "activeInSearch", false));
                    Assert.False(IniFile.ReadBool("apex", "useUsbInterface", true));
                    Assert.Equal("/dev/ttyUSB7", IniFile.ReadString("apex", "port", null));
                }
            }
        }
    }
}
