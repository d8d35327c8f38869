/*
 * Runs a local VPN engine for the client app and relays requests to it. Install fetches a release
 * manifest pinned by hashes, downloads the archive, extracts it into a temporary folder and
 * re-hashes every file before renaming the folder to the per-release directory marked by
 * installation.json. Start first tries to adopt a machine-wide service through its endpoint file,
 * and otherwise launches a private child process that announces its loopback port and token on
 * stdout. Call checks each request against fixed route lists before Send forwards it with a bearer
 * token. Install, Start, Setup and Remove each take the single-permit gate, and apiBase, token,
 * adopted and serviceVersion describe the current connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

public sealed class LocalVpn : IDisposable {
    /// <summary>
    /// The only version accepted anywhere: the manifest version, the release folder name, the user
    /// agent and the comparison with the adopted service's reported engine version.
    /// </summary>
    public const string Release = "2026.10.20.6";
    /// <summary>
    /// Pinned SHA-256 that the manifest's archive hash must equal, so a manifest naming any other
    /// archive is rejected.
    /// </summary>
    public const string BundleHash = "badf61df6392624451963fda245d6b9cb851e79265be028f24326f241e718f72";
    /// <summary>
    /// Pinned SHA-256 over the sorted "path|size|sha256" lines that ValidateBundle builds from the
    /// manifest's file list.
    /// </summary>
    public const string FileListHash = "973504cdf86460b77220d43647e6d425551dc27c3319db8f0608cd553bd94080";
    /// <summary>
    /// origin is the server base URL, root holds the release folders, and dataRoot is passed to the
    /// child engine through an environment variable.
    /// </summary>
    readonly string origin, root, dataRoot;
    /// <summary>
    /// True when the host marker file exists; ClientOnly then rejects every VPN action and Info
    /// reports the VPN as unsupported.
    /// </summary>
    readonly bool host;
    /// <summary>
    /// Engine process started by Start when no service could be adopted; its Exited handler clears
    /// the endpoint.
    /// </summary>
    Process child;
    string apiBase, token, engine;
    /// <summary>
    /// True while talking to the machine-wide service rather than to the own child; this decides
    /// whether failures are swallowed and whether the child is closed.
    /// </summary>
    bool adopted;
    /// <summary>
    /// Flags that are 0 or 1, changed with Interlocked; installing makes a second Install fail at
    /// once instead of queuing, and removing makes Available reject work.
    /// </summary>
    int installing, removing;
    /// <summary>
    /// Raised for each connect, cancel and disconnect, so a connect that sees a newer value after
    /// Start finishes is dropped.
    /// </summary>
    long operationGeneration;
    /// <summary>
    /// engine_version reported by the adopted service; any value other than Release sets
    /// restart_required and blocks non-GET actions except disconnect.
    /// </summary>
    string serviceVersion;

    public static string NetworkKey() {
        // Stabiele adapter/adres/gateway-handtekening.
        var identities = new List<string>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel || string.Equals(nic.Name, "belvetro_vpn-tun0", StringComparison.OrdinalIgnoreCase)) continue;
            try {
                IPInterfaceProperties props = nic.GetIPProperties();
                var addresses = new List<string>();
                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses) if (unicast.Address.AddressFamily == AddressFamily.InterNetwork) addresses.Add(unicast.Address.ToString());
                if (addresses.Count == 0) continue;
                addresses.Sort(StringComparer.Ordinal);
                var gateways = new List<string>();
                foreach (GatewayIPAddressInformation gateway in props.GatewayAddresses) if (gateway.Address.AddressFamily == AddressFamily.InterNetwork) gateways.Add(gateway.Address.ToString());
                gateways.Sort(StringComparer.Ordinal);
                identities.Add(nic.Id + "|" + string.Join(",", addresses) + "|" + string.Join(",", gateways));
            } catch (NetworkInformationException) {
                // Een adapter kan tijdens de inventarisatie verdwijnen; de rest volstaat.
            }
        }
        // Throwing here keeps a hash of an empty list from ever being sent as a network key.
        if (identities.Count == 0) throw new Exception("Windows ziet nog geen actieve netwerkverbinding.");
        identities.Sort(StringComparer.Ordinal);
        // BitConverter yields "AB-CD-…"; removing the dashes and lowercasing leaves 64 hex
        // characters.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", identities)))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Not reentrant: Setup calls Start and Remove calls Install before waiting on it, because each
    /// of those takes the gate itself.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4000000 };

    /// <summary>
    /// In host mode the paths are fixed; otherwise root sits beside the profile file's folder with
    /// the data in a subfolder of root. Remove later requires root to equal one fixed folder under
    /// LocalApplicationData.
    /// </summary>
    public LocalVpn(string profile, string server) {
        origin = server;
        host = File.Exists(@"F:\BelveTro\BelveTro-installatie.json");
        root = host ? @"F:\BelveTro\Programma's\BelveTro Vpn" : Path.Combine(Path.GetDirectoryName(profile), "BelveTro Vpn");
        dataRoot = host ? @"F:\BelveTro\Instellingen\BelveTro Vpn" : Path.Combine(root, "Gegevens");
    }

    void ClientOnly() { if (host) throw new Exception("BelveTro Vpn is uitgeschakeld op de host-pc. De host behoudt altijd zijn eigen verbinding."); }
    /// <summary>
    /// Machine-wide folder under CommonApplicationData where the service's endpoint.json and engine
    /// live.
    /// </summary>
    string MachineRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelveTroVpn"); } }

    /// <summary>
    /// installed means the current release's marker file exists, running means an endpoint is
    /// known, and orphaned_network_service_installed is true on a client whenever root or the
    /// machine engine exists.
    /// </summary>
    public object Info() {
        return new {
            supported = Environment.Is64BitOperatingSystem && !host,
            host = host,
            installed = File.Exists(Path.Combine(root, Release, "installation.json")),
            running = !string.IsNullOrEmpty(apiBase),
            installing = installing != 0,
            version = Release,
            installation_owner = adopted ? "service" : "local",
            restart_required = adopted && serviceVersion != Release,
            can_remove_network_service = true,
            orphaned_network_service_installed = !host && (Directory.Exists(root) || File.Exists(Path.Combine(MachineRoot, "engine", "belvetro_vpnd.exe"))),
            active_session = false
        };
    }

    void Available() { ClientOnly(); if (removing != 0) throw new Exception("De VPN wordt verwijderd. Wacht tot dit klaar is."); }

    /// <summary>
    /// Redirects are off, so a 3xx reply surfaces as an error instead of being followed; Send later
    /// overrides both 20 s timeouts.
    /// </summary>
    static HttpWebRequest Request(string url, string method = "GET") {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false; request.Method = method; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        request.UserAgent = "BelveTroVpn/" + Release;
        return request;
    }
    /// <summary>
    /// The limit is checked before each chunk is written, so an oversized body fails without being
    /// fully buffered. With a limit of 2000, a first read of 8192 bytes already throws.
    /// </summary>
    static async Task<string> ReadText(HttpWebResponse response, int limit) {
        using (Stream stream = response.GetResponseStream())
        using (var output = new MemoryStream()) {
            var buffer = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                if (output.Length + read > limit) throw new Exception("VPN-antwoord te groot.");
                output.Write(buffer, 0, read);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }
    // Geldige VPN-paden blijven onder engine/.
    public static bool SafeEntry(string name) {
        if (string.IsNullOrEmpty(name) || name.Length > 220 || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || !name.StartsWith("engine/", StringComparison.Ordinal)) return false;
        foreach (string part in name.Split('/')) {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) return false;
        }
        return true;
    }
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digests are rejected.
    /// </summary>
    static bool Digest(string value) { return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$"); }
    /// <summary>
    /// Field names match the manifest's JSON keys, and the same type is serialized back as
    /// installation.json.
    /// </summary>
    public sealed class BundleFile { public string path, sha256; public long size; }
    public sealed class Bundle { public string version, url, sha256, executable; public long size; public BundleFile[] files; }
    /// <summary>
    /// Checks the header against the pinned values and size ranges, then each file's path,
    /// case-insensitive uniqueness, size and digest. It then checks the 250 MB total, that the
    /// executable is listed, and that the hash of the sorted file lines equals FileListHash.
    /// Because the lines are sorted, the order of files in the manifest does not matter.
    /// </summary>
    public static void ValidateBundle(Bundle m) {
        if (m == null || m.version != Release || m.url != "/BelveTro-Vpn-Engine-" + Release + ".zip" || m.executable != "engine/belvetro_vpn.exe" || m.sha256 != BundleHash
            || m.size < 100000 || m.size > 100000000 || m.files == null || m.files.Length < 10 || m.files.Length > 1500) throw new Exception("Ongeldige VPN-installatiegegevens.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        long total = 0;
        foreach (BundleFile f in m.files) {
            if (f == null || !SafeEntry(f.path) || !seen.Add(f.path) || f.size < 0 || f.size > 50000000 || !Digest(f.sha256)) throw new Exception("Ongeldige VPN-bestandslijst.");
            total += f.size;
            // Invariant culture keeps the size as plain digits, so the hashed text does not depend
            // on the machine's locale.
            lines.Add(f.path + "|" + f.size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + f.sha256);
        }
        lines.Sort(StringComparer.Ordinal);
        using (var sha = SHA256.Create()) {
            string list = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)))).Replace("-", "").ToLowerInvariant();
            if (total > 250000000 || !seen.Contains(m.executable) || list != FileListHash) throw new Exception("VPN-pakket is onvolledig of gewijzigd.");
        }
    }
    async Task<Bundle> Manifest() {
        // The manifest text is capped at 220000 bytes before deserialization.
        using (HttpWebResponse response = (HttpWebResponse)await Request(origin + "/belvetro-vpn-release.json").GetResponseAsync()) {
            Bundle m = json.Deserialize<Bundle>(await ReadText(response, 220000));
            ValidateBundle(m);
            return m;
        }
    }
    /// <summary>
    /// Runs on the thread pool because hashing can be slow. The length is compared before hashing,
    /// so a file of the wrong size is never hashed. Used on the staging folder, on an existing
    /// install and before every local launch.
    /// </summary>
    async Task Verify(string dir, Bundle m) {
        await Task.Run(() => {
            foreach (BundleFile file in m.files) {
                string path = Path.Combine(dir, file.path.Replace('/', Path.DirectorySeparatorChar));
                ClientUpdates.SafePath(path);
                if (!File.Exists(path) || new FileInfo(path).Length != file.size || ClientUpdates.Hash(path) != file.sha256) throw new Exception("VPN-programmabestanden zijn gewijzigd. Zet de VPN opnieuw klaar.");
            }
        });
    }

    public async Task<object> Install() {
        Available();
        // A second caller fails immediately instead of waiting on the gate.
        if (Interlocked.CompareExchange(ref installing, 1, 0) != 0) throw new Exception("BelveTro Vpn wordt al klaargezet.");
        try {
          await gate.WaitAsync();
          try {
            // Checked again after the wait, since removal may have begun while this call queued.
            Available();
            if (!Environment.Is64BitOperatingSystem) throw new Exception("BelveTro Vpn vereist Windows 64-bits.");
            ClientUpdates.SafePath(root);
            Directory.CreateDirectory(root);
            Bundle m = await Manifest(); string dir = Path.Combine(root, m.version); ClientUpdates.SafePath(dir);
            // An existing marker means an earlier complete install; it is only re-verified and the
            // engine path is set.
            if (File.Exists(Path.Combine(dir, "installation.json"))) {
                await Verify(dir, m);
                engine = Path.Combine(dir, m.executable.Replace('/', Path.DirectorySeparatorChar));
                return new { ok = true };
            }
            // A unique staging folder keeps a partial download or extraction out of the release
            // folder.
            string prepared = Path.Combine(root, "Voorbereiden-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(prepared);
            string archive = Path.Combine(prepared, "pakket.zip");
            using (HttpWebResponse response = (HttpWebResponse)await Request(origin + m.url).GetResponseAsync()) {
                // ContentLength is -1 when the server sends none; the counted total below covers
                // that case.
                if (response.ContentLength >= 0 && response.ContentLength != m.size) throw new Exception("VPN-download heeft een andere grootte.");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536]; int read; long total = 0;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                        // Aborts as soon as the stream passes the declared size rather than after
                        // writing it all.
                        total += read; if (total > m.size) throw new Exception("VPN-download te groot.");
                        await output.WriteAsync(buffer, 0, read);
                    }
                    if (total != m.size) throw new Exception("VPN-download niet compleet.");
                }
            }
            // The manifest hash already equals BundleHash, so this ties the downloaded bytes to
            // the pinned value.
            if (ClientUpdates.Hash(archive) != m.sha256) throw new Exception("De VPN-download is niet correct gecontroleerd.");
            // Case-insensitive like seen, so zip names differing only in case match the same
            // manifest entry.
            var expected = new Dictionary<string, BundleFile>(StringComparer.OrdinalIgnoreCase);
            foreach (BundleFile f in m.files) expected.Add(f.path, f);
            using (ZipArchive z = ZipFile.OpenRead(archive)) {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in z.Entries) {
                    // Directory entries are only validated; folders are created from the file
                    // paths below.
                    if (entry.FullName.EndsWith("/")) { if (!SafeEntry(entry.FullName.TrimEnd('/'))) throw new Exception("Onveilig VPN-pakketpad."); continue; }
                    // Every file entry must be a valid path, unique, listed in the manifest and
                    // have the declared uncompressed length.
                    BundleFile meta; if (!SafeEntry(entry.FullName) || !seen.Add(entry.FullName) || !expected.TryGetValue(entry.FullName, out meta) || entry.Length != meta.size) throw new Exception("Onverwacht bestand in VPN-pakket.");
                    string path = Path.Combine(prepared, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    ClientUpdates.SafePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
                // With membership and uniqueness enforced, equal counts mean every listed file was
                // present.
                if (seen.Count != expected.Count) throw new Exception("VPN-pakket mist bestanden.");
            }
            // The zip only supplied lengths, so the extracted content is re-hashed against the
            // manifest.
            await Verify(prepared, m);
            // The marker is written only after verification, so its presence means a complete,
            // checked copy; the encoding has no BOM.
            File.WriteAllText(Path.Combine(prepared, "installation.json"), json.Serialize(m), new UTF8Encoding(false));
            File.Delete(archive);
            // Bestaat de doelmap al, dan stopt dit voor de rename; de
            // voorbereide map blijft behouden voor analyse.
            if (Directory.Exists(dir)) throw new Exception("De VPN-installatiemap bestaat al; bewaar deze voor controle.");
            Directory.Move(prepared, dir); engine = Path.Combine(dir, m.executable.Replace('/', Path.DirectorySeparatorChar));
            return new { ok = true };
          } finally { gate.Release(); }
        } finally { Interlocked.Exchange(ref installing, 0); }
    }
    bool Ready(Dictionary<string, object> r) {
        int port;
        return r != null && r.ContainsKey("host") && (string)r["host"] == "127.0.0.1"
            && r.ContainsKey("port") && int.TryParse(Convert.ToString(r["port"]), out port) && port >= 1024 && port <= 65535
            && r.ContainsKey("token") && Regex.IsMatch(r["token"] as string ?? "", "^[A-Za-z0-9_-]{32,128}$");
    }
    void Endpoint(Dictionary<string, object> r) {
        if (!Ready(r)) throw new Exception("Ongeldig lokaal VPN-antwoord.");
        apiBase = "http://127.0.0.1:" + Convert.ToString(r["port"]);
        token = (string)r["token"];
    }
    /// <summary>
    /// Reads the service's endpoint.json (at most 4096 bytes), sets the endpoint and probes
    /// /api/status. Any failure clears the endpoint and returns false. An outdated service still
    /// counts as adopted and returns true, so callers can compare serviceVersion, but it is not
    /// attached.
    /// </summary>
    async Task<bool> Adopt() {
        string endpoint = Path.Combine(MachineRoot, "endpoint.json");
        if (!File.Exists(endpoint)) return false;
        try {
            ClientUpdates.SafePath(endpoint);
            if (new FileInfo(endpoint).Length > 4096) return false;
            Endpoint(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(endpoint)));
            var result = await Send("GET", "/api/status", null, 15000) as Dictionary<string, object>;
            serviceVersion = result != null && result.ContainsKey("engine_version") ? Convert.ToString(result["engine_version"]) : null;
            adopted = true;
        } catch {
            apiBase = token = null; adopted = false; return false;
        }
        // Bij een verouderde dienst meldt de app zich niet aan.
        if (serviceVersion == Release) await AttachApp();
        return true;
    }
    /// <summary>
    /// Registers this process id as a session with the engine.
    /// </summary>
    async Task AttachApp() { await Send("POST", "/api/session/attach", new { pid = Process.GetCurrentProcess().Id }, 15000); }

    /// <summary>
    /// Does nothing while an endpoint is known. Otherwise it tries adoption; failing that, it
    /// verifies the installed release and launches the engine with port 0 and announce. It then
    /// waits up to 45 s for the first stdout JSON line that passes Ready, confirms /api/status and
    /// attaches.
    /// </summary>
    public async Task Start() {
        Available();
        await gate.WaitAsync();
        try {
            if (string.IsNullOrEmpty(apiBase)) {
                adopted = false; serviceVersion = null;
                if (!await Adopt()) {
                    // Keeps a second child from being launched while an earlier one is still
                    // running.
                    if (child != null && !child.HasExited) throw new Exception("De lokale VPN-service start nog. Wacht even en probeer opnieuw.");
                    string dir = Path.Combine(root, Release), marker = Path.Combine(dir, "installation.json");
                    ClientUpdates.SafePath(marker);
                    if (!File.Exists(marker)) throw new Exception("Zet BelveTro Vpn eerst klaar.");
                    Bundle m = json.Deserialize<Bundle>(File.ReadAllText(marker)); ValidateBundle(m); await Verify(dir, m);
                    // Same path as the manifest's executable, which ValidateBundle pins to this
                    // value.
                    engine = Path.Combine(dir, "engine", "belvetro_vpn.exe");
                    ClientUpdates.SafePath(dataRoot);
                    Directory.CreateDirectory(dataRoot);
                    // stdout is redirected to read the announcement; stderr is redirected and
                    // drained so its pipe does not fill.
                    var startInfo = new ProcessStartInfo(engine, "serve --port=0 --announce --parent-pid=" + Process.GetCurrentProcess().Id) { WorkingDirectory = Path.GetDirectoryName(engine), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
                    startInfo.EnvironmentVariables["BELVETRO_VPN_DATA"] = dataRoot;
                    var ready = new TaskCompletionSource<Dictionary<string, object>>();
                    child = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                    // Lines over 4096 characters or not starting with "{" are ignored; only the
                    // first valid line completes the wait, and later TrySetResult calls do
                    // nothing.
                    child.OutputDataReceived += (sender, e) => { if (e.Data == null || e.Data.Length > 4096 || !e.Data.StartsWith("{")) return; try { var data = json.Deserialize<Dictionary<string, object>>(e.Data); if (Ready(data)) ready.TrySetResult(data); } catch { /* ongeldige regel afwachten */ } };
                    child.ErrorDataReceived += delegate { /* bewust zonder log */ };
                    // Fails a pending wait; the endpoint is cleared only if this process is still
                    // the current child and no service is adopted, so an older process exiting
                    // cannot wipe newer state.
                    child.Exited += (sender, e) => { ready.TrySetException(new Exception("De lokale VPN-service is gestopt.")); if (ReferenceEquals(sender, child) && !adopted) apiBase = token = null; };
                    child.Start(); child.BeginOutputReadLine(); child.BeginErrorReadLine();
                    // On timeout the child stays referenced, so a later Start throws at the
                    // HasExited check until that process ends.
                    Task timeout = Task.Delay(45000);
                    if (await Task.WhenAny(ready.Task, timeout) != ready.Task) throw new Exception("De lokale VPN-service start nog niet. Probeer opnieuw.");
                    Endpoint(await ready.Task);
                    await Send("GET", "/api/status", null, 15000);
                    await AttachApp();
                }
            }
        } finally { gate.Release(); }
    }
    /// <summary>
    /// GET routes, matched after the query string is removed.
    /// </summary>
    static readonly HashSet<string> Paths = new HashSet<string> { "/api/status", "/api/settings", "/api/legal", "/api/legal/documents", "/api/countries", "/api/nodes", "/api/live", "/api/dns-filters", "/api/probe-depths", "/api/leaktest", "/api/egress", "/api/harvest/summary" };
    static readonly HashSet<string> Posts = new HashSet<string> { "/api/prepare", "/api/connect", "/api/disconnect", "/api/cancel", "/api/refresh", "/api/speedtest", "/api/reprobe", "/api/recover", "/api/legal/accept", "/api/harvest/run" };
    /// <summary>
    /// The path must be /api/ followed by lowercase letters, slashes or dashes, with an optional
    /// query of limited characters. For example, GET "/api/nodes?country=x" passes, while
    /// "/api/Nodes" fails the pattern. PATCH is allowed only for the exact "/api/settings" with no
    /// query, and any other method returns false.
    /// </summary>
    public static bool Allowed(string method, string path) {
        if (path == null || path.Length > 240 || path.Contains("..") || path.Contains("\\") || path.Contains("#") || path.Contains(":")
            || !Regex.IsMatch(path, @"^/api/[a-z/-]+(?:\?[A-Za-z0-9_%=&.-]*)?$")) return false;
        string p = path.Split('?')[0];
        if (method == "GET") return Paths.Contains(p);
        if (method == "PATCH") return path == "/api/settings";
        if (method == "POST") return Posts.Contains(p);
        return false;
    }
    public async Task<object> Call(Dictionary<string, object> data) {
        Available();
        // The request must hold exactly the keys method, path and body.
        if (data.Count != 3 || !data.ContainsKey("method") || !data.ContainsKey("path") || !data.ContainsKey("body")) throw new Exception("Ongeldige VPN-actie.");
        string method = data["method"] as string; string path = data["path"] as string;
        if (!Allowed(method, path)) throw new Exception("Deze VPN-actie is niet toegestaan.");
        string route = path.Split('?')[0];
        // The body dictionary is copied rather than edited, or a new one is made when the body is
        // not a dictionary, and the current network key is added.
        if (method == "POST" && (route == "/api/prepare" || route == "/api/connect")) {
            Dictionary<string, object> withNetwork = data["body"] as Dictionary<string, object>;
            withNetwork = withNetwork == null ? new Dictionary<string, object>() : new Dictionary<string, object>(withNetwork);
            withNetwork["network_key"] = NetworkKey(); data["body"] = withNetwork;
        }
        long generation = 0;
        // Stamps connect, cancel and disconnect with a new generation.
        if (method == "POST" && (route == "/api/connect" || route == "/api/cancel" || route == "/api/disconnect")) {
            // Nieuwe verbindingspogingen, annuleringen en losmaakacties zijn alle
            // nieuwe eigenaarsacties.
            generation = Interlocked.Increment(ref operationGeneration);
            Dictionary<string, object> withOperation = data["body"] as Dictionary<string, object>;
            withOperation = withOperation == null ? new Dictionary<string, object>() : new Dictionary<string, object>(withOperation);
            withOperation["app_operation"] = generation; data["body"] = withOperation;
        }
        await Start();
        // A cancel or disconnect made while Start ran supersedes this connect: for example,
        // connect gets 5, cancel gets 6 and the connect throws.
        if (route == "/api/connect" && generation != Interlocked.Read(ref operationGeneration)) throw new Exception("Deze verbindingspoging is gestopt.");
        // With an outdated adopted service, only reads and disconnect still pass.
        if (adopted && serviceVersion != Release && method != "GET" && route != "/api/disconnect") throw new Exception("Kies eerst VPN bijwerken om de verbindingsreparatie te installeren.");
        // Connect gets 300 s; other actions get 180 s.
        return await Send(method, path, data["body"], route == "/api/connect" ? 300000 : 180000);
    }
    /// <summary>
    /// Bypasses any proxy so the loopback call goes direct. Non-GET bodies are JSON of at most 8000
    /// bytes, with null sent as {}. Success bodies up to 2,000,000 bytes are deserialized loosely.
    /// An HTTP error reply is read up to 8000 bytes, its "detail" text is used when present, and
    /// the message is cut to 1200 characters. No reply at all gives a generic error.
    /// </summary>
    async Task<object> Send(string method, string path, object body, int timeout) {
        var request = Request(apiBase + path, method);
        request.Proxy = null;
        request.Timeout = request.ReadWriteTimeout = timeout;
        request.Headers["Authorization"] = "Bearer " + token;
        if (method != "GET") {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body ?? new object()));
            if (bytes.Length > 8000) throw new Exception("VPN-invoer te groot.");
            request.ContentType = "application/json"; request.ContentLength = bytes.Length;
            using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
        }
        bool remoteError = false; HttpWebResponse response;
        try {
            response = (HttpWebResponse)await request.GetResponseAsync();
        } catch (WebException error) {
            response = error.Response as HttpWebResponse; if (response == null) throw new Exception("De lokale VPN-service reageert niet.");
            remoteError = true;
        }
        using (response) {
            string text = await ReadText(response, remoteError ? 8000 : 2000000);
            if (!remoteError) return json.DeserializeObject(text);
            string message = "De lokale VPN gaf fout " + (int)response.StatusCode + ". Werk de VPN bij en probeer opnieuw.";
            try { var r = json.Deserialize<Dictionary<string, object>>(text); if (r.ContainsKey("detail")) message = Convert.ToString(r["detail"]); } catch { }
            throw new Exception(message.Length > 1200 ? message.Substring(0, 1200) : message);
        }
    }

    /// <summary>
    /// Runs the same marker, manifest and file checks as Start and returns the engine path without
    /// launching it.
    /// </summary>
    async Task<string> VerifiedEngine() {
        string dir = Path.Combine(root, Release), marker = Path.Combine(dir, "installation.json");
        ClientUpdates.SafePath(marker);
        if (!File.Exists(marker)) throw new Exception("Zet de nieuwe VPN-versie eerst klaar.");
        Bundle m = json.Deserialize<Bundle>(File.ReadAllText(marker)); ValidateBundle(m); await Verify(dir, m);
        return Path.Combine(dir, "engine", "belvetro_vpn.exe");
    }
    /// <summary>
    /// Acts only on the own child: it asks the engine to close, waits up to 12 s, clears child only
    /// if it was not replaced meanwhile, then disposes it and clears the endpoint.
    /// </summary>
    async Task CloseLocal() {
        if (child != null) {
            var closing = child;
            await Send("POST", "/api/session/close", null, 15000);
            bool exited = await Task.Run(delegate { return closing.WaitForExit(12000); });
            if (!exited) throw new Exception("De lokale VPN-service is nog aan het afsluiten.");
            if (ReferenceEquals(child, closing)) child = null;
            closing.Dispose(); apiBase = token = null;
        }
    }
    /// <summary>
    /// Runs the engine elevated through the shell "runas" verb and waits up to 140 s. A non-zero
    /// exit code fails. Native error 1223 is the cancelled-operation code, raised when the
    /// elevation prompt is declined.
    /// </summary>
    async Task Elevated(string binary, string action) {
        ClientUpdates.SafePath(binary);
        ProcessStartInfo start = new ProcessStartInfo(binary, action) { WorkingDirectory = Path.GetDirectoryName(binary), UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try {
            using (Process helper = Process.Start(start)) {
                bool exited = await Task.Run<bool>(delegate { return helper.WaitForExit(140000); });
                if (!exited) throw new Exception("Windows rondt de VPN-actie nog af. Wacht even voordat je opnieuw probeert.");
                if (helper.ExitCode != 0) throw new Exception("Windows kon de VPN-actie niet afronden. De VPN-bestanden blijven voor een nieuwe poging beschikbaar.");
            }
        } catch (System.ComponentModel.Win32Exception error) {
            if (error.NativeErrorCode == 1223) throw new Exception("Windows-toestemming geannuleerd. Er is niets verwijderd.");
            throw;
        }
    }

    /// <summary>
    /// Moves to the machine-wide service. Start runs before the gate is taken. The call records the
    /// legal state, disconnects, closes the local child and runs "service setup" elevated. It then
    /// re-adopts, requiring the current version, and re-accepts the legal terms when needed.
    /// </summary>
    public async Task<object> Setup() {
        Available();
        await Start();
        await gate.WaitAsync();
        try {
            if (adopted && serviceVersion == Release) return new { ok = true, mode = "service" };
            string engine = await VerifiedEngine();
            var legacyAccepted = await Send("GET", "/api/legal", null, 15000) as Dictionary<string, object>;
            await Send("POST", "/api/disconnect", null, 30000);
            if (!adopted) await CloseLocal();
            apiBase = token = null; adopted = false;
            await Elevated(engine, "service setup");
            if (!await Adopt() || serviceVersion != Release) throw new Exception("De bijgewerkte VPN-service reageert nog niet. Open de VPN opnieuw.");
            var current = await Send("GET", "/api/legal", null, 15000) as Dictionary<string, object>;
            // Goedkeuring is versiegebonden en door de engine opgeslagen.
            if (legacyAccepted != null && current != null && legacyAccepted.ContainsKey("accepted") && (bool)legacyAccepted["accepted"]
                && Convert.ToInt32(legacyAccepted["version"]) == Convert.ToInt32(current["version"]))
                await Send("POST", "/api/legal/accept", new { version = Convert.ToInt32(current["version"]) }, 15000);
            return new { ok = true, mode = "service" };
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Compares the normalized full paths case-insensitively, ignoring a trailing separator; any
    /// mismatch throws.
    /// </summary>
    public static void CheckRemovalRoot(string path, string expected) {
        // Een ongeldige padvergelijking is fail-closed.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        string wanted = Path.GetFullPath(expected).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.Equals(wanted, StringComparison.OrdinalIgnoreCase)) throw new Exception("Onveilig VPN-opruimpad.");
        ClientUpdates.SafePath(full);
    }
    /// <summary>
    /// Walks every subdirectory depth-first, passing each entry through ClientUpdates.SafePath
    /// before the tree is deleted; a missing folder returns at once.
    /// </summary>
    public static void CheckRemovalTree(string path, string expected) {
        CheckRemovalRoot(path, expected);
        string full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) return;
        foreach (string child in Directory.EnumerateFileSystemEntries(full)) {
            ClientUpdates.SafePath(child);
            if (Directory.Exists(child)) CheckRemovalTree(child, Path.Combine(full, Path.GetFileName(child)));
        }
    }

    /// <summary>
    /// Ensures the current release is installed first, outside the gate, because its verified
    /// engine runs the elevated removal. During removal, disconnect errors are ignored for an
    /// adopted service but must succeed for the own child, which is then closed. After the elevated
    /// step, the state is cleared and root is deleted.
    /// </summary>
    public async Task<object> Remove() {
        Available();
        if (!File.Exists(Path.Combine(root, Release, "installation.json"))) await Install();
        await gate.WaitAsync();
        try {
          // From here on, Available rejects other actions until the finally block resets the flag.
          Interlocked.Exchange(ref removing, 1);
          string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelveTroClient", "BelveTro Vpn");
          // Removal proceeds only when root is exactly the fixed client folder under
          // LocalApplicationData.
          CheckRemovalRoot(root, expected);
          string engine = await VerifiedEngine();
          if (string.IsNullOrEmpty(apiBase)) await Adopt();
          if (!string.IsNullOrEmpty(apiBase)) {
              if (adopted) {
                  try { await Send("POST", "/api/disconnect", null, 30000); } catch { }
              } else {
                  await Send("POST", "/api/disconnect", null, 30000);
                  await CloseLocal();
              }
          }
          else if (child != null && !child.HasExited) throw new Exception("Het lokale VPN-proces sluit nog af. Herstart de app voordat je opnieuw verwijdert.");
          await Elevated(engine, "service remove-client");
          serviceVersion = null;
          apiBase = token = this.engine = null; adopted = false;
          CheckRemovalTree(root, expected);
          if (Directory.Exists(root)) await Task.Run(delegate { Directory.Delete(root, true); });
          return new { ok = true };
        } finally { Interlocked.Exchange(ref removing, 0); gate.Release(); }
    }

    /// <summary>
    /// Best-effort on shutdown, and every error is swallowed. A current session releases this
    /// process id, while an outdated adopted service is told to disconnect instead. An own child is
    /// also told to close and is given up to 12 s to exit.
    /// </summary>
    public async Task Stop() {
        if (!string.IsNullOrEmpty(apiBase)) {
            try { if (!(adopted && serviceVersion != Release)) await Send("POST", "/api/session/release", new { pid = Process.GetCurrentProcess().Id }, 20000); else await Send("POST", "/api/disconnect", null, 15000); if (!adopted) await Send("POST", "/api/session/close", null, 15000); } catch { }
            if (!adopted && child != null) {
                await Task.Run(delegate { return child.WaitForExit(12000); });
            }
            apiBase = token = null;
        }
    }
    public void Dispose() { }
}
