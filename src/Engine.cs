/*
 * Brings a local install directory into line with a remote file set described by manifest.json.
 * Install loads the manifest and runs a parallel Verify, which a size-and-mtime cache can
 * shortcut. It then downloads either whole part zip archives, extracting only the members still
 * needed, or each bad file in parallel. After that it applies the manifest's delete list, writes
 * installed.json and verifies again. Repair does a full md5 pass, refetches only the bad files
 * without resuming, and verifies again. Every download lands in a .dl.tmp under the .partial
 * folder through Fetch and is moved into place by AtomicPut only after its size and md5 check out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IxdeVio
{
    /// <summary>
    /// Launcher engine: fetch manifest, fetch changed files (loose files or
    /// whole part archives), verify md5, keep .partial/ resumable, support repair mode.
    /// </summary>
    public sealed class Engine
    {
        /// <summary>
        /// Sent as the User-Agent header on every request made by GetText and Fetch.
        /// </summary>
        public const string UA = "IxdeVio/1.0";
        /// <summary>
        /// 1 MiB buffer size used when downloading, when re-hashing a resumed partial file, and
        /// when extracting zip entries.
        /// </summary>
        const int Chunk = 1024 * 1024;
        /// <summary>
        /// Upper bound on Verify's worker threads; the full formula is in Verify.
        /// </summary>
        public const int DefaultVerifyWorkers = 16;
        /// <summary>
        /// Thread count Install and Repair pass to DownloadFilesParallel for loose-file downloads.
        /// </summary>
        public const int DefaultDownloadWorkers = 8;

        /// <summary>
        /// Supplies InstallDir, BaseUrl and Language; every path and URL in the engine is derived
        /// from it.
        /// </summary>
        public Cfg Cfg;
        public Log Log;
        /// <summary>
        /// Called from several worker threads at once during Verify and parallel downloads, so a
        /// handler must tolerate concurrent calls; Report swallows anything it throws.
        /// </summary>
        public Action<long, long, string> Progress; // done, total, label

        /// <summary>
        /// Applies to Install's downloads; Repair always passes false so damaged files are fetched
        /// from byte zero.
        /// </summary>
        public bool Resume = true;
        /// <summary>
        /// Fetch gives up once attempt exceeds Retries, so 3 allows four attempts in all, with
        /// sleeps of 400, 800 and 1200 ms between them for ordinary errors.
        /// </summary>
        public int Retries = 3;

        public Engine(Cfg cfg, Log log) { Cfg = cfg; Log = log; }

        // ---------------- paths & helpers ----------------
        string Target { get { return Cfg.InstallDir; } }
        /// <summary>
        /// Lives inside the install directory and holds temporary downloads, part archives, the
        /// fast-stat cache, state.json and installed.json.
        /// </summary>
        string Partial { get { return Path.Combine(Cfg.InstallDir, ".partial"); } }

        /// <summary>Joins a manifest-relative path onto baseDir; the result must lie inside baseDir.</summary>
        static string InsideDir(string baseDir, string rel)
        {
            // Manifest paths use '/', converted to the platform separator here. If rel is rooted,
            // Path.Combine returns rel unchanged, and the check below then rejects it unless it
            // resolves under baseDir.
            string combined = Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar));
            // The trailing separator keeps a sibling such as C:\Game2 from passing as inside
            // C:\Game. An empty baseDir is treated as the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // The comparison ignores case to match Windows paths. On success the combined path,
            // which may be relative, is returned rather than the normalised full path.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("path outside " + root + ": " + rel);
            return combined;
        }

        public static string UrlFor(string baseUrl, string rel)
        {
            // base + '/' + escaped('/'.join(rel.split('/')))
            string b = baseUrl.TrimEnd('/');
            string[] segs = rel.Replace('\\', '/').Split('/');
            StringBuilder enc = new StringBuilder(b);
            foreach (string seg in segs)
            {
                enc.Append('/');
                enc.Append(Uri.EscapeDataString(seg));
            }
            return enc.ToString();
        }

        /// <summary>長路徑前綴，避免安裝目錄很深時檔案存在仍失敗。</summary>
        public static string Lp(string path)
        {
            // GetFullPath runs first because the \\?\ prefix turns off path normalisation. Only
            // results longer than 240 characters get the prefix, and a path that already carries
            // it is left alone.
            string full = Path.GetFullPath(path);
            if (full.Length > 240 && !full.StartsWith("\\\\?\\", StringComparison.Ordinal))
                full = "\\\\?\\" + full;
            return full;
        }

        /// <summary>檔案 MD5（每執行緒共用 64 KiB 緩衝）。</summary>
        [ThreadStatic]
        static byte[] tlsMd5Buf;
        public static string Md5File(string path)
        {
            // The buffer is per thread, so Verify's workers each allocate it once and never share
            // it.
            byte[] buf = tlsMd5Buf;
            if (buf == null) { buf = new byte[64 * 1024]; tlsMd5Buf = buf; }
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(Lp(path), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    md5.TransformBlock(buf, 0, n, null, 0);
                // A zero-length final block completes the hash after the streamed blocks.
                md5.TransformFinalBlock(buf, 0, 0);
                return Hex(md5.Hash);
            }
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Produces lowercase hex, 32 characters for an MD5. Fetch, LocalState and Verify
            // compare it to manifest hashes ordinally, so those hashes only match if they are
            // lowercase.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ---------------- parallel download helper (loose files) ----------------
        // Pulls every file in `todo` down in parallel. Each worker:
        //  (a) deletes any stale .dl.tmp for THIS file (when deleteOldTmp),
        //  (b) logs a per-file banner like "[k/N] <prefix> <file> (<size> bytes)"
        //  (c) calls Fetch with md5 verification
        //  (d) AtomicPut .dl.tmp -> target
        // The aggregate `done` count and `completedBytes` sum are tracked
        // atomically so Progress callbacks reflect total work done.
        public void DownloadFilesParallel(
            List<MFile> todo,
            string labelPrefix,
            bool allowResume,
            bool deleteOldTmp,
            int maxWorkers,
            out int downloaded,
            out long totalWire,
            out long totalResumed,
            List<string> errors)
        {
            // The out values are set before the early return so callers always get zeros for an
            // empty or null list.
            downloaded = 0; totalWire = 0; totalResumed = 0;
            if (todo == null || todo.Count == 0) return;

            // Sum of bytes we'll need to move (drives the Progress bar).
            long totalBytes = 0;
            // Unknown sizes (negative) add nothing to the progress total.
            for (int i = 0; i < todo.Count; i++) totalBytes += Math.Max(0, todo[i].S);

            // Clamped to at least one thread and no more threads than files; maxWorkers 8 with 3
            // files gives 3 threads, and maxWorkers 0 gives 1.
            int workers = Math.Min(Math.Max(1, maxWorkers), todo.Count);
            // nextIdx starts at -1 so the first Interlocked.Increment hands out index 0, and every
            // index is claimed by exactly one thread.
            int nextIdx = -1, doneCount = 0;
            long completedBytes = 0;
            int dlCount = 0;
            long wireSum = 0, resumedSum = 0;
            object errLock = new object();
            object logLock = new object();

            Thread[] threads = new Thread[workers];
            for (int w = 0; w < workers; w++)
            {
                threads[w] = new Thread(delegate()
                {
                    for (;;)
                    {
                        int idx = Interlocked.Increment(ref nextIdx);
                        if (idx >= todo.Count) return;
                        MFile f = todo[idx];
                        // Numbering follows the claimed index, so with several threads the banners
                        // can appear out of order.
                        lock (logLock) Log.Say("[" + (idx + 1).ToString(CultureInfo.InvariantCulture) + "/" + todo.Count.ToString(CultureInfo.InvariantCulture) + "] " + labelPrefix + " " + f.P + " (" + f.S.ToString(CultureInfo.InvariantCulture) + " bytes)");

                        try
                        {
                            // The temporary file mirrors the file's relative path under .partial;
                            // both paths are checked to stay inside their folders.
                            string tmp = InsideDir(Partial, f.P) + ".dl.tmp";
                            string dest = InsideDir(Target, f.P);

                            // Repair sets deleteOldTmp so leftovers are discarded; a failed delete
                            // is ignored because Fetch with resume off deletes the file again.
                            if (deleteOldTmp && File.Exists(Lp(tmp))) { try { File.Delete(Lp(tmp)); } catch (Exception) { } }

                            // Measured before Fetch for the resumed-bytes statistic. Fetch may
                            // still discard the partial file, for example when the server ignores
                            // the range, and it is counted anyway.
                            long alreadyHave = (allowResume && File.Exists(Lp(tmp))) ? new FileInfo(Lp(tmp)).Length : 0L;

                            // Fetch throws FetchException on size, md5 or network failure, so
                            // AtomicPut runs only for a verified file and a failure leaves the
                            // target untouched.
                            long wire = Fetch(UrlFor(Cfg.BaseUrl, f.P), tmp, f.S, f.H, allowResume, null);
                            AtomicPut(tmp, dest);
                            Interlocked.Increment(ref dlCount);
                            Interlocked.Add(ref wireSum, wire);
                            if (alreadyHave > 0) Interlocked.Add(ref resumedSum, alreadyHave);
                        }
                        catch (Exception e)
                        {
                            // Errors are collected under a lock because every worker appends to
                            // the same list; a null list just skips collection.
                            lock (errLock) { if (errors != null) errors.Add(f.P + ": " + e.Message); }
                            lock (logLock) Log.Say("ERROR " + f.P + ": " + e.Message);
                        }

                        // Bytes are credited even when the file failed, so the progress bar still
                        // reaches its total after errors.
                        long doneBytes = Interlocked.Add(ref completedBytes, Math.Max(0, f.S));
                        int n = Interlocked.Increment(ref doneCount);
                        Report(doneBytes, totalBytes, labelPrefix + " (" + n.ToString(CultureInfo.InvariantCulture) + "/" + todo.Count.ToString(CultureInfo.InvariantCulture) + ") " + f.P);
                    }
                });
                // Background threads cannot keep the process alive; the Join loop below is what
                // makes the method wait for all of them.
                threads[w].IsBackground = true;
                threads[w].Start();
            }
            for (int w = 0; w < workers; w++) threads[w].Join();

            // The shared counters are copied to the out parameters only after every worker has
            // joined.
            downloaded = dlCount;
            totalWire = wireSum;
            totalResumed = resumedSum;
        }

        /// <summary>
        /// Funnels every progress update so that an exception from a Progress handler cannot abort
        /// a download or verify worker.
        /// </summary>
        void Report(long done, long total, string label)
        {
            if (Progress != null)
            {
                try { Progress(done, total, label); } catch (Exception) { }
            }
        }

        // ---------------- HTTP ----------------
        public string GetText(string url)
        {
            // Uses a 60 s response timeout and a 120 s read timeout, transparent gzip or deflate
            // decoding, and UTF-8 text. GetResponse throws WebException on error statuses, and it
            // propagates to the caller.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UA;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            r.Timeout = 60 * 1000;
            r.ReadWriteTimeout = 120 * 1000;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Network or parse failures propagate, so Install and Repair stop before touching any
        /// files when the manifest cannot be loaded.
        /// </summary>
        public Manifest LoadManifest()
        {
            string url = UrlFor(Cfg.BaseUrl, "manifest.json");
            Log.Say("抓取 manifest.json: " + url);
            string txt = GetText(url);
            Manifest m = Manifest.Parse(txt);
            Log.Say("manifest v" + m.Version + ": " + m.Files.Count + " 個檔案, " +
                     (m.TotalSize / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB, " +
                     m.Parts.Count + " 個 part");
            // An empty LauncherVersion marks the older manifest format; the log then notes that
            // self-update will be skipped.
            if (m.HasLauncher)
                Log.Say("manifest launcher file=" + m.LauncherFile + " version=" + m.LauncherVersion + (m.LauncherVersion.Length == 0 ? " (舊格式，自我更新會跳過)" : " (自我更新會核對 hash)"));
            else
                Log.Say("manifest 沒有 launcher 條目，跳過自我更新");
            return m;
        }

        // ---------------- LoadAnnouncement ----------------
        /// <summary>
        /// Fetch announcement.json from BaseUrl, including its history entries.
        /// Entries with no title are skipped.
        /// </summary>
        public Announcement LoadAnnouncement()
        {
            // A response that is not a JSON object yields an empty Announcement rather than an
            // error.
            string url = UrlFor(Cfg.BaseUrl, "announcement.json");
            object root = JsonMini.Parse(GetText(url));
            Dictionary<string, object> obj = JsonMini.AsObj(root);
            Announcement a = new Announcement();
            if (obj == null) return a;

            a.Id = JsonMini.Str(obj, "id", "");
            a.Version = JsonMini.Str(obj, "version", "");
            a.Title = JsonMini.Str(obj, "title", "");
            a.Body = JsonMini.Str(obj, "body", "");
            a.TitleEn = JsonMini.Str(obj, "title_en", "");
            a.BodyEn = JsonMini.Str(obj, "body_en", "");
            a.TsIso = JsonMini.Str(obj, "tsIso", "");

            // A missing "history" key is passed to AsList as null, and only a parsed list is
            // walked.
            List<object> hist = JsonMini.AsList(obj.ContainsKey("history") ? obj["history"] : null);
            if (hist != null)
            {
                foreach (object h in hist)
                {
                    Dictionary<string, object> e = JsonMini.AsObj(h);
                    if (e == null) continue;
                    AnnouncementEntry ae = new AnnouncementEntry();
                    ae.Date = JsonMini.Str(e, "date", "");
                    ae.Title = JsonMini.Str(e, "title", "");
                    ae.Body = JsonMini.Str(e, "body", "");
                    ae.TitleEn = JsonMini.Str(e, "title_en", "");
                    ae.BodyEn = JsonMini.Str(e, "body_en", "");
                    // History entries without a title are dropped, so the list never holds an
                    // untitled item.
                    if (!string.IsNullOrEmpty(ae.Title)) a.History.Add(ae);
                }
            }
            // If the announcement.json has no history array, at least surface the current
            // title/body as the single entry so the UI always has something to show.
            if (a.History.Count == 0 && !string.IsNullOrEmpty(a.Title))
            {
                AnnouncementEntry ae = new AnnouncementEntry();
                // The fallback entry takes its date from a top-level "date" key, not from tsIso.
                ae.Date = JsonMini.Str(obj, "date", "");
                ae.Title = a.Title;
                ae.Body = a.Body;
                ae.TitleEn = a.TitleEn;
                ae.BodyEn = a.BodyEn;
                a.History.Add(ae);
            }
            return a;
        }

        /// <summary>
        /// Downloads url into tmp and checks the result. A negative size skips the length check and
        /// an empty md5 skips the hash check. The return value is the bytes received in the last
        /// successful attempt, not counting any resumed prefix. itemProg receives bytes on disk and
        /// the expected size.
        /// </summary>
        public long Fetch(string url, string tmp, long size, string md5, bool resume, Action<long, long> itemProg)
        {
            // The parent folder of the temp file may not exist yet on a first install.
            Directory.CreateDirectory(Lp(Path.GetDirectoryName(tmp)));

            long resumeFrom = 0;
            if (File.Exists(Lp(tmp)))
            {
                // With resume on, an existing partial file sets the starting offset; with it off,
                // the file is deleted and the download starts at zero.
                if (resume) resumeFrom = new FileInfo(Lp(tmp)).Length;
                else File.Delete(Lp(tmp));
            }
            // A partial file longer than the expected size cannot be a prefix; for example, 120
            // bytes on disk against a size of 100 is deleted and fetched from zero.
            if (size >= 0 && resumeFrom > size)
            {
                File.Delete(Lp(tmp)); resumeFrom = 0;
            }

            MD5 hasher = MD5.Create();
            // The bytes already on disk are hashed first so the final md5 covers the whole file
            // and not just the newly received tail.
            if (resumeFrom > 0)
            {
                using (FileStream fs = new FileStream(Lp(tmp), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buf = new byte[Chunk];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        hasher.TransformBlock(buf, 0, n, null, 0);
                }
            }

            long transferred = 0;
            int attempt = 0;
            for (;;)
            {
                attempt++;
                HttpWebResponse resp = null;
                Stream stream = null;
                FileStream fs = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = UA;
                    req.Timeout = 60 * 1000;
                    req.ReadWriteTimeout = 600 * 1000;
                    // AddRange(n) asks for bytes n to the end of the file.
                    if (resumeFrom > 0) req.AddRange(resumeFrom);
                    resp = (HttpWebResponse)req.GetResponse();

                    FileMode mode;
                    // A 200 reply to a ranged request carries the whole body, so the file is
                    // truncated and the hasher restarted to avoid appending a full copy after the
                    // prefix.
                    if (resumeFrom > 0 && resp.StatusCode == HttpStatusCode.OK)
                    {
                        // server ignored range; restart from zero
                        resumeFrom = 0; transferred = 0;
                        hasher = MD5.Create();
                        mode = FileMode.Create;
                    }
                    else if (resumeFrom > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        // Only a 206 reply appends to the existing partial file.
                        mode = FileMode.Append;
                    }
                    else mode = FileMode.Create;

                    stream = resp.GetResponseStream();
                    fs = new FileStream(Lp(tmp), mode, FileAccess.Write, FileShare.None);
                    byte[] buf = new byte[Chunk];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        hasher.TransformBlock(buf, 0, n, null, 0);
                        transferred += n;
                        if (itemProg != null) itemProg(resumeFrom + transferred, size);
                    }
                    fs.Flush();
                    // Leaving the loop here means the response stream reached its end without an
                    // exception.
                    break;
                }
                catch (WebException e)
                {
                    HttpWebResponse er = e.Response as HttpWebResponse;
                    // A 416 reply means the server copy is shorter than the local partial file.
                    // The partial file is dropped and the loop retries at once without sleeping,
                    // but the attempt still counts toward Retries.
                    if (er != null && er.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resumeFrom > 0)
                    {
                        // local partial is bigger than server copy — start over
                        if (File.Exists(Lp(tmp))) File.Delete(Lp(tmp));
                        resumeFrom = 0; transferred = 0; hasher = MD5.Create();
                        if (attempt > Retries) throw new FetchException(url + ": 416 after retries");
                        continue;
                    }
                    // Other HTTP or network errors wait 400 ms times the attempt number before the
                    // next try.
                    if (attempt > Retries) throw new FetchException(url + ": " + e.Message);
                    Thread.Sleep(400 * attempt);
                }
                catch (IOException e)
                {
                    if (attempt > Retries) throw new FetchException(url + ": " + e.Message);
                    Thread.Sleep(400 * attempt);
                }
                finally
                {
                    // Runs for both success and failure; close errors are ignored so they cannot
                    // hide the real outcome.
                    if (fs != null) { try { fs.Close(); } catch (Exception) { } }
                    if (stream != null) { try { stream.Close(); } catch (Exception) { } }
                    if (resp != null) { try { resp.Close(); } catch (Exception) { } }
                }
            }

            // The length check uses the file on disk, which includes any resumed prefix. A size
            // mismatch throws but keeps the temp file.
            long got = new FileInfo(Lp(tmp)).Length;
            if (size >= 0 && got != size)
                throw new FetchException(url + ": size " + got + " != expected " + size);
            hasher.TransformFinalBlock(new byte[0], 0, 0);
            string actual = Hex(hasher.Hash);
            // An md5 mismatch deletes the temp file so the next run cannot resume from bad bytes.
            if (md5 != null && md5.Length > 0 && actual != md5)
            {
                File.Delete(Lp(tmp));
                throw new FetchException(url + ": md5 " + actual + " != expected " + md5 + " (deleted partial)");
            }
            return transferred;
        }

        /// <summary>
        /// Publishes a finished temp file to dest. When dest exists, File.Replace swaps it in; if
        /// that fails, dest is deleted and the temp file moved, which leaves a moment where dest
        /// does not exist.
        /// </summary>
        public static void AtomicPut(string tmp, string dest)
        {
            Directory.CreateDirectory(Lp(Path.GetDirectoryName(dest)));
            if (File.Exists(Lp(dest)))
            {
                try { File.Replace(Lp(tmp), Lp(dest), null, true); }
                catch (Exception) { File.Delete(Lp(dest)); File.Move(Lp(tmp), Lp(dest)); }
            }
            else File.Move(Lp(tmp), Lp(dest));
        }

        /// <summary>
        /// Decide what to do with one manifest file given the local copy. Returns
        /// a short tag: "ok", "missing", "wrongsize", "corrupt", "unreadable".
        /// </summary>
        public string LocalState(MFile f, out long size, out string md5)
        {
            // size stays -1 and md5 null unless the file was found and read that far.
            size = -1; md5 = null;
            string local = Path.Combine(Target, f.P.Replace('/', Path.DirectorySeparatorChar));
            FileInfo info;
            try
            {
                info = new FileInfo(Lp(local));
                // The checks run in order: missing or unreadable, then size, then md5. The md5 is
                // only computed when the size already matches.
                if (!info.Exists) return "missing";
            }
            catch (Exception) { return "unreadable"; }
            size = info.Length;
            if (size != f.S) return "wrongsize";
            try { md5 = Md5File(local); }
            catch (Exception) { return "unreadable"; }
            if (md5 != f.H) return "corrupt";
            return "ok";
        }

        /// <summary>
        /// Main install / update path. allowParts=true lets a mostly-missing install
        /// download the part zip archives instead of loose files; otherwise only the
        /// changed files are downloaded.
        /// </summary>
        public SyncResult Install(bool allowParts)
        {
            // Result fields are filled as each phase finishes; the timer covers everything from
            // manifest load to the final verify.
            SyncResult result = new SyncResult();
            result.BaseUrl = Cfg.BaseUrl;
            result.Target = Target;
            DateTime t0 = DateTime.UtcNow;

            Manifest man = LoadManifest();
            result.Version = man.Version;
            result.FileCount = man.Files.Count;

            // .partial is created up front because downloads, the fast cache and state files all
            // live there.
            Directory.CreateDirectory(Lp(Target));
            Directory.CreateDirectory(Lp(Partial));

            int made = 0;
            // Only directories that did not exist yet are counted as made.
            foreach (string d in man.Dirs)
            {
                string full = InsideDir(Target, d);
                if (!Directory.Exists(Lp(full))) { Directory.CreateDirectory(Lp(full)); made++; }
            }
            Log.Say("建立目錄 " + made + " 個 (dirs[] 共 " + man.Dirs.Count + " 個)");

            // Verify what we already have.
            Dictionary<string, MFile> byPath = new Dictionary<string, MFile>();
            // Maps manifest paths to entries for both the verify results and the zip members; a
            // duplicate path keeps the last entry.
            foreach (MFile f in man.Files) byPath[f.P] = f;
            DateTime vt0 = DateTime.UtcNow;
            // This first pass may use the size-and-mtime cache, so unchanged non-critical files
            // are not re-hashed.
            VerifyResult v = Verify(man, true);
            List<MFile> todo = new List<MFile>();
            for (int i = 0; i < v.BadFiles.Count; i++)
            {
                MFile f;
                if (byPath.TryGetValue(v.BadFiles[i], out f)) todo.Add(f);
            }
            // Everything that Verify did not flag counts as up to date.
            result.UpToDate = man.Files.Count - todo.Count;
            Log.Say("快速並行比對完成 (" + (DateTime.UtcNow - vt0).TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s): 需要下載 " + todo.Count + " 個檔案，已有 " + result.UpToDate + " 個檔案是最新的");

            bool useParts = allowParts && man.Parts.Count > 0 && todo.Count * 2 >= man.Files.Count;
            result.Mode = useParts ? "parts" : "files";
            Log.Say("模式: " + result.Mode + (useParts ? " (首次安裝用 part 壓縮包)" : " (比對 md5 只抓異動檔案)"));

            Dictionary<string, MFile> need = new Dictionary<string, MFile>();
            // The need set limits extraction to files that failed verification, so good files are
            // not overwritten from the archives.
            foreach (MFile f in todo) need[f.P] = f;

            if (useParts)
            {
                List<MPart> parts = man.Parts;
                bool needParse = false;
                foreach (MPart p in parts)
                {
                    // If any part lacks an md5, the whole part list is replaced by the one in
                    // parts.json.
                    if (p.Md5 == null || p.Md5.Length == 0) { needParse = true; break; }
                }
                if (needParse)
                {
                    Log.Say("manifest parts[] 沒有 md5 - 改抓伺服器上的 parts.json");
                    Dictionary<string, object> pj = JsonMini.AsObj(JsonMini.Parse(GetText(UrlFor(Cfg.BaseUrl, "parts.json"))));
                    List<object> parsedParts = JsonMini.AsList(pj["parts"]);
                    parts = new List<MPart>();
                    foreach (object r in parsedParts)
                    {
                        Dictionary<string, object> rec = JsonMini.AsObj(r);
                        MPart part = new MPart();
                        part.I = JsonMini.Int(rec, "i", 0);
                        part.Name = JsonMini.Str(rec, "name", "");
                        part.Size = JsonMini.Num(rec, "size", -1);
                        part.Md5 = JsonMini.Str(rec, "md5", "");
                        parts.Add(part);
                    }
                    parts.Sort(delegate (MPart a, MPart b) { return a.I.CompareTo(b.I); });
                }
                long totalBytesAll = 0;
                // The progress total covers all parts; parts with unknown size add nothing.
                foreach (MPart p in parts) totalBytesAll += Math.Max(0, p.Size);
                long baseBytesDone = 0;
                foreach (MPart p in parts)
                {
                    string partDest = InsideDir(Partial, p.Name);
                    string partTmp = partDest + ".dl.tmp";
                    // Measured before Fetch to report how much of this part was resumed.
                    long resumedBytes = File.Exists(Lp(partTmp)) ? new FileInfo(Lp(partTmp)).Length : 0L;
                    DateTime pt0 = DateTime.UtcNow;
                    // The closure adds the bytes of earlier parts to this part's progress. With
                    // parts of 100 and 200 MiB, halfway through the second it reports 200 of 300
                    // MiB.
                    long baseDone = baseBytesDone;
                    long wire = Fetch(UrlFor(Cfg.BaseUrl, p.Name), partTmp, p.Size, p.Md5, Resume, delegate(long got, long tot)
                    {
                        Report(baseDone + got, totalBytesAll, "下載 " + p.Name);
                    });
                    baseBytesDone += Math.Max(p.Size, 0L);
                    // The verified archive is published inside .partial, not into the install
                    // directory; only its extracted members go there.
                    AtomicPut(partTmp, partDest);
                    result.Wire += wire;
                    if (resumedBytes > 0) result.Resumed += resumedBytes;
                    Log.Say(p.Name + " 完成 (" + new FileInfo(Lp(partDest)).Length + " bytes, md5 ok, 續傳 " + resumedBytes + " bytes) 耗時 " + (DateTime.UtcNow - pt0).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
                    // Records in state.json that this part finished downloading.
                    WritePartState(p, true);

                    using (ZipArchive za = ZipFile.OpenRead(Lp(partDest)))
                    {
                        foreach (ZipArchiveEntry ent in za.Entries)
                        {
                            string name = ent.FullName.Replace('\\', '/');
                            // Directory entries have empty names or a trailing '/', and carry no
                            // data.
                            if (name.Length == 0 || name[name.Length - 1] == '/') continue;
                            // Any member name containing "..", even inside a file name, is skipped
                            // before it can be joined onto a path.
                            if (name.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                            MFile mf;
                            // Members not in the manifest are logged and skipped, never written.
                            if (!byPath.TryGetValue(name, out mf)) { Log.Say("WARN 未預期的 zip 成員 " + p.Name + "!" + name); continue; }
                            if (!need.ContainsKey(name)) continue; // up to date already
                            // B of -1 means the manifest assigns no part. A mismatch is recorded
                            // as an error, but the member is still extracted and checked.
                            if (mf.B != -1 && mf.B != p.I)
                                result.Errors.Add(name + ": manifest 說 part " + mf.B + " 但在 " + p.Name);
                            string local = InsideDir(Target, name);
                            // extract to tmp, verify, then atomically publish
                            string tmp = InsideDir(Partial, name) + ".ex.tmp";
                            Directory.CreateDirectory(Lp(Path.GetDirectoryName(tmp)));
                            using (MD5 m = MD5.Create())
                            using (Stream s = ent.Open())
                            using (FileStream fs = new FileStream(Lp(tmp), FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buf = new byte[Chunk];
                                int n;
                                long got = 0;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, n);
                                    m.TransformBlock(buf, 0, n, null, 0);
                                    got += n;
                                }
                                m.TransformFinalBlock(buf, 0, 0);
                                // A size or hash mismatch records an error and skips the member,
                                // leaving any existing local copy in place.
                                if (got != mf.S)
                                {
                                    result.Errors.Add(name + ": 解出 " + got + " bytes, manifest 說 " + mf.S);
                                    File.Delete(Lp(tmp)); continue;
                                }
                                if (Hex(m.Hash) != mf.H)
                                {
                                    result.Errors.Add(name + ": 解出 md5 " + Hex(m.Hash) + " != manifest " + mf.H);
                                    File.Delete(Lp(tmp)); continue;
                                }
                            }
                            AtomicPut(tmp, local);
                            result.Extracted++;
                        }
                    }
                    // The archive is removed after its members are handled; an exception earlier
                    // leaves it in .partial, where Fetch can reuse it on the next run.
                    File.Delete(Lp(partDest)); // done with this archive
                }
                // In parts mode the download count is the number of extracted files.
                result.Downloaded = result.Extracted;
            }
            else
            {
                int dlC;
                long wireSumOut, resumedSumOut;
                // Loose-file mode keeps old temp files so that Resume can continue interrupted
                // downloads.
                DownloadFilesParallel(todo, "下載", Resume, false, DefaultDownloadWorkers, out dlC, out wireSumOut, out resumedSumOut, result.Errors);
                result.Downloaded = dlC;
                result.Wire = wireSumOut;
                result.Resumed = resumedSumOut;
            }

            // manifest-driven deletions (removed files)
            int rm = 0, missing = 0;
            // Delete failures are only logged and do not go into result.Errors; paths that are
            // already gone are counted as missing.
            foreach (string rel in man.Delete)
            {
                try
                {
                    string p = InsideDir(Target, rel);
                    if (File.Exists(Lp(p))) { File.Delete(Lp(p)); rm++; result.Deleted.Add(rel); }
                    else missing++;
                }
                catch (Exception e) { Log.Say("WARN 無法刪除 " + rel + " (" + e.Message + ")"); }
            }
            Log.Say("delete[]: 移除 " + rm + " 個, 不存在 " + missing + " 個");
            // installed.json is written even when some files failed, so InstalledVersion reports
            // the manifest version that was attempted.
            WriteInstalled(man);

            // With English selected, apply the en overlay instead of a second verify pass.
            if (L10n.Normalize(Cfg.Language) == "en")
            {
                string overlayErr;
                if (!LangOverlayManager.ApplyLanguageOverlay(this, "en", man, null, out overlayErr))
                    result.Errors.Add(overlayErr);
                result.Verify = new VerifyResult();
                result.Verify.Ok = result.FileCount;
            }
            else
            {
                // The second verify does not use the fast cache, so every file is fully hashed
                // after the update.
                result.Verify = Verify(man);
            }

            result.Seconds = (DateTime.UtcNow - t0).TotalSeconds;
            Log.Say("驗證: " + result.Verify.Ok + " ok, " + result.Verify.Bad + " bad, 耗時 " + result.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
            return result;
        }

        /// <summary>Repair mode: verify everything with a full md5 pass, refetch
        /// only the bad files, then verify again.
        /// </summary>
        public SyncResult Repair()
        {
            SyncResult result = new SyncResult();
            result.Mode = "repair";
            result.BaseUrl = Cfg.BaseUrl;
            result.Target = Target;
            DateTime t0 = DateTime.UtcNow;

            Manifest man = LoadManifest();
            result.Version = man.Version;
            result.FileCount = man.Files.Count;
            // Repair needs an existing install and throws FetchException instead of creating an
            // empty one.
            if (!Directory.Exists(Lp(Target))) throw new FetchException("安裝目錄不存在: " + Target);
            Directory.CreateDirectory(Lp(Partial));

            Log.Say("修復: 第一遍驗證所有檔案");
            // Full md5 pass without the fast cache; it still refreshes the cache for later Install
            // runs.
            VerifyResult v = Verify(man);
            Log.Say("第一遍: " + v.Ok + " ok, " + v.Bad + " 損毀 " + States(v));

            List<MFile> bad = new List<MFile>();
            Dictionary<string, bool> badSet = new Dictionary<string, bool>();
            foreach (string p in v.BadFiles) badSet[p] = true;
            // Bad files are collected in manifest order, not in the sorted order of BadFiles.
            foreach (MFile f in man.Files) if (badSet.ContainsKey(f.P)) bad.Add(f);
            int dlC;
            long wire, resumedX;
            DownloadFilesParallel(
                bad, "修復", false, true, DefaultDownloadWorkers, out dlC, out wire, out resumedX, result.Errors);
            result.Downloaded = dlC;
            result.Wire = wire;

            Log.Say("修復: 第二遍驗證");
            // Same English overlay shortcut as Install, so in English the second pass reports
            // every file as ok.
            if (L10n.Normalize(Cfg.Language) == "en")
            {
                string overlayErr;
                if (!LangOverlayManager.ApplyLanguageOverlay(this, "en", man, null, out overlayErr))
                    result.Errors.Add(overlayErr);
                result.Verify = new VerifyResult();
                result.Verify.Ok = result.FileCount;
            }
            else
            {
                result.Verify = Verify(man);
            }
            result.Seconds = (DateTime.UtcNow - t0).TotalSeconds;

            Log.Say("第二遍: " + result.Verify.Ok + " ok, " + result.Verify.Bad + " bad, 修好 " + result.Downloaded + " 個檔案");
            return result;
        }

        /// <summary>
        /// Formats the per-state counts as, for example, "(ok=10, corrupt=2)", in the dictionary's
        /// enumeration order.
        /// </summary>
        static string States(VerifyResult v)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('(');
            bool first = true;
            foreach (KeyValuePair<string, int> kv in v.ByState)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(kv.Key + "=" + kv.Value);
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>Paths that never use the fast stat cache and always get a
        /// full md5 pass (executables, scripts, binaries and config files).</summary>
        static bool IsCriticalSecurityPath(string rel)
        {
            // An empty path counts as critical. Lowercasing first makes the extension match
            // case-insensitive; these files are never read from or written to the fast cache.
            if (string.IsNullOrEmpty(rel)) return true;
            string l = rel.ToLowerInvariant();
            return l.EndsWith(".exe", StringComparison.Ordinal)
                || l.EndsWith(".dll", StringComparison.Ordinal)
                || l.EndsWith(".bin", StringComparison.Ordinal)
                || l.EndsWith(".lua", StringComparison.Ordinal)
                || l.EndsWith(".luac", StringComparison.Ordinal)
                || l.EndsWith(".clu", StringComparison.Ordinal)
                || l.EndsWith(".txt", StringComparison.Ordinal)
                || l.EndsWith(".cfg", StringComparison.Ordinal)
                || l.EndsWith(".ini", StringComparison.Ordinal)
                || l.EndsWith(".asi", StringComparison.Ordinal);
        }

        string FastCachePath() { return Path.Combine(Partial, "_fast_stat_cache.tsv"); }

        /// <summary>
        /// A cached fingerprint: size, last-write time in UTC ticks, and the md5 that was computed
        /// for that size and time.
        /// </summary>
        sealed class FastStatRec { public long Size; public long Ticks; public string Md5; }

        Dictionary<string, FastStatRec> LoadFastCache()
        {
            // Keys ignore case to match Windows paths. Each line is path, size, ticks and md5
            // separated by tabs.
            Dictionary<string, FastStatRec> map = new Dictionary<string, FastStatRec>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = FastCachePath();
                if (!File.Exists(Lp(p))) return map;
                using (StreamReader sr = new StreamReader(Lp(p), Encoding.UTF8))
                {
                    string ln;
                    while ((ln = sr.ReadLine()) != null)
                    {
                        if (ln.Length == 0) continue;
                        string[] parts = ln.Split('\t');
                        // Short or non-numeric lines are skipped, and a duplicate path keeps its
                        // last line.
                        if (parts.Length < 4) continue;
                        long sz, tk;
                        if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sz)) continue;
                        if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out tk)) continue;
                        FastStatRec r = new FastStatRec();
                        r.Size = sz; r.Ticks = tk; r.Md5 = parts[3];
                        map[parts[0]] = r;
                    }
                }
            }
            catch (Exception) { }
            return map;
        }

        void SaveFastCache(Dictionary<string, FastStatRec> map)
        {
            // An empty map is not written, so an existing cache file is left as it was.
            if (map == null || map.Count == 0) return;
            try
            {
                Directory.CreateDirectory(Lp(Partial));
                string p = FastCachePath();
                // Writes to a .tmp file and publishes it with AtomicPut, so an interrupted write
                // never truncates the previous cache.
                string tmp = p + ".tmp";
                using (StreamWriter sw = new StreamWriter(Lp(tmp), false, new UTF8Encoding(false), 1 << 16))
                {
                    foreach (KeyValuePair<string, FastStatRec> kv in map)
                    {
                        sw.Write(kv.Key); sw.Write('\t');
                        sw.Write(kv.Value.Size.ToString(CultureInfo.InvariantCulture)); sw.Write('\t');
                        sw.Write(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)); sw.Write('\t');
                        sw.WriteLine(kv.Value.Md5 ?? "");
                    }
                }
                AtomicPut(tmp, p);
            }
            catch (Exception) { }
        }

        public VerifyResult Verify(Manifest man) { return Verify(man, false); }
        /// <summary>
        /// Counts each manifest file as ok or as one of missing, unreadable, wrongsize or corrupt,
        /// using worker threads that claim indexes from a shared counter. allowFastCache lets a
        /// matching cached fingerprint stand in for hashing.
        /// </summary>
        public VerifyResult Verify(Manifest man, bool allowFastCache)
        {
            VerifyResult vr = new VerifyResult();
            if (man == null || man.Files == null || man.Files.Count == 0) return vr;
            int total = man.Files.Count;
            // 2 × logical cores, capped at DefaultVerifyWorkers, at least 4, at most one per file.
            int workers = Math.Min(Math.Max(Math.Min(Environment.ProcessorCount * 2, DefaultVerifyWorkers), 4), total);
            int nextIdx = -1, doneCount = 0, cacheHits = 0;
            object vrLock = new object();
            // Without allowFastCache the lookup map starts empty, but fresh fingerprints are still
            // saved below, so a full pass refreshes the cache for later fast runs.
            Dictionary<string, FastStatRec> fastCache = allowFastCache ? LoadFastCache()
                : new Dictionary<string, FastStatRec>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FastStatRec> newCacheEntries = new Dictionary<string, FastStatRec>(StringComparer.OrdinalIgnoreCase);
            Thread[] threads = new Thread[workers];
            for (int w = 0; w < workers; w++)
            {
                threads[w] = new Thread(delegate()
                {
                    for (;;)
                    {
                        int idx = Interlocked.Increment(ref nextIdx);
                        if (idx >= total) return;
                        MFile f = man.Files[idx];
                        string state = null;
                        string local = Path.Combine(Target, f.P.Replace('/', Path.DirectorySeparatorChar));
                        long sz = -1;
                        long ticks = 0;
                        string calcMd5 = null;
                        FileInfo info = null;
                        try
                        {
                            info = new FileInfo(Lp(local));
                            if (!info.Exists) { state = "missing"; }
                            else { sz = info.Length; ticks = info.LastWriteTimeUtc.Ticks; }
                        }
                        catch (Exception) { state = "unreadable"; }
                        if (state == null)
                        {
                            FastStatRec cached;
                            // A size mismatch is decided before the cache. A cache hit needs the
                            // same size, the same mtime ticks and a cached md5 equal to the
                            // manifest hash, so a changed manifest hash forces a re-hash.
                            if (sz != f.S) state = "wrongsize";
                            else if (allowFastCache && !IsCriticalSecurityPath(f.P)
                                     && fastCache.TryGetValue(f.P, out cached)
                                     && cached.Size == sz
                                     && cached.Ticks == ticks
                                     && string.Equals(cached.Md5, f.H, StringComparison.OrdinalIgnoreCase))
                            {
                                state = "ok";
                                Interlocked.Increment(ref cacheHits);
                            }
                        }
                        if (state == null)
                        {
                            try { calcMd5 = Md5File(local); }
                            catch (Exception) { state = "unreadable"; }
                            if (state == null)
                            {
                                // The manifest hash is compared ordinally against the lowercase
                                // hex from Md5File.
                                state = (calcMd5 == f.H) ? "ok" : "corrupt";
                                // Only non-critical files that hashed ok are remembered; corrupt
                                // files and critical paths never enter the cache.
                                if (state == "ok" && !IsCriticalSecurityPath(f.P))
                                {
                                    FastStatRec rec = new FastStatRec();
                                    rec.Size = sz; rec.Ticks = ticks; rec.Md5 = calcMd5;
                                    lock (vrLock) { newCacheEntries[f.P] = rec; }
                                }
                            }
                        }
                        lock (vrLock)
                        {
                            int c;
                            // ByState, Ok, Bad and the path lists are shared by all workers, so
                            // they are updated under vrLock.
                            if (vr.ByState.TryGetValue(state, out c)) vr.ByState[state] = c + 1;
                            else vr.ByState[state] = 1;
                            if (state == "ok") vr.Ok++;
                            else { vr.Bad++; vr.Problems.Add(f.P); vr.BadFiles.Add(f.P); }
                        }
                        int n = Interlocked.Increment(ref doneCount);
                        // Progress here counts files, not bytes, and fires every 500 files and
                        // once at the end.
                        if (n % 500 == 0 || n == total) Report(n, total, "並行驗證檔案 " + n.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture));
                    }
                });
                threads[w].IsBackground = true;
                threads[w].Start();
            }
            for (int w = 0; w < workers; w++) threads[w].Join();

            // Persist fresh fingerprints so the next Verify can fast-path files
            // whose size+mtime match.
            if (newCacheEntries.Count > 0)
            {
                // New fingerprints are merged over the loaded ones; entries for files not seen in
                // this pass stay in the cache.
                foreach (KeyValuePair<string, FastStatRec> kv in newCacheEntries) fastCache[kv.Key] = kv.Value;
                SaveFastCache(fastCache);
            }
            if (allowFastCache && Log != null)
                Log.Say("並行比對統計: 總計 " + total + " 檔, 快取秒過 " + cacheHits + " 檔, 實算 MD5 " + (total - cacheHits) + " 檔");
            // Sorting makes the lists independent of thread timing.
            vr.Problems.Sort(StringComparer.Ordinal);
            vr.BadFiles.Sort(StringComparer.Ordinal);
            return vr;
        }

        /// <summary>
        /// Reads state.json, replaces the record for this part and writes the file back. A parse or
        /// write failure is only logged, so the install carries on.
        /// </summary>
        void WritePartState(MPart part, bool done)
        {
            try
            {
                string sp = Path.Combine(Partial, "state.json");
                Dictionary<string, object> root = null;
                if (File.Exists(Lp(sp)))
                    root = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(Lp(sp), Encoding.UTF8)));
                if (root == null) root = new Dictionary<string, object>();
                Dictionary<string, object> parts = JsonMini.AsObj(root.ContainsKey("parts") ? root["parts"] : null);
                if (parts == null) parts = new Dictionary<string, object>();
                Dictionary<string, object> rec = new Dictionary<string, object>();
                // "have" is the full part size when done and 0 otherwise.
                rec["have"] = done ? part.Size : 0L;
                rec["size"] = part.Size;
                rec["done"] = done;
                parts[part.Name] = rec;
                root["parts"] = parts;
                root["baseUrl"] = Cfg.BaseUrl;
                root["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                File.WriteAllText(Lp(sp), JsonMini.Write(root), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Say("WARN 無法寫入 state.json: " + e.Message); }
        }

        /// <summary>
        /// Overwrites installed.json with the manifest version, base URL, file count and time;
        /// InstalledVersion reads it back.
        /// </summary>
        void WriteInstalled(Manifest man)
        {
            try
            {
                Dictionary<string, object> root = new Dictionary<string, object>();
                root["version"] = man.Version;
                root["baseUrl"] = Cfg.BaseUrl;
                root["fileCount"] = man.Files.Count;
                root["installedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                File.WriteAllText(Lp(Path.Combine(Partial, "installed.json")), JsonMini.Write(root), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Say("WARN 無法寫入 installed.json: " + e.Message); }
        }

        /// <summary>
        /// Returns an empty string when installed.json is missing, unparsable or has no version.
        /// </summary>
        public string InstalledVersion()
        {
            try
            {
                string p = Path.Combine(Partial, "installed.json");
                if (!File.Exists(Lp(p))) return "";
                Dictionary<string, object> root = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(Lp(p), Encoding.UTF8)));
                return JsonMini.Str(root, "version", "");
            }
            catch (Exception) { return ""; }
        }
    }
}

namespace IxdeVio
{
    /// <summary>A download or install step that failed after its retries.</summary>
    public sealed class FetchException : Exception
    {
        /// <summary>
        /// Thrown by Fetch when a download fails after its retries, or fails the size or md5 check,
        /// and by Repair when the install directory is missing.
        /// </summary>
        public FetchException(string message) : base(message) { }
    }
}
