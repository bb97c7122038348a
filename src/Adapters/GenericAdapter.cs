/*
 * Switches a print queue's cutter between a standard mode and a strip mode, and checks which mode
 * is set, without knowing the driver. Setting works by renaming the cutter Option in the queue's
 * PrintTicket XML and committing it as the machine default, then pushing a DEVMODE converted from
 * the same XML. When access is denied, it commits the same XML as the current user's ticket
 * instead. For strips, it first tries to copy a DEVMODE snapshot from the source queue into the
 * current user's DevModePerUser registry value. To get that snapshot, it briefly edits the source
 * queue's user ticket and then restores it. Most outcomes are returned as result objects with
 * Error codes such as unsupported, access-denied, mismatch or verify-failed.
 */
using AlivePrintSpooler.WinSpool;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace AlivePrintSpooler.Adapters;

/// <summary>
/// Every operation goes through PrintTicket XML, the spooler's DEVMODE conversion or the per-user
/// registry DEVMODE, and reports problems through result objects.
/// </summary>
public sealed class GenericAdapter : IDriverAdapter
{
    public string AdapterId => "generic";

    /// <summary>
    /// Accepts every driver name, so this adapter claims any queue it is asked about.
    /// </summary>
    public bool Match(string driverName) => true;

    /// <summary>
    /// Tries to select a non-strip cutter option. Any failure, including access-denied, is turned
    /// into a success with a no-op message, so printers without a cutter feature still pass.
    /// </summary>
    public AdapterRunResult ConfigureStandard(string queueName)
    {
        // Best-effort: if a cutter feature exists, force standard; otherwise no-op.
        var r = TrySetGenericCutter(queueName, enabled: false);
        return r.Success ? r : new AdapterRunResult { Success = true, Details = "No-op (generic adapter)" };
    }

    /// <summary>
    /// Tries two routes: first the per-user DEVMODE cloned from the source queue, then the
    /// PrintTicket route on the strips queue itself. Failures on the first route are dropped, and
    /// only the second route's result is returned.
    /// </summary>
    public AdapterRunResult ConfigureStrips(string queueName)
    {
        // Clone the source printer's 2-inch cut DEVMODE snapshot and store it
        // as a per-user DevModePerUser blob for this strips queue (no admin).
        var source = InferSourceQueueName(queueName);
        // No source is found when neither the stored marker nor the name prefix yields one, and
        // the clone route is then skipped.
        if (!string.IsNullOrWhiteSpace(source))
        {
            var srcJobBytes = GetSnapshotBytesForSourceCutter(source, enabled: true);
            // A missing snapshot, or one under 128 bytes, skips the clone. The length check also
            // keeps the 64-byte device-name patch inside the buffer.
            if (srcJobBytes != null && srcJobBytes.Length >= 128)
            {
                // The snapshot still carries the source queue's device name, so it is overwritten
                // with the strips queue name before it is stored.
                PatchDevModeDeviceName(srcJobBytes, queueName);
                // The registry value is named after the strips queue. A write error falls through
                // to the PrintTicket route, and its message is not reported.
                var wr = WriteDevModePerUser(queueName, srcJobBytes);
                if (wr.Success)
                {
                    return new AdapterRunResult { Success = true, Details = "Configured strip cut via per-user DEVMODE (DevModePerUser) [generic adapter]" };
                }
            }
        }

        return TrySetGenericCutter(queueName, enabled: true);
    }

    /// <summary>
    /// Nothing is read here; standard mode always verifies as successful.
    /// </summary>
    public AdapterVerifyResult VerifyStandard(string queueName) => new() { Success = true, Details = "No-op (generic adapter)" };

    public AdapterVerifyResult VerifyStrips(string queueName)
    {
        // Best-effort: try to see if the queue now reports a cutter option.
        var r = TryVerifyGenericCutter(queueName, expectEnabled: true);
        // Any failure, including mismatch or access-denied, is reported with Error unsupported,
        // but the inner Details are kept when present.
        return r.Success ? r : new AdapterVerifyResult { Success = false, Error = "unsupported", Details = r.Details ?? "This printer driver does not support programmatic strip cut configuration" };
    }

    /// <summary>
    /// Makes up to two machine-level writes: it commits the edited ticket, then sets a DEVMODE
    /// converted from the same XML as the queue default. An access-denied commit, a failed
    /// conversion or an access-denied DEVMODE set each switches to TrySetGenericCutterUser with the
    /// same XML. Other exceptions are mapped to access-denied, commit-failed or unsupported by
    /// matching their message text.
    /// </summary>
    private static AdapterRunResult TrySetGenericCutter(string queueName, bool enabled)
{
    try
    {
        using var server = new System.Printing.PrintServer();
        using var queue = server.GetPrintQueue(queueName);

        // Prefer DefaultPrintTicket. Some drivers reject machine defaults; in that
        // case we fall back to UserPrintTicket (per-user defaults, no admin).
        var xml = PrintTicketToXml(queue.DefaultPrintTicket);
        // A null ticket never reaches this check: PrintTicketToXml throws on it, and the outer
        // handler reports that as unsupported.
        if (string.IsNullOrWhiteSpace(xml)) return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };

        // Some drivers return XML with whitespace/BOM prefix. Strip anything before the first '<'.
        var idx = xml.IndexOf('<');
        if (idx > 0) xml = xml.Substring(idx);

        // Malformed XML throws here and ends in the outer handler as unsupported.
        var doc = XDocument.Parse(xml);

        // Heuristic: find a Feature that looks like cutter and flip its single Option child name if we can infer it.
        var cutterFeature = FindCutterFeature(doc);
        if (cutterFeature == null)
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = "No cutter feature found in DefaultPrintTicket" };

        // Collects the named Option elements anywhere under the feature, in document order.
        // Unnamed options are dropped so they cannot become the target.
        var options = cutterFeature.Descendants()
            .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
            .Select(e => (el: e, name: (string?)e.Attribute("name") ?? ""))
            .Where(x => !string.IsNullOrWhiteSpace(x.name))
            .ToList();

        if (options.Count == 0)
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cutter feature has no selectable options" };

        string? target = null;
        if (enabled)
        {
            // When nothing matches, FirstOrDefault over value tuples returns a default tuple whose
            // name is null, and the whitespace test catches that. Enabling prefers a name
            // containing 2INCH, then any strip keyword; e.g. options [CutOff, Cut2Div] give
            // Cut2Div.
            target = options.FirstOrDefault(o => o.name.Contains("2INCH", StringComparison.OrdinalIgnoreCase)).name;
            if (string.IsNullOrWhiteSpace(target))
                target = options.FirstOrDefault(o => IsStripOption(o.name)).name;
        }
        else
        {
            // Disabling prefers a name containing STANDARD, then the first option without a strip
            // keyword; e.g. options [Half_Cut, Off] give Off.
            target = options.FirstOrDefault(o => o.name.Contains("STANDARD", StringComparison.OrdinalIgnoreCase)).name;
            if (string.IsNullOrWhiteSpace(target))
                target = options.FirstOrDefault(o => !IsStripOption(o.name)).name;
        }

        if (string.IsNullOrWhiteSpace(target))
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = enabled ? "Cutter feature does not contain a 2-inch cut option" : "Cutter feature does not contain a non-2-inch option" };

        // Update the XML and reconstruct a PrintTicket.
        var opt = cutterFeature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
        if (opt == null)
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cutter option element not found" };

        opt.SetAttributeValue("name", target);

        // XDocument.ToString leaves out the XML declaration, so it is put back in front when the
        // source had one.
        var updatedXml = doc.Declaration == null ? doc.ToString(SaveOptions.DisableFormatting) : (doc.Declaration.ToString() + "\n" + doc.ToString(SaveOptions.DisableFormatting));
        using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(updatedXml));
        // Building a PrintTicket from the edited XML can throw; any such error is handled by the
        // outer catch.
        var updatedTicket = new System.Printing.PrintTicket(ms);

        // Preferred: set the printer defaults directly via PrintTicket (DefaultPrintTicket).
        try
        {
            // Assigning the property alone does not persist it. Commit sends it to the spooler,
            // and that is where a denied change shows up as PrintCommitAttributesException.
            queue.DefaultPrintTicket = updatedTicket;
            queue.Commit();
        }
        catch (System.Printing.PrintCommitAttributesException paex)
        {
            var msg = paex.Message ?? "Access is denied";
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                // Fallback for restricted environments: store defaults per-user, no admin required.
                return TrySetGenericCutterUser(queueName, updatedXml, enabled);
            }
            // Other commit errors go to the outer handler, which reports them as commit-failed.
            throw;
        }

        // Also write the converted DEVMODE to the queue; if that is not possible, fall back to per-user defaults.
        var conv = PrintTicketNative.ConvertPrintTicketToDevMode(queueName, updatedXml, PrintTicketNative.EDefaultDevmodeType.kPrinterDefaultDevmode, PrintTicketNative.EPrintTicketScope.kPTJobScope);
        if (!conv.Success)
            return TrySetGenericCutterUser(queueName, updatedXml, enabled);

        try
        {
            try
            {
                // Needs administer access. Its exception text carries the last-error message,
                // which is what the Access is denied test reads.
                SetQueueDefaultDevMode(queueName, conv.DevModePtr);
            }
            catch (Exception dex)
            {
                var dmsg = dex.Message ?? dex.ToString();
                if (dmsg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    return TrySetGenericCutterUser(queueName, updatedXml, enabled);
                return new AdapterRunResult { Success = false, Error = "devmode-set-failed", Details = dmsg };
            }
        }
        finally
        {
            // Runs on every exit from the try block, including the returns inside the catch, so
            // the converted DEVMODE is released once. Errors from the release are ignored.
            try { PrintTicketNative.ReleaseMemory(conv.DevModePtr); } catch { }
        }

        return new AdapterRunResult { Success = true, Details = enabled ? "Enabled cutter (2-inch) via DefaultPrintTicket" : "Disabled cutter (standard) via DefaultPrintTicket" };
    }
    catch (System.Printing.PrintCommitAttributesException ex)
    {
        // Distinguish commit/access issues from generic unsupported.
        var msg = ex.Message ?? "Access is denied";
        if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting printer defaults" };
        return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
    }
    catch (Exception ex)
    {
        // Any other exception, such as a missing queue or a rejected ticket, is classified only by
        // its message text.
        var msg = ex.Message ?? ex.ToString();
        if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting printer defaults" };
        return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
    }
}

    /// <summary>
    /// Commits the already edited XML as the current user's ticket, then reads it back. A ticket
    /// that commits but reads back in the other mode gives verify-failed.
    /// </summary>
    private static AdapterRunResult TrySetGenericCutterUser(string queueName, string updatedXml, bool enabled)
    {
        try
        {
            using var server = new System.Printing.PrintServer();
            using var queue = server.GetPrintQueue(queueName);

            using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(updatedXml));
            var ticket = new System.Printing.PrintTicket(ms);
            // Needs only the user's own rights, which is why this path is the fallback when the
            // machine default is denied.
            queue.UserPrintTicket = ticket;
            queue.Commit();

            // Verify from the UserPrintTicket (what downstream apps will read for the current user).
            var verify = TryVerifyGenericCutterFromPrintTicket(queue.UserPrintTicket, enabled);
            if (!verify.Success)
                return new AdapterRunResult { Success = false, Error = "verify-failed", Details = verify.Details };

            return new AdapterRunResult { Success = true, Details = enabled ? "Enabled cutter (2-inch) via UserPrintTicket (no admin)" : "Disabled cutter (standard) via UserPrintTicket (no admin)" };
        }
        catch (System.Printing.PrintCommitAttributesException ex)
        {
            var msg = ex.Message ?? "Access is denied";
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting UserPrintTicket" };
            return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
        }
        catch (Exception ex)
        {
            var msg = ex.Message ?? ex.ToString();
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting UserPrintTicket" };
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
        }
    }

    /// <summary>
    /// This opens the printer with use access only. Level 9 sets the per-user default DEVMODE, in
    /// contrast to level 8 used by SetQueueDefaultDevMode. The temporary struct buffer and the
    /// printer handle are released even when SetPrinter throws.
    /// </summary>
    private static void SetQueueUserDevMode(string queueName, nint pDevMode)
    {
        var defaults = new NativeMethods.PRINTER_DEFAULTS
        {
            DesiredAccess = NativeMethods.PRINTER_ACCESS_USE,
            pDatatype = IntPtr.Zero,
            pDevMode = IntPtr.Zero
        };
        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defaults))
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));

        try
        {
            var info9 = new NativeMethods.PRINTER_INFO_9 { pDevMode = pDevMode };
            nint p = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.PRINTER_INFO_9>());
            try
            {
                // fDeleteOld is false because p was just allocated and holds no earlier structure
                // that needs freeing.
                Marshal.StructureToPtr(info9, p, false);
                if (!NativeMethods.SetPrinterW(hPrinter, 9, p, 0))
                    throw new InvalidOperationException("SetPrinter(PRINTER_INFO_9) failed: " + NativeMethods.GetLastErrorMessage(queueName));
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Checks both the machine ticket and the current user's ticket against the expected mode and
    /// picks which result to report.
    /// </summary>
    private static AdapterVerifyResult TryVerifyGenericCutter(string queueName, bool expectEnabled)
    {
        try
        {
            using var server = new System.Printing.PrintServer();
            using var queue = server.GetPrintQueue(queueName);

            // Prefer DefaultPrintTicket, but fall back to UserPrintTicket since we
            // sometimes set defaults per-user (no-admin). A mismatch on the user ticket is the
            // result, since that ticket is what the user prints with.
            var def = TryVerifyGenericCutterFromPrintTicket(queue.DefaultPrintTicket, expectEnabled);
            var user = TryVerifyGenericCutterFromPrintTicket(queue.UserPrintTicket, expectEnabled);
            // E.g. a strip-like default with an unsupported user ticket returns the default's
            // success. A strip-like default with a user mismatch returns the mismatch. A failing
            // default returns whatever the user ticket gives, including success.
            if (def.Success && user.Error != "mismatch") return def;
            return user;
        }
        catch (Exception ex)
        {
            var msg = ex.Message ?? ex.ToString();
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                return new AdapterVerifyResult { Success = false, Error = "access-denied", Details = "Access is denied" };
            return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = msg };
        }
    }

    /// <summary>
    /// Uses the same FindCutterFeature and IsStripOption tests as the setters. Any exception,
    /// including one from a null ticket, becomes unsupported.
    /// </summary>
    private static AdapterVerifyResult TryVerifyGenericCutterFromPrintTicket(System.Printing.PrintTicket? ticket, bool expectEnabled)
    {
        try
        {
            var xml = PrintTicketToXml(ticket);
            if (string.IsNullOrWhiteSpace(xml)) return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "PrintTicket not available" };
            var idx = xml.IndexOf('<');
            if (idx > 0) xml = xml.Substring(idx);
            var doc = XDocument.Parse(xml);
            var cutterFeature = FindCutterFeature(doc);
            if (cutterFeature == null) return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "No cutter feature found" };

            var opt = cutterFeature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
            // A feature with no Option, or an Option without a name, gives an empty name. That
            // fails the enabled check and passes the disabled one.
            var optName = (string?)(opt?.Attribute("name")) ?? "";
            bool ok;
            if (expectEnabled)
            {
                ok = IsStripOption(optName);
                return new AdapterVerifyResult { Success = ok, Error = ok ? null : "mismatch", Details = "Cutter option=" + optName };
            }
            else
            {
                ok = !IsStripOption(optName);
                return new AdapterVerifyResult { Success = ok, Error = ok ? null : "mismatch", Details = "Cutter option=" + optName };
            }
        }
        catch (Exception ex)
        {
            return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = ex.Message };
        }
    }

    /// <summary>
    /// Does a case-insensitive substring match, so a keyword anywhere in the name counts: e.g.
    /// Cut2Inch and HalfCut match, while Standard and CutOff do not. Setting, verifying and the
    /// feature fallback search all rely on this one list.
    /// </summary>
    private static bool IsStripOption(string name)
    {
        // These vendors vary widely. We treat any deeper divide mode as a strip option.
        return name.Contains("2INCH", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("STRIP", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DIVIDE", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2DIV", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("3DIV", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2CUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("HALFCUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("HALF_CUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("5x15x2", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2x6x2", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Type1", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Type_1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first Feature in document order whose name contains CUTTER, or else the first
    /// named Feature that has any strip-keyword Option. Null means neither exists. Elements are
    /// matched by local name only, so any namespace prefix is accepted.
    /// </summary>
    private static XElement? FindCutterFeature(XDocument doc)
    {
        // Prefer explicit CUTTER.
        var byName = doc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                                                           ((string?)e.Attribute("name") ?? "").Contains("CUTTER", StringComparison.OrdinalIgnoreCase));
        if (byName != null) return byName;

        // Fallback: any Feature that has an Option containing a strip keyword.
        return doc.Descendants()
            .Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) && ((string?)e.Attribute("name")) is not null)
            .FirstOrDefault(e => e.Descendants().Where(o => o.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                .Any(o => IsStripOption((string?)o.Attribute("name") ?? "")));
    }

    /// <summary>
    /// Serializes the ticket to UTF-8 text. A BOM survives GetString as U+FEFF, which callers
    /// remove by cutting the text at the first '&lt;'. A null ticket throws here, and every caller
    /// sits inside a try that turns this into unsupported or null.
    /// </summary>
    private static string PrintTicketToXml(System.Printing.PrintTicket? ticket)
    {
        using var ms = new MemoryStream();
        ticket!.SaveTo(ms);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Level 8 sets the queue's global default DEVMODE, so the printer must be opened with
    /// administer rights. OpenPrinter or SetPrinter failures throw with the last-error text, which
    /// lets callers test for "Access is denied".
    /// </summary>
    private static void SetQueueDefaultDevMode(string queueName, nint pDevMode)
    {
        var defaults = new NativeMethods.PRINTER_DEFAULTS
        {
            DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER | NativeMethods.PRINTER_ACCESS_USE,
            pDatatype = IntPtr.Zero,
            pDevMode = IntPtr.Zero
        };
        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defaults))
        {
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
        }

        try
        {
            var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = pDevMode };
            nint p = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>());
            try
            {
                Marshal.StructureToPtr(info8, p, false);
                if (!NativeMethods.SetPrinterW(hPrinter, 8, p, 0))
                {
                    throw new InvalidOperationException("SetPrinter(PRINTER_INFO_8) failed: " + NativeMethods.GetLastErrorMessage(queueName));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Finds which queue the strips queue came from: the stored marker wins, then the name prefix,
    /// and otherwise null. Errors reading the marker are swallowed so the prefix check still runs.
    /// </summary>
    private static string? InferSourceQueueName(string queueName)
    {
        // Prefer the source queue marker stored on the strips queue.
        try
        {
            var m = WinSpool.PrinterDataReader.ReadAliveMarkers(queueName);
            if (!string.IsNullOrWhiteSpace(m.AliveSourceQueueName)) return m.AliveSourceQueueName.Trim();
        }
        catch { }

        // Convention: "Alive Standard:<Source>" or "Alive Strips:<Source>"
        if (queueName.StartsWith("Alive Standard:", StringComparison.OrdinalIgnoreCase) ||
            queueName.StartsWith("Alive Strips:", StringComparison.OrdinalIgnoreCase))
        {
            var idx = queueName.IndexOf(':');
            // The name is split at the first colon: e.g. Alive Strips:Front Desk gives Front Desk.
            // Alive Strips: alone gives null because nothing follows the colon.
            if (idx >= 0 && idx + 1 < queueName.Length) return queueName.Substring(idx + 1).Trim();
        }

        return null;
    }

    /// <summary>
    /// Temporarily sets the source queue's user ticket to the wanted cutter option and reads the
    /// driver's base64 DEVMODE snapshot from the committed ticket. It then puts the original user
    /// ticket back. Any failure returns null, which sends ConfigureStrips to the PrintTicket route.
    /// </summary>
    private static byte[]? GetSnapshotBytesForSourceCutter(string sourceQueueName, bool enabled)
    {
        // Create a temporary 2-inch (or standard) UserPrintTicket on the source identity and extract its base64 snapshot bytes.
        try
        {
            using var server = new System.Printing.PrintServer();
            using var queue = server.GetPrintQueue(sourceQueueName);

            // Mutate from UserPrintTicket first (current user's view), fall back to DefaultPrintTicket.
            var userXml = PrintTicketToXml(queue.UserPrintTicket);
            var xml = userXml;
            // If the user ticket is empty, the default ticket is edited instead. userXml then
            // stays empty, so the restore below is skipped and the edited user ticket remains.
            if (string.IsNullOrWhiteSpace(xml)) xml = PrintTicketToXml(queue.DefaultPrintTicket);
            var idx = xml.IndexOf('<');
            if (idx > 0) xml = xml.Substring(idx);

            var doc = XDocument.Parse(xml);
            var cutterFeature = FindCutterFeature(doc);
            if (cutterFeature == null) return null;

            // Determine target option name.
            var options = cutterFeature.Descendants()
                .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                .Select(e => (el: e, name: (string?)e.Attribute("name") ?? ""))
                .Where(x => !string.IsNullOrWhiteSpace(x.name))
                .ToList();

            string? target = null;
            if (enabled)
            {
                // Unlike TrySetGenericCutter, enabling takes the first strip-keyword option
                // without preferring 2INCH.
                target = options.FirstOrDefault(o => IsStripOption(o.name)).name;
            }
            else
            {
                target = options.FirstOrDefault(o => o.name.Contains("STANDARD", StringComparison.OrdinalIgnoreCase)).name;
                if (string.IsNullOrWhiteSpace(target)) target = options.FirstOrDefault(o => !IsStripOption(o.name)).name;
            }
            if (string.IsNullOrWhiteSpace(target)) return null;

            var opt = cutterFeature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
            if (opt == null) return null;
            opt.SetAttributeValue("name", target);

            var updatedXml = doc.Declaration == null ? doc.ToString(SaveOptions.DisableFormatting) : (doc.Declaration.ToString() + "\n" + doc.ToString(SaveOptions.DisableFormatting));
            using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(updatedXml)))
            {
                var t = new System.Printing.PrintTicket(ms);
                // The snapshot is later read from the queue's UserPrintTicket after Commit, not
                // from t, so it reflects what the spooler stored.
                queue.UserPrintTicket = t;
                queue.Commit();
            }

            // Read back snapshot from the mutated ticket.
            var outXml = PrintTicketToXml(queue.UserPrintTicket);
            // Extracted before the restore, so the bytes describe the edited option even if the
            // restore fails.
            var bytes = TryExtractDevModeSnapshotBytes(outXml);

            // Best-effort restore UserPrintTicket to baseline (avoid leaving cutter choices unexpectedly set).
            try
            {
                // Restore errors are ignored, and the snapshot is still returned.
                if (!string.IsNullOrWhiteSpace(userXml))
                {
                    var idx2 = userXml.IndexOf('<');
                    var xml2 = idx2 > 0 ? userXml.Substring(idx2) : userXml;
                    using var ms2 = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml2));
                    queue.UserPrintTicket = new System.Printing.PrintTicket(ms2);
                    queue.Commit();
                }
            }
            catch { }

            return bytes;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the first ParameterInit whose name contains PageDevmodeSnapshot and base64-decodes its
    /// first Value element. A missing element, bad XML or invalid base64 all return null.
    /// </summary>
    private static byte[]? TryExtractDevModeSnapshotBytes(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var idx = xml.IndexOf('<');
            if (idx > 0) xml = xml.Substring(idx);
            var doc = XDocument.Parse(xml);

            var pi = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName.Equals("ParameterInit", StringComparison.OrdinalIgnoreCase) &&
                                     ((string?)e.Attribute("name") ?? "").Contains("PageDevmodeSnapshot", StringComparison.OrdinalIgnoreCase));
            if (pi == null) return null;
            var val = pi.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
            if (string.IsNullOrWhiteSpace(val)) return null;
            return Convert.FromBase64String(val.Trim());
        }
        catch
        {
            return null;
        }
    }

    private static void PatchDevModeDeviceName(byte[] devModeBytes, string deviceName)
    {
        // DEVMODEW.dmDeviceName is UTF-16 LE and must be NUL terminated, 31 chars max.
        var name = (deviceName ?? "").Trim();
        if (name.Length > 31) name = name.Substring(0, 31);
        // The 64-byte field holds 32 UTF-16 characters. Cutting the name to 31 characters (62
        // bytes) leaves at least one zero terminator, and a shorter name clears the rest of the
        // old one. E.g. a 20-character name fills 40 bytes, followed by 24 zero bytes.
        var nameBytes = new byte[64];
        var w = System.Text.Encoding.Unicode.GetBytes(name);
        Array.Copy(w, 0, nameBytes, 0, Math.Min(w.Length, 62));
        // Math.Min guards buffers shorter than 64 bytes. ConfigureStrips only passes buffers of at
        // least 128 bytes.
        Array.Copy(nameBytes, 0, devModeBytes, 0, Math.Min(64, devModeBytes.Length));
    }

    /// <summary>
    /// Holds the outcome of the registry write; ConfigureStrips reads only Success.
    /// </summary>
    private sealed class RegistryWriteResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Stores the DEVMODE bytes as a binary value named after the queue under the current user's
    /// Printers\DevModePerUser key. It creates the key if missing and replaces any existing value.
    /// Exceptions become an unsuccessful result carrying the message.
    /// </summary>
    private static RegistryWriteResult WriteDevModePerUser(string queueName, byte[] bytes)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Printers\DevModePerUser", writable: true);
            if (key == null) return new RegistryWriteResult { Success = false, Error = "registry-open-failed" };
            key.SetValue(queueName, bytes, RegistryValueKind.Binary);
            return new RegistryWriteResult { Success = true };
        }
        catch (Exception ex)
        {
            return new RegistryWriteResult { Success = false, Error = ex.Message };
        }
    }
}
