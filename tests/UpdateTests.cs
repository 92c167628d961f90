/*
 * End-to-end tests of Form1 against a local update server. Each test gets a fresh temporary folder
 * holding a copy of the server files and an empty install folder. A Python server on a free port
 * serves that copy, the app's HashUpdateDir setting is pointed at it, and the install key is
 * cleared. A test calls Install when it needs an installed version, edits the server copy if
 * needed, then calls ShowsMessage, which opens the window and waits for the labelError text.
 * Dispose closes the window and removes the server and the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HashHdsLoader.Tests
{
    // Runs Form1 as Program.Main does, in a window under Xvfb, against the stand-ins of stubs/:
    // a copy of stubs/server served by Python's http.server, and an install in a registry of the tests' own.
    // All windows run on one thread, as Mono's WinForms posts every await's continuation to the first one.
    public class UpdateTests : IDisposable
    {
        const string KeyName = @"SOFTWARE\WOW6432Node\WizSoft\Hashavsheva";
        const string Refused = "הגרסה המותקנת אינה מתאימה לעדכון הקבצים. הקבצים לא יותקנו.";
        const string NotInstalled = "החיפוש אחר התיקיה שבה הותקנה התוכנה נכשל.";
        const string Failed = "התקנת הקבצים נכשלה";
        /// <summary>
        /// Every per-test file lives under this random folder, so Dispose removes all of them with
        /// one recursive delete.
        /// </summary>
        readonly string run = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string server, install;
        readonly Process http;
        /// <summary>
        /// Shared by all test instances and drained by the single UI thread, so windows from
        /// different tests run strictly one after another.
        /// </summary>
        static readonly BlockingCollection<Action> uiJobs = new BlockingCollection<Action>();
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        /// <summary>
        /// Assigned on the UI thread; the test thread reads it only after shown or closed is set.
        /// </summary>
        Form1 form;

        static UpdateTests()
        {
            // Set in the static constructor, before any registry access, so Mono keeps the tests'
            // registry in a fresh temporary folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // A background thread so it does not keep the test process alive after the last job.
            var ui = new Thread(() => { foreach (Action job in uiJobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public UpdateTests()
        {
            server = Path.Combine(run, "server");
            install = Path.Combine(run, "install");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(server);
            // The relative paths resolve against the working directory.
            foreach (string file in Directory.GetFiles("server"))
                File.Copy(file, Path.Combine(server, Path.GetFileName(file)));
            File.Copy("Wizpss.exe", Path.Combine(server, "Wizpss.exe"));
            // Port 0 lets the system pick a free port, and -u unbuffers the output so the startup
            // line can be read at once.
            http = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server 0 --bind 127.0.0.1 --directory {server}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string port = http.StandardOutput.ReadLine().Split(' ')[5];
            // The Settings class is found by name through reflection, and its Default instance is
            // cast to SettingsBase to use its string indexer.
            var settings = (SettingsBase)typeof(Form1).Assembly.GetType("HashHdsLoader.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["HashUpdateDir"] = "http://127.0.0.1:" + port;
            // Passing false skips the error when the key is absent, so every test starts with no
            // install.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }

        public void Dispose()
        {
            // Close must run on the UI thread. It is skipped when the window is already closed, as
            // after OK_closes_the_window.
            if (!closed.IsSet)
                form.Invoke(new Action(form.Close));
            // Waiting for Application.Run to return frees the UI thread before the next test
            // queues its window.
            closed.Wait();
            http.Kill();
            Directory.Delete(run, true);
        }

        void Install(string version)
        {
            using (RegistryKey rKey = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                rKey.SetValue("Project", Path.Combine(install, "Hashavsheva.prj"));
                rKey.SetValue("Version", version);
            }
        }

        // Starts the window and asserts the message that it shows within 30 seconds.
        void ShowsMessage(string expected)
        {
            var shown = new ManualResetEventSlim();
            uiJobs.Add(() =>
            {
                form = new Form1();
                // Load fires once the window exists, so form is set and Invoke can reach it.
                form.Load += (sender, e) => shown.Set();
                Application.Run(form);
                closed.Set();
            });
            Assert.True(shown.Wait(30000));
            string text = null;
            // Polls every 100 ms for up to 30 seconds. The label is read through Invoke on the UI
            // thread, and the last value read is asserted, so a failure shows the text actually
            // shown.
            for (DateTime until = DateTime.Now.AddSeconds(30); text != expected && DateTime.Now < until; Thread.Sleep(100))
                text = (string)form.Invoke(new Func<string>(() => form.Controls["labelError"].Text));
            Assert.Equal(expected, text);
        }

        [Fact]
        public void Copies_every_listed_file_into_the_install_folder()
        {
            Install("8.33.28 SP2.1 HE");
            ShowsMessage("הקבצים הותקנו בהצלחה");
            foreach (string name in new[] { "Invoice.hds", "Receipt.hds" })
                Assert.Equal(File.ReadAllText(Path.Combine(server, name)), File.ReadAllText(Path.Combine(install, name)));
        }

        [Theory]
        [InlineData("8.33.19 HE")]
        [InlineData("8.33.28 SP3.1 HE")]
        [InlineData("8.33.28 SP2.1 EN")]
        public void Refuses_an_installed_version_outside_the_range_or_of_another_language(string version)
        {
            Install(version);
            ShowsMessage(Refused);
            Assert.Empty(Directory.GetFiles(install));
        }

        [Fact]
        public void Reports_a_missing_install()
        {
            ShowsMessage(NotInstalled);
        }

        [Fact]
        public void Reports_a_missing_update_list()
        {
            Install("8.33.28 SP2.1 HE");
            File.Delete(Path.Combine(server, "Download.xml"));
            ShowsMessage("מידע על הגרסה לא התקבל");
        }

        [Fact]
        public void Copies_the_other_files_when_one_is_missing_on_the_server()
        {
            Install("8.33.28 SP2.1 HE");
            File.Delete(Path.Combine(server, "Receipt.hds"));
            ShowsMessage(Failed);
            // Receipt.hds fails, yet Invoice.hds is still copied, and nothing else lands in the
            // folder.
            Assert.Equal(new[] { Path.Combine(install, "Invoice.hds") }, Directory.GetFiles(install));
        }

        [Fact]
        public void Copies_no_file_outside_the_install_folder()
        {
            Install("8.33.28 SP2.1 HE");
            string list = Path.Combine(server, "Download.xml");
            // With "../", the listed name would resolve to the run folder, the install folder's
            // parent.
            File.WriteAllText(list, File.ReadAllText(list).Replace("Receipt.hds", "../Receipt.hds"));
            ShowsMessage(Failed);
            Assert.False(File.Exists(Path.Combine(run, "Receipt.hds")));
            Assert.True(File.Exists(Path.Combine(install, "Invoice.hds")));
        }

        [Fact]
        public void OK_closes_the_window()
        {
            ShowsMessage(NotInstalled);
            // The click runs on the UI thread, and closed is set once Application.Run returns.
            form.Invoke(new Action(((Button)form.Controls["buttonClose"]).PerformClick));
            Assert.True(closed.Wait(10000));
        }
    }
}
