/*
 * Exercises the update service by running iUpdateMain.Main on a thread through Suite.RunService,
 * against the update server at Suite.HOST. Each test registers programs whose serials decide how
 * that server answers (licensed, unlicensed, broken or unknown). It then waits with WaitFor on
 * outcomes in FilesDir: new*.xml for offered versions and cmp*.xml for finished downloads. It also
 * waits on query states, the log, or the message store, after which Abort stops the service. The
 * constructor clears earlier state and stores short periods in the registry so that BITS polling
 * and message sending happen within a test's wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using com.bratanix;
using Xunit;

namespace tests
{
    /// <summary>The service's jobs against the update-server stand-in.</summary>
    public class ServiceTests
    {
        public ServiceTests()
        {
            Suite.Clean();
            // Query once a day, check BITS and send messages every 300 ms.
            Suite.Settings("iUpdate", "Polling period", "86400000", "BITS polling period", "300", "SendInterval", "300");
        }

        /// <summary>
        /// The PCID lives under the iUpdate key of this host; the result is null until the service
        /// has stored one.
        /// </summary>
        private static string Pcid()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Suite.REGKEY + @"\iUpdate\" + Suite.HOST))
                return rk == null ? null : (string)rk.GetValue("PCID");
        }

        [Fact]
        public void QueryWritesUnlicensedNewVersionsAndKeepsThePcid()
        {
            Suite.Register("demo", "1.0", "NOT-LICENSED");
            Suite.Register("broken", "3.1", "BROKEN-LICENSED");
            Suite.Register("nosuch", "1.0", "X");
            // The service must write exactly one new*.xml and a PCID before the run is stopped.
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Suite.Files("new*.xml").Length == 1 && Pcid() != null)));

            List<ResponseObject> news = Suite.Read<List<ResponseObject>>(Suite.Files("new*.xml")[0]);
            // Only demo is offered: broken gets no query state, and nosuch is logged as unknown.
            ResponseObject ro = Assert.Single(news);
            Assert.Equal("demo", ro.Program);
            Assert.Equal("2.0", ro.Version);
            Assert.Equal("http://" + Suite.HOST, ro.BaseUrl);
            // An unlicensed offer carries no license.
            Assert.Null(ro.License);
            Assert.Equal(QueryState.Initial, Suite.State("demo").State);
            Assert.Null(Suite.State("broken"));
            Assert.Null(Suite.State("nosuch"));
            Assert.Contains("Unknown program nosuch", Suite.Log());

            // The next query sends the PCID, so the server gives no new one.
            string pcid = Pcid();
            // The file is deleted so that the next wait can only be met by the second run's query.
            File.Delete(Suite.Files("new*.xml")[0]);
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Suite.Files("new*.xml").Length == 1)));
            Assert.Equal(pcid, Pcid());
        }

        [Fact]
        public void SignalFilesAskForAQueryAndAreDeleted()
        {
            Suite.Register("demo", "1.0", "NOT-LICENSED");
            // Register's add left $$$1.TMP behind, so it is removed to make the first query come
            // from startup alone; each of the two names must then trigger a query and be deleted.
            string p1 = Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP"), p2 = Path.Combine(iUpdateLib.FilesDir, "$$$2.TMP");
            File.Delete(p1);
            Suite.RunService(m => {
                Assert.True(Suite.WaitFor(() => Suite.Files("new*.xml").Length == 1));
                foreach (string signal in new[] { p1, p2 })
                {
                    // Removing the previous result first means the wait sees only the query this
                    // signal caused.
                    File.Delete(Suite.Files("new*.xml")[0]);
                    File.Create(signal).Close();
                    Assert.True(Suite.WaitFor(() => !File.Exists(signal) && Suite.Files("new*.xml").Length == 1));
                }
            });

            // A marker that can't be deleted yet is tried again, and goes once it can.
            File.Create(p1).Close();
            // chattr +i makes the file immutable on Linux, so the service's delete fails until the
            // flag is cleared.
            string marker = Path.Combine(Suite.Root, "iUpdate Files", "$$$1.TMP");
            Process.Start("chattr", "+i \"" + marker + "\"").WaitForExit();
            Suite.RunService(m => {
                try
                {
                    // A second after start, the failed delete has left the file in place.
                    Thread.Sleep(1000);
                    Assert.True(File.Exists(p1));
                }
                finally
                {
                    // This runs in a finally block so the flag is cleared even if the assertion
                    // fails; otherwise Clean could not delete the folder in the next test.
                    Process.Start("chattr", "-i \"" + marker + "\"").WaitForExit();
                }
                // Once the flag is cleared, a later retry must delete the file.
                Assert.True(Suite.WaitFor(() => !File.Exists(p1)));
            });
        }

        [Fact]
        public void ResponsesAreReadForTheirOwnProgramAndPlacedInItsFolders()
        {
            // Folders left by earlier runs are removed so that the existence checks reflect this
            // run only.
            string demo = Path.Combine(Suite.TempDir, "demo"), tool = Path.Combine(Suite.TempDir, "tool"), elsewhere = Path.Combine(Suite.TempDir, "elsewhere");
            foreach (string d in new[] { demo, tool, elsewhere })
                if (Directory.Exists(d))
                    Directory.Delete(d, true);
            // demo is installed at the version offered, so the query leaves it out: single is
            // prog[0] and tool prog[1].
            Suite.Register("demo", "2.0", "DEMO-LICENSED", demo);
            // The server answers single with the one-file form of URL and FILE.
            Suite.Register("single", "1.0", "SINGLE-LICENSED");
            Suite.Register("tool", "1.0", "TOOL-LICENSED", tool);
            ResponseObject installed = new ResponseObject();
            installed.BaseUrl = "http://" + Suite.HOST;
            installed.Program = "demo";
            installed.Version = "2.0";
            // demo 2.0 is marked DONE_INSTALLED in the stored query results before the service
            // starts, so the query leaves demo out.
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            installed.SetState(lqr, QueryState.DONE_INSTALLED);
            iUpdateLib.SaveListOfQueryResults(lqr);

            // Both single and tool must appear in a single cmp*.xml.
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Suite.Files("cmp*.xml").Length == 1
                && Suite.Read<List<ResponseObject>>(Suite.Files("cmp*.xml")[0]).Count == 2)));

            // URL[0]=..., FILE[0]=...: the one-file form.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Suite.Stubs, "data/one.txt")), File.ReadAllBytes(Path.Combine(iUpdateLib.DownloadDir, "single 1.2", "0.tmp")));
            // %PROG is tool's own folder; a destination outside its folders is not made.
            Assert.True(Directory.Exists(Path.Combine(tool, "bin")));
            // demo is skipped, so its bin folder must not appear, and the destination outside
            // tool's folders is not created.
            Assert.False(Directory.Exists(Path.Combine(demo, "bin")));
            Assert.False(Directory.Exists(elsewhere));
        }

        [Fact]
        public void AStopRightAfterTheStartEndsTheWorker()
        {
            iUpdate service = new iUpdate();
            // OnStart and OnStop are protected, so they are invoked by reflection; a stop issued
            // at once must still let the worker log that it stopped.
            typeof(iUpdate).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            typeof(iUpdate).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            Assert.True(Suite.WaitFor(() => Suite.Log().Contains("Service stopped")));
        }

        [Fact]
        public void LicensedUpdateIsDownloadedAndHandedToTheTray()
        {
            Suite.Register("demo", "1.0", "DEMO-LICENSED");
            // A licensed update is downloaded, and a cmp*.xml file hands it to the tray.
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Suite.Files("cmp*.xml").Length == 1)));

            string dir = Path.Combine(iUpdateLib.DownloadDir, "demo 2.0");
            // Downloaded files are named by their position, 0.tmp and 1.tmp, under "program
            // version".
            Assert.Equal(File.ReadAllBytes(Path.Combine(Suite.Stubs, "data/one.txt")), File.ReadAllBytes(Path.Combine(dir, "0.tmp")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Suite.Stubs, "data/two.txt")), File.ReadAllBytes(Path.Combine(dir, "1.tmp")));
            Assert.Equal(QueryState.Downloaded, Suite.State("demo").State);
            ResponseObject ro = Assert.Single(Suite.Read<List<ResponseObject>>(Suite.Files("cmp*.xml")[0]));
            Assert.Equal("2.0", ro.Version);
            // The original local names travel in the response's Data, in the server's order.
            Assert.Equal(new[] { "one.txt", "two.dat" }, ro.Data.Select(d => d.LocalName));
            // The licensed update must not also be offered in any new*.xml.
            Assert.Empty(Suite.Files("new*.xml").SelectMany(f => Suite.Read<List<ResponseObject>>(f)));
        }

        [Fact]
        public void AMissingFileCancelsTheJobAndTheEntryGoesBackToInitial()
        {
            Suite.Register("broken", "1.0", "BROKEN-LICENSED");
            // The server offers a file that cannot be fetched, so the job fails, the error is
            // logged and the entry returns to Initial.
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Suite.Log().Contains("BITS error description")
                && Suite.State("broken").State == QueryState.Initial)));

            Assert.False(File.Exists(Path.Combine(iUpdateLib.DownloadDir, "broken 3.1", "0.tmp")));
            Assert.Empty(Suite.Files("cmp*.xml"));
        }
        private static string StoredMessage(string subject)
        {
            string store = Path.Combine(Suite.Stubs, "messages");
            // Returns the message folder whose fields.txt holds this subject line, or null if the
            // store is missing. Fresh GUID subjects keep messages from earlier runs from matching.
            return !Directory.Exists(store) ? null : Directory.GetDirectories(store)
                .FirstOrDefault(d => File.ReadAllText(Path.Combine(d, "fields.txt")).Contains("subject=" + subject + "\n"));
        }

        [Fact]
        public void StagedMessagesReachTheServerAndAreDeleted()
        {
            // demo is already at 2.0, so the run only sends messages.
            Suite.Register("demo", "2.0", "X");
            string subject = Guid.NewGuid().ToString("N"), empty = Guid.NewGuid().ToString("N");
            string imessage = Path.Combine(Suite.Bin, "imessage.exe");
            Assert.Equal(0, Suite.Run(imessage, string.Format("demo -u alice -s {0} -m \"two files\" -f \"{1}\" -f \"{2}\"",
                subject, Suite.Temp("a.txt", "first"), Suite.Temp("b.txt", "second"))));
            Assert.Equal(0, Suite.Run(imessage, string.Format("demo -u bob -s {0} -m nothing", empty)));
            string staged = Path.Combine(Suite.Root, "imessage");
            Assert.Equal(2, Directory.GetDirectories(staged).Length);

            // Both staged folders must be sent and removed.
            Suite.RunService(m => Assert.True(Suite.WaitFor(() => Directory.GetDirectories(staged).Length == 0)));

            string msg = StoredMessage(subject);
            string fields = File.ReadAllText(Path.Combine(msg, "fields.txt"));
            Assert.Contains("progname=demo\nuserid=alice\nmessage=two files\n", fields);
            // msgid must equal the name of the store folder the message was placed in.
            Assert.Contains("msgid=" + Path.GetFileName(msg) + "\n", fields);
            Assert.Equal("first", File.ReadAllText(Path.Combine(msg, "0_a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(msg, "1_b.txt")));
            Assert.Contains("userid=bob\nmessage=nothing\n", File.ReadAllText(Path.Combine(StoredMessage(empty), "fields.txt")));
        }

        [Fact]
        public void AnUploadToAServerThatRefusesReportsItAndClosesTheFile()
        {
            string file = Suite.Temp("upload.txt", "data");
            // Nothing listens on port 1 of the loopback address, so the connection is refused.
            iFormSend ifs = new iFormSend("http://127.0.0.1:1/myweb/imessage.php", new System.Collections.Specialized.NameValueCollection());
            ifs.AddFile("USRFILE", file);
            Assert.Null(ifs.ExecuteStr());
            Assert.StartsWith("Connection failed", ifs.message);
            // An exclusive open fails if iFormSend still holds the file, so this shows the file
            // was closed after the failure.
            new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void InstallUtilRunsTheProjectInstaller()
        {
            // Runs mono's installutil on iUpdate.exe; it must exit with 0 and its output must
            // mention OnCommitted.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe iUpdate.exe");
            psi.WorkingDirectory = Suite.Bin;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("OnCommitted", output);
            }
        }
    }
}
