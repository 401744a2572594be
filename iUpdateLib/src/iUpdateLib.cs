/*
 * Maintains a shared list of registered programs in an XML file under the common application data
 * folder, plus a separate XML list of query results, creating each folder on access and widening
 * its access rights. The command-line entry point parses add, update or remove arguments and, for
 * add, reads server settings from an INI file. It then rewrites the registry file and, for add or
 * update, drops an empty marker file in the files folder. Readers group registrations by server
 * URL. File opens can retry with a delay, the query-results file is guarded by a lock on its path
 * string, and logging appends to a daily file without ever throwing.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace com.bratanix
{
	/// <summary>
	/// Registry functions and helpers
	/// </summary>
	public class iUpdateLib
	{
		#region REGISTRY

		#region consts
		/// <summary>
		/// Evaluated once at type initialization, which creates the root and files folders as a
		/// side effect; the same string instance is also the lock object for the query-results
		/// file.
		/// </summary>
		public static readonly string QSFILE = String.Format(@"{0}\qs.xml", FilesDir);

		/// <summary>
		/// Global log path
		/// </summary>
		public static string LogPath = String.Format(@"{0}\iUpdate", RootDir);
		#endregion consts

		#region static properties
		/// <summary>
		/// Get the root folder of the application
		/// </summary>
		public static string RootDir {
			get {
				// Recomputed on every access, so each read re-creates the folder if needed and
				// re-applies the rights; any failure is swallowed and the path is still returned.
				string path = String.Format(@"{0}\BrataNix", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
				try {
					if (!Directory.Exists(path)) {
						Directory.CreateDirectory(path);
					}
					// The root only gets the read-and-execute rule, while the subfolders below get
					// the modify rule.
					PermitEveryone(path, true);
				}
				catch {
				}
				return path;
			}
		}
		/// <summary>
		/// Get the Files Folder
		/// </summary>
		public static string FilesDir {
			get {
				// Reading this also runs RootDir, so the root folder is ensured first.
				string path = String.Format(@"{0}\iUpdate Files", RootDir);
				try {
					if (!Directory.Exists(path)) {
						Directory.CreateDirectory(path);
					}
					PermitEveryone(path);
				}
				catch {
				}
				return path;
			}
		}
		/// <summary>
		/// Get the Downloads Folder
		/// </summary>
		public static string DownloadDir {
			get {
				string path = String.Format(@"{0}\iUpdate Downloads", RootDir);
				try {
					if (!Directory.Exists(path)) {
						Directory.CreateDirectory(path);
					}
					PermitEveryone(path);
				}
				catch {
				}
				return path;
			}
		}
		/// <summary>
		/// Get the Temporary Folder
		/// </summary>
		public static string TempDir {
			get {
				string path = String.Format(@"{0}\iUpdate Temp", RootDir);
				try {
					if (!Directory.Exists(path)) {
						Directory.CreateDirectory(path);
					}
					PermitEveryone(path);
				}
				catch {
				}
				return path;
			}
		}

		/// <summary>
		/// Uses the class defaults, RETRIES (3) and DELAY (500 ms).
		/// </summary>
		public static FileStream GetFS(string file, FileMode mode, FileAccess access, FileShare share) {
			return GetFS(iUpdateLib.RETRIES, iUpdateLib.DELAY, file, mode, access, share);
		}
		/// <summary>
		/// Trace with retries 3: attempt one runs at once, attempts two and three each wait delay
		/// ms first, and a failure on the third rethrows. That is about one second of waiting in
		/// all. With retries of 0 or less, a failed first attempt returns null instead of throwing.
		/// </summary>
		public static FileStream GetFS(int retries, int delay, string file, FileMode mode, FileAccess access, FileShare share) {
			FileStream fs = null;
			int rcount = 0;
			do {
				if (rcount++ > 0) {
					System.Threading.Thread.Sleep(delay);
				}
				try {
					fs = new FileStream(file, mode, access, share);
				} catch {
					// Earlier failures are swallowed; only the last attempt's exception reaches
					// the caller.
					if (rcount == retries) {
						throw;
					}
				}
			} while (fs == null && rcount < retries);

			return fs;
		}

		public static string ServiceName {
			get;
			set;
		}
		/// <summary>
		/// Entries logged without a type are written as Error.
		/// </summary>
		public static void MyLog(string msg) {
			MyLog(msg, EventLogEntryType.Error);
		}
		/// <summary>
		/// Log some event to log file
		/// </summary>
		public static void MyLog(string msg, EventLogEntryType evt) {
			// ServiceName is null until set, and String.Format then writes an empty name.
			MyLog(ServiceName, msg, evt);
		}
		/// <summary>
		/// Log some event to log file
		/// </summary>
		public static void MyLog(string sname, string msg, EventLogEntryType evt) {
			// The whole body is wrapped so that logging failures never reach the caller.
			try {
				DateTime now = DateTime.Now;
				string type;
				switch (evt) {
					case EventLogEntryType.Error:
						type = "Error";
						break;
					case EventLogEntryType.FailureAudit:
						type = "FailureAudit";
						break;
					case EventLogEntryType.Information:
						type = "Information";
						break;
					case EventLogEntryType.SuccessAudit:
						type = "SuccessAudit";
						break;
					case EventLogEntryType.Warning:
						type = "Warning";
						break;
					default:
						type = string.Empty;
						break;
				}
				if (!Directory.Exists(LogPath)) {
					Directory.CreateDirectory(LogPath);
				}
				// One file per local day, named with the yyyyMMdd pattern; each entry is the time,
				// then name:type, then the message on a tab-indented second line.
				using (StreamWriter sw = File.AppendText(string.Format(@"{0}\{1}.log", LogPath, now.ToString("yyyyMMdd")))) {
					sw.WriteLine(String.Format("{0} {1}:{2}\r\n\t{3}", now.ToString("HH:mm:ss"), sname, type, msg));
					sw.Close();
				}
			}
			catch {
			}
		}

		/// <summary>
		/// FileMode.Create truncates the old content; failures are logged, not thrown, and the file
		/// is locked exclusively while writing.
		/// </summary>
		public static void SaveListOfQueryResults(List<QueryResult> lqr) {
			FileStream fs = null;
			XmlSerializer xs = null;
			lock (QSFILE) {
				try {
					fs = GetFS(iUpdateLib.RETRIES, iUpdateLib.DELAY, QSFILE, FileMode.Create, FileAccess.Write, FileShare.None);
					xs = new XmlSerializer(typeof(List<QueryResult>));
					xs.Serialize(fs, lqr);
				} catch (Exception ex) {
					MyLog(String.Format("Cannot save file {0}\nException: {1}", QSFILE, ex.Message));
				} finally {
					if (fs != null) {
						fs.Close();
					}
				}
			}
		}
		/// <summary>
		/// Convenience form that takes the lock and leaves no stream open.
		/// </summary>
		public static List<QueryResult> GetListOfQueryResults() {
			FileStream fs = null; XmlSerializer xs = null;
			return GetListOfQueryResults(false, out fs, out xs);
		}
		/// <summary>
		/// Always returns a list, empty when the file is missing, empty or unreadable. With
		/// keepfileopen true, no lock is taken, and the stream is returned open for read-write,
		/// positioned after the parsed content; the caller must close it.
		/// </summary>
		public static List<QueryResult> GetListOfQueryResults(bool keepfileopen, out FileStream fs, out XmlSerializer xs) {
			if (!keepfileopen) {
				Monitor.Enter(QSFILE);
			}
			fs = null;
			xs = null;
			List<QueryResult> lqr = null;
			try {
				// OpenOrCreate makes a missing file exist as an empty one, which then fails to
				// deserialize and gives an empty list.
				fs = GetFS(iUpdateLib.RETRIES, iUpdateLib.DELAY, QSFILE, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
				xs = new XmlSerializer(typeof(List<QueryResult>));
				try {
					lqr = (List<QueryResult>)xs.Deserialize(fs);
				} catch {
					// The file is not created yet or has no content
				}
			} catch {
				// If opening or serializer construction fails, the out stream ends up null even in
				// keep-open mode.
				if (fs != null) {
					fs.Close();
					fs = null;
				}
			} finally {
				if (lqr == null) {
					lqr = new List<QueryResult>();
				}

				if (!keepfileopen && fs != null) {
					fs.Close();
					fs = null;
					xs = null;
				}

				// Exit is paired only with the Enter taken at the top, when keepfileopen is false.
				if (!keepfileopen) {
					Monitor.Exit(QSFILE);
				}
			}

			return lqr;
		}

		/// <summary>
		/// Built lazily on first use and then shared by all later calls.
		/// </summary>
		private static FileSystemAccessRule EveryoneRule = null, EveryoneReadRule = null;
		public static void PermitEveryone(string file_or_dir) {
			PermitEveryone(file_or_dir, false);
		}
		/// <summary>
		/// Lets every user change the shared data (the tray writes and deletes it), but not its rights
		/// or owner; readOnly lets them only read it, as for the root folder and the registry file.
		/// </summary>
		public static void PermitEveryone(string file_or_dir, bool readOnly) {
			try {
				if (EveryoneRule == null) {
					EveryoneRule = new FileSystemAccessRule("Everyone", FileSystemRights.Modify | FileSystemRights.DeleteSubdirectoriesAndFiles, AccessControlType.Allow);
					EveryoneReadRule = new FileSystemAccessRule("Everyone", FileSystemRights.ReadAndExecute, AccessControlType.Allow);
				}
				FileSystemAccessRule rule = readOnly ? EveryoneReadRule : EveryoneRule;
				// A path that is neither an existing file nor a directory is left alone, and a
				// failure to change its rights is swallowed.
				if (File.Exists(file_or_dir)) {
					FileSecurity fs = File.GetAccessControl(file_or_dir);
					fs.AddAccessRule(rule);
					File.SetAccessControl(file_or_dir, fs);
				} else if (Directory.Exists(file_or_dir)) {
					DirectorySecurity ds = Directory.GetAccessControl(file_or_dir);
					ds.AddAccessRule(rule);
					Directory.SetAccessControl(file_or_dir, ds);
				}
			} catch {
			}
		}

		// Returns a map of p.URL -> .registry/.xml registered products
		public static Dictionary<string, List<RegClass>> LoadProgramRegistry() {
			// Returns null when the root is missing, when no programs are registered, or on any
			// exception, which is logged.
			string RootPath = RootDir;
			string FilePath = String.Format(@"{0}\iUpdate.xml", RootPath);
			XmlTextReader xtr = null;
			List<RegClass> lrc = null;
			List<RegClass> lrcTemp = null;
			XmlSerializer xs = new XmlSerializer(typeof(List<RegClass>));
			Dictionary<string, List<RegClass>> result = null;
			try {
				if (!Directory.Exists(RootPath)) {
					iUpdateLib.MyLog(String.Format("Directory {0} does not exist", RootPath));
				} else {
					xtr = new XmlTextReader(FilePath);
					if (xs.CanDeserialize(xtr)) {
						lrc = (List<RegClass>)xs.Deserialize(xtr);
					}
					if (lrc.Count <= 0) {
						iUpdateLib.MyLog("No registered programs", EventLogEntryType.Warning);
					} else {
						// Split the Registrations into lists of the same URL, sending multiple URLs is not allowed
						result = new Dictionary<string, List<RegClass>>();
						for (int i = 0; i < lrc.Count; i++) {
							string url = lrc[i].Url;
							// If this URL is not found yet, create a list
							if (!result.ContainsKey(url)) {
								lrcTemp = new List<RegClass>();
								lrcTemp.Add(lrc[i]);
								result.Add(url, lrcTemp);
							} else {
								result[url].Add(lrc[i]);
							}
						}
					}
				}
			} catch (Exception ex) {
				iUpdateLib.MyLog(String.Format("Cannot deserialize file {0}\nException: {1}", FilePath, ex.Message));
				if (result != null) {
					result.Clear();
					result = null;
				}
			} finally {
				if (xtr != null) {
					xtr.Close();
					// Runs only when the reader was created; it re-applies the read-only rule to
					// the registry file after reading.
					iUpdateLib.PermitEveryone(FilePath, true);
				}
			}
			return result;
		}
		#endregion static properties

		#region Reg entry
		/// <summary>
		/// Stored by XmlSerializer through its public fields; Url is computed, so it is excluded
		/// from the XML.
		/// </summary>
		public class RegClass {
			public string Program;
			public string Version;

			// Query Server Params
			public string Serial;
			public string Host;
			public string LocalPath;
			public int Port;
			public bool SSL;

			[XmlIgnore]
			public string Url {
				get {
					StringBuilder sb = new StringBuilder("http");
					sb.AppendFormat("{0}://{1}{2}{3}", SSL ? "s" : "", Host, Port > 0 ? ":" : "", Port > 0 ? Port.ToString() : "");
					return sb.ToString();
				}
			}
			/// <summary>
			/// LoadIni resets this to 1 and clamps INI values to the range 0 to 3.
			/// </summary>
			public int Priority = 1;
			public RegClass() {
			}
		}
		#endregion Reg entry

		#endregion REGISTRY

		public enum ActionEnum {
			Unknown,
			Add,
			Update,
			Remove
		}
		/// <summary>
		/// Start application. Process args.
		/// </summary>
		/// <param name="args"></param>
		public void LibMain(string[] args) {
			// Each run starts from a fresh entry that ParseArgs and LoadIni fill in.
			Reg = new RegClass();
			if (!ParseArgs(args)) {
				MessageBox.Show(String.Format(
					"Syntax:\r\n" +
					"{0} add program version ini_file\r\n" +
					"or\r\n" +
					"{0} update program version\r\n" +
					"{0} remove program\r\n", System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath)), "Syntax error!");
				return;
			}
			if (Action == ActionEnum.Add) {
				if (!LoadIni()) {
					return;
				}
			}
			if (Action != ActionEnum.Unknown) {
				if (!RegisterProgram()) {
					return;
				}

				if (Action == ActionEnum.Add || Action == ActionEnum.Update) {
					// Signal new version and perform updates
					using (FileStream fs = File.Create(string.Format(@"{0}\$$$1.TMP", FilesDir))) {
						fs.Close();
					}
				}
			}
		}

		public const int RETRIES = 3;
		public const int DELAY = 500;
		/// <summary>
		/// Opens the registry for read-write while others may read, parses it, changes the first
		/// entry whose Program matches, and writes the whole list back only when something changed.
		/// Add replaces the entry or appends it, update changes only Version, and remove deletes
		/// the entry.
		/// </summary>
		private bool RegisterProgram() {
			bool result = true;
			FileStream fs = null;
			XmlSerializer xs = new XmlSerializer(typeof(List<RegClass>));
			List<RegClass> lrc = null;
			bool exists = false;
			bool write = false;
			try {
				string RootPath = RootDir;
				if (!Directory.Exists(RootPath)) {
					Directory.CreateDirectory(RootPath);
				}
				// Opened without the retry helper, so a locked file goes straight to the error
				// message and false.
				fs = File.Open(String.Format(@"{0}\iUpdate.xml", RootPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
				try {
					XmlTextReader xtr = new XmlTextReader(fs);
					// A missing, empty or unparsable registry counts as an empty list, so an add
					// then writes a new file over it.
					if (xs.CanDeserialize(xtr)) {
						lrc = (List<RegClass>)xs.Deserialize(xtr);
					} else {
						lrc = new List<RegClass>();
					}
				} catch {
					lrc = new List<RegClass>();
				}
				for (int i = 0; i < lrc.Count; i++) {
					if (lrc[i].Program == Reg.Program) {
						if (Action == ActionEnum.Add) {
							// existing entries can be overwritten by ADD command
							lrc[i] = Reg;
							exists = write = true;
							break;
						} else if (Action == ActionEnum.Update) {
							lrc[i].Version = Reg.Version;
							exists = write = true;
							break;
						} else {
							lrc.RemoveAt(i);
							exists = write = true;
							break;
						}
					}
				}
				if (!exists) {
					if (Action == ActionEnum.Add) {
						lrc.Add(Reg);
						write = true;
					} else {
						MessageBox.Show(String.Format("Program {0} was not registered", Reg.Program), "Error!");
					}
				}

				if (write) {
					// Truncating first means a shorter list leaves no trailing XML from the old
					// content.
					fs.SetLength(0);
					xs.Serialize(fs, lrc);
				}
			} catch (Exception ex) {
				MessageBox.Show(String.Format("Cannot save registration: {0}", ex.Message), "Error!");
				result = false;
			} finally {
				if (fs != null) {
					fs.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Only Host, SSL, SN, LocalPath and Priority keys are read, case-insensitively; other
		/// lines are ignored. Host, SN and LocalPath are required.
		/// </summary>
		private bool LoadIni() {
			bool result = false;
			if (!File.Exists(IniFile)) {
				MessageBox.Show(String.Format("INI file {0} not found", IniFile), "Error!");
			} else {
				// Read data from INI
				Reg.Host = Reg.Serial = Reg.LocalPath = null;
				Reg.Port = 0;
				Reg.SSL = false;
				Reg.Priority = 1;
				// Read with code page 1253.
				List<string> ls = new List<string>(File.ReadAllLines(IniFile, Encoding.GetEncoding(1253)));
				// Walking backwards lets RemoveAt drop blank lines without skipping any; it also
				// means that, for a repeated key, the line nearest the top of the file is applied
				// last and wins.
				for (int i = ls.Count - 1; i >= 0; i--) {
					ls[i] = ls[i].Trim();
					if (ls[i] == string.Empty) {
						ls.RemoveAt(i);
					} else {
						// Splits on tab, space or '=' into at most two parts; Host=h:8080 gives
						// Host and h:8080.
						string[] tk = ls[i].Split("\t =".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
						int number;
						if (tk.Length == 2) {
							if (String.Compare(tk[0], "Host", true) == 0) {
								tk = tk[1].Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
								Reg.Host = tk[0];
								// A missing, non-numeric or non-positive port leaves Port at 0, so
								// the URL has no port part.
								if (tk.Length > 1 && int.TryParse(tk[1], out number)) {
									if (number > 0) {
										Reg.Port = number;
									}
								}
							} else if (String.Compare(tk[0], "SSL", true) == 0 && int.TryParse(tk[1], out number)) {
									// Any positive integer turns SSL on; a non-numeric value
									// matches no branch and is ignored.
									Reg.SSL = number > 0;
							} else if (String.Compare(tk[0], "SN", true) == 0) {
								Reg.Serial = tk[1];
							} else if (String.Compare(tk[0], "LocalPath", true) == 0) {
								// A relative path is resolved against the current directory.
								Reg.LocalPath = Path.GetFullPath(tk[1]);
							} else if (String.Compare(tk[0], "Priority", true) == 0) {
								// Clamping trace: 7 becomes 3, -2 becomes 0, and a non-numeric
								// value gives 1.
								int priority = 1;
								if (tk.Length > 1 && int.TryParse(tk[1], out number)) {
									if (number < 0) {
										number = 0;
									} else if (number > 3) {
										number = 3;
									}
									priority = number;
								}
								Reg.Priority = priority;
							}
						}
					}
				}
				// Only the first missing required value is reported.
				if (string.IsNullOrEmpty(Reg.Host)) {
					MessageBox.Show("Host not specified", "Error!");
				} else if (string.IsNullOrEmpty(Reg.Serial)) {
					MessageBox.Show("Serial number not specified", "Error!");
				} else if (string.IsNullOrEmpty(Reg.LocalPath)) {
					MessageBox.Show("Local not specified", "Error!");
				} else {
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns true once enough arguments for the verb have been seen: add needs 4, update 3
		/// and remove 2. Later arguments are ignored. Program and version are lower-cased, but the
		/// INI path keeps its case.
		/// </summary>
		private bool ParseArgs(string[] args) {
			string t;
			bool result = false;
			for (int i = 0; i < args.Length && !result; i++) {
				t = args[i].Trim().ToLower();
				switch (i) {
					case 0:
						if (t == "add" && args.Length >= 4) {
							Action = ActionEnum.Add;
						} else if (t == "update" && args.Length >= 3) {
							Action = ActionEnum.Update;
						} else if (t == "remove" && args.Length >= 2) {
							Action = ActionEnum.Remove;
						} else {
							// An unknown verb or too few arguments jumps the index past the end,
							// so the loop stops and false is returned.
							i = args.Length;
						}
						break;
					case 1:
						Reg.Program = t;
						if (Action == ActionEnum.Remove) {
							result = true;
						}
						break;
					case 2:
						Reg.Version = t;
						if (Action == ActionEnum.Update) {
							result = true;
						}
						break;
					case 3:
						IniFile = args[i].Trim();
						result = true;
						break;
				}
			}
			return result;
		}

		#region Nonstatic properties
		public string IniFile {
			get;
			private set;
		}
		public ActionEnum Action {
			get;
			private set;
		}
		/// <summary>
		/// Set only by LibMain; ParseArgs, LoadIni and RegisterProgram all dereference it, so they
		/// rely on LibMain having run first.
		/// </summary>
		RegClass Reg;
		public iUpdateLib() {
			// Initialize Action
			Action = ActionEnum.Unknown;
		}
		#endregion Nonstatic properties
	}
}
