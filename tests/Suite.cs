using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using com.bratanix;
using Xunit;

// The parts share CommonApplicationData and Mono's registry: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Helpers shared by the tests: a clean data folder and registry, registrations, settings and
    /// runs of the service and of the command-line programs.
    /// </summary>
    public static class Suite
    {
        public const string REGKEY = @"SOFTWARE\ZALTALIN Hellas";
        // The update-server stand-in, started by .ci/run on port 80 of this machine.
        public const string HOST = "127.0.0.1";
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrataNix");
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
        public static readonly string TempDir = Path.Combine(Path.GetTempPath(), "iupdate-tests");

        public static void Clean()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Registry.LocalMachine.DeleteSubKeyTree(REGKEY, false);
        }

        public static string Temp(string name, string text)
        {
            string path = Path.Combine(TempDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static void Register(string program, string version, string serial, string localPath = "/tmp")
        {
            string ini = Temp(program + ".ini", string.Format("[Ftp]\r\nHost={0}\r\nSSL=0\r\nSN={1}\r\nLocalPath={2}\r\n", HOST, serial, localPath));
            new iUpdateLib().LibMain(new[] { "add", program, version, ini });
        }

        public static void Settings(string key, params string[] namesAndValues)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(REGKEY + "\\" + key))
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    rk.SetValue(namesAndValues[i], namesAndValues[i + 1]);
        }

        public static bool WaitFor(Func<bool> done, int seconds = 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
            return done();
        }

        /// <summary>Runs iUpdateMain.Main as the service does while whileRunning runs, then aborts it.</summary>
        public static void RunService(Action<iUpdateMain> whileRunning)
        {
            iUpdateMain m = new iUpdateMain("iUpdate");
            Thread t = new Thread(m.Main);
            t.Start();
            try
            {
                whileRunning(m);
            }
            finally
            {
                m.Abort = true;
                t.Join(30000);
            }
        }

        public static string[] Files(string pattern)
        {
            return Directory.GetFiles(iUpdateLib.FilesDir, pattern);
        }

        public static T Read<T>(string file)
        {
            using (FileStream fs = iUpdateLib.GetFS(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
        }

        public static QueryResult State(string program)
        {
            return iUpdateLib.GetListOfQueryResults().FirstOrDefault(q => q.Program == program);
        }

        public static string Log()
        {
            return Directory.Exists(iUpdateLib.LogPath)
                ? string.Concat(Directory.GetFiles(iUpdateLib.LogPath).Select(File.ReadAllText)) : string.Empty;
        }

        /// <summary>
        /// Answers the next dialogs whose type name contains typeName, one result each, from another
        /// thread, while the test's own call waits in them; returns what the dialogs said.
        /// </summary>
        public static Func<string> Answer(string typeName, params DialogResult[] results)
        {
            string seen = null;
            Thread t = new Thread(() => {
                DateTime end = DateTime.Now.AddSeconds(20);
                Form last = null;
                for (int n = 0; n < results.Length && DateTime.Now < end; Thread.Sleep(50))
                {
                    Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != last && x.GetType().Name.Contains(typeName) && x.Visible);
                    if (f != null)
                    {
                        DialogResult result = results[n++];
                        f.Invoke((MethodInvoker)delegate {
                            // The texts it holds: its caption, its controls', and its message.
                            seen += string.Join(" ", new[] { f.Text }.Concat(f.Controls.Cast<Control>().Select(c => c.Text))
                                .Concat(f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                                    .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f))));
                            f.DialogResult = result;
                        });
                        last = f;
                    }
                }
            });
            t.Start();
            return () => { t.Join(); return seen; };
        }

        /// <summary>Runs a program of the suite under mono and returns its exit code.</summary>
        public static int Run(string file, string args, int seconds = 60)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", file, args));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(seconds * 1000))
                {
                    p.Kill();
                    return -1;
                }
                return p.ExitCode;
            }
        }
    }
}
