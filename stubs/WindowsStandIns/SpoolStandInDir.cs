// Part of the stand-ins for the Windows print system: the folder of plain files that every stand-in
// reads and writes, named by SPOOL_STANDIN_DIR (the current folder when unset).
namespace WindowsStandIns;

internal static class SpoolStandInDir
{
    public static string Root => Environment.GetEnvironmentVariable("SPOOL_STANDIN_DIR") ?? ".";

    /// <summary>
    /// The folder of one printer; names holding a path separator are refused like the spooler does.
    /// </summary>
    public static string Printer(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException($"Invalid printer name '{name}'");
        return Path.Combine(Root, "printers", name);
    }
}
