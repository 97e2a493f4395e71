/*
 * Holds the app's paths, the licence text, the per-folder settings and send state, and the monthly
 * activity log and error log. Store loads settings.json and state.json when it is built, falling
 * back to their .bak copies. It writes them through a temp file that replaces the old one, and the
 * replaced file becomes the new .bak. Callers lock the Settings or State object while they change
 * it, and the save methods take the same locks. Log writes one "time | folder | file | text" line
 * per event into a year-month file, and Last reads those lines back newest first. FolderCfg.Owns
 * matches an entry by comparing the cleaned folder label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JalnoZo
{
	static class AppInfo
	{
		public const string SentDir = "Изпратени";
		public const string CheckDir = "За проверка";
		public const string Publisher = "Ralmelia ООД";
		public const int LicenseVersion = 1;	// увеличава се при промяна на текста

		// ---------- пътища ----------
		// В TEST коренът може да се подмени с JALNOZO_ROOT, за да не пипа реалното приложение.

		static string Root
		{
			get
			{
				// In test builds a non-empty JALNOZO_ROOT replaces the root; an unset or
				// empty variable falls back to LocalApplicationData.
				var root = BuildInfo.IsTest ? Environment.GetEnvironmentVariable("JALNOZO_ROOT") : null;
				return !string.IsNullOrEmpty(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			}
		}
		public static readonly string Name = BuildInfo.IsTest ? "JalnoZo TEST" : "JalnoZo";
		public static readonly string Id = BuildInfo.IsTest ? "JalnoZoTest" : "JalnoZo";
		/// <summary>
		/// InstallDir and DataDir both sit under Root and are named by Name, so test and normal
		/// builds use separate folders.
		/// </summary>
		public static string InstallDir { get { return Path.Combine(Root, "Programs", Name); } }
		public static string InstalledExe { get { return Path.Combine(InstallDir, "JalnoZo.exe"); } }
		public static string DataDir { get { return Path.Combine(Root, Name); } }
		public static string LogDir { get { return Path.Combine(DataDir, "log"); } }

		// ---------- лиценз ----------
		// Взима се директно от ресурса.

		public static string LicenseText()
		{
			// The resource must be embedded under exactly this name. The two Replace calls turn LF
			// endings into CRLF and leave existing CRLF unchanged, so mixed endings end up as
			// plain CRLF.
			using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("license.txt"))
			using (var r = new StreamReader(s, Encoding.UTF8))
				return r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
		}
	}

	// ---------------------------------------------------------------- настройки

	public class FolderCfg
	{
		/// <summary>
		/// A new folder gets a fresh id here; on load the deserializer overwrites it with the
		/// stored value. The id is the key that StateOf looks up in State.Folders.
		/// </summary>
		public string Id = Guid.NewGuid().ToString("N");
		public string Path = "";
		public string Title = "";				// име, което въвежда оператора; празно = пътят на папката
		public string Token = "";
		public bool Paused;					// спира само тази папка
		public List<string> OldLabels = new List<string>();	// стари имена в журнала след преименуване

		public string Label()			// името в журнала
		{
			return string.IsNullOrEmpty(Title) ? Path : Title;
		}
		/// <summary>
		/// Log.Add stores folder names through Clean, so both sides are cleaned before comparing;
		/// for example, a title "A|B" is logged and matched as "A/B".
		/// </summary>
		public bool Owns(LogEntry e)
		{
			return e.Folder == Log.Clean(Label())
				|| OldLabels.Any(delegate(string x) { return e.Folder == Log.Clean(x); });
		}
		/// <summary>
		/// MemberwiseClone is shallow: the copy shares the OldLabels list with the original, so
		/// only its scalar fields are independent.
		/// </summary>
		public FolderCfg Copy() { return (FolderCfg)MemberwiseClone(); }
	}

	public class Settings
	{
		public List<FolderCfg> Folders = new List<FolderCfg>();
		public int LicenseAccepted;				// версия на приетия лиценз
		public string LicenseAcceptedAt = "";
		public List<string> BadVersions = new List<string>();
		public bool TrayHintShown;
	}

	public class TryInfo
	{
		public string Key = "";
		public int Count;
		public DateTime Next;
		public string Why = "";
	}

	public class StopInfo
	{
		public string Kind = "";
		public string Text = "";		// пълният текст, който се показва
		public DateTime Next;
	}

	public class FolderState
	{
		public Dictionary<string, string> Skip = new Dictionary<string, string>();
		public Dictionary<string, string> Sent = new Dictionary<string, string>();
		public Dictionary<string, TryInfo> Tries = new Dictionary<string, TryInfo>();
		public StopInfo Stop;
		public string PendingName = "";
		public string PendingKey = "";
		public int UnclearInRow;
		public bool AllTypes;
	}

	public class State
	{
		public Dictionary<string, FolderState> Folders = new Dictionary<string, FolderState>();
	}

	// ---------------------------------------------------------------- запис

	// токенът в обикновен текст е четим за всеки, който има достъп до профила - пази се с DPAPI
	static class Secret
	{
		/// <summary>
		/// Protect and Unprotect pass these bytes as extra entropy, so changing them makes tokens
		/// already stored unreadable, and Unprotect then returns null.
		/// </summary>
		static readonly byte[] Salt = Encoding.UTF8.GetBytes("JalnoZo/token/1");
		public static string Protect(string s)
		{
			// With CurrentUser scope, only the same Windows user can decrypt the stored string.
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Salt, DataProtectionScope.CurrentUser));
		}
		public static string Unprotect(string s)	// null при неуспех
		{
			// Bad Base64, another user's data or different entropy all end in the catch and give
			// null.
			try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Salt, DataProtectionScope.CurrentUser)); }
			catch { return null; }
		}
	}

	class Store
	{
		readonly string dir;
		readonly object gate = new object();
		public readonly Settings Settings;
		public readonly State State;

		public Store(string dir)
		{
			this.dir = dir;
			Directory.CreateDirectory(dir);
			// Load returns null when neither the file nor its backup gives a value, so a first run
			// starts with defaults.
			Settings = Load<Settings>("settings.json") ?? new Settings();
			State = Load<State>("state.json") ?? new State();
		}
		static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

		T Load<T>(string name) where T : class
		{
			// Each candidate has its own try, so a corrupt main file falls through to the .bak
			// copy.
			foreach (var p in new[] { Path.Combine(dir, name), Path.Combine(dir, name + ".bak") })
			{
				try
				{
					if (File.Exists(p))
					{
						var v = Json().Deserialize<T>(File.ReadAllText(p, Encoding.UTF8));
						if (v != null) return v;
					}
				}
				catch { }
			}
			return null;
		}
		void Save(string name, object o)
		{
			lock (gate)
			{
				var path = Path.Combine(dir, name);
				var tmp = path + ".tmp";
				var bytes = Encoding.UTF8.GetBytes(Json().Serialize(o));
				// The data is written and flushed to disk in a temp file first, so an interrupted
				// save leaves either the old file or the new one in place.
				using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write))
				{
					s.Write(bytes, 0, bytes.Length);
					s.Flush(true);
				}
				// File.Replace keeps the previous file as .bak, which Load uses as its fallback.
				// The first save has nothing to replace, so it moves the file and no backup exists
				// yet.
				if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
				else File.Move(tmp, path);
			}
		}
		/// <summary>
		/// Holding the Settings lock during serialization keeps other code that locks Settings from
		/// changing it mid-write. The lock order is Settings, then gate.
		/// </summary>
		public void SaveSettings() { lock (Settings) Save("settings.json", Settings); }
		public void SaveState() { lock (State) Save("state.json", State); }

		// ---------- папки ----------

		public bool IsPaused(string id)
		{
			lock (Settings) return Settings.Folders.Any(delegate(FolderCfg f) { return f.Id == id && f.Paused; });
		}
		/// <summary>
		/// The predicate picks which folders change. The save runs after the Settings lock is
		/// released, and SaveSettings takes that lock again.
		/// </summary>
		public void SetPaused(Func<FolderCfg, bool> which, bool on)
		{
			lock (Settings) foreach (var f in Settings.Folders.Where(which)) f.Paused = on;
			SaveSettings();
		}
		public List<FolderCfg> Folders()
		{
			lock (Settings) return Settings.Folders.Select(delegate(FolderCfg f) { return f.Copy(); }).ToList();
		}
		public FolderState StateOf(string id)
		{
			// Returns the instance stored in State, not a copy, so SaveState writes any changes
			// made to it. Returns null when the id has no state yet.
			lock (State) { FolderState s; return State.Folders.TryGetValue(id, out s) ? s : null; }
		}

	}

	// ---------------------------------------------------------------- журнал

	public class LogEntry
	{
		public DateTime Time;
		public string Folder = "";
		public string File = "";
		public string Text = "";
	}

	class Log
	{
		const string TimeFormat = "dd.MM.yyyy HH:mm:ss";

		readonly string dir;
		readonly object gate = new object();
		public event Action<LogEntry> Added;

		public Log(string dir)
		{
			this.dir = dir;
			Directory.CreateDirectory(dir);
			Cleanup();
		}
		public string CurrentFile() { return Path.Combine(dir, DateTime.Now.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) + ".txt"); }

		public void Add(string folder, string file, string text)
		{
			// Clean turns "|" into "/", so " | " never appears inside a field and Last can split
			// each line into exactly four parts.
			var e = new LogEntry { Time = DateTime.Now, Folder = Clean(folder), File = Clean(file), Text = Clean(text) };
			var line = e.Time.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture) + " | " + e.Folder + " | " + e.File + " | " + e.Text + "\r\n";
			// A failed write is ignored, and the Added event still fires for the entry.
			try { lock (gate) File.AppendAllText(CurrentFile(), line, new UTF8Encoding(true)); } catch { }
			var a = Added; if (a != null) a(e);
		}
		public void Error(string where, Exception e)
		{
			try
			{
				var path = Path.Combine(dir, "errors.txt");
				lock (gate)
				{
					// Once errors.txt passes 300000 bytes it is deleted and started afresh, which
					// bounds its size.
					if (File.Exists(path) && new FileInfo(path).Length > 300000) File.Delete(path);
					File.AppendAllText(path, DateTime.Now.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture) + " версия " + BuildInfo.Version + ", " + where + ": " + e + "\r\n\r\n", new UTF8Encoding(true));
				}
			}
			catch { }
		}
		public string LastErrors(int max)
		{
			try
			{
				var p = Path.Combine(dir, "errors.txt");
				if (!File.Exists(p)) return "";
				string s;
				lock (gate) s = File.ReadAllText(p, Encoding.UTF8);
				// Keeps only the last max characters and marks the cut with a leading "...".
				return s.Length > max ? "..." + s.Substring(s.Length - max) : s;
			}
			catch { return ""; }
		}
		public static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim(); }

		public List<LogEntry> Last(int max, Func<LogEntry, bool> only = null)
		{
			var list = new List<LogEntry>();
			try
			{
				// The pattern matches only the monthly files, not errors.txt. Names are
				// zero-padded year-month strings, so a descending sort puts the newest month
				// first, and reading lines backwards keeps the result newest first.
				foreach (var f in Directory.GetFiles(dir, "????-??.txt").OrderByDescending(delegate(string x) { return x; }))
				{
					string[] lines;
					lock (gate) lines = File.ReadAllLines(f, Encoding.UTF8);
					for (var i = lines.Length - 1; i >= 0 && list.Count < max; i--)
					{
						var p = lines[i].Split(new[] { " | " }, 4, StringSplitOptions.None);
						DateTime t;
						// Lines without four parts or a valid timestamp are skipped.
						if (p.Length != 4 || !DateTime.TryParseExact(p[0], TimeFormat,
							System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) continue;
						var e = new LogEntry { Time = t, Folder = p[1], File = p[2], Text = p[3] };
						// The filter runs before counting, so max limits matching entries, and
						// older files are read until enough entries match.
						if (only == null || only(e)) list.Add(e);
					}
					if (list.Count >= max) break;
				}
			}
			catch { }
			return list;
		}

		void Cleanup()
		{
			try
			{
				// Zero-padded year-month names compare correctly as ordinal strings. A file 25
				// months old sorts before the cutoff and is deleted, while one exactly 24 months
				// old equals it and stays.
				var cut = DateTime.Now.AddMonths(-24).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
				foreach (var f in Directory.GetFiles(dir, "????-??.txt"))
					if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(f), cut) < 0) File.Delete(f);
			}
			catch { }
		}
	}
}
