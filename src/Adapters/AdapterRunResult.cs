namespace AlivePrintSpooler.Adapters;

/// <summary>
/// Outcome of a Configure step. Error is a short code such as "unsupported" or "access-denied";
/// Details is the text shown to the caller.
/// </summary>
public sealed class AdapterRunResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Details { get; set; }
}
