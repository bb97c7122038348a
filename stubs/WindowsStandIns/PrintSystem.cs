// Stand-in for WPF's System.Printing off Windows: a queue is the folder SPOOL_STANDIN_DIR/printers/<name>,
// its committed tickets are default.xml and user.xml there, and a queue with none shows its driver's
// ticket, drivers/<driver>.xml (the driver named in the queue's info file).
using WindowsStandIns;

namespace System.Printing;

public sealed class PrintServer : IDisposable
{
    public PrintQueue GetPrintQueue(string printQueueName) => new PrintQueue(printQueueName);

    public void Dispose() { }
}

public sealed class PrintQueue : IDisposable
{
    private readonly string _dir;
    private PrintTicket? _default;
    private PrintTicket? _user;

    internal PrintQueue(string name)
    {
        _dir = SpoolStandInDir.Printer(name);
        if (!Directory.Exists(_dir))
            throw new InvalidOperationException($"Print queue '{name}' not found");
    }

    public PrintTicket DefaultPrintTicket
    {
        get => _default ?? Load(Path.Combine(_dir, "default.xml")) ?? Load(DriverTicketPath()) ?? new PrintTicket(Stream.Null);
        set => _default = value;
    }

    public PrintTicket UserPrintTicket
    {
        get => _user ?? Load(Path.Combine(_dir, "user.xml")) ?? DefaultPrintTicket;
        set => _user = value;
    }

    /// <summary>
    /// Writes the tickets set since the last commit; a write the file system refuses fails the commit.
    /// </summary>
    public void Commit()
    {
        try
        {
            Save(_default, "default.xml");
            Save(_user, "user.xml");
            _default = _user = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PrintCommitAttributesException(ex is UnauthorizedAccessException ? "Access is denied." : ex.Message, ex);
        }
    }

    public void Dispose() { }

    private void Save(PrintTicket? ticket, string fileName)
    {
        if (ticket is null) return;
        using var file = File.Create(Path.Combine(_dir, fileName));
        ticket.SaveTo(file);
    }

    private string DriverTicketPath()
    {
        var driver = File.ReadLines(Path.Combine(_dir, "info"))
            .Where(l => l.StartsWith("driver=", StringComparison.Ordinal))
            .Select(l => l.Substring("driver=".Length).Trim())
            .FirstOrDefault() ?? "";
        return Path.Combine(SpoolStandInDir.Root, "drivers", driver + ".xml");
    }

    private static PrintTicket? Load(string path)
    {
        if (!File.Exists(path)) return null;
        using var file = File.OpenRead(path);
        return new PrintTicket(file);
    }
}

public sealed class PrintTicket
{
    private readonly byte[] _xml;

    public PrintTicket(Stream xmlStream)
    {
        using var ms = new MemoryStream();
        xmlStream.CopyTo(ms);
        _xml = ms.ToArray();
    }

    public void SaveTo(Stream outStream) => outStream.Write(_xml);
}

public sealed class PrintCommitAttributesException : Exception
{
    public PrintCommitAttributesException(string message, Exception innerException) : base(message, innerException) { }
}
