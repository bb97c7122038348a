/*
 * Reads and writes per-queue printer data through the spooler's GetPrinterDataExW,
 * SetPrinterDataExW and EnumPrinterDataExW. Every public call opens its own handle and closes it
 * in a finally block. The public methods either handle the markers that tag a queue as managed, or
 * read, copy, dump, write or search the driver's settings. All raw access goes through GetData,
 * SetData and EnumData, which return (type, bytes) pairs. ToText, ToBool, TypeName and Decode then
 * turn those pairs into text, flags or display values. Reads open with PRINTER_ACCESS_USE and
 * writes with PRINTER_ACCESS_ADMINISTER.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AlivePrintSpooler.Models;

namespace AlivePrintSpooler.WinSpool;

/// <summary>
/// Printer data through Get/Set/EnumPrinterDataExW: the Alive markers under a key of their own,
/// and the driver's settings under PrinterDriverData.
/// </summary>
internal static class PrinterDataReader
{
    /// <summary>
    /// Each native call takes one of these keys as its key path. CopyPrinterDriverData and
    /// DumpPrinterDriverData only ever use DriverDataKey, so they never see the markers.
    /// </summary>
    private const string AliveKey = "AliveSpooler";
    private const string DriverDataKey = "PrinterDriverData";
    /// <summary>
    /// These Win32 calls return the error code itself rather than a BOOL. Zero is success, and any
    /// other value is the code that Win32Exception turns into a message.
    /// </summary>
    private const uint ERROR_SUCCESS = 0;

    /// <summary>
    /// Outcome of WritePrinterDriverData, which catches failures instead of throwing. Error is
    /// filled only when Success is false.
    /// </summary>
    internal sealed class WriteResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    internal sealed class PrinterDriverDataDump
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string QueueName { get; set; } = "";
        public List<PrinterDataValue> Values { get; } = new();
    }

    /// <summary>
    /// Type holds the label from TypeName. Value holds what Decode gives: a string, a string array,
    /// a uint, a ulong or an upper-case hex string.
    /// </summary>
    internal sealed class PrinterDataValue
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public object? Value { get; set; }
    }

    // ----------------------------
    // Alive markers
    // ----------------------------

    /// <summary>
    /// Never null and never throws: a queue that cannot be opened, or has no markers, gives the
    /// empty markers (AliveManaged false).
    /// </summary>
    public static AliveMarkers ReadAliveMarkers(string queueName)
    {
        var markers = new AliveMarkers();
        if (!TryOpen(queueName, NativeMethods.PRINTER_ACCESS_USE, out var hPrinter))
            return markers;

        try
        {
            // Only a flag that reads as true counts: a missing, unreadable or false value leaves
            // AliveManaged false. A missing or non-string text value becomes an empty string
            // through ToText.
            markers.AliveManaged = ToBool(GetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveManaged))) == true;
            markers.AlivePhysicalKey = ToText(GetData(hPrinter, AliveKey, nameof(AliveMarkers.AlivePhysicalKey)));
            markers.AliveMode = ToText(GetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveMode)));
            markers.AliveSourceQueueName = ToText(GetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveSourceQueueName)));
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }

        return markers;
    }

    /// <summary>
    /// Throws InvalidOperationException when the queue cannot be opened or a value is refused.
    /// </summary>
    public static void WriteAliveMarkers(string queueName, string alivePhysicalKey, string mode, string sourceQueueName)
    {
        // Setting printer data needs administer access. Unlike the read path, this lets Open
        // throw.
        var hPrinter = Open(queueName, NativeMethods.PRINTER_ACCESS_ADMINISTER);
        try
        {
            // The flag is a REG_DWORD of 1, which ToBool reads back as true. The four writes are
            // separate, so values written before a refused one stay in place.
            SetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveManaged), NativeMethods.REG_DWORD, BitConverter.GetBytes(1u));
            SetData(hPrinter, AliveKey, nameof(AliveMarkers.AlivePhysicalKey), NativeMethods.REG_SZ, ToRegSz(alivePhysicalKey));
            SetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveMode), NativeMethods.REG_SZ, ToRegSz(mode));
            SetData(hPrinter, AliveKey, nameof(AliveMarkers.AliveSourceQueueName), NativeMethods.REG_SZ, ToRegSz(sourceQueueName));
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 over driver, port and source queue, each trimmed and upper-cased, so
    /// the key is stable across runs and ignores case.
    /// </summary>
    public static string ComputeAlivePhysicalKey(string driverName, string portName, string sourceQueueName)
    {
        // Example: (" Laser Drv ", "usb001", "Booth") becomes "LASER DRV|USB001|BOOTH" before
        // hashing. A null part counts as an empty string, and the result is always 64 hex
        // characters.
        var text = string.Join("|", new[] { driverName, portName, sourceQueueName }.Select(s => (s ?? "").Trim().ToUpperInvariant()));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    // ----------------------------
    // PrinterDriverData
    // ----------------------------

    /// <summary>
    /// Copies the named values (all values when valueNames is null) from the source queue's
    /// PrinterDriverData to the target's. Names the source lacks are skipped; failures throw.
    /// </summary>
    public static void CopyPrinterDriverData(string sourceQueueName, string targetQueueName, IEnumerable<string>? valueNames)
    {
        List<(string Name, uint Type, byte[] Data)> values;
        // The source is read completely and its handle closed before the target is opened, so the
        // two handles are never held at once.
        var hSource = Open(sourceQueueName, NativeMethods.PRINTER_ACCESS_USE);
        try
        {
            // With no names, every value under the key is taken with its own type. With names,
            // each value is looked up alone, and names GetData returns null for (missing or
            // unreadable) are dropped. The source's type and bytes are kept either way.
            values = valueNames == null
                ? EnumData(hSource, DriverDataKey)
                : valueNames
                    .Select(n => (Name: n, Value: GetData(hSource, DriverDataKey, n)))
                    .Where(x => x.Value != null)
                    .Select(x => (x.Name, x.Value!.Value.Type, x.Value!.Value.Data))
                    .ToList();
        }
        finally
        {
            NativeMethods.ClosePrinter(hSource);
        }

        // Returning before the target is opened means a target that cannot be opened raises no
        // error when there is nothing to copy.
        if (values.Count == 0) return;

        var hTarget = Open(targetQueueName, NativeMethods.PRINTER_ACCESS_ADMINISTER);
        try
        {
            // Values are written in order; the first refused one throws, and those already written
            // stay on the target.
            foreach (var v in values)
                SetData(hTarget, DriverDataKey, v.Name, v.Type, v.Data);
        }
        finally
        {
            NativeMethods.ClosePrinter(hTarget);
        }
    }

    /// <summary>
    /// Every PrinterDriverData value with its type decoded. Failures are reported in the dump
    /// itself rather than thrown.
    /// </summary>
    public static PrinterDriverDataDump DumpPrinterDriverData(string queueName)
    {
        var dump = new PrinterDriverDataDump { QueueName = queueName };
        try
        {
            // Open sits inside the outer try, so a queue that cannot be opened ends as Success
            // false with the message, just like an enumeration failure.
            var hPrinter = Open(queueName, NativeMethods.PRINTER_ACCESS_USE);
            try
            {
                foreach (var (name, type, data) in EnumData(hPrinter, DriverDataKey))
                    dump.Values.Add(new PrinterDataValue { Name = name, Type = TypeName(type), Value = Decode(type, data) });
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
            dump.Success = true;
        }
        catch (Exception ex)
        {
            dump.Success = false;
            dump.Error = ex.Message;
        }
        return dump;
    }

    /// <summary>
    /// The first PrinterDriverData value whose name speaks of a 2-inch cut ("2inch", "2-Inch",
    /// "TwoInch", ignoring case, spaces, dashes and underscores), or null.
    /// </summary>
    public static string? FindDnpTwoInchCutValueName(string queueName)
    {
        // A queue that cannot be opened gives null, the same as when no name matches.
        if (!TryOpen(queueName, NativeMethods.PRINTER_ACCESS_USE, out var hPrinter))
            return null;

        try
        {
            return EnumData(hPrinter, DriverDataKey)
                .Select(v => v.Name)
                .FirstOrDefault(n =>
                {
                    // Spaces, dashes and underscores are dropped before lowering. So "2-Inch_Cut"
                    // folds to "2inchcut" and "Two Inch" to "twoinch", and both match. The first
                    // match in enumeration order wins.
                    var folded = new string(n.Where(ch => ch != ' ' && ch != '-' && ch != '_').ToArray()).ToLowerInvariant();
                    return folded.Contains("2inch") || folded.Contains("twoinch");
                });
        }
        catch
        {
            // An enumeration failure is swallowed as null; the finally block still closes the
            // handle.
            return null;
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Stores the flag as a REG_DWORD of 1 or 0.
    /// </summary>
    public static WriteResult WritePrinterDriverData(string queueName, string valueName, bool enabled)
    {
        try
        {
            var hPrinter = Open(queueName, NativeMethods.PRINTER_ACCESS_ADMINISTER);
            try
            {
                // The value is rewritten as a REG_DWORD whatever type it had before. ToBool and
                // ReadPrinterDriverDataDword both read it back.
                SetData(hPrinter, DriverDataKey, valueName, NativeMethods.REG_DWORD, BitConverter.GetBytes(enabled ? 1u : 0u));
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
            return new WriteResult { Success = true };
        }
        catch (Exception ex)
        {
            return new WriteResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Null when the value is missing or its data cannot be read as a flag.
    /// </summary>
    public static bool? ReadPrinterDriverDataAsBool(string queueName, string valueName)
    {
        // ToBool accepts more than DWORDs. A QWORD, non-empty binary data, or REG_SZ text such as
        // "true" or "1" also counts.
        return ToBool(ReadDriverData(queueName, valueName));
    }

    public static uint? ReadPrinterDriverDataDword(string queueName, string valueName)
    {
        var v = ReadDriverData(queueName, valueName);
        // Only a REG_DWORD of at least four bytes counts. A QWORD or a numeric string gives null
        // here, although ToBool would read it. Bytes past the fourth are ignored.
        if (v is not { Type: NativeMethods.REG_DWORD } || v.Value.Data.Length < 4) return null;
        return BitConverter.ToUInt32(v.Value.Data, 0);
    }

    /// <summary>
    /// The raw data of the value, whatever its type.
    /// </summary>
    public static byte[]? ReadPrinterDriverDataBinary(string queueName, string valueName)
    {
        // Data is returned as stored, so a REG_SZ comes back as UTF-16 bytes including its
        // terminator.
        return ReadDriverData(queueName, valueName)?.Data;
    }

    // ----------------------------
    // Native helpers
    // ----------------------------

    private static (uint Type, byte[] Data)? ReadDriverData(string queueName, string valueName)
    {
        // Both a queue that cannot be opened and a missing value come back as null.
        if (!TryOpen(queueName, NativeMethods.PRINTER_ACCESS_USE, out var hPrinter))
            return null;

        try
        {
            return GetData(hPrinter, DriverDataKey, valueName);
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    private static bool TryOpen(string queueName, uint access, out nint hPrinter)
    {
        // Null datatype and devmode pointers leave those to the queue; only the access right is
        // requested.
        var defaults = new NativeMethods.PRINTER_DEFAULTS
        {
            DesiredAccess = access,
            pDatatype = IntPtr.Zero,
            pDevMode = IntPtr.Zero
        };
        // On failure the handle is never used, because every caller closes it only after a true
        // result.
        return NativeMethods.OpenPrinterW(queueName, out hPrinter, ref defaults);
    }

    private static nint Open(string queueName, uint access)
    {
        if (!TryOpen(queueName, access, out var hPrinter))
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
        return hPrinter;
    }

    /// <summary>
    /// Null when the value is missing or cannot be read. The first call only asks for the size.
    /// </summary>
    private static (uint Type, byte[] Data)? GetData(nint hPrinter, string key, string valueName)
    {
        // The first call passes no buffer, to learn the size in needed. A missing value fails with
        // needed zero and becomes null. A failure that still reports a size, the usual answer to
        // an empty buffer, goes on to the second call.
        var rc = NativeMethods.GetPrinterDataExW(hPrinter, key, valueName, out _, null, 0, out var needed);
        if (rc != ERROR_SUCCESS && needed == 0) return null;

        var data = new byte[needed];
        // The type is taken only from this call. Any failure here gives null, so GetData never
        // throws for a bad value.
        rc = NativeMethods.GetPrinterDataExW(hPrinter, key, valueName, out var type, data, needed, out _);
        return rc == ERROR_SUCCESS ? (type, data) : null;
    }

    private static void SetData(nint hPrinter, string key, string valueName, uint type, byte[] data)
    {
        // The length is the byte count as given. A REG_SZ must therefore already carry its
        // terminator, which ToRegSz adds.
        var rc = NativeMethods.SetPrinterDataExW(hPrinter, key, valueName, type, data, (uint)data.Length);
        if (rc != ERROR_SUCCESS)
            throw new InvalidOperationException($"SetPrinterDataEx({key}\\{valueName}) failed: {rc}: {new Win32Exception((int)rc).Message}");
    }

    /// <summary>
    /// A key that does not exist gives an empty list; any other failure throws.
    /// </summary>
    private static List<(string Name, uint Type, byte[] Data)> EnumData(nint hPrinter, string key)
    {
        var values = new List<(string Name, uint Type, byte[] Data)>();

        // The first call sizes the buffer. ERROR_FILE_NOT_FOUND means the key is absent, and
        // success with zero bytes means it is empty; both give an empty list. Any other result
        // goes on to allocate.
        var rc = NativeMethods.EnumPrinterDataExW(hPrinter, key, IntPtr.Zero, 0, out var needed, out _);
        if (rc == NativeMethods.ERROR_FILE_NOT_FOUND || (rc == ERROR_SUCCESS && needed == 0))
            return values;

        // The buffer holds the PRINTER_ENUM_VALUES array together with the names and data its
        // entries point into.
        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            rc = NativeMethods.EnumPrinterDataExW(hPrinter, key, buf, needed, out _, out var count);
            if (rc != ERROR_SUCCESS)
                throw new InvalidOperationException($"EnumPrinterDataEx({key}) failed: {rc}: {new Win32Exception((int)rc).Message}");

            var size = Marshal.SizeOf<NativeMethods.PRINTER_ENUM_VALUES>();
            for (var i = 0; i < count; i++)
            {
                // Entries sit back to back: with count 3 and structure size s, they are at buf,
                // buf + s and buf + 2s.
                var v = Marshal.PtrToStructure<NativeMethods.PRINTER_ENUM_VALUES>(buf + i * size);
                var data = new byte[v.cbData];
                // Name and data are copied out here because pValueName and pData point inside buf,
                // which FreeHGlobal releases. A null name becomes an empty string.
                if (v.cbData > 0) Marshal.Copy(v.pData, data, 0, data.Length);
                values.Add((Marshal.PtrToStringUni(v.pValueName) ?? "", v.dwType, data));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }

        return values;
    }

    // ----------------------------
    // REG_* data
    // ----------------------------

    private static byte[] ToRegSz(string text) => Encoding.Unicode.GetBytes((text ?? "") + "\0");

    private static string ToText((uint Type, byte[] Data)? value)
    {
        // Only string types are read, as UTF-16 with trailing nulls trimmed. Any other type, or no
        // value, gives an empty string rather than null.
        return value is { } v && (v.Type == NativeMethods.REG_SZ || v.Type == NativeMethods.REG_EXPAND_SZ)
            ? Encoding.Unicode.GetString(v.Data).TrimEnd('\0')
            : "";
    }

    private static bool? ToBool((uint Type, byte[] Data)? value)
    {
        // A missing value gives null rather than false, so callers can tell absent from off.
        if (value is not { } v) return null;
        switch (v.Type)
        {
            // A case whose length guard fails falls to default. So a two-byte REG_DWORD or an
            // empty REG_BINARY gives null, and binary data counts as true when any byte is
            // non-zero.
            case NativeMethods.REG_DWORD when v.Data.Length >= 4:
                return BitConverter.ToUInt32(v.Data, 0) != 0;
            case NativeMethods.REG_QWORD when v.Data.Length >= 8:
                return BitConverter.ToUInt64(v.Data, 0) != 0;
            case NativeMethods.REG_BINARY when v.Data.Length > 0:
                return v.Data.Any(b => b != 0);
            // Text is trimmed, then tried as a bool, then as an integer: " True " gives true, "0"
            // false and "yes" null. REG_EXPAND_SZ is not read here and gives null.
            case NativeMethods.REG_SZ:
                var text = ToText(v).Trim();
                if (bool.TryParse(text, out var flag)) return flag;
                if (long.TryParse(text, out var number)) return number != 0;
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Any type number without a name comes back as "type-" followed by the number.
    /// </summary>
    private static string TypeName(uint type) => type switch
    {
        NativeMethods.REG_SZ => "REG_SZ",
        NativeMethods.REG_EXPAND_SZ => "REG_EXPAND_SZ",
        NativeMethods.REG_BINARY => "REG_BINARY",
        NativeMethods.REG_DWORD => "REG_DWORD",
        NativeMethods.REG_MULTI_SZ => "REG_MULTI_SZ",
        NativeMethods.REG_QWORD => "REG_QWORD",
        _ => $"type-{type}"
    };

    /// <summary>
    /// Strings as text, REG_MULTI_SZ as a list, numbers as numbers, anything else as hex.
    /// </summary>
    private static object? Decode(uint type, byte[] data) => type switch
    {
        NativeMethods.REG_SZ or NativeMethods.REG_EXPAND_SZ => Encoding.Unicode.GetString(data).TrimEnd('\0'),
        NativeMethods.REG_MULTI_SZ => Encoding.Unicode.GetString(data).Split('\0', StringSplitOptions.RemoveEmptyEntries),
        NativeMethods.REG_DWORD when data.Length >= 4 => BitConverter.ToUInt32(data, 0),
        NativeMethods.REG_QWORD when data.Length >= 8 => BitConverter.ToUInt64(data, 0),
        _ => Convert.ToHexString(data)
    };
}
