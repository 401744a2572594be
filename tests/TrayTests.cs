/*
 * Tests the tray form under xUnit by seeding the files and settings a service would leave,
 * building the form, and pumping its message loop until a condition holds or a deadline passes.
 * The constructor clears the suite's shared state and writes polling settings before each test.
 * Private members of the form, such as its icon, timers and menu items, are read by reflection.
 * Dispose stops polling before closing the form, because a poll still running would touch controls
 * the close disposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using com.bratanix;
using Xunit;
using Tray = iUpdateLogin.iUpdateLogin;

namespace tests
{
    /// <summary>The tray's jobs, with its form built and pumped under Xvfb.</summary>
    public class TrayTests : IDisposable
    {
        /// <summary>
        /// Set only by Start, so Dispose closes the form only when a test created one.
        /// </summary>
        private Tray tray;

        public TrayTests()
        {
            Suite.Clean();
            // Name and value pairs under the iUpdateLogin section: the 200 ms period is read back
            // as the timer interval in the first test, and the Notifications cap of 2 is the count
            // the notification test waits for.
            Suite.Settings("iUpdateLogin", "PollingPeriod", "200", "Notifications", "2", "TimeBetweenNotifications", "0", "BaloonTime", "100");
        }

        public void Dispose()
        {
            if (tray != null)
            {
                Quiesce();
                tray.Close();
                tray.Dispose();
            }
        }

        /// <summary>
        /// Stops the polling timer and lets a poll under way end: the poll, on its own thread,
        /// still uses the icon and menus that closing the form takes away.
        /// </summary>
        private void Quiesce()
        {
            Field<System.Windows.Forms.Timer>("t1").Enabled = false;
            // A fixed wait rather than a join: a poll still running must end within half a second,
            // or it may outlive the form.
            Thread.Sleep(500);
        }

        private static T Field<T>(object o, string name)
        {
            // The field is looked up on the Tray type with non-public instance flags, whatever o's
            // runtime type. A null object yields default(T) instead of throwing. An unknown name
            // makes GetField return null, so GetValue throws.
            return o == null ? default(T) : (T)typeof(Tray).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private T Field<T>(string name)
        {
            return Field<T>(tray, name);
        }

        /// <summary>
        /// The form's timers tick only while DoEvents runs on this thread, so waiting is done by
        /// pumping in 20 ms steps. The condition is checked once more after the deadline, so one
        /// met on the last step still counts. Pump(() =&gt; false, 1) is just a one-second pump.
        /// </summary>
        private static bool Pump(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>
        /// Each file's index becomes its InitialIdx, which Downloaded matches to the temp names
        /// 0.tmp, 1.tmp and so on. For example, Offer("demo", "2.0", "one.txt", "two.dat") gives
        /// two entries with indexes 0 and 1. The fixed UTC date is what the install test expects as
        /// the copy's last write time.
        /// </summary>
        private static ResponseObject Offer(string program, string version, params string[] files)
        {
            ResponseObject ro = new ResponseObject();
            ro.BaseUrl = "http://" + Suite.HOST;
            ro.Program = program;
            ro.Version = version;
            for (int i = 0; i < files.Length; i++)
            {
                ResponseFileData rfd = new ResponseFileData();
                rfd.Url = ro.BaseUrl + "/data/" + files[i];
                rfd.LocalName = files[i];
                rfd.InitialIdx = i;
                rfd.Date = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                ro.Data.Add(rfd);
            }
            return ro;
        }

        /// <summary>
        /// Items are written as a List&lt;T&gt;, the same shape the first test reads back from
        /// TheList.xml.
        /// </summary>
        private static void Write<T>(string name, params T[] items)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(iUpdateLib.FilesDir, name)))
                new XmlSerializer(typeof(List<T>)).Serialize(sw, items.ToList());
        }

        private void Start()
        {
            tray = new Tray();
            tray.Show();
        }

        private ToolStripMenuItem Menu(string name)
        {
            return Field<ToolStripMenuItem>(name);
        }

        /// <summary>
        /// Builds a finished download: demo 1.0 is registered, 2.0 is offered with two files, and
        /// their temp copies sit in the "demo 2.0" folder. Dest applies only to the first file. The
        /// query state is saved as Downloaded and the offer is recorded as completed before the
        /// tray starts, so its first polls find it. Returns the download folder.
        /// </summary>
        private string Downloaded(string dest)
        {
            Suite.Register("demo", "1.0", "X");
            ResponseObject ro = Offer("demo", "2.0", "one.txt", "two.dat");
            ro.Data[0].Dest = dest;
            string dir = Path.Combine(iUpdateLib.DownloadDir, "demo 2.0");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "0.tmp"), "first");
            File.WriteAllText(Path.Combine(dir, "1.tmp"), "second");
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            ro.SetState(lqr, QueryState.Downloaded);
            iUpdateLib.SaveListOfQueryResults(lqr);
            iUpdateMain.AddToCompleted(ro.BaseUrl, iUpdateLib.FilesDir, ro);
            Start();
            // One install entry plus the completion balloon shows that the tray picked up the
            // download.
            Assert.True(Pump(() => Menu("idu").DropDownItems.Count == 1 && Field<NotifyIcon>("ico").BalloonTipText.StartsWith("Download(s) complete:")));
            return dir;
        }

        [Fact]
        public void StartsHiddenWithItsIconAndClearsTheSavedList()
        {
            Suite.Register("demo", "1.0", "X");
            NotificationObject no = new NotificationObject();
            no.ro = Offer("demo", "2.0");
            no.BrowserOpen = true;
            no.Notifications = 2;
            Write("TheList.xml", no);

            Start();
            Assert.True(Pump(() => !tray.Visible && Field<NotifyIcon>("ico").Visible));
            Assert.Equal(200, Field<System.Windows.Forms.Timer>("t1").Interval);
            // Every poll saves the list again.
            string list = Path.Combine(iUpdateLib.FilesDir, "TheList.xml");
            File.Delete(list);
            Assert.True(Pump(() => File.Exists(list)));
            // The seeded BrowserOpen value of true is cleared, both in memory and in the file the
            // poll writes.
            Assert.False(tray.TheList["demo"].BrowserOpen);
            NotificationObject saved = Suite.Read<List<NotificationObject>>(list).Single();
            Assert.False(saved.BrowserOpen);
        }

        [Fact]
        public void NewVersionsAreNotifiedAndOpenABrowser()
        {
            Suite.Register("demo", "1.0", "X");
            Suite.Register("other", "1.0", "X");
            // Both offers go into one file, so a single poll must list two versions.
            Write("new1.xml", Offer("demo", "2.0"), Offer("other", "3.0"));
            Start();
            NotifyIcon ico = Field<NotifyIcon>("ico");
            Assert.True(Pump(() => Menu("snv").DropDownItems.Count == 2 && ico.BalloonTipText.StartsWith("New version(s):")));
            Assert.Contains("demo 2.0", ico.BalloonTipText);
            Assert.Contains("other 3.0", ico.BalloonTipText);
            // At most Notifications (2) times.
            Assert.True(Pump(() => tray.TheList["demo"].Notifications == 2));
            // 600 ms spans three polling periods, so the count staying at 2 shows the cap holds.
            Thread.Sleep(600);
            Pump(() => false, 1);
            Assert.Equal(2, tray.TheList["demo"].Notifications);

            ToolStripItem item = Menu("snv").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "demo 2.0");
            item.PerformClick();
            Assert.True(Pump(() => Application.OpenForms.OfType<iUpdateLogin.Browser>().Any()));
            iUpdateLogin.Browser browser = Application.OpenForms.OfType<iUpdateLogin.Browser>().Single();
            Assert.Equal("demo 2.0", browser.Text);
            Assert.True(tray.TheList["demo"].BrowserOpen);
            // A second click while that version's browser is open must not open another.
            item.PerformClick();
            Pump(() => false, 1);
            Assert.Single(Application.OpenForms.OfType<iUpdateLogin.Browser>());
            browser.Close();
            Assert.True(Pump(() => !tray.TheList["demo"].BrowserOpen));

            // Clicking the balloon opens one for each new version.
            typeof(Tray).GetMethod("ico_BalloonTipClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { null, EventArgs.Empty });
            Assert.True(Pump(() => Application.OpenForms.OfType<iUpdateLogin.Browser>().Count() == 2));
            // ToList takes a snapshot because closing forms changes Application.OpenForms during
            // the loop.
            foreach (Form f in Application.OpenForms.OfType<iUpdateLogin.Browser>().ToList())
                f.Close();
        }

        [Fact]
        public void ANewFileStillBeingWrittenIsReadOnALaterPoll()
        {
            Suite.Register("demo", "1.0", "X");
            Write("new1.xml", Offer("demo", "2.0"));
            string news = Path.Combine(iUpdateLib.FilesDir, "new1.xml"), list = Path.Combine(iUpdateLib.FilesDir, "TheList.xml");
            // The FileShare.None handle keeps the tray from reading the file. Two saves of the
            // list show at least one poll ran while it was locked, and the file is still there.
            // Once the handle is released, a later poll reads the file and deletes it.
            using (new FileStream(news, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                Start();
                Assert.True(Pump(() => File.Exists(list)));
                File.Delete(list);
                Assert.True(Pump(() => File.Exists(list)));
                Assert.True(File.Exists(news));
            }
            Assert.True(Pump(() => Menu("snv").DropDownItems.Count == 1));
            Assert.False(File.Exists(news));
        }
        [Fact]
        public void CompletedDownloadsAreOfferedForInstallation()
        {
            // With an empty Dest, neither file has an explicit destination.
            Downloaded("");
            // The balloon puts each version on its own line after the heading, separated by CRLF.
            Assert.Contains("Download(s) complete:\r\ndemo 2.0", Field<NotifyIcon>("ico").BalloonTipText);
            Assert.Equal("demo 2.0", Menu("idu").DropDownItems[0].Text);
            Assert.Equal("demo 2.0", Menu("frd").DropDownItems[0].Text);
            Assert.True(Menu("idu").Enabled && Menu("frd").Enabled);
        }

        [Fact]
        public void InstallCopiesTheFilesRunsExecAndIsDoneOnceRegistered()
        {
            string dest = Path.Combine(Suite.TempDir, "dest");
            if (Directory.Exists(dest))
                Directory.Delete(dest, true);
            string ran = Path.Combine(Suite.TempDir, "ran");
            File.Delete(ran);
            // The script only writes a marker file, so its existence proves Exec ran. chmod makes
            // it runnable by /bin/sh.
            string script = Suite.Temp("setup.sh", "#!/bin/sh\necho done > " + ran + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            string dir = Downloaded(dest);
            // Exec is added to the in-memory entry after the tray has loaded it, which is the
            // object the install reads.
            tray.TheList["demo"].ro.Exec.Add(script);

            Menu("idu").DropDownItems[0].PerformClick();
            Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "one.txt")));
            // The file keeps the offer's date. The expected DateTime has no kind, and Equal
            // compares ticks only, so it matches the UTC value.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), File.GetLastWriteTimeUtc(Path.Combine(dest, "one.txt")));
            // The second file has no Dest, so it is copied into the download folder itself under
            // its LocalName.
            Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "two.dat")));
            Assert.True(File.Exists(ran));

            // Polls start from the form's timer, which ticks only while this thread pumps: let the
            // last one end before the registry is written.
            Thread.Sleep(500);
            // Registering 2.0 as installed is what lets the next poll delete the folder and mark
            // the query DONE_INSTALLED.
            new iUpdateLib().LibMain(new[] { "update", "demo", "2.0" });
            Assert.True(Pump(() => !Directory.Exists(dir)));
            Assert.True(Pump(() => Suite.State("demo").State == QueryState.DONE_INSTALLED));
        }

        [Fact]
        public void AnInstalledUpdateWhoseFolderIsGoneIsStillDone()
        {
            string dir = Downloaded("");
            // Polling stops so that no poll runs between deleting the folder and registering. It
            // resumes two steps later.
            Quiesce();
            Directory.Delete(dir, true);
            new iUpdateLib().LibMain(new[] { "update", "demo", "2.0" });
            Field<System.Windows.Forms.Timer>("t1").Enabled = true;
            // A missing folder does not block completion: the entry still leaves TheList.
            Assert.True(Pump(() => Suite.State("demo").State == QueryState.DONE_INSTALLED && !tray.TheList.ContainsKey("demo")));
        }

        [Fact]
        public void ACopyThatCantBeDeferredFailsTheInstallAndRunsNothing()
        {
            string ran = Path.Combine(Suite.TempDir, "ran");
            File.Delete(ran);
            string script = Suite.Temp("setup.sh", "#!/bin/sh\necho done > " + ran + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // The copy can't be made, and a path with a quote can't be left to RunOnce.
            Downloaded(Path.Combine(Suite.Temp("blocker", ""), "a \"b\""));
            tray.TheList["demo"].ro.Exec.Add(script);
            // The returned function is read after the click to get the text of the box that was
            // answered.
            Func<string> error = Suite.Answer("MessageBox", DialogResult.OK);
            Menu("idu").DropDownItems[0].PerformClick();
            Assert.Contains("δεν ολοκληρώθηκε", error());
            // The failed copy stops the install before Exec runs, so no marker file appears.
            Assert.False(File.Exists(ran));
        }

        [Fact]
        public void AnUnwritableDestinationIsLeftToRunOnce()
        {
            // The blocker is a plain file, so no directory can be made under it.
            string blocked = Path.Combine(Suite.Temp("blocker", ""), "sub");
            string dir = Downloaded(blocked);
            // Yes to the reboot: this machine refuses it, and says so.
            Func<string> reboot = Suite.Answer("MessageBox", DialogResult.Yes, DialogResult.OK);
            Menu("idu").DropDownItems[0].PerformClick();
            Assert.Contains("Η επανεκκίνηση απέτυχε", reboot());
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
            {
                string copy = rk.GetValueNames().Select(n => (string)rk.GetValue(n)).Single(v => v.Contains(blocked));
                // For the first file, the entry copies 0.tmp from the download folder to
                // blocked\one.txt.
                Assert.Equal(string.Format("CMD /C COPY \"{0}\\demo 2.0\\0.tmp\" \"{1}\\one.txt\"", iUpdateLib.DownloadDir, blocked), copy);
                foreach (string n in rk.GetValueNames())
                    rk.DeleteValue(n);
            }
            // No more installs until the reboot.
            Assert.True(tray.NoIdu);
            Assert.True(Pump(() => !Menu("idu").Enabled));
        }

        [Fact]
        public void ForceRedownloadDeletesTheCopiesAndAsksForAQuery()
        {
            string dir = Downloaded("");
            // This file stands for a copy the install made in the download folder. Force
            // redownload must remove it along with the temp files.
            File.WriteAllText(Path.Combine(dir, "two.dat"), "installed");
            Func<string> warning = Suite.Answer("MessageBox", DialogResult.Yes);
            Menu("frd").DropDownItems[0].PerformClick();
            Assert.NotNull(warning());
            Assert.False(File.Exists(Path.Combine(dir, "1.tmp")));
            Assert.False(File.Exists(Path.Combine(dir, "two.dat")));
            Assert.Equal(QueryState.VIRGIN, Suite.State("demo").State);
            Assert.False(tray.TheList.ContainsKey("demo"));
            // Like Check now, force redownload asks the service for a query by writing $$$1.TMP.
            Assert.True(File.Exists(Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP")));
        }

        [Fact]
        public void CheckMenusSignalTheService()
        {
            Start();
            Menu("CheckNow").PerformClick();
            Assert.True(File.Exists(Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP")));
            // A 300 ms interval makes the timer that re-enables the hourly item tick within the
            // pump's deadline.
            Field<System.Windows.Forms.Timer>("t").Interval = 300;
            ToolStripMenuItem hourly = Menu("toolStripMenuItem2");
            hourly.PerformClick();
            Assert.True(File.Exists(Path.Combine(iUpdateLib.FilesDir, "$$$2.TMP")));
            // After signalling with $$$2.TMP, the hourly item stays disabled until timer t ticks.
            Assert.False(hourly.Enabled);
            Assert.True(Pump(() => hourly.Enabled));
        }

        [Fact]
        public void AboutOpensAndExitAsksFirst()
        {
            Start();
            Func<string> about = Suite.Answer("FormAbout", DialogResult.OK);
            Menu("toolStripMenuItem3").PerformClick();
            string text = about();
            Assert.Contains("ZALTALIN iUpdate", text);
            Assert.Matches(@"Version \d+(\.\d+)* OK", text);

            // Polling stops before Exit, so the close does not meet a running poll.
            Quiesce();
            Func<string> no = Suite.Answer("MessageBox", DialogResult.No);
            Menu("exitToolStripMenuItem").PerformClick();
            Assert.NotNull(no());
            // Answering No leaves the form open; only Yes disposes it.
            Assert.False(tray.IsDisposed);
            Func<string> yes = Suite.Answer("MessageBox", DialogResult.Yes);
            Menu("exitToolStripMenuItem").PerformClick();
            Assert.NotNull(yes());
            Assert.True(Pump(() => tray.IsDisposed));
        }
    }
}
