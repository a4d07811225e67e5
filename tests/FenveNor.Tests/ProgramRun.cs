using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenveNor.ControlModel;
using FenveNor.OptionsFormModel;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// The program started as its Main starts it, on its own thread, with settings, the drive
    /// links ("C:") and the simulators kept in one folder for the test run.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "fenvenor-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Repository = FindRepository();
        /// <summary>
        /// The drive the program maps: a link named "C:" in its current folder.
        /// </summary>
        public static readonly string Drive = Path.Combine(Root, "work", "C:");

        public readonly MainForm Form;
        private readonly Thread thread;
        private readonly List<string> statusTexts = new List<string>();
        private readonly Control status;

        static ProgramRun()
        {
            Directory.CreateDirectory(Path.Combine(Root, "work"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.CurrentDirectory = Path.Combine(Root, "work");
            // A bare X server has no window manager to minimise windows and no notification area:
            // start Debian's openbox and trayer for the run.
            foreach (string program in new[] { "openbox", "trayer" })
            {
                Process desktop = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false });
                AppDomain.CurrentDomain.ProcessExit += (s, e) => desktop.Kill();
            }
            Thread.Sleep(1000);
        }

        public ProgramRun(params string[] args)
        {
            FieldInfo instance = typeof(MainForm).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            instance.SetValue(null, null);
            thread = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(WaitFor(() => instance.GetValue(null) is MainForm f && f.IsHandleCreated && f.Visible && f.ContextMenuStrip.Items[0].Owner != null, 20000), "the main window did not show");
            Form = MainForm.Instance;
            Assert.True(WaitFor(() => OnUi(() => Panels.SelectedPanel != null), 20000), "the main window did not load");
            status = OnUi(() => Panels.SelectedPanel.Controls[0].Controls["text"]);
            OnUi(() => status.TextChanged += (s, e) => { lock (statusTexts) statusTexts.Add(status.Text); });
        }

        public static string SettingsFile(string environment)
        {
            return Path.Combine(Root, "config", "FenveNor", "FenveNor", environment, "FenveNor.xml");
        }

        /// <summary>
        /// Writes the settings file of an environment: section name, entry name, value, ...
        /// </summary>
        public static void WriteSettings(string environment, params string[] entries)
        {
            string xml = "<FenveNor><section name=\"thisFile\"><entry name=\"version\">1</entry></section>";
            for (int i = 0; i < entries.Length; i += 3)
                xml += "<section name=\"" + entries[i] + "\"><entry name=\"" + entries[i + 1] + "\">" + entries[i + 2] + "</entry></section>";
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile(environment)));
            File.WriteAllText(SettingsFile(environment), xml + "</FenveNor>");
        }

        public T OnUi<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public void OnUi(Action action)
        {
            Form.Invoke(action);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public PanelManager Panels { get { return Field<PanelManager>("panels"); } }

        public string Title { get { return OnUi(() => Field<Label>("titleText").Text); } }

        public string Status { get { return OnUi(() => status.Text); } }

        /// <summary>
        /// Every text the status panel has shown, in order.
        /// </summary>
        public string[] StatusTexts { get { lock (statusTexts) return statusTexts.ToArray(); } }

        public void WaitForStatus(string text, int timeout = 20000)
        {
            Assert.True(WaitFor(() => StatusTexts.Contains(text), timeout), "no status \"" + text + "\" in: " + string.Join(" | ", StatusTexts));
        }

        /// <summary>
        /// The status panel showed these texts, in this order (others may come between).
        /// </summary>
        public void AssertShownInOrder(params string[] texts)
        {
            string[] shown = StatusTexts;
            int next = 0;
            foreach (string text in shown)
                if (next < texts.Length && text == texts[next])
                    next++;
            Assert.True(next == texts.Length, "\"" + string.Join("\", \"", texts) + "\" not shown in order in: " + string.Join(" | ", shown));
        }

        public static string[] DriveFiles()
        {
            return Directory.GetFiles(Drive).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        /// <summary>
        /// The instrument goes away: three missed polls remove the drive. It comes back: it is
        /// downloaded to a drive again.
        /// </summary>
        public void AssertDriveGoesAndComesBack(Action away, Action back, string driveCreated)
        {
            away();
            Assert.True(WaitFor(() => !Directory.Exists(Drive), 10000), "the drive stayed");
            lock (statusTexts) statusTexts.Clear();
            back();
            WaitForStatus(driveCreated);
        }

        /// <summary>
        /// Clicks an item of the window's context menu as a user does: the menu opens first.
        /// </summary>
        public void ClickMenu(string name)
        {
            OnUi(() =>
            {
                ContextMenuStrip menu = Form.ContextMenuStrip;
                menu.Show(Form, 10, 10);
                menu.Items[name].PerformClick();
                menu.Close();
            });
        }

        /// <summary>
        /// Clicks a menu item that opens a dialog, and returns the dialog once it shows.
        /// </summary>
        public T OpenDialog<T>(string menuItem) where T : Form
        {
            Form.BeginInvoke(new Action(() =>
            {
                Form.ContextMenuStrip.Show(Form, 10, 10);
                Form.ContextMenuStrip.Items[menuItem].PerformClick();
            }));
            T dialog = null;
            Assert.True(WaitFor(() => (dialog = OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) != null, 10000), menuItem + " opened no dialog");
            return dialog;
        }

        /// <summary>
        /// Waits for a message box, closes it and returns its text.
        /// </summary>
        public static string DismissMessageBox()
        {
            Form box = null;
            Assert.True(WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null, 20000), "no message box");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke(new Action(box.Close));
            return text;
        }

        /// <summary>
        /// Opens Options..., changes the page of one instrument and presses OK.
        /// </summary>
        public void ChangeOptions(int page, Action<TabPage> change)
        {
            OptionsForm options = OpenDialog<OptionsForm>("optionsMenuItem");
            OnUi(() =>
            {
                change(options.Controls.OfType<TabControl>().Single().TabPages[page]);
                ((Button)options.Controls["ok"]).PerformClick();
            });
        }

        public static CheckBox SearchBox(TabPage page)
        {
            return (CheckBox)page.Controls.Find("activeInSearch", true)[0];
        }

        public static ComboBox PortList(TabPage page)
        {
            return (ComboBox)page.Controls.Find("ports", true)[0];
        }

        /// <summary>
        /// Makes a file of a download impossible to write: when the status shows the text, a
        /// folder of the file's name is put in the drive folder that the download fills.
        /// </summary>
        public void BlockFileWhenShown(string text, string fileName)
        {
            FieldInfo folder = typeof(MainForm).Assembly.GetType("FenveNor.VirtualDriveModel.VirtualDrive").GetField("virtualFolder", BindingFlags.NonPublic | BindingFlags.Static);
            OnUi(() => status.TextChanged += (s, e) =>
            {
                if (status.Text == text)
                    Directory.CreateDirectory(Path.Combine((string)folder.GetValue(null), fileName));
            });
        }

        public static bool WaitFor(Func<bool> condition, int timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Waits for the program to end, after the test closed it.
        /// </summary>
        public void WaitForExit()
        {
            Assert.True(thread.Join(30000), "the program did not end");
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                Form.BeginInvoke(new Action(Form.Close));
                thread.Join(30000);
            }
        }

        private static string FindRepository()
        {
            string folder = Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location);
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
