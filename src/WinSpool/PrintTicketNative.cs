/*
 * ConvertPrintTicketToDevMode opens a conversion provider for the named printer, copies the
 * ticket's UTF-8 bytes into a memory stream and asks the provider for a DEVMODE. Only the DEVMODE
 * buffer outlives the call, so each successful result must later reach ReleaseMemory.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AlivePrintSpooler.WinSpool;

/// <summary>
/// PrintTicket to DEVMODE conversion through prntvpt.dll. The ticket is handed over as an IStream
/// made by shlwapi.dll's SHCreateMemStream.
/// </summary>
internal static class PrintTicketNative
{
    /// <summary>
    /// Chooses which stored DEVMODE the ticket's settings are laid over before conversion.
    /// </summary>
    public enum EDefaultDevmodeType
    {
        kUserDefaultDevmode = 0,
        kPrinterDefaultDevmode = 1
    }

    /// <summary>
    /// Limits which part of the ticket, page, document or job, is merged into the DEVMODE.
    /// </summary>
    public enum EPrintTicketScope
    {
        kPTPageScope,
        kPTDocumentScope,
        kPTJobScope
    }

    /// <summary>
    /// On success DevModePtr points to DevModeBytes bytes owned by prntvpt.dll, to be freed with
    /// ReleaseMemory.
    /// </summary>
    internal sealed class ConvertResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Stays zero whenever Success is false, so no buffer needs freeing then.
        /// </summary>
        public nint DevModePtr { get; set; }
        public uint DevModeBytes { get; set; }
        public string? Details { get; set; }
    }

    [DllImport("prntvpt.dll", CharSet = CharSet.Unicode)]
    private static extern int PTOpenProvider(string pszPrinterName, uint dwVersion, out nint phProvider);

    [DllImport("prntvpt.dll")]
    private static extern int PTConvertPrintTicketToDevMode(
        nint hProvider,
        nint pPrintTicket, // IStream*
        EDefaultDevmodeType baseDevmodeType,
        EPrintTicketScope scope,
        out uint pcbDevmode,
        out nint ppDevmode,
        out nint pbstrErrorMessage);

    [DllImport("prntvpt.dll")]
    private static extern int PTReleaseMemory(nint pBuffer);

    [DllImport("prntvpt.dll")]
    private static extern int PTCloseProvider(nint hProvider);

    [DllImport("shlwapi.dll")]
    private static extern nint SHCreateMemStream(byte[] pInit, uint cbInit);

    /// <summary>
    /// Never throws: a failure, a missing DLL included, comes back as Success = false with the
    /// reason in Details. The provider and the stream are released on every path.
    /// </summary>
    public static ConvertResult ConvertPrintTicketToDevMode(string printerName, string printTicketXml, EDefaultDevmodeType baseType, EPrintTicketScope scope)
    {
        nint provider = IntPtr.Zero;
        nint stream = IntPtr.Zero;
        try
        {
            // Version 1 is the schema version asked of the provider; any nonzero HRESULT counts as
            // failure here.
            var hr = PTOpenProvider(printerName, 1, out provider);
            if (hr != 0)
                return new ConvertResult { Success = false, Details = $"PTOpenProvider failed: 0x{hr:X8}" };

            // The bytes carry no byte-order mark, so the stream holds only the XML text.
            var ticketBytes = Encoding.UTF8.GetBytes(printTicketXml);
            stream = SHCreateMemStream(ticketBytes, (uint)ticketBytes.Length);
            if (stream == IntPtr.Zero)
                return new ConvertResult { Success = false, Details = "SHCreateMemStream failed" };

            // The error text comes back as a BSTR that this method must free itself.
            hr = PTConvertPrintTicketToDevMode(provider, stream, baseType, scope, out var cbDevMode, out var pDevMode, out var bstrError);
            if (hr != 0)
            {
                var message = bstrError != IntPtr.Zero ? Marshal.PtrToStringBSTR(bstrError) : null;
                if (bstrError != IntPtr.Zero) Marshal.FreeBSTR(bstrError);
                // With hr 0x80070005 and no message this reads "PTConvertPrintTicketToDevMode
                // failed: 0x80070005", the trailing space trimmed.
                return new ConvertResult { Success = false, Details = $"PTConvertPrintTicketToDevMode failed: 0x{hr:X8} {message}".Trim() };
            }

            return new ConvertResult { Success = true, DevModePtr = pDevMode, DevModeBytes = cbDevMode, Details = $"Converted ({cbDevMode} bytes)" };
        }
        catch (Exception ex)
        {
            // This also catches a missing DLL or entry point, reported by its innermost message.
            return new ConvertResult { Success = false, Details = ex.GetBaseException().Message };
        }
        finally
        {
            // Drops the stream's COM reference before the provider closes.
            if (stream != IntPtr.Zero) Marshal.Release(stream);
            if (provider != IntPtr.Zero) PTCloseProvider(provider);
        }
    }

    public static void ReleaseMemory(nint ptr)
    {
        // A zero pointer, as in a failed result, is ignored.
        if (ptr != IntPtr.Zero)
            PTReleaseMemory(ptr);
    }
}
