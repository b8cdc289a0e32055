// Stand-in for Microsoft.Web.WebView2.Core: Edge's WebView2 runtime does not exist off Windows.
// Only what the editor calls. The page runs in Debian's Chromium (headless), driven over the
// DevTools protocol; every event is raised on the host control's UI thread, as WebView2 does.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public enum CoreWebView2WebErrorStatus { Unknown, UnexpectedError }

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson, string? source)
    {
        WebMessageAsJson = webMessageAsJson;
        Source = source;
    }

    public string WebMessageAsJson { get; }
    public string? Source { get; }
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = isSuccess ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.UnexpectedError;
    }

    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string browser, string userDataFolder)
    {
        Browser = browser;
        UserDataFolder = userDataFolder;
    }

    internal string Browser { get; }
    internal string UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        return Task.FromResult(new CoreWebView2Environment(
            browserExecutableFolder is null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"),
            userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-standin")));
    }
}

public sealed class CoreWebView2
{
    // Runs before any other script: window.chrome.webview as the page knows it.
    private const string Bridge = """
(() => {
  const events = new EventTarget();
  const post = window.__webview2Post;
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: (value) => post(JSON.stringify([location.href, value])),
    addEventListener: (type, listener, options) => events.addEventListener(type, listener, options),
    removeEventListener: (type, listener, options) => events.removeEventListener(type, listener, options)
  };
  Object.defineProperty(window, "__webview2Dispatch", { value: (data) => events.dispatchEvent(new MessageEvent("message", { data })) });
})();
""";

    private readonly Control host;
    private readonly Process browser;
    private readonly string profile;
    private readonly ClientWebSocket socket = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly ConcurrentDictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    private Task sending = Task.CompletedTask;
    private int nextId;
    private volatile bool navigationFailed;
    private volatile bool closed;

    private CoreWebView2(Control host, Process browser, string profile)
    {
        this.host = host;
        this.browser = browser;
        this.profile = profile;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Close();
    }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    internal event Action<byte[]>? FrameReceived;

    internal static async Task<CoreWebView2> StartAsync(Control host, CoreWebView2Environment environment, int width, int height)
    {
        var profile = Path.Combine(environment.UserDataFolder, "chromium-" + Process.GetCurrentProcess().Id);
        if (Directory.Exists(profile)) Directory.Delete(profile, true);
        Directory.CreateDirectory(profile);
        var browser = Process.Start(new ProcessStartInfo(environment.Browser,
            "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update " +
            $"--disable-sync --remote-debugging-port=0 --user-data-dir=\"{profile}\" --window-size={width},{height} about:blank")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException("Could not start " + environment.Browser);
        browser.OutputDataReceived += (_, _) => { };
        browser.ErrorDataReceived += (_, _) => { };
        browser.BeginOutputReadLine();
        browser.BeginErrorReadLine();
        // Also ends Chromium when the app is killed without running its exit handlers.
        Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"while kill -0 {Process.GetCurrentProcess().Id} && kill -0 {browser.Id}; do sleep 1; done 2>/dev/null; kill {browser.Id} 2>/dev/null; sleep 1; rm -rf '{profile}'\"") { UseShellExecute = false })?.Dispose();
        var core = new CoreWebView2(host, browser, profile);
        await Task.Run(core.ConnectAsync);
        await core.SendAsync("Page.enable");
        await core.SendAsync("Runtime.enable");
        await core.SendAsync("Runtime.addBinding", new { name = "__webview2Post" });
        await core.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
        core.Resize(width, height);
        _ = core.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 85 });
        return core;
    }

    private async Task ConnectAsync()
    {
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2)
        {
            if (browser.HasExited || DateTime.UtcNow > deadline) throw new InvalidOperationException("Chromium did not open its DevTools port.");
            await Task.Delay(100);
        }

        var port = File.ReadAllLines(portFile)[0].Trim();
        using var client = new WebClient();
        using var targets = JsonDocument.Parse(client.DownloadString($"http://127.0.0.1:{port}/json/list"));
        var page = targets.RootElement.EnumerateArray().First(target => target.GetProperty("type").GetString() == "page");
        await socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None);
        _ = Task.Run(ReceiveAsync);
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        return SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })
            .ContinueWith(task => task.Result.GetProperty("identifier").GetString() ?? "", TaskContinuationOptions.ExecuteSynchronously);
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        folders[hostName] = Path.GetFullPath(folderPath);
        _ = SendAsync("Fetch.enable", new { patterns = folders.Keys.Select(name => new { urlPattern = "https://" + name + "/*" }).ToArray() });
    }

    public void Navigate(string uri)
    {
        navigationFailed = false;
        SendAsync("Page.navigate", new { url = uri }).ContinueWith(task =>
        {
            if (task.IsFaulted || task.Result.TryGetProperty("errorText", out _)) navigationFailed = true;
        });
    }

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var reply = await SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true });
        return reply.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var reply = await SendAsync("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
        var bytes = Convert.FromBase64String(reply.GetProperty("data").GetString()!);
        await imageStream.WriteAsync(bytes, 0, bytes.Length);
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        _ = SendAsync("Runtime.evaluate", new { expression = "window.__webview2Dispatch(" + webMessageAsJson + ")" });
    }

    internal void Resize(int width, int height)
    {
        _ = SendAsync("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false });
    }

    internal Task<JsonElement> SendAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref nextId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        var message = new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } }));
        lock (pending)
        {
            sending = sending.ContinueWith(_ => socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        }

        return reply.Task;
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                using (var document = JsonDocument.Parse(message.ToArray())) Handle(document.RootElement.Clone());
                message.SetLength(0);
            }
        }
        catch (Exception) when (closed)
        {
        }
        catch (WebSocketException)
        {
        }

        if (!closed) Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
    }

    private void Handle(JsonElement message)
    {
        if (message.TryGetProperty("id", out var id))
        {
            if (!pending.TryRemove(id.GetInt32(), out var reply)) return;
            if (message.TryGetProperty("error", out var error)) reply.SetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else reply.SetResult(message.GetProperty("result"));
            return;
        }

        var data = message.GetProperty("params");
        switch (message.GetProperty("method").GetString())
        {
            case "Runtime.bindingCalled":
                using (var payload = JsonDocument.Parse(data.GetProperty("payload").GetString()!))
                {
                    var args = new CoreWebView2WebMessageReceivedEventArgs(payload.RootElement[1].GetRawText(), payload.RootElement[0].GetString());
                    Raise(() => WebMessageReceived?.Invoke(this, args));
                }
                break;
            case "Page.loadEventFired":
                var completed = new CoreWebView2NavigationCompletedEventArgs(!navigationFailed);
                Raise(() => NavigationCompleted?.Invoke(this, completed));
                break;
            case "Page.javascriptDialogOpening":
                Raise(() => AnswerDialog(data.GetProperty("type").GetString()!, data.GetProperty("message").GetString() ?? "",
                    data.TryGetProperty("defaultPrompt", out var value) ? value.GetString() ?? "" : ""));
                break;
            case "Page.screencastFrame":
                _ = SendAsync("Page.screencastFrameAck", new { sessionId = data.GetProperty("sessionId").GetInt32() });
                var frame = Convert.FromBase64String(data.GetProperty("data").GetString()!);
                Raise(() => FrameReceived?.Invoke(frame));
                break;
            case "Fetch.requestPaused":
                Serve(data);
                break;
            case "Inspector.targetCrashed":
                Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited)));
                break;
        }
    }

    // Answers a request under a mapped host name from its folder.
    private void Serve(JsonElement paused)
    {
        var url = new Uri(paused.GetProperty("request").GetProperty("url").GetString()!);
        var file = folders.TryGetValue(url.Host, out var folder)
            ? Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'))
            : null;
        var found = file is not null && File.Exists(file);
        if (!found && paused.GetProperty("resourceType").GetString() == "Document") navigationFailed = true;
        _ = SendAsync("Fetch.fulfillRequest", new
        {
            requestId = paused.GetProperty("requestId").GetString(),
            responseCode = found ? 200 : 404,
            responseHeaders = new[] { new { name = "Content-Type", value = found ? ContentType(file!) : "text/plain" } },
            body = Convert.ToBase64String(found ? File.ReadAllBytes(file!) : System.Text.Encoding.UTF8.GetBytes("Not found"))
        });
    }

    private static string ContentType(string file)
    {
        return Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" or ".map" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };
    }

    // JavaScript dialogs are answered through small WinForms dialogs, as WebView2 shows its own.
    private void AnswerDialog(string type, string message, string defaultPrompt)
    {
        var promptText = defaultPrompt;
        var accept = type == "prompt"
            ? Prompt(message, ref promptText)
            : MessageBox.Show(host, message, host.FindForm()?.Text ?? "", type == "alert" ? MessageBoxButtons.OK : MessageBoxButtons.OKCancel) == DialogResult.OK;
        _ = SendAsync("Page.handleJavaScriptDialog", new { accept, promptText });
    }

    private bool Prompt(string message, ref string text)
    {
        using var dialog = new Form { Text = host.FindForm()?.Text ?? "", Width = 420, Height = 140, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var input = new TextBox { Text = text, Left = 12, Top = 36, Width = 380 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 236, Top = 72 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 317, Top = 72 };
        dialog.Controls.AddRange(new Control[] { new Label { Text = message, Left = 12, Top = 12, Width = 380 }, input, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(host) != DialogResult.OK) return false;
        text = input.Text;
        return true;
    }

    private void Raise(Action action)
    {
        try
        {
            if (!closed && host.IsHandleCreated) host.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
        }
    }

    // Chromium ends with the app, Environment.Exit included.
    internal void Close()
    {
        if (closed) return;
        closed = true;
        try
        {
            if (!browser.HasExited)
            {
                browser.Kill();
                browser.WaitForExit(5000);
            }

            Directory.Delete(profile, true);
        }
        catch (Exception)
        {
        }
    }
}
