// Stand-in voor Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), de browser die Linux niet heeft.
// Zelfde namespace, typenamen en handtekeningen als het echte pakket, alleen de leden die het project aanroept.
// De pagina is standaardinvoer en -uitvoer: elke regel op stdin is een bericht dat de pagina post
// (JSON, dan eventueel TAB en bestandspaden gescheiden door TABs), "download URL" start een echte
// HTTP-download naar de map Downloads; elk PostWebMessageAsJson schrijft één regel naar stdout
// (JSON, dan per extra object een TAB en zijn pad). Einde van stdin: de pagina is weg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 core types over the console: a background thread turns stdin lines
    /// into web messages or downloads, and events are raised through the window-thread callback
    /// passed to the CoreWebView2 constructor.
    /// </summary>
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed, UserCanceled }
    public enum CoreWebView2FileSystemHandlePermission { ReadOnly, ReadWrite }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }
        /// <summary>
        /// Unlike WebView2, this stub starts no browser process and ignores the browser folder and
        /// options; it only creates the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            Directory.CreateDirectory(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"));
            return Task.FromResult(new CoreWebView2Environment());
        }
        /// <summary>
        /// The permission argument is ignored in this stub, so every handle is only a path.
        /// </summary>
        public CoreWebView2FileSystemHandle CreateWebFileSystemFileHandle(string path, CoreWebView2FileSystemHandlePermission permission) { return new CoreWebView2FileSystemHandle { Path = path }; }
    }

    public class CoreWebView2FileSystemHandle { public string Path { get; internal set; } }
    public class CoreWebView2File { public string Path { get; internal set; } }
    public class CoreWebView2Deferral
    {
        Action next; bool completed;
        public void Complete() { Action run; lock (this) { if (completed) return; completed = true; run = next; } if (run != null) run(); }
        internal void Then(Action action) { lock (this) { if (!completed) { next = action; return; } } action(); }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public IReadOnlyList<object> AdditionalObjects { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2Deferral deferral;
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        /// <summary>
        /// Read-only here, while WebView2 lets a handler set the result path.
        /// </summary>
        public string ResultFilePath { get { return DownloadOperation.ResultFilePath; } }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return deferral = deferral ?? new CoreWebView2Deferral(); }
    }

    public class CoreWebView2DownloadOperation
    {
        volatile bool canceled;
        public string Uri { get; internal set; }
        public string ResultFilePath { get; internal set; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; private set; }
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;
        public void Cancel() { canceled = true; }

        internal void Run(Action<Action> post)
        {
            try
            {
                using (var response = WebRequest.Create(Uri).GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(ResultFilePath, FileMode.CreateNew, FileAccess.Write))
                {
                    if (response.ContentLength >= 0) TotalBytesToReceive = (ulong)response.ContentLength;
                    var buffer = new byte[65536]; int read;
                    while (!canceled && (read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); BytesReceived += read; post(() => { if (BytesReceivedChanged != null) BytesReceivedChanged(this, null); }); }
                }
                if (canceled) throw new OperationCanceledException();
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception error)
            {
                State = CoreWebView2DownloadState.Interrupted;
                InterruptReason = error is OperationCanceledException ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.NetworkFailed;
                if (File.Exists(ResultFilePath)) File.Delete(ResultFilePath);
            }
            post(() => { if (StateChanged != null) StateChanged(this, null); });
        }
    }

    public class CoreWebView2
    {
        static readonly object output = new object();
        readonly Action<Action> post;
        internal event Action PageClosed;

        internal CoreWebView2(CoreWebView2Environment environment, Action<Action> onWindowThread)
        {
            Environment = environment; post = onWindowThread; Source = "about:blank";
            new Thread(ReadPage) { IsBackground = true }.Start();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void Navigate(string uri)
        {
            // Unlike WebView2, this stub loads nothing; success depends only on the URI being
            // absolute with an http or https scheme.
            Uri parsed; bool success = System.Uri.TryCreate(uri, UriKind.Absolute, out parsed) && (parsed.Scheme == "https" || parsed.Scheme == "http");
            Source = uri;
            post(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success }); });
        }

        public void PostWebMessageAsJson(string webMessageAsJson) { PostWebMessageAsJson(webMessageAsJson, null); }
        /// <summary>
        /// In this stub the JSON is not checked or parsed, and the message goes to stdout as one
        /// line rather than to a page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson, List<object> additionalObjects)
        {
            string line = webMessageAsJson;
            if (additionalObjects != null) foreach (object item in additionalObjects) line += "\t" + (item is CoreWebView2FileSystemHandle ? ((CoreWebView2FileSystemHandle)item).Path : ((CoreWebView2File)item).Path);
            lock (output) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.StartsWith("download ", StringComparison.Ordinal)) { Download(line.Substring(9).Trim()); continue; }
                string[] parts = line.Split('\t'); var files = new List<object>();
                for (int i = 1; i < parts.Length; i++) files.Add(new CoreWebView2File { Path = parts[i] });
                post(() => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = parts[0], AdditionalObjects = files }); });
            }
            post(() => { if (PageClosed != null) PageClosed(); });
        }

        void Download(string url)
        {
            Uri parsed; if (!System.Uri.TryCreate(url, UriKind.Absolute, out parsed)) return;
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"); Directory.CreateDirectory(folder);
            string name = Path.GetFileName(parsed.AbsolutePath); if (string.IsNullOrEmpty(name)) name = "download";
            string path = Path.Combine(folder, name);
            for (int n = 1; File.Exists(path); n++) path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            var operation = new CoreWebView2DownloadOperation { Uri = url, ResultFilePath = path };
            post(() =>
            {
                var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation };
                if (DownloadStarting != null) DownloadStarting(this, args);
                Action start = () => new Thread(() => operation.Run(post)) { IsBackground = true }.Start();
                if (args.deferral == null) start(); else args.deferral.Then(start);
            });
        }
    }
}
