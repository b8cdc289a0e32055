/*
 * Bundles six strings into one immutable record compared by value.
 */
namespace BuildCorpusEditor;

internal sealed record DocumentSelfTestResult(
    string SourcePath,
    string WorkingPath,
    string SavedMarkdown,
    string ExportedWord,
    string ReconvertedMarkdown,
    string Marker);
