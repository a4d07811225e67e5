/*
 * Runs the program against a simulated CEL-35X on a serial-port link and checks the CSV files it
 * writes, named by serial number and run start. Each test starts the simulator, then the program,
 * and waits for a status text. The cases cover a full download with the drive going and coming
 * back, an empty meter, meters without peak counts, the 352 variant's C-weighted values, and the
 * Options page choosing the USB interface.
 */
using System.IO;
using FenveNor.IniFileModel;
using FenveNor.Strings;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// The CEL-35X on a serial port, through the simulated meter.
    /// </summary>
    public class Cel35xTests
    {
        private static readonly string Link = Path.Combine(ProgramRun.Root, "ttyCel35");

        /// <summary>
        /// There are two runs. The first has three profile rows and a 135dB peak-count line; the
        /// second has two rows and no sample count.
        /// </summary>
        private const string Meter = "Serial = 2345678\nVariant = 350\n"
            + "[run]\nStart = 2024-07-01 10:00:00\nDuration = 00:03:00\nRange Offset = 40.0\nSample Count = 180\nLAeq = 85.2\nLAFmax = 99.1\n135dB = 2\n"
            + "Profile = 100.0 84.0 80.0 102.0\nProfile = 101.0 86.0 82.0 103.0\nProfile = 99.0 85.0 81.0 101.0\n"
            + "[run]\nStart = 2024-07-01 14:00:00\nDuration = 00:02:00\nRange Offset = 40.0\nLAeq = 91.7\n"
            + "Profile = 110.0 90.0 88.0 112.0\nProfile = 111.0 92.0 89.0 113.0\n";

        private static ProgramRun Start(string environment)
        {
            ProgramRun.WriteSettings(environment, "cel-35x", "activeInSearch", "true", "cel-35x", "useUsbInterface", "false", "cel-35x", "port", Link,
                "cel-24x", "activeInSearch", "false", "startup", "openExplorerWindowAfterDownload", "false");
            return new ProgramRun("/env:" + environment);
        }

        [Fact]
        public void MeterIsDownloadedToADriveThatGoesWithTheMeterAndComesBack()
        {
            using (Simulator meter = new Simulator("cel35x-sim.py", Link, Meter))
            using (ProgramRun run = Start("cel35x"))
            {
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-35X", @"C:\"));
                // The two runs come in six blocks, and the final status counts runs, not blocks.
                run.AssertShownInOrder(SRGeneral.InstrumentDetected("CEL-35X"), SRGeneral.DownloadBlockXOfY(6, 6), SRGeneral.DownloadComplete(2));

                Assert.Equal(new[] { "2345678_2024-07-01_10-00-00.csv", "2345678_2024-07-01_14-00-00.csv" }, ProgramRun.DriveFiles());
                string[] first = File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2345678_2024-07-01_10-00-00.csv"));
                Assert.Contains("<Run>", first);
                Assert.Contains("\"Duration\",\"00:03:00\"", first);
                Assert.Contains("\"LAeq\",\"85.2\"", first);
                Assert.Contains("\"LAFmax\",\"99.1\"", first);
                Assert.Contains("<Peak Count>", first);
                // The second run's file is checked only for its own LAeq, so values cannot leak
                // between runs.
                Assert.Contains("\"LAeq\",\"91.7\"", File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2345678_2024-07-01_14-00-00.csv")));

                run.AssertDriveGoesAndComesBack(
                    () => File.Move(meter.DataFile, meter.DataFile + ".away"),
                    () => File.Move(meter.DataFile + ".away", meter.DataFile),
                    SRGeneral.DriveCreated("CEL-35X", @"C:\"));
                // Downloading again rewrites the same two names, so the count stays two.
                Assert.Equal(2, ProgramRun.DriveFiles().Length);
            }
        }

        [Fact]
        public void EmptyMeterIsReportedEmpty()
        {
            // A meter that gives only its serial number, with no variant or runs, is reported
            // empty and gets no drive folder.
            using (new Simulator("cel35x-sim.py", Link, "Serial = 2345678\n"))
            using (ProgramRun run = Start("cel35xempty"))
            {
                run.WaitForStatus(SRGeneral.InstrumentEmpty("CEL-35X"));
                Assert.False(Directory.Exists(ProgramRun.Drive));
            }
        }

        /// <summary>
        /// A meter that keeps no peak counts, and one whose second peak-count block never comes.
        /// </summary>
        [Theory]
        [InlineData("no", 0)]
        [InlineData("1", 15)]
        public void MeterWithoutPeakCountsStillGivesItsRuns(string peakCounts, int moreRuns)
        {
            // The option line goes ahead of the meter data. Each extra run has only a start time,
            // with minutes 00 to 14 for 15 runs, so every file name stays distinct.
            string meter = "Peak Counts = " + peakCounts + "\n" + Meter;
            for (int i = 0; i < moreRuns; i++)
                meter += "[run]\nStart = 2024-07-02 10:" + i.ToString("00") + ":00\n";
            using (new Simulator("cel35x-sim.py", Link, meter))
            using (ProgramRun run = Start("cel35xnopeaks"))
            {
                // This waits 40 s rather than the default, since the larger case has 17 runs.
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-35X", @"C:\"), 40000);
                // "no" gives 2 + 0 = 2 files and "1" gives 2 + 15 = 17.
                Assert.Equal(2 + moreRuns, ProgramRun.DriveFiles().Length);
                Assert.DoesNotContain("<Peak Count>", File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2345678_2024-07-01_10-00-00.csv")));
            }
        }

        [Fact]
        public void PlusMeterGivesLCeqAndItsDose()
        {
            // Variant 352 adds LCeq, its dose and an underrange duration after the first run's
            // LAeq; only the first two are checked in the file.
            using (new Simulator("cel35x-sim.py", Link, Meter.Replace("Variant = 350", "Variant = 352").Replace("LAeq = 85.2", "LAeq = 85.2\nLCeq = 88.0\nLCeq Dose = 12.5\nUnderrange Duration = 00:01:00")))
            using (ProgramRun run = Start("cel35xplus"))
            {
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-35X", @"C:\"));
                string[] first = File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2345678_2024-07-01_10-00-00.csv"));
                Assert.Contains("\"LCeq\",\"88.0\"", first);
                Assert.Contains("\"LCeq Dose\",\"12.5\"", first);
            }
        }

        [Fact]
        public void OptionTabUsbAndSearchTakeEffectAndAreSaved()
        {
            // The USB interface is the first system serial port with USB in its name.
            using (new Simulator("cel35x-sim.py", "/dev/ttyUSB7", Meter))
            {
                // USB starts off with a plain serial port, so a true value read back for it must
                // come from the dialog.
                ProgramRun.WriteSettings("cel35xoptions", "cel-35x", "useUsbInterface", "false", "cel-35x", "port", "/dev/ttyS0",
                    "cel-24x", "activeInSearch", "false", "startup", "openExplorerWindowAfterDownload", "false");
                using (ProgramRun run = new ProgramRun("/env:cel35xoptions"))
                {
                    // Page 3 is the CEL-35X page. Choosing list entry 0 must switch the USB
                    // interface on, as the settings read back below show.
                    run.ChangeOptions(3, cel35x =>
                    {
                        ProgramRun.SearchBox(cel35x).Checked = true;
                        ProgramRun.PortList(cel35x).SelectedIndex = 0;
                    });
                    run.WaitForStatus(SRGeneral.DriveCreated("CEL-35X", @"C:\"));
                    Assert.True(IniFile.ReadBool("cel-35x", "activeInSearch", false));
                    Assert.True(IniFile.ReadBool("cel-35x", "useUsbInterface", false));
                }
            }
        }
    }
}
