using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MiteRa.Desktop;

// TinyMCE brought up from inside the program with WebView2 (the WebView2 runtime ships with
// Windows 10/11).
//
// The editor is taken out of an embedded zip archive and served to the browser under one fake
// address, so nothing is loaded from outside.

public sealed class HtmlEditor : UserControl
{
    public event EventHandler? ContentChanged;

    private const string EditorVersion = "6.8.5";
    private const string Host = "mitera.editor";
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Label _problem = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        Visible = false,
        ForeColor = System.Drawing.Color.Firebrick,
    };
    /// <summary>
    /// Continuations run asynchronously, so code awaiting readiness does not run inside the
    /// WebMessageReceived handler.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _started;

    public HtmlEditor()
    {
        BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_web);
        Controls.Add(_problem);
    }

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteRa");

    // TinyMCE's files are not loose on disk: one zip (tinymce.zip) travels inside this exe as
    // an embedded resource, from where it is served to WebView2 from memory. There is nothing
    // under LocalAppData to copy, overwrite or fall out of sync with the program.
    private static Dictionary<string, byte[]>? _files;

    private static Dictionary<string, byte[]> Files()
    {
        // The files are read once per process and shared by every editor instance.
        if (_files is not null)
            return _files;

        // Keys ignore case because request paths may not match the archive's casing.
        var all = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        static byte[] Read(Stream s)
        {
            using var memory = new MemoryStream();
            s.CopyTo(memory);
            return memory.ToArray();
        }

        var assembly = typeof(HtmlEditor).Assembly;
        // Directory entries are skipped and backslashes become slashes, so the keys match request
        // paths.
        using (var zipStream = assembly.GetManifestResourceStream("tinymce.zip")!)
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
            foreach (var entry in zip.Entries)
                if (!entry.FullName.EndsWith('/'))
                    using (var s = entry.Open())
                        all[entry.FullName.Replace('\\', '/')] = Read(s);

        // The editor page itself is embedded too, so nothing remains on disk to go missing.
        using (var page = assembly.GetManifestResourceStream("editor.html")!)
            all["editor.html"] = Read(page);

        return _files = all;
    }

    private static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    public async Task StartAsync()
    {
        if (_started)
        {
            await _ready.Task;
            return;
        }
        // This is set before the first await, so a second caller waits on _ready instead of
        // creating another environment.
        _started = true;
        try
        {
            var files = Files();

            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(Root, "WebView2"));
            await _web.EnsureCoreWebView2Async(env);
            var web = _web.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsStatusBarEnabled = false;

            // Files are loaded from memory, so TinyMCE never needs to be downloaded while the
            // person is working. The domain is fake on purpose.
            web.AddWebResourceRequestedFilter($"https://{Host}/*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += (_, e) =>
            {
                // The path is unescaped and loses its leading slash so it matches the archive
                // keys. For example, "%20" becomes a space.
                var relative = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
                // Each response gets its own stream over the cached bytes. Paths that are not in
                // the archive get a 404.
                e.Response = files.TryGetValue(relative, out var bytes)
                    ? env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + Mime(relative))
                    : env.CreateWebResourceResponse(null, 404, "Not Found", "");
            };

            web.WebMessageReceived += (_, e) =>
            {
                var message = e.TryGetWebMessageAsString();
                // The page posts "ready" once the editor is up, and StartAsync and every Call wait
                // for it.
                if (message == "ready")
                    _ready.TrySetResult();
                else if (message == "changed")
                    ContentChanged?.Invoke(this, EventArgs.Empty);
            };

            // Stay on the editor's own address: new windows and navigation anywhere else are
            // blocked.
            web.NewWindowRequested += (_, e) => e.Handled = true;
            web.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };

            // editor.html is served from the embedded files like everything else.
            web.Navigate($"https://{Host}/editor.html");
            // If the page does not report ready within 30 seconds, WaitAsync throws a
            // TimeoutException and the catch below shows the problem label.
            await _ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            _web.Visible = false;
            _problem.Visible = true;
            _problem.Text = L.T("The email editor could not start. It needs Microsoft Edge WebView2 Runtime (included "
                + "in Windows 10/11; download it from Microsoft if it is missing).") + "\n\n" + ex.Message;
            // The failure is stored in _ready. Later calls skip setup because _started is set, so
            // they rethrow it instead of hanging.
            _ready.TrySetException(ex);
            throw;
        }
    }

    // ExecuteScriptAsync returns the value of the script JSON-encoded. Each call goes through
    // StartAsync first: until the browser has actually been navigated, CoreWebView2 does not
    // exist yet and these methods would hit a null reference.
    private async Task<string> Call(string script)
    {
        await StartAsync();
        var raw = await _web.CoreWebView2.ExecuteScriptAsync(script);
        // A script whose result is null or undefined yields "null", which is read as empty text.
        return raw == "null" ? "" : JsonSerializer.Deserialize<string>(raw) ?? "";
    }

    public Task<string> GetHtmlAsync() => Call("getHtml()");

    /// <summary>
    /// The trailing '' makes the script return an empty string whatever setHtml returns, so Call
    /// can decode it.
    /// </summary>
    public async Task SetHtmlAsync(string html)
        => await Call("setHtml(" + JsonSerializer.Serialize(html) + "); ''");

    // Put some text in at the cursor.
    public async Task InsertTextAsync(string text)
        => await Call("insertText(" + JsonSerializer.Serialize(text) + "); ''");

    // True while the editor holds no content.
    public async Task<bool> IsEmptyAsync()
    {
        await StartAsync();
        // The raw JSON result is compared as text, and anything but "true" counts as not empty.
        return await _web.CoreWebView2.ExecuteScriptAsync("isEmpty()") == "true";
    }
}
