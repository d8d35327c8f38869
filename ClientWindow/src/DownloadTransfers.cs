/*
 * Takes over WebView2 downloads whose URI and current page share the configured origin, tags each
 * with a random id and an owner from the async resolver, and pushes throttled progress JSON to the
 * page. Transfers stay in the active dictionary until they leave the InProgress state; List and
 * Cancel only reach entries whose owner matches. Dispose unhooks every event handler.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;

public sealed class DownloadTransfers : IDisposable
{
    private sealed class Transfer { public string id, name, owner; public CoreWebView2DownloadOperation operation; public DateTime last; public EventHandler<object> bytes, state; }
    private readonly CoreWebView2 core; private readonly string origin; private readonly Func<Task<string>> owner;
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
    private readonly Dictionary<string, Transfer> active = new Dictionary<string, Transfer>();
    private bool disposed;
    public DownloadTransfers(CoreWebView2 c, string o, Func<Task<string>> resolveOwner) { core = c; origin = o; owner = resolveOwner; core.DownloadStarting += Starting; }
    private bool SameOrigin(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == origin; }
    private async void Starting(object sender, CoreWebView2DownloadStartingEventArgs args) {
        if (disposed || !SameOrigin(args.DownloadOperation.Uri) || !SameOrigin(core.Source)) return;
        // The deferral keeps WebView2 waiting while the owner is resolved; the finally block
        // completes it on every path.
        var deferral = args.GetDeferral();
        try {
            // Disposal or navigation can happen during the await, so the checks run again.
            var current = await owner(); if (disposed || !SameOrigin(core.Source)) return;
            var item = new Transfer { id = Guid.NewGuid().ToString("N"), owner = current, name = Path.GetFileName(args.ResultFilePath), operation = args.DownloadOperation };
            if (string.IsNullOrEmpty(item.name)) item.name = "Download";
            // The state handler sends a final snapshot before removing the transfer, so the page
            // sees "completed" or "interrupted".
            item.bytes = (s, e) => Send(item, false); item.state = (s, e) => { Send(item, true); if (item.operation.State != CoreWebView2DownloadState.InProgress) Remove(item); };
            // Setting Handled suppresses WebView2's default download UI, so only claimed downloads
            // lose it.
            item.operation.BytesReceivedChanged += item.bytes; item.operation.StateChanged += item.state; active[item.id] = item; args.Handled = true; Send(item, true);
        } catch { } finally { try { deferral.Complete(); } catch { } }
    }
    private object Snapshot(Transfer item) {
        var d = item.operation;
        return new { kind = "download-progress", id = item.id, owner = item.owner, name = item.name, received = d.BytesReceived, total = d.TotalBytesToReceive, state = d.State == CoreWebView2DownloadState.Completed ? "completed" : d.State == CoreWebView2DownloadState.Interrupted ? "interrupted" : "running", reason = d.State == CoreWebView2DownloadState.Interrupted ? d.InterruptReason.ToString() : null };
    }
    /// <summary>
    /// Byte updates within 200 ms of the last send are dropped; forced sends always go out. The
    /// first send passes because last starts at DateTime.MinValue.
    /// </summary>
    private void Send(Transfer item, bool force) { if (disposed || !SameOrigin(core.Source)) return; var now = DateTime.UtcNow; if (!force && (now - item.last).TotalMilliseconds < 200) return; item.last = now; try { core.PostWebMessageAsJson(json.Serialize(Snapshot(item))); } catch {} }
    private void Remove(Transfer item) { item.operation.BytesReceivedChanged -= item.bytes; item.operation.StateChanged -= item.state; active.Remove(item.id); }
    public object List(string user) { var result = new List<object>(); foreach (var item in active.Values) if (item.owner == user) result.Add(Snapshot(item)); return new { downloads = result }; }
    /// <summary>
    /// The id must be 32 lowercase hex digits, the Guid "N" format. An unknown id and another
    /// owner's id raise the same error.
    /// </summary>
    public object Cancel(string user, string id) { Transfer item; if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$") || !active.TryGetValue(id, out item) || item.owner != user) throw new Exception("Download niet gevonden."); item.operation.Cancel(); return new { cancelled = true }; }
    /// <summary>
    /// The values are copied first, because Remove changes the dictionary during the loop.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; core.DownloadStarting -= Starting; foreach (var item in new List<Transfer>(active.Values)) Remove(item); }
}
