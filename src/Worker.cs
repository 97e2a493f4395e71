/*
 * Runs a background thread that scans each configured folder in turn, waits until a file has kept
 * the same size and write time for a while, checks PDFs for their start and end marks, and uploads
 * ready files through Api, then moves each into a sent or a check subfolder. Per-folder persistent
 * state (Skip, Sent, Tries, Stop and the pending upload) lives in Store and is saved right after
 * each change, so a process that dies mid-upload is caught on the next pass by the pending name
 * and key. RunPass holds PassLock for a whole pass and collects the pass's messages, which end in
 * at most one notice. Failures set retry timers at three levels: per file (Tries), per folder
 * (Stop, serverNext) and for all folders (offline until netNext).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalnoZo
{
  /// <summary>
  /// The worker. In every pass it reads its folders and takes out what needs doing.
  /// </summary>
  class Worker
  {
    /// <summary>What to wait before the next pass.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>What to wait when there is no connection.</summary>
    public static readonly TimeSpan NetRetry = TimeSpan.FromMinutes(2);

    /// <summary>How long a file must stay the same before it is sent.</summary>
    public static readonly TimeSpan Stable = TimeSpan.FromSeconds(30);

    /// <summary>After how long an unfinished file is told to be checked.</summary>
    public static readonly TimeSpan Broken = TimeSpan.FromMinutes(10);

    /// <summary>What to wait before retrying after a server refusal.</summary>
    public static readonly TimeSpan StopRetry = TimeSpan.FromMinutes(5);

    /// <summary>What to wait when several files or TORDENO are the problem.</summary>
    public static readonly TimeSpan LongRetry = TimeSpan.FromMinutes(15);

    /// <summary>How long a problem may last before a notice is raised for it.</summary>
    public static readonly TimeSpan Patience = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Used both when the server gives an unclear answer to the info call and on later passes while
    /// that folder's serverNext wait still runs.
    /// </summary>
    const string ServerDown = "TORDENO не отговори както трябва, затова файловете не са изпратени и остават в папката. " +
                              "Програмата ще опита пак. Ако продължава повече от час, влезте в TORDENO и проверете дали акаунтът е активен.";

    /// <summary>After so many refusals sending stops, or the file goes to check.</summary>
    const int MaxRefusals = 3;

    /// <summary>After so many broken uploads of one file it goes to check.</summary>
    const int MaxBreaks = 5;

    /// <summary>After so many unconfirmed files in a row sending stops.</summary>
    const int SameInRow = 3;

    /// <summary>
    /// Appended to several check messages; ToCheck swaps it for a shorter sentence when the file
    /// vanished instead of being moved.
    /// </summary>
    const string HowToCheck = "Проверете в TORDENO дали документът е създаден. Ако го няма, върнете файла в основната папка и той ще се изпрати отново. " +
                              "Ако го има, преместете файла в \"Изпратени\" или го изтрийте.";

    /// <summary>What to say when TORDENO does not accept the token.</summary>
    public const string TokenHelp = "Токенът не е приет. Отворете папката в TORDENO, " +
                                    "\"Специални разрешения за папката\" → \"Ъплоуд и API\", и проверете дали \"Статус\" е \"Активен\" " +
                                    "и дали токенът е същият. Ако е сменен, въведете новия с \"Редактирай\".";

    /// <summary>
    /// Extensions that IsJunk treats as junk, so such files are neither listed for sending nor
    /// logged as refused.
    /// </summary>
    static readonly HashSet<string> Temp = new HashSet<string>(
      new[] { ".tmp", ".temp", ".part", ".partial", ".crdownload", ".download", ".opdownload", ".lnk", ".url", ".ini", ".db", ".lock" },
      StringComparer.OrdinalIgnoreCase);

    /// <summary>File types that are never sent.</summary>
    static readonly HashSet<string> Refused = new HashSet<string>(
      new[] { ".zip", ".rar", ".7z", ".gz", ".tar", ".iso", ".cab", ".exe", ".msi", ".msix", ".com", ".scr", ".pif", ".cpl",
              ".dll", ".sys", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".reg", ".apk" },
      StringComparer.OrdinalIgnoreCase);

    readonly Store store;
    readonly Log log;
    readonly Api api;
    /// <summary>
    /// Keyed by full path; the value is the FileKey last observed and the time it was first
    /// observed. It is kept only in memory, so after a restart every file waits Stable again before
    /// it is sent.
    /// </summary>
    readonly Dictionary<string, KeyValuePair<string, DateTime>> seen = new Dictionary<string, KeyValuePair<string, DateTime>>();
    /// <summary>
    /// The current problem per folder id, kept across passes so Finish can keep Since and Notified
    /// while the same problem recurs.
    /// </summary>
    readonly Dictionary<string, Problem> problems = new Dictionary<string, Problem>();
    /// <summary>
    /// Written by the worker through Show and read by the window through View, so both take this
    /// lock.
    /// </summary>
    readonly Dictionary<string, FolderView> views = new Dictionary<string, FolderView>();
    /// <summary>
    /// Entries are full path plus FileKey, so the "open in another program" line is logged once per
    /// version of a file.
    /// </summary>
    readonly HashSet<string> lockedLogged = new HashSet<string>();
    /// <summary>
    /// Auto-reset, so one Set ends exactly one wait in Loop early; CheckNow, BeginStop and Between
    /// set it.
    /// </summary>
    readonly AutoResetEvent kick = new AutoResetEvent(false);

    /// <summary>For each folder, until when TORDENO should not be asked because it has not answered.</summary>
    readonly Dictionary<string, DateTime> serverNext = new Dictionary<string, DateTime>();

    Thread thread;
    volatile bool stop;
    volatile bool manualNext;
    /// <summary>
    /// Set when some file is still settling, so the next pass comes just after Stable.
    /// </summary>
    volatile bool soon;
    /// <summary>
    /// Set after a file is sent or taken as created, so the next pass comes after one second and
    /// carries on with the rest.
    /// </summary>
    volatile bool again;
    /// <summary>
    /// Number of Between calls in progress; while above zero, Cancel returns true and RunPass stops
    /// before the next folder.
    /// </summary>
    int hold;
    /// <summary>
    /// Both lists are rebuilt at the start of each pass and only read at its end, so they live only
    /// for one pass.
    /// </summary>
    List<string> notes;
    List<string> moved;
    /// <summary>
    /// Shared by all folders: while set, no folder contacts the server. It is cleared at the start
    /// of a pass that is manual or comes after netNext.
    /// </summary>
    Problem offline;
    DateTime netNext;

    /// <summary>The clock. In a test it is replaced.</summary>
    public Func<DateTime> Now = () => DateTime.UtcNow;

    /// <summary>When the last pass ran.</summary>
    public DateTime LastPass { get; private set; }

    /// <summary>A pass holds this lock while it changes the state.</summary>
    public readonly object PassLock = new object();

    /// <summary>The program changed, and the tray and the window should update.</summary>
    public event Action Changed;

    /// <summary>There is a new notice. The first piece is the title, the second is the text.</summary>
    public event Action<string, string> Notify;

    public Worker(Store store, Log log, Api api)
    {
      this.store = store;
      this.log = log;
      this.api = api;
    }

    public void Start()
    {
      // A background thread does not keep the process alive once the window closes.
      thread = new Thread(Loop) { IsBackground = true, Name = "worker" };
      thread.Start();
    }

    public void CheckNow()
    {
      // Read and cleared at the start of the next loop turn, which makes that pass manual: it
      // clears offline and ignores the folder, server and per-file waits.
      manualNext = true;
      kick.Set();
    }

    /// <summary>Ask it to stop, and whether it has stopped.</summary>
    public bool Stop(int waitMs)
    {
      BeginStop();
      return Join(waitMs);
    }

    /// <summary>Tell it to stop, without waiting.</summary>
    public void BeginStop()
    {
      stop = true;
      // Abort cuts a running upload; stop also makes Cancel true, so the busy callback ends what
      // Abort does not.
      api.Abort();
      kick.Set();
    }

    /// <summary>Wait until it has stopped.</summary>
    public bool Join(int ms)
    {
      // True when the thread was never started.
      return thread == null || thread.Join(ms);
    }

    /// <summary>Is it stopping.</summary>
    public bool Stopping { get { return stop; } }

    /// <summary>Start again after a stop.</summary>
    public void Resume()
    {
      // stop is cleared before the join, so a new thread starts only if the old one ended within
      // 300 ms; an old loop still running when it next reads stop carries on.
      stop = false;
      if (Join(300)) Start();
    }

    /// <summary>Mark a folder as not to be sent. The files stay where they are.</summary>
    public void SetPaused(Func<FolderCfg, bool> which, bool on)
    {
      // Pausing aborts the current upload, and Cancel then reports that folder as paused;
      // unpausing starts a manual pass at once.
      store.SetPaused(which, on);
      if (on) api.Abort(); else CheckNow();
      if (Changed != null) Changed();
    }

    /// <summary>Run an action while no pass runs. The current upload is stopped first.</summary>
    public void Between(Action a)
    {
      // hold is raised before PassLock is taken, so a running pass breaks off at its next folder
      // or busy check. The Abort ends an upload in progress, and CheckNow in finally starts a
      // manual pass with the new settings.
      Interlocked.Increment(ref hold);
      try { api.Abort(); lock (PassLock) a(); }
      finally { Interlocked.Decrement(ref hold); CheckNow(); }
    }

    /// <summary>
    /// Passed to Api as the busy callback and checked before each file, so a stop, a Between call
    /// or a pause of this folder ends the work quickly.
    /// </summary>
    bool Cancel(string id) { return stop || Volatile.Read(ref hold) > 0 || store.IsPaused(id); }

    void Loop()
    {
      while (!stop)
      {
        // The flag is cleared before the pass runs, so a CheckNow that arrives during the pass
        // leads to another manual pass right after it.
        bool manual = manualNext;
        manualNext = false;
        // An exception escaping a pass is logged and the loop goes on, so one failing pass does
        // not end the thread.
        try { RunPass(manual); }
        catch (Exception e) { log.Add("", "", "Грешка в програмата: " + e.Message); log.Error("обход", e); }
        if (!stop) kick.WaitOne(NextWait);
      }
    }

    /// <summary>How long to wait for the next pass. Soon, if there is something that may have finished, and at once if there is more to send.</summary>
    public TimeSpan NextWait
    {
      get
      {
        // For example, after a send the next pass follows in 1 s; with a file still settling it
        // follows in 31 s, just past Stable; otherwise in 15 s.
        if (again) return TimeSpan.FromSeconds(1);
        if (soon) return Stable + TimeSpan.FromSeconds(1);
        return Interval;
      }
    }

    /// <summary>What is shown on the screen for one folder.</summary>
    public FolderView View(string id)
    {
      // If the folder is paused and not in the middle of an upload, a new object is built, so the
      // cached view keeps its running status for when sending resumes.
      bool paused = store.IsPaused(id);
      lock (views)
      {
        FolderView v;
        // An unknown id gets a placeholder that is not stored; Show stores the first real view.
        if (!views.TryGetValue(id, out v)) v = new FolderView { Id = id, Status = "Проверява се..." };
        if (!paused || v.Sending) return v;
        return new FolderView { Id = id, Paused = true, Red = v.ToCheck > 0, Waiting = v.Waiting, ToCheck = v.ToCheck,
                                Status = "Изпращането е спряно",
                                Detail = "Изпращането от тази папка е спряно. Файловете остават в нея и ще се изпратят, когато натиснете \"Стартирай изпращането\"." +
                                         (v.ToCheck > 0 ? " Има и " + Files(v.ToCheck) + " в подпапка \"За проверка\"." : "") };
      }
    }

    /// <summary>Forget a folder, when it is deleted from the list.</summary>
    public void Forget(string id)
    {
      // PassLock keeps a running pass from adding the entries back while they are removed.
      lock (PassLock) { problems.Remove(id); lock (views) views.Remove(id); }
    }

    void Show(FolderCfg c, Action<FolderView> set)
    {
      lock (views)
      {
        FolderView v;
        // Creates the cached view on first use; Changed is raised after the views lock is
        // released.
        if (!views.TryGetValue(c.Id, out v)) views[c.Id] = v = new FolderView { Id = c.Id };
        set(v);
      }
      if (Changed != null) Changed();
    }

    public void RunPass(bool manual)
    {
      lock (PassLock)
      {
        notes = new List<string>();
        moved = new List<string>();

        // A manual check, or the end of the wait, asks about the connection again.
        if (manual || Now() >= netNext) offline = null;

        // Both flags start false and folders set them during the pass, so NextWait reflects only
        // this pass.
        soon = again = false;

        foreach (FolderCfg c in store.Folders())
        {
          // A stop ends the pass between folders; the rest of the folders wait for the next pass.
          if (stop) break;
          // A settings save waits in PassLock for this pass to end and must not wait for it longer than that.
          if (Volatile.Read(ref hold) > 0) break;

          // A fresh view collects this pass's Waiting count; Finish copies its fields onto the
          // cached view.
          FolderView v = new FolderView { Id = c.Id };
          Problem p;
          // Folder reports a problem as its return value; exceptions are turned into problems
          // here, and a folder that fails does not stop the others.
          try { p = Folder(c, v, manual); }
          catch (UnauthorizedAccessException) { p = NoAccess(); }
          catch (IOException e) { p = New("io", "Папката не може да се прочете: " + e.Message + " Програмата ще опита пак.", Patience); }
          catch (Exception e)
          {
            // A problem of this kind has no delay, so it is reported in the very pass where it
            // first shows.
            p = New("bug", "Грешка в програмата: " + e.Message + " Натиснете \"Диагностика\" и изпратете данните на support@vendor.example.", TimeSpan.Zero);
            log.Error("папка", e);
          }
          Finish(c, v, p);
        }

        // Moves to the check folder are merged: two moved files give one summary line, one gives
        // its own message. Then one note is shown as it is and more than one give a single general
        // notice.
        LastPass = Now();
        if (moved.Count > 1) notes.Add(moved.Count + " файла са преместени в \"За проверка\". Отворете програмата, за да видите причината.");
        else notes.AddRange(moved);

        if (notes.Count == 1) Raise(notes[0]);
        else if (notes.Count > 1) Raise("Има няколко проблема. Отворете програмата, за да видите какво да направите.");

        if (Changed != null) Changed();
      }
    }

    void Raise(string text)
    {
      if (Notify != null) Notify(AppInfo.Name, text);
    }

    void Finish(FolderCfg c, FolderView v, Problem p)
    {
      // When kind and text match the stored problem, the stored object is kept, so Since and
      // Notified survive. For example, offline with Patience of 10 minutes recurs every 15 s and
      // raises its notice once, on the first pass at least 10 minutes after it began; a different
      // text starts a new Since and a new log line.
      Problem before;
      problems.TryGetValue(c.Id, out before);
      if (p == null) problems.Remove(c.Id);
      else
      {
        if (before != null && before.Kind == p.Kind && before.Text == p.Text) p = before;
        else { p.Since = Now(); problems[c.Id] = p; log.Add(c.Label(), "", p.Text); }
        if (!p.Notified && Now() - p.Since >= p.NotifyAfter)
        {
          p.Notified = true;
          notes.Add(c.Label() + ": " + p.Text);
        }
      }

      v.ToCheck = CountToCheck(c);
      // A folder shows red when its problem has already raised a notice or when anything is
      // waiting in the check folder.
      v.Red = p != null && p.Notified || v.ToCheck > 0;
      if (p != null) { v.Status = Title(p.Kind); v.Detail = p.Text; }
      else if (v.ToCheck > 0)
      {
        v.Status = "Има файлове за проверка";
        v.Detail = Files(v.ToCheck) + " в подпапка \"За проверка\". Причината е в хронологията по-долу. " + HowToCheck;
      }
      else v.Status = "Работи";

      // Sending is cleared here, since an upload that set it has ended by the time the folder is
      // finished.
      Show(c, x => { x.Sending = false; x.Status = v.Status; x.Detail = v.Detail; x.Red = v.Red; x.Waiting = v.Waiting; x.ToCheck = v.ToCheck; });
    }

    static string Title(string kind)
    {
      // Kinds without a title of their own, such as token, refused or move, all get the general
      // title.
      switch (kind) { case "offline": return "Няма връзка"; case "missing": return "Папката липсва"; case "server": return "TORDENO не отговаря"; default: return "Има проблем"; }
    }

    public static string Files(int n) { return n == 1 ? "1 файл" : n + " файла"; }

    static Problem New(string kind, string text, TimeSpan after) { return new Problem { Kind = kind, Text = text, NotifyAfter = after }; }

    static Problem NoAccess()
    {
      return New("access", "Няма право за запис в папката. Изпратените файлове трябва да се местят в подпапка, затова дайте на потребителя в Windows права за промяна в нея.", TimeSpan.Zero);
    }

    /// <summary>
    /// Steps in order: pause, state record, folder existence, subfolders, the one-time PDF-only
    /// migration, refused types, an interrupted upload, sent but unmoved files, the folder stop,
    /// Ready, token, the connection and server waits, the info call, then the uploads. It returns
    /// the folder's problem or null.
    /// </summary>
    Problem Folder(FolderCfg c, FolderView v, bool manual)
    {
      Func<bool> busy = () => Cancel(c.Id);
      FolderState st = store.StateOf(c.Id);

      if (store.IsPaused(c.Id))
      {
        // A paused folder only has its waiting files counted; nothing is moved, checked or sent.
        if (st != null && Directory.Exists(c.Path))
          v.Waiting = List(c.Path).Count(f => !IsSkipped(st, f));
        return null;
      }

      if (st == null)
        return New("setup", "Записът за тази папка липсва. Натиснете \"Редактирай\" и после \"Запиши\", за да потвърдите кои файлове да се изпращат.", TimeSpan.Zero);

      if (!Directory.Exists(c.Path))
        return Missing(c.Path);

      string sent = Path.Combine(c.Path, AppInfo.SentDir);
      string review = Path.Combine(c.Path, AppInfo.CheckDir);
      // The subfolders are made on each pass; a missing write right raises
      // UnauthorizedAccessException here, which RunPass turns into NoAccess.
      Directory.CreateDirectory(sent);
      Directory.CreateDirectory(review);

      // Folders that were set up before there was a choice of file types keep sending only PDFs after the update too.
      if (!st.AllTypes)
      {
        // Each non-PDF is stored with its current key, so it stays skipped only while unchanged. A
        // later edit gives a new key, and the file then becomes a candidate.
        foreach (FileInfo f in List(c.Path).Where(x => !IsPdf(x))) st.Skip[Low(f)] = FileKey(f);
        st.AllTypes = true;
        store.SaveState();
      }

      // Archives and programs are never sent: they are logged once and skipped.
      foreach (FileInfo f in new DirectoryInfo(c.Path).GetFiles().Where(x => IsRefused(x) && !IsSkipped(st, x)).ToList())
      {
        log.Add(c.Label(), f.Name, "Не се изпраща: архиви и програми не се приемат. Ако е архив, разархивирайте го в папката.");
        st.Skip[Low(f)] = FileKey(f);
        store.SaveState();
      }

      List<FileInfo> files = List(c.Path);
      v.Waiting = files.Count(f => !IsSkipped(st, f));

      // PendingName is set just before an upload and cleared by Done, so a value here means an
      // earlier upload never ended. Only a file with the same name and key goes to check;
      // otherwise the record is just cleared.
      if (st.PendingName != "")
      {
        FileInfo interrupted = files.FirstOrDefault(x => Low(x) == st.PendingName && FileKey(x) == st.PendingKey);
        // If the move fails, the pending record is kept and the next pass tries the move again.
        if (interrupted != null
            && !ToCheck(c, st, interrupted, "Програмата е спряла, докато файлът се е изпращал, и не е сигурно дали документът е създаден. " + HowToCheck))
          return CantMove(interrupted);
        st.PendingName = st.PendingKey = "";
        store.SaveState();
        files = List(c.Path);
      }

      // A file that was sent but could not be moved yet goes to "Изпратени" now.
      foreach (FileInfo f in files.Where(x => Same(st.Sent, x)).ToList())
      {
        if (Move(f, sent) == null) return CantMove(f);
        st.Sent.Remove(Low(f));
        store.SaveState();
        files.Remove(f);
      }

      // A folder stop is honoured until its Next time, unless the check is manual.
      if (st.Stop != null && !manual && Now() < st.Stop.Next)
        return FromStop(st);

      List<FileInfo> ready = Ready(c, st, files, manual, v);
      // With a stop in place the server is asked even with nothing ready, so a fixed cause clears
      // the stop.
      if (ready.Count == 0 && st.Stop == null) return null;

      string token = Secret.Unprotect(c.Token);
      if (string.IsNullOrEmpty(token)) return Halt(st, "token", "Токенът не може да се прочете. Въведете го отново с \"Редактирай\".");

      // When there is no connection this is not asked again: the files stay safe in the folder
      // and the next pass asks.
      if (offline != null) return Same(offline);

      // A folder that got no answer is not asked again until its wait is over, unless the check is manual.
      DateTime later;
      if (!manual && serverNext.TryGetValue(c.Id, out later) && Now() < later)
        return New("server", ServerDown, Patience);

      // The info call is made in every pass that reaches this step, before any upload; an abort
      // through busy ends the folder with no problem.
      ApiAnswer info = api.GetInfo(token, busy);
      if (info.Aborted) return null;
      if (info.Result == ApiResult.NotSent)
      {
        // NotSent marks the whole program as offline, so the later folders of this pass and the
        // passes of the next two minutes skip the server.
        netNext = Now() + NetRetry;
        offline = New("offline", "Няма връзка с TORDENO. Файловете остават в папката и ще се изпратят, когато връзката се върне. Проверете интернета.", Patience);
        return Same(offline);
      }
      if (info.Result == ApiResult.Unclear)
      {
        // An unclear answer blocks only this folder for two minutes.
        serverNext[c.Id] = Now() + NetRetry;
        return New("server", ServerDown, Patience);
      }
      if (info.Result == ApiResult.Refused) return HaltByCode(st, info);

      // TORDENO answered: the refusal, if there was one, no longer applies.
      if (st.Stop != null) { st.Stop = null; store.SaveState(); }

      long limit = info.MaxFile;
      // The smaller of MaxFile and MaxPost minus 16 KiB, with zero meaning no limit. For example,
      // MaxFile 0 and MaxPost 10485760 give 10469376 bytes.
      if (info.MaxPost > 0 && (limit == 0 || info.MaxPost - 16 * 1024 < limit)) limit = info.MaxPost - 16 * 1024;

      string last = null;
      List<FileInfo> sameReason = new List<FileInfo>();

      foreach (FileInfo f in ready)
      {
        if (busy()) return null;

        // A file over the limit is not sent.
        if (limit > 0 && f.Length > limit)
        {
          if (ToCheck(c, st, f, "Не е изпратен: файлът е " + Mb(f.Length) + ", а TORDENO приема до " + Mb(limit)
                                + ". Намалете го и го върнете в основната папка."))
            continue;
          return CantMove(f);
        }

        string key = FileKey(f);
        string low = Low(f);
        string movedAs = null;

        ApiAnswer a;
        try
        {
          // Sharing Delete lets Move rename the file while this stream is still open, and other
          // writers are kept out during the upload. If another program holds the file, opening
          // throws IOException and the file waits for a later pass.
          using (FileStream s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Delete))
          {
            // The file changed since it was listed: wait for it to settle.
            if (s.Length != f.Length) { seen.Remove(f.FullName); soon = true; continue; }

            // Remembered, so that a pass cut short during the upload sends the file to check.
            st.PendingName = low; st.PendingKey = key; store.SaveState();

            // Marks the cached view as sending, so View shows progress even for a folder just
            // paused.
            Action<string> say = t => Show(c, x => { x.Sending = true; x.Status = t; });
            say("Изпраща се: " + f.Name);

            a = api.SubmitDoc(token, f.Name, s, busy,
                pc => say(pc < 100 ? "Изпраща се " + pc + "%: " + f.Name : "Чака се отговор: " + f.Name));

            // Sent is recorded and the move is made inside the using block, while the stream still
            // holds the file, before anything else can change it.
            if (a.Result == ApiResult.Ok)
            {
              st.Sent[low] = key;
              st.Tries.Remove(low);
              st.UnclearInRow = 0;
              Done(st);
              movedAs = Move(f, sent);
            }
          }
        }
        catch (IOException) { continue; } // It is still open elsewhere: try it again in a later pass.
        catch (UnauthorizedAccessException) { return NoAccess(); }

        // A move that returns null with the file gone is logged as deleted and counted as sent. If
        // the file is still there, CantMove is returned and the Sent entry stays, so a later pass
        // moves it without uploading it again.
        if (a.Result == ApiResult.Ok)
        {
          last = null;
          sameReason.Clear();
          v.Waiting--;
          again = true;
          bool gone = movedAs == null && Gone(f);
          log.Add(c.Label(), f.Name, "Изпратен" + (gone ? ". Файлът е изтрит от папката, докато се е изпращал." : movedAs != null && movedAs != f.Name ? ", преместен като " + movedAs : ""));
          if (movedAs == null && !gone) return CantMove(f);
          st.Sent.Remove(low);
          store.SaveState();
        }
        else if (a.Aborted)
        {
          Done(st);
          log.Add(c.Label(), f.Name, "Качването е спряно. Файлът не е изпратен и остава в папката.");
          return null;
        }
        else if (a.Result == ApiResult.NotSent)
        {
          Done(st);
          // Breaks are counted per file version, with an empty reason. For example, the fifth
          // break of the same file moves it to check, and the folder goes on with the next file.
          if (Try(st, low, key, "") >= MaxBreaks)
          {
            if (ToCheck(c, st, f, "Не е изпратен: връзката прекъсна " + MaxBreaks + " пъти при качването на този файл. Проверете интернета и размера на файла и го върнете в основната папка."))
              continue;
            return CantMove(f);
          }
          log.Add(c.Label(), f.Name, "Връзката прекъсна, файлът не е изпратен. Ще се опита пак.");
          // A break during an upload also stops the other folders until the next two minutes have
          // passed.
          netNext = Now() + NetRetry;
          offline = New("offline", "Връзката с TORDENO прекъсна при качване. Файловете остават в папката и ще се изпратят, когато връзката се върне.", Patience);
          return Same(offline);
        }
        else if (a.Result == ApiResult.Unclear || a.Code == 105)
        {
          // It is not clear whether the document was created: the file goes to check,
          // and after several such files in a row sending stops.
          st.UnclearInRow++;
          // If the move fails, the pending record is not cleared, so the next pass handles the
          // file as an interrupted upload.
          if (!ToCheck(c, st, f, "Не е сигурно дали документът е създаден. " + HowToCheck)) return CantMove(f);
          Done(st);
          // UnclearInRow is saved state and goes across files and passes; only a confirmed send
          // resets it. A third unclear file in a row stops the folder for LongRetry.
          if (st.UnclearInRow >= SameInRow)
          {
            st.UnclearInRow = 0;
            return Halt(st, "unclear", "TORDENO не потвърди няколко поредни файла и изпращането е спряно за 15 минути. " + HowToCheck);
          }
          soon = true;
          return null;
        }
        else if (a.Code == 100 || a.Code == 101 || a.Code == 107)
        {
          Done(st);
          return HaltByCode(st, a);
        }
        else
        {
          string detail = Why(a);

          // TORDENO has already created the documents from this file.
          if (a.Code == 104 && Regex.IsMatch(detail, "автоматично създаде|Създадени:|Вече качени от същия файл"))
          {
            st.Tries.Remove(low);
            last = null;
            sameReason.Clear();
            again = true;
            // A partial result still goes to check, so the user can see which documents are
            // missing.
            if (detail.Contains("Не бяха създадени"))
            {
              // Some documents were not created, so the file goes to check.
              if (!ToCheck(c, st, f, "TORDENO раздели извлечението, но не създаде всички документи. " + detail)) return CantMove(f);
              Done(st);
            }
            else
            {
              st.Sent[low] = key;
              st.UnclearInRow = 0;
              Done(st);
              v.Waiting--;
              // Same handling as a plain send: a null move with the file gone counts as done, and
              // a file that could not be moved stays in Sent for a later pass.
              string result = Move(f, sent);
              log.Add(c.Label(), f.Name, "Изпратен" + (result != null && result != f.Name ? ", преместен като " + result : "") + ". " + detail);
              if (result == null && !Gone(f)) return CantMove(f);
              st.Sent.Remove(low);
              store.SaveState();
            }
          }
          // Too large for TORDENO.
          else if (a.Code == 413)
          {
            Done(st);
            if (ToCheck(c, st, f, "Не е изпратен: файлът е твърде голям за TORDENO. Намалете го и го върнете в основната папка.")) continue;
            return CantMove(f);
          }
          else
          {
            // sameReason holds consecutive files refused with the same detail; a success or a 104
            // result empties it.
            sameReason = detail == last ? sameReason : new List<FileInfo>();
            last = detail;
            sameReason.Add(f);
            int attempt = Try(st, low, key, detail);
            Done(st);

            // Several files in a row rejected for the same reason: the problem is
            // probably with TORDENO, not with any of the files. Stop and wait longer.
            if (sameReason.Count >= MaxRefusals)
            {
              // Once the wait is over they are tried again and can go on failing by themselves.
              foreach (FileInfo l in sameReason) st.Tries.Remove(Low(l));
              return Halt(st, "refused", "TORDENO отказа " + MaxRefusals + " поредни файла с една и съща причина: " + detail
                                          + " Файловете остават в папката. Щом оправите причината, изпращането продължава само до 15 минути.");
            }

            // The third refusal of one file version moves it to check. It then leaves sameReason,
            // so a file already in check does not count toward the folder stop.
            if (attempt >= MaxRefusals)
            {
              if (!ToCheck(c, st, f, "TORDENO отказа файла " + MaxRefusals + " пъти: " + detail + " Оправете причината и върнете файла в основната папка."))
                return CantMove(f);
              sameReason.Remove(f);
            }
            else log.Add(c.Label(), f.Name, "Отказан: " + detail + " Ще се опита пак.");
          }
        }
      }

      return null;
    }

    List<FileInfo> Ready(FolderCfg c, FolderState st, List<FileInfo> files, bool manual, FolderView v)
    {
      List<FileInfo> result = new List<FileInfo>();
      // The trailing backslash keeps a path like C:\A from matching entries under C:\AB.
      string prefix = c.Path.TrimEnd('\\') + "\\";

      // A file that is no longer in the list was moved away or deleted, so its mark goes.
      foreach (string k in seen.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                            && !files.Any(f => f.FullName == k)).ToList()) seen.Remove(k);

      // Failure counts are dropped for files no longer in the folder, so a file put back later
      // starts again from zero.
      foreach (string k in st.Tries.Keys.Where(k => !files.Any(f => Low(f) == k)).ToList())
        st.Tries.Remove(k);

      foreach (FileInfo f in files)
      {
        if (IsSkipped(st, f)) continue;

        string key = FileKey(f);

        KeyValuePair<string, DateTime> mark;
        // For example, a file first seen at a given time with some key and found with the same key
        // 15 s later is still settling. At 31 s it goes on to the checks; any change of size or
        // write time restarts the timer.
        if (!seen.TryGetValue(f.FullName, out mark) || mark.Key != key)
        {
          // A new or changed file waits until it has stayed the same for Stable.
          seen[f.FullName] = new KeyValuePair<string, DateTime>(key, Now());
          soon = true;
          continue;
        }

        TimeSpan same = Now() - mark.Value;
        if (same < Stable) { soon = true; continue; }

        // A file that failed is asked again only after its own wait, unless the check is manual.
        TryInfo tried;
        // Try sets Next, so a refused or broken file waits 2 minutes after its first failure and
        // 10 after later ones.
        if (st.Tries.TryGetValue(Low(f), out tried) && tried.Key == key && tried.Next > Now() && !manual) continue;

        bool head, tail;
        // Inspect throws when another program holds the file without sharing read, and the file is
        // then left for a later pass.
        try { Inspect(f, out head, out tail); }
        catch (Exception)
        {
          if (lockedLogged.Add(f.FullName + key)) log.Add(c.Label(), f.Name, "Файлът е отворен в друга програма. Ще се изпрати, след като се затвори.");
          continue;
        }

        // For other types both marks just mean that the file is not empty.
        if (!IsPdf(f)) head = tail = f.Length > 0;

        // An unfinished file gets time until Broken to be completed.
        if (!(head && tail) && same < Broken) continue;

        if (!head)
        {
          // Waiting drops only when the file has actually left the folder.
          if (ToCheck(c, st, f, f.Length == 0 ? "Не е изпратен: файлът е празен." : "Не е изпратен: файлът е повреден или не е PDF."))
            v.Waiting--;
          continue;
        }

        result.Add(f);
      }

      return result;
    }

    /// <summary>Whether the file starts like a PDF and whether it has the PDF end mark.</summary>
    static void Inspect(FileInfo f, out bool head, out bool tail)
    {
      // Looks for "%PDF" in the first 1024 bytes and for "%%EOF" in the last 2048; the seek is
      // capped at the length, so for a 500-byte file it goes back to the start.
      using (FileStream s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
      {
        byte[] buf = new byte[2048];
        int n = s.Read(buf, 0, 1024);
        head = Encoding.ASCII.GetString(buf, 0, n).Contains("%PDF");
        s.Seek(-Math.Min(s.Length, buf.Length), SeekOrigin.End);
        n = s.Read(buf, 0, buf.Length);
        tail = Encoding.ASCII.GetString(buf, 0, n).Contains("%%EOF");
      }
    }

    /// <summary>
    /// A delay of zero means a new stop raises its notice in the pass where it is first reported.
    /// </summary>
    Problem FromStop(FolderState st) { return New(st.Stop.Kind, st.Stop.Text, TimeSpan.Zero); }

    static Problem Same(Problem p) { return New(p.Kind, p.Text, p.NotifyAfter); }

    Problem Halt(FolderState st, string kind, string text)
    {
      // Refused and unclear stops wait LongRetry (15 minutes), all others StopRetry (5 minutes).
      // The stop is saved, so it holds across restarts.
      st.Stop = new StopInfo { Kind = kind, Text = text, Next = Now() + (kind == "refused" || kind == "unclear" ? LongRetry : StopRetry) };
      store.SaveState();
      return FromStop(st);
    }

    Problem HaltByCode(FolderState st, ApiAnswer a)
    {
      switch (a.Code)
      {
        case 100:
          return Halt(st, "token", TokenHelp + " Щом се оправи, изпращането продължава само до 5 минути.");
        case 101:
          return Halt(st, "off", "Качването в тази папка на TORDENO не е включено. Отворете папката в TORDENO, \"Специални разрешения за папката\" → \"Ъплоуд и API\", " +
                                 "и сменете \"Статус\" на \"Активен\". Щом се оправи, изпращането продължава само до 5 минути.");
        case 107:
          return Halt(st, "blocked", "Акаунтът в TORDENO е блокиран. Обърнете се към собственика на акаунта. След отблокирането изпращането ще продължи само.");
        default:
          return Halt(st, "other", "TORDENO отказа връзката: " + Why(a) + " Програмата ще опита пак.");
      }
    }

    static string Why(ApiAnswer a)
    {
      // Script blocks and tags are replaced with spaces. For example, "<b>Can not create document:
      // Bad date</b>" becomes "Bad date." once the prefix is cut and a full stop added.
      string m = Regex.Replace(a.Message ?? "", "<script.*?</script>|<[^>]+>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline).Trim();
      if (m.StartsWith("Can not create document", StringComparison.OrdinalIgnoreCase))
      {
        m = m.Substring("Can not create document".Length).TrimStart(':', ' ');
        if (m == "") m = "документът не е приет от проверките на TORDENO.";
      }
      if (m == "") m = "без посочена причина.";
      return m.EndsWith(".") || m.EndsWith("!") ? m : m + ".";
    }

    void Done(FolderState st)
    {
      // Clears the pending upload once its outcome is known, so it is not taken as interrupted.
      st.PendingName = st.PendingKey = "";
      store.SaveState();
    }

    int Try(FolderState st, string low, string key, string why)
    {
      TryInfo t;
      // A new key gives a new record, so a replaced file starts again at count 1.
      if (!st.Tries.TryGetValue(low, out t) || t.Key != key) st.Tries[low] = t = new TryInfo { Key = key };
      t.Count++;
      t.Why = why;
      t.Next = Now() + TimeSpan.FromMinutes(t.Count == 1 ? 2 : 10);
      store.SaveState();
      return t.Count;
    }

    static Problem Missing(string path)
    {
      return New("missing", "Папката не се намира: " + path + ". Ако е на мрежов диск, проверете връзката с него. Ако е преместена или преименувана, изберете я отново с \"Редактирай\".", Patience);
    }

    static Problem CantMove(FileInfo f)
    {
      // When the folder itself has disappeared, the problem is reported as a missing folder.
      if (!Directory.Exists(f.DirectoryName)) return Missing(f.DirectoryName);
      return New("move", "Файлът \"" + f.Name + "\" не може да се премести в подпапката. Затворете го, ако е отворен, и проверете дали имате права в папката. Няма да се изпрати повторно.", TimeSpan.Zero);
    }

    /// <summary>
    /// True only when the folder is reachable, so a file that was deleted is told apart from a
    /// network folder that dropped out.
    /// </summary>
    static bool Gone(FileInfo f) { return Directory.Exists(f.DirectoryName) && !File.Exists(f.FullName); }

    bool ToCheck(FolderCfg c, FolderState st, FileInfo f, string why)
    {
      // Returns false only when the file is still in place and could not be moved; a file that
      // vanished counts as handled.
      string result = Move(f, Path.Combine(c.Path, AppInfo.CheckDir));
      if (result == null && !Gone(f)) return false;
      st.Tries.Remove(Low(f));
      store.SaveState();
      if (result == null)
      {
        // The advice to move the file back is taken out, since the file no longer exists.
        why = why.Replace(HowToCheck, "Проверете в TORDENO дали документът е създаден.") + " Файлът е изтрит от папката, докато се е изпращал.";
        log.Add(c.Label(), f.Name, why);
        moved.Add(c.Label() + ": \"" + f.Name + "\". " + why);
        return true;
      }
      log.Add(c.Label(), f.Name, "Преместен в \"За проверка\"" + (result != f.Name ? " като " + result : "") + ". " + why);
      moved.Add(c.Label() + ": \"" + f.Name + "\" е преместен в \"За проверка\". " + why);
      return true;
    }

    /// <summary>Move a file into a folder, under a new name if the name is taken. Returns the name it got, or null.</summary>
    static string Move(FileInfo f, string dir)
    {
      // Tries the file's own name first, then the stem with a local yyyy-MM-dd HH.mm.ss stamp,
      // then with (1) to (48) added. It gives up after 50 names, or on an IO or access error, and
      // returns null.
      try
      {
        if (!Directory.Exists(f.DirectoryName)) return null;
        Directory.CreateDirectory(dir);
        string stem = Path.GetFileNameWithoutExtension(f.Name);
        string name = f.Name;
        for (int i = 0; i < 50; i++)
        {
          string target = Path.Combine(dir, name);
          if (!File.Exists(target))
          {
            File.Move(f.FullName, target);
            return name;
          }
          name = stem + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + (i > 0 ? " (" + i + ")" : "") + f.Extension;
        }
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      return null;
    }

    /// <summary>Where the file of a log entry is now, or null.</summary>
    public static string Find(FolderCfg c, LogEntry e)
    {
      // Takes the new name from a " като " part that carries the timestamp Move adds, tries it
      // before the logged name, and looks first in the subfolder the text points to.
      Match m = Regex.Match(e.Text, " като (.+? \\d{4}-\\d\\d-\\d\\d \\d\\d\\.\\d\\d\\.\\d\\d(?: \\(\\d+\\))?(?:\\.[^. ]+)?)(?:\\. |$)");
      string[] dirs = { "", AppInfo.CheckDir, AppInfo.SentDir };
      string first = e.Text.StartsWith("Изпратен") ? AppInfo.SentDir : e.Text.StartsWith("Преместен") ? AppInfo.CheckDir : "";
      try
      {
        foreach (string name in m.Success ? new[] { m.Groups[1].Value, e.File } : new[] { e.File })
          foreach (string dir in dirs.OrderBy(x => x == first ? 0 : 1))
          {
            string path = Path.Combine(c.Path, dir, name);
            if (File.Exists(path)) return path;
          }
      }
      catch (ArgumentException) { }
      return null;
    }

    static bool IsPdf(FileInfo f) { return f.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase); }

    static bool IsJunk(FileInfo f)
    {
      // Hidden, system or temporary files, names starting with "~" or ".", and the Temp extensions
      // are never listed.
      return (f.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) != 0
             || f.Name.StartsWith("~") || f.Name.StartsWith(".") || Temp.Contains(f.Extension);
    }

    /// <summary>
    /// Junk is checked first, so a hidden .exe is ignored without being logged as refused.
    /// </summary>
    static bool IsRefused(FileInfo f) { return !IsJunk(f) && Refused.Contains(f.Extension); }

    /// <summary>The files of a folder that may be sent, the oldest first.</summary>
    public static List<FileInfo> List(string path)
    {
      // GetFiles lists only the top level, so the two subfolders are never read as input. The
      // oldest write time goes first, with the name deciding ties.
      return new DirectoryInfo(path).GetFiles().Where(f => !IsJunk(f) && !IsRefused(f))
                                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).ToList();
    }

    static int CountToCheck(FolderCfg c)
    {
      try
      {
        string review = Path.Combine(c.Path, AppInfo.CheckDir);
        // Any error while counting gives 0, so a failing check folder does not affect the folder's
        // status.
        return Directory.Exists(review) ? List(review).Count : 0;
      }
      catch { return 0; }
    }

    /// <summary>
    /// The lowercase name is the key in Sent, Skip, Tries and PendingName, so names that differ
    /// only in case share one entry.
    /// </summary>
    public static string Low(FileInfo f) { return f.Name.ToLowerInvariant(); }

    /// <summary>
    /// Length plus write ticks: a change to either gives a new version, which resets skips, failure
    /// counts and stability.
    /// </summary>
    public static string FileKey(FileInfo f) { return f.Length + ":" + f.LastWriteTimeUtc.Ticks; }

    static bool Same(Dictionary<string, string> d, FileInfo f)
    {
      string k;
      // True only when the stored key matches the file's current key.
      return d.TryGetValue(Low(f), out k) && k == FileKey(f);
    }

    static bool IsSkipped(FolderState st, FileInfo f) { return Same(st.Skip, f); }

    /// <summary>
    /// For example, 1572864 bytes gives 1.5 MB, with the decimal mark of the current culture.
    /// </summary>
    static string Mb(long b) { return (b / 1048576.0).ToString("0.#") + " MB"; }
  }
}
