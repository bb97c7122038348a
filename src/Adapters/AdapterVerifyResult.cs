namespace AlivePrintSpooler.Adapters;

/// <summary>
/// Outcome of a Verify step. Error is a short code such as "mismatch" or "unsupported".
/// </summary>
public sealed class AdapterVerifyResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Details { get; set; }
}
