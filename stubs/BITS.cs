// Stand-in for Windows' Background Intelligent Transfer Service (BITS), which this machine lacks.
// It holds the members that iUpdateMain and MyJobObject call, as plain C# interfaces, and
// transfers each job's files over HTTP with the framework's WebClient on a thread of its own.
namespace com.bratanix
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

struct _BG_FILE_INFO
{
    public string RemoteName;
    public string LocalName;
}

struct _BG_FILE_PROGRESS
{
    public ulong BytesTotal;
    public ulong BytesTransferred;
    public bool Completed;
}

interface IBackgroundCopyManager
{
    void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob);
    void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
}

interface IEnumBackgroundCopyJobs
{
    void Next(uint celt, out IBackgroundCopyJob rgelt, out uint pceltFetched);
    void GetCount(out uint puCount);
}

interface IEnumBackgroundCopyFiles
{
    void Next(uint celt, out IBackgroundCopyFile rgelt, out uint pceltFetched);
    void GetCount(out uint puCount);
}

interface IBackgroundCopyJob
{
    void AddFile(string RemoteUrl, string LocalName);
    void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
    void Resume();
    void Cancel();
    void Complete();
    void GetId(out Guid pVal);
    void GetState(out BG_JOB_STATE pVal);
    void GetError(out IBackgroundCopyError ppError);
    void GetDisplayName(out string pVal);
    void SetDescription(string Val);
    void GetDescription(out string pVal);
    void SetPriority(BG_JOB_PRIORITY Val);
}

class BackgroundCopyManager : IBackgroundCopyManager
{
    /// <summary>
    /// Jobs live only in this list for the manager's lifetime, whereas BITS keeps jobs across
    /// processes and restarts.
    /// </summary>
    private List<BackgroundCopyJob> jobs = new List<BackgroundCopyJob>();

    public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob)
    {
        BackgroundCopyJob job = new BackgroundCopyJob(DisplayName, jobs);
        lock (jobs)
        {
            jobs.Add(job);
        }
        pJobId = job.Id;
        ppJob = job;
    }

    /// <summary>
    /// dwFlags is ignored and every job is listed, whereas in BITS a flag of 0 lists only the
    /// current user's jobs.
    /// </summary>
    public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
    {
        lock (jobs)
        {
            ppEnum = new Enumerator<IBackgroundCopyJob>(jobs.ToArray());
        }
    }
}

class Enumerator<T> : IEnumBackgroundCopyJobs, IEnumBackgroundCopyFiles
{
    private T[] items;
    private int next;

    public Enumerator(T[] items)
    {
        this.items = items;
    }

    public void GetCount(out uint puCount)
    {
        puCount = (uint)items.Length;
    }

    private void Next(out T rgelt, out uint pceltFetched)
    {
        // celt is ignored, so each call yields at most one item; the BITS enumerators return up to
        // celt items.
        pceltFetched = next < items.Length ? 1u : 0u;
        rgelt = next < items.Length ? items[next++] : default(T);
    }

    void IEnumBackgroundCopyJobs.Next(uint celt, out IBackgroundCopyJob rgelt, out uint pceltFetched)
    {
        T t;
        Next(out t, out pceltFetched);
        rgelt = (IBackgroundCopyJob)t;
    }

    void IEnumBackgroundCopyFiles.Next(uint celt, out IBackgroundCopyFile rgelt, out uint pceltFetched)
    {
        T t;
        Next(out t, out pceltFetched);
        rgelt = (IBackgroundCopyFile)t;
    }
}

class BackgroundCopyFile : IBackgroundCopyFile
{
    public _BG_FILE_INFO Info;
    public _BG_FILE_PROGRESS Progress;

    public void GetRemoteName(out string pVal) { pVal = Info.RemoteName; }
    public void GetLocalName(out string pVal) { pVal = Info.LocalName; }
    public void GetProgress(out _BG_FILE_PROGRESS pVal) { pVal = Progress; }
}

class BackgroundCopyError : IBackgroundCopyError
{
    private IBackgroundCopyFile file;
    private string description;

    public BackgroundCopyError(IBackgroundCopyFile file, string description)
    {
        this.file = file;
        this.description = description;
    }

    public void GetError(out BG_ERROR_CONTEXT pContext, out int pCode)
    {
        // The context and code are fixed here, whereas BITS reports the actual context and an
        // HRESULT.
        pContext = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE;
        pCode = -1;
    }
    public void GetFile(out IBackgroundCopyFile pVal) { pVal = file; }
    public void GetErrorDescription(uint LanguageId, out string pErrorDescription) { pErrorDescription = description; }
    public void GetErrorContextDescription(uint LanguageId, out string pContextDescription) { pContextDescription = "The remote file"; }
    public void GetProtocol(out string pProtocol) { pProtocol = "http"; }
}

class BackgroundCopyJob : IBackgroundCopyJob
{
    public readonly Guid Id = Guid.NewGuid();
    private string name, description;
    private List<BackgroundCopyJob> owner;
    private List<BackgroundCopyFile> files = new List<BackgroundCopyFile>();
    private volatile BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
    private IBackgroundCopyError error;

    public BackgroundCopyJob(string name, List<BackgroundCopyJob> owner)
    {
        this.name = name;
        this.owner = owner;
    }

    public void AddFile(string RemoteUrl, string LocalName)
    {
        BackgroundCopyFile f = new BackgroundCopyFile();
        f.Info.RemoteName = RemoteUrl;
        f.Info.LocalName = LocalName;
        files.Add(f);
    }

    public void EnumFiles(out IEnumBackgroundCopyFiles pEnum)
    {
        pEnum = new Enumerator<IBackgroundCopyFile>(files.ToArray());
    }

    public void Resume()
    {
        if (state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
            return;
        state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
        new Thread(Transfer) { IsBackground = true }.Start();
    }

    private void Transfer()
    {
        using (WebClient wc = new WebClient())
        {
            wc.Proxy = null;
            foreach (BackgroundCopyFile f in files)
            {
                if (state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    return;
                state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
                try
                {
                    // Files are written straight to the local name, so they exist before Complete;
                    // BITS writes temporary files and renames them only on Complete.
                    wc.DownloadFile(f.Info.RemoteName, f.Info.LocalName);
                    f.Progress.BytesTotal = f.Progress.BytesTransferred = (ulong)new FileInfo(f.Info.LocalName).Length;
                    f.Progress.Completed = true;
                }
                catch (Exception e)
                {
                    error = new BackgroundCopyError(f, string.Format("{0}: {1}", f.Info.RemoteName, e.Message));
                    state = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                    return;
                }
            }
        }
        state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
    }

    public void Cancel()
    {
        state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
        foreach (BackgroundCopyFile f in files)
            if (File.Exists(f.Info.LocalName))
                File.Delete(f.Info.LocalName);
        Leave();
    }

    public void Complete()
    {
        state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
        Leave();
    }

    private void Leave()
    {
        lock (owner)
        {
            owner.Remove(this);
        }
    }

    public void GetId(out Guid pVal) { pVal = Id; }
    public void GetState(out BG_JOB_STATE pVal) { pVal = state; }
    public void GetError(out IBackgroundCopyError ppError) { ppError = error; }
    public void GetDisplayName(out string pVal) { pVal = name; }
    public void SetDescription(string Val) { description = Val; }
    public void GetDescription(out string pVal) { pVal = description; }
    /// <summary>
    /// Priority is ignored, unlike in BITS.
    /// </summary>
    public void SetPriority(BG_JOB_PRIORITY Val) { }
}
} // namespace com.bratanix
