/*
 * Prints one image file to a named Windows print queue through System.Drawing printing, carrying
 * over the settings stored for that queue. PrintExact checks its inputs and reads cutter options
 * from the queue's PrintTickets for diagnostics. It then applies a DEVMODE taken from the current
 * user's DevModePerUser registry value, or converted from the queue's user or default PrintTicket,
 * or else leaves the PrinterSettings defaults in place. The image is drawn scaled into the
 * printable area of a single page. Failures are recorded in a PrintExactResult with an error code
 * instead of being thrown, and ApplyDevModeBytes is the shared step that moves raw DEVMODE bytes
 * into PrinterSettings.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;
using AlivePrintSpooler.WinSpool;

namespace AlivePrintSpooler.Printing;

internal static class ExactPrinter
{
    /// <summary>
    /// These combine to 0x0042 when a replacement DEVMODE block is allocated: a movable block whose
    /// bytes start as zero.
    /// </summary>
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;

    /// <summary>
    /// Only ApplyDevModeBytes uses these kernel32 global-memory functions, to size, fill and free
    /// the DEVMODE handle exchanged with PrinterSettings.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint GlobalSize(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// Runs the whole job synchronously and reports how it went. A copy count below 1 is raised to
    /// 1, so 0 or -3 becomes 1, and the stored value is clamped again later to fit
    /// PrinterSettings.Copies.
    /// </summary>
    public static PrintExactResult PrintExact(string queueName, string filePath, int copies)
    {
        var result = new PrintExactResult
        {
            Success = false,
            QueueName = queueName,
            Copies = Math.Max(1, copies)
        };

        // The queue is checked before the file, so a call missing both gets missing-queue.
        if (string.IsNullOrWhiteSpace(queueName))
        {
            result.ErrorCode = "missing-queue";
            result.ErrorMessage = "Missing --queue";
            return result;
        }

        // The message quotes the path as given, which may be empty or whitespace.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            result.ErrorCode = "missing-file";
            result.ErrorMessage = $"File not found: '{filePath}'";
            return result;
        }

        // Read PrintTicket XML and parse cutter option for diagnostics
        try
        {
            // This first lookup only fills DefaultCutterOption and UserCutterOption. If the queue
            // cannot be opened, both stay null and the job continues to the DEVMODE steps.
            using var server = new PrintServer();
            using var queue = server.GetPrintQueue(queueName);

            string? defaultXml = PrintTicketToXmlSafe(queue.DefaultPrintTicket);
            string? userXml = PrintTicketToXmlSafe(queue.UserPrintTicket);

            result.DefaultCutterOption = TryExtractCutterOption(defaultXml);
            result.UserCutterOption = TryExtractCutterOption(userXml);
        }
        catch (Exception)
        {
        }

        // Read DevModePerUser raw bytes from registry
        byte[]? devModeBytes = TryReadDevModePerUser(queueName);

        // Configure BOTH on PrintDocument (PrinterSettings + DefaultPageSettings)
        try
        {
            // StandardPrintController sends pages to the printer without the status dialog that
            // the default controller shows.
            using var printDoc = new PrintDocument();
            printDoc.PrintController = new StandardPrintController();
            printDoc.PrinterSettings.PrinterName = queueName;

            // This is read back from PrinterSettings after the assignment, so the result records
            // the name the settings object holds.
            result.ResolvedPrinterName = printDoc.PrinterSettings.PrinterName;

            // The check happens before any DEVMODE work, so an unknown queue returns with
            // TicketUsed still empty and DevModeBytes 0.
            if (!printDoc.PrinterSettings.IsValid)
            {
                result.ErrorCode = "printer-invalid";
                result.ErrorMessage = $"Printer '{queueName}' is not valid or not available";
                return result;
            }

            // Try applying DevModePerUser raw bytes
            bool appliedDevMode = false;
            // Repeats the 128-byte floor of TryReadDevModePerUser. The result fields are set only
            // after ApplyDevModeBytes returns, so a throw leaves them untouched and falls through
            // to the PrintTicket path.
            if (devModeBytes is not null && devModeBytes.Length >= 128)
            {
                try
                {
                    ApplyDevModeBytes(printDoc, devModeBytes);
                    result.TicketUsed = "devmode-per-user";
                    result.DevModeSource = "registry";
                    result.DevModeBytes = devModeBytes.Length;
                    appliedDevMode = true;
                    Console.Error.WriteLine($"[ExactPrinter] Applied DevModePerUser from registry ({devModeBytes.Length} bytes) for '{queueName}'");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[ExactPrinter] DevModePerUser apply failed for '{queueName}': {ex.Message}");
                }
            }

            // If DevModePerUser registry key is missing or its bytes could not be applied,
            // convert the queue's PrintTicket (UserPrintTicket first, DefaultPrintTicket
            // as backup) to a real DEVMODE via prntvpt's PTConvertPrintTicketToDevMode and
            // apply it via PrinterSettings.SetHdevmode.
            // Without this, the print pipeline silently runs on PrinterSettings defaults.
            if (!appliedDevMode)
            {
                // ticketXml stays null if the queue cannot be opened, which skips conversion
                // entirely.
                string? ticketXml = null;
                try
                {
                    using var server = new PrintServer();
                    using var queue = server.GetPrintQueue(queueName);

                    string? userXml = PrintTicketToXmlSafe(queue.UserPrintTicket);
                    string? defaultXml = PrintTicketToXmlSafe(queue.DefaultPrintTicket);

                    ticketXml = !string.IsNullOrWhiteSpace(userXml) ? userXml : defaultXml;
                    // Set before conversion is attempted. If conversion or apply fails,
                    // printer-settings replaces it below; if the queue lookup throws, it stays
                    // empty until then.
                    result.TicketUsed = !string.IsNullOrWhiteSpace(userXml) ? "user" : "default";
                }
                catch (Exception)
                {
                }

                if (!string.IsNullOrWhiteSpace(ticketXml))
                {
                    // Called outside a local try, so an exception thrown here ends the job through
                    // the outer catch as print-failed.
                    var convert = PrintTicketNative.ConvertPrintTicketToDevMode(
                        queueName,
                        ticketXml,
                        PrintTicketNative.EDefaultDevmodeType.kUserDefaultDevmode,
                        PrintTicketNative.EPrintTicketScope.kPTJobScope);

                    if (convert.Success)
                    {
                        try
                        {
                            // The native buffer is first copied into a managed array, because the
                            // finally below releases it whatever ApplyDevModeBytes does.
                            byte[] nativeBytes = new byte[(int)convert.DevModeBytes];
                            Marshal.Copy(convert.DevModePtr, nativeBytes, 0, (int)convert.DevModeBytes);

                            ApplyDevModeBytes(printDoc, nativeBytes);

                            result.DevModeSource = "print-ticket";
                            result.DevModeBytes = (int)convert.DevModeBytes;
                            appliedDevMode = true;
                            Console.Error.WriteLine($"[ExactPrinter] Applied PrintTicket DEVMODE ({convert.DevModeBytes} bytes) for '{queueName}'");
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine($"[ExactPrinter] PrintTicket DEVMODE apply failed: {ex.Message}");
                        }
                        finally
                        {
                            try
                            {
                                // Release errors are swallowed so they cannot replace an apply
                                // error or mark the job as failed.
                                PrintTicketNative.ReleaseMemory(convert.DevModePtr);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine($"[ExactPrinter] PrintTicket→DEVMODE conversion failed: {convert.Details}");
                    }
                }
            }

            // Reached when the registry bytes were missing or rejected and no PrintTicket could be
            // converted and applied.
            if (!appliedDevMode)
            {
                result.TicketUsed = "printer-settings";
                result.DevModeSource = "printer-settings";
                Console.Error.WriteLine($"[ExactPrinter] Using PrinterSettings defaults for '{queueName}' (no DevModePerUser or PrintTicket available)");
            }

            // PrinterSettings.Copies is a short, so the count is clamped to 32767 before the cast
            // to avoid wraparound. It is set after the DEVMODE, whose own copy count SetHdevmode
            // takes over.
            printDoc.PrinterSettings.Copies = (short)Math.Clamp(result.Copies, 1, short.MaxValue);

            // Diagnostic: check what cutter option ended up being applied (after DEVMODE set)
            if (appliedDevMode)
            {
                // Reads the queue's UserPrintTicket again, so this reports the option stored on
                // the queue, not one parsed from the DEVMODE now held by printDoc. It stays null
                // when no DEVMODE was applied.
                try
                {
                    using var server = new PrintServer();
                    using var queue = server.GetPrintQueue(queueName);
                    string? userXml = PrintTicketToXmlSafe(queue.UserPrintTicket);
                    result.AppliedCutterOption = TryExtractCutterOption(userXml);
                }
                catch (Exception)
                {
                }
            }

            // Use the printer's default page settings for the document
            printDoc.DefaultPageSettings = printDoc.PrinterSettings.DefaultPageSettings;
            // With OriginAtMargins false, the Graphics origin sits at the top-left corner of the
            // printable area rather than at the margins, so the zero margins below do not shift
            // drawing.
            printDoc.OriginAtMargins = false;

            // Clear all margins to let driver handle printable area natively
            printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // Debug: log what paper size PrinterSettings resolved from the DEVMODE
            try
            {
                // PaperSize is in hundredths of an inch, so 400x600 means a 4 x 6 inch page. A
                // failure here only loses the log line.
                var ps = printDoc.DefaultPageSettings.PaperSize;
                Console.Error.WriteLine($"[ExactPrinter] Effective paper: '{ps.PaperName}' ({ps.Width}x{ps.Height} hundredths-of-inch)");
            }
            catch {}

            // Prepare image; load lazily in PrintPage
            Image? image = null;

            // Only one page is ever produced, because HasMorePages is forced false in the finally.
            // The image variable is captured both by this handler and by EndPrint, which disposes
            // it, so it loads once per Print call.
            printDoc.PrintPage += (_, e) =>
            {
                try
                {
                    // Lazy-load image on first page
                    image ??= Image.FromFile(filePath);

                    var g = e.Graphics;

                    // When either value is null, the handler returns without drawing and the page
                    // ends empty.
                    if (g is null || image is null)
                    {
                        Console.Error.WriteLine($"[ExactPrinter] WARNING: Graphics={g is not null}, Image={image is not null}");
                        return;
                    }

                    // CRITICAL: e.Graphics.VisibleClipBounds respects the driver's
                    // printable area.
                    // Fallback to PrintableArea conversion if clip bounds are unavailable.

                    // Reset unit and scale per page
                    g.PageUnit = GraphicsUnit.Pixel; // 1 pixel = 1 printer device unit
                    // With Pixel units and a scale of 1, clip bounds and coordinates are device
                    // pixels, so a 203 dpi printer gives 812 units across a 4-inch printable
                    // width.
                    g.PageScale = 1f;

                    System.Drawing.RectangleF clip = g.VisibleClipBounds;
                    float dpiX = g.DpiX;
                    float dpiY = g.DpiY;

                    Console.Error.WriteLine(
                        $"[ExactPrinter] Image={image.Width}x{image.Height}px " +
                        $"DPI={dpiX}x{dpiY} " +
                        $"ClipBounds=({clip.X},{clip.Y},{clip.Width},{clip.Height}) " +
                        $"PageBounds=({e.PageBounds.X},{e.PageBounds.Y},{e.PageBounds.Width},{e.PageBounds.Height})");

                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    // A clip of 1 unit or less in either dimension counts as unavailable.
                    // DrawImage stretches the image over the whole rectangle without keeping its
                    // aspect ratio; an 800x1200 image in an 812x1218 clip scales by about 1.015 in
                    // both directions.
                    if (clip.Width > 1 && clip.Height > 1)
                    {
                        // ✅ Draw into the driver's visible clip rectangle (PrintableArea-equivalent)
                        // Unit is Pixel, so use clip bounds as-is
                        g.DrawImage(image, clip);
                    }
                    else if (dpiX > 0 && dpiY > 0)
                    {
                        // Fallback: compute physical area from PrintableArea and draw in device pixels.
                        RectangleF target = e.PageSettings.PrintableArea;

                        // PrintableArea is in hundredths of an inch, so each value is multiplied
                        // by dots per inch and divided by 100. At 203 dpi, an X of 12 gives 24.36
                        // pixels and a width of 400 gives 812.
                        float tx = target.X * dpiX / 100f;
                        float ty = target.Y * dpiY / 100f;
                        float tw = target.Width * dpiX / 100f;
                        float th = target.Height * dpiY / 100f;

                        Console.Error.WriteLine($"[ExactPrinter] Fallback→PrintableArea pixels: ({tx},{ty},{tw},{th})");
                        g.DrawImage(image, tx, ty, tw, th);
                    }
                    else
                    {
                        Console.Error.WriteLine($"[ExactPrinter] Fallback→DrawImageUnscaled");
                        // This is the last resort when neither the clip nor the DPI is usable: the
                        // image is drawn at its own pixel size from the top-left corner.
                        g.DrawImageUnscaled(image, 0, 0);
                    }
                }
                finally
                {
                    // Runs even when drawing throws, for example when Image.FromFile fails. The
                    // exception still leaves Print and reaches the outer catch as print-failed.
                    e.HasMorePages = false;
                }
            };

            // Image.FromFile keeps the file open until the image is disposed, so disposing at the
            // end of the job releases the file.
            printDoc.EndPrint += (_, _) =>
            {
                try { image?.Dispose(); } catch {}
                image = null;
            };

            // Only the file name, not the full path, is shown for the job in the queue.
            printDoc.DocumentName = Path.GetFileName(filePath);
            // Print runs synchronously, so Success only records that it returned without an
            // exception, not that the printer produced output.
            printDoc.Print();

            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorCode = "print-failed";
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    // ------------------------------------------------------------------
    // Apply raw DEVMODE bytes to PrinterSettings
    // This preserves the driver's private settings
    // ------------------------------------------------------------------
    private static void ApplyDevModeBytes(PrintDocument printDoc, byte[] devModeBytes)
    {
        // GetHdevmode returns a fresh handle holding a copy of the current DEVMODE, and the caller
        // must free it. The finally below frees whichever handle ends up in hDevMode.
        nint hDevMode = printDoc.PrinterSettings.GetHdevmode();

        try
        {
            // A block smaller than the blob is freed and replaced by a zeroed block of the blob's
            // exact size, so a 1200-byte block with a 1500-byte blob is reallocated at 1500. A
            // larger block is reused, and its bytes past the blob keep their old contents.
            if (GlobalSize(hDevMode) < (nuint)devModeBytes.Length)
            {
                GlobalFree(hDevMode);
                hDevMode = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)devModeBytes.Length);
                if (hDevMode == IntPtr.Zero)
                {
                    throw new InvalidOperationException("GlobalAlloc failed for DEVMODE");
                }
            }

            nint hMem = GlobalLock(hDevMode);
            if (hMem == IntPtr.Zero)
            {
                throw new InvalidOperationException("GlobalLock failed for DEVMODE");
            }

            try
            {
                Marshal.Copy(devModeBytes, 0, hMem, devModeBytes.Length);
            }
            finally
            {
                GlobalUnlock(hDevMode);
            }

            // SetHdevmode copies the DEVMODE into PrinterSettings, which is why the handle can be
            // freed right afterwards.
            printDoc.PrinterSettings.SetHdevmode(hDevMode);
        }
        finally
        {
            // Frees the handle on both success and failure, so neither the original nor the
            // replacement block outlives this call.
            try
            {
                GlobalFree(hDevMode);
            }
            catch
            {
            }
        }
    }

    // ------------------------------------------------------------------
    // Read raw DEVMODE bytes from DevModePerUser registry key
    // The DEVMODE blob contains the driver-specific private settings
    // ------------------------------------------------------------------
    private static byte[]? TryReadDevModePerUser(string queueName)
    {
        try
        {
            // The key is opened read-only, and the value name under
            // HKEY_CURRENT_USER\Printers\DevModePerUser is the queue name.
            using var key = Registry.CurrentUser.OpenSubKey(@"Printers\DevModePerUser", false);
            if (key is null)
            {
                return null;
            }

            // A value that is missing, not binary, or under 128 bytes yields null, the same as a
            // missing key or a registry error.
            if (key.GetValue(queueName) is byte[] bytes && bytes.Length >= 128)
            {
                Console.Error.WriteLine($"[ExactPrinter] Found DevModePerUser for '{queueName}': {bytes.Length} bytes");
                return bytes;
            }

            Console.Error.WriteLine($"[ExactPrinter] DevModePerUser not found or too small for '{queueName}'");
            return null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ExactPrinter] Error reading DevModePerUser for '{queueName}': {ex.Message}");
            return null;
        }
    }

    // ------------------------------------------------------------------
    // PrintTicket helpers
    // ------------------------------------------------------------------
    private static string? PrintTicketToXmlSafe(PrintTicket? ticket)
    {
        // A null ticket yields null, which TryExtractCutterOption and the ticket choice in
        // PrintExact both treat as no ticket.
        if (ticket is null)
        {
            return null;
        }

        using var ms = new MemoryStream();
        ticket.SaveTo(ms);
        // The serialized ticket is decoded as UTF-8, and a leading BOM decodes to a character
        // ahead of the root element.
        string xml = System.Text.Encoding.UTF8.GetString(ms.ToArray());

        // Strip UTF-8 BOM or other leading garbage before the XML root.
        int xmlStart = xml.IndexOf('<');
        // Only text before the first '<' is dropped. With no '<' at all, IndexOf gives -1 and the
        // string is returned unchanged.
        if (xmlStart > 0)
        {
            xml = xml.Substring(xmlStart);
        }

        return xml;
    }

    private static string? TryExtractCutterOption(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            // Strip any leading non-XML characters (BOM, etc.)
            int xmlStart = xml.IndexOf('<');
            if (xmlStart > 0)
            {
                xml = xml.Substring(xmlStart);
            }

            var doc = XDocument.Parse(xml);

            // First try: feature whose name contains CUTTERCONTROL
            XElement? cutter = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase)
                    && e.Attribute("name")?.Value is string n && n.Contains("CUTTERCONTROL", StringComparison.OrdinalIgnoreCase));

            // Second try: any cut-related feature
            if (cutter is null)
            {
                // The broader search also accepts paper and media size features, so a ticket with
                // no cutter feature can report a size option here.
                cutter = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase)
                        && e.Attribute("name")?.Value is string n && IsCutRelatedFeature(n));
            }

            if (cutter is null)
            {
                return null;
            }

            // The first Option anywhere under the feature is taken and its name attribute
            // returned. A feature without an Option, or an Option without a name, gives null.
            XElement? selected = cutter.Descendants()
                .FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));

            return selected?.Attribute("name")?.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsCutRelatedFeature(string name)
    {
        // Matching is done on the upper-cased name, so psk:PageMediaSize contains MEDIASIZE and
        // counts as cut-related.
        string value = name.ToUpperInvariant();
        return value.Contains("CUT") || value.Contains("STRIP") || value.Contains("DIVIDE")
            || value.Contains("PAPERSIZE") || value.Contains("MEDIASIZE");
    }

    /// <summary>
    /// ErrorCode is missing-queue, missing-file, printer-invalid or print-failed. TicketUsed holds
    /// devmode-per-user, user, default or printer-settings, or stays empty. DevModeSource holds
    /// registry, print-ticket or printer-settings. DevModeBytes stays 0 unless a DEVMODE was
    /// applied.
    /// </summary>
    internal sealed class PrintExactResult
    {
        public bool Success { get; set; }
        public string QueueName { get; set; } = "";
        public string ResolvedPrinterName { get; set; } = "";
        public string TicketUsed { get; set; } = "";
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public int Copies { get; set; }
        public string? DefaultCutterOption { get; set; }
        public string? UserCutterOption { get; set; }
        public string? AppliedCutterOption { get; set; }
        public int DevModeBytes { get; set; }
        public string? DevModeSource { get; set; }
    }
}
