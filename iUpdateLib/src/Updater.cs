/*
 * Holds the data an updater keeps about server responses, a helper that sends form fields and
 * files by HTTP POST, and COM declarations for Background Intelligent Transfer Service (BITS) job
 * interfaces. ResponseObject records its own progress in a caller-owned List<QueryResult>, keyed
 * by BaseUrl, Program and Version, and turns an integer priority into a BG_JOB_PRIORITY. An
 * iFormSend is used by calling Execute, ExecuteStr or ExecuteFileOut. Each of these runs mainExec
 * to build and send the request, then reads the reply; every failure leaves its text in message.
 * MyJobObject wraps one BITS job and lists its files once Enumerate is called.
 */
namespace com.bratanix
{
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

/// <summary>
/// Bundles a URL, a list of iUpdateLib.RegClass entries and a WebClient into one value. Because it
/// is a struct, copies share the same list and client references.
/// </summary>
internal struct StateData
{
    public System.Net.WebClient wc;
    public string url;
    public List<iUpdateLib.RegClass> reg;

    public StateData(string url, List<iUpdateLib.RegClass> reg, System.Net.WebClient wc)
    {
        this.url = url;
        this.reg = reg;
        this.wc = wc;
    }
}

/// <summary>
/// State of a query result in qs.xml. The tray reads the same states under its own names.
/// </summary>
public enum QueryState
{
    /// <summary>
    /// Each alias has the same value as the state it renames (VIRGIN and Initial are 0, IN_PROGRESS
    /// is 1, COMPLETE is 2), so comparisons treat them as equal.
    /// </summary>
    Initial, Downloading, Downloaded, Remove, DONE_INSTALLED,
    VIRGIN = Initial, IN_PROGRESS = Downloading, COMPLETE = Downloaded
}

/// <summary>
/// One tracked entry per BaseUrl/Program/Version triple, which is the key SetState and GetState
/// match on; ro points back to the response that last set it.
/// </summary>
public class QueryResult
{
    public string BaseUrl;
    public string Program;
    public string Version;
    public QueryState State;
    public ResponseObject ro;
} // QueryResult

public class ResponseFileData
{
    public string Url;
    public string Dest;
    public string LocalName;
    public DateTime Date;
    /// <summary>
    /// Stays -1 until a caller assigns an index.
    /// </summary>
    public int InitialIdx = -1;
}

public class ResponseObject
{
    public string BaseUrl;
    public string Program;
    public string Version;
    public string License;
    public DateTime LastUpdate;

    public List<ResponseFileData> Data = new List<ResponseFileData>();
    public List<string> Exec = new List<string>();
    private BG_JOB_PRIORITY m_Priority;

    /// <summary>
    /// Finds the first entry whose triple matches by string equality. Remove deletes it; any other
    /// state updates it in place. With no match, any state but Remove appends a new entry. Returns
    /// false only for a null list, and true even when Remove finds nothing.
    /// </summary>
    public bool SetState(List<QueryResult> lqr, QueryState qs)
    {
        if (lqr == null)
            return false;

        foreach (QueryResult qr in lqr)
            if (BaseUrl == qr.BaseUrl && Program == qr.Program &&
                Version == qr.Version)
            {
                // The return right after Remove ends the foreach before it can advance over the
                // changed list, which would throw.
                if (qs == QueryState.Remove)
                    lqr.Remove(qr);
                else
                {
                    // A different ResponseObject with the same triple takes over the entry, so
                    // readers of qr.ro see the latest object.
                    if (qr.ro != this)
                        qr.ro = this;
                    qr.State = qs;
                }
                return true;
            }

        if (qs != QueryState.Remove)
        {
            QueryResult qrt = new QueryResult();
            qrt.BaseUrl = BaseUrl;
            qrt.Program = Program;
            qrt.Version = Version;
            qrt.State = qs;
            qrt.ro = this;
            lqr.Add(qrt);
        }
        return true;
    }

    /// <summary>
    /// Returns Remove both for a null list and for a triple that is not tracked, so callers cannot
    /// tell removed apart from never added.
    /// </summary>
    public QueryState GetState(List<QueryResult> lqr)
    {
        if (lqr == null)
            return QueryState.Remove;

        foreach (QueryResult qr in lqr)
            if (BaseUrl == qr.BaseUrl && Program == qr.Program &&
                Version == qr.Version)
                return qr.State;
        return QueryState.Remove;
    }

    /// <summary>
    /// Maps 0 or less (for example -5) to LOW, 1 to NORMAL, 2 to HIGH and 3 or more to FOREGROUND.
    /// Before any call, m_Priority is 0, which is FOREGROUND.
    /// </summary>
    public void SetPriority(int priority)
    {
        if (priority <= 0)
        {
            m_Priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_LOW;
        } else if (priority == 1)
        {
            m_Priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
        } else if (priority == 2)
        {
            m_Priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH;
        } else
        {
            m_Priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND;
        }
    }

    public BG_JOB_PRIORITY Priority
    {
        get 
        {
            return m_Priority;
        }
    }
} // ResponseObject

/// <summary>
/// The files list stays null until Enumerate gets an enumerator from the job; suspended and
/// transferred are left for callers to set.
/// </summary>
class MyJobObject
{
    public IBackgroundCopyJob j { get; private set; }
    public List<IBackgroundCopyFile> files { get; private set; }

    public bool suspended;
    public bool transferred;

    public MyJobObject(IBackgroundCopyJob j)
    {
        this.j = j;
    }

    /// <summary>
    /// Gets the file count and then fetches files one at a time. Fetches that return no file are
    /// skipped, so files can hold fewer entries than the count. Each call that gets an enumerator
    /// replaces the list.
    /// </summary>
    public void Enumerate()
    {
        if (j == null)
            return;

        IEnumBackgroundCopyFiles iebcf = null;
        IBackgroundCopyFile ibcf = null;

        j.EnumFiles(out iebcf);
        if (iebcf != null)
        {
            files = new List<IBackgroundCopyFile>();
            uint n = 0, n1 = 0;
            iebcf.GetCount(out n);
            for (uint i = 0; i < n; i++)
            {
                // Cleared so that a fetched count left over from the previous pass cannot make a
                // failed Next look like a success.
                n1 = 0;
                iebcf.Next(1, out ibcf, out n1);
                if (n1 == 1 && ibcf != null)
                    files.Add(ibcf);
            }
        }
    }
}

public class NotificationObject
{
    public ResponseObject ro;
    public int Notifications;
    public DateTime LastNotification;
    public bool BrowserOpen;
    public bool ForInstallation;
} // NotificationObject

/// <summary>
/// Sends one POST per Execute call, because mainExec builds a new request each time. Codepage 0
/// means UTF-8; any other value is passed to Encoding.GetEncoding.
/// </summary>
public class iFormSend
{
    int cp;
    string url;
    System.Collections.Specialized.NameValueCollection vars;
    System.Collections.Specialized.NameValueCollection files;
    System.Net.HttpWebRequest webrq = null;
    System.Text.Encoding enc1 = null;

    public string message = null;

    /// <summary>
    /// The url is copied, but nvc is kept by reference, so changes made to it before an Execute
    /// call are sent.
    /// </summary>
    public iFormSend(string xurl, System.Collections.Specialized.NameValueCollection nvc)
    {
        cp = 0;
        url = string.Copy(xurl);
        vars = nvc;
        files = new System.Collections.Specialized.NameValueCollection();
    }

    public int Codepage
    {
        get { return cp; }
        set { cp = value; }
    }

    /// <summary>
    /// A second path under an existing key is stored under that same key, and files.Get later
    /// returns both paths joined by a comma.
    /// </summary>
    public void AddFile(string key, string val)
    {
        files.Add(key, val);
    }

    /// <summary>
    /// Builds key=value pairs joined by "&amp;", with the first pair having no leading "&amp;".
    /// Keys are converted to enc1 but not percent-encoded; values are converted and then encoded.
    /// For example, {a: "x y"} in UTF-8 gives "a=x%20y". A null vars gives an empty body. This
    /// relies on mainExec having set enc1.
    /// </summary>
    private byte[] prepare_query()
    {
        System.Collections.ArrayList ar = new System.Collections.ArrayList();

        System.Text.Encoding enc = System.Text.Encoding.Unicode;

        if (vars != null)
        foreach (string xkey in vars.Keys)
        {
            string skey;
            if (ar.Count == 0)
                skey = xkey + "=";
            else
                skey = "&" + xkey + "=";

            byte[] ab = enc.GetBytes(skey);

            byte[] a1 = System.Text.Encoding.Convert(enc, enc1, ab);
            ar.AddRange(a1);

            ab = enc.GetBytes(vars.Get(xkey));
            a1 = System.Text.Encoding.Convert(enc, enc1, ab);

            byte[] a2 = URL_Encode(a1);
            ar.AddRange(a2);
        }

        byte[] aq = new byte[ar.Count];
        ar.CopyTo(aq);

        return aq;
    }

    /// <summary>
    /// Only ASCII letters and digits pass through unchanged. Every other byte, including '-', '.',
    /// '_' and each byte of a multibyte character, becomes % followed by two uppercase hex digits.
    /// For example, UTF-8 "é" (C3 A9) becomes "%C3%A9".
    /// </summary>
    private byte[] URL_Encode(byte[] asciiBytes)
    {
        int i;
        byte ab;
        int n = asciiBytes.Length;

        System.Collections.ArrayList arb = new System.Collections.ArrayList();

        for (i = 0; i < n; i++)
        {
            ab = asciiBytes[i];
            if ((ab >= '0' && ab <= '9') ||
                (ab >= 'a' && ab <= 'z') ||
                (ab >= 'A' && ab <= 'Z'))
            {
                arb.Add(ab);
                continue;
            }

            string s1 = ab.ToString("X2");
            arb.Add((byte)'%');
            arb.Add((byte)s1[0]);
            arb.Add((byte)s1[1]);
        }

        n = arb.Count;
        byte[] ab2 = new byte[n];
        arb.CopyTo(ab2);

        return ab2;
    }

    /// <summary>
    /// Opens the request stream under the short timeout and writes the whole body in one call. On
    /// failure, message starts with "Connection failed" when the stream could not be opened and
    /// "Could not send data" when the write failed.
    /// </summary>
    private bool post_vars_only()
    {
        System.IO.Stream ios = null;
        byte[] aq = prepare_query();

        webrq.Method = "POST";
        webrq.ContentType = "application/x-www-form-urlencoded";
        // The declared length must equal the bytes written, or the request will not complete.
        webrq.ContentLength = aq.Length;
        webrq.Timeout = 10* 1000; // Largo por servidor que no responde
        try
        {
            ios = webrq.GetRequestStream();
        }
        catch (Exception e)
        {
            message = "Connection failed: " + e.Message;
            return false;
        }

        try
        {
            ios.Write(aq, 0, aq.Length);
            ios.Close();
        }
        catch (Exception e)
        {
            message = "Could not send data: " + e.Message;
            ios.Close();
            return false;
        }

        webrq.Timeout = 120000; // 2 minutes: files can be big

        return true;
    }

    /// <summary>
    /// Works in two passes. The first opens every file and adds up the exact body length, so
    /// ContentLength is known before any byte is sent. The second pass writes the body, reusing the
    /// streams from fso in the same files.Keys order. Field values are written raw, not
    /// percent-encoded.
    /// </summary>
    private bool post_complex()
    {
        long len = 0;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        System.Collections.ArrayList fso = new System.Collections.ArrayList();

        string boundary = "zxcvbnmtrewq" + System.DateTime.Now.Ticks.ToString("x");

        webrq.Method = "POST";
        webrq.ContentType = "multipart/form-data; boundary=" + boundary;

        if (vars != null)
        foreach (string xkey in vars.Keys)
        {
            sb.Append("--" + boundary + "\r\n");
            sb.Append("Content-Disposition: form-data; name=\"" + xkey + "\"\r\n\r\n");
            sb.Append(vars.Get(xkey) + "\r\n");
        }

        string s1 = sb.ToString();
        byte[] aq1 = enc1.GetBytes(s1);
        len = aq1.Length;
        // Clears the builder so it can collect the file part headers, whose byte lengths are
        // counted but not sent.
        sb.Length = 0;

        foreach (string xkey in files.Keys)
        {
            string fname = files.Get(xkey);

            System.IO.FileStream fs;
            try
            {
                fs = new System.IO.FileStream(fname, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read);
            }
            catch (Exception e)
            {
                message = e.Message;
                foreach (System.IO.FileStream f in fso)
                    f.Close();
                // Streams already opened for earlier files are closed before returning, so an open
                // failure leaves no file handle behind.
                return false;
            }
            fso.Add(fs);

            len += fs.Length;

            sb.Append("--" + boundary + "\r\n");
            sb.Append("Content-Disposition: form-data; name=\"" + xkey + "\"; filename=\"");
            sb.Append(fname);
            sb.Append("\"\r\n");
            sb.Append("Content-Type: application/octet-stream\r\n\r\n");
            // This extra CRLF is counted in place of the one written after each file's content, so
            // the first-pass length matches what the second pass writes.
            sb.Append("\r\n");
        }

        s1 = sb.ToString();
        byte[] aq2 = enc1.GetBytes(s1);
        len += aq2.Length;

        byte[] aq3 = enc1.GetBytes("--" + boundary + "--\r\n");
        len += aq3.Length;

        // Prepare webrq
        webrq.ContentLength = len;

        System.IO.Stream requestStream = null;
        try
        {
            requestStream = webrq.GetRequestStream();
            requestStream.Write(aq1, 0, aq1.Length);

            byte[] readbuf = new byte[4096];
            int howmuch = 0, iz = 0;

            foreach (string xkey in files.Keys)
            {
                System.IO.FileStream fs = (System.IO.FileStream)fso[iz++];
                string fname = files.Get(xkey);

                // These header bytes must match the first pass exactly, or the body length will
                // differ from ContentLength.
                sb.Length = 0;
                sb.Append("--" + boundary + "\r\n");
                sb.Append("Content-Disposition: form-data; name=\"" + xkey + "\"; filename=\"");
                sb.Append(fname);
                sb.Append("\"\r\n");
                sb.Append("Content-Type: application/octet-stream\r\n\r\n");

                s1 = sb.ToString();
                aq1 = enc1.GetBytes(s1);
                requestStream.Write(aq1, 0, aq1.Length);

                try 
                {
                    // A read that fails partway ends the upload below: the body would be shorter
                    // than ContentLength.
                    while ((howmuch = fs.Read(readbuf, 0, readbuf.Length)) != 0)
                        requestStream.Write(readbuf, 0, howmuch);
                } 
                catch (Exception e)
                {
                    throw new System.IO.IOException(fname + ": " + e.Message, e);
                }
                fs.Close();

                s1 = "\r\n";
                aq1 = enc1.GetBytes(s1);
                requestStream.Write(aq1, 0, aq1.Length);
            }

            // Closing boundary "--boundary--", counted earlier as aq3.
            requestStream.Write(aq3, 0, aq3.Length);
            requestStream.Close();
        }
        catch (Exception e)
        {
            // A null requestStream means GetRequestStream itself failed. Abort drops the partial
            // request, and every stream in fso is closed, including ones already closed in the
            // loop.
            message = (requestStream == null ? "Connection failed: " : "Could not send data: ") + e.Message;
            webrq.Abort();
            foreach (System.IO.FileStream f in fso)
                f.Close();
            return false;
        }

        return true;
    }

    // only main things are same, and better have
    // separate buffers
    private bool mainExec()
    {
        // Steps run in this order: clear message, parse the URL, choose enc1, create the request,
        // then send a urlencoded body if there are no files or a multipart body if there are. enc1
        // must be set before either body builder runs. Any step that fails sets message and
        // returns false.
        message = string.Empty;

        Uri uri = null;
        try
        {
            uri = new Uri(url);
        }
        catch (Exception e)
        {
            message = e.Message;
            return false;
        }

        if (cp == 0)
            enc1 = System.Text.Encoding.UTF8;
        else
            try
            {
                enc1 = System.Text.Encoding.GetEncoding(cp);
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }

        try
        {
            // For a non-HTTP scheme such as ftp:, WebRequest.Create returns a different request
            // type, and the failed cast is caught here.
            webrq = (HttpWebRequest)WebRequest.Create(uri);
        }
        catch (Exception e)
        {
            message = e.Message;
            return false;
        }

        bool rc;
        if (files.Count == 0)
            rc = post_vars_only();
        else
            rc = post_complex();

        return rc;
    }

    /// <summary>
    /// Parses the reply as XML into a DataSet. Setting XmlResolver to null stops the reader from
    /// fetching external DTDs or entities. Returns null, with message set, on any failure.
    /// </summary>
    public System.Data.DataSet Execute()
    {
        if (!mainExec())
            return null;

        System.Net.WebResponse webrs = null;
        System.IO.Stream rds = null;

        System.Data.DataSet ds = null;
 
        try
        {
            webrs = webrq.GetResponse();
            rds = webrs.GetResponseStream();
        }
        catch (Exception e)
        {
            message = e.Message;
            return null;
        }

        System.Xml.XmlTextReader xtr;
        try
        {
            xtr = new System.Xml.XmlTextReader(rds);
            xtr.XmlResolver = null;

            ds = new System.Data.DataSet();
            ds.ReadXml(xtr);
        }
        catch (Exception e2)
        {
            message = e2.Message;
            rds.Close();
            return null;
        }

        rds.Close();

        return ds;
    }

    /// <summary>
    /// Decodes the whole reply with the same enc1 used for the request, ignoring any charset the
    /// server sends, unless the body starts with a byte order mark.
    /// </summary>
    public string ExecuteStr()
    {
        if (!mainExec())
            return null;

        System.Net.WebResponse webrs = null;
        System.IO.Stream rds = null;
 
        try
        {
            webrs = webrq.GetResponse();
            rds = webrs.GetResponseStream();
        }
        catch (Exception e)
        {
            message = e.Message;
            return null;
        }

        System.IO.StreamReader sr;
        string s;
        try
        {
            sr = new System.IO.StreamReader(rds, enc1);
            s = sr.ReadToEnd();
            rds.Close();
            return s;
        }
        catch (Exception e2)
        {
            message = e2.Message;
            rds.Close();
            webrs.Close();
            return null;
        }
    }

    /// <summary>
    /// Overwrites fout with the reply, one line at a time, and returns the number of lines written,
    /// or -1 if the request or file creation fails. A read error in the middle is swallowed, so the
    /// return is the count written so far and looks like success. Lines are rewritten with
    /// Environment.NewLine, and the file uses StreamWriter's default UTF-8, not enc1.
    /// </summary>
    public int ExecuteFileOut(string fout)
    {
        if (!mainExec())
            return -1;

        int n = 0;
        System.Net.WebResponse webrs = null;
        System.IO.Stream rds = null;
 
        try
        {
            webrs = webrq.GetResponse();
            rds = webrs.GetResponseStream();
        }
        catch (Exception e)
        {
            message = e.Message;
            return -1;
        }

        string s;

        try
        {
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fout, false))
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(rds, enc1))
                {
                    try
                    {
                        while ((s = sr.ReadLine()) != null)
                        {
                            sw.WriteLine(s);
                            n++;
                        }
                    }
                    catch
                    {
                        ;
                    }
                }
            }
            return n;
        }
        catch (Exception e2)
        {
            message = e2.Message;
            rds.Close();
            return -1;
        }
    }
} // iFormSend

/// <summary>
/// These values are passed to and from BITS as numbers, so each must match the native constant.
/// </summary>
enum BG_ERROR_CONTEXT
{
    BG_ERROR_CONTEXT_NONE = 0,
    BG_ERROR_CONTEXT_UNKNOWN = 1,
    BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER = 2,
    BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION = 3,
    BG_ERROR_CONTEXT_LOCAL_FILE = 4, // Use this value when the error is related to a local file.
    BG_ERROR_CONTEXT_REMOTE_FILE = 5, // Use this value when the error is related to a remote file - the file on the server.
    BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6,
}

/// <summary>
/// Lower numbers mean higher priority, which is why SetPriority maps larger inputs to smaller enum
/// values.
/// </summary>
public enum BG_JOB_PRIORITY
{
    BG_JOB_PRIORITY_FOREGROUND = 0,
    BG_JOB_PRIORITY_HIGH = 1,
    BG_JOB_PRIORITY_NORMAL = 2,
    BG_JOB_PRIORITY_LOW = 3,
}

enum BG_JOB_PROXY_USAGE
{
    BG_JOB_PROXY_USAGE_PRECONFIG	= 0,
    BG_JOB_PROXY_USAGE_NO_PROXY	= 1,
    BG_JOB_PROXY_USAGE_OVERRIDE	= 2,
} 

enum BG_JOB_STATE 
{	
    BG_JOB_STATE_QUEUED	= 0,
    BG_JOB_STATE_CONNECTING	= 1,
    BG_JOB_STATE_TRANSFERRING	= 2,
    BG_JOB_STATE_SUSPENDED	= 3,
    BG_JOB_STATE_ERROR	= 4,
    BG_JOB_STATE_TRANSIENT_ERROR	= 5,
    BG_JOB_STATE_TRANSFERRED	= 6,
    BG_JOB_STATE_ACKNOWLEDGED	= 7,
    BG_JOB_STATE_CANCELLED	= 8,
}

enum BG_JOB_TYPE
{	BG_JOB_TYPE_DOWNLOAD	= 0,
}

/// <summary>
/// COM calls through an IUnknown interface bind by slot, so the methods must stay in the native
/// declaration order; reordering or inserting one calls the wrong native method.
/// </summary>
[ComImport]
[Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBackgroundCopyCallback
{
   void JobTransferred([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob);
   void JobError(
        [In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob,
        [In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyError pError);
   void JobModification(
        [In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob,
        UInt32 dwReserved);
}

[ComImport]
[Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBackgroundCopyFile
{	
    void GetRemoteName(
        [Out] [MarshalAs(UnmanagedType.LPWStr)] out string pVal);

    void GetLocalName(
        [Out] [MarshalAs(UnmanagedType.LPWStr)] out string pVal);

    void GetProgress(
        [Out] out  _BG_FILE_PROGRESS pVal);
}

[ComImport]
[Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBackgroundCopyError
{
    /// <summary>
    /// pCode receives the failing HRESULT as an int.
    /// </summary>
    void GetError(
        [Out] out BG_ERROR_CONTEXT pContext,
        [Out] [MarshalAs(UnmanagedType.Error)] out int pCode);

    void GetFile(
        [Out] [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile pVal);

    void GetErrorDescription(
        [In] UInt32 LanguageId,
        [Out] [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);

    void GetErrorContextDescription(
        [In]UInt32 LanguageId,
        [Out] [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);

    void GetProtocol(
        [Out] [MarshalAs(UnmanagedType.LPWStr)] out string pProtocol);
}
} // namespace com.bratanix
