/*
 * Copies a sample spool tree into a unique temporary folder for each instance and runs the built
 * program as a child process against that folder. Tests change the folder between runs by
 * installing printers and by writing or reading four-byte driver data values. Run returns the exit
 * code with the last output line parsed as JSON, and Dispose deletes the folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace AlivePrintSpooler.Tests;

/// <summary>
/// A fresh copy of stubs/spool in a temporary folder, and the built program run against it the way
/// stubs/run runs it: SPOOL_STANDIN_DIR set to the folder, the program's folder on LD_LIBRARY_PATH.
/// </summary>
internal sealed class Spool : IDisposable
{
    /// <summary>
    /// Read once for all instances; Single throws if the key is missing or appears twice.
    /// </summary>
    private static readonly string ProgramDir = Metadata("ProgramDir");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so parallel instances never share a
    /// folder.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "alive-spool-" + Guid.NewGuid().ToString("N"));

    public Spool()
    {
        var sample = Metadata("SampleSpool");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the sample root, so subfolders are rebuilt under
            // Dir.
            var target = Path.Combine(Dir, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public (int ExitCode, JsonElement Json) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(ProgramDir, "AlivePrintSpooler.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["SPOOL_STANDIN_DIR"] = Dir;
        start.Environment["LD_LIBRARY_PATH"] = ProgramDir;

        using var process = Process.Start(start)!;
        // Stderr is drained in the background while stdout is read, so neither pipe can fill and
        // stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the program did not exit");
        _ = stderr.Result;

        // Only the last non-empty line counts; Last throws when stdout is empty.
        var line = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last();
        return (process.ExitCode, JsonDocument.Parse(line).RootElement);
    }

    public string PrinterDir(string name) => Path.Combine(Dir, "printers", name);

    /// <summary>
    /// Installs a printer on the given driver; the driver's print ticket is written when given.
    /// </summary>
    public void AddPrinter(string name, string driver, string? driverTicket = null)
    {
        Directory.CreateDirectory(PrinterDir(name));
        File.WriteAllText(Path.Combine(PrinterDir(name), "info"), $"driver={driver}\nport=USB009\nprocessor=winprint\ndatatype=RAW\nattributes=0x40\nstatus=0\n");
        if (driverTicket != null)
            File.WriteAllText(Path.Combine(Dir, "drivers", driver + ".xml"), driverTicket);
    }

    public void SetDriverDataDword(string printer, string valueName, uint value)
    {
        var dir = Path.Combine(PrinterDir(printer), "data", "PrinterDriverData");
        Directory.CreateDirectory(dir);
        // Writes a 4-byte length (always 4) and then the value, both in machine byte order; value
        // 1 on little-endian gives 04 00 00 00 01 00 00 00.
        File.WriteAllBytes(Path.Combine(dir, valueName), BitConverter.GetBytes(4u).Concat(BitConverter.GetBytes(value)).ToArray());
    }

    public uint ReadDriverDataDword(string printer, string valueName)
    {
        var bytes = File.ReadAllBytes(Path.Combine(PrinterDir(printer), "data", "PrinterDriverData", valueName));
        // Offset 4 skips the length prefix that SetDriverDataDword writes.
        return BitConverter.ToUInt32(bytes, 4);
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    private static string Metadata(string key) =>
        typeof(Spool).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
}
