/*
 * Checks the add, update and remove commands of iUpdateLib.LibMain, and the imessage.exe staging
 * program, by the files they leave. Registrations are read back through LoadProgramRegistry. A
 * command's signal to the service is judged by the $$$1.TMP file in FilesDir. Refused commands
 * wait in a MessageBox, so each is paired with Suite.Answer, which closes the box from another
 * thread and returns its text. imessage.exe runs as a mono child process, and the numbered folder
 * it fills under Root/imessage is inspected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.bratanix;
using Xunit;

namespace tests
{
    /// <summary>The add/update/remove command line and imessage.exe.</summary>
    public class CommandTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no data folder and
        /// no registry key.
        /// </summary>
        public CommandTests()
        {
            Suite.Clean();
        }

        /// <summary>
        /// Flattens every list in the registry and returns the first entry whose Program matches
        /// exactly; the result is null when the registry cannot be loaded or the program is absent.
        /// The tests add "Demo" but look up "demo", so they expect add to store the name in lower
        /// case.
        /// </summary>
        private static iUpdateLib.RegClass Registered(string program)
        {
            Dictionary<string, List<iUpdateLib.RegClass>> d = iUpdateLib.LoadProgramRegistry();
            return d == null ? null : d.Values.SelectMany(l => l).FirstOrDefault(r => r.Program == program);
        }

        [Fact]
        public void AddReadsTheIniAndSignalsTheService()
        {
            // Host with a port and SSL=1 is expected to become an https URL. The Priority of 7 is
            // expected to be stored as 3.
            string ini = Suite.Temp("Setup/Demo.ini", "[Ftp]\r\nHost = updates.example:8080\r\nSSL=1\r\nSN=AB-12\r\nLocalPath=/opt/demo\r\nPriority=7\r\n");
            new iUpdateLib().LibMain(new[] { "add", "Demo", "1.0", ini });

            iUpdateLib.RegClass rc = Registered("demo");
            Assert.Equal("1.0", rc.Version);
            Assert.Equal("https://updates.example:8080", rc.Url);
            Assert.Equal("AB-12", rc.Serial);
            Assert.Equal("/opt/demo", rc.LocalPath);
            Assert.Equal(3, rc.Priority);
            string signal = Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP");
            Assert.True(File.Exists(signal));

            // A second add of the same program overwrites its entry.
            File.Delete(signal);
            Suite.Register("demo", "1.5", "CD-34");
            Assert.Equal("CD-34", Registered("demo").Serial);
            Assert.Single(iUpdateLib.LoadProgramRegistry().Values.SelectMany(l => l));
            Assert.True(File.Exists(signal));
        }

        [Fact]
        public void UpdateChangesTheVersionAndSignalsTheService()
        {
            Suite.Register("demo", "1.0", "AB-12");
            File.Delete(Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP"));
            // update takes only a program and a version, and the serial from the add must survive
            // it.
            new iUpdateLib().LibMain(new[] { "update", "demo", "2.0" });
            Assert.Equal("2.0", Registered("demo").Version);
            Assert.Equal("AB-12", Registered("demo").Serial);
            Assert.True(File.Exists(Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP")));
        }

        [Fact]
        public void RemoveDropsTheEntry()
        {
            Suite.Register("demo", "1.0", "AB-12");
            Suite.Register("other", "1.0", "AB-12");
            new iUpdateLib().LibMain(new[] { "remove", "demo" });
            Assert.Null(Registered("demo"));
            Assert.NotNull(Registered("other"));
        }

        [Fact]
        public void BadArgumentsAndIniFilesAreRefusedWithAMessage()
        {
            Suite.Register("other", "1.0", "AB-12");
            // Each call is paired by index with the message below. The ini files here have no
            // section line and each lacks one required key.
            string[][] calls = {
                new[] { "add", "demo", "1.0" },
                new[] { "add", "demo", "1.0", "/nonexistent/demo.ini" },
                new[] { "add", "demo", "1.0", Suite.Temp("nohost.ini", "SN=AB\r\nLocalPath=/opt") },
                new[] { "add", "demo", "1.0", Suite.Temp("nosn.ini", "Host=h\r\nLocalPath=/opt") },
                new[] { "add", "demo", "1.0", Suite.Temp("nopath.ini", "Host=h\r\nSN=AB") },
                new[] { "update", "demo", "2.0" },
            };
            string[] messages = { "Syntax", "INI file /nonexistent/demo.ini not found", "Host not specified",
                "Serial number not specified", "Local not specified", "Program demo was not registered" };
            for (int i = 0; i < calls.Length; i++)
            {
                // Answer has to start before LibMain, because LibMain blocks in the modal box
                // until the helper thread sets its DialogResult. box() joins that thread and
                // returns the text it collected.
                Func<string> box = Suite.Answer("MessageBox", System.Windows.Forms.DialogResult.OK);
                new iUpdateLib().LibMain(calls[i]);
                Assert.Contains(messages[i], box());
            }
            // "other" was registered so that the update case meets an existing registry, and none
            // of the refused calls may add demo.
            Assert.Null(Registered("demo"));
        }

        [Fact]
        public void ARegistryFileOfAnotherFormIsStartedAnewAndOneThatCantBeWrittenIsReported()
        {
            string registry = Path.Combine(iUpdateLib.RootDir, "iUpdate.xml");
            // A registry of another form is expected to be started anew, so the registration still
            // succeeds.
            File.WriteAllText(registry, "<?xml version=\"1.0\"?>\r\n<Programs />\r\n");
            Suite.Register("demo", "1.0", "AB-12");
            Assert.NotNull(Registered("demo"));

            File.Delete(registry);
            // A directory at the registry's path makes saving fail, which must be reported without
            // leaving a signal file.
            Directory.CreateDirectory(registry);
            string signal = Path.Combine(iUpdateLib.FilesDir, "$$$1.TMP");
            File.Delete(signal);
            Func<string> box = Suite.Answer("MessageBox", System.Windows.Forms.DialogResult.OK);
            Suite.Register("demo", "1.0", "AB-12");
            Assert.Contains("Cannot save registration", box());
            Assert.False(File.Exists(signal));
        }

        [Fact]
        public void ImessageStagesANumberedFolderWithPiecesAndDescription()
        {
            string staged = Path.Combine(Suite.Root, "imessage");
            Directory.CreateDirectory(Path.Combine(staged, "7"));
            Directory.CreateDirectory(Path.Combine(staged, "notes"));
            // At 600000 bytes, this file is expected to be split into three pieces named
            // @1_n_3_big.bin, with 1 being its index as the second -f; the small file is
            // 0_small.txt.
            byte[] big = Enumerable.Range(0, 600000).Select(i => (byte)(i * 7)).ToArray();
            string bigFile = Suite.Temp("big.bin", "");
            File.WriteAllBytes(bigFile, big);
            string imessage = Path.Combine(Suite.Bin, "imessage.exe");

            Assert.Equal(0, Suite.Run(imessage, string.Format("DeMo -u alice -s Hello -m \"see attached\" -f \"{0}\" -f \"{1}\" -utf8",
                Suite.Temp("small.txt", "small"), bigFile)));
            // The existing folder 7 makes 8 the next number, and the non-numeric "notes" folder
            // must not count.
            string dir = Path.Combine(staged, "8");
            Assert.Equal("small", File.ReadAllText(Path.Combine(dir, "0_small.txt")));
            byte[] joined = Enumerable.Range(1, 3).SelectMany(n => File.ReadAllBytes(Path.Combine(dir, string.Format("@1_{0}_3_big.bin", n)))).ToArray();
            Assert.Equal(big, joined);
            cDATA d = Suite.Read<cDATA>(Path.Combine(dir, "~imessage.xml"));
            Assert.Equal("demo", d.progname);
            Assert.Equal("alice", d.userid);
            Assert.Equal("Hello", d.subject);
            Assert.Equal("see attached", d.message);
            Assert.Equal(msgEncoding.utf8, d.me);
            // Four entries: one for the small file and three for the pieces of the big one.
            Assert.Equal(4, d.files.Count);

            // Without -u the sender is the current user.
            Assert.Equal(0, Suite.Run(imessage, "demo -m plain"));
            // The second run stages folder 9.
            Assert.Equal(Environment.UserName, Suite.Read<cDATA>(Path.Combine(staged, "9", "~imessage.xml")).userid);
        }
    }
}
