/*
 * Command-line entry point that sends the first argument, trimmed and lowercased, to one command
 * handler and passes the remaining arguments to it. Each handler reads its options with ArgValue
 * or ArgHas, calls a discovery, provisioning, printing or spooler-reading class, and writes one
 * compact camelCase JSON line to stdout. Exit codes follow a fixed scheme: 0 when a command
 * succeeds, 2 when a provisioning, printing or verify result reports failure, and 1 for usage
 * errors and exceptions routed through Fail. Because failures also print JSON, a caller can always
 * parse stdout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using Microsoft.Win32;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using AlivePrintSpooler.Adapters;
using AlivePrintSpooler.Models;
using AlivePrintSpooler.WinSpool;
using AlivePrintSpooler.Printing;

internal static class Program
{
    static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static int Main(string[] args)
    {
        // The try block below only covers exceptions on this call path. This handler catches
        // others, such as exceptions thrown on other threads, prints them as JSON and exits with
        // 1.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception, so this falls back to its own ToString and
            // then to a fixed text.
            var err = (e.ExceptionObject as Exception)?.ToString() ?? e.ExceptionObject?.ToString() ?? "Unknown fatal error";
            Fail("fatal-unhandled", err);
            Environment.Exit(1);
        };

        try
        {
            if (args.Length == 0)
                return Fail("missing-command", "Missing command. Supported: discover | ensure-two-queues | queue-info | dump-driver-data");

            // Trimming and lowercasing mean " Discover" and "DISCOVER" pick the same handler.
            var cmd = args[0].Trim().ToLowerInvariant();
            // Handlers look options up by name, so options may appear in any order after the
            // command.
            var rest = args.Skip(1).ToArray();

            return cmd switch
            {
                "discover" => Discover(rest),
                "ensure-two-queues" => EnsureTwoQueues(rest),
                "print-exact" => PrintExact(rest),
                "queue-info" => QueueInfo(rest),
                "dump-driver-data" => DumpDriverData(rest),
                "verify-strips" => VerifyStrips(rest),
                _ => Fail("unknown-command", $"Unknown command '{cmd}'. Supported: discover | ensure-two-queues | print-exact | queue-info | dump-driver-data | verify-strips")
            };
        }
        catch (Exception ex)
        {
            // An exception that a handler lets escape still ends as a JSON error with exit code 1,
            // not a bare stack trace.
            return Fail("unhandled-exception", ex.ToString());
        }
    }

    // ----------------------------
    // Commands
    // ----------------------------
    static int Discover(string[] args)
    {
        // The command takes no options, and it returns 0 even when no candidates are found.
        var items = PrinterDiscovery.DiscoverCandidates();

        // Machine-readable JSON output on stdout.
        var json = JsonSerializer.Serialize(items, JsonOpts);
        Console.WriteLine(json);
        return 0;
    }

    static int EnsureTwoQueues(string[] args)
    {
        // The long form is checked first, so if both --source and -s are given, --source wins.
        var sourceName = ArgValue(args, "--source") ?? ArgValue(args, "-s");
        if (string.IsNullOrWhiteSpace(sourceName))
            return Fail("missing-arg", "Missing required --source \"PrinterName\"");

        // Only the presence of the flag counts; no value is read after it.
        var forceRecreate = ArgHas(args, "--recreate") || ArgHas(args, "-r");

        var result = QueueProvisioner.EnsureTwoQueues(
            sourceQueueName: sourceName,
            forceRecreate: forceRecreate
        );

        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
        // 2 separates a provisioning failure from the usage errors that return 1.
        return result.Success ? 0 : 2;
    }

    static int PrintExact(string[] args)
    {
        var queueName = ArgValue(args, "--queue") ?? ArgValue(args, "-q");
        var filePath = ArgValue(args, "--file") ?? ArgValue(args, "-f");
        var copiesText = ArgValue(args, "--copies") ?? ArgValue(args, "-c");

        var copies = 1;
        // A missing, non-numeric, zero or negative value keeps the default. For example, "3" gives
        // 3, while "-2" or "abc" give 1.
        if (int.TryParse(copiesText, out var c) && c > 0) copies = c;

        if (string.IsNullOrWhiteSpace(queueName))
            return Fail("missing-arg", "Missing required --queue \"PrinterQueueName\"");
        if (string.IsNullOrWhiteSpace(filePath))
            return Fail("missing-arg", "Missing required --file \"C:\\path\\to\\image.png\"");

        var result = ExactPrinter.PrintExact(queueName, filePath, copies);
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));

        return result.Success ? 0 : 2;
    }

    static int QueueInfo(string[] args)
    {
        var queueName = ArgValue(args, "--queue") ?? ArgValue(args, "-q");
        if (string.IsNullOrWhiteSpace(queueName))
            return Fail("missing-arg", "Missing required --queue \"PrinterName\"");

        // Gather raw spool facts
        var info = PrinterInfoReader.TryGetPrinterInfo(queueName);
        // Null means the queue could not be read, which is reported as printer-not-found with exit
        // code 1.
        if (info is null)
            return Fail("printer-not-found", $"Printer queue '{queueName}' not found");

        // Read Alive PrinterData markers
        var markers = PrinterDataReader.ReadAliveMarkers(queueName);

        // Output raw facts
        var payload = new
        {
            printerName = info.PrinterName,
            driverName = info.DriverName,
            portName = info.PortName,
            printProcessor = info.PrintProcessor,
            dataType = info.DataType,
            status = info.Status,
            attributes = info.Attributes,

            aliveManaged = markers.AliveManaged,
            aliveMode = markers.AliveMode,
            alivePhysicalKey = markers.AlivePhysicalKey,
            aliveSourceQueueName = markers.AliveSourceQueueName
        };

        // Spool facts and marker values go into one flat object, so a consumer reads both from the
        // same JSON line.
        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
        return 0;
    }
    
    static int DumpDriverData(string[] args)
    {
        var queueName = ArgValue(args, "--queue") ?? ArgValue(args, "-q");
        if (string.IsNullOrWhiteSpace(queueName))
            return Fail("missing-arg", "Missing required --queue \"PrinterName\"");

        // Returns 0 whatever the dump holds; no failure code comes from this path.
        var dump = PrinterDataReader.DumpPrinterDriverData(queueName);

        Console.WriteLine(JsonSerializer.Serialize(dump, JsonOpts));
        return 0;
    }

    static int VerifyStrips(string[] args)
    {
        var queueName = ArgValue(args, "--queue") ?? ArgValue(args, "-q");
        var driverName = ArgValue(args, "--driver") ?? ArgValue(args, "-d");

        if (string.IsNullOrWhiteSpace(queueName))
            return Fail("missing-arg", "Missing required --queue \"StripsQueueName\"");
        if (string.IsNullOrWhiteSpace(driverName))
            return Fail("missing-arg", "Missing required --driver \"DriverName\"");

        // The adapter is chosen from the --driver text the caller passes, not from the queue's own
        // driver.
        var adapter = QueueProvisioner.SelectAdapterByDriver(driverName);

        AdapterVerifyResult v;
        try
        {
            v = adapter.VerifyStrips(queueName);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception, so Details carries the root
            // message rather than a wrapper's.
            var baseEx = ex.GetBaseException();
            v = new AdapterVerifyResult
            {
                Success = false,
                Error = "verify-exception",
                Details = baseEx.Message
            };
        }

        // The settings hash is computed even when verification fails, and it is empty when neither
        // source could be read.
        var payload = new {
            success = v.Success,
            adapterId = adapter.AdapterId,
            error = v.Error,
            details = v.Details,
            settingsHash = ComputeSettingsHash(queueName)
        };
        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
        return v.Success ? 0 : 2;
    }

    /// <summary>
    /// Each readable source is hashed on its own and prefixed "dm:" or "upt:". The parts are joined
    /// with "|" in that fixed order and hashed again as lowercase hex. For example, if only the
    /// per-user DEVMODE exists, parts is ["dm:&lt;hex&gt;"] and the result is the SHA-256 of that
    /// one string. Unchanged settings therefore give the same hash, and a change in either source
    /// changes it.
    /// </summary>
    static string ComputeSettingsHash(string queueName)
    {
        var parts = new List<string>();

        // 1) Per-user DEVMODE bytes from HKCU\Printers\DevModePerUser, value named after the queue
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Printers\DevModePerUser", writable: false);
            // A missing value, or one that is not binary, gives null and is skipped.
            var raw = key?.GetValue(queueName) as byte[];
            if (raw != null && raw.Length > 0)
                parts.Add("dm:" + Convert.ToHexString(SHA256.HashData(raw)));
        }
        catch { /* ignore */ }

        // 2) Canonical user print ticket (deterministic-ish XML)
        try
        {
            using var server = new PrintServer();
            using var q = server.GetPrintQueue(queueName);
            using var ms = new MemoryStream();
            // The print ticket is serialized as XML into memory so that its bytes can be hashed.
            q.UserPrintTicket.SaveTo(ms);
            var xml = Encoding.UTF8.GetString(ms.ToArray());
            if (!string.IsNullOrWhiteSpace(xml))
                parts.Add("upt:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))));
        }
        catch { /* ignore */ }

        // An empty string marks that no source was readable, so it is never confused with a real
        // digest.
        if (parts.Count == 0) return "";

        var combined = string.Join("|", parts);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined))).ToLowerInvariant();
    }

    // ----------------------------
    // Small CLI helpers
    // ----------------------------
    static string? ArgValue(string[] args, string key)
    {
        // The first case-insensitive match wins. The next token is returned even if it is itself a
        // flag, so "--queue --file" yields "--file".
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
            {
                // A key given as the last token is treated the same as an absent key.
                if (i + 1 >= args.Length) return null;
                return args[i + 1];
            }
        }
        return null;
    }

    static bool ArgHas(string[] args, string key)
    {
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Writes the error as JSON and returns 1, which callers return directly as the exit code.
    /// </summary>
    static int Fail(string code, string message)
    {
        var payload = new
        {
            success = false,
            error = code,
            message = message
        };

        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
        return 1;
    }
}
