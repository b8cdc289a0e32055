using System.IO.Compression;
using System.Text.Json;

namespace BuildCorpusEditor.Tests;

// The bridge's jobs, run through the converter and WezTerm stand-ins in stubs/.
public sealed class BridgeTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bce-tests", Guid.NewGuid().ToString("N"))).FullName;

    static BridgeTests() => StandIns.Use();

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task Open_keeps_markdown_and_converts_powerpoint()
    {
        var bridge = new BuildCorpusBridge(null);
        var note = Write("note.md", "# Note\r\n\r\nkeep  *this*\n");
        var opened = await bridge.OpenAsync(note);
        Assert.Equal("# Note\r\n\r\nkeep  *this*\n", opened.Content);
        Assert.Equal(note, opened.WorkingPath);

        var deck = await bridge.OpenAsync(MakePptx(Path.Combine(dir, "my deck.pptx")));
        Assert.EndsWith(".md", deck.WorkingPath);
        Assert.Contains("First point", deck.Content);
        Assert.True(deck.Content.IndexOf("First point", StringComparison.Ordinal) < deck.Content.IndexOf("Last & final", StringComparison.Ordinal));
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.OpenAsync(Write("data.txt", "x")));
    }

    [Fact]
    public async Task SaveAsDirect_word_exports_a_docx_that_opens_back_to_the_text()
    {
        var bridge = new BuildCorpusBridge(null);
        var saved = await bridge.SaveAsDirectAsync(Path.Combine(dir, "out", "report one.docx"), "word", "# Report\n\nSome **bold** text.\n");
        Assert.True(File.Exists(saved.Output));

        var opened = await bridge.OpenAsync(saved.Output);
        Assert.Contains("# Report", opened.Content);
        Assert.Contains("Some **bold** text.", opened.Content);
    }

    [Fact]
    public void Save_writes_markdown_and_gives_other_paths_the_md_extension()
    {
        var saved = new BuildCorpusBridge(null).Save(Path.Combine(dir, "new", "notes.txt"), "text");
        Assert.Equal(Path.Combine(dir, "new", "notes.md"), saved.Output);
        Assert.Equal("text", File.ReadAllText(saved.Output));
    }

    [Fact]
    public async Task ConvertBatch_writes_markdown_beside_and_moves_the_sources()
    {
        var bridge = new BuildCorpusBridge(null);
        await bridge.SaveAsDirectAsync(Path.Combine(dir, "a.docx"), "word", "Alpha text\n");
        MakePptx(Path.Combine(dir, "b.pptx"));
        Write("c.txt", "left alone");

        var result = bridge.ConvertBatch(dir, moveSources: true);
        Assert.Equal(new[] { Path.Combine(dir, "a.md"), Path.Combine(dir, "b.md") }, result.Outputs);
        Assert.Contains("Alpha text", File.ReadAllText(Path.Combine(dir, "a.md")));
        Assert.True(File.Exists(Path.Combine(dir, "sources", "a.docx")));
        Assert.True(File.Exists(Path.Combine(dir, "sources", "b.pptx")));
        Assert.False(File.Exists(Path.Combine(dir, "a.docx")));
        Assert.True(File.Exists(Path.Combine(dir, "c.txt")));

        // A converter that writes much diagnostic text to its error stream still answers.
        var standInRoot = Environment.GetEnvironmentVariable("BUILD_CORPUS_ROOT")!;
        var standIn = Path.Combine(standInRoot, "bin", "build-corpus.js");
        var noisyRoot = Directory.CreateDirectory(Path.Combine(dir, "noisy", "bin")).Parent!.FullName;
        File.WriteAllText(Path.Combine(noisyRoot, "bin", "build-corpus.js"), $"process.stderr.write(\"diagnostic\\n\".repeat(100000));\nrequire({JsonSerializer.Serialize(standIn)});\n");
        Environment.SetEnvironmentVariable("BUILD_CORPUS_ROOT", noisyRoot);
        var noisy = new BuildCorpusBridge(null);
        Environment.SetEnvironmentVariable("BUILD_CORPUS_ROOT", standInRoot);
        var converting = Task.Run(() => noisy.ConvertBatch(MakePptx(Path.Combine(dir, "noisy", "d.pptx")), moveSources: false));
        Assert.True(converting.Wait(TimeSpan.FromSeconds(60)), "The conversion hung.");
        Assert.Equal(new[] { Path.Combine(dir, "noisy", "d.md") }, converting.Result.Outputs);
    }

    [Fact]
    public async Task InlineImages_embeds_local_files_and_reports_what_it_skipped()
    {
        Directory.CreateDirectory(Path.Combine(dir, "img"));
        File.WriteAllBytes(Path.Combine(dir, "img", "dot.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 });
        var content = "![dot](img/dot.png)\n![gone](missing.png)\n![inline](data:image/gif;base64,R0lG)\n";

        var result = await new BuildCorpusBridge(null).InlineImagesAsync(content, Path.Combine(dir, "doc.md"));
        Assert.Equal("![dot](data:image/png;base64,iVBORwECAwQF)\n![gone](missing.png)\n![inline](data:image/gif;base64,R0lG)\n", result.Content);
        Assert.Equal(1, result.Converted);
        Assert.StartsWith("missing.png: ", Assert.Single(result.Skipped));
    }

    [Fact]
    public void SaveDroppedFile_cleans_the_name_and_never_overwrites()
    {
        var bridge = new BuildCorpusBridge(null, composeMode: true);
        var dropDir = bridge.ComposeInfo().DropDirectory;
        var first = bridge.SaveDroppedFile("../../shot.png", "image/png", "data:image/png;base64,AAEC");
        var second = bridge.SaveDroppedFile("shot.png", null, "AwQ=");

        Assert.Equal(Path.Combine(dropDir, "shot.png"), first.Path);
        Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(first.Path));
        Assert.True(first.IsImage);
        Assert.NotEqual(first.Path, second.Path);
        Assert.Equal(dropDir, Path.GetDirectoryName(second.Path));
        Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(second.Path));
    }

    [Fact]
    public void SendToPane_hands_the_text_to_wezterm_and_needs_a_pane_id()
    {
        var pane = new Random().Next(100000, 999999).ToString();
        var paneFile = Path.Combine(Path.GetTempPath(), $"wezterm-pane-{pane}.txt");
        var result = new BuildCorpusBridge(null, composeMode: true, paneId: "1").SendToPane("line one\nline \"two\" é", pane);

        Assert.Equal(pane, result.PaneId);
        Assert.Equal("line one\nline \"two\" é", File.ReadAllText(paneFile));
        File.Delete(paneFile);
        var error = Assert.Throws<InvalidOperationException>(() => new BuildCorpusBridge(null, composeMode: true).SendToPane("text", " "));
        Assert.Contains("pane id", error.Message);
    }

    [Fact]
    public void Exe_self_test_opens_the_start_file()
    {
        Assert.Equal(0, StandIns.RunExe("--self-test", Write("ok.md", "# Fine\n")).ExitCode);
        Assert.Equal(1, StandIns.RunExe("--self-test", Path.Combine(dir, "missing.md")).ExitCode);
        Assert.Equal(0, StandIns.RunExe("--self-test", "--pane-id", "7").ExitCode);
    }

    [Fact]
    public async Task Exe_document_self_test_round_trips_a_word_file()
    {
        var source = (await new BuildCorpusBridge(null).SaveAsDirectAsync(Path.Combine(dir, "source doc.docx"), "word", "# Source\n\nBody text.\n")).Output;
        var outDir = Path.Combine(dir, "round trip");

        var run = StandIns.RunExe("--document-self-test", source, "--out", outDir);
        Assert.Equal(0, run.ExitCode);
        var result = JsonSerializer.Deserialize<DocumentSelfTestResult>(run.Output)!;
        Assert.Equal(source, result.SourcePath);
        Assert.Equal(Path.Combine(outDir, "source doc.edited.md"), result.SavedMarkdown);
        Assert.Equal(Path.Combine(outDir, "source doc.edited.docx"), result.ExportedWord);
        Assert.True(File.Exists(result.WorkingPath));
        Assert.Contains(result.Marker, File.ReadAllText(result.SavedMarkdown));
        Assert.Contains(result.Marker, File.ReadAllText(result.ReconvertedMarkdown));
        Assert.Equal(Path.Combine(outDir, "reconverted"), Path.GetDirectoryName(result.ReconvertedMarkdown));
    }

    [Fact]
    public void Exe_smoke_ui_drives_every_control_of_the_editor_page()
    {
        var run = StandIns.RunExe("--smoke-ui", Write("smoke note.md", "# Smoke note\n\nBody.\n"));
        var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "regen-mde-smoke.log"));
        Assert.True(run.ExitCode == 0, log);
        Assert.EndsWith("smoke passed", log.TrimEnd());
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // A small deck: slide 10 is written first, so only a numeric sort puts slide 2 ahead of it.
    private static string MakePptx(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (slide, text) in new[] { ("slide10", "Last &amp; final"), ("slide2", "First point") })
        {
            using var writer = new StreamWriter(zip.CreateEntry($"ppt/slides/{slide}.xml").Open());
            writer.Write($"<p:sld xmlns:a=\"a\" xmlns:p=\"p\"><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>");
        }

        return path;
    }
}
