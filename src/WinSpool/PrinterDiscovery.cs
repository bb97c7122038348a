using System.Runtime.InteropServices;

namespace AlivePrintSpooler.WinSpool;

internal static class PrinterDiscovery
{
    internal sealed class PrinterCandidate
    {
        public string Name { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string PortName { get; set; } = "";
    }

    /// <summary>
    /// Lists the local queues and per-user connections a photo printer can be picked from. Queues
    /// carrying Alive markers are left out, since they are the ones this program made.
    /// </summary>
    public static List<PrinterCandidate> DiscoverCandidates()
    {
        const uint flags = NativeMethods.PRINTER_ENUM_LOCAL | NativeMethods.PRINTER_ENUM_CONNECTIONS;
        var candidates = new List<PrinterCandidate>();

        // The first call only reports the size; no printers at all gives 0 and an empty list.
        NativeMethods.EnumPrintersW(flags, null, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return candidates;

        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!NativeMethods.EnumPrintersW(flags, null, 2, buf, needed, out _, out var returned))
                throw new InvalidOperationException("EnumPrinters failed: " + NativeMethods.GetLastErrorMessage());

            var size = Marshal.SizeOf<NativeMethods.PRINTER_INFO_2>();
            for (var i = 0; i < returned; i++)
            {
                var pi2 = Marshal.PtrToStructure<NativeMethods.PRINTER_INFO_2>(buf + i * size);
                var name = Marshal.PtrToStringUni(pi2.pPrinterName) ?? "";
                if (PrinterDataReader.ReadAliveMarkers(name).AliveManaged)
                    continue;

                candidates.Add(new PrinterCandidate
                {
                    Name = name,
                    DriverName = Marshal.PtrToStringUni(pi2.pDriverName) ?? "",
                    PortName = Marshal.PtrToStringUni(pi2.pPortName) ?? ""
                });
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }

        return candidates;
    }
}
