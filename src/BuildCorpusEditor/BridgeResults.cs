namespace BuildCorpusEditor;

// Results of the bridge calls; the page reads them camelCased (JsonSerializerDefaults.Web).
internal sealed record StartupResult(string? InitialPath, bool ComposeMode, string? PaneId);

internal sealed record ComposeInfoResult(bool ComposeMode, string? PaneId, string DropDirectory);

internal sealed record DroppedFileResult(string Path, bool IsImage, long Size);

internal sealed record SendToPaneResult(string PaneId, string PromptFile, int Characters);

internal sealed record OpenResult(string SourcePath, string WorkingPath, string SourceType, string Content);

internal sealed record SaveResult(string Output);

internal sealed record BatchConvertResult(string Input, string[] Outputs);

internal sealed record InlineImagesResult(string Content, int Converted, string[] Skipped);
