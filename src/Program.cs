/*
 * Reads the command-line flags, then either runs one of two headless self-tests and exits with 0
 * or 1, or opens the editor window around a BuildCorpusBridge. The document to open is the first
 * argument that is not a flag and does not follow --out or --pane-id.
 */
using BuildCorpusEditor;

internal static class Program
{
    /// <summary>
    /// WinForms and the common file dialogs that the bridge opens need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // For "--out dir report.docx", dir is skipped as the value of --out, so report.docx is
        // chosen.
        var initialPath = args.Where((arg, i) => !arg.StartsWith("--", StringComparison.Ordinal)
            && (i == 0 || !(args[i - 1].ToLowerInvariant() is "--out" or "--pane-id"))).FirstOrDefault();
        var selfTest = args.Any(arg => arg.Equals("--self-test", StringComparison.OrdinalIgnoreCase));
        var documentSelfTest = args.Any(arg => arg.Equals("--document-self-test", StringComparison.OrdinalIgnoreCase));
        var smokeUi = args.Any(arg => arg.Equals("--smoke-ui", StringComparison.OrdinalIgnoreCase));
        var exitWhenSmokeCloses = smokeUi || args.Any(arg => arg.Equals("--background", StringComparison.OrdinalIgnoreCase));
        var outputDir = GetOptionValue(args, "--out");
        var composeMode = args.Any(arg => arg.Equals("--compose", StringComparison.OrdinalIgnoreCase)
            || arg.Equals("--prompt", StringComparison.OrdinalIgnoreCase));
        var paneId = GetOptionValue(args, "--pane-id");

        if (selfTest)
        {
            // --self-test is checked before --document-self-test, so it wins when both are given.
            Environment.Exit(RunBridgeSelfTest(initialPath));
            return;
        }

        if (documentSelfTest)
        {
            Environment.Exit(RunDocumentSelfTest(initialPath, outputDir));
            return;
        }

        using var form = new EditorForm(new BuildCorpusBridge(initialPath, composeMode, paneId), smokeUi, exitWhenSmokeCloses);
        Application.Run(form);
    }

    /// <summary>
    /// Passes when no initial path was given, and passes when the file opens with non-empty
    /// content. Any exception becomes exit code 1 with no message.
    /// </summary>
    private static int RunBridgeSelfTest(string? initialPath)
    {
        try
        {
            var bridge = new BuildCorpusBridge(initialPath);
            var start = bridge.Startup();
            if (string.IsNullOrWhiteSpace(start.InitialPath))
            {
                return 0;
            }

            var opened = bridge.OpenAsync(start.InitialPath).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(opened.Content))
            {
                throw new InvalidOperationException("Self-test opened an empty document.");
            }

            return 0;
        }
        catch
        {
            return 1;
        }
    }

    private static int RunDocumentSelfTest(string? initialPath, string? outputDir)
    {
        try
        {
            var bridge = new BuildCorpusBridge(initialPath);
            // On success the result is printed to stdout as JSON, and on failure only the
            // exception message goes to stderr.
            var result = bridge.RunDocumentSelfTestAsync(initialPath, outputDir).GetAwaiter().GetResult();
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match. A flag in last position has no
    /// value, so it yields null.
    /// </summary>
    private static string? GetOptionValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created, because the text-rendering default cannot be changed
    /// after a window exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
