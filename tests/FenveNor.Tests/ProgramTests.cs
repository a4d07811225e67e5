/*
 * Drives the running program end to end through ProgramRun, and each test gives it its own /env:
 * value, whose settings file SettingsFile names. Work on the window happens inside OnUi calls, and
 * private members are reached by name through Field. Clicks are raised by reflection or through
 * ClickMenu. Changes that happen later are polled with WaitFor under a time limit instead of being
 * asserted at once. Tests about saved settings delete the environment's file first, end the
 * program with WaitForExit, and then read the file's text. Where start-up raises a message box,
 * the start runs on its own thread so the test thread can answer the box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenveNor.ClientAreaButtonModel;
using FenveNor.HelpModel.AboutModel;
using FenveNor.IniFileModel;
using FenveNor.InstrumentModel;
using FenveNor.OptionsFormModel;
using FenveNor.Strings;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// The program's start, its window, menu and dialogs.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// OnClick is protected on Control, so reflection is used to raise the Click event directly
        /// with no mouse input; callers wrap it in OnUi so it runs on the window's thread.
        /// </summary>
        private static void Click(Control button)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void StartShowsTheWindowAtTheBottomRightWaitingWithAnAnimatedTrayIcon()
        {
            using (ProgramRun run = new ProgramRun("/env:start"))
            {
                Rectangle screen = run.OnUi(() => Screen.GetWorkingArea(run.Form));
                // The working area's width and height equal the window's right and bottom edges
                // only when the area starts at 0,0, so this check holds for a working area at the
                // screen origin.
                Assert.Equal(new Point(screen.Width, screen.Height), run.OnUi(() => new Point(run.Form.Right, run.Form.Bottom)));
                Assert.Equal(SRGeneral.HumanFriendlyApplicationName, run.Title);
                Assert.Equal(SRGeneral.Waiting, run.Status);
                // The selected panel's first control holds a PictureBox named icon, and a non-null
                // image means the waiting picture was set.
                Assert.NotNull(run.OnUi(() => ((PictureBox)run.Panels.SelectedPanel.Controls[0].Controls["icon"]).Image));
                Assert.NotNull(run.OnUi(() => run.Field<Panel>("borderInnerPanel").BackgroundImage));
                Assert.True(run.OnUi(() => run.Field<ClientAreaCloseButton>("clientAreaCloseButton").Visible && run.Field<ClientAreaMinButton>("clientAreaMinimiseButton").Visible));

                NotifyIcon tray = run.Field<NotifyIcon>("notifyIcon");
                Icon first = run.OnUi(() => tray.Icon);
                // Icon is compared by reference, so a new Icon object set within two seconds
                // counts as the animation moving on.
                Assert.True(ProgramRun.WaitFor(() => run.OnUi(() => tray.Icon) != first, 2000), "the tray icon does not animate");
            }
        }

        [Fact]
        public void ButtonUncoveredInPartIsPaintedAsWhenUncoveredWhole()
        {
            using (ProgramRun run = new ProgramRun("/env:paint"))
            {
                Assert.True(run.OnUi(() =>
                {
                    ClientAreaCloseButton button = run.Field<ClientAreaCloseButton>("clientAreaCloseButton");
                    // The top-left quarter, e.g. 20×10 pixels for a 40×20 button; only these
                    // pixels are compared below.
                    Rectangle corner = new Rectangle(0, 0, button.Width / 2, button.Height / 2);
                    Bitmap whole = new Bitmap(button.Width, button.Height), part = new Bitmap(button.Width, button.Height);
                    foreach (Bitmap bitmap in new[] { whole, part })
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            // The same button is painted twice: once clipped to its whole client
                            // rectangle and once to the corner only, as when part of it is
                            // uncovered.
                            Rectangle clip = bitmap == whole ? button.ClientRectangle : corner;
                            graphics.SetClip(clip);
                            // Invoking OnPaint with a PaintEventArgs whose ClipRectangle is the
                            // clip lets the test choose what the button is told to repaint,
                            // without a real paint message.
                            typeof(ClientAreaButton).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { new PaintEventArgs(graphics, clip) });
                        }
                    // Outside the corner the part bitmap was clipped away and stays blank, so only
                    // the corner can be compared.
                    for (int x = 0; x < corner.Width; x++)
                        for (int y = 0; y < corner.Height; y++)
                            if (whole.GetPixel(x, y) != part.GetPixel(x, y))
                                return false;
                    return true;
                }), "the uncovered corner is painted otherwise than the whole button");
            }
        }

        [Fact]
        public void EnvironmentKeepsItsOwnSettingsAndLanguageSetsTheCulture()
        {
            // Deleting first makes the File.Exists check prove that this run wrote the file.
            File.Delete(ProgramRun.SettingsFile("alpha"));
            using (ProgramRun run = new ProgramRun("/env:alpha", "/language:fr-FR"))
            {
                Assert.True(File.Exists(ProgramRun.SettingsFile("alpha")));
                // Read in the window's own message loop: an Invoke runs in the caller's culture.
                string cultures = null;
                run.OnUi(() =>
                {
                    // A one-millisecond WinForms timer raises Tick on the thread running the
                    // window's message loop, so the culture read there is the program's own.
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1 };
                    timer.Tick += (s, e) => { timer.Stop(); cultures = CultureInfo.CurrentCulture.Name + " " + CultureInfo.CurrentUICulture.Name; };
                    timer.Start();
                });
                // cultures is set on the UI thread and polled here for up to five seconds.
                Assert.True(ProgramRun.WaitFor(() => cultures != null, 5000));
                // Both the formatting culture and the UI culture must follow /language.
                Assert.Equal("fr-FR fr-FR", cultures);
            }
        }

        [Fact]
        public void BadLanguageIsReportedAndTheProgramGoesOn()
        {
            ProgramRun run = null;
            // The constructor runs on a second thread because the bad language raises a message
            // box that holds up start-up; this thread answers it and checks its text.
            Thread start = new Thread(() => run = new ProgramRun("/env:badlanguage", "/language:qq-QQ"));
            start.Start();
            Assert.Equal(SRGeneral.BadLanaguage("qq-QQ"), ProgramRun.DismissMessageBox());
            // run is only assigned once the constructor returns after the box is dismissed, so
            // Join must finish before run is used.
            Assert.True(start.Join(30000));
            using (run)
            {
                Assert.Equal(SRGeneral.Waiting, run.Status);
            }
        }

        [Fact]
        public void FirstStartWritesTheDefaultSettingsFile()
        {
            File.Delete(ProgramRun.SettingsFile("first"));
            using (new ProgramRun("/env:first"))
            {
                string written = File.ReadAllText(ProgramRun.SettingsFile("first"));
                // Version 1 in the thisFile section is the same entry the settings tests replace
                // to provoke version errors.
                Assert.Contains("<section name=\"thisFile\"><entry name=\"version\">1</entry></section>", written);
            }
        }

        [Fact]
        public void MinimiseButtonHidesToTheTrayAndOpenRestores()
        {
            using (ProgramRun run = new ProgramRun("/env:tray"))
            {
                NotifyIcon tray = run.Field<NotifyIcon>("notifyIcon");
                run.OnUi(() => Click(run.Field<ClientAreaMinButton>("clientAreaMinimiseButton")));
                // The third argument is the failure message, built from window state and
                // visibility, so a timeout shows the state reached.
                Assert.True(ProgramRun.WaitFor(() => run.OnUi(() => !run.Form.Visible && tray.Visible), 3000), run.OnUi(() => run.Form.WindowState + " " + run.Form.Visible + " " + tray.Visible));

                // Restoring from the tray menu must bring the window back to Normal and hide the
                // tray icon.
                run.ClickMenu("openMainFormMenuOption");
                Assert.True(ProgramRun.WaitFor(() => run.OnUi(() => run.Form.Visible && run.Form.WindowState == FormWindowState.Normal && !tray.Visible), 3000), run.OnUi(() => run.Form.WindowState + " " + run.Form.Visible + " " + tray.Visible));
            }
        }

        [Fact]
        public void MenuSettingsFlipAreSavedOnExitAndReadBack()
        {
            File.Delete(ProgramRun.SettingsFile("menu"));
            using (ProgramRun run = new ProgramRun("/env:menu"))
            {
                // The file was deleted, so both settings start from defaults; one click leaving
                // openExplorerWindowAfterDownload false shows its default is true.
                run.ClickMenu("minimiseOnStartupMenuItem");
                run.ClickMenu("openExplorerWindowAfterDownloadMenuItem");
                Assert.False(run.Form.OpenExplorerWindowAfterDownload);
                // The file is read only after exit and WaitForExit, the point at which the flipped
                // values are expected to be saved.
                run.ClickMenu("exitMenuItem");
                run.WaitForExit();
            }
            string saved = File.ReadAllText(ProgramRun.SettingsFile("menu"));
            Assert.Contains("<entry name=\"minimiseOnStartup\">true</entry>", saved);
            Assert.Contains("<entry name=\"openExplorerWindowAfterDownload\">false</entry>", saved);

            using (ProgramRun run = new ProgramRun("/env:menu"))
            {
                Stopwatch shown = Stopwatch.StartNew();
                // With minimiseOnStartup saved as true, the second run must end up minimised and
                // hidden.
                Assert.True(ProgramRun.WaitFor(() => run.OnUi(() => run.Form.WindowState == FormWindowState.Minimized && !run.Form.Visible), 5000));
                // The range requires the minimise to come after at least half a second but within
                // five.
                Assert.InRange(shown.ElapsedMilliseconds, 500, 5000);
                Assert.False(run.Form.OpenExplorerWindowAfterDownload);
                Assert.True(run.OnUi(() =>
                {
                    // Shown and closed within one UI call; the check reads the Checked marks that
                    // the read-back settings put on the two items.
                    run.Form.ContextMenuStrip.Show(run.Form, 10, 10);
                    bool states = ((ToolStripMenuItem)run.Form.ContextMenuStrip.Items["minimiseOnStartupMenuItem"]).Checked
                        && !((ToolStripMenuItem)run.Form.ContextMenuStrip.Items["openExplorerWindowAfterDownloadMenuItem"]).Checked;
                    run.Form.ContextMenuStrip.Close();
                    return states;
                }));

                // Exit from the tray: the tray icon goes with the window.
                run.ClickMenu("exitMenuItem");
                run.WaitForExit();
                Assert.False(run.Field<NotifyIcon>("notifyIcon").Visible);
            }
        }

        [Fact]
        public void CloseButtonClosesAndSaves()
        {
            File.Delete(ProgramRun.SettingsFile("close"));
            using (ProgramRun run = new ProgramRun("/env:close"))
            {
                run.ClickMenu("openExplorerWindowAfterDownloadMenuItem");
                run.OnUi(() => Click(run.Field<ClientAreaCloseButton>("clientAreaCloseButton")));
                run.WaitForExit();
            }
            // The flipped value in the file shows the close button saves just as the exit menu
            // item does.
            Assert.Contains("<entry name=\"openExplorerWindowAfterDownload\">false</entry>", File.ReadAllText(ProgramRun.SettingsFile("close")));
        }

        [Fact]
        public void AboutShowsApplicationPartNumberAndVersion()
        {
            using (ProgramRun run = new ProgramRun("/env:about"))
            {
                AboutForm about = run.OpenDialog<AboutForm>("aboutFenveNorMenuItem");
                // Each row of the dialog's single ListView is joined as name=value from the item
                // text and its second column.
                string[] rows = run.OnUi(() => about.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Select(item => item.Text + "=" + item.SubItems[1].Text).ToArray());
                // Closed before the assertion, so a failing comparison does not leave the dialog
                // open.
                run.OnUi(() => about.Close());
                Assert.Equal(new[] { "Application=FenveNor", "Part number=131109A", "Version=131.109-04" }, rows);
            }
        }

        [Fact]
        public void OptionsShowATabPerInstrumentAndOkStoresWhatCancelLeaves()
        {
            File.Delete(ProgramRun.SettingsFile("options"));
            using (ProgramRun run = new ProgramRun("/env:options"))
            {
                OptionsForm options = run.OpenDialog<OptionsForm>("optionsMenuItem");
                TabControl tabs = run.OnUi(() => options.Controls.OfType<TabControl>().Single());
                Assert.Equal(new[] { "Apex", "TUFF", "CEL-24X", "CEL-35X", "CEL-63X" }, run.OnUi(() => tabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray()));
                // For each tab, 1 if its first control is an InstrumentOptionTab, then the number
                // of controls named activeInSearch inside it, so "1111111111" means all five tabs
                // have the instrument view and exactly one search box.
                Assert.Equal("1111111111", run.OnUi(() => string.Concat(tabs.TabPages.Cast<TabPage>().Select(page => (page.Controls[0] is InstrumentOptionTab ? "1" : "0") + page.Controls.Find("activeInSearch", true).Length))));
                // Tabs 0 and 3, Apex and CEL-35X, must list USB first among their ports.
                Assert.Equal(new[] { "USB", "USB" }, run.OnUi(() => new[] { 0, 3 }.Select(i => (string)ProgramRun.PortList(tabs.TabPages[i]).Items[0]).ToArray()));

                run.OnUi(() =>
                {
                    // Tab 1 is TUFF; checking its box and pressing OK must store true under the
                    // tuff section, which is polled until it appears.
                    ProgramRun.SearchBox(tabs.TabPages[1]).Checked = true;
                    ((Button)options.Controls["ok"]).PerformClick();
                });
                Assert.True(ProgramRun.WaitFor(() => IniFile.ReadBool("tuff", "activeInSearch", false), 5000));

                options = run.OpenDialog<OptionsForm>("optionsMenuItem");
                tabs = run.OnUi(() => options.Controls.OfType<TabControl>().Single());
                // The reopened dialog shows the stored true; unchecking and cancelling must leave
                // the stored value true.
                Assert.True(run.OnUi(() => ProgramRun.SearchBox(tabs.TabPages[1]).Checked));
                run.OnUi(() => ProgramRun.SearchBox(tabs.TabPages[1]).Checked = false);
                run.OnUi(() => ((Button)options.Controls["cancel"]).PerformClick());
                Assert.True(ProgramRun.WaitFor(() => !options.Visible, 5000));
                Assert.True(IniFile.ReadBool("tuff", "activeInSearch", false));
            }
        }

        [Fact]
        public void SecondCopyExits()
        {
            using (ProgramRun run = new ProgramRun("/env:single"))
            {
                // The second copy uses the same /env: value and is started under mono without the
                // shell so its exit code can be read; it must exit with 0 while the first window
                // stays visible.
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" /env:single") { UseShellExecute = false };
                using (Process second = Process.Start(start))
                {
                    Assert.True(second.WaitForExit(20000), "the second copy did not exit");
                    Assert.Equal(0, second.ExitCode);
                }
                Assert.True(run.OnUi(() => run.Form.Visible));
            }
        }
    }
}
