/*
 * Stores pending upload jobs for one profile and origin in a DPAPI-encrypted JSON file. A named
 * mutex, derived from the full profile path and the origin, serializes access across processes.
 * Every public call runs through Locked: it reloads the file unless the cached size and write time
 * still match, runs the action, and optionally writes the list back atomically. Registration
 * records each file's size and write time, and Open and OpenMany refuse files changed since then.
 * Folders are registered in ordered batches, and a job is not ready until its registered count
 * reaches its declared total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class UploadQueue
{
    private readonly string file;
    private readonly byte[] entropy;
    private readonly string mutex;
    /// <summary>
    /// 134217728 is 128 × 1024 × 1024 characters, so large job lists can still be deserialized.
    /// </summary>
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 134217728 };
    private List<Job> cached;
    /// <summary>
    /// The -1 sentinels never equal real file values, so the first Locked call always reads from
    /// disk.
    /// </summary>
    private long cachedTicks = -1;
    private long cachedSize = -1;
    /// <summary>
    /// "Local\\" puts the mutex in the session namespace. The file name reuses the hex digest after
    /// the last dash, which has no dashes of its own. The entropy ties decryption to the origin.
    /// </summary>
    public UploadQueue(string profile, string origin) { using (SHA256 s = SHA256.Create()) mutex = "Local\\BelveTroUploads-" + BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(profile) + "|" + origin))).Replace("-","").ToLowerInvariant(); string folder = Path.Combine(profile, "Uploadwachtrij"); Directory.CreateDirectory(folder); file = Path.Combine(folder, mutex.Substring(mutex.LastIndexOf('-') + 1) + ".dat"); entropy = Encoding.UTF8.GetBytes("BelveTro uploads v1|" + origin); }
    public sealed class Source { public string path; public string name; public string relativePath; public long size; public long ticks; public string stamp; }
    public sealed class Job { public string id; public string owner; public string createdAt; public Dictionary<string,object> workflow; public List<Source> files; public int? registrationTotal; }
    /// <summary>
    /// A mutex abandoned by a crashed holder counts as acquired. After 10 seconds without the lock
    /// the call fails. A missing file gives ticks and size of 0 and an empty list.
    /// </summary>
    private T Locked<T>(Func<List<Job>,T> action, bool save) { using (var m = new Mutex(false, mutex)) { bool owned = false; try { try { owned = m.WaitOne(10_000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new Exception("De uploadwachtrij is nog bezig."); ClientUpdates.SafePath(file); var info = new FileInfo(file); var ticks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0L; var size = info.Exists ? info.Length : 0L; List<Job> jobs = cached != null && cachedTicks == ticks && cachedSize == size ? cached : !info.Exists ? new List<Job>() : json.Deserialize<List<Job>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser)));
                var result = action(jobs);
                // The temp file is flushed to disk, then swapped in with File.Replace, or moved
                // when no file exists yet. The finally block deletes a temp file left after a
                // failure. The new ticks and size are recorded, so the next call reuses the cache.
                if (save) { var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(jobs)), entropy, DataProtectionScope.CurrentUser); var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); } if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); } finally { if (File.Exists(temp)) File.Delete(temp); } info.Refresh(); ticks = info.LastWriteTimeUtc.Ticks; size = info.Length; }
                // Any failure clears the cache, so the next call rereads the file instead of
                // trusting a list a failed action may have changed.
                cached = jobs; cachedTicks = ticks; cachedSize = size; return result; } catch { cached = null; throw; } finally { if (owned) m.ReleaseMutex(); } } }
    /// <summary>
    /// The owner must be the literal "owner" or 32 lowercase hex digits.
    /// </summary>
    private static void Identity(string owner) { if (owner != "owner" && !Regex.IsMatch(owner ?? "", "^[a-f0-9]{32}$")) throw new Exception("Meld je eerst aan."); }
    /// <summary>
    /// Directories and reparse points such as symbolic links or junctions are rejected, as are
    /// missing files.
    /// </summary>
    private static FileInfo Inspect(string path) { ClientUpdates.SafePath(path); var info = new FileInfo(path); if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new Exception("Het originele bestand is niet beschikbaar. Sluit de schijf opnieuw aan."); return info; }
    /// <summary>
    /// Jobs from Register have no total and are ready at once. A batch job with total 100 and 64
    /// files is not.
    /// </summary>
    private static bool Ready(Job job) { return !job.registrationTotal.HasValue || job.registrationTotal.Value == job.files.Count; }
    private static object PublicSource(Source source, int index) { return new { index = index, name = source.name, relativePath = source.relativePath, size = source.size, stamp = source.stamp }; }
    /// <summary>
    /// The compact form omits the per-file list and gives only counts and the summed size.
    /// </summary>
    private static object Public(Job job, bool compact = false) { return compact ? (object)new { id = job.id, createdAt = job.createdAt, workflow = job.workflow, total = job.registrationTotal ?? job.files.Count, registered = job.files.Count, size = job.files.Sum(s => s.size), ready = Ready(job) } : new { id = job.id, createdAt = job.createdAt, workflow = job.workflow, registered = job.files.Select(PublicSource).ToArray(), total = job.registrationTotal ?? job.files.Count, registered_count = job.files.Count, size = job.files.Sum(s => s.size), ready = Ready(job) }; }
    private static void Workflow(Dictionary<string,object> workflow) {
        var kind = workflow.ContainsKey("kind") ? workflow["kind"] as string : null;
        if (kind != "community" && kind != "private") throw new Exception("Ongeldige uploadbestemming.");
        // Only the key names are whitelisted; the values other than kind are not checked here.
        if (workflow.Keys.Any(key => !new[]{"kind", "storage", "folderId", "recipientId", "message", "requestId", "label"}.Contains(key))) throw new Exception("Ongeldige uploadinstelling.");
    }
    private static List<Source> Sources(IList<string> paths, IList<object> specs) {
        // Paths and specs are parallel lists and must have the same nonzero length.
        if (paths.Count == 0 || paths.Count != specs.Count) throw new Exception("Kies eerst de uploadbestanden.");
        var sources = new List<Source>();
        for (int i = 0; i < paths.Count; i++) {
            var spec = specs[i] as Dictionary<string, object>;
            if (spec == null || spec.Keys.Any(k => k != "name" && k != "relativePath" && k != "size")) throw new Exception("Ongeldig uploadbestand.");
            var info = Inspect(paths[i]);
            // Convert.ToInt64 throws on a missing or non-numeric size. The stamp combines length
            // and write ticks, e.g. "1024:638000000000000000".
            if ((spec["name"] as string) != info.Name || Convert.ToInt64(spec["size"]) != info.Length) throw new Exception("Het gekozen bestand is ondertussen veranderd.");
            sources.Add(new Source { path = info.FullName, name = info.Name, size = info.Length, ticks = info.LastWriteTimeUtc.Ticks, stamp = info.Length + ":" + info.LastWriteTimeUtc.Ticks, relativePath = spec.ContainsKey("relativePath") ? spec["relativePath"] as string : null });
        }
        return sources;
    }
    public object Register(string owner, Dictionary<string,object> workflow, IList<string> paths, IList<object> specs) {
        Identity(owner);
        Workflow(workflow);
        var sources = Sources(paths, specs);
        var job = new Job { id = Guid.NewGuid().ToString("N"), owner = owner, createdAt = DateTime.UtcNow.ToString("o"), workflow = workflow, files = sources };
        // Validation and file inspection happen before the mutex is taken; only the list update
        // runs under the lock.
        return Locked(jobs => { jobs.Add(job); return Public(job); }, true);
    }
    public object RegisterBatch(string owner, string id, int offset, int total, Dictionary<string,object> workflow, IList<string> paths, IList<object> specs) {
        Identity(owner);
        Workflow(workflow);
        // A batch holds at most 64 paths and must fit inside the total. With total 100 and 64
        // paths, offset can be at most 36.
        if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$") || offset < 0 || total < 1 || paths.Count > 64 || offset > total - paths.Count) throw new Exception("Ongeldige mapaanmelding.");
        var sources = Sources(paths, specs);
        return Locked(jobs => {
            var job = jobs.FirstOrDefault(j => j.id == id);
            // Only a batch at offset 0 may create the job. An existing job must match owner, total
            // and workflow, and the workflow is compared by its serialized JSON.
            if (job == null) { if (offset != 0) throw new Exception("De mapaanmelding moet opnieuw beginnen."); job = new Job { id = id, owner = owner, createdAt = DateTime.UtcNow.ToString("o"), workflow = workflow, files = new List<Source>(), registrationTotal = total }; jobs.Add(job); }
            else if (job.owner != owner || job.registrationTotal != total || json.Serialize(job.workflow) != json.Serialize(workflow)) throw new Exception("Deze mapaanmelding hoort bij een andere upload.");
            // An offset below the registered count is a resend and must match the stored entries
            // exactly, which makes a retry harmless. With 64 registered, offset 0 with 64 files
            // only verifies; offset 32 with 64 files throws, because it runs past what is stored.
            if (offset < job.files.Count) { if (offset + sources.Count > job.files.Count) throw new Exception("Controleer welke bestanden al zijn aangemeld."); for (int i = 0; i < sources.Count; i++) { var expected = job.files[offset + i]; var actual = sources[i]; if (expected.path != actual.path || expected.name != actual.name || expected.relativePath != actual.relativePath || expected.stamp != actual.stamp) throw new Exception("Het gekozen bestand is ondertussen veranderd."); } }
            else { if (offset != job.files.Count) throw new Exception("De bestandsvolgorde is gewijzigd."); job.files.AddRange(sources); }
            return new { id = job.id, registered = job.files.Count, total = total, ready = Ready(job) }; }, true);
    }
    /// <summary>
    /// The read-only flag skips the write, though the cache is still refreshed.
    /// </summary>
    public object List(string owner, bool compact = false) { Identity(owner); return Locked(jobs => new { jobs = jobs.Where(j => j.owner == owner).Select(job => Public(job, compact)).ToArray() }, false); }
    public object Files(string owner, string id, int offset, int limit) {
        Identity(owner); if (offset < 0 || limit < 1 || limit > 128) throw new Exception("Ongeldige uploadlijst.");
        // An offset past the end yields an empty list. Indexes are reported as absolute positions
        // in the job.
        return Locked(jobs => { var job = jobs.FirstOrDefault(j => j.id == id && j.owner == owner); if (job == null) throw new Exception("Upload niet gevonden."); return new { files = job.files.Skip(offset).Take(limit).Select((s, i) => PublicSource(s, offset + i)).ToArray() }; }, false);
    }
    public sealed class Opened { public string path; public object info; }
    /// <summary>
    /// The file is inspected again at open time; any change in length or write ticks since
    /// registration throws, which keeps the upload paused.
    /// </summary>
    public Opened Open(string owner, string id, int index) { Identity(owner); return Locked(jobs => { var job = jobs.FirstOrDefault(j => j.id == id && j.owner == owner); if (job == null || index < 0 || index >= job.files.Count) throw new Exception("Upload niet gevonden."); if (!Ready(job)) throw new Exception("De map is nog niet volledig aangemeld."); var source = job.files[index]; var info = Inspect(source.path); if (info.Length != source.size || info.LastWriteTimeUtc.Ticks != source.ticks) throw new Exception("Het originele bestand is gewijzigd. De upload blijft gepauzeerd om beschadiging te voorkomen."); return new Opened { path = source.path, info = new { name = source.name, size = source.size, stamp = source.stamp } }; }, false); }
    public List<Opened> OpenMany(string owner, string id, int[] indices) {
        Identity(owner);
        // One group takes 1 to 64 distinct indices; duplicates are rejected before locking.
        if (indices.Length < 1 || indices.Length > 64 || indices.Distinct().Count() != indices.Length) throw new Exception("Ongeldige uploadgroep.");
        // Any bad index or changed file throws for the whole group, so no partial list is
        // returned.
        return Locked(jobs => { var job = jobs.FirstOrDefault(j => j.id == id && j.owner == owner); if (job == null || !Ready(job)) throw new Exception("Upload niet gevonden of nog niet volledig aangemeld."); var opened = new List<Opened>(); foreach (int index in indices) { if (index < 0 || index >= job.files.Count) throw new Exception("Ongeldig uploadbestand."); var source = job.files[index]; var info = Inspect(source.path); if (info.Length != source.size || info.LastWriteTimeUtc.Ticks != source.ticks) throw new Exception("Het originele bestand is gewijzigd. De upload blijft gepauzeerd om beschadiging te voorkomen."); opened.Add(new Opened { path = source.path, info = new { name = source.name, size = source.size, stamp = source.stamp } }); } return opened; }, false);
    }
    /// <summary>
    /// It reports forgotten even when no job matched, and it always writes the file back.
    /// </summary>
    public object Forget(string owner, string id) { Identity(owner); return Locked(jobs => { jobs.RemoveAll(j => j.owner == owner && j.id == id); return new { forgotten = true }; }, true); }
}
