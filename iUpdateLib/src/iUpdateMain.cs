/*
 * Runs a background update and messaging service. Main reads polling periods from the registry,
 * registers the service through an external updater executable and starts three timers. It then
 * checks a set of flags every 100 ms and queues one thread-pool worker for each flag that is
 * raised. Timer callbacks and marker files only raise these flags; each worker serializes itself
 * on its own monitor and resets its own AutoResetEvent, which Main waits on at shutdown. Server
 * replies become ResponseObjects that are filtered, merged into the stored query-result list and
 * saved to XML, and licensed items are handed to BITS download jobs. A separate worker uploads
 * numbered message folders to each program's web server.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Xml.Serialization;
using System.IO;

using System.Collections.Specialized;
using System.Security.Cryptography;
using Microsoft.Win32;


namespace com.bratanix {
    public class iUpdateMain {
        /// <summary>
        /// Resolved once, when the type is first used; the message root and the registration XML
        /// read by load_regclass both sit under this machine-wide data folder.
        /// </summary>
        private static readonly string CommonApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        #region private methods --
        /// <summary>
        /// Default periods in milliseconds: 1 * 24 * 60 * 60 * 1000 = 86,400,000 (one day) between
        /// server queries. Init may replace each default from the registry.
        /// </summary>
        private const int DEF_POLL_QS = 1 * 24 * 60 * 60 * 1000; // querry server
        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms (five minutes) between checks of the BITS jobs; the message
        /// period on the next line has the same default.
        /// </summary>
        private const int DEF_POLL_CHK = 5 * 60 * 1000; // check bits downloads
        private const int DEF_POLL_MSG = 5 * 60 * 1000; // send messages

        /// <summary>
        /// Finds the install folder, writes a temporary INI-style file whose [Ftp] section carries
        /// that folder as LocalPath, and runs iUpdate.exe from the folder with "add iupdate
        /// &lt;product version&gt; &lt;temp file&gt;". Every failure is swallowed, so a missing
        /// executable or registry key only means registration is skipped.
        /// </summary>
        private void RegisterMyself() {
            RegistryKey rkopen = null;
            string path = null;

            try {
                // first we'll try to find path from registry
                rkopen = Registry.LocalMachine.OpenSubKey(REGKEY);
                if(rkopen != null) {
                    path = (string)rkopen.GetValue("Location");
                }
            } catch {
            }
            finally {
                // Closing in finally releases the key even when GetValue throws.
                if(rkopen != null) { rkopen.Close(); }
            }

            // if failed get path from known location
            if(path == null) {
                // Used when the key is missing, has no "Location" value or could not be read: a
                // fixed subfolder of Program Files.
                path = string.Format(@"{0}\BrataNix\ZALTALIN iUpdate", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }

            Process prcs = null;
            string fn = null;
            try {
                // GetTempFileName already creates an empty file, so AppendAllText only fills it.
                fn = Path.GetTempFileName();
                File.AppendAllText(fn, string.Format("[Ftp]\r\nHost=www.bratanix.com\r\nSSL=0\r\nSN=ABC01234\r\nLocalPath={0}", path));
                string exec = string.Format(@"{0}\iUpdate.exe", path);
                // ProductVersion comes from the executable's version resource. If the executable
                // is missing, GetVersionInfo throws before Process.Start, the catch swallows the
                // exception, and the finally still deletes the temp file.
                string args = string.Format("add iupdate {0} \"{1}\"", FileVersionInfo.GetVersionInfo(exec).ProductVersion, fn);
                prcs = Process.Start(exec,args);
                // This blocks Main until the tool exits, so none of the timers start before
                // registration ends.
                prcs.WaitForExit();
                // Clearing the reference after a normal exit means the Kill in finally only runs
                // when something after Process.Start threw.
                prcs = null;
            } catch {
            }
            finally {
                if(prcs != null) { prcs.Kill(); }
                // The temp file is removed whether or not the tool ran.
                if(fn != null) { File.Delete(fn); }
            }
        }

        /// <summary>
        /// Reads optional overrides for the three polling periods. If the key cannot be opened,
        /// rkopen stays null, each GetValue below throws, and the empty catch keeps the default.
        /// </summary>
        private void Init() {
            RegistryKey rkopen = null; //SOFTWARE\\ZALTALIN Hellas\\iUpdate
            try {
                rkopen = Registry.LocalMachine.OpenSubKey(REGKEY);
            }
            catch {
            }

            // polling period
            object oPollQs;
            try {
                // The value must be a string: a REG_SZ of "3600000" gives one hour. A DWORD value
                // fails the (string) cast, and non-numeric text fails Convert.ToInt32; both leave
                // the default.
                if((oPollQs = rkopen.GetValue("Polling period")) != null) { pollqs = Convert.ToInt32((string)oPollQs); }
            } catch { }
            object oPollChk;
            try {
                if((oPollChk = rkopen.GetValue("BITS polling period")) != null) { pollchk = Convert.ToInt32((string)oPollChk); }
            } catch { }
            object oPollMsg;
            try {
                if((oPollMsg = rkopen.GetValue("SendInterval")) != null) { pollmsg = Convert.ToInt32((string)oPollMsg); }
            } catch { }
            // The key is closed only after all three reads, because every read uses the same
            // handle.
            if(rkopen != null) { rkopen.Close(); }
        }
        #endregion

        #region public functionality --
        /// <summary>
        /// Set by the host to stop Main. Workers test it between steps, so a worker that is already
        /// running finishes its current step first.
        /// </summary>
        public bool Abort { get; set; }
        /// <summary>
        /// Work flags. Timers or marker files set them, and Main clears each one just before it
        /// queues the matching worker. QueryServerFlag and CheckMessages start true so the first
        /// loop pass queues those workers at once; CheckDownloads is raised right away by
        /// CheckTimer's zero due time.
        /// </summary>
        public bool QueryServerFlag = true;
        public bool CheckDownloads = false;
        public bool CheckMessages = true;
        public bool CheckForMessagesFromClient = true;
        #endregion

        #region private members
        /// <summary>
        /// Periods in milliseconds, passed to Timer.Change. Init must run before Main starts the
        /// timers, or the defaults are used.
        /// </summary>
        private int pollqs = DEF_POLL_QS, pollchk = DEF_POLL_CHK, pollmsg = DEF_POLL_MSG;
        /// <summary>
        /// WebClients with a request in flight. QueryServer adds them, wc_OpenReadCompleted removes
        /// them, and every access is under lock(wcl). Main polls the count at shutdown until it
        /// reaches zero.
        /// </summary>
        private List<System.Net.WebClient> wcl = new List<System.Net.WebClient>();
        private string ServiceName;
        /// <summary>
        /// tmrMsg is a one-shot timer that ends the frequent-polling hour started by the
        /// checkOftenFile marker.
        /// </summary>
        private System.Threading.Timer QueryTimer, CheckTimer, MsgTimer, tmrMsg;
        /// <summary>
        /// Created lazily by LoadJobs and reused for every later job enumeration and CreateJob
        /// call.
        /// </summary>
        private IBackgroundCopyManager bcm;
        private System.Net.OpenReadCompletedEventHandler orceh;
        /// <summary>
        /// One event per worker: 0 iMessageMain, 1 DoCheckForMessagesFromClient, 2 QueryServer, 3
        /// CheckBITSDownloads. Each starts signalled, so the shutdown WaitAll does not wait for a
        /// worker that never ran. A worker resets its event on entry and sets it when it leaves.
        /// </summary>
        private AutoResetEvent[] autoEvents = new AutoResetEvent[] {
                new AutoResetEvent(true), new AutoResetEvent(true), new AutoResetEvent(true),
                new AutoResetEvent(true)
            };
        /// <summary>
        /// Monitor objects for the workers with matching indexes. QueryServer locks on the instance
        /// itself instead of an entry here.
        /// </summary>
        private object[] locking = new object[] { new object(), new object(), new object(), new object() };
        /// <summary>
        /// Both are milliseconds: 100 ms is the loop sleep and the TryEnter timeout, and 10,000 ms
        /// caps the final WaitAll.
        /// </summary>
        const int MONITOR_DELAY = 100;
        const int FINISH_DELAY = 10000;
        /// <summary>
        /// Marker files dropped by a client. The first triggers one immediate server query; the
        /// second switches querying to every ten minutes for an hour. DoCheckForMessagesFromClient
        /// deletes each marker once it has acted on it.
        /// </summary>
        string checkNowFile = string.Format(@"{0}\$$$1.TMP", iUpdateLib.FilesDir);
        string checkOftenFile = string.Format(@"{0}\$$$2.TMP", iUpdateLib.FilesDir);
        /// <summary>
        /// Shared serializer for ResponseObject. It writes the text stored in BITS job descriptions
        /// and in the fallback files, and reads both back.
        /// </summary>
        private XmlSerializer ResponseObjectSerializer = new XmlSerializer(typeof(ResponseObject));
        /// <summary>
        /// delim1 splits the PCID line only on '='. delim2 also splits on brackets, so that
        /// "0]=value" yields the index and the value.
        /// </summary>
        private char[] delim1 = "=".ToCharArray();
        private char[] delim2 = "[]=".ToCharArray();
        /// <summary>
        /// Root of the outgoing message queue; each numbered subfolder is one message handled by
        /// process_dir.
        /// </summary>
        private string messageDir = string.Format(@"{0}\BrataNix\imessage", CommonApplicationDataFolder);
        #endregion

        #region Constructor --
        /// <summary>
        /// Copies the service name into iUpdateLib's static field as well. QueryTimer is created
        /// here without a due time, so it does not fire until Main calls Change. One completion
        /// handler is shared by every WebClient.
        /// </summary>
        public iUpdateMain(string sname) {
            iUpdateLib.ServiceName = this.ServiceName = sname;
            this.Abort = false;
            this.QueryTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnQueryTimer));
            orceh = new System.Net.OpenReadCompletedEventHandler(this.wc_OpenReadCompleted);
        }
        #endregion

        #region Main -------------------------------------------------------
        /// <summary>
        /// Blocks the calling thread until Abort is set. Init must come first so the periods are
        /// read before the timers start. A due time of 0 makes each timer fire once immediately and
        /// then at its period.
        /// </summary>
        public void Main() {
            Init();
            RegisterMyself();

            this.CheckTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnCheckTimer));
            this.MsgTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnMsgTimer));
            this.QueryTimer.Change(0, this.pollqs);
            CheckTimer.Change(0, this.pollchk);
            MsgTimer.Change(0, this.pollmsg);
            // Each flag is cleared before its worker is queued, so one raise queues one worker. A
            // flag raised again while that worker still runs queues a second worker, which waits
            // on the same monitor.
            while(!this.Abort) {
                if(CheckMessages) {
                    try {
                        CheckMessages = false;
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.iMessageMain));
                    } catch(Exception e) {
                        iUpdateLib.MyLog("iMessage", "Exception in iMessageMain(): " + e.Message, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
                // This worker raises its own flag again when it finishes, so the marker files are
                // checked about every 100 ms plus the worker's run time.
                if(this.CheckForMessagesFromClient) {
                    try {
                        this.CheckForMessagesFromClient = false;
                        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoCheckForMessagesFromClient));
                    } catch(Exception e) {
                        iUpdateLib.MyLog("Exception in CheckForMessagesFromClient(): " + e.Message);
                    }
                }
                if(this.QueryServerFlag) {
                    try {
                        this.QueryServerFlag = false;
                        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.QueryServer));
                    }
                    catch(Exception e) {
                        iUpdateLib.MyLog("Exception in QueryServer(): " + e.Message);
                    }
                }
                if(this.CheckDownloads) {
                    try {
                        this.CheckDownloads = false;
                        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.CheckBITSDownloads));
                    } catch(Exception e) {
                        iUpdateLib.MyLog("Exception in CheckBITSDownloads(): " + e.Message);
                    }
                }
                Thread.Sleep(MONITOR_DELAY);
            }
            // Cancelling makes every pending request complete with Cancelled set. The handler
            // still runs and removes its client from wcl, which lets the wait below end.
            lock(wcl) {
                foreach(System.Net.WebClient wc in wcl) { wc.CancelAsync(); }
            }
            // wcl.Count is polled without the lock; it only needs to reach zero once every
            // completion handler has run.
            while(wcl.Count > 0) { Thread.Sleep(MONITOR_DELAY); }
            // Waits at most 10 s for all four workers to set their events, so a worker that hangs
            // cannot block shutdown past that limit.
            System.Threading.WaitHandle.WaitAll(this.autoEvents, FINISH_DELAY);
        }
        #endregion

        #region Timers, iMessage, Query Server -----------------------------
        /// <summary>
        /// TryEnter with a 100 ms timeout is retried until the monitor is free, so a second copy of
        /// this worker waits for the first. The event is reset before the wait, so the shutdown
        /// WaitAll covers the time spent waiting too.
        /// </summary>
        private void DoCheckForMessagesFromClient(object unused) {
            this.autoEvents[1].Reset();
            while(!Monitor.TryEnter(this.locking[1], MONITOR_DELAY)) {
                ;
            }
            try {
                if(File.Exists(checkNowFile)) {
                    this.QueryServerFlag = true;
                    File.Delete(checkNowFile);
                }
                if(File.Exists(checkOftenFile)) {
                    this.tmrMsg = new Timer(new TimerCallback(this.OnCheckMsgTimer));
                    // Fires a query at once and then every 600,000 ms (10 minutes). The one-shot
                    // tmrMsg fires after 3,600,000 ms (one hour) and calls OnCheckMsgTimer, which
                    // restores pollqs.
                    this.QueryTimer.Change(0, 10 * 60 * 1000); // evry 10 min for 1 hr
                    this.tmrMsg.Change(60 * 60 * 1000, -1);
                    File.Delete(checkOftenFile);
                }
            } catch {
                // a marker that can't be deleted yet is seen again on the next round
            } finally {
                Monitor.Exit(this.locking[1]);
                this.autoEvents[1].Set();
                // Raising its own flag in finally keeps the marker check going even after an
                // exception.
                CheckForMessagesFromClient = true;
            }
        }

        /// <summary>
        /// Timer callbacks only raise flags; Main's loop does the actual work on the thread pool.
        /// </summary>
        private void OnMsgTimer(Object o) {
            this.CheckMessages = true;
        }
        /// <summary>
        /// Ends the frequent-polling hour. The due time of 0 also triggers one query right away.
        /// </summary>
        private void OnCheckMsgTimer(Object o) {
            this.QueryTimer.Change(0, pollqs);
        }
        private void OnQueryTimer(Object o) {
            this.QueryServerFlag = true;
        }
        private void OnCheckTimer(Object o) {
            this.CheckDownloads = true;
        }

        /// <summary>
        /// Holds the instance monitor for the whole scan. iUpdateLib.LoadProgramRegistry maps each
        /// base URL to its registered programs, and one request is sent per base URL that still has
        /// a program to ask about.
        /// </summary>
        private void QueryServer(object unused) {
            autoEvents[2].Reset();
            Dictionary<string,List<iUpdateLib.RegClass>> lrc = null;
            while(!Monitor.TryEnter(this, MONITOR_DELAY)) {
                ;
            }
            if(!this.Abort) {
                try {
                    lrc = iUpdateLib.LoadProgramRegistry();
                    if(lrc != null) {
                        foreach(KeyValuePair<string,List<iUpdateLib.RegClass>> sublc in lrc) {
                            if(this.Abort) break;

                            StringBuilder query = new StringBuilder(sublc.Key);
                            // The PCID saved earlier for this host is sent. Before the first one
                            // is stored, GetPCID returns null and string.Format writes it as an
                            // empty value.
                            query.AppendFormat("/myweb/iupdate.php?f=qrymaxver&pcid={0}", GetPCID(sublc.Key));

                            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
                            int realcount = 0;
                            foreach(iUpdateLib.RegClass rc in sublc.Value) {
                                bool found = false;
                                foreach(QueryResult qrt in lqr) {
                                    // A program is skipped when the stored query-result list
                                    // already has it at the same version in any state other than
                                    // Initial. Example: A 1.0 Downloading and B 2.0 absent gives
                                    // one prog[]/version[]/serial[] triple, for B, and realcount
                                    // 1.
                                    if(qrt.State != QueryState.Initial &&
                                       qrt.Program == rc.Program && qrt.Version == rc.Version) {
                                        found = true;
                                    }
                                }
                                if(!found) {
                                    realcount++;
                                    query.AppendFormat("&prog[]={0}&version[]={1}&serial[]={2}", rc.Program, rc.Version, rc.Serial);
                                }
                            }
                            // No request is sent when every program is already tracked.
                            if(realcount > 0) {
                                // Each request gets its own WebClient. It is registered in wcl
                                // before the request starts, so a shutdown in between still
                                // cancels it. A null Proxy sends the request without going through
                                // a proxy.
                                System.Net.WebClient wc = new System.Net.WebClient();
                                lock(wcl) {
                                    wcl.Add(wc);
                                }
                                wc.Proxy = null;
                                wc.OpenReadCompleted += orceh;
                                // StateData carries the base URL, the registered programs and the
                                // client itself; the handler uses all three.
                                wc.OpenReadAsync(new Uri(query.ToString()), new StateData(sublc.Key, sublc.Value, wc));
                            }
                        }
                    }
                } catch(Exception e) {
                    iUpdateLib.MyLog(string.Format("Exception in QueryServer:\r\n{0}", e.Message));
                }
            }
            // Exit comes after the try/catch, so the monitor is released even when loading or
            // sending fails.
            Monitor.Exit(this);
            autoEvents[2].Set();
        }

        /// <summary>
        /// Each server has its own subkey under REGKEY, named after the host of the URL.
        /// CreateSubKey makes an empty subkey on first use, so the first call for a host returns
        /// null. Any failure also returns null.
        /// </summary>
        private string GetPCID(string url) {
            RegistryKey rkopen = null;
            try {
                rkopen = Registry.LocalMachine.CreateSubKey(string.Format("{0}\\{1}", REGKEY, new Uri(url).DnsSafeHost));
                return (string)rkopen.GetValue("PCID");
            } catch {
                return null;
            }
            finally {
                if(rkopen != null) { rkopen.Close(); }
            }
        }
        /// <summary>
        /// Stores the PCID the server returned (the PCID line handled in ParseResults) under the
        /// same per-host subkey GetPCID reads. Failures are ignored.
        /// </summary>
        private void SavePCID(string url, string pcid) {
            RegistryKey rkopen = null; //SOFTWARE\\ZALTALIN Hellas\\iUpdate\\~~~~
            try {
                rkopen = Registry.LocalMachine.CreateSubKey(string.Format("{0}\\{1}", REGKEY, new Uri(url).DnsSafeHost));
                rkopen.SetValue("PCID", pcid);
            } catch {
            }
            finally {
                if(rkopen != null) { rkopen.Close(); }
            }
        }

        /// <summary>
        /// Runs once per request, on a completion thread. The steps are parse, filter, merge into
        /// the query-result list, then save. Each step needs a non-empty result and no Abort.
        /// Filtering comes before the merge, so dropped programs are never recorded as pending.
        /// </summary>
        private void wc_OpenReadCompleted(Object sender, System.Net.OpenReadCompletedEventArgs e) {
            StreamReader sr = null;
            StateData sd = (StateData)e.UserState;
            try {
                if(!e.Cancelled) {
                    // e.Result throws when the request failed. The catch below logs that case as
                    // an unreachable URL.
                    sr = new System.IO.StreamReader(e.Result);
                    string result = sr.ReadToEnd().Trim();

                    // parse results
                    Dictionary<int, ResponseObject> dres = null;
                    if(!this.Abort) {
                        dres = ParseResults(sd, result);
                    }

                    // clear invalid items
                    if(!this.Abort && dres != null && dres.Count > 0) {
                        ClearInvalidOrUnneededItems(dres, sd.reg);
                    }

                    //if no reinsert proper entry in IUQUERY file
                    if(!this.Abort && dres != null && dres.Count > 0) {
                        PackageInstallationPending(dres);
                    }

                    // save results to temp file
                    if(!this.Abort && dres != null && dres.Count > 0) {
                        SaveResults(sd.url, dres);
                    }
                }
            }
            catch(Exception ex) {
                // could not connect to url, so give up
                iUpdateLib.MyLog(string.Format("Cannot read response from url {0}\r\nException: {1}", sd.url, ex.Message));
            }
            finally {
                // Removing the client in finally also covers cancelled and failed requests; Main's
                // shutdown wait depends on this.
                if(sr != null) { sr.Close(); }
                lock(this.wcl) {
                    wcl.Remove(sd.wc);
                }
            }
        }

        // must be protected
        private void PackageInstallationPending(Dictionary<int, ResponseObject> d) {
            FileStream fs = null;
            XmlSerializer xs = null;
            List<QueryResult> qr = iUpdateLib.GetListOfQueryResults(true, out fs, out xs);

            bool updateerr, changed = false;
            try {
                // A null stream means the list could not be opened for writing, and nothing is
                // merged.
                if(fs != null) {
                    //HINT: get values from responseobject (d)
                    foreach(KeyValuePair<int, ResponseObject> kvp in d) {
                        ResponseObject ro = kvp.Value;
                        updateerr = false;
                        //HINT: check against new values offered
                        foreach(QueryResult qrt in qr) {
                            if(ro.Program == qrt.Program) {
                                if(ro.Version != qrt.Version) {
                                    qrt.Version = ro.Version;
                                    qrt.State = QueryState.Initial;
                                    updateerr = changed = true;
                                    break;
                                } else {
                                    updateerr = true;
                                    break;
                                }
                            }
                        }
                        //HINT: if entry not found add proper entry in old values (qr)
                        if(!updateerr) {
                            QueryResult qrt = new QueryResult();
                            qrt.BaseUrl = ro.BaseUrl;
                            qrt.Program = ro.Program;
                            qrt.Version = ro.Version;
                            qrt.State = QueryState.Initial;
                            qr.Add(qrt);
                            changed = true;
                        }
                    }

                    // save new query
                    if(changed) {
                        // Truncates before serializing, because the new XML may be shorter than
                        // the old content.
                        fs.SetLength(0);
                        xs.Serialize(fs, qr);
                    }
                }
            }
            catch { }
            finally {
                if(fs != null) { fs.Close(); }
            }
        }

        #endregion

        #region Parsing response --------------------------------------------

        /// <summary>
        /// Expands the Dest placeholders of file i. A missing folder is created, with open
        /// permissions, only inside one of the allowed roots; otherwise null is returned. An
        /// existing folder is returned without the root check.
        /// </summary>
        private string ParseAndCreateDestination(ResponseObject ro, int i, iUpdateLib.RegClass reg) {
            string d = DoParsing(ro, i, Using.Dest, reg);
            if(!Directory.Exists(d)) {
                try {
                    if(!InFolders(d, reg)) { return null; }
                    Directory.CreateDirectory(d);
                    iUpdateLib.PermitEveryone(d);
                } catch { d = null; }
            }
            return d;
        }

        // Folders are made only inside those that %TEMP, %WIN32 and %PROG name
        private bool InFolders(string path, iUpdateLib.RegClass reg) {
            char sep = Path.DirectorySeparatorChar;
            try {
                string full = Path.GetFullPath(path.Replace('\\', sep)).TrimEnd(sep) + sep;
                foreach(string f in new string[] { iUpdateLib.TempDir, Environment.GetFolderPath(Environment.SpecialFolder.System), reg.LocalPath }) {
                    if(!string.IsNullOrEmpty(f) && full.StartsWith(Path.GetFullPath(f.Replace('\\', sep)).TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
            } catch { }
            return false;
        }

        private enum Using { Dest, Exec };
        /// <summary>
        /// Takes Dest of Data[i] or Exec[i]; an empty value becomes %TEMP. %TEMP turns into
        /// TempDir\Program, %WIN32 into the system folder and %PROG into the registered LocalPath,
        /// wherever they appear. Example: "%PROG\bin" with LocalPath D:\App gives D:\App\bin. A
        /// null LocalPath removes the %PROG text.
        /// </summary>
        private string DoParsing(ResponseObject ro, int i, Using u, iUpdateLib.RegClass reg) {
            string retv = null;

            string s = null;
            if(u == Using.Dest) {
                s = ro.Data[i].Dest;
            }
            else if(u == Using.Exec){
                s = ro.Exec[i];
            }
            if(s == null || s.Trim() == string.Empty) {
                s = @"%TEMP";
            }

            retv = s.Replace("%TEMP", string.Format(@"{0}\{1}", iUpdateLib.TempDir, ro.Program).Trim());
            retv = retv.Replace("%WIN32", Environment.GetFolderPath(Environment.SpecialFolder.System));
            retv = retv.Replace("%PROG", reg.LocalPath);

            return retv;
        }

        /// <summary>
        /// Filters each response in place. The matching registration is found by program name; with
        /// none, the whole response is dropped. Files are dropped when they have no URL or when a
        /// local copy at the resolved Dest is at least as new as the server date. Exec paths are
        /// expanded.
        /// </summary>
        private void ClearInvalidOrUnneededItems(Dictionary<int,ResponseObject> d, List<iUpdateLib.RegClass> reg) {
            List<int> tbr = new List<int>();
            string dest = null;
            foreach(KeyValuePair<int,ResponseObject> kvp in d) {
                ResponseObject ro = kvp.Value;
                // the index counts only the programs that went into the query: find the entry by name
                iUpdateLib.RegClass rc = null;
                foreach(iUpdateLib.RegClass r in reg) {
                    if(r.Program == ro.Program) { rc = r; break; }
                }
                if(rc == null) { tbr.Add(kvp.Key); continue; }

                // The loop walks backwards so that RemoveAt does not shift entries that have not
                // been visited yet.
                for(int i = ro.Data.Count - 1; i >= 0; i--) {
                    if(ro.Data[i].Url == null || ro.Data[i].Url.Trim() == string.Empty) {
                        ro.Data.RemoveAt(i);
                    }
                    else {
                        dest = null;
                        // A file with an empty Dest is kept without any freshness check, and its
                        // Dest stays empty.
                        if(!string.IsNullOrEmpty(ro.Data[i].Dest)) {
                            dest = ParseAndCreateDestination(ro, i, rc);
                        }
                        if(dest != null) { ro.Data[i].Dest = dest; }
                        if(dest != null) {
                            string fp = string.Format(@"{0}\{1}", dest, ro.Data[i].LocalName);
                            // Example: a server Date of 2006-10-13 04:19:11 UTC with a local file
                            // written later in UTC removes the entry. An older local file keeps it
                            // for download.
                            if(File.Exists(fp) && File.GetLastWriteTimeUtc(fp) >= ro.Data[i].Date) {
                                ro.Data.RemoveAt(i); // delete data and go on, also get new data in any case
                            }
                        }
                    }
                }

                for(int i = ro.Exec.Count - 1; i >= 0; i--) {
                    dest = DoParsing(ro, i, Using.Exec, rc);
                    if(dest != null) { ro.Exec[i] =  dest; }
                    string ed = Path.GetDirectoryName(ro.Exec[i]);
                    // A bare file name has no directory part, so no folder is created. Folders
                    // outside the allowed roots are also left alone.
                    if(!string.IsNullOrEmpty(ed) && InFolders(ed, rc)) {
                        try {
                            Directory.CreateDirectory(ed);
                            iUpdateLib.PermitEveryone(ed);
                        }
                        catch { }
                    }
                }

                // A response with no program is dropped. So is a licensed response with nothing
                // left to download; an unlicensed one stays even with no files.
                if(string.IsNullOrEmpty(kvp.Value.Program) || (ro.Data.Count == 0 && !string.IsNullOrEmpty(ro.License))) {
                    tbr.Add(kvp.Key);
                }
            }
            // Keys are collected first and removed afterwards, because the dictionary cannot
            // change while it is being enumerated.
            foreach(int x in tbr) {
                d.Remove(x);
            }
        }
        /// <summary>
        /// Writes the unlicensed responses to new&lt;hex hash of the URL&gt;.xml in FilesDir,
        /// replacing any earlier file. Licensed responses that are not yet Downloaded go to BITS
        /// instead, and CheckBITSDownloads then runs synchronously on this completion thread.
        /// </summary>
        private void SaveResults(string p, Dictionary<int, ResponseObject> d) {
            string fn = null;
            string dir = iUpdateLib.FilesDir;
            FileStream fs = null;

            List<ResponseObject> nd = null;
            Dictionary<string, ResponseObject> di = null;

            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            try {
                if(!this.Abort) {
                    if(!System.IO.Directory.Exists(dir)) {
                        System.IO.Directory.CreateDirectory(dir);
                        iUpdateLib.PermitEveryone(dir);
                    }
                    fn = string.Format(@"{0}\new{1:X}.xml", dir, p.GetHashCode());
                    fs = iUpdateLib.GetFS(fn, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    fs.SetLength(0);

                    nd = new List<ResponseObject>();
                    foreach(KeyValuePair<int, ResponseObject> kvp in d) {
                        if(string.IsNullOrEmpty(kvp.Value.License)) nd.Add(kvp.Value);
                        else {
                            QueryState res;
                            if((res = kvp.Value.GetState(lqr)) != QueryState.Downloaded) {
                                if(di == null) {
                                    di = new Dictionary<string, ResponseObject>();
                                }
                                // The key is "Program Version" plus SUFFIX, which CreateJob uses
                                // as the job display name. A later response with the same name
                                // replaces the earlier one.
                                string ss = string.Format("{0} {1} {2}", kvp.Value.Program, kvp.Value.Version, SUFFIX);
                                if(!di.ContainsKey(ss)) {
                                    di.Add(ss, kvp.Value);
                                }
                                else {
                                    di[ss] = kvp.Value;
                                }
                            }
                        }
                    }
                    XmlSerializer xmlSer = new XmlSerializer(nd.GetType());
                    xmlSer.Serialize(fs, nd);
                    fs.Close();
                    fs = null;
                    iUpdateLib.PermitEveryone(fn);
                }
                // BITS is only called after the XML file has been closed and its permissions set.
                if(!Abort && di != null) { CheckBITSDownloads(di); }
            }
            catch {
                iUpdateLib.MyLog(string.Format("Could not save file {0}", fn));
            }
            finally {
                // Reached with an open stream only if writing failed; the partial file is closed
                // and its permissions are still set.
                if(fs != null) { fs.Close(); iUpdateLib.PermitEveryone(fn); }
            }
        }
        /// <summary>
        /// Appends ro to the list in cmp&lt;hex hash of p&gt;.xml, creating the file if needed. An
        /// empty or unreadable file makes Deserialize throw, so the list starts fresh. The stream
        /// is truncated before the whole list is written back. Failures are ignored.
        /// </summary>
        public static void AddToCompleted(string p, string dir, ResponseObject ro) {
            string fn = string.Format(@"{0}\cmp{1:X}.xml", dir, p.GetHashCode());
            FileStream fs = null;
            List<ResponseObject> nd = null;
            try {
                fs = iUpdateLib.GetFS(iUpdateLib.RETRIES, iUpdateLib.DELAY, fn, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                XmlSerializer xmlSer = new XmlSerializer(typeof(List<ResponseObject>));
                try { nd = (List<ResponseObject>)xmlSer.Deserialize(fs); } catch { }
                if(nd == null) { nd = new List<ResponseObject>(); }
                nd.Add(ro);
                fs.SetLength(0);
                xmlSer.Serialize(fs, nd);
            } catch { }
            finally {
                if(fs != null) { fs.Close(); iUpdateLib.PermitEveryone(fn); }
            }
        }
        #endregion

        #region BITS Service -----------------------------------------------
        void CheckBITSDownloads(object unused) {
            CheckBITSDownloads(null); // the Dictionary overload: only the jobs BITS already holds
        }
        /// <summary>
        /// The monitor serializes the timer-driven check and the checks started from SaveResults on
        /// completion threads.
        /// </summary>
        void CheckBITSDownloads(Dictionary<string, ResponseObject> forBITS) {
            autoEvents[3].Reset();
            while(!Monitor.TryEnter(locking[3], MONITOR_DELAY)) {
                ;
            }
            try {
                if(!this.Abort) {
                    CheckBITSDownloads_Inner(forBITS);
                }
            } catch(Exception e) {
                iUpdateLib.MyLog("Exception in CheckBITSDownloads(): " + e.Message);
            } finally {
                Monitor.Exit(locking[3]);
                autoEvents[3].Set();
            }
        }

        /// <summary>
        /// Reads this service's BITS jobs first. With no dictionary, every transferred job is
        /// finalized using the ResponseObject stored with the job. With a dictionary, each display
        /// name is created, verified, re-created or finalized, and the query-result list is saved
        /// after each change.
        /// </summary>
        void CheckBITSDownloads_Inner(Dictionary<string,ResponseObject>forBITS) {
            IBackgroundCopyJob j = null; // job may be null if creation fails for whatever reason
            Dictionary<string, MyJobObject> jobs = new Dictionary<string, MyJobObject>();
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            string dir = iUpdateLib.DownloadDir;
            if(!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }

            // Access BITS and load jobs.
            LoadJobs(jobs, lqr);
            if(this.Abort) { return; }

            // go through jobs
            if(forBITS == null) {
                foreach(KeyValuePair<string, MyJobObject> kvp in jobs) {
                    MyJobObject jo = kvp.Value;
                    if(jo.transferred) {
                        ResponseObject ro = GetConnectedResponseObject(jo.j);
                        FinalizeJob(jo, lqr, ro);
                    }
                }
                iUpdateLib.SaveListOfQueryResults(lqr);
            }
            else {
                foreach(KeyValuePair<string, ResponseObject> kvp in forBITS) {
                    bool ok = true;

                    // first: check tags
                    if(this.Abort) break;
                    bool found = false, create = false;

                    // No job under this name: one is created unless the stored entry with the same
                    // BaseUrl, Program and Version is already Downloaded.
                    if(!jobs.ContainsKey(kvp.Key)) {
                        create = true;
                        foreach(QueryResult qr in lqr) {
                            if(kvp.Value.BaseUrl == qr.BaseUrl && kvp.Value.Program == qr.Program && kvp.Value.Version == qr.Version) {
                                found = true;
                                create = !(qr.State == QueryState.Downloaded);
                                break;
                            }
                            if(found) break;
                        }
                        if(!create) continue;

                        //create job
                        CreateJob(out j, kvp, lqr);

                        if(j != null) {
                            jobs.Add(kvp.Key, new MyJobObject(j));
                            // A newly created job is marked suspended only in this local object,
                            // so the verification and replacement block below skips it on this
                            // pass.
                            jobs[kvp.Key].suspended = true; // to make it pass from tests

                            // add files
                            AddFiles(j, dir, kvp, lqr);
                        }
                    } else if(jobs[kvp.Key].transferred) {
                        ok = true;
                    } else if(!jobs[kvp.Key].suspended) {
                        // Only a job that is still running is verified. The file list compared
                        // below comes from the job object after Enumerate.
                        jobs[kvp.Key].Enumerate();
                        if(!this.Abort) {
                            // Example: the response lists 3 files and the job holds 2, so ok is
                            // false and the job is cancelled and re-created.
                            if(jobs[kvp.Key].files.Count != kvp.Value.Data.Count) ok = false;
                            // only enter if there are same file numbers, otherwise set false right away
                            if(ok) { 
                                // second: check remote names of files
                                foreach(IBackgroundCopyFile f in jobs[kvp.Key].files) {
                                    bool isinner = false;
                                    string rn = null;
                                    f.GetRemoteName(out rn);
                                    for(int i = 0; i < kvp.Value.Data.Count; i++) {
                                        if(this.Abort) break;
                                        if(kvp.Value.Data[i].Url == rn) { // found
                                            isinner = true;
                                            break;
                                        }
                                    }
                                    if(!isinner) { ok = false; }
                                }
                            }
                        }

                        // third: check files inside object
                        if(this.Abort) break;
                        // This pass ends at the first job file whose remote name matches any
                        // listed URL. ok becomes false only when no file matches, which includes a
                        // job with no files.
                        if(ok) {
                            bool matched = false;
                            string rn = null;

                            for(int i = 0; i < jobs[kvp.Key].files.Count; i++) {
                                foreach(ResponseFileData rfd in kvp.Value.Data) {
                                    jobs[kvp.Key].files[i].GetRemoteName(out rn);
                                    if(rfd.Url == rn) {
                                        if(this.Abort) break;
                                        matched = true;
                                        break;
                                    }
                                }
                                if(this.Abort || matched) break;
                            }

                            if(!matched) ok = false;
                        }
                    }

                    if(!jobs.ContainsKey(kvp.Key)) { continue; }

                    //if Abort do not continue
                    if(!jobs[kvp.Key].suspended || jobs[kvp.Key].transferred) { // to make it pass from tests
                        if(this.Abort) break;

                        // if job is not ok (error) delete it and re-create it
                        if(!ok) {
                            // delete job
                            CancelEx(jobs[kvp.Key].j);
                            // The state is reset to Initial first; CreateJob then sets
                            // Downloading, or keeps Initial if it fails.
                            kvp.Value.SetState(lqr, QueryState.Initial);
                            jobs.Remove(kvp.Key);
                            j = null;

                            // create job and add files
                            CreateJob(out j, kvp, lqr);
                            if(j != null) {
                                jobs.Add(kvp.Key, new MyJobObject(j));
                                jobs[kvp.Key].suspended = true; // to make it pass from tests
                                // add files
                                AddFiles(j, dir, kvp, lqr);
                            }
                        }

                        // finalize everything
                        else if(jobs[kvp.Key].transferred) {
                            FinalizeJob(jobs[kvp.Key], lqr, kvp.Value);
                        }
                        iUpdateLib.SaveListOfQueryResults(lqr);
                    }
                }
            }
        }

        /// <summary>
        /// Complete ends the BITS job and makes the downloaded files available locally. The program
        /// is then marked Downloaded and appended to the completed list. If any step throws, the
        /// job is cancelled and the state reset to Initial, so a later query can offer it again.
        /// </summary>
        private void FinalizeJob(MyJobObject jo, List<QueryResult> lqr, ResponseObject ro) {
            try {
                CompleteEx(jo.j);
                ro.SetState(lqr, QueryState.Downloaded);
                AddToCompleted(ro.BaseUrl, iUpdateLib.FilesDir, ro);
            }
            catch {
                CancelEx(jo.j);
                ro.SetState(lqr, QueryState.Initial);
            }
        }

        // protected, will be needed by subsequent functions
        private void LoadJobs(Dictionary<string,MyJobObject> jobs, List<QueryResult> lqr) {
            bool changed = false;
            uint fetchd, i, celem = 0;
            IEnumBackgroundCopyJobs ejobs = null;
            // The manager is created once and reused on later calls.
            if(bcm == null) { bcm = (IBackgroundCopyManager)new BackgroundCopyManager(); } // create only once
            bcm.EnumJobs(0 /*BG_JOB_ENUM.BG_JOB_ENUM_DEFAULT*/, out ejobs);
            ejobs.GetCount(out celem);
            for(i = 0; !this.Abort && i < celem; i++) {
                fetchd = 0;
                IBackgroundCopyJob j = null;
                ejobs.Next(1, out j, out fetchd);
                if(fetchd == 1 && j != null) {
                    string name = null;
                    j.GetDisplayName(out name);
                    if(name.EndsWith(SUFFIX)) {
                        BG_JOB_STATE state;
                        j.GetState(out state);
                        if(state != BG_JOB_STATE.BG_JOB_STATE_CANCELLED) { // don't insert to jobs
                            if(state == BG_JOB_STATE.BG_JOB_STATE_ERROR || state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR) {
                                IBackgroundCopyError errobject = null;
                                string errorstr = null;
                                j.GetError(out errobject);
                                // The error text is requested in the thread's UI language.
                                errobject.GetErrorDescription((uint)Thread.CurrentThread.CurrentUICulture.LCID, out errorstr);
                                try {
                                    ResponseObject ro = GetConnectedResponseObject(j);
                                    foreach(QueryResult qr in lqr) {
                                        if(ro.SetState(lqr, QueryState.Initial)) { changed = true; break; }
                                    }
                                } catch { }
                                CancelEx(j);
                                iUpdateLib.MyLog(string.Format("BITS error description: {0}", errorstr));
                            }
                            else {
                                // The first job seen under a name is the one kept in the
                                // dictionary.
                                if(!jobs.ContainsKey(name)) { jobs.Add(name, new MyJobObject(j)); }
                                jobs[name].suspended = (state == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
                                jobs[name].transferred = (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
                            }
                        }
                    }
                }
            }
            // The list is saved only when resetting a failed job changed a state.
            if(changed) { iUpdateLib.SaveListOfQueryResults(lqr); }
        }

        // protected
        private bool ConnectJobToResponseObject(IBackgroundCopyJob job, Guid guid, ResponseObject responseObject) {
            try {
                StringWriter sw = null;
                try {
                    sw = new StringWriter();
                    ResponseObjectSerializer.Serialize(sw, responseObject);
                    sw.Flush();
                    job.SetDescription(sw.ToString());
                    return true;
                }
                finally {
                    if(sw != null) { sw.Close(); }
                }
            } catch {
                // cannot store in BITS. Will store in file instead
                try {
                    job.SetDescription(string.Empty);
                    // don't hold open
                    StreamWriter sw = null;
                    bool er = false;
                    string fn = string.Format("{0}\\{1}.xml", iUpdateLib.FilesDir, guid);
                    try {
                        ResponseObjectSerializer.Serialize(sw = new StreamWriter(fn), responseObject);
                    } catch {
                        er = true;
                    } finally {
                        if(sw != null) {
                            sw.Close();
                            if(er) { File.Delete(fn); }
                        }
                    }
                    return !er;
                } catch {
                    return false;
                }
            }
        }
        // protected
        private ResponseObject GetConnectedResponseObject(IBackgroundCopyJob rgelt) {
            ResponseObject res = null;
            string desc = null;
            rgelt.GetDescription(out desc);
            if(string.IsNullOrEmpty(desc)) {
                // get it from file
                StreamReader sr = null;
                Guid guid = Guid.Empty;
                rgelt.GetId(out guid);
                string fn = string.Format("{0}\\{1}.xml", iUpdateLib.FilesDir, guid);
                try {
                    // do not hold open
                    sr = new StreamReader(fn);
                    res = (ResponseObject)ResponseObjectSerializer.Deserialize(sr);
                }
                catch {
                    res = null;
                }
                finally {
                    if(sr != null) { sr.Close(); }
                }
                return res;
            }
            StringReader tmp = null;
            try {
                tmp = new StringReader(desc);
                res = (ResponseObject)ResponseObjectSerializer.Deserialize(tmp);
            }
            catch { }
            finally {
                if(tmp != null) { tmp.Close(); }
            }
            return res;
        }

        // protected
        private Guid GetId(IBackgroundCopyJob job) {
            Guid gd = Guid.Empty;
            if(job != null) {
                job.GetId(out gd);
            }
            return gd;
        }
        // protected
        private void CancelEx(IBackgroundCopyJob job) {
            if(job != null) {
                string fn = string.Format("{0}\\{1}.xml", iUpdateLib.FilesDir, GetId(job));
                job.Cancel();
                if(File.Exists(fn)) {
                    File.Delete(fn);
                }
            }
        }
        /// <summary>
        /// Same as CancelEx, but completes the job, which keeps the downloaded files.
        /// </summary>
        private void CompleteEx(IBackgroundCopyJob job) {
            if(job != null) {
                string fn = string.Format("{0}\\{1}.xml", iUpdateLib.FilesDir, GetId(job));
                job.Complete();
                if(File.Exists(fn)) {
                    File.Delete(fn);
                }
            }
        }
        #endregion

        #region Service Management
        /// <summary>
        /// Registry root for the settings read by Init, the install location and the per-host PCID
        /// subkeys.
        /// </summary>
        const string REGKEY = @"SOFTWARE\ZALTALIN Hellas\iUpdate";
        /// <summary>
        /// Appended to every job display name; LoadJobs relies on it to tell this service's jobs
        /// apart from others in BITS.
        /// </summary>
        const string SUFFIX = " (iUpdate)";

        #region AEA ----------------------------
        /// <summary>
        /// Creates a download job named by the dictionary key, with the response's priority, and
        /// binds the response to it. If the response cannot be stored, the job is cancelled and
        /// returned as null. In every case except a failed creation, the state is set and the list
        /// saved here.
        /// </summary>
        void CreateJob(out IBackgroundCopyJob job, KeyValuePair<string, ResponseObject> kvp, List<QueryResult> lqr) {
            Guid g = Guid.Empty;
            job = null;
            bcm.CreateJob(kvp.Key, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out g, out job);
            if(g == Guid.Empty || job == null) {
                iUpdateLib.MyLog(string.Format("Job creation failed '{0}'", kvp.Key));
                return;
            }
            job.SetPriority(kvp.Value.Priority);
            QueryState qst;
            if(ConnectJobToResponseObject(job, g, kvp.Value)) {
                qst = QueryState.Downloading;
            } else {
                CancelEx(job);
                job = null;
                qst = QueryState.Initial;
            }
            kvp.Value.SetState(lqr, qst);
            iUpdateLib.SaveListOfQueryResults(lqr); // save here
        }
        /// <summary>
        /// Downloads into DownloadDir\"Program Version", one file per entry named
        /// &lt;InitialIdx&gt;.tmp. Example: after ClearInvalidOrUnneededItems drops file 1 of
        /// three, the files are 0.tmp and 2.tmp. Any AddFile failure, Abort or an empty list
        /// cancels the job. Otherwise Resume starts the job, which BITS creates suspended.
        /// </summary>
        bool AddFiles(IBackgroundCopyJob job, string dir, KeyValuePair<string, ResponseObject> kvp, List<QueryResult> lqr) {
            if(job == null) { return false; }
            int numelem = 0;
            bool failed = false;
            _BG_FILE_INFO fin;
            // create directory if not exists
            string cdir = null;
            ResponseObject tro = kvp.Value;
            cdir = string.Format(@"{0}\{1}", dir, string.Format("{0} {1}", tro.Program, tro.Version).Trim());
            if(!Directory.Exists(cdir)) {
                Directory.CreateDirectory(cdir);
                iUpdateLib.PermitEveryone(cdir);
            }
            // add files
            for(int i = 0; !this.Abort && i < tro.Data.Count; i++) {
                fin = new _BG_FILE_INFO();
                fin.LocalName = string.Format(@"{0}\{1}.tmp", cdir, tro.Data[i].InitialIdx);
                fin.RemoteName = tro.Data[i].Url;
                try {
                    job.AddFile(fin.RemoteName, fin.LocalName);
                    numelem++;
                }
                catch {
                    failed = true;
                    break;
                }
            }

            bool ret;
            if(this.Abort || numelem == 0 || failed) {
                CancelEx(job);
                kvp.Value.SetState(lqr, QueryState.Initial);
                ret = false;
            } else {
                job.Resume();
                kvp.Value.SetState(lqr, QueryState.Downloading);
                ret = true;
            }
            iUpdateLib.SaveListOfQueryResults(lqr);
            return ret;
        }

        /// <summary>
        /// Reads the reply line by line into responses keyed by the first bracket number. Tags are
        /// matched case-insensitively, and only the first tag that matches a line is used. Example:
        /// "OK[0]=1.2" splits into "0" and "1.2", giving index 0 and Version 1.2. A non-numeric
        /// index parses as 0. Returns null when no line had a valid index.
        /// </summary>
        private Dictionary<int, ResponseObject> ParseResults(StateData sd, string result) {
            StringReader sr = null; string checkstring = null;
            string s1 = null, s2 = null, s3 = null;
            string[] tmps = null;
            ResponseObject ro;
            Dictionary<int, ResponseObject> dro = null;

            string[] targets = new string[] { "PROG[", "OK[", "LICENSE[", "URL[", "FILE[",
                                                  "DEST[", "DATE[", "EXEC[", "ERRORSTR[", "PCID" };
            int maxvar = targets.Length - 1;
            List<int> wrongones = null;

            try {
                sr = new StringReader(result);
                while(!this.Abort && (checkstring = sr.ReadLine()) != null) {
                    checkstring = checkstring.Trim();
                    if(checkstring == string.Empty) { continue; }
                    for(int i = 0; i <= maxvar; i++) {
                        if(checkstring.StartsWith(targets[i], StringComparison.InvariantCultureIgnoreCase)) {
                            int index = -1, subindex = -1;
                            // At most three parts are split off, so the last part keeps any
                            // further separators, such as '=' inside a URL query.
                            tmps = checkstring.Substring(targets[i].Length).Split(((i == maxvar) ? delim1 : delim2), 3, StringSplitOptions.RemoveEmptyEntries);
                            //find target
                            if(tmps.Length >= 1) {
                                s1 = tmps[0].Trim();
                                if(i == maxvar) {
                                    // A "PCID=abc" line yields one part, "abc", which is saved for
                                    // the host. index stays -1, so the break below ends processing
                                    // of that line.
                                    this.SavePCID(sd.url, s1);
                                }
                                else {
                                    int.TryParse(s1, out index);
                                }
                            }
                            else { s1 = string.Empty; }

                            //find value
                            if(tmps.Length >= 2) {
                                s2 = tmps[1].Trim();
                                // A second number, as in URL[0][1]=..., selects file entry 1 and
                                // takes its value from the third part. Without it, subindex is -1
                                // and entry 0 takes the second part.
                                if(!int.TryParse(s2, out subindex)) { subindex = -1; }
                            }
                            else { s2 = string.Empty; }

                            //find aux value
                            if(tmps.Length >= 3) {
                                s3 = tmps[2].Trim();
                            }
                            else { s3 = string.Empty; }

                            if(index < 0) { break; }

                            if(dro == null) { dro = new Dictionary<int, ResponseObject>(); }
                            if(!dro.ContainsKey(index)) {
                                ro = new ResponseObject();
                                System.Uri uri = new System.Uri(sd.url);
                                ro.BaseUrl = string.Format(@"{0}://{1}", uri.Scheme, uri.Authority);
                                dro.Add(index, ro);
                            }
                            // A tag without a value still creates the response entry but sets
                            // nothing on it.
                            if(tmps.Length < 2) { break; } // cancel
                            ro = dro[index];

                            // check index
                            if(i >= 3 && i <= 6) { CheckIndex(ro, (subindex >= 0) ? subindex : 0); }
                            else if(i == 7) { CheckExecIndex(ro, (subindex >= 0) ? subindex : 0); }

                            switch(i) {
                                case 0:
                                    ro.Program = s2;
                                    // set priority
                                    foreach(iUpdateLib.RegClass rc in sd.reg) {
                                        if(ro.Program == rc.Program) {
                                            // The priority comes from the first registered program
                                            // with the same name.
                                            ro.SetPriority(rc.Priority); break;
                                        }
                                    }
                                    break;
                                case 1: ro.Version = s2; break;
                                case 2: ro.License = s2; break;

                                case 3: if(subindex >= 0) { ro.Data[subindex].Url = s3; } else { ro.Data[0].Url = s2; } break;
                                case 4:
                                    if(subindex >= 0) { ro.Data[subindex].LocalName = s3; ro.Data[subindex].InitialIdx = subindex; }
                                    else { ro.Data[0].LocalName = s2; ro.Data[0].InitialIdx = 0; } break;
                                case 5: if(subindex >= 0) { ro.Data[subindex].Dest = s3; } else { ro.Data[0].Dest = s2; } break;
                                case 6:
                                    if(subindex >= 0) {
                                        DateTime dt;
                                        try {
                                            // 20061013041911
                                            dt = new DateTime(int.Parse(s3.Substring(0, 4)),
                                                int.Parse(s3.Substring(4, 2)),
                                                int.Parse(s3.Substring(6, 2)),
                                                int.Parse(s3.Substring(8, 2)),
                                                int.Parse(s3.Substring(10, 2)),
                                                int.Parse(s3.Substring(12, 2)),
                                                DateTimeKind.Utc);
                                        }
                                        catch {
                                            // A date that cannot be parsed, or one without a
                                            // subindex, counts as now. Such a file is always newer
                                            // than any local copy, so the freshness check keeps it
                                            // for download.
                                            dt = DateTime.UtcNow;
                                        }
                                        ro.Data[subindex].Date = dt;
                                    }
                                    else { ro.Data[0].Date = DateTime.UtcNow; } break;
                                case 7:
                                    if(subindex >= 0) { ro.Exec[subindex] = s3; }
                                    else { ro.Exec[0] = s2; } break;
                                case 8:
                                    // A non-empty ERRORSTR is logged and marks its index. Those
                                    // entries are removed only after all lines have been read, so
                                    // lines that come later cannot re-create them.
                                    if(!string.IsNullOrEmpty(s2)) {
                                        iUpdateLib.MyLog(string.Format("Error from url {0}\r\n{1}", sd.url, s2));
                                        if(wrongones == null) { wrongones = new List<int>(); }
                                        wrongones.Add(index);
                                    } break;
                            }
                            ro.LastUpdate = DateTime.UtcNow;
                            dro[index] = ro;
                            break;
                        }
                    }
                }
                if(!this.Abort) {
                    // remove files with error
                    if(dro != null && wrongones != null) {
                        for(int i = wrongones.Count - 1; i >= 0; i--) {
                            dro.Remove(wrongones[i]);
                        }
                    }
                    iUpdateLib.MyLog(string.Format("Response from url {0}\r\n{1}", sd.url, result), EventLogEntryType.Information);
                }

            }
            catch {
                // On an exception, the responses parsed so far are still returned, without the
                // ERRORSTR removal.
                iUpdateLib.MyLog(string.Format("Error parsing response from url {0}\r\n{1}", sd.url, result));
            }
            finally {
                if(sr != null) { sr.Close(); }
            }

            return dro;
        }
        void CheckExecIndex(ResponseObject ro, int idx) {
            // Pads with nulls, which DoParsing later treats as %TEMP.
            while(ro.Exec.Count <= idx) { ro.Exec.Add(null); }
        }
        void CheckIndex(ResponseObject ro, int idx) {
            while(ro.Data.Count <= idx) { ro.Data.Add(new ResponseFileData()); }
        }


        #region iMessage ------------------------------------------------
        /// <summary>
        /// Reloads the registration list, then handles each subfolder of the message root in turn.
        /// A folder is deleted recursively only when process_dir reports that every send succeeded.
        /// Other folders stay and are retried when the message timer next fires.
        /// </summary>
        void iMessageMain(object unused) {
            autoEvents[0].Reset();
            while(!Monitor.TryEnter(locking[0], MONITOR_DELAY)) {
                ;
            }

            if(!this.Abort) {
                try {
                    load_regclass();
                    if(!Directory.Exists(messageDir)) Directory.CreateDirectory(messageDir);
                    string[] dirs = Directory.GetDirectories(messageDir);
                    for(int i = 0; !this.Abort && i < dirs.Length; i++) if(process_dir(dirs[i])) {
                            try {
                                Directory.Delete(dirs[i], true);
                            } catch { }
                        }
                } catch { }
            }
            Monitor.Exit(locking[0]);
            autoEvents[0].Set();
        }

        /// <summary>
        /// Per-folder state: the config file path, the loaded message data, the PCID, the server
        /// host and the registry subkey for that host.
        /// </summary>
        private class cPROCDIR {
            public string conffile; public cDATA cd1; public string pcid;
            public string www_server;
            public string k1;
            public Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;

            public cPROCDIR(string subdir) {
                this.conffile = string.Format(@"{0}\~imessage.xml", subdir);
            }
            // SOFTWARE\\ZALTALIN Hellas\\iUpdate\\~~~~ --> this.www_server
            public bool send_file(string usrfile) {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("f", "1");
                if(pcid != null) { nvc.Add("pcid", pcid); }
                if(cd1.progname != null) { nvc.Add("progname", cd1.progname); }
                if(cd1.msgid == 0) {
                    if(cd1.userid != null) { nvc.Add("userid", cd1.userid); }
                    if(cd1.message != null) { nvc.Add("message", cd1.message); }
                    if(cd1.subject != null) { nvc.Add("subject", cd1.subject); }
                }
                else {
                    nvc.Add("msgid", cd1.msgid.ToString());
                }
                if(usrfile != null) {
                    try {
                        FileStream fs = new FileStream(usrfile, FileMode.Open);
                        using(SHA1Managed sha = new SHA1Managed()) {
                            byte[] hashresult = sha.ComputeHash(fs);
                            string resultstr = string.Empty;
                            // The SHA-1 hash is sent as uppercase hex, two digits per byte, e.g.
                            // byte 0x0A becomes "0A". If hashing fails, the form is still sent
                            // without the hash.
                            foreach(byte b in hashresult) { resultstr += b.ToString("X2"); }
                            nvc.Add("HASHUSRFILE", resultstr);
                        }
                        fs.Close();
                    }
                    catch(Exception ex) {
                        iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                    }

                }
                string url = string.Format("http://{0}/myweb/imessage.php", this.www_server);
                iFormSend ifs = new iFormSend(url, nvc);
                if(usrfile != null) { ifs.AddFile("USRFILE", usrfile); }
                string result = ifs.ExecuteStr();
                if(result == null) {
                    iUpdateLib.MyLog("iMessage", "Got no answer", EventLogEntryType.Warning);
                    return false;
                }
                string s1 = "Got answer for " + ((usrfile == null) ? "(no file)" : usrfile) + ": " + result;
                iUpdateLib.MyLog("iMessage", s1, EventLogEntryType.Information);

                // The reply is split on spaces and line breaks into tokens such as "MSGID=42",
                // "PCID=..." and "OK".
                string[] arr = result.Split(new char[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if(cd1.msgid == 0) {
                    for(int i = 0; i < arr.Length; i++) {
                        if(arr[i].StartsWith("MSGID=")) {
                            try {
                                // The new id is kept in memory and written back to the config
                                // file. Later files of this folder, and later runs, are then sent
                                // as follow-ups.
                                this.cd1.msgid = System.Convert.ToInt32(arr[i].Substring(6));
                                XmlSerializer xs = new XmlSerializer(typeof(cDATA));
                                StreamWriter sw = new StreamWriter(this.conffile);
                                try {
                                    xs.Serialize(sw, this.cd1);
                                } catch(Exception ex) {
                                    iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                                }
                                sw.Close();
                            } catch(Exception ex) {
                                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                            }
                            break;
                        }
                    }
                }
                if(pcid == null) {
                    for(int i = 0; i < arr.Length; i++) {
                        if(arr[i].StartsWith("PCID=")) {
                            try {
                                // Stored under the same per-host key that process_dir reads the
                                // PCID from; the key is created if missing.
                                Microsoft.Win32.RegistryKey rko = rk.OpenSubKey(k1, true);
                                if(rko == null) { rko = rk.CreateSubKey(k1); }
                                if(rko != null) { rko.SetValue("PCID", arr[i].Substring(5)); rko.Close(); }
                            } catch(Exception ex) {
                                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                            }
                            break;
                        }
                    }
                }
                bool hasOK = false;
                for(int i = 0; i < arr.Length; i++) {
                    if(arr[i] == "OK") {
                        if(usrfile != null) {
                            try {
                                File.Delete(usrfile);
                            }
                            catch { }
                        }
                        // go on deleting all
                        hasOK = true; break;
                    }
                }
                return hasOK;
            }
        }
        /// <summary>
        /// Loads the registration array from the machine-wide XML. A missing or unreadable file
        /// leaves rca null, so get_web_server returns null and every folder is skipped for this
        /// run.
        /// </summary>
        private void load_regclass() {
            this.rca = null;
            string regfile = string.Format(@"{0}\BrataNix\iUpdate.xml", CommonApplicationDataFolder);
            if(!File.Exists(regfile)) { return; }

            try {

                XmlSerializer xs = new XmlSerializer(typeof(iUpdateLib.RegClass[]));
                using(StreamReader sr = new StreamReader(regfile)) {
                    try {
                        this.rca = (iUpdateLib.RegClass[])xs.Deserialize(sr);
                    }
                    catch(Exception ex) {
                        iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                        return;
                    }
                }
            } catch(Exception ex) {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
            }
        }
        private iUpdateLib.RegClass[] rca = null;
        /// <summary>
        /// Case-insensitive match on the program name, returning that entry's Host. An exception
        /// from a malformed entry is logged and gives null.
        /// </summary>
        private string get_web_server(string progname) {
            if(this.rca == null) { return null; }
            try {
                for(int i = 0; i < rca.Length; i++) if(rca[i].Program.ToLower() == progname.ToLower()) { return rca[i].Host; }
            } catch(Exception ex) {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
            }
            return null;
        }

        /// <summary>
        /// The folder name must parse as an integer, e.g. "17"; "abc" returns false and the folder
        /// is kept. It also needs a readable config file and a known server. Each file other than
        /// the config is sent separately; a folder with none sends one message without an
        /// attachment.
        /// </summary>
        private bool process_dir(string subdir) {
            string lname = Path.GetFileName(subdir);
            try { Convert.ToInt32(lname); } catch { return false; }

            iUpdateMain.cPROCDIR pd = new cPROCDIR(subdir);
            if(!File.Exists(pd.conffile)) { return false; }

            iUpdateLib.MyLog("iMessage", "Processing catalog " + subdir, EventLogEntryType.Information);

            // load the conf file
            try {
                XmlSerializer xs = new XmlSerializer(typeof(cDATA));
                using(StreamReader sr = new StreamReader(pd.conffile)) {
                    try {
                        pd.cd1 = (cDATA)xs.Deserialize(sr);
                    }
                    catch(Exception ex) {
                        iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                        return false;
                    }
                }
            } catch(Exception ex) {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                return false;
            }

            pd.www_server = get_web_server(pd.cd1.progname);
            if(pd.www_server == null) {
                iUpdateLib.MyLog("iMessage", string.Format("www_server not defined for {0}", pd.cd1.progname), EventLogEntryType.Error);
                return false;
            }
            // The same per-host subkey layout under REGKEY that GetPCID and SavePCID use.
            pd.k1 = string.Format(REGKEY + @"\{0}", pd.www_server);

            try {
                Microsoft.Win32.RegistryKey rko = pd.rk.OpenSubKey(pd.k1);
                if(rko != null) {
                    pd.pcid = (string)rko.GetValue("PCID");
                    rko.Close();
                }
            }
            catch(Exception ex) {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
            }

            string[] files = Directory.GetFiles(subdir);
            List<string> fs = new List<string>();
            for(int i = 0; files != null && i < files.Length; i++) {
                string path = Path.GetFileName(files[i]);
                if(path == "." || path == ".." || path == "~imessage.xml") continue;
                fs.Add(files[i]);
            }

            bool go_on = true;
            if(fs.Count == 0) {
                iUpdateLib.MyLog("iMessage", "Try send no file", EventLogEntryType.Information);
                go_on = pd.send_file(null);
            }
            for(int i = 0; i < fs.Count; i++) {
                // Abort returns false, so the caller keeps the folder and unsent files are retried
                // later.
                if(this.Abort) return false;
                iUpdateLib.MyLog("iMessage", "Try send file " + fs[i], EventLogEntryType.Information);
                // One failed send makes the whole result false, but the remaining files are still
                // tried.
                if(!pd.send_file(fs[i])) { go_on = false; }
            }

            return go_on;
        }
        #endregion
        #endregion
        #endregion
    }
}
