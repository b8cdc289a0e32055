namespace BuildCorpusEditor;

// What the smoke check's page scripts return (camelCased JSON).
internal sealed record SmokeProbe
{
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public double RootWidth { get; init; }
    public double RootHeight { get; init; }
    public string Error { get; init; } = "";
}

internal sealed record DomPaintProbe
{
    public int Count { get; init; }
    public int Colors { get; init; }
    public string Text { get; init; } = "";
}

internal sealed record ControlStepProbe
{
    public bool Ok { get; init; }
    public string? Value { get; init; }
    public string? Error { get; init; }
}
