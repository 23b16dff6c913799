/*
 * Installs or restores a fixed set of eleven game files, checking every step against SHA-256
 * hashes from an embedded manifest whose own hash is pinned. Run loads and validates the manifest.
 * It then hashes the guard files (executable, config, language file, Steam appmanifest) and the
 * eleven targets, and either reports their state or, under a lock file, does the change. The
 * change backs up the originals once, prepares every output as a temp file beside its target,
 * re-checks the guards and hashes, and swaps the files in while a journal records progress. On any
 * failure the files already swapped are restored in reverse order from per-transaction copies.
 * Every path is refused if it or any ancestor is a reparse point or if it leaves its root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PribeLio
{
    /// <summary>
    /// One manifest entry; JavaScriptSerializer fills fields by name, so these names must match the
    /// JSON keys exactly, and path uses '/' separators.
    /// </summary>
    public class PatchFile { public string path; public string source_sha256; public string target_sha256; public string delta_resource; public string delta_sha256; public long source_bytes; public long target_bytes; public long delta_bytes; }
    /// <summary>
    /// Every field here is compared with a fixed value in Load, so a manifest for another game,
    /// build or version is refused before use.
    /// </summary>
    public class Manifest { public int schema_version; public int app_id; public int build_id; public string game; public string creator; public string version; public string native_sha256; public List<PatchFile> files; }
    /// <summary>
    /// Persisted as backup-manifest.json; originals maps each relative path to the source hash its
    /// backed-up copy must have.
    /// </summary>
    public class BackupIndex
    {
        public string game_root; public string version; public string native_sha256; public string manifest_sha256; public Dictionary<string, string> originals;
    }
    /// <summary>
    /// Returned by Run; current maps each relative path to the hash read from the game folder.
    /// </summary>
    public class Result
    {
        public string status; public string message; public string game_root; public string action; public int files; public bool public_backup; public bool actual_game_execution;
        public Dictionary<string, string> current;
    }
    /// <summary>
    /// The single exception type for every refusal; Run's catch turns any exception into a Refusal
    /// after attempting rollback.
    /// </summary>
    public sealed class Refusal : Exception { public Refusal(string message) : base(message) {} }

    public static class Engine
    {
        /// <summary>
        /// Pinned hash of the embedded manifest.json. It is also stored in the backup index, so
        /// changing it makes CheckBackup refuse existing backups.
        /// </summary>
        public const string ManifestSha256 = "d1698400ad40e8c7a994f6823e68388c7990b3b560e88ebc9da1a934327c7da1";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Order matters: Load requires files[i].path == Names[i] and resource "Patch" plus three
        /// digits of i+1, e.g. index 0 needs Patch001 and index 10 needs Patch011.
        /// </summary>
        static readonly string[] Names = new string[] { "data.vis", "scenes/scene.vs003", "scenes/scene.vs008", "lua/chapter_1_dialogue_structure.lua", "lua/chapter_2_dialogue_structure.lua", "lua/chapter_3_dialogue_structure.lua", "lua/chapter_4_dialogue_structure.lua", "lua/chapter_5_dialogue_structure.lua", "lua/chapter_6_dialogue_structure.lua", "lua/chapter_7_dialogue_structure.lua", "lua/chapter_8_dialogue_structure.lua" };
        static readonly Regex HashPattern = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// Called with TH32CS_SNAPPROCESS (0x2) to list running processes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        /// <summary>
        /// Mirrors the PROCESSENTRY32W layout; dwSize must be set before the first enumeration
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        struct ProcessEntry { public uint dwSize; public uint cntUsage; public uint th32ProcessID; public UIntPtr th32DefaultHeapID; public uint th32ModuleID; public uint cntThreads; public uint th32ParentProcessID; public int pcPriClassBase; public uint dwFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string szExeFile; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool Process32FirstW(IntPtr handle, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool Process32NextW(IntPtr handle, ref ProcessEntry entry);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        static string ResourceHash(string name)
        {
            using (Stream s = Resource(name)) using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(s));
        }
        static Stream Resource(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new Refusal("내장 자료 누락: " + name);
            return s;
        }
        /// <summary>
        /// Lowercase hex without dashes, the form HashPattern and the manifest hashes use.
        /// </summary>
        static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
        public static string Hash(string path)
        {
            // Refused before opening if the file or any ancestor folder is a reparse point.
            NoLinks(path);
            using (FileStream s = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(s));
        }
        public static Manifest Load()
        {
            // The resource is hashed before it is parsed, so a changed manifest is never
            // deserialized.
            if (ResourceHash("manifest.json") != ManifestSha256) throw new Refusal("내장 패치 명세 해시가 다릅니다.");
            Manifest m;
            using (StreamReader r = new StreamReader(Resource("manifest.json"), Encoding.UTF8, true)) m = Json.Deserialize<Manifest>(r.ReadToEnd());
            if (m == null || m.schema_version != 1 || m.game != "Memoria" || m.creator != "MELNONEX" || m.version != "1.0" || m.app_id != 243200 || m.build_id != 1456990 || m.native_sha256 != "2f2904126fcd65564bffb3530dff777b693582e28e249a3ea90e388f0a114a1e" || m.files == null || m.files.Count != 11) throw new Refusal("지원하지 않는 패치 명세입니다.");
            // Sizes must be non-negative and each hash exactly 64 lowercase hex characters.
            for (int i = 0; i < 11; i++) { PatchFile f = m.files[i]; if (f == null || f.path != Names[i] || f.delta_resource != "Patch" + (i + 1).ToString("000") || f.source_bytes < 0 || f.target_bytes < 0 || f.delta_bytes < 0 || !ValidHash(f.source_sha256) || !ValidHash(f.target_sha256) || !ValidHash(f.delta_sha256)) throw new Refusal("패치 파일 명세가 잘못되었습니다."); }
            return m;
        }
        static bool ValidHash(string s) { return s != null && HashPattern.IsMatch(s); }
        /// <summary>
        /// Trailing separators are trimmed so "C:\Game\" and "C:\Game" compare equal in Under.
        /// </summary>
        public static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        public static bool Under(string path, string root)
        {
            string p = Full(path), r = Full(root);
            // Appending a separator stops a sibling such as "C:\Game2" from counting as under root
            // "C:\Game".
            return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Walks from the full path up to the drive root; missing components are skipped, so paths
        /// not yet created can be checked.
        /// </summary>
        public static void NoLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Refusal("심볼릭 링크 또는 연결 폴더는 지원하지 않습니다: " + current); }
                catch (FileNotFoundException) {}
                catch (DirectoryNotFoundException) {}
                string parent = Path.GetDirectoryName(current);
                // At the drive root GetDirectoryName returns null, which also ends the loop.
                if (parent == current) break;
                current = parent;
            }
        }
        static string At(string root, string rel)
        {
            // Accepts only plain '/'-separated relative paths: "lua//x", "a/../b", "/x", "C:x" and
            // anything with a backslash are refused.
            if (string.IsNullOrEmpty(rel) || rel.IndexOf('\\') >= 0 || rel.IndexOf(':') >= 0 || rel.StartsWith("/") || Array.Exists(rel.Split('/'), x => x == "" || x == "." || x == "..")) throw new Refusal("상대 경로가 잘못되었습니다.");
            string p = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            NoLinks(p);
            // Confinement is checked after combining, as a second barrier beyond the segment
            // rules.
            if (!Under(p, root)) throw new Refusal("대상 폴더를 벗어난 경로입니다.");
            return p;
        }
        static void Check(string p, string hash, long bytes)
        {
            NoLinks(p);
            // Existence, exact length and hash must all match; the length check avoids hashing a
            // file of the wrong size.
            if (!File.Exists(p) || new FileInfo(p).Length != bytes || Hash(p) != hash) throw new Refusal("파일 검증 불일치: " + p);
        }
        static void Copy(string src, string dst, string hash, long bytes)
        {
            Check(src, hash, bytes); NoLinks(dst); Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // CreateNew makes the copy fail if the destination already exists, so nothing is
            // overwritten; Flush(true) pushes data to disk before verification.
            using (FileStream i = File.OpenRead(src)) using (FileStream o = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { i.CopyTo(o); o.Flush(true); }
            // The destination is re-verified after writing, so a bad copy is caught here rather
            // than later.
            File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src)); Check(dst, hash, bytes);
        }
        public static void WriteJson(string p, object value)
        {
            NoLinks(p); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
            // Writes go to a uniquely named temp file beside the target and are then swapped in,
            // so a reader never sees a half-written JSON file.
            string tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(value)); s.Write(bytes, 0, bytes.Length); s.Flush(true); }
                // File.Replace requires an existing destination, hence Move for the first write.
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
            }
            finally { if (File.Exists(tmp)) { NoLinks(tmp); File.Delete(tmp); } }
        }
        static void RefuseRunning()
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(0x2u, 0);
            // -1 is INVALID_HANDLE_VALUE.
            if (snapshot == new IntPtr(-1)) throw new Refusal("호스트 프로세스 목록을 확인하지 못했습니다.");
            try
            {
                ProcessEntry entry = new ProcessEntry();
                entry.dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry));
                if (!Process32FirstW(snapshot, ref entry)) throw new Refusal("호스트 프로세스 목록을 읽지 못했습니다.");
                // Matching is by executable name only, case-insensitive.
                do { if (string.Equals(entry.szExeFile, "memoria.exe", StringComparison.OrdinalIgnoreCase)) throw new Refusal("Memoria가 실행 중입니다. 게임을 정상 종료해 주세요."); } while (Process32NextW(snapshot, ref entry));
                // Enumeration ended normally only when the last error is ERROR_NO_MORE_FILES (18);
                // anything else means the list may be incomplete.
                if (Marshal.GetLastWin32Error() != 18) throw new Refusal("호스트 프로세스 목록이 완전하지 않습니다.");
            }
            finally { CloseHandle(snapshot); }
        }
        /// <summary>
        /// Assumes root is &lt;library&gt;\steamapps\common\&lt;folder&gt;, e.g.
        /// D:\Lib\steamapps\common\Memoria gives D:\Lib\steamapps\appmanifest_243200.acf.
        /// </summary>
        static string AppManifest(string root)
        {
            DirectoryInfo common = Directory.GetParent(root);
            if (common == null || common.Parent == null) throw new Refusal("Steam 설치 경로를 확인하지 못했습니다.");
            string p = Path.Combine(common.Parent.FullName, "appmanifest_243200.acf");
            NoLinks(p); if (!File.Exists(p)) throw new Refusal("Steam appmanifest_243200.acf가 없습니다."); return p;
        }
        /// <summary>
        /// Returns a hash snapshot of files that must stay untouched; Run compares it before and
        /// after the swap to detect outside changes.
        /// </summary>
        static Dictionary<string, string> Guards(string root, Manifest m)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            foreach (string rel in new string[] { "memoria.exe", "config.ini", "Languages.xml" })
            { string p = At(root, rel); if (!File.Exists(p)) throw new Refusal("보존 대상 파일 누락: " + rel); h[rel] = Hash(p); }
            if (h["memoria.exe"] != m.native_sha256) throw new Refusal("지원하지 않는 게임 실행 파일입니다.");
            string app = AppManifest(root), text = File.ReadAllText(app);
            // Each key must occur exactly once with the expected value; a duplicate key is refused
            // even when its value matches.
            foreach (string field in new string[] { "appid", "buildid" })
            { MatchCollection values = Regex.Matches(text, "\"" + field + "\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase); if (values.Count != 1 || values[0].Groups[1].Value != (field == "appid" ? "243200" : "1456990")) throw new Refusal("지원하지 않는 Steam 게임 또는 빌드입니다."); }
            h["appmanifest"] = Hash(app); return h;
        }
        /// <summary>
        /// Order-independent equality of two hash maps, with the same keys and the same values.
        /// </summary>
        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a) if (!b.ContainsKey(kv.Key) || b[kv.Key] != kv.Value) return false;
            return true;
        }
        /// <summary>
        /// Each file may match either its source or target (hash and size) independently, so a
        /// per-file mix is accepted here; any other content is refused.
        /// </summary>
        static Dictionary<string, string> Current(string root, Manifest m)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            foreach (PatchFile f in m.files)
            { string p = At(root, f.path); if (!File.Exists(p)) throw new Refusal("게임 파일 누락: " + f.path); string hash = Hash(p); long bytes = new FileInfo(p).Length; if (hash != f.source_sha256 || bytes != f.source_bytes) if (hash != f.target_sha256 || bytes != f.target_bytes) throw new Refusal("다른 패치 또는 알 수 없는 변경: " + f.path); h[f.path] = hash; }
            return h;
        }
        /// <summary>
        /// Returns false only when no index exists; an index that disagrees, or a backed-up
        /// original that fails verification, throws instead.
        /// </summary>
        static bool CheckBackup(string state, string root, Manifest m)
        {
            string p = Path.Combine(state, "backup-manifest.json"); NoLinks(p); if (!File.Exists(p)) return false;
            BackupIndex b = Json.Deserialize<BackupIndex>(File.ReadAllText(p, Encoding.UTF8));
            // game_root is compared as an exact, case-sensitive string against the normalized
            // root.
            if (b == null || b.game_root != root || b.version != m.version || b.native_sha256 != m.native_sha256 || b.manifest_sha256 != ManifestSha256 || b.originals == null || b.originals.Count != 11) throw new Refusal("기존 백업 명세가 대상 게임과 다릅니다.");
            foreach (PatchFile f in m.files) { if (!b.originals.ContainsKey(f.path) || b.originals[f.path] != f.source_sha256) throw new Refusal("기존 백업 목록이 다릅니다."); Check(At(Path.Combine(state, "originals"), f.path), f.source_sha256, f.source_bytes); }
            return true;
        }
        static void ValidateResources(Manifest m)
        {
            // Each delta resource is opened once for its size and again for its hash.
            foreach (PatchFile f in m.files) { using (Stream s = Resource(f.delta_resource)) if (s.Length != f.delta_bytes) throw new Refusal("내장 패치 크기 불일치: " + f.path); if (ResourceHash(f.delta_resource) != f.delta_sha256) throw new Refusal("내장 패치 해시 불일치: " + f.path); }
        }
        static byte[] ReadExact(BinaryReader r, int length)
        {
            byte[] b = r.ReadBytes(length); if (b.Length != length) throw new Refusal("패치 데이터가 잘렸습니다."); return b;
        }
        /// <summary>
        /// Copies exactly count bytes in chunks of up to 1 MiB; e.g. 3,000,000 bytes go as 1048576,
        /// 1048576 and 902848 if every read is full. A short read is refused.
        /// </summary>
        static void Transfer(Stream src, Stream dst, ulong count)
        {
            byte[] b = new byte[1048576]; while (count > 0)
            {
                int n = (int)Math.Min((ulong)b.Length, count); int read = src.Read(b, 0, n); if (read <= 0) throw new Refusal("패치 COPY/DATA 데이터가 잘렸습니다.");
                dst.Write(b, 0, read); count -= (ulong)read;
            }
        }
        /// <summary>
        /// Rebuilds the target from a gzip stream: an 8-byte ASCII tag, a UInt64 target length,
        /// then op 0 (offset, length: copy from original), op 1 (length: literal bytes follow) and
        /// 0xff to end.
        /// </summary>
        static void ApplyDelta(PatchFile f, string original, string output)
        {
            Check(original, f.source_sha256, f.source_bytes); NoLinks(output);
            using (Stream compressed = Resource(f.delta_resource)) using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress)) using (BinaryReader r = new BinaryReader(gzip)) using (FileStream src = File.OpenRead(original)) using (FileStream dst = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (Encoding.ASCII.GetString(ReadExact(r, 8)) != "AIWTDLT1" || (long)r.ReadUInt64() != f.target_bytes) throw new Refusal("패치 recipe 헤더 불일치: " + f.path);
                ulong written = 0, target = (ulong)f.target_bytes;
                while (true)
                {
                    byte op = r.ReadByte(); if (op == 0xff) break;
                    ulong off = 0, len;
                    if (op == 0) { off = r.ReadUInt64(); len = r.ReadUInt64(); }
                    else if (op == 1) len = r.ReadUInt64();
                    else throw new Refusal("알 수 없는 패치 recipe 명령입니다.");
                    // Written never exceeds target, so the subtraction cannot underflow; e.g.
                    // target 100, written 90, len 20 is refused.
                    if (len > target - written) throw new Refusal("패치 출력 범위를 벗어났습니다.");
                    if (op == 0)
                    {
                        // Written this way instead of off + len > length so a huge offset cannot
                        // overflow the sum.
                        if (off > (ulong)src.Length || len > (ulong)(src.Length - (long)off)) throw new Refusal("패치 원본 COPY 범위를 벗어났습니다.");
                        src.Position = (long)off; Transfer(src, dst, len);
                    }
                    else Transfer(gzip, dst, len);
                    written += len;
                }
                // After the end marker the output must be exactly target bytes and the stream must
                // hold nothing more.
                if (written != target || gzip.ReadByte() != -1) throw new Refusal("패치 끝 또는 출력 길이 불일치: " + f.path);
                dst.Flush(true);
            }
            // The finished output must match the target hash and size or the patch is rejected.
            Check(output, f.target_sha256, f.target_bytes);
        }
        public static Result Run(string action, string gameRoot)
        {
            // The manifest is validated before the game folder is touched at all.
            Manifest m = Load(); string root = Full(gameRoot); NoLinks(root); if (!Directory.Exists(root)) throw new Refusal("게임 폴더가 없습니다.");
            if (action != "inspect" && action != "install" && action != "verify" && action != "restore") throw new Refusal("지원하지 않는 작업입니다.");
            // Both snapshots are kept and later re-taken to detect changes made while outputs were
            // prepared.
            Dictionary<string, string> guard = Guards(root, m), cur = Current(root, m);
            // The backup and journal folder lives inside the game root, so At confines it there.
            string state = At(root, "MELNONEX-Memoria-KO-Backup/1.0"); bool backup = CheckBackup(state, root, m);
            // source and target are true only when all eleven files agree; neither being true
            // means a per-file mix.
            bool source = true, target = true; foreach (PatchFile f in m.files) { source &= cur[f.path] == f.source_sha256; target &= cur[f.path] == f.target_sha256; }
            Result r = new Result { action = action, game_root = root, files = 11, public_backup = backup, current = cur };
            if (action == "inspect" || action == "install") ValidateResources(m);
            // Read-only actions end here; inspect also validates the embedded deltas.
            if (action == "inspect" || action == "verify") { r.status = source ? "ORIGINAL" : target ? (backup ? "PATCHED_WITH_BACKUP" : "ALREADY_PRESENT_NO_PUBLIC_BACKUP") : "KNOWN_MIXED"; r.message = "11개 파일과 실행 파일·Steam 빌드를 확인했습니다."; return r; }
            // Without a backup, only a fully original folder may be backed up, so the backup step
            // below always copies source-hashed files.
            RefuseRunning(); if (!backup && !source) throw new Refusal("ALREADY_PRESENT_NO_PUBLIC_BACKUP: 이미 적용된 파일이 있으나 이 설치기의 검증된 원본 백업이 없습니다. 기존 패치의 원복 기능으로 원본을 복구한 뒤 사용해 주세요.");
            if (action == "restore" && !backup) throw new Refusal("이 설치기의 원본 백업이 없습니다.");
            Directory.CreateDirectory(state); string lockPath = Path.Combine(state, "operation.lock"); NoLinks(lockPath);
            FileStream operationLock;
            // The lock is created with CreateNew; a lock left by a failed rollback blocks every
            // later install or restore.
            try { operationLock = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None); } catch (IOException) { throw new Refusal("OPERATION_LOCK_PRESENT: 이전 작업 기록을 먼저 확인해 주세요."); }
            bool rollbackFailed = false;
            List<string> temps = new List<string>(); List<int> replaced = new List<int>();
            // txId names both the transaction folder and every temp file, so cleanup and rollback
            // find their own files.
            string txId = Guid.NewGuid().ToString("N"), tx = Path.Combine(state, "transaction-" + txId), journal = Path.Combine(tx, "journal.json");
            List<string> prepared = new List<string>(), beforeCopies = new List<string>();
            try
            {
                byte[] pid = Encoding.ASCII.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id.ToString()); operationLock.Write(pid, 0, pid.Length); operationLock.Flush(true);
                if (!backup)
                {
                    Dictionary<string, string> hashes = new Dictionary<string, string>();
                    // Existing backup copies are verified, never overwritten; missing ones are
                    // copied from the game folder.
                    foreach (PatchFile f in m.files) { string o = At(Path.Combine(state, "originals"), f.path); if (File.Exists(o)) Check(o, f.source_sha256, f.source_bytes); else Copy(At(root, f.path), o, f.source_sha256, f.source_bytes); hashes[f.path] = f.source_sha256; }
                    WriteJson(Path.Combine(state, "backup-manifest.json"), new BackupIndex { game_root = root, version = m.version, native_sha256 = m.native_sha256, manifest_sha256 = ManifestSha256, originals = hashes });
                }
                // The backup is re-verified even when just written, and the result reports it as
                // present.
                CheckBackup(state, root, m); r.public_backup = true;
                // Returning here still runs finally, which removes the lock.
                if ((action == "install" && target) || (action == "restore" && source)) { r.status = "IDEMPOTENT"; r.message = "이미 해당 상태입니다. 원본 백업은 보존했습니다."; return r; }
                Directory.CreateDirectory(tx);
                for (int i = 0; i < 11; i++)
                {
                    PatchFile f = m.files[i]; string o = At(root, f.path), original = At(Path.Combine(state, "originals"), f.path), b = At(Path.Combine(tx, "before"), f.path);
                    // Keeps each file's current bytes, whether source or target, so rollback can
                    // restore exactly the pre-swap state.
                    Copy(o, b, cur[f.path], new FileInfo(o).Length);
                    beforeCopies.Add(b);
                    // Temp output sits beside its target so File.Replace stays within one folder.
                    string t = Path.Combine(Path.GetDirectoryName(o), ".melnonex-memoria-" + txId + "-" + Path.GetFileName(o) + ".tmp");
                    temps.Add(t); prepared.Add(t);
                    // Install patches from the verified backup copy, not from the game file, whose
                    // contents may already differ.
                    if (action == "install") ApplyDelta(f, original, t); else Copy(original, t, f.source_sha256, f.source_bytes);
                }
                WriteJson(journal, new { stage = "PREPARED", action, root, before = cur, outputs = prepared, indexes = replaced });
                RefuseRunning();
                // Last check before any swap; a change made during preparation stops the run with
                // nothing replaced.
                if (!Same(guard, Guards(root, m)) || !Same(cur, Current(root, m))) throw new Refusal("교체 직전에 게임 파일 또는 설정이 변경되었습니다.");
                for (int i = 0; i < 11; i++)
                {
                    string o = At(root, m.files[i].path);
                    // The index is recorded right after each swap, so rollback undoes only files
                    // actually replaced.
                    NoLinks(prepared[i]); File.Replace(prepared[i], o, null); replaced.Add(i);
                    WriteJson(journal, new { stage = "APPLYING", action, root, before = cur, outputs = prepared, indexes = replaced });
                }
                // Every file must now match the requested end state in both hash and size.
                foreach (PatchFile f in m.files) Check(At(root, f.path), action == "install" ? f.target_sha256 : f.source_sha256, action == "install" ? f.target_bytes : f.source_bytes);
                if (!Same(guard, Guards(root, m))) throw new Refusal("보존 대상 파일이 작업 중 변경되었습니다.");
                WriteJson(journal, new { stage = "COMMITTED", action, root, indexes = replaced });
                WriteJson(Path.Combine(state, "last-operation.json"), new { result = "PASS", action, transaction = txId, guards = guard });
                r.current = Current(root, m); r.status = action == "install" ? "INSTALL_PASS" : "RESTORE_PASS";
                r.message = action == "install" ? "한글패치 파일 11개를 적용했습니다. 실제 화면 검수 완료를 뜻하지 않습니다." : "원본 파일 11개를 복구했습니다. 설정과 세이브는 유지했습니다.";
                return r;
            }
            catch (Exception e)
            {
                List<string> problems = new List<string>();
                // Undone in reverse order: each before copy goes to a rollback temp and is swapped
                // in. A failure is recorded and the loop moves on to the remaining files.
                for (int p = replaced.Count - 1; p >= 0; p--) { int i = replaced[p]; string o = At(root, m.files[i].path), b = beforeCopies[i], rollback = Path.Combine(Path.GetDirectoryName(o), ".melnonex-memoria-" + txId + "-rollback-" + Path.GetFileName(o) + ".tmp"); temps.Add(rollback); try { Copy(b, rollback, cur[m.files[i].path], new FileInfo(b).Length); File.Replace(rollback, o, null); Check(o, cur[m.files[i].path], new FileInfo(b).Length); } catch (Exception rollbackError) { problems.Add(m.files[i].path + ": " + rollbackError.Message); } }
                // The whole-folder comparison runs only when every per-file step succeeded.
                if (problems.Count == 0) try { if (!Same(cur, Current(root, m))) problems.Add("교체 전 전체 파일 상태와 다릅니다."); } catch (Exception verifyError) { problems.Add(verifyError.Message); }
                rollbackFailed = problems.Count != 0;
                // The transaction folder may not exist yet if the failure came before preparation.
                Directory.CreateDirectory(tx);
                WriteJson(journal, new { stage = rollbackFailed ? "ROLLBACK_FAILED" : "ROLLED_BACK", action, error = e.Message, problems, before = cur, indexes = replaced });
                throw new Refusal((rollbackFailed ? "ROLLBACK_FAILED: 백업·잠금·작업 기록을 보존했습니다. " : "ALL_ELEVEN_ROLLED_BACK: 교체 전 파일 상태로 복구했습니다. ") + e.Message);
            }
            finally
            {
                operationLock.Dispose();
                // Temp cleanup ignores errors so it cannot mask the original exception; the lock
                // file stays when rollback failed.
                foreach (string t in temps) { try { if (File.Exists(t)) { NoLinks(t); File.Delete(t); } } catch {} }
                if (!rollbackFailed && File.Exists(lockPath)) File.Delete(lockPath);
            }
        }
        /// <summary>
        /// Looks for a game folder under the registry SteamPath and Program Files (x86)\Steam, plus
        /// each library "path" in libraryfolders.vdf with doubled backslashes unescaped. It returns
        /// the first folder holding memoria.exe, or "" if none does.
        /// </summary>
        public static string DetectSteam()
        {
            List<string> roots = new List<string>();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) if (k != null && k.GetValue("SteamPath") != null) roots.Add(k.GetValue("SteamPath").ToString());
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            List<string> all = new List<string>(roots);
            foreach (string s in roots) { string vdf = Path.Combine(s, "steamapps", "libraryfolders.vdf"); if (!File.Exists(vdf)) continue; foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase)) all.Add(m.Groups[1].Value.Replace("\\\\", "\\")); }
            foreach (string s in all) { string candidate = Path.Combine(s, "steamapps", "common", "Memoria"); if (File.Exists(Path.Combine(candidate, "memoria.exe"))) return candidate; }
            return "";
        }
    }
}
