/*
 * Runs as a hidden form with a tray icon that announces new program versions and finished
 * downloads, and installs the downloaded files when asked. On Shown the form hides, t1 starts and
 * the background worker begins looping; each time t1 sets Poll, the worker marshals DoPoll onto
 * the UI thread. DoPoll reconciles download folders with the query results, merges any new*.xml
 * and cmp*.xml response lists into TheList (keyed by program name, persisted to LSTFILE), drops
 * entries whose registered version has caught up, rebuilds the menus and shows a rate-limited
 * balloon. Menu items then install files, force a re-download, or open Browser windows. Install
 * failures are scheduled under RunOnce instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Xml.Serialization;
using com.bratanix;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace iUpdateLogin {
public partial class iUpdateLogin : Form {

    /// <summary>
    /// The persisted TheList, stored in FilesDir as an XML list of NotificationObject values; keys
    /// are rebuilt from each value's ro.Program on load.
    /// </summary>
    private static string LSTFILE= string.Format("{0}\\{1}", iUpdateLib.FilesDir, "TheList.xml");
    /// <summary>
    /// RETRIES and DELAY are passed to iUpdateLib.GetFS with every file this class opens.
    /// </summary>
    private const int RETRIES = 3;
    private const int DELAY = 500;
    /// <summary>
    /// Milliseconds handed to ShowBalloonTip; it can be overridden from the registry.
    /// </summary>
    private const int BALOONTIME = 15000;
    /// <summary>
    /// 300000 ms is five minutes between polls, used as t1's interval unless the registry overrides
    /// it.
    /// </summary>
    private const int POLLINGPERIOD = 300000;
    /// <summary>
    /// Tick 0 marks an entry that was never notified, so the interval check in DoPoll passes at
    /// once.
    /// </summary>
    private static DateTime Never= new DateTime(0, DateTimeKind.Utc);
    /// <summary>
    /// The most balloon mentions one entry gets per version within a run; the constructor resets
    /// the counters at each start.
    /// </summary>
    private const int NOTIFICATIONS = 3;
    /// <summary>
    /// 3600000 ms is one hour. The designer also uses this constant, not the registry-read field,
    /// as t's interval.
    /// </summary>
    private const int TIME_BETWEEN_NOTIFICATIONS = 3600000;
    /// <summary>
    /// Windows sends this message when the session is about to end.
    /// </summary>
    private const int WM_QUERYENDSESSION = 0x0011;
    /// <summary>
    /// Lets NewVersionItem_Click call OpenBrowser through Invoke; the instance is created on first
    /// use.
    /// </summary>
    private delegate void MyMethodCaller(ResponseObject ro);
    private MyMethodCaller mmc;
    /// <summary>
    /// One entry per program name, so a newer response for the same program replaces the older one
    /// instead of adding a second entry.
    /// </summary>
    public Dictionary<string, NotificationObject> TheList {
        get; private set;
    }
    /// <summary>
    /// Browser windows opened by OpenBrowser. Adds and removals are taken under a lock on the list.
    /// </summary>
    private List<Form> forms= new List<Form>();
    /// <summary>
    /// Holds two ResponseObject lists, both created empty so items can be added at once.
    /// </summary>
    private class lists {
        public List<ResponseObject> newl;
        public List<ResponseObject> cmpl;
        public lists() {
            newl= new List<ResponseObject>();
            cmpl= new List<ResponseObject>();
        }
    }
    /// <summary>
    /// Set by t1_Tick, read by the worker loop and cleared by DoPoll. It starts true, so the first
    /// loop pass polls immediately.
    /// </summary>
    public bool Poll= true;
    /// <summary>
    /// Set after an install was deferred to reboot. While it is set, FillMenus leaves the install
    /// and re-download menus disabled; nothing in this class clears it.
    /// </summary>
    public bool NoIdu;
    /// <summary>
    /// Set by WndProc when Windows asks whether the session may end.
    /// </summary>
    public bool systemShutdown;
    /// <summary>
    /// These start at the constants and are overwritten by ReadRegistry for each value it can
    /// parse.
    /// </summary>
    private int BaloonTime= BALOONTIME;
    private int PollingPeriod= POLLINGPERIOD;
    private int Notifications= NOTIFICATIONS;
    private int TimeBetweenNotifications= TIME_BETWEEN_NOTIFICATIONS;
    /// <summary>
    /// Created once, so every dynamically added menu item gets the same handler instance.
    /// </summary>
    private EventHandler InstallClickHandler;
    private EventHandler NewVersionClickHandler;
    private EventHandler ForceDownloadClickHandler;

    public iUpdateLogin() {
        bool haschanged= false;

        // ReadRegistry must run before t1.Interval is set so that a configured PollingPeriod
        // applies.
        InitializeComponent();
        ReadRegistry();

        t1.Interval= PollingPeriod;

        InstallClickHandler = new EventHandler(InstallItem_Click);
        NewVersionClickHandler = new EventHandler(NewVersionItem_Click);
        ForceDownloadClickHandler = new EventHandler(ForceDownloadItem_Click);
        TheList= new Dictionary<string, NotificationObject>();
        // Merges the saved list into the empty dictionary. A missing or unreadable file leaves it
        // empty.
        LoadTheList();
        // clear browser open field and notification counter on startup
        foreach(KeyValuePair<string, NotificationObject> o in TheList) {
            if(o.Value.BrowserOpen) {
                o.Value.BrowserOpen= false;
                haschanged= true;
            }
            // A used counter forces a save. A timestamp alone is cleared only in memory and
            // reaches the file with the next SaveTheList.
            if(o.Value.Notifications> 0) {
                o.Value.Notifications= 0;
                o.Value.LastNotification= Never;
                haschanged= true;
            } else if(o.Value.LastNotification> Never) {
                o.Value.LastNotification= Never;
                // don't want to call SaveTheList just for this
            }
        }
        // The file is written only when a browser flag or a counter actually changed.
        if(haschanged) {
            SaveTheList();
        }
    }

    /// <summary>
    /// Native calls used by RebootNow to enable the shutdown privilege and restart Windows.
    /// </summary>
    [DllImport("User32.dll", SetLastError=true)]
    static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

    /// <summary>
    /// Matches TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES entry. With Pack=1 the fields sit
    /// at offsets 0, 4 and 12 in 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    private struct TokPriv1Luid {
        public int Count;
        public long Luid;
        public int Attr;
    }
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    protected override void WndProc(ref Message m) {
        // Only records the query; the message still goes to base.WndProc, so the default answer is
        // unchanged.
        if(m.Msg== WM_QUERYENDSESSION) {
            systemShutdown= true;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Reads overrides from the program's key under HKLM, opened read-only. If the key is absent,
    /// every default stays in place.
    /// </summary>
    private void ReadRegistry() {
        string skey= "SOFTWARE\\ZALTALIN Hellas\\iUpdateLogin";
        RegistryKey k= null;
        object o= null;
        try {
            k= Registry.LocalMachine.OpenSubKey(skey);
            if(k!= null) {
                // Each value has its own try, so one value that is not a string or is not an
                // integer keeps its default without affecting the others.
                try {
                    o= k.GetValue("BaloonTime");
                    BaloonTime= Convert.ToInt32((string)o);
                } catch {}
                try {
                    o= k.GetValue("PollingPeriod");
                    PollingPeriod= Convert.ToInt32((string)o);
                } catch {}
                try {
                    o= k.GetValue("Notifications");
                    Notifications= Convert.ToInt32((string)o);
                } catch {}
                try {
                    o= k.GetValue("TimeBetweenNotifications");
                    TimeBetweenNotifications= Convert.ToInt32((string)o);
                } catch {}
            }
        } catch {
        } finally {
            // Runs on every path, so the key handle is released even when reading throws.
            if(k!= null) k.Close();
        }
    }

    public void LoadTheList() {
        FileStream fs= null;
        XmlSerializer xs= null;
        try {
            // OpenOrCreate lets the first run create the file. An empty or malformed file makes
            // Deserialize throw, and the catch leaves TheList as it was.
            fs= iUpdateLib.GetFS(RETRIES, DELAY,
                LSTFILE, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
            xs= new XmlSerializer(typeof(List<NotificationObject>));
            List<NotificationObject> l= (List<NotificationObject>)xs.Deserialize(fs);
            // Merges rather than replaces: loaded entries overwrite ones with the same program
            // name. If the file holds duplicates, the last one wins.
            foreach(NotificationObject no in l) {
                if(TheList.ContainsKey(no.ro.Program)) {
                    TheList[no.ro.Program]= no;
                } else {
                    TheList.Add(no.ro.Program, no);
                }
            }
        } catch {
        } finally {
            if(fs!= null) fs.Close();
            // Guarantees a usable dictionary even if every step above failed.
            if(TheList== null) {
                TheList= new Dictionary<string, NotificationObject>();
            }
        }
    }

    public void SaveTheList() {
        FileStream fs= null;
        XmlSerializer xs= null;
        try {
            // Exclusive sharing keeps other readers out while the file is being rewritten.
            fs= iUpdateLib.GetFS(RETRIES, DELAY,
                LSTFILE, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            xs= new XmlSerializer(typeof(List<NotificationObject>));
            // Truncates first, so a shorter XML document does not leave the tail of the old one
            // behind.
            fs.SetLength(0);
            List<NotificationObject> l= new List<NotificationObject>();
            foreach(KeyValuePair<string, NotificationObject> o in TheList) {
                l.Add(o.Value);
            }
            // Only the values are written. LoadTheList recreates the keys from each value's
            // ro.Program.
            xs.Serialize(fs, l);
        } catch {
        } finally {
            if(fs!= null) fs.Close();
        }
    }

    private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
        // The second button (No) is the default, so pressing Enter keeps the application running.
        if(MessageBox.Show(
            "If you close the application, you will not be "+
            "notified for updates!\r\nContinue?", this.Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2)== DialogResult.Yes) {
            // Stops the worker loop. FormClosing then waits until the worker is no longer busy.
            bg.CancelAsync();
            Close();
        }
    }

    /// <summary>
    /// Runs on the worker thread for the form's whole life. It stops only on cancellation, or on an
    /// exception, which is shown in a message box and ends polling.
    /// </summary>
    private void bg_DoWork(object sender, DoWorkEventArgs e) {
        try {
            while(!bg.CancellationPending) {
                if(Poll) {
                    // the poll changes the menus, the icon and TheList, which belong to the form's thread
                    Invoke(new MethodInvoker(DoPoll));
                }
                Application.DoEvents();
                // Cancellation is therefore noticed within about 200 ms, plus the length of any
                // poll in progress.
                Thread.Sleep(200);
            }
            e.Cancel= true;
        } catch(Exception ex) {
            MessageBox.Show(ex.Message);
        }

    }

    /// <summary>
    /// Converts version string to standard format
    /// </summary>
    /// <param name="v1"></param>
    /// <returns></returns>
    private string ConvertVersion(string v1) {
        // Puts a dot wherever the text switches between a digit-or-dot run and any other
        // character, so numbers and letters become separate parts. Example: "1.2b3" gives
        // "1.2.b.3", and "v1.0" gives "v.1.0".
        StringBuilder sb= new StringBuilder();
        bool lastisletter= false;
        bool isfirst= true;
        foreach(char c in v1) {
            if(c>= '0' && c<= '9' || c== '.') {
                if(lastisletter) {
                    sb.AppendFormat("{0}{1}", isfirst ? "" : ".", c);
                    lastisletter= false;
                } else {
                    sb.Append(c);
                }
            } else {
                if(!lastisletter) {
                    sb.AppendFormat("{0}{1}", isfirst ? "" : ".", c);
                    lastisletter= true;
                } else {
                    sb.Append(c);
                }
            }
            isfirst= false;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns zero if versions are equal
    /// Returns positive number if v2 is larger than v1.
    /// Returns negative number if v1 is larger than v2.
    /// </summary>
    /// <param name="v1"></param>
    /// <param name="v2"></param>
    /// <returns></returns>
    private int CompareVersions(string v1, string v2) {
        // Compares the converted versions part by part and stops at the first difference. Numeric
        // parts compare as integers, so "1.10" against "1.9" gives -1. Any other part uses a
        // culture string compare of v2 against v1. When all shared parts are equal, the side with
        // more parts is larger, so "1.2" against "1.2.1" gives 1.
        string s1= ConvertVersion(v1);
        string s2= ConvertVersion(v2);
        char[] delim= ".".ToCharArray();
        string[] sa1= s1.Split(delim);
        string[] sa2= s2.Split(delim);

        int maxlen= sa1.Length> sa2.Length ? sa1.Length : sa2.Length;
        int retvalue= 0;
        for(int i= 0; i< maxlen; i++) {
            if(i>= sa1.Length) {
                retvalue= 1;
            } else if(i>= sa2.Length) {
                retvalue= -1;
            } else {
                int n1, n2;
                bool b1= int.TryParse(sa1[i], out n1);
                bool b2= int.TryParse(sa2[i], out n2);
                if(b1 && b2) {
                    if(n2> n1) {
                        retvalue= 1;
                    } else if(n1> n2) {
                        retvalue= -1;
                    }
                } else {
                    retvalue= string.Compare(sa2[i], sa1[i]);
                }
            }
            if(retvalue!= 0) {
                break;
            }
        }
        return retvalue;
    }

    private void DoPoll() {
        Dictionary<string, List<iUpdateLib.RegClass>> rcs= null;

        // Cleared before the work, so the next t1 tick can request another poll.
        Poll= false;
        // Registered programs with their versions. These decide below whether a completed download
        // has been installed.
        rcs= iUpdateLib.LoadProgramRegistry();
        // Runs before the folders are scanned, so any cmp file it recreates is picked up in this
        // same poll.
        DoErrorCheck();
        string df= iUpdateLib.FilesDir;
        string[] newfiles= null;
        string[] cmpfiles= null;
        int nnotif= 0;
        int ninst= 0;
        // Converts the millisecond setting into a span; the default 3600000 gives one hour.
        TimeSpan betweenNotifications= new TimeSpan(0, 0, 0, 0, TimeBetweenNotifications);

        // If listing fails, both arrays stay null and are skipped.
        try {
            newfiles= Directory.GetFiles(df, "new*.xml");
            cmpfiles= Directory.GetFiles(df, "cmp*.xml");
        } catch {}
        // new* lists mark their entries as new versions. cmp* lists mark theirs as downloads ready
        // for installation.
        if(newfiles!= null && newfiles.Length> 0 && !bg.CancellationPending) ProcessFiles(newfiles, true);
        if(cmpfiles!= null && cmpfiles.Length> 0 && !bg.CancellationPending) ProcessFiles(cmpfiles, false);
        if(!bg.CancellationPending) {
            // must recheck if any of the items should be removed
            Dictionary<string, NotificationObject> newtl= new Dictionary<string, NotificationObject>();
            foreach(KeyValuePair<string, NotificationObject> o in TheList) {
                if(o.Value.ForInstallation) {
                    iUpdateLib.RegClass f= null;
                    foreach(KeyValuePair<string, List<iUpdateLib.RegClass>> kvp in rcs) {
                        foreach(iUpdateLib.RegClass o1 in kvp.Value) {
                            if(o1.Program== o.Key) {
                                f= o1; break;
                            }
                        }
                        if(f!= null) break;
                    }
                    // Example: registered "1.2" and downloaded "1.3" gives 1, so the entry is kept
                    // and counts as installable if its query result is COMPLETE. If the program is
                    // not registered, or its version is equal or newer, the else branch removes
                    // the entry.
                    if(f!= null && CompareVersions(f.Version, o.Value.ro.Version)> 0) {
                        newtl.Add(o.Key, o.Value);
                        List<QueryResult> l2= iUpdateLib.GetListOfQueryResults();
                        if(o.Value.ro.GetState(l2)== QueryState.COMPLETE) {
                            ninst++;
                        }
                    } else {
                        // The entry is installed or unregistered, so its download folder is
                        // deleted and its query result is marked DONE_INSTALLED.
                        string so= string.Format("{0}\\{1} {2}", iUpdateLib.DownloadDir,
                           o.Value.ro.Program, o.Value.ro.Version).Trim();
                        if(Directory.Exists(so)) Directory.Delete(so, true);
                        List<QueryResult> lqr= iUpdateLib.GetListOfQueryResults();
                        o.Value.ro.SetState(lqr, QueryState.DONE_INSTALLED);
                        iUpdateLib.SaveListOfQueryResults(lqr);
                    }
                } else {
                    newtl.Add(o.Key, o.Value);
                    nnotif++;
                }
            }

            // Saving the rebuilt list makes the removed entries disappear from the file as well.
            TheList= newtl;
            SaveTheList();

            // Nothing is pending, so the balloon text is cleared and all three menus are disabled.
            if(nnotif== 0 && ninst== 0) {
                // take icon off screen - no updates found
                ico.Tag= snv.Tag= null;
                ico.BalloonTipText= string.Empty;
                snv.Enabled= idu.Enabled= frd.Enabled= false;
            } else {
                FillMenus();

                // show notification
                DateTime utn= DateTime.UtcNow;
                int nbal= 0;
                string ss= string.Empty;

                if(ninst> 0) {
                    ss+= "Download(s) complete:";
                    foreach(KeyValuePair<string, NotificationObject> o in TheList) {
                        if(o.Value.Notifications< Notifications &&
                            utn> (o.Value.LastNotification+ betweenNotifications) &&
                            o.Value.ForInstallation) {
                            o.Value.Notifications++;
                            o.Value.LastNotification= utn;
                            ss+= string.Format("\r\n{0} {1}", o.Value.ro.Program, o.Value.ro.Version).TrimEnd();
                            nbal++;
                        }
                    }
                    ss+= "\r\n\r\n";
                }
                if(nnotif> 0) {
                    ss+= "New version(s):";
                    foreach(KeyValuePair<string, NotificationObject> o in TheList) {
                        if(o.Value.Notifications< Notifications &&
                            utn> (o.Value.LastNotification+ betweenNotifications) &&
                            !o.Value.ForInstallation) {
                            o.Value.Notifications++;
                            o.Value.LastNotification= utn;
                            ss+= string.Format("\r\n{0} {1}", o.Value.ro.Program, o.Value.ro.Version).TrimEnd();
                            nbal++;
                        }
                    }
                    ss+= "\r\n";
                }
                // The counters that were just incremented are saved, and the balloon is shown,
                // only when at least one entry qualified.
                if(nbal> 0) {
                    SaveTheList();
                    // Trim drops the trailing blank lines added after each section.
                    ico.BalloonTipText= ss.Trim();
                    ico.ShowBalloonTip(BaloonTime);
                }
            }
        }
    }

    /// <summary>
    /// Reconciles the stored query results with the folders in DownloadDir. It runs only when there
    /// is at least one query result.
    /// </summary>
    private void DoErrorCheck() {
        // check if anything wrong has occurred in this session
        string df= iUpdateLib.DownloadDir;
        string[] dirs= null;
        List<QueryResult> lqr= iUpdateLib.GetListOfQueryResults();

        if(lqr!= null && lqr.Count> 0) {
            // dirs[i] keeps the expected folder of each result at its original index. The loop
            // runs backwards so that RemoveAt(i) never shifts a result not yet visited.
            dirs= new string[lqr.Count];

            for(int i= lqr.Count- 1; i>= 0; i--) {
                QueryResult tqr= lqr[i];
                string tdir= Path.Combine(df, string.Format("{0} {1}",
                    tqr.Program, tqr.Version));
                dirs[i]= tdir;
                bool exists= Directory.Exists(tdir);

                // A download that claims progress or completion but has no folder starts over from
                // VIRGIN.
                if(tqr.State== QueryState.COMPLETE ||
                    tqr.State== QueryState.IN_PROGRESS) {
                    if(!exists) {
                        // download directory doesn't exist
                        tqr.State= QueryState.VIRGIN;
                    }
                }

                // A COMPLETE result whose folder still exists was never marked installed. Without
                // a response object it is discarded together with its folder. Otherwise its cmp
                // file is recreated, if missing, so that DoPoll lists it again.
                if(tqr.State== QueryState.COMPLETE) {
                    if(exists) {
                        // somehow we didn't mark it "done_installed"
                        if(tqr.ro== null) {
                            // must delete this entry
                            Directory.Delete(tdir, true);
                            lqr.RemoveAt(i);
                        } else {
                            // check for completed file
                            string s1= string.Format("{0}\\cmp{1:X}.xml",
                                iUpdateLib.FilesDir,
                                tqr.ro.BaseUrl.GetHashCode());
                            if(!File.Exists(s1)) {
                                // create completed file
                                iUpdateMain.AddToCompleted(tqr.ro.BaseUrl,
                                    iUpdateLib.FilesDir, tqr.ro);
                            }
                        }
                    }
                }
            }
            // Saved before the cleanup, so the state changes above persist even if deleting a
            // folder throws.
            iUpdateLib.SaveListOfQueryResults(lqr);
            // delete any other download directories
            string[] di2= Directory.GetDirectories(iUpdateLib.DownloadDir);
            if(di2!= null) {
                // Any folder in DownloadDir that matches no query result's expected path, compared
                // as an exact string, is deleted with its contents.
                foreach(string s1 in di2) {
                    bool found= false;
                    foreach(string s2 in dirs) {
                        if(s2== s1) {
                            found= true; break;
                        }
                    }
                    if(!found) {
                        Directory.Delete(s1, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds all three drop-downs from TheList. Each item carries its NotificationObject in Tag,
    /// which the click handlers read back.
    /// </summary>
    private void FillMenus() {
        idu.DropDownItems.Clear();
        frd.DropDownItems.Clear();
        // fill menu with Advanced Install
        List<QueryResult> lqr= iUpdateLib.GetListOfQueryResults();
        foreach(KeyValuePair<string, NotificationObject> o in TheList) {
            // Install and re-download items are offered only for download entries whose query
            // result is COMPLETE.
            if(o.Value.ForInstallation &&
                o.Value.ro.GetState(lqr)== QueryState.COMPLETE) {
                string s1= string.Format("{0} {1}", o.Value.ro.Program,
                    o.Value.ro.Version).Trim();
                ToolStripItem ti= idu.DropDownItems.Add(s1);
                ti.Tag= o.Value;
                ti.Click+= this.InstallClickHandler;
                ti= frd.DropDownItems.Add(s1);
                ti.Tag= o.Value;
                ti.Click+= this.ForceDownloadClickHandler;
            }
        }
        // Both stay disabled while NoIdu is set, even when completed downloads exist.
        idu.Enabled= frd.Enabled= (idu.DropDownItems.Count>0 && !NoIdu);
        // fill menu with new versions
        snv.DropDownItems.Clear();
        foreach(KeyValuePair<string, NotificationObject> o in TheList) {
            if(!o.Value.ForInstallation) {
                string s1= string.Format("{0} {1}", o.Value.ro.Program,
                    o.Value.ro.Version).Trim();
                ToolStripItem ti= snv.DropDownItems.Add(s1);
                ti.Tag= o.Value;
                ti.Click+= this.NewVersionClickHandler;
            }
        }
        snv.Enabled= (snv.DropDownItems.Count>0);
    }

    /// <summary>
    /// Clicks from anything other than a tagged menu item are ignored.
    /// </summary>
    private void ForceDownloadItem_Click(object sender, EventArgs e) {
        ToolStripItem tsi= sender as ToolStripItem;
        if(tsi== null) return;
        NotificationObject no= tsi.Tag as NotificationObject;
        if(no== null) return;
        ForceDownload(no);
    }

    private void ForceDownload(NotificationObject no) {
        // A warning that asks for confirmation, with No as the default button; any answer but Yes
        // aborts.
        if(DialogResult.Yes!= MessageBox.Show(
                "Αυτή η εντολή ενδέχεται να διαγράψει αρχεία από τις τελικές τους θέσεις.\n"+
                "Συνεχίστε μόνο αν είστε απολύτως σίγουροι ότι ξέρετε τι κάνετε!\n\n"+
                "Είστε σίγουρος/η ότι θέλετε να προχωρήσετε;", "ΠΡΟΣΟΧΗ",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2)) return;
        // delete TMP file
        string thefiles= iUpdateLib.DownloadDir;
        string theupd= string.Format("{0} {1}", no.ro.Program, no.ro.Version).Trim();
        // Deletes each data item's .tmp file, named by InitialIdx inside "DownloadDir\Program
        // Version". It also deletes the item's installed copy at Dest\LocalName, or beside the
        // .tmp file when Dest is empty. A file that cannot be deleted is skipped silently.
        for(int i= 0; i< no.ro.Data.Count; i++) {
            string s2= string.Format("{0}\\{1}\\{2}.tmp", thefiles,
                theupd, no.ro.Data[i].InitialIdx);
            bool bDestEmpty= string.IsNullOrEmpty(no.ro.Data[i].Dest);

            try {
                File.Delete(s2);
            } catch {
            }
            string s1;
            if(bDestEmpty) {
                s1= string.Format("{0}\\{1}", Path.GetDirectoryName(s2),
                    no.ro.Data[i].LocalName);
            } else {
                s1= string.Format("{0}\\{1}", no.ro.Data[i].Dest,
                    no.ro.Data[i].LocalName);
            }
            try {
                File.Delete(s1);
            } catch {
            }
        }
        List<QueryResult> lqr= iUpdateLib.GetListOfQueryResults();
        // Resets the first query result with the same BaseUrl and Program to VIRGIN and attaches
        // this response, so the download starts again.
        foreach(QueryResult qr in lqr) {
            if(qr.BaseUrl== no.ro.BaseUrl &&
                qr.Program== no.ro.Program) {
                if(qr.ro!= no.ro) qr.ro= no.ro;
                qr.State= QueryState.VIRGIN;
                break;
            }
        }
        iUpdateLib.SaveListOfQueryResults(lqr);
        // The entry is dropped from TheList so it is not offered again until a new cmp file brings
        // it back.
        TheList.Remove(no.ro.Program);
        SaveTheList();
        // Creates the $$$1.TMP marker file, the same one "Check now!" writes.
        CheckNow.PerformClick();
        FillMenus();
    }

    private void InstallItem_Click(object sender, EventArgs e) {
        ToolStripItem tsi= sender as ToolStripItem;
        if(tsi== null) return;
        NotificationObject no= tsi.Tag as NotificationObject;
        if(no== null) return;
        // Both menus stay disabled during the install because InstallIt pumps messages while
        // external programs run.
        idu.Enabled= frd.Enabled= false;
        InstallIt(no);
        idu.Enabled= frd.Enabled= true;
    }

    private void InstallIt(NotificationObject no) {
        int k;
        bool deferred= false, failed= false, destEmpty;
        string thefiles= iUpdateLib.DownloadDir;
        string theupd= string.Format("{0} {1}", no.ro.Program, no.ro.Version).Trim();

        // copy files
        for(k= 0; k< no.ro.Data.Count; k++) {
            string s2= string.Format("{0}\\{1}\\{2}.tmp", thefiles,
                theupd, no.ro.Data[k].InitialIdx);
            destEmpty= string.IsNullOrEmpty(no.ro.Data[k].Dest);
            string s3= destEmpty ? Path.GetDirectoryName(s2) : null;
            string s4;
            if(destEmpty) {
                s4= string.Format("{0}\\{1}", s3, no.ro.Data[k].LocalName);
            } else {
                s4= string.Format("{0}\\{1}", no.ro.Data[k].Dest, no.ro.Data[k].LocalName);
            }
            // perform tasks
            try {
                if(File.Exists(s2)) {
                    // The timestamp is stamped on the source first, so the copy carries the item's
                    // Date.
                    File.SetLastWriteTimeUtc(s2, no.ro.Data[k].Date);
                    if(File.Exists(s4)) File.Delete(s4);
                    string s5= Path.GetDirectoryName(s4);
                    if(!Directory.Exists(s5)) Directory.CreateDirectory(s5);
                    File.Copy(s2, s4);
                }
            } catch {
                // File.Delete failed so schedule copy with reboot action
                if(AddRebootAction(s2, s4)) {
                    deferred= true;
                } else {
                    failed= true;
                    break;
                }
            }
        }
        if(failed || deferred) {
            // we have file conflict, deal with it; a copy that could not be deferred fails the install
            for(k= 0; !failed && k< no.ro.Exec.Count; k++) {
                if(!AddRebootAction(no.ro.Exec[k])) {
                    failed= true;
                    break;
                }
            }
            if(!failed) {
                DialogResult dr= MessageBox.Show("Η αντιγραφή των αρχείων απέτυχε.\n"+
                    "Θα επαναληφθεί κατά την επανεκκίνηση του συστήματος.\n"+
                    "Επίσης μέχρι τότε δεν επιτρέπεται εγκατάσταση νέων ενημερώσεων.\n"+
                    "Θέλετε να κάνετε επανεκκίνηση τώρα;", "ΛΑΘΟΣ",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);
                // Blocks further installs from the menus, because the deferred copies have not
                // happened yet.
                NoIdu= true;
                FillMenus();
                if(dr== DialogResult.Yes) {
                    RebootNow();
                }
            } else {
                MessageBox.Show("Η εγκατάσταση αντιμετώπισε σοβαρό πρόβλημα "+
                    "και δεν ολοκληρώθηκε.\nΕπικοινωνήστε άμεσα με τον προμηθευτή σας.",
                    "ΛΑΘΟΣ");
            }
            return;
        }

        // execute programs
        for(k= 0; k< no.ro.Exec.Count; k++) {
            try {
                using(Process p= Process.Start(no.ro.Exec[k])) {
                    while(true) {
                        p.WaitForExit(100);
                        if(p.HasExited) break;
                        Application.DoEvents();
                    }
                }
            } catch {
                // A failure on an http: or https: entry is ignored. Any other failure stops the
                // remaining commands and leaves the query results unchanged.
                if(!no.ro.Exec[k].StartsWith("http:") && !no.ro.Exec[k].StartsWith("https:")) {
                    failed= true;
                    MessageBox.Show(string.Format(
                        "Απέτυχε η εκτέλεση της εφαρμογής \"{0}\"\n"+
                        "Πρέπει να εκτελέσετε τις ενέργειες εγκατάστασης χειροκίνητα.\n",
                        no.ro.Exec[k]), "ΛΑΘΟΣ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                }
            }
        }

        if(!failed) {
            // store the installed response with its query result
            List<QueryResult> lqr= iUpdateLib.GetListOfQueryResults();
            foreach(QueryResult qr in lqr) {
                if(qr.BaseUrl== no.ro.BaseUrl &&
                    qr.Program== no.ro.Program) {
                    if(qr.ro!= no.ro) qr.ro= no.ro;
                    iUpdateLib.SaveListOfQueryResults(lqr);
                    break;
                }
            }
            FillMenus();
        }
    }

    private void RebootNow() {
        bool done= false;
        IntPtr htok= IntPtr.Zero;
        TokPriv1Luid tp;
        tp.Count= 1;
        tp.Luid= 0;
        tp.Attr= 2; // SE_PRIVILEGE_ENABLED
        try {
            // a reboot needs the shutdown privilege enabled in this process's token
            done= OpenProcessToken(GetCurrentProcess(), 0x28, ref htok) && // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
                LookupPrivilegeValue(null, "SeShutdownPrivilege", ref tp.Luid) &&
                AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) &&
                Marshal.GetLastWin32Error()== 0 &&
                ExitWindowsEx(2, 0); // EWX_REBOOT
        } catch {
        } finally {
            // Closes the token handle whether or not the sequence succeeded.
            if(htok!= IntPtr.Zero) CloseHandle(htok);
        }
        if(!done) {
            MessageBox.Show("Η επανεκκίνηση απέτυχε.\nΕπανεκκινήστε τον υπολογιστή χειροκίνητα.", "ΛΑΘΟΣ");
        }
    }

    /// <summary>
    /// Schedules one command to run at the next logon. The value name is the hexadecimal hash of
    /// the command, so scheduling the same command twice overwrites the value instead of adding
    /// another. It returns false when the HKLM key cannot be written.
    /// </summary>
    private bool AddRebootAction(string p) {
        bool retval= false;
        try {
            RegistryKey rk= Registry.LocalMachine.CreateSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
            if(rk!= null) {
                rk.SetValue(p.GetHashCode().ToString("X"), string.Format("\"{0}\"", p));
                rk.Close();
                retval= true;
            }
        } catch {
        }
        return retval;
    }

    /// <summary>
    /// Schedules a COPY of srcfile onto destfile for the next logon. Example: a source "X\App
    /// 1.0\0.tmp" and a destination "Y\a.exe" store CMD /C COPY "X\App 1.0\0.tmp" "Y\a.exe", named
    /// by the hash of the source path.
    /// </summary>
    private bool AddRebootAction(string srcfile, string destfile) {
        bool retval= false;
        try {
            // a quote would break out of the quoted command arguments
            if((srcfile!= null && srcfile.Contains("\"")) ||
                (destfile!= null && destfile.Contains("\""))) return retval;
            RegistryKey rk= Registry.LocalMachine.CreateSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
            if(rk!= null) {
                rk.SetValue(srcfile.GetHashCode().ToString("X"),
                    string.Format("CMD /C COPY \"{0}\" \"{1}\"", srcfile, destfile));
                rk.Close();
                retval= true;
            }
        } catch {
        }
        return retval;
    }

    /// <summary>
    /// Each file holds a serialized list of ResponseObject values. newitems is true for new* files,
    /// whose entries become new-version entries, and false for cmp* files, whose entries become
    /// download entries.
    /// </summary>
    private void ProcessFiles(string[] newfiles, bool newitems) {
        FileStream fs= null;
        XmlSerializer xs= new XmlSerializer(typeof(List<ResponseObject>));
        List<ResponseObject> l= null;
        foreach(string s1 in newfiles) {
            // Cancellation leaves the remaining files for a later poll.
            if(bg.CancellationPending) return;
            bool read= false;
            try {
                // Exclusive sharing keeps this read from overlapping another writer of the same
                // file.
                fs= iUpdateLib.GetFS(RETRIES, DELAY,
                    s1, FileMode.Open, FileAccess.Read, FileShare.None);
                l= (List<ResponseObject>)xs.Deserialize(fs);
                if(l!= null) {
                    foreach(ResponseObject ro in l) {
                        try {
                            // An existing entry keeps its object. A version change resets its
                            // counter and reclassifies it by the file type. The response is
                            // replaced in every case. A missing key throws KeyNotFoundException,
                            // and the catch creates the entry instead.
                            NotificationObject no= TheList[ro.Program];
                            if(no.ro.Version!= ro.Version) {
                                no.Notifications= 0;
                                no.ForInstallation= !newitems;
                            }
                            no.ro= ro;
                        } catch(KeyNotFoundException) {
                            NotificationObject no= new NotificationObject();
                            no.ro= ro;
                            no.Notifications= 0;
                            no.ForInstallation= !newitems;
                            no.BrowserOpen= false;
                            TheList.Add(ro.Program, no);
                        }
                    }
                    // Saved after each file, so the merged entries persist even if a later file
                    // fails.
                    SaveTheList();
                }
                // Closing here and nulling fs is what lets the finally block delete the file. A
                // file that fails to open or parse is only closed and stays in place.
                fs.Close();
                fs= null;
                read= true;
            } catch {
            } finally {
                if(fs!= null) {
                    fs.Close();
                } else if(read) {
                    // a file that could not be opened yet is read on a later poll
                    try { File.Delete(s1); } catch {}
                }
            }
        }
    }

    private void iUpdateLogin_FormClosing(object sender, FormClosingEventArgs e) {
        // Hiding the icon first stops it from lingering in the tray after exit.
        ico.Visible= false;
        bg.CancelAsync();
        // The worker may be blocked in Invoke, waiting for this thread. Pumping messages lets that
        // DoPoll finish, so the worker can see the cancellation and end.
        while(bg.IsBusy) {
            // without this it doesn't work
            Application.DoEvents();
        }
    }

    public void RemoveForm(Form f) {
        lock(forms) {
            forms.Remove(f);
        }
    }

    /// <summary>
    /// The Browser receives this form and the response. It is recorded in forms before it is shown,
    /// so the lookup in NewVersionItem_Click can find it.
    /// </summary>
    private void OpenBrowser(ResponseObject ro) {
        Form f= new Browser(this, ro);
        lock(forms) {
            forms.Add(f);
        }
        f.Show();
    }

    private void NewVersionItem_Click(object sender, EventArgs e) {
        ToolStripItem tsi= sender as ToolStripItem;
        if(tsi== null) return;
        NotificationObject no= tsi.Tag as NotificationObject;
        if(no== null) return;
        // Opens a browser when the entry has none. Otherwise the first open Browser with the same
        // Program is focused. Every item in forms is cast to Browser.
        if(!no.BrowserOpen) {
            // call browser and keep look
            if(mmc== null) {
                mmc= new MyMethodCaller(OpenBrowser);
            }
            this.Invoke(mmc, new object[]{ no.ro });
        } else {
            // bring existing browser to front
            foreach(Browser o in forms) {
                if(o.Program== no.ro.Program) {
                    o.Focus();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Only creates an empty $$$1.TMP marker in FilesDir, truncating any existing one; this class
    /// never reads it.
    /// </summary>
    private void CheckNow_Click(object sender, EventArgs e) {
        using(FileStream fs= File.Create(
            string.Format("{0}\\$$$1.TMP", iUpdateLib.FilesDir))) {
            fs.Close();
        }
    }

    /// <summary>
    /// Writes the $$$2.TMP marker and disables the item until t fires.
    /// </summary>
    private void toolStripMenuItem2_Click(object sender, EventArgs e) {
        // other menu functions
        using(FileStream fs= File.Create(
            string.Format("{0}\\$$$2.TMP", iUpdateLib.FilesDir))) {
            fs.Close();
            toolStripMenuItem2.Enabled= false;
            t.Enabled= true;
        }
    }

    /// <summary>
    /// t acts as a one-shot timer: after TIME_BETWEEN_NOTIFICATIONS (one hour by default) it
    /// re-enables the item and stops itself.
    /// </summary>
    private void t_Tick(object sender, EventArgs e) {
        t.Enabled= false;
        toolStripMenuItem2.Enabled= true;
    }

    private void ico_BalloonTipClicked(object sender, EventArgs e) {
        // Clicking the balloon clicks every new-version item, opening or focusing one browser per
        // new version.
        if(snv.Enabled) {
            foreach(ToolStripItem m in snv.DropDownItems) {
                m.PerformClick();
            }
        }
    }

    private void iUpdateLogin_Shown(object sender, EventArgs e) {
        // The form serves only as the owner of the icon, the timers and the message loop, so it is
        // hidden as soon as it first appears.
        this.Visible= false;
        this.ico.Visible= true;
        // the polling timer ticks on this thread, which runs the message loop
        t1.Enabled= true;
        // Since Poll starts true, the worker polls right away instead of waiting for the first t1
        // tick.
        bg.RunWorkerAsync();
    }

    private void toolStripMenuItem3_Click(object sender, EventArgs e) {
        // The About form is shown modally and disposed as soon as it closes.
        using(FormAbout fa= new FormAbout()) {
            fa.ShowDialog();
        }
    }

    private void t1_Tick(object sender, EventArgs e) {
        // Only requests a poll; the worker loop picks it up within about 200 ms.
        Poll= true;
    }

    private void iUpdateLogin_SizeChanged(object sender, EventArgs e) {
        // Minimizing sends the form back to the tray instead of the taskbar.
        if(this.WindowState== FormWindowState.Minimized) {
            this.Visible= false;
            this.ico.Visible= true;
        }
    }
}
}
