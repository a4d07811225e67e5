using System;
using System.IO;
using FenveNor.IniFileModel;
using FenveNor.Strings;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// The CEL-24X on USB HID, through the HID stand-in and the simulated unit.
    /// </summary>
    public class Cel24xTests : IDisposable
    {
        private static readonly string Link = Path.Combine(ProgramRun.Root, "cel24x");

        /// <summary>
        /// This is one run starting at 09:30:00 with a 60 s interval. Its profile rows are numbered
        /// 0 to 2, and the third follows '&amp;' on the second row's line.
        /// </summary>
        private const string Unit = "serial = 2400123\nmodel = CEL-246\nbegin run\n"
            + "\"Start\",\"2024-05-14 09:30:00\"\n\"Interval (s)\",\"60\"\n\"LAeq\",\"54.3\"\n"
            + "<Profile \"Time\",\"LAeq\">\n\"0\",52.1\n\"1\",53.6&\"2\",55.0\n<End>\nend run\n";

        public Cel24xTests()
        {
            Environment.SetEnvironmentVariable("WINSTUB_HID", Link + ":1771:0F14");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINSTUB_HID", null);
        }

        /// <summary>
        /// Search defaults to "true". The options test passes "false" so that only the dialog turns
        /// it on.
        /// </summary>
        private static ProgramRun Start(string environment, string search = "true")
        {
            ProgramRun.WriteSettings(environment, "cel-24x", "activeInSearch", search, "startup", "openExplorerWindowAfterDownload", "false");
            return new ProgramRun("/env:" + environment);
        }

        [Fact]
        public void UnitIsDownloadedToADriveThatGoesWithTheUnitAndComesBack()
        {
            using (Simulator unit = new Simulator("cel24x-sim.py", Link, Unit))
            using (ProgramRun run = Start("cel24x"))
            {
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-246", @"C:\"));
                run.AssertShownInOrder(SRGeneral.InstrumentDetected("CEL-246"), SRGeneral.DownloadRunXOfY(1, 1), SRGeneral.DownloadComplete(1));

                Assert.Equal(new[] { "2400123_2024-05-14_09-30-00.csv" }, ProgramRun.DriveFiles());
                // Each row number becomes a time, start plus number × 60 s, so rows 0, 1 and 2
                // give 09:30:00, 09:31:00 and 09:32:00. The row after '&' gets a line of its own.
                Assert.Equal(new[] { "\"Start\",\"2024-05-14 09:30:00\"", "\"Interval (s)\",\"60\"", "\"LAeq\",\"54.3\"", "<Profile \"Time\",\"LAeq\">",
                    "\"2024-05-14 09:30:00\",52.1", "\"2024-05-14 09:31:00\",53.6", "\"2024-05-14 09:32:00\",55.0", "<End>" },
                    File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2400123_2024-05-14_09-30-00.csv")));

                // Here the unit goes away by stopping the simulator, not by moving its data file.
                run.AssertDriveGoesAndComesBack(() => unit.Stop(), () => unit.Start(), SRGeneral.DriveCreated("CEL-246", @"C:\"));
            }
        }

        [Fact]
        public void FullDownloadAfterAnInterruptedOneHoldsOnlyItsOwnRuns()
        {
            string secondRun = "begin run\n\"Start\",\"2024-05-15 14:05:30\"\n<End>\nend run\n";
            // The second run's end marker is lengthened by 44 dashes, and the awaited status shows
            // that this makes the first download fail.
            using (Simulator unit = new Simulator("cel24x-sim.py", Link, Unit + secondRun.Replace("<End>", "<End" + new string('-', 44) + ">")))
            using (ProgramRun run = Start("cel24xinterrupted"))
            {
                run.WaitForStatus(SRGeneral.UnableToDownloadInstrument("CEL-246"));
                unit.Stop();
                // The unit comes back with intact data. The drive must then hold exactly its two
                // runs, with nothing left from the failed attempt.
                File.WriteAllText(unit.DataFile, Unit + secondRun);
                unit.Start();
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-246", @"C:\"));
                Assert.Equal(new[] { "2400123_2024-05-14_09-30-00.csv", "2400123_2024-05-15_14-05-30.csv" }, ProgramRun.DriveFiles());
            }
        }

        [Fact]
        public void FieldsWithoutSpeechMarksAreReadAsTheyStand()
        {
            string unit = "serial = 2400123\nmodel = CEL-246\nbegin run\n\"Start\",\"2024-05-14 09:30:00\"\n\"Interval (s)\",60\n"
                + "<Profile \"Time\",\"LAeq\">\n10,52.1\n<End>\nend run\n";
            using (new Simulator("cel24x-sim.py", Link, unit))
            using (ProgramRun run = Start("cel24xunquoted"))
            {
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-246", @"C:\"));
                // Unquoted row number 10 × unquoted interval 60 s = 600 s after 09:30:00, so the
                // row is stamped 09:40:00.
                Assert.Contains("\"2024-05-14 09:40:00\",52.1", File.ReadAllLines(Path.Combine(ProgramRun.Drive, "2400123_2024-05-14_09-30-00.csv")));
            }
        }

        [Fact]
        public void RepliesWithAWrongSumFailTheDownload()
        {
            // The extra first line sets a simulator option for the GETNEXTLINE replies. The
            // download must then fail and leave no drive folder.
            using (new Simulator("cel24x-sim.py", Link, "bad sum = GETNEXTLINE\n" + Unit))
            using (ProgramRun run = Start("cel24xbadsum"))
            {
                run.WaitForStatus(SRGeneral.UnableToDownloadInstrument("CEL-246"));
                Assert.False(Directory.Exists(ProgramRun.Drive));
            }
        }

        [Fact]
        public void RunFileThatCannotBeWrittenFailsTheDownload()
        {
            // The program starts before the simulator, so the hook that blocks the run file is in
            // place before the download begins.
            using (ProgramRun run = Start("cel24xunwritable"))
            {
                run.BlockFileWhenShown(SRGeneral.DownloadRunXOfY(1, 1), "2400123_2024-05-14_09-30-00.csv");
                using (new Simulator("cel24x-sim.py", Link, Unit))
                {
                    run.WaitForStatus(SRGeneral.UnresolvedError);
                    Assert.False(Directory.Exists(ProgramRun.Drive));
                }
            }
        }

        [Fact]
        public void UnitWithoutRunsIsReportedEmpty()
        {
            using (new Simulator("cel24x-sim.py", Link, "serial = 2400999\nmodel = CEL-242\n"))
            using (ProgramRun run = Start("cel24xempty"))
            {
                // The status names the model the unit reports, here CEL-242.
                run.WaitForStatus(SRGeneral.InstrumentEmpty("CEL-242"));
                Assert.False(Directory.Exists(ProgramRun.Drive));
            }
        }

        [Fact]
        public void OptionTabSearchTakesEffectAndIsSaved()
        {
            using (new Simulator("cel24x-sim.py", Link, Unit))
            using (ProgramRun run = Start("cel24xoptions", "false"))
            {
                // Page 2 of the Options tabs is the CEL-24X page. Checking its search box must
                // start the download and be saved.
                run.ChangeOptions(2, cel24x => ProgramRun.SearchBox(cel24x).Checked = true);
                run.WaitForStatus(SRGeneral.DriveCreated("CEL-246", @"C:\"));
                Assert.True(IniFile.ReadBool("cel-24x", "activeInSearch", false));
            }
        }
    }
}
