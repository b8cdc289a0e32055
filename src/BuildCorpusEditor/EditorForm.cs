/*
 * Hosts a web-based Markdown editor in a WinForms window through WebView2 and passes the page's
 * JSON messages to a BuildCorpusBridge. On load it creates a WebView2 environment with a per-user
 * data folder, maps a virtual HTTPS host to the bundled wwwroot folder and navigates to its index
 * page. Messages from that host are parsed as BridgeRequest, dispatched by method name to the
 * bridge, and answered with an id/ok/result/error envelope. With smokeUi set, the form runs a
 * self-test instead: it waits for the page to render, checks a screenshot, drives the buttons
 * through injected scripts, checks the saved files and ends the process with exit code 0 or 1,
 * logging each step to a temp file. The background flag keeps the window off-screen, transparent
 * and non-activating.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using FormStartPosition = System.Windows.Forms.FormStartPosition;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using DockStyle = System.Windows.Forms.DockStyle;
using WinFormsPoint = System.Drawing.Point;
using WinFormsSize = System.Drawing.Size;
using WinFormsBitmap = System.Drawing.Bitmap;

namespace BuildCorpusEditor;

internal sealed class EditorForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Win32 extended window styles, added in CreateParams only in background mode. The tool-window
    /// style keeps the window out of the taskbar and Alt+Tab list, and no-activate stops it taking
    /// focus when shown.
    /// </summary>
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// Virtual host mapped to the wwwroot folder. IsEditorSource accepts web messages only from
    /// https URLs on this host, so the folder mapping, the navigation URL and that check must all
    /// use the same name.
    /// </summary>
    private const string EditorHostName = "build-corpus-editor.local";

    private readonly BuildCorpusBridge bridge;
    private readonly WebView2 webView;
    private readonly bool smokeUi;
    private readonly bool background;
    private readonly string initialPath;
    /// <summary>
    /// Smoke log file and output folder in the temp directory. The constructor recreates both at
    /// the start of each smoke run, so the results of the previous run are replaced.
    /// </summary>
    private readonly string smokeLogPath = Path.Combine(Path.GetTempPath(), "regen-mde-smoke.log");
    private readonly string smokeOutPath = Path.Combine(Path.GetTempPath(), "regen-mde-smoke-output");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, which both the
    /// bridge messages and the smoke probe records depend on.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);

    public EditorForm(BuildCorpusBridge bridge, bool smokeUi = false, bool background = false)
    {
        this.bridge = bridge;
        this.smokeUi = smokeUi;
        this.background = background;
        // Startup is called here only to read the initial document path. That path sets the smoke
        // test's expected text and decides whether the large-document path is taken.
        initialPath = bridge.Startup().InitialPath;
        Text = "regen-mde";
        Width = 1280;
        Height = 860;
        StartPosition = FormStartPosition.CenterScreen;
        // Background mode moves the window far outside the desktop, with zero opacity and no
        // border or taskbar button. It keeps the full 1280x860 size so the WebView still lays out
        // and renders at that size.
        if (background)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new WinFormsPoint(-32000, -32000);
            Size = new WinFormsSize(1280, 860);
            Opacity = 0;
        }
        // In smoke mode the output folder is wiped and recreated and the log is restarted. A 60
        // second WinForms timer then ends the process with code 1 if the test has not exited by
        // then; this timer ticks on the UI thread, so it fires only while the message loop runs.
        if (smokeUi)
        {
            if (Directory.Exists(smokeOutPath)) Directory.Delete(smokeOutPath, true);
            Directory.CreateDirectory(smokeOutPath);
            File.WriteAllText(smokeLogPath, $"[{DateTimeOffset.Now:O}] regen-mde smoke started{Environment.NewLine}");
            var watchdog = new System.Windows.Forms.Timer { Interval = 60000 };
            watchdog.Tick += (_, _) => { LogSmoke("watchdog timeout"); Environment.Exit(1); };
            watchdog.Start();
        }
        // The WebView fills the form. Its core object is created asynchronously in OnLoad, so
        // CoreWebView2 must not be used before that handler has awaited EnsureCoreWebView2Async.
        webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(webView);
        Load += OnLoad;
    }

    /// <summary>
    /// Works with the no-activate style so a background window is shown without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => background;

    protected override void SetVisibleCore(bool value)
    {
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Window styles are read when the handle is created, so the background field must already be
    /// set by then. The constructor sets it before the handle exists.
    /// </summary>
    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            if (background) createParams.ExStyle |= WsExToolWindow | WsExNoActivate;
            return createParams;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so an exception rethrown here goes to the
    /// WinForms synchronization context and not to a caller. The message handler and smoke hooks
    /// are attached before Navigate so that the first page load is already observed.
    /// </summary>
    private async void OnLoad(object? sender, EventArgs e)
    {
        try
        {
            LogSmoke("OnLoad");
            // The WebView2 profile is kept under LocalApplicationData, not next to the executable.
            // A null browser folder tells CreateAsync to use the installed WebView2 runtime.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "regen-mde", "WebView2UserData");
            Directory.CreateDirectory(userData);
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            webView.CoreWebView2.ProcessFailed += (_, args) =>
            {
                LogSmoke($"process failed: {args.ProcessFailedKind}");
                if (smokeUi) Environment.Exit(1);
            };
            // In smoke mode, a script injected into every new document exposes the smoke output
            // folder as a global. It also replaces window.prompt with a stub that returns a fixed
            // image address when the message mentions Image and a fixed link otherwise, so the
            // Link and Image actions never wait on a dialog.
            if (smokeUi)
            {
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__REGEN_MDEDITOR_SMOKE_OUT = " + JsonSerializer.Serialize(smokeOutPath) + "; " +
                    "window.prompt = function(message, value) { return String(message || '').includes('Image') ? 'https://example.com/image.png' : 'https://example.com'; };"
                );
                webView.CoreWebView2.NavigationCompleted += OnSmokeNavigationCompleted;
            }
            // Pages are served from the wwwroot folder next to the executable through the virtual
            // host. The page therefore loads over https from EditorHostName, and its messages pass
            // IsEditorSource.
            var webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            LogSmoke("web root: " + webRoot);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                EditorHostName,
                webRoot,
                CoreWebView2HostResourceAccessKind.Allow);
            webView.CoreWebView2.Navigate("https://" + EditorHostName + "/index.html");
        }
        catch (Exception err)
        {
            // Logged before the rethrow so that a smoke run records the cause and exits with 1 at
            // once instead of waiting for the watchdog.
            LogSmoke("OnLoad failed: " + err);
            if (smokeUi) Environment.Exit(1);
            throw;
        }
    }

    /// <summary>
    /// Runs on each completed navigation in smoke mode. A failed navigation exits with 1.
    /// Otherwise, passing the whole render, screenshot and control sequence exits with 0, and any
    /// exception exits with 1; Environment.Exit ends the process, so nothing after it runs.
    /// </summary>
    private async void OnSmokeNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            LogSmoke($"navigation completed: success={e.IsSuccess} status={e.WebErrorStatus}");
            if (!e.IsSuccess) Environment.Exit(1);
            await WaitForRenderedContentAsync();
            LogSmoke("smoke passed");
            Environment.Exit(0);
        }
        catch (Exception err)
        {
            LogSmoke("smoke failed: " + err);
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Polls the page every 250 ms for up to 15 seconds. An error reported by the page aborts at
    /// once. The page counts as rendered once the title and body text both contain regen-mde, the
    /// text contains the expected document name, and the root element is larger than 800x500; only
    /// then do the screenshot and control checks run, once.
    /// </summary>
    private async Task WaitForRenderedContentAsync()
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        var expectedText = ExpectedSmokeText();
        while (DateTimeOffset.UtcNow < deadline)
        {
            // Reads window.__REGEN_MDEDITOR_ERROR from the page. An empty string means no error
            // was reported.
            var script = """
(() => {
  const body = document.body;
  const text = body ? body.innerText : "";
  const root = document.getElementById("root");
  const rect = root ? root.getBoundingClientRect() : { width: 0, height: 0 };
  return JSON.stringify({
    title: document.title,
    text,
    rootWidth: rect.width,
    rootHeight: rect.height,
    error: window.__REGEN_MDEDITOR_ERROR || ""
  });
})()
""";
            var encoded = await ExecuteScriptWithTimeoutAsync(script, TimeSpan.FromSeconds(3));
            // ExecuteScriptAsync returns the script result as JSON, so a returned string arrives
            // quoted. The first Deserialize removes the quotes and the second parses the object.
            var json = JsonSerializer.Deserialize<string>(encoded) ?? "{}";
            var probe = JsonSerializer.Deserialize<SmokeProbe>(json, jsonOptions);
            LogSmoke($"probe title='{probe?.Title}' root={probe?.RootWidth}x{probe?.RootHeight} error='{probe?.Error}' text='{TrimForLog(probe?.Text)}'");
            // A probe that deserializes to null has no error here and fails the condition below,
            // so the loop keeps polling.
            if (!string.IsNullOrWhiteSpace(probe?.Error))
            {
                throw new InvalidOperationException(probe.Error);
            }
            if (probe is not null &&
                probe.Title.Contains("regen-mde", StringComparison.OrdinalIgnoreCase) &&
                probe.Text.Contains("regen-mde", StringComparison.OrdinalIgnoreCase) &&
                probe.Text.Contains(expectedText, StringComparison.OrdinalIgnoreCase) &&
                probe.RootWidth > 800 &&
                probe.RootHeight > 500)
            {
                LogSmoke("render probe passed");
                await AssertNonBlankScreenshotAsync();
                LogSmoke("screenshot probe passed");
                await AssertEditorControlsWorkAsync();
                return;
            }
            await Task.Delay(250);
        }
        // Reached only when no probe passed within the 15 second window.
        throw new TimeoutException("Rendered regen-mde UI did not become visible.");
    }

    /// <summary>
    /// Builds the expected visible text from the initial file's name without extension; for
    /// example, C:\docs\notes.md gives notes. With no initial path, or an empty name, it falls back
    /// to the Open button label.
    /// </summary>
    private string ExpectedSmokeText()
    {
        if (string.IsNullOrWhiteSpace(initialPath)) return "Open";
        var name = Path.GetFileNameWithoutExtension(initialPath);
        return string.IsNullOrWhiteSpace(name) ? "Open" : name;
    }

    /// <summary>
    /// Captures a PNG of the WebView, allowing 5 seconds. On timeout it draws the control with
    /// DrawToBitmap and samples that bitmap; if that throws, it checks the DOM for visibly painted
    /// elements instead. A completed capture under 4096 bytes is rejected before any pixels are
    /// sampled.
    /// </summary>
    private async Task AssertNonBlankScreenshotAsync()
    {
        LogSmoke("capturing screenshot");
        using var stream = new MemoryStream();
        var captureTask = webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        var completed = await Task.WhenAny(captureTask, Task.Delay(TimeSpan.FromSeconds(5)));
        if (completed != captureTask)
        {
            LogSmoke("WebView screenshot capture timed out; trying DrawToBitmap fallback");
            try
            {
                // Math.Max(1, ...) keeps the bitmap size valid when the control has zero width or
                // height.
                using var fallbackBitmap = new WinFormsBitmap(Math.Max(1, webView.Width), Math.Max(1, webView.Height));
                webView.DrawToBitmap(fallbackBitmap, new System.Drawing.Rectangle(0, 0, fallbackBitmap.Width, fallbackBitmap.Height));
                AssertBitmapNonBlank(fallbackBitmap);
            }
            catch (Exception fallbackErr)
            {
                LogSmoke($"DrawToBitmap fallback unavailable: {fallbackErr.Message}");
                await AssertVisibleDomPaintAsync();
            }
            return;
        }
        // Awaiting the finished task raises any exception from the capture.
        await captureTask;
        if (stream.Length < 4096) throw new InvalidOperationException("WebView screenshot was too small.");

        stream.Position = 0;
        using var bitmap = new WinFormsBitmap(stream);
        AssertBitmapNonBlank(bitmap);
    }

    /// <summary>
    /// Samples a grid whose step is one twelfth of each dimension. For 1280x860 the steps are 106
    /// and 71, giving x = 0..1272 and y = 0..852, so 13x13 points. The image counts as blank when
    /// fewer than 5 samples differ from the top-left pixel's color; below 12 pixels the step is 1,
    /// so every pixel is sampled.
    /// </summary>
    private static void AssertBitmapNonBlank(WinFormsBitmap bitmap)
    {
        var first = bitmap.GetPixel(0, 0).ToArgb();
        var differentSamples = 0;
        for (var x = 0; x < bitmap.Width; x += Math.Max(1, bitmap.Width / 12))
        {
            for (var y = 0; y < bitmap.Height; y += Math.Max(1, bitmap.Height / 12))
            {
                if (bitmap.GetPixel(x, y).ToArgb() != first) differentSamples++;
            }
        }
        if (differentSamples < 5) throw new InvalidOperationException("WebView screenshot appears blank.");
    }

    /// <summary>
    /// DOM fallback for the screenshot check. It collects landmark, button and editor elements
    /// larger than 8x8 that are displayed, not hidden and more than 5% opaque, and counts the
    /// distinct background and text colors among them. It passes with at least 16 elements, at
    /// least 4 colors and body text containing regen-mde.
    /// </summary>
    private async Task AssertVisibleDomPaintAsync()
    {
        var script = """
(() => {
  const visible = [...document.querySelectorAll("main, header, aside, section, article, button, .cm-editor, .page, .canvas-wrap")]
    .map((element) => {
      const style = getComputedStyle(element);
      const rect = element.getBoundingClientRect();
      return {
        tag: element.tagName,
        text: (element.textContent || "").trim().slice(0, 80),
        width: rect.width,
        height: rect.height,
        display: style.display,
        visibility: style.visibility,
        opacity: Number(style.opacity),
        bg: style.backgroundColor,
        color: style.color
      };
    })
    .filter((item) =>
      item.width > 8 &&
      item.height > 8 &&
      item.display !== "none" &&
      item.visibility !== "hidden" &&
      item.opacity > 0.05
    );
  const colors = new Set(visible.flatMap((item) => [item.bg, item.color]).filter(Boolean));
  return JSON.stringify({
    count: visible.length,
    colors: colors.size,
    text: document.body.innerText || ""
  });
})()
""";
        var encoded = await ExecuteScriptWithTimeoutAsync(script, TimeSpan.FromSeconds(3));
        var json = JsonSerializer.Deserialize<string>(encoded) ?? "{}";
        var probe = JsonSerializer.Deserialize<DomPaintProbe>(json, jsonOptions);
        LogSmoke($"dom paint count={probe?.Count} colors={probe?.Colors}");
        if (probe is null || probe.Count < 16 || probe.Colors < 4 || !probe.Text.Contains("regen-mde", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("DOM paint probe suggests the UI is blank or hidden.");
        }
    }

    /// <summary>
    /// Drives the editor through a fixed sequence: required labels, raw edit, the bold, italic and
    /// code toggles, Save MD, Save MD As, Split Screen and Markdown checks, Word export, Run Check,
    /// then panel collapse and expand. Each step depends on the page state left by the step before.
    /// The short delays give the page time to re-render after clicks scheduled with setTimeout.
    /// </summary>
    private async Task AssertEditorControlsWorkAsync()
    {
        // Files the page is expected to write in the smoke output folder exposed by the injected
        // script. The final checks read these paths directly.
        var markdownOutput = Path.Combine(smokeOutPath, "ui-save-as-markdown.md");
        var wordOutput = Path.Combine(smokeOutPath, "ui-save-as-word.docx");
        // The fixture covers headings, inline marks, a quote, lists, tasks, a rule, a table,
        // fenced code and an image. It ends with 90 filler paragraphs separated by blank lines so
        // both panes are tall enough for the scroll-sync steps.
        var styleFixtureMarkdown =
            "# Style Fixture H1\r\n\r\n" +
            "## Style Fixture H2\r\n\r\n" +
            "### Style Fixture H3\r\n\r\n" +
            "Paragraph with **bold text**, *italic text*, ***bold italic text***, ~~strike text~~, `inline code`, and [fixture link](https://example.com).\r\n\r\n" +
            "> Fixture quote block that should remain visibly formatted in preview.\r\n\r\n" +
            "- Bullet one\r\n" +
            "- Bullet two\r\n\r\n" +
            "1. Ordered one\r\n" +
            "2. Ordered two\r\n\r\n" +
            "- [x] Complete task\r\n" +
            "- [ ] Open task\r\n\r\n" +
            "---\r\n\r\n" +
            "| Column | Value |\r\n| --- | --- |\r\n| Alpha | **Bold Cell** |\r\n| Beta | `Code Cell` |\r\n\r\n" +
            "```js\r\nconsole.log(\"style fixture\");\r\n```\r\n\r\n" +
            "![Fixture image](https://example.com/image.png)\r\n" +
            string.Join(Environment.NewLine + Environment.NewLine, Enumerable.Range(1, 90).Select(index => $"Scroll sync fixture paragraph {index}. This paragraph keeps the preview and Markdown panes tall enough for bidirectional scroll checks."));
        // A .md or .markdown initial file over 50,000 bytes selects the large-document path, where
        // the fixture is not loaded, modes are checked through the read-only rendered preview, and
        // scroll sync and Word export are skipped. The extension match ignores case, so NOTES.MD
        // counts.
        var largeSmokeDocument = !string.IsNullOrWhiteSpace(initialPath) &&
            File.Exists(initialPath) &&
            Path.GetExtension(initialPath).ToLowerInvariant() is ".md" or ".markdown" &&
            new FileInfo(initialPath).Length > 50000;

        // Each required label must appear somewhere in the body text. This is a substring check,
        // so a label inside other text also counts.
        await AssertControlStepAsync("required controls", """
(() => {
  const requiredLabels = ["Open", "Save MD", "Save MD As...", "Export Word...", "Run Check", "Markdown", "Raw", "Split Screen", "Undo", "Redo", "Link", "Table", "Image"];
  const text = document.body.innerText || "";
  for (const label of requiredLabels) {
    if (!text.includes(label)) throw new Error(`Missing control label: ${label}`);
  }
  return "controls present";
})()
""");

        // Raw mode shows the CodeMirror source editor (.cm-editor) that the following steps
        // require.
        await ClickButtonAsync("Raw");
        await Task.Delay(250);
        await AssertControlStepAsync("edit markdown", """
(() => {
  const source = document.querySelector(".cm-editor");
  if (!source) throw new Error("Markdown editor was not visible.");
  if (!window.__REGEN_MDEDITOR_SMOKE_API) throw new Error("Smoke editor API was not registered.");
  return window.__REGEN_MDEDITOR_SMOKE_API.appendMarkdown("\n\nUI functional edit marker");
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("markdown marker present", """
(() => {
  if (!window.__REGEN_MDEDITOR_SMOKE_API?.getMarkdown().includes("UI functional edit marker")) throw new Error("Edited Markdown marker was not present in the editor buffer.");
  return "marker present";
})()
""");
        // Offset 9 is inside the bold word: in the test line the asterisks start at 6, and bold
        // spans offsets 8 to 11.
        await AssertControlStepAsync("markdown toolbar place cursor in bold", """
(() => {
  const api = window.__REGEN_MDEDITOR_SMOKE_API;
  if (!api) throw new Error("Smoke editor API was not registered.");
  api.setMarkdown("alpha **bold** beta *italic* gamma `code`");
  api.setSelection(9, 9);
  return "cursor placed in bold";
})()
""");
        await Task.Delay(150);
        // Finds the toolbar button whose trimmed text is exactly B. Its active class shows the
        // toolbar recognized the formatting at the cursor, and clicking it must remove the markers
        // rather than add new ones, which the next step checks.
        await AssertControlStepAsync("markdown toolbar detects bold", """
(() => {
  const toolbar = document.querySelector(".markdown-toolbar");
  if (!toolbar) throw new Error("Markdown toolbar was not visible.");
  const button = [...toolbar.querySelectorAll("button")].find((candidate) => candidate.textContent.trim() === "B");
  if (!button) throw new Error("Markdown bold button was not present.");
  if (!button.classList.contains("active")) throw new Error("Bold button did not detect cursor inside bold Markdown.");
  button.click();
  return "bold active and clicked";
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("markdown toolbar toggles bold off", """
(() => {
  const afterBold = window.__REGEN_MDEDITOR_SMOKE_API.getMarkdown();
  if (afterBold.includes("**bold**")) throw new Error(`Bold button added syntax instead of toggling it off: ${afterBold}`);
  return "bold toggle passed";
})()
""");
        // Offset 23 is inside the italic word, which spans offsets 21 to 26 between the asterisks
        // at 20 and 27.
        await AssertControlStepAsync("markdown toolbar place cursor in italic", """
(() => {
  const api = window.__REGEN_MDEDITOR_SMOKE_API;
  api.setMarkdown("alpha **bold** beta *italic* gamma `code`");
  api.setSelection(23, 23);
  return "cursor placed in italic";
})()
""");
        await Task.Delay(150);
        await AssertControlStepAsync("markdown toolbar detects italic", """
(() => {
  const toolbar = document.querySelector(".markdown-toolbar");
  const italic = [...toolbar.querySelectorAll("button")].find((candidate) => candidate.textContent.trim() === "I");
  if (!italic.classList.contains("active")) throw new Error("Italic button did not detect cursor inside italic Markdown.");
  italic.click();
  return "italic active and clicked";
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("markdown toolbar toggles italic off", """
(() => {
  const afterItalic = window.__REGEN_MDEDITOR_SMOKE_API.getMarkdown();
  if (afterItalic.includes("*italic*") || afterItalic.includes("_italic_")) throw new Error(`Italic button added syntax instead of toggling it off: ${afterItalic}`);
  return "italic toggle passed";
})()
""");
        // Offset 37 is inside the inline code, which spans offsets 36 to 39 between the backticks
        // at 35 and 40.
        await AssertControlStepAsync("markdown toolbar place cursor in code", """
(() => {
  const api = window.__REGEN_MDEDITOR_SMOKE_API;
  api.setMarkdown("alpha **bold** beta *italic* gamma `code`");
  api.setSelection(37, 37);
  return "cursor placed in code";
})()
""");
        await Task.Delay(150);
        await AssertControlStepAsync("markdown toolbar detects code", """
(() => {
  const toolbar = document.querySelector(".markdown-toolbar");
  const code = [...toolbar.querySelectorAll("button")].find((candidate) => candidate.textContent.trim() === "Code");
  if (!code.classList.contains("active")) throw new Error("Code button did not detect cursor inside inline code Markdown.");
  code.click();
  return "code active and clicked";
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("markdown toolbar toggles code off", """
(() => {
  const afterCode = window.__REGEN_MDEDITOR_SMOKE_API.getMarkdown();
  if (afterCode.includes("`code`")) throw new Error(`Code button added syntax instead of toggling it off: ${afterCode}`);
  return "code toggle passed";
})()
""");
        // Save MD writes to the current document. Success is judged only by status text containing
        // 'Saved Markdown ' within 8 seconds.
        await ClickButtonAsync("Save MD");
        await WaitForBodyTextAsync("Saved Markdown ", "Save MD did not update status.");
        await AssertControlStepAsync("edit markdown for save as", """
(() => {
  const source = document.querySelector(".cm-editor");
  if (!source) throw new Error("Markdown editor was not visible.");
  if (!window.__REGEN_MDEDITOR_SMOKE_API) throw new Error("Smoke editor API was not registered.");
  return window.__REGEN_MDEDITOR_SMOKE_API.appendMarkdown("\n\nUI save-as edit marker");
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("save-as marker present", """
(() => {
  if (!window.__REGEN_MDEDITOR_SMOKE_API?.getMarkdown().includes("UI save-as edit marker")) throw new Error("Save-as Markdown marker was not present in the editor buffer.");
  return "marker present";
})()
""");
        // The marker appended just before must appear in the file at markdownOutput within 10
        // seconds. This shows the current editor buffer was what got written.
        await ClickButtonAsync("Save MD As...");
        await WaitForBodyTextAsync("Saved Markdown ", "Save MD As did not update status.");
        await WaitForFileContainsAsync(markdownOutput, "UI save-as edit marker", "Save MD As did not write the smoke Markdown output.");

        if (!largeSmokeDocument)
        {
            // The fixture is serialized with JsonSerializer so that quotes, backslashes and CRLF
            // pairs become a valid JavaScript string literal inside the script.
            await AssertControlStepAsync("load broad style fixture", "(() => {\r\n  if (!window.__REGEN_MDEDITOR_SMOKE_API) throw new Error(\"Smoke editor API was not registered.\");\r\n  return window.__REGEN_MDEDITOR_SMOKE_API.setMarkdown(" + JsonSerializer.Serialize(styleFixtureMarkdown) + ");\r\n})()");
            await Task.Delay(350);
        }

        await ClickButtonAsync("Split Screen");
        await Task.Delay(250);
        if (largeSmokeDocument)
        {
            await AssertControlStepAsync("large split preview visible", """
(() => {
  const preview = document.querySelector(".readonly-preview .rendered-markdown");
  const source = document.querySelector(".cm-editor");
  if (!preview) throw new Error("Large read-only preview was not visible in Split Screen mode.");
  if (!source) throw new Error("Markdown editor was not visible in Split Screen mode.");
  if (!(preview.textContent || "").includes("UI save-as edit marker")) throw new Error("Large preview did not render the edited Markdown marker.");
  return "large split preview visible";
})()
""");
        }
        else
        {
            await AssertControlStepAsync("normal split rich editor visible", """
(() => {
  const rich = document.querySelector(".rich .ProseMirror");
  const source = document.querySelector(".cm-editor");
  if (!rich) throw new Error("Rich editor was not visible in Split Screen mode.");
  if (!source) throw new Error("Markdown editor was not visible in Split Screen mode.");
  return "normal split rich editor visible";
})()
""");
            // Each selector must exist inside the rich editor and, when text is given, contain
            // that text; img and hr only need to exist. The final check confirms the source buffer
            // kept the Markdown table.
            await AssertControlStepAsync("split style fixture renders", """
(() => {
  const rich = document.querySelector(".rich .ProseMirror");
  if (!rich) throw new Error("Rich editor was not visible in Split Screen mode.");
  const checks = [
    ["h1", "Style Fixture H1"],
    ["h2", "Style Fixture H2"],
    ["h3", "Style Fixture H3"],
    ["strong", "bold text"],
    ["em", "italic text"],
    ["s", "strike text"],
    ["code", "inline code"],
    ["blockquote", "Fixture quote block"],
    ["ul li", "Bullet one"],
    ["ol li", "Ordered one"],
    ["a[href='https://example.com']", "fixture link"],
    ["table", "Bold Cell"],
    ["pre code", "style fixture"],
    ["img[alt='Fixture image']", ""],
    ["hr", ""]
  ];
  for (const [selector, text] of checks) {
    const node = rich.querySelector(selector);
    if (!node) throw new Error(`Preview style did not render selector: ${selector}`);
    if (text && !(node.textContent || "").includes(text)) throw new Error(`Preview style selector ${selector} had unexpected text: ${node.textContent}`);
  }
  if (!window.__REGEN_MDEDITOR_SMOKE_API.getMarkdown().includes("| Column | Value |")) throw new Error("Style fixture table Markdown was not kept in the source buffer.");
  return "split style fixture renders";
})()
""");
            // Requires the source pane and code editor to share the page's background color. Line
            // numbers must be no larger than 11px and no more than 0.65 opaque.
            await AssertControlStepAsync("split visual parity", """
(() => {
  const sourcePane = document.querySelector(".markdown-pane");
  const editor = document.querySelector(".code-source .cm-editor");
  const page = document.querySelector(".page");
  const lineNumber = document.querySelector(".cm-lineNumbers .cm-gutterElement");
  if (!sourcePane || !editor || !page || !lineNumber) throw new Error("Split Screen visual elements were not present.");
  const sourceStyle = getComputedStyle(sourcePane);
  const editorStyle = getComputedStyle(editor);
  const pageStyle = getComputedStyle(page);
  const lineStyle = getComputedStyle(lineNumber);
  if (sourceStyle.backgroundColor !== pageStyle.backgroundColor) throw new Error(`Source and page backgrounds differ: ${sourceStyle.backgroundColor} vs ${pageStyle.backgroundColor}`);
  if (editorStyle.backgroundColor !== pageStyle.backgroundColor) throw new Error(`Code editor and page backgrounds differ: ${editorStyle.backgroundColor} vs ${pageStyle.backgroundColor}`);
  if (parseFloat(lineStyle.fontSize) > 11) throw new Error(`Line number font is too large: ${lineStyle.fontSize}`);
  if (parseFloat(lineStyle.opacity || "1") > 0.65) throw new Error(`Line numbers are too bright: ${lineStyle.opacity}`);
  return "split visual parity";
})()
""");
            // Both scrollers must overflow by more than 200px; the preview is then scrolled to 72%
            // of its range, for example floor(4200 * 0.72) = 3024 for scrollHeight 5000 and
            // clientHeight 800. After 350 ms the source must be past 10px and is moved to 28%, and
            // the last step requires the preview to follow.
            await AssertControlStepAsync("split preview-to-source scroll sync", """
(() => {
  const pageArea = document.querySelector(".page-area");
  const sourceScroller = document.querySelector(".cm-scroller");
  if (!pageArea || !sourceScroller) throw new Error("Split Screen scroll containers were not present.");
  if (pageArea.scrollHeight <= pageArea.clientHeight + 200) throw new Error(`Preview was not tall enough to test scroll sync: ${pageArea.scrollHeight}/${pageArea.clientHeight}`);
  if (sourceScroller.scrollHeight <= sourceScroller.clientHeight + 200) throw new Error(`Markdown source was not tall enough to test scroll sync: ${sourceScroller.scrollHeight}/${sourceScroller.clientHeight}`);
  pageArea.scrollTop = Math.floor((pageArea.scrollHeight - pageArea.clientHeight) * 0.72);
  pageArea.dispatchEvent(new Event("scroll", { bubbles: true }));
  return "preview scrolled";
})()
""");
            await Task.Delay(350);
            await AssertControlStepAsync("compare source follows preview", """
(() => {
  const sourceScroller = document.querySelector(".cm-scroller");
  if (!sourceScroller || sourceScroller.scrollTop <= 10) throw new Error(`Markdown source did not follow preview scroll: ${sourceScroller?.scrollTop}`);
  sourceScroller.scrollTop = Math.floor((sourceScroller.scrollHeight - sourceScroller.clientHeight) * 0.28);
  sourceScroller.dispatchEvent(new Event("scroll", { bubbles: true }));
  return "source scrolled";
})()
""");
            await Task.Delay(350);
            await AssertControlStepAsync("compare preview follows source", """
(() => {
  const pageArea = document.querySelector(".page-area");
  if (!pageArea || pageArea.scrollTop <= 10) throw new Error(`Preview did not follow source scroll: ${pageArea?.scrollTop}`);
  return "preview follows source";
})()
""");
        }
        // In the normal path, Markdown mode must hide the raw pane, which the next step checks
        // when the pane exists.
        await ClickButtonAsync("Markdown");
        await Task.Delay(250);
        if (largeSmokeDocument)
        {
            await AssertControlStepAsync("large markdown rendered view visible", """
(() => {
  const preview = document.querySelector(".readonly-preview .rendered-markdown");
  if (!preview) throw new Error("Large rendered Markdown view was not visible.");
  if (!(preview.textContent || "").includes("UI save-as edit marker")) throw new Error("Large Markdown mode did not render the edited Markdown marker.");
  if (!window.__REGEN_MDEDITOR_SMOKE_API?.getMarkdown().includes("UI save-as edit marker")) throw new Error("Large Markdown mode did not keep the Markdown buffer active.");
  return "large markdown rendered view visible";
})()
""");
        }
        else
        {
            // Appends a marker through the rich editor, then 140 filler lines so the page area
            // overflows. The next step scrolls to the bottom and requires more than 80px of
            // overflow and a larger scrollTop.
            await AssertControlStepAsync("normal markdown editable and scrollable", """
(() => {
  const rich = document.querySelector(".rich .ProseMirror");
  const markdownPane = document.querySelector(".markdown-pane");
  const pageArea = document.querySelector(".page-area");
  if (!rich) throw new Error("Rich editor was not visible in Markdown mode.");
  if (rich.getAttribute("contenteditable") !== "true") throw new Error("Markdown rich editor was not editable.");
  if (markdownPane && getComputedStyle(markdownPane).display !== "none") throw new Error("Raw pane should be hidden in normal Markdown mode.");
  if (!pageArea) throw new Error("Markdown page area was not visible.");
  const marker = "Markdown editable smoke marker";
  const edited = window.__REGEN_MDEDITOR_SMOKE_API.appendRichText(marker);
  if (!edited.includes(marker)) throw new Error("Markdown edit did not update Markdown state.");
  const filler = Array.from({ length: 140 }, (_, index) => `Markdown scroll smoke line ${index + 1}`).join("\n\n");
  window.__REGEN_MDEDITOR_SMOKE_API.appendRichText(filler);
  return "markdown edit inserted";
})()
""");
            await Task.Delay(500);
            await AssertControlStepAsync("normal markdown scrolls past one page", """
(() => {
  const pageArea = document.querySelector(".page-area");
  if (!pageArea) throw new Error("Markdown page area was not visible.");
  const before = pageArea.scrollTop;
  pageArea.scrollTop = pageArea.scrollHeight;
  const rich = document.querySelector(".rich .ProseMirror");
  const page = document.querySelector(".page");
  const detail = `pageArea=${pageArea.scrollHeight}/${pageArea.clientHeight}/${pageArea.scrollTop}; page=${page?.scrollHeight}/${page?.clientHeight}; rich=${rich?.scrollHeight}/${rich?.clientHeight}`;
  if (pageArea.scrollHeight <= pageArea.clientHeight + 80) throw new Error(`Markdown page area was not taller than one viewport: ${detail}`);
  if (pageArea.scrollTop <= before) throw new Error(`Markdown page area did not scroll: ${detail}`);
  return "normal markdown scrolls past one page";
})()
""");
        }
        await ClickButtonAsync("Raw");
        await Task.Delay(250);
        // Word export is skipped for large documents. Otherwise the page must show 'Exported Word
        // ', and a non-empty wordOutput must appear within 15 seconds.
        if (!largeSmokeDocument)
        {
            await ClickButtonAsync("Export Word...");
            await WaitForBodyTextAsync("Exported Word ", "Export Word did not update status.");
            await WaitForFileExistsAsync(wordOutput, "Export Word did not write the smoke DOCX output.");
        }

        // Run Check must report 'Checked ' on the page. The layout step returns the status bar
        // text joined with ' | ', which is only logged.
        await ClickButtonAsync("Run Check");
        await WaitForBodyTextAsync("Checked ", "Run Check did not update status.");
        await AssertControlStepAsync("layout still usable", """
(() => {
  const modeStrip = document.querySelector(".mode-strip");
  if (!modeStrip) throw new Error("Mode strip missing.");
  const canvas = document.querySelector(".canvas-wrap");
  if (!canvas || canvas.getBoundingClientRect().width < 300) {
    throw new Error("Editor canvas did not render with usable width.");
  }
  return [...document.querySelectorAll(".statusbar span")].map((node) => node.textContent).join(" | ");
})()
""");

        // The canvas width before collapsing is stored on a window global because each step runs
        // as a separate script. After 250 ms the next step requires both collapsed classes and at
        // least 120px more canvas width, then expands the panels. The buttons are clicked through
        // optional chaining, so a missing button shows up only as a failed class check.
        await AssertControlStepAsync("side panels collapse clicks", """
(() => {
  const canvas = document.querySelector(".canvas-wrap");
  const left = document.querySelector(".left-panel");
  const right = document.querySelector(".right-panel");
  if (!canvas || !left || !right) throw new Error("Panel collapse elements missing.");
  const before = canvas.getBoundingClientRect().width;
  document.querySelector('button[aria-label="Collapse Document Flow panel"]')?.click();
  document.querySelector('button[aria-label="Collapse Output Health panel"]')?.click();
  window.__REGEN_PANEL_BEFORE = before;
  return `collapse clicks scheduled from ${before}`;
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("side panels collapse without focus", """
(() => {
  const shell = document.querySelector(".app-shell");
  const canvas = document.querySelector(".canvas-wrap");
  const left = document.querySelector(".left-panel");
  const right = document.querySelector(".right-panel");
  if (!shell || !canvas || !left || !right) throw new Error("Panel collapse elements missing.");
  const before = Number(window.__REGEN_PANEL_BEFORE || 0);
  if (!shell.classList.contains("left-collapsed") || !shell.classList.contains("right-collapsed")) {
    throw new Error("Panel collapse classes were not applied.");
  }
  if (!left.classList.contains("collapsed") || !right.classList.contains("collapsed")) {
    throw new Error("Panel elements were not marked collapsed.");
  }
  const after = canvas.getBoundingClientRect().width;
  if (after <= before + 120) throw new Error(`Editor canvas did not reclaim enough width: ${before} -> ${after}`);
  document.querySelector('button[aria-label="Expand Document Flow panel"]')?.click();
  document.querySelector('button[aria-label="Expand Output Health panel"]')?.click();
  window.__REGEN_PANEL_AFTER = after;
  return `panels collapsed: ${before} -> ${after}`;
})()
""");
        await Task.Delay(250);
        await AssertControlStepAsync("side panels expand without focus", """
(() => {
  const shell = document.querySelector(".app-shell");
  if (!shell) throw new Error("Panel collapse shell missing.");
  if (shell.classList.contains("left-collapsed") || shell.classList.contains("right-collapsed")) {
    throw new Error("Panel expand did not restore the app shell.");
  }
  return `panels expanded after ${window.__REGEN_PANEL_AFTER}`;
})()
""");
        // These final checks repeat the earlier waits without polling, so a file removed or
        // rewritten by a later step still fails the run.
        if (!File.Exists(markdownOutput) || !File.ReadAllText(markdownOutput).Contains("UI save-as edit marker", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Save MD As did not write the smoke Markdown output.");
        }
        if (!largeSmokeDocument)
        {
            if (!File.Exists(wordOutput) || new FileInfo(wordOutput).Length == 0)
            {
                throw new InvalidOperationException("Export Word did not write the smoke DOCX output.");
            }
        }
    }

    /// <summary>
    /// Polls every 250 ms for up to 10 seconds, rereading the file each time, so a file that exists
    /// without the text yet keeps the loop waiting. The comparison is ordinal, so the text must
    /// match exactly.
    /// </summary>
    private static async Task WaitForFileContainsAsync(string path, string expected, string failure)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (File.Exists(path) && File.ReadAllText(path).Contains(expected, StringComparison.Ordinal)) return;
            await Task.Delay(250);
        }
        throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// Uses the same polling as WaitForFileContainsAsync, but for 15 seconds, and only needs the
    /// file to be non-empty.
    /// </summary>
    private static async Task WaitForFileExistsAsync(string path, string failure)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (File.Exists(path) && new FileInfo(path).Length > 0) return;
            await Task.Delay(250);
        }
        throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// Matches a button whose trimmed text equals the label exactly, so Save MD does not match Save
    /// MD As.... The click is deferred with setTimeout, so the script returns before the handlers
    /// run and a handler error does not become this step's error; callers therefore wait with a
    /// delay or WaitForBodyTextAsync.
    /// </summary>
    private async Task ClickButtonAsync(string label)
    {
        await AssertControlStepAsync($"click {label}",
            "(() => {\r\n" +
            "  const label = " + JsonSerializer.Serialize(label) + ";\r\n" +
            "  const button = [...document.querySelectorAll(\"button\")]\r\n" +
            "    .find((candidate) => candidate.textContent.trim() === label);\r\n" +
            "  if (!button) throw new Error(`Missing button: ${label}`);\r\n" +
            "  if (button.disabled) throw new Error(`Button is disabled: ${label}`);\r\n" +
            "  setTimeout(() => button.click(), 0);\r\n" +
            "  return `scheduled click ${label}`;\r\n" +
            "})()");
    }

    /// <summary>
    /// Polls every 250 ms for up to 8 seconds. The script returns a boolean, which the wrapper in
    /// AssertControlStepAsync turns into the string 'true' or 'false'.
    /// </summary>
    private async Task WaitForBodyTextAsync(string expected, string failure)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(8);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await AssertControlStepAsync($"wait for {expected}", "(() => (document.body.innerText || \"\").includes(" + JsonSerializer.Serialize(expected) + "))()") == "true")
            {
                return;
            }
            await Task.Delay(250);
        }
        throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// Wraps the script in a try/catch that returns {ok, value} or {ok, error} as JSON, so a
    /// JavaScript throw becomes an InvalidOperationException named after the step. The value is
    /// passed through String(), so undefined comes back as 'undefined'. The script is inserted as a
    /// parenthesized expression, so it must be a single expression such as an immediately invoked
    /// function.
    /// </summary>
    private async Task<string> AssertControlStepAsync(string name, string script)
    {
        try
        {
            var step =
                "(() => {\r\n" +
                "  try {\r\n" +
                "    const value = (" + script + ");\r\n" +
                "    return JSON.stringify({ ok: true, value: String(value) });\r\n" +
                "  } catch (error) {\r\n" +
                "    return JSON.stringify({ ok: false, error: error && error.message ? error.message : String(error) });\r\n" +
                "  }\r\n" +
                "})()";
            var encoded = await ExecuteScriptWithTimeoutAsync(step, TimeSpan.FromSeconds(5));
            var json = JsonSerializer.Deserialize<string>(encoded) ?? "{}";
            var result = JsonSerializer.Deserialize<ControlStepProbe>(json, jsonOptions);
            if (result?.Ok != true) throw new InvalidOperationException(result?.Error ?? "script returned no result");
            // Ok is true only in the wrapper's success branch, which always includes a value.
            var value = result.Value!;
            LogSmoke($"control {name}: {TrimForLog(value)}");
            return value;
        }
        catch (Exception err)
        {
            throw new InvalidOperationException($"Control step failed ({name}): {err.Message}", err);
        }
    }

    /// <summary>
    /// Waits at most the given time. On timeout the script may still run in the page, but its
    /// result is ignored and a TimeoutException is thrown.
    /// </summary>
    private async Task<string> ExecuteScriptWithTimeoutAsync(string script, TimeSpan timeout)
    {
        var task = webView.CoreWebView2.ExecuteScriptAsync(script);
        if (await Task.WhenAny(task, Task.Delay(timeout)) != task) throw new TimeoutException("WebView script probe timed out.");
        return await task;
    }

    /// <summary>
    /// Handles requests from the page; messages from any other origin are dropped without a reply.
    /// Any failure, including invalid JSON, is answered with ok=false, and when the request could
    /// not be parsed the reply carries id 0.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsEditorSource(e.Source)) return;
        BridgeRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize<BridgeRequest>(e.WebMessageAsJson, jsonOptions);
            if (request is null) throw new InvalidOperationException("Invalid bridge request.");
            var result = await DispatchAsync(request);
            await RespondAsync(request.Id, true, result, null);
        }
        catch (Exception err)
        {
            await RespondAsync(request?.Id ?? 0, false, null, err.Message);
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL whose host equals EditorHostName, ignoring case. A null
    /// or relative source fails TryCreate.
    /// </summary>
    private static bool IsEditorSource(string? source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.Equals(uri.Host, EditorHostName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Routes each request to the bridge by method name. Where GetStringProperty yields null, some
    /// parameters fall back to defaults (drop.bin, empty content, markdown format) and the rest are
    /// passed on as null. Bridge calls that return tasks are awaited so the reply carries the
    /// finished result.
    /// </summary>
    private async Task<object?> DispatchAsync(BridgeRequest request)
    {
        var p = request.Params;
        return request.Method switch
        {
            "startup" => bridge.Startup(),
            "composeInfo" => bridge.ComposeInfo(),
            "saveDroppedFile" => bridge.SaveDroppedFile(p.GetStringProperty("fileName") ?? "drop.bin", p.GetStringProperty("mimeType"), p.GetStringProperty("data") ?? ""),
            "sendToPane" => bridge.SendToPane(p.GetStringProperty("content") ?? "", p.GetStringProperty("paneId")),
            "chooseOpen" => bridge.ChooseOpen(),
            "chooseFolder" => bridge.ChooseFolder(),
            "chooseImage" => await bridge.ChooseImageAsync(),
            "open" => await bridge.OpenAsync(p.GetStringProperty("path")),
            "save" => bridge.Save(p.GetStringProperty("path"), p.GetStringProperty("content") ?? ""),
            "convertBatch" => bridge.ConvertBatch(p.GetStringProperty("path"), p.GetBooleanProperty("moveSources")),
            "inlineImages" => await bridge.InlineImagesAsync(p.GetStringProperty("content") ?? "", p.GetStringProperty("basePath")),
            "saveAs" => await bridge.SaveAsAsync(p.GetStringProperty("suggestedPath"), p.GetStringProperty("format") ?? "markdown", p.GetStringProperty("content") ?? ""),
            "saveAsDirect" => await bridge.SaveAsDirectAsync(p.GetStringProperty("targetPath"), p.GetStringProperty("format") ?? "markdown", p.GetStringProperty("content") ?? ""),
            _ => throw new InvalidOperationException("Unknown bridge method: " + request.Method),
        };
    }

    /// <summary>
    /// Serializes the envelope with the same web options, so the page receives camelCase id, ok,
    /// result and error. Exactly one of result and error is set, depending on ok.
    /// </summary>
    private async Task RespondAsync(int id, bool ok, object? result, string? error)
    {
        var json = JsonSerializer.Serialize(new { id, ok, result, error }, jsonOptions);
        webView.CoreWebView2.PostWebMessageAsJson(json);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes only in smoke mode. Every exception is swallowed so that logging cannot fail a step.
    /// </summary>
    private void LogSmoke(string message)
    {
        if (!smokeUi) return;
        try
        {
            File.AppendAllText(smokeLogPath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces line breaks with spaces and keeps at most 240 characters; for example, a
    /// 300-character value is cut to its first 240.
    /// </summary>
    private static string TrimForLog(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var normalized = text.Replace("\r", " ").Replace("\n", " ");
        return normalized.Length <= 240 ? normalized : normalized[..240];
    }
}
