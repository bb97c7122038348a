/*
 * P/Invoke declarations for winspool.drv printer functions, with the structures and constants they
 * take. Callers open a handle with OpenPrinterW or AddPrinterW, pass it to the info, data,
 * property and delete functions, and release it with ClosePrinter. Functions that fill a buffer
 * follow the two-call pattern: call once with a zero size to learn pcbNeeded, allocate that many
 * bytes, then call again. The bool-returning functions report errors through SetLastError, which
 * GetLastErrorMessage reads, while the printer-data functions return the Win32 code directly.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlivePrintSpooler.WinSpool;

internal static class NativeMethods
{
    // ------------------------------------------------------------
    // Enumerate printers
    // ------------------------------------------------------------
    public const uint PRINTER_ENUM_LOCAL = 0x00000002;
    /// <summary>
    /// These flags are ORed; LOCAL combined with CONNECTIONS lists local queues and the user's
    /// network connections.
    /// </summary>
    public const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

    /// <summary>
    /// A null Name targets the local machine. Level selects which PRINTER_INFO_n records are
    /// written into pPrinterEnum, and pcReturned gives how many.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool EnumPrintersW(
        uint Flags,
        string? Name,
        uint Level,
        nint pPrinterEnum,
        uint cbBuf,
        out uint pcbNeeded,
        out uint pcReturned);

    // ------------------------------------------------------------
    // Open/Close printer + read/write data
    // ------------------------------------------------------------
    public const uint PRINTER_ACCESS_USE = 0x00000008;
    /// <summary>
    /// Administer access is needed for SetPrinterW, SetPrinterDataExW and DeletePrinter; use access
    /// is enough for reading.
    /// </summary>
    public const uint PRINTER_ACCESS_ADMINISTER = 0x00000004;

    /// <summary>
    /// Pointer fields are nint, so zero passes a null datatype or DEVMODE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PRINTER_DEFAULTS
    {
        public nint pDatatype;
        public nint pDevMode;
        public uint DesiredAccess;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool OpenPrinterW(
        string pPrinterName,
        out nint phPrinter,
        ref PRINTER_DEFAULTS pDefault);

    /// <summary>
    /// This overload lets callers pass zero for pDefault and open with default access.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool OpenPrinterW(
        string pPrinterName,
        out nint phPrinter,
        nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(nint hPrinter);

    // PRINTER_INFO_2 is the classic “DEVMODE + names + status” record
    internal struct PRINTER_INFO_2
    {
        /// <summary>
        /// Fields must stay in native order. Each pointer refers into the buffer GetPrinterW
        /// filled, so strings must be read with Marshal.PtrToStringUni before that buffer is freed.
        /// </summary>
        public nint pServerName;
        public nint pPrinterName;
        public nint pShareName;
        public nint pPortName;
        public nint pDriverName;
        public nint pComment;
        public nint pLocation;
        public nint pDevMode; // DEVMODEW*
        public nint pSepFile;
        public nint pPrintProcessor;
        public nint pDatatype;
        public nint pParameters;
        public nint pSecurityDescriptor;
        /// <summary>
        /// Attributes holds PRINTER_ATTRIBUTE_* bit flags such as PRINTER_ATTRIBUTE_LOCAL, and
        /// Status holds printer status bits.
        /// </summary>
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// Level 2, 8 or 9 decides which of the structures here is written into pPrinter.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool GetPrinterW(
        nint hPrinter,
        uint Level,
        nint pPrinter,
        uint cbBuf,
        out uint pcbNeeded);

    // --- PRINTER_INFO_8 / 9: stored global / per-user default DEVMODE.
internal struct PRINTER_INFO_8
{
    /// <summary>
    /// The DEVMODE lives inside the caller's buffer, so copy it with DevModeUtil.CopyDevModeBytes
    /// before freeing that buffer.
    /// </summary>
    public nint pDevMode; // DEVMODEW*
}

internal struct PRINTER_INFO_9
{
    public nint pDevMode; // DEVMODEW*
}

/// <summary>
/// Takes the same level numbers, with pPrinter pointing at a filled structure of that level.
/// </summary>
[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
internal static extern bool SetPrinterW(
    nint hPrinter,
    uint Level,
    nint pPrinter,
    uint Command);

    public const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;

    /// <summary>
    /// Returns a printer handle, or zero on failure, and the handle must be closed with
    /// ClosePrinter.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint AddPrinterW(string? pName, uint Level, nint pPrinter);

    /// <summary>
    /// Needs a handle opened with administer access, and the handle must still be closed
    /// afterwards.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool DeletePrinter(nint hPrinter);

    // ------------------------------------------------------------
    // Printer custom data (registry under Printers\<name>\...)
    // ------------------------------------------------------------
    public const uint ERROR_FILE_NOT_FOUND = 2;
    /// <summary>
    /// Codes to compare with the DWORD the data functions return; ERROR_FILE_NOT_FOUND means the
    /// key or value does not exist.
    /// </summary>
    public const uint ERROR_INVALID_PRINTER_NAME = 1801;
    public const uint ERROR_INVALID_NAME = 123;

    /// <summary>
    /// Registry type codes reported in pType and dwType and passed as Type when writing; they
    /// decide how pData bytes are decoded, with REG_SZ being UTF-16 text with a terminator.
    /// </summary>
    public const uint REG_SZ = 1;
    public const uint REG_EXPAND_SZ = 2;
    public const uint REG_BINARY = 3;
    public const uint REG_DWORD = 4;
    public const uint REG_MULTI_SZ = 7;
    public const uint REG_QWORD = 11;

    // GetPrinterDataExW returns Win32 error codes in DWORD.
    // ERROR_SUCCESS == 0
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetPrinterDataExW(
        nint hPrinter,
        string pKeyName,
        string pValueName,
        out uint pType,
        byte[]? pData,
        uint nSize,
        out uint pcbNeeded);

    // SetPrinterDataExW returns Win32 error code in DWORD.
    // ERROR_SUCCESS == 0
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint SetPrinterDataExW(
        nint hPrinter,
        string pKeyName,
        string pValueName,
        uint Type,
        byte[] pData,
        uint cbData);

    /// <summary>
    /// cbValueName counts bytes including the terminating null, and both pointers refer into the
    /// same buffer passed to EnumPrinterDataExW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PRINTER_ENUM_VALUES
    {
        public nint pValueName; // LPWSTR
        public uint cbValueName;
        public uint dwType;
        public nint pData;
        public uint cbData;
    }

    // EnumPrinterDataExW returns Win32 error code in DWORD; the buffer holds the PRINTER_ENUM_VALUES
    // array followed by the names and data it points to.
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint EnumPrinterDataExW(
        nint hPrinter,
        string pKeyName,
        nint pEnumValues,
        uint cbEnumValues,
        out uint pcbEnumValues,
        out uint pnEnumValues);

    // ------------------------------------------------------------
    // Printer properties (DEVMODE negotiation)
    // ------------------------------------------------------------
    public const int DM_OUT_BUFFER = 2;
    /// <summary>
    /// ORed together they make DocumentPropertiesW merge an input DEVMODE and write the validated
    /// result to the output buffer.
    /// </summary>
    public const int DM_IN_BUFFER = 8;

    /// <summary>
    /// With fMode 0 the function returns the DEVMODE size to allocate, and a negative value signals
    /// failure.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int DocumentPropertiesW(
        nint hwnd,
        nint hPrinter,
        string pDeviceName,
        nint pDevModeOutput,
        nint pDevModeInput,
        int fMode);

    // DeviceCapabilities (winspool) to query driver capabilities
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int DeviceCapabilitiesW(
        string pDevice,
        string pPort,
        int fwCapability,
        nint pOutput,
        nint pDevMode);

    // ------------------------------------------------------------
    // Error message helper
    // ------------------------------------------------------------
    internal static string GetLastErrorMessage(string? context = null)
    {
        // Must run right after the failing call, because any later P/Invoke declared with
        // SetLastError overwrites the stored code.
        var code = Marshal.GetLastWin32Error();
        var msg = new Win32Exception(code).Message;
        // With context "OpenPrinter" and ERROR_INVALID_PRINTER_NAME this gives "OpenPrinter: 1801:
        // " followed by the system text for that code.
        return context is null ? $"{code}: {msg}" : $"{context}: {code}: {msg}";
    }
}
