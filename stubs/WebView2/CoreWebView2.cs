// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, Windows only): each page is a page of
// Debian's headless Chromium, driven over the DevTools protocol.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Drives a headless Chromium over its DevTools WebSocket: the environment starts the browser,
/// reads the port from the profile's DevToolsActivePort file, numbers each command and completes it
/// from the matching answer, and passes each event to the page its session names, or to every page
/// when none is named. Each page attaches to its own target, adds window.chrome.webview.postMessage
/// through a binding, and holds document and filtered requests with Fetch so that its events are
/// raised on the thread that made it. The enum has only All, where WebView2 names one value for
/// each kind of resource.
/// </summary>
public enum CoreWebView2WebResourceContext { All }

/// <summary>One headless Chromium process and the DevTools socket to it.</summary>
public sealed class CoreWebView2Environment
{
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ClientWebSocket _socket = new();
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    internal readonly Dictionary<string, CoreWebView2> Views = new();
    private Task _sending = Task.CompletedTask;
    private int _lastId;

    // Chromium locks its profile, so every environment gets a fresh one in the temp folder; the folder the
    // caller names is not used.
    public static async Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null)
    {
        var profile = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        var browser = Process.Start(new ProcessStartInfo("/usr/bin/chromium",
            "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking "
            + $"--disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir={profile}\" about:blank")
            { UseShellExecute = false, RedirectStandardError = true })!;
        browser.BeginErrorReadLine();
        EventHandler end = (_, _) =>
        {
            try { browser.Kill(); browser.WaitForExit(3000); Directory.Delete(profile, true); } catch { }
        };
        AppDomain.CurrentDomain.ProcessExit += end;
        AppDomain.CurrentDomain.DomainUnload += end;

        var portFile = Path.Combine(profile, "DevToolsActivePort");
        string[] port;
        while (!File.Exists(portFile) || (port = File.ReadAllLines(portFile)).Length < 2)
        {
            if (browser.HasExited)
                throw new InvalidOperationException("Chromium exited with code " + browser.ExitCode);
            await Task.Delay(50);
        }
        var env = new CoreWebView2Environment();
        await env._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"), CancellationToken.None);
        _ = env.ReceiveAsync();
        await env.Send("Target.setDiscoverTargets", new { discover = true });
        return env;
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);

    // Commands go out in the order they are given; the answer is the command's "result".
    internal Task<JsonElement> Send(string method, object? args = null, string? sessionId = null)
    {
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
        {
            var id = ++_lastId;
            _pending[id] = answer;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = args ?? new { }, sessionId }, Options);
            _sending = _sending.ContinueWith(_ => _socket.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        }
        return answer.Task;
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                    continue;
                var json = JsonDocument.Parse(message.ToArray()).RootElement;
                message.SetLength(0);
                if (json.TryGetProperty("id", out var id))
                {
                    TaskCompletionSource<JsonElement> answer;
                    lock (_pending)
                    {
                        answer = _pending[id.GetInt32()];
                        _pending.Remove(id.GetInt32());
                    }
                    if (json.TryGetProperty("error", out var error))
                        answer.SetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else
                        answer.SetResult(json.GetProperty("result"));
                }
                else
                {
                    var method = json.GetProperty("method").GetString()!;
                    var args = json.GetProperty("params");
                    CoreWebView2[] views;
                    lock (Views)
                        views = json.TryGetProperty("sessionId", out var session)
                            ? Views.TryGetValue(session.GetString()!, out var view) ? [view] : []
                            : Views.Values.ToArray();
                    foreach (var view in views)
                        view.Raise(method, args);
                }
            }
        }
        finally
        {
            lock (_pending)
                foreach (var answer in _pending.Values)
                    answer.TrySetException(new InvalidOperationException("The connection to Chromium closed."));
        }
    }
}

/// <summary>A page of the browser. It renders nothing that anybody sees.</summary>
public sealed class CoreWebView2
{
    private const string Binding = "__webview2PostMessage";
    private readonly CoreWebView2Environment _env;
    private readonly string _target, _session;
    private readonly SynchronizationContext _ui;
    private readonly List<string> _filters = new();

    private CoreWebView2(CoreWebView2Environment env, string target, string session, SynchronizationContext ui)
        => (_env, _target, _session, _ui) = (env, target, session, ui);

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    // Events are raised on the thread (synchronization context) that created the page.
    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env, SynchronizationContext ui)
    {
        var target = (await env.Send("Target.createTarget", new { url = "about:blank" })).GetProperty("targetId").GetString()!;
        var session = (await env.Send("Target.attachToTarget", new { targetId = target, flatten = true }))
            .GetProperty("sessionId").GetString()!;
        var web = new CoreWebView2(env, target, session, ui);
        lock (env.Views)
            env.Views[session] = web;
        // Page.enable lets the new-document script run, Runtime.enable lets binding calls through.
        await web.Send("Page.enable");
        await web.Send("Runtime.enable");
        await web.Send("Runtime.addBinding", new { name = Binding });
        await web.Send("Page.addScriptToEvaluateOnNewDocument", new
        {
            source = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => "
                + Binding + "(JSON.stringify(m)) };",
        });
        await web.EnableFetch();
        return web;
    }

    private Task<JsonElement> Send(string method, object? args = null) => _env.Send(method, args, _session);

    // Top-level documents are held for NavigationStarting, filtered addresses for WebResourceRequested.
    private Task EnableFetch() => Send("Fetch.enable", new
    {
        patterns = new[] { new { urlPattern = "*", resourceType = (string?)"Document" } }
            .Concat(_filters.Select(f => new { urlPattern = f, resourceType = (string?)null })).ToArray(),
    });

    /// <summary>
    /// The context is ignored in this stub, so a filter catches requests of every kind; WebView2
    /// matches only the context given.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    {
        _filters.Add(uri);
        _ = EnableFetch();
    }

    public void Navigate(string uri) => _ = Send("Page.navigate", new { url = uri });

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        // As in WebView2, undefined, unserializable values and exceptions all come back as "null".
        return !result.TryGetProperty("exceptionDetails", out _) && result.GetProperty("result").TryGetProperty("value", out var value)
            ? value.GetRawText()
            : "null";
    }

    internal void Raise(string method, JsonElement args) => _ui.Post(_ =>
    {
        switch (method)
        {
            case "Runtime.bindingCalled" when args.GetProperty("name").GetString() == Binding:
                WebMessageReceived?.Invoke(this, new(args.GetProperty("payload").GetString()!));
                break;
            case "Target.targetCreated" when args.GetProperty("targetInfo").TryGetProperty("openerId", out var opener)
                                             && opener.GetString() == _target:
                var window = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, window);
                if (window.Handled)
                    _ = _env.Send("Target.closeTarget", new { targetId = args.GetProperty("targetInfo").GetProperty("targetId").GetString() });
                break;
            case "Fetch.requestPaused":
                Paused(args);
                break;
        }
    }, null);

    private void Paused(JsonElement args)
    {
        var requestId = args.GetProperty("requestId").GetString();
        var url = args.GetProperty("request").GetProperty("url").GetString()!;
        // The main frame's id is the page's target id.
        if (args.GetProperty("resourceType").GetString() == "Document" && args.GetProperty("frameId").GetString() == _target)
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs(url);
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel)
            {
                _ = Send("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                return;
            }
        }
        CoreWebView2WebResourceResponse? response = null;
        // Filters use * and ? as wildcards, as DevTools' patterns do.
        if (_filters.Any(f => Regex.IsMatch(url, "^" + Regex.Escape(f).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")))
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs(new(url));
            WebResourceRequested?.Invoke(this, e);
            response = e.Response;
        }
        if (response is null)
        {
            _ = Send("Fetch.continueRequest", new { requestId });
            return;
        }
        var body = new MemoryStream();
        response.Content?.CopyTo(body);
        _ = Send("Fetch.fulfillRequest", new
        {
            requestId,
            responseCode = response.StatusCode,
            responsePhrase = response.ReasonPhrase.Length > 0 ? response.ReasonPhrase : null,
            responseHeaders = response.Headers.Split('\n').Select(h => h.Split([':'], 2)).Where(h => h.Length == 2)
                .Select(h => new { name = h[0].Trim(), value = h[1].Trim() }).ToArray(),
            body = Convert.ToBase64String(body.ToArray()),
        });
    }
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// Neither setting is read in this stub; in WebView2, false turns off the DevTools and the
    /// status bar.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

/// <summary>
/// Only the address; WebView2's request also carries Method, Headers and Content.
/// </summary>
public sealed class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    public Stream? Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    /// <summary>
    /// Kept as the raw header text the caller passed; WebView2 exposes a parsed header collection
    /// instead.
    /// </summary>
    internal string Headers { get; } = headers;
}

/// <summary>
/// No ResourceContext and no GetDeferral as in WebView2, so the handler must set Response before it
/// returns.
/// </summary>
public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
{
    // WebView2 throws ArgumentException when the posted message is not a string.
    public string TryGetWebMessageAsString() => JsonDocument.Parse(json).RootElement is { ValueKind: JsonValueKind.String } s
        ? s.GetString()!
        : throw new ArgumentException("The message posted is not a string.");
}

/// <summary>
/// Only Handled; WebView2's arguments also carry Uri and NewWindow.
/// </summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}
