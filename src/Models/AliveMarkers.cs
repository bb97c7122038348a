/*
 * Holds four marker values, one flag and three strings, which default to false and empty.
 */
namespace AlivePrintSpooler.Models;

public sealed class AliveMarkers
{
    public bool AliveManaged { get; set; }
    public string AlivePhysicalKey { get; set; } = "";
    public string AliveMode { get; set; } = "";
    public string AliveSourceQueueName { get; set; } = "";
}
