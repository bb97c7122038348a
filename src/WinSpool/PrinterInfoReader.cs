using System.Runtime.InteropServices;

namespace AlivePrintSpooler.WinSpool;

/// <summary>
/// Reads a queue's PRINTER_INFO_2 through GetPrinterW. Every method returns null when the queue
/// cannot be opened or read, instead of throwing.
/// </summary>
internal static class PrinterInfoReader
{
    internal sealed class PrinterInfo
    {
        public string PrinterName { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string PortName { get; set; } = "";
        public string PrintProcessor { get; set; } = "";
        public string DataType { get; set; } = "";
        public uint Status { get; set; }
        public uint Attributes { get; set; }
    }

    public static PrinterInfo? TryGetPrinterInfo(string queueName)
    {
        return TryRead(queueName, out var info, out _) ? info : null;
    }

    /// <summary>
    /// The facts a new queue is cloned from, with a copy of the queue's default DEVMODE (null when
    /// the queue has none).
    /// </summary>
    public static (string DriverName, string PortName, string PrintProcessor, string DataType, byte[]? DevModeBytes)? TryGetInfoAndDevMode(string queueName)
    {
        if (!TryRead(queueName, out var info, out var devModeBytes))
            return null;
        return (info.DriverName, info.PortName, info.PrintProcessor, info.DataType, devModeBytes);
    }

    /// <summary>
    /// Two-call pattern: the first GetPrinterW only reports the size. The strings and the DEVMODE
    /// live inside the buffer, so they are copied out before it is freed.
    /// </summary>
    private static bool TryRead(string queueName, out PrinterInfo info, out byte[]? devModeBytes)
    {
        info = new PrinterInfo();
        devModeBytes = null;

        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, IntPtr.Zero))
            return false;

        try
        {
            NativeMethods.GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out var needed);
            if (needed == 0) return false;

            var buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!NativeMethods.GetPrinterW(hPrinter, 2, buf, needed, out _))
                    return false;

                var pi2 = Marshal.PtrToStructure<NativeMethods.PRINTER_INFO_2>(buf);
                info = new PrinterInfo
                {
                    PrinterName = Marshal.PtrToStringUni(pi2.pPrinterName) ?? queueName,
                    DriverName = Marshal.PtrToStringUni(pi2.pDriverName) ?? "",
                    PortName = Marshal.PtrToStringUni(pi2.pPortName) ?? "",
                    PrintProcessor = Marshal.PtrToStringUni(pi2.pPrintProcessor) ?? "",
                    DataType = Marshal.PtrToStringUni(pi2.pDatatype) ?? "",
                    Status = pi2.Status,
                    Attributes = pi2.Attributes
                };
                devModeBytes = DevModeUtil.CopyDevModeBytes(pi2.pDevMode);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }
}
