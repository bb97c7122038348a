namespace AlivePrintSpooler.Models;

/// <summary>
/// Outcome of ensure-two-queues, printed as the command's JSON line. ErrorCode and ErrorMessage
/// stay null on success.
/// </summary>
public sealed class EnsureQueuesResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string SourceQueueName { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    public string PrintProcessor { get; set; } = "";
    public string DataType { get; set; } = "";
    public string StandardQueueName { get; set; } = "";
    public string StripsQueueName { get; set; } = "";
    public string AlivePhysicalKey { get; set; } = "";
    public string AdapterId { get; set; } = "";
    public bool StripsSupported { get; set; }
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();
}
