/*
 * Connects the editor window to an external Node script, bin/build-corpus.js, which converts Word
 * and PowerPoint files to Markdown and Markdown to Word. Each conversion goes through
 * RunBuildCorpus, which starts node, takes the JSON object from its stdout and hands back a
 * document whose "outputs" array callers read. The open, save, save-as and export methods add file
 * dialogs and path normalization on top of that, and they stage converted and exported files under
 * a shared temp session folder. Compose mode writes dropped attachments and prompt text into a
 * drop folder owned by one instance, and pipes text into a terminal pane through the wezterm CLI.
 * A document self-test chains open, save, Word export and reconversion, and checks that an
 * appended marker survives each step.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace BuildCorpusEditor
{
    internal sealed class BuildCorpusBridge
    {
        /// <summary>
        /// Absolute form of the path given at launch, or null when it was blank. Startup returns it
        /// unchanged.
        /// </summary>
        private readonly string? initialPath;
        /// <summary>
        /// Folder that holds bin/build-corpus.js, fixed at construction. It is the working
        /// directory for node and the base of PYTHONPATH.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Temp folder for converted documents, exports and self-test output. Its name has no
        /// unique part, so every run shares it.
        /// </summary>
        private readonly string sessionRoot;
        private readonly bool composeMode;
        private readonly string? paneId;
        /// <summary>
        /// Unique to each bridge instance, but only created on the first drop or send, so the path
        /// that ComposeInfo reports may not exist yet.
        /// </summary>
        private readonly string composeDropDir;

        public BuildCorpusBridge(string? initialPath, bool composeMode = false, string? paneId = null)
        {
            // Blank values become null. Any other value is resolved against the current directory
            // now, so a later change of directory does not move it.
            this.initialPath = string.IsNullOrWhiteSpace(initialPath) ? null : Path.GetFullPath(initialPath);
            this.composeMode = composeMode;
            this.paneId = string.IsNullOrWhiteSpace(paneId) ? null : paneId.Trim();
            root = LocateRoot();
            sessionRoot = Path.Combine(Path.GetTempPath(), "build-corpus-editor");
            Directory.CreateDirectory(sessionRoot);
            // The folder name is a UTC "yyyyMMdd-HHmmss" stamp, a dash, and the first 8 hex digits
            // of a new GUID.
            composeDropDir = Path.Combine(Path.GetTempPath(), "regen-mde-compose",
                DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        }

        public StartupResult Startup()
        {
            return new StartupResult(initialPath, composeMode, paneId);
        }

        public ComposeInfoResult ComposeInfo()
        {
            return new ComposeInfoResult(composeMode, paneId, composeDropDir);
        }

        /// <summary>
        /// Stores one file dropped in compose mode and reports where it landed, whether it counts
        /// as an image, and its size in bytes.
        /// </summary>
        public DroppedFileResult SaveDroppedFile(string fileName, string? mimeType, string base64Data)
        {
            Directory.CreateDirectory(composeDropDir);
            var safeName = MakeSafeFileName(fileName);
            var target = Path.Combine(composeDropDir, safeName);
            // An existing file is never overwritten. Six random hex digits go before the
            // extension, so shot.png becomes shot-<six hex digits>.png.
            if (File.Exists(target))
            {
                var stem = Path.GetFileNameWithoutExtension(safeName);
                var ext = Path.GetExtension(safeName);
                target = Path.Combine(composeDropDir, stem + "-" + Guid.NewGuid().ToString("N")[..6] + ext);
            }

            // Accepts raw base64 or a full data URI. Bad base64 throws FormatException before the
            // file is written.
            var bytes = Convert.FromBase64String(StripDataUriPrefix(base64Data));
            File.WriteAllBytes(target, bytes);
            // A file counts as an image when either its MIME type starts with image/ or its
            // extension is in the list. A .svg sent with no MIME type still counts.
            var isImage = (mimeType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                       || new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg" }.Contains(Path.GetExtension(target).ToLowerInvariant());
            return new DroppedFileResult(target, isImage, bytes.LongLength);
        }

        /// <summary>
        /// The override pane id wins over the launch-time one. The text is kept as a prompt file in
        /// the drop folder and then piped to the pane through send-text on stdin.
        /// </summary>
        public SendToPaneResult SendToPane(string content, string? overridePaneId)
        {
            var targetPane = string.IsNullOrWhiteSpace(overridePaneId) ? paneId : overridePaneId.Trim();
            if (string.IsNullOrWhiteSpace(targetPane))
            {
                throw new InvalidOperationException("No WezTerm pane id was provided; cannot send text.");
            }

            Directory.CreateDirectory(composeDropDir);
            var promptFile = Path.Combine(composeDropDir, $"prompt-{DateTimeOffset.UtcNow:HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.txt");
            // UTF8Encoding(false) writes no BOM, so the prompt file holds exactly the text that is
            // sent.
            File.WriteAllText(promptFile, content ?? "", new System.Text.UTF8Encoding(false));

            var wezterm = LocateWezTerm();
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = wezterm,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                Arguments = string.Join(" ", new[] { "cli", "send-text", "--pane-id", targetPane }.Select(QuoteArgument))
            }) ?? throw new InvalidOperationException("Could not start wezterm CLI.");
            // Disposing the writer closes stdin, which tells send-text the text is complete. The
            // BOM-less encoding keeps a BOM out of the pane.
            using (var input = new StreamWriter(process.StandardInput.BaseStream, new System.Text.UTF8Encoding(false))) input.Write(content ?? "");
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // A non-zero exit raises the trimmed stderr text, or the exit code when stderr is
                // blank.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? $"wezterm send-text exited {process.ExitCode}" : stderr.Trim());
            }

            // The reported length is the UTF-16 character count of the content, not its byte
            // count.
            return new SendToPaneResult(targetPane, promptFile, (content ?? "").Length);
        }

        /// <summary>
        /// Reduces a client-supplied name to a bare file name. GetFileName drops any directories,
        /// invalid characters are removed from the stem and the extension, and an empty stem
        /// becomes "drop". For example, "../notes/rep*ort.txt" becomes "report.txt" on Windows, and
        /// a blank name becomes "drop.bin".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            var safe = string.IsNullOrWhiteSpace(name) ? "drop.bin" : Path.GetFileName(name);
            var invalid = Path.GetInvalidFileNameChars();
            var stem = Path.GetFileNameWithoutExtension(safe);
            var ext = Path.GetExtension(safe);
            stem = new string((stem ?? "drop").Where(c => !invalid.Contains(c)).ToArray());
            if (stem.Length == 0) stem = "drop";
            // The stem is cut to 80 characters, while the extension is kept whole.
            if (stem.Length > 80) stem = stem[..80];
            ext = new string((ext ?? "").Where(c => !invalid.Contains(c)).ToArray());
            return stem + ext;
        }

        /// <summary>
        /// Strips only when the text starts with "data:" and contains a comma, returning everything
        /// after the first comma: "data:image/png;base64,AAAA" gives "AAAA". Null or empty input
        /// gives "", which decodes to zero bytes.
        /// </summary>
        private static string StripDataUriPrefix(string data)
        {
            if (string.IsNullOrEmpty(data)) return "";
            var comma = data.IndexOf(',');
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            {
                return data[(comma + 1)..];
            }
            return data;
        }

        /// <summary>
        /// Looks first at WEZTERM_EXECUTABLE if it names an existing file, then at the default
        /// install folder under Program Files and then Program Files (x86), and otherwise falls
        /// back to the bare executable name.
        /// </summary>
        private static string LocateWezTerm()
        {
            var env = Environment.GetEnvironmentVariable("WEZTERM_EXECUTABLE");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            foreach (var candidate in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WezTerm", "wezterm.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WezTerm", "wezterm.exe")
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
            return "wezterm.exe";
        }

        /// <summary>
        /// Returns an anonymous { path } object. Cancel gives an empty string rather than null.
        /// </summary>
        public object ChooseOpen()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Open Markdown, Word, or PowerPoint",
                Filter = "Supported documents|*.md;*.markdown;*.docx;*.pptx;*.ppt|Markdown|*.md;*.markdown|Word|*.docx|PowerPoint|*.pptx;*.ppt|All files|*.*",
                CheckFileExists = true
            };
            return dialog.ShowDialog() == DialogResult.OK ? new { path = dialog.FileName } : new { path = "" };
        }

        /// <summary>
        /// Uses the same { path } shape as ChooseOpen, with "" on cancel.
        /// </summary>
        public object ChooseFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose a folder of Word or PowerPoint files",
                ShowNewFolderButton = false
            };
            return dialog.ShowDialog() == DialogResult.OK ? new { path = dialog.SelectedPath } : new { path = "" };
        }

        /// <summary>
        /// Reads the chosen file whole and returns it as a data URL together with the file name
        /// without its extension.
        /// </summary>
        public async Task<object> ChooseImageAsync()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Insert Image",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp|All files|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return new { dataUrl = "", fileName = "" };
            }

            var bytes = File.ReadAllBytes(dialog.FileName);
            // The MIME type comes from the extension alone. Any extension not listed, including
            // files picked through "All files", is labelled image/png.
            var mime = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "image/png"
            };
            return new
            {
                dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes),
                fileName = Path.GetFileNameWithoutExtension(dialog.FileName)
            };
        }

        /// <summary>
        /// Markdown is read in place, so its working path equals its source path. .docx, .pptx and
        /// .ppt files are converted into a new session subfolder, and the format reported is the
        /// extension without its dot, such as "docx".
        /// </summary>
        public async Task<OpenResult> OpenAsync(string path)
        {
            var source = RequirePath(path);
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("File not found.", source);
            }

            // The extension is lower-cased first, so ".DOCX" is accepted.
            var extension = Path.GetExtension(source).ToLowerInvariant();
            if (extension is ".md" or ".markdown")
            {
                return new OpenResult(source, source, "markdown", File.ReadAllText(source));
            }

            if (extension is not (".docx" or ".pptx" or ".ppt"))
            {
                throw new InvalidOperationException($"Unsupported file type: {extension}");
            }

            // The folder is the source stem plus 8 hex digits, so reopening the same file converts
            // it into a new folder each time.
            var outputDir = Path.Combine(sessionRoot, Path.GetFileNameWithoutExtension(source) + "-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(outputDir);
            using var result = RunBuildCorpus(new[] { source, "--out", outputDir });
            // Only outputs[0] is used. A missing property or an empty array throws from
            // JsonElement.
            var output = result.RootElement.GetProperty("outputs")[0].GetString();
            if (string.IsNullOrWhiteSpace(output) || !File.Exists(output))
            {
                throw new InvalidOperationException("Build Corpus did not produce a Markdown file.");
            }

            return new OpenResult(source, output, extension.TrimStart('.'), File.ReadAllText(output));
        }

        /// <summary>
        /// Any non-Markdown extension is replaced, so report.docx is saved as report.md. The
        /// returned result carries that adjusted path, and missing parent folders are created.
        /// </summary>
        public SaveResult Save(string path, string content)
        {
            var target = RequirePath(path);
            var extension = Path.GetExtension(target).ToLowerInvariant();
            if (extension is not (".md" or ".markdown"))
            {
                target = Path.ChangeExtension(target, ".md");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, content);
            return new SaveResult(target);
        }

        /// <summary>
        /// Round trip: open, append a marker line, save Markdown, export to Word, reconvert with
        /// build-corpus, and require the marker at each stage. The first stage that fails throws.
        /// Output goes to a new session subfolder unless outputDir is given.
        /// </summary>
        public async Task<DocumentSelfTestResult> RunDocumentSelfTestAsync(string inputPath, string? outputDir)
        {
            var source = RequirePath(inputPath);
            var destination = string.IsNullOrWhiteSpace(outputDir)
                ? Path.Combine(sessionRoot, "document-self-test-" + Guid.NewGuid().ToString("N")[..8])
                : Path.GetFullPath(outputDir);
            Directory.CreateDirectory(destination);

            var opened = await OpenAsync(source);
            if (string.IsNullOrWhiteSpace(opened.Content))
            {
                throw new InvalidOperationException("Opened document was empty.");
            }

            var marker = $"regen-mde functional edit {DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            // Trailing whitespace is trimmed and a blank line added, so the marker stands as its
            // own paragraph.
            var edited = opened.Content.TrimEnd() + Environment.NewLine + Environment.NewLine + marker + Environment.NewLine;
            var savedMarkdown = Path.Combine(destination, Path.GetFileNameWithoutExtension(source) + ".edited.md");
            var save = Save(savedMarkdown, edited);
            var savedText = File.ReadAllText(save.Output);
            if (!savedText.Contains(marker, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Saved Markdown did not contain the edit marker.");
            }

            var exportedWord = Path.Combine(destination, Path.GetFileNameWithoutExtension(source) + ".edited.docx");
            await ExportWordAsync(exportedWord, edited);
            if (!File.Exists(exportedWord) || new FileInfo(exportedWord).Length == 0)
            {
                throw new InvalidOperationException("Word export was missing or empty.");
            }

            var reconvertedDir = Path.Combine(destination, "reconverted");
            Directory.CreateDirectory(reconvertedDir);
            using var result = RunBuildCorpus(new[] { exportedWord, "--out", reconvertedDir });
            var reconvertedMarkdown = result.RootElement.GetProperty("outputs")[0].GetString();
            if (string.IsNullOrWhiteSpace(reconvertedMarkdown) || !File.Exists(reconvertedMarkdown))
            {
                throw new InvalidOperationException("Exported Word document did not reconvert to Markdown.");
            }

            var reconvertedText = File.ReadAllText(reconvertedMarkdown);
            // Only the fixed prefix is checked after reconversion, so the timestamp part may
            // differ after the Word round trip.
            if (!reconvertedText.Contains("regen-mde functional edit", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Reconverted Markdown did not contain the edit marker.");
            }

            return new DocumentSelfTestResult(source, opened.WorkingPath, save.Output, exportedWord, reconvertedMarkdown, marker);
        }

        /// <summary>
        /// A format of "word" exports a .docx, and any other value saves Markdown. Returns null
        /// when the dialog is cancelled.
        /// </summary>
        public async Task<SaveResult?> SaveAsAsync(string suggestedPath, string format, string content)
        {
            using var dialog = new SaveFileDialog
            {
                Title = format == "word" ? "Export Word Document" : "Save Markdown",
                Filter = format == "word" ? "Word document|*.docx" : "Markdown|*.md",
                FileName = SuggestedFileName(suggestedPath, format == "word" ? ".docx" : ".md"),
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            if (format == "word")
            {
                return new SaveResult(await ExportWordAsync(dialog.FileName, content));
            }

            // Written to whatever name the dialog returns. AddExtension appends .md only when the
            // user typed no extension.
            File.WriteAllText(dialog.FileName, content);
            return new SaveResult(dialog.FileName);
        }

        /// <summary>
        /// Same as SaveAsAsync without a dialog. Word targets are used as given, while Markdown
        /// targets get .md forced, as in Save.
        /// </summary>
        public async Task<SaveResult> SaveAsDirectAsync(string targetPath, string format, string content)
        {
            var target = RequirePath(targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (format == "word")
            {
                return new SaveResult(await ExportWordAsync(target, content));
            }

            var extension = Path.GetExtension(target).ToLowerInvariant();
            if (extension is not (".md" or ".markdown"))
            {
                target = Path.ChangeExtension(target, ".md");
            }

            File.WriteAllText(target, content);
            return new SaveResult(target);
        }

        /// <summary>
        /// Passes a file or folder with --out-same-dir, plus --move-sources when requested. Returns
        /// every non-blank output path, and null entries are dropped through the "" mapping.
        /// </summary>
        public BatchConvertResult ConvertBatch(string path, bool moveSources)
        {
            var input = RequirePath(path);
            var args = new List<string> { input, "--out-same-dir" };
            if (moveSources)
            {
                args.Add("--move-sources");
            }

            using var result = RunBuildCorpus(args.ToArray());
            var outputs = result.RootElement.GetProperty("outputs").EnumerateArray()
                .Select(item => item.GetString() ?? "")
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();
            return new BatchConvertResult(input, outputs);
        }

        public async Task<InlineImagesResult> InlineImagesAsync(string content, string? basePath)
        {
            // Relative image paths resolve against the folder of basePath, or against the current
            // directory when basePath is blank or has no folder.
            var baseDir = !string.IsNullOrWhiteSpace(basePath)
                ? (Path.GetDirectoryName(Path.GetFullPath(basePath)) ?? Directory.GetCurrentDirectory())
                : Directory.GetCurrentDirectory();

            using var http = new HttpClient();
            var converted = 0;
            var skipped = new List<string>();
            // Matches ![alt](src) with an optional quoted title, where src has no spaces or ')'.
            // ![logo](img/a.png "Logo") becomes ![logo](data:image/png;base64,...), so the title
            // is dropped.
            var pattern = new System.Text.RegularExpressions.Regex(@"!\[([^\]]*)\]\(([^)\s]+)(?:\s+""[^""]*"")?\)");

            // Rewrite each image: keep its alt text, replace the source with a
            // base64 data URI so the saved Markdown is fully self-contained.
            var output = new System.Text.StringBuilder();
            var cursor = 0;
            foreach (System.Text.RegularExpressions.Match match in pattern.Matches(content))
            {
                // Copies the text between matches unchanged. cursor marks the end of the last
                // match.
                output.Append(content, cursor, match.Index - cursor);
                cursor = match.Index + match.Length;
                var alt = match.Groups[1].Value;
                var reference = match.Groups[2].Value;
                // Sources already inline are kept as they are and not counted as converted.
                if (reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    output.Append(match.Value);
                    continue;
                }

                try
                {
                    // Images are fetched one at a time in document order, and all of them share
                    // one HttpClient.
                    output.Append(await InlineOneImageAsync(http, baseDir, alt, reference));
                    converted++;
                }
                catch (Exception ex)
                {
                    // Leave the original image untouched and report it.
                    skipped.Add(reference + ": " + ex.Message);
                    output.Append(match.Value);
                }
            }

            // Appends whatever follows the last match, or the whole content when nothing matched.
            output.Append(content, cursor, content.Length - cursor);
            return new InlineImagesResult(output.ToString(), converted, skipped.ToArray());
        }

        /// <summary>
        /// Only absolute http and https URIs are downloaded, and every other reference is treated
        /// as a file path. A failed status throws through EnsureSuccessStatusCode, and the caller
        /// records it as skipped.
        /// </summary>
        private static async Task<string> InlineOneImageAsync(HttpClient http, string baseDir, string alt, string reference)
        {
            byte[] bytes;
            string mime;

            if (Uri.TryCreate(reference, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using var response = await http.GetAsync(uri);
                response.EnsureSuccessStatusCode();
                bytes = await response.Content.ReadAsByteArrayAsync();
                // The server's Content-Type is preferred, and the guess is used only when the
                // header is missing.
                mime = response.Content.Headers.ContentType?.MediaType ?? GuessImageMime(reference, bytes);
            }
            else
            {
                // Forward slashes are converted, so Markdown-style relative paths work with
                // Windows separators. Rooted paths are used as they are.
                var path = Path.IsPathRooted(reference)
                    ? reference
                    : Path.Combine(baseDir, reference.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("Image file not found.", path);
                }

                bytes = File.ReadAllBytes(path);
                mime = GuessImageMime(path, bytes);
            }

            return $"![{alt}](data:{mime};base64,{Convert.ToBase64String(bytes)})";
        }

        /// <summary>
        /// Tries the extension first, and .svg is recognized here, unlike in ChooseImageAsync. Any
        /// other extension ends in image/png.
        /// </summary>
        private static string GuessImageMime(string reference, byte[] data)
        {
            switch (Path.GetExtension(reference).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".webp":
                    return "image/webp";
                case ".bmp":
                    return "image/bmp";
                case ".svg":
                    return "image/svg+xml";
            }

            if (data.Length > 8 && data[0] == 0x89 && data[1] == 0x50)
            {
                return "image/png";
            }

            return "image/png";
        }

        /// <summary>
        /// Writes the content as &lt;target stem&gt;.md into a new export folder and has
        /// build-corpus write a .docx next to it. The sibling .docx is then copied over the target.
        /// The JSON result is disposed unread, and if no .docx appears, File.Copy throws.
        /// </summary>
        private async Task<string> ExportWordAsync(string targetPath, string content)
        {
            var temp = Path.Combine(sessionRoot, "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var md = Path.Combine(temp, Path.GetFileNameWithoutExtension(targetPath) + ".md");
            File.WriteAllText(md, content);
            RunBuildCorpus(new[] { md, "--to", "word", "--out-same-dir" }).Dispose();
            File.Copy(Path.ChangeExtension(md, ".docx"), targetPath, overwrite: true);
            return targetPath;
        }

        /// <summary>
        /// Runs "node bin/build-corpus.js args" in root, with PYTHONPATH pointing at root/src for
        /// the child. The caller owns and must dispose the returned JsonDocument.
        /// </summary>
        private JsonDocument RunBuildCorpus(params string[] args)
        {
            var info = new ProcessStartInfo
            {
                FileName = "node",
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.Arguments = string.Join(" ", new[] { Path.Combine(root, "bin", "build-corpus.js") }.Concat(args).Select(QuoteArgument));

            info.Environment["PYTHONPATH"] = Path.Combine(root, "src");
            using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start build-corpus.");
            // stderr is drained asynchronously while stdout is read, so a full stderr pipe cannot
            // stall the child before stdout ends.
            var stderrReading = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = stderrReading.Result;
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // The error message is stderr, or stdout when stderr is empty.
                throw new InvalidOperationException(stderr.Length > 0 ? stderr : stdout);
            }

            // Takes the text from the first '{' to the last '}', so log lines around the object
            // are ignored. "working...\n{\"outputs\":[\"a.md\"]}\n" parses as just the object.
            var start = stdout.IndexOf('{');
            var end = stdout.LastIndexOf('}');
            if (start < 0 || end < start)
            {
                throw new InvalidOperationException("Build Corpus did not return JSON.");
            }

            return JsonDocument.Parse(stdout[start..(end + 1)]);
        }

        // Quotes one argument so that the child process reads it back whole (spaces, quotes, trailing backslashes).
        private static string QuoteArgument(string arg)
        {
            // Backslashes before a quote are doubled and the quote is escaped. Trailing
            // backslashes are doubled because the closing quote follows them, so C:\dir\ becomes
            // "C:\dir\\".
            var escaped = System.Text.RegularExpressions.Regex.Replace(arg, @"(\\*)""", "$1$1\\\"");
            return "\"" + System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Blank input throws InvalidOperationException. Any other input is made absolute against
        /// the current directory.
        /// </summary>
        private static string RequirePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("Missing path.");
            }

            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Keeps only the file name and swaps its extension: C:\docs\deck.pptx with ".docx" gives
        /// deck.docx, and a blank path gives document.docx.
        /// </summary>
        private static string SuggestedFileName(string? path, string extension)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "document" + extension;
            }

            return Path.ChangeExtension(Path.GetFileName(path), extension);
        }

        /// <summary>
        /// Uses BUILD_CORPUS_ROOT if the script exists under it. Otherwise it walks up from the
        /// app's base folder to the first folder containing bin/build-corpus.js, and finally falls
        /// back to the current directory, even when no script is there.
        /// </summary>
        private static string LocateRoot()
        {
            var env = Environment.GetEnvironmentVariable("BUILD_CORPUS_ROOT");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(Path.Combine(env, "bin", "build-corpus.js")))
            {
                return Path.GetFullPath(env);
            }

            var dir = AppContext.BaseDirectory;
            while (!string.IsNullOrWhiteSpace(dir))
            {
                if (File.Exists(Path.Combine(dir, "bin", "build-corpus.js")))
                {
                    return dir;
                }

                var parent = Directory.GetParent(dir)?.FullName;
                if (parent == dir)
                {
                    break;
                }

                // At the filesystem root GetParent yields null, dir becomes empty, and the loop
                // ends.
                dir = parent ?? "";
            }

            return Directory.GetCurrentDirectory();
        }
    }
}
