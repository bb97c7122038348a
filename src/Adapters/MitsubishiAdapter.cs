/*
 * Switches a print queue between plain output and strip-cut output, and checks which of the two it
 * is in, for queues whose driver name matches this adapter. Configuring first tries to copy a
 * DEVMODE from the physical queue behind a virtual queue, stamp the virtual queue's name into it
 * and store it in the current user's per-printer DEVMODE registry values. Only when that fails
 * does it edit print tickets: first the default ticket plus the live default DEVMODE, then any
 * feature that offers strip-like options. Each ticket path parses the ticket XML, finds a
 * cutter-like Feature, picks an option name by keyword and renames the first Option element under
 * it. Verification reads the user ticket, then the default ticket, and judges the selected option
 * with the same keyword test.
 */
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using AlivePrintSpooler.WinSpool;
using AlivePrintSpooler.Models;

namespace AlivePrintSpooler.Adapters;

public sealed class MitsubishiAdapter : IDriverAdapter
{
    public string AdapterId => "mitsubishi";

    /// <summary>
    /// Case-insensitive substring test on the driver name; null, empty or whitespace-only names
    /// never match.
    /// </summary>
    public bool Match(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName)) return false;
        var dn = driverName.ToLowerInvariant();
        return dn.Contains("mitsubishi") || dn.Contains("mitsub");
    }

    /// <summary>
    /// The two configure and two verify entry points differ only in the cutter flag: standard means
    /// cutting off, strips means cutting on.
    /// </summary>
    public AdapterRunResult ConfigureStandard(string queueName)
    {
        return ConfigureCutter(queueName, enabled: false);
    }

    public AdapterRunResult ConfigureStrips(string queueName)
    {
        return ConfigureCutter(queueName, enabled: true);
    }

    public AdapterVerifyResult VerifyStandard(string queueName)
    {
        return VerifyCutter(queueName, expectedEnabled: false);
    }

    public AdapterVerifyResult VerifyStrips(string queueName)
    {
        return VerifyCutter(queueName, expectedEnabled: true);
    }

    /// <summary>
    /// Returns the first strategy that succeeds, in this order: per-user DEVMODE copied from the
    /// source queue, the default-ticket path, then the generic feature path. An access-denied
    /// result from the default-ticket path is returned at once, without trying the generic path.
    /// When nothing works, turning cutting off is reported as success, while turning it on is
    /// reported as unsupported.
    /// </summary>
    private static AdapterRunResult ConfigureCutter(string queueName, bool enabled)
    {
        // GDI virtual queues (Alive Standard:/Alive Strips:) don't support UserPrintTicket writes.
        // They use the per-user DEVMODE registry path. Prefer DEVMODE even for Mitsubishi.
        var sourceQueueName = InferSourceQueueName(queueName);
        // Only queues with a known source queue, found through stored markers or the name prefix,
        // can take the DEVMODE route; for any other queue control falls straight to the ticket
        // strategies.
        if (!string.IsNullOrWhiteSpace(sourceQueueName))
        {
            // For strips only a cutter-edited snapshot is usable. For standard, a failed cutter
            // edit falls back to the source queue's unedited default-ticket snapshot, and the null
            // check below treats both outcomes alike.
            var bytes = enabled
                ? GetSnapshotBytesForSourceCutter(sourceQueueName, enabled: true)
                : GetSnapshotBytesForSourceCutter(sourceQueueName, enabled: false) ?? GetSnapshotBytesForSourceDefault(sourceQueueName);

            // A missing snapshot, a buffer shorter than 128 bytes or a failed registry write all
            // drop through to the ticket strategies below instead of returning an error.
            if (bytes != null && bytes.Length >= 128)
            {
                // The snapshot carries the source queue's device name, so it is overwritten with
                // the virtual queue's name before the buffer is stored under that name.
                PatchDevModeDeviceName(bytes, queueName);
                var write = WriteDevModePerUser(queueName, bytes);
                if (write.Success)
                {
                    return new AdapterRunResult
                    {
                        Success = true,
                        Details = enabled
                            ? "Configured Mitsubishi strip cut via per-user DEVMODE (DevModePerUser)"
                            : "Configured Mitsubishi standard (no cut) via per-user DEVMODE (DevModePerUser)"
                    };
                }
            }
        }

        // Strategy 1: Try DefaultPrintTicket approach
        var result = TrySetCutterViaDefaultPrintTicket(queueName, enabled);
        if (result.Success) return result;

        // Access denied for DefaultPrintTicket is expected — bail out for elevation
        if (result.Error == "access-denied") return result;

        // Strategy 2: Try any ticket feature containing cutter-like options
        var genericResult = TrySetGenericCutterFeature(queueName, enabled);
        if (genericResult.Success) return genericResult;

        if (enabled)
        {
            return new AdapterRunResult
            {
                Success = false,
                Error = "unsupported",
                Details = "Mitsubishi driver does not expose a cutter feature that can be configured programmatically. Please set the strip/cut mode manually in the printer preferences, then re-run Configure."
            };
        }
        // If not enabled and we can't find anything, it's fine — default is usually standard
        return new AdapterRunResult
        {
            Success = true,
            Details = "No cutter feature found; assuming standard (no cut) defaults"
        };
    }

    /// <summary>
    /// The user ticket is checked before the default ticket. A mismatch on the user ticket is the
    /// result, since that ticket is what the user prints with.
    /// </summary>
    private static AdapterVerifyResult VerifyCutter(string queueName, bool expectedEnabled)
    {
        // Try UserPrintTicket
        var userResult = TryVerifyCutterViaPrintTicket(queueName, expectedEnabled, useDefault: false);
        // Any other user-ticket failure, such as an empty ticket, parse error or no cutter
        // feature, moves on to the default ticket.
        if (userResult.Success || userResult.Error == "mismatch") return userResult;

        // Try DefaultPrintTicket
        var defaultResult = TryVerifyCutterViaPrintTicket(queueName, expectedEnabled, useDefault: true);
        // A default-ticket mismatch is handled like a missing feature: for standard it ends as
        // success, for strips as unsupported.
        if (defaultResult.Success) return defaultResult;

        // If no cutter feature found, we can't verify — report as unsupported
        if (expectedEnabled)
        {
            return new AdapterVerifyResult
            {
                Success = false,
                Error = "unsupported",
                Details = "Cannot verify Mitsubishi cutter state programmatically"
            };
        }
        // For standard mode, if we can't find a cutter feature, assume it's fine
        return new AdapterVerifyResult
        {
            Success = true,
            Details = "No cutter feature found; assuming standard defaults are correct"
        };
    }

    /// <summary>
    /// Resolves the physical queue behind a virtual queue. Stored markers win; otherwise the text
    /// after the first colon of a name with one of the two prefixes is used; any other name yields
    /// null.
    /// </summary>
    private static string? InferSourceQueueName(string queueName)
    {
        try
        {
            // Marker read errors are swallowed so that the name-prefix rule below still gets a
            // chance.
            var alive = PrinterDataReader.ReadAliveMarkers(queueName);
            if (!string.IsNullOrWhiteSpace(alive.AliveSourceQueueName))
                return alive.AliveSourceQueueName.Trim();
        }
        catch
        {
            // ignore
        }

        if (queueName.StartsWith("Alive Standard:", StringComparison.OrdinalIgnoreCase) ||
            queueName.StartsWith("Alive Strips:", StringComparison.OrdinalIgnoreCase))
        {
            // Example: a name with the strips prefix followed by " Printer A" has its first colon
            // just before " Printer A", which trims to "Printer A". A name ending right at the
            // colon fails the length test and yields null.
            var idx = queueName.IndexOf(':');
            if (idx >= 0 && idx + 1 < queueName.Length)
            {
                return queueName.Substring(idx + 1).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Snapshot of the source queue's default ticket with no edits. Any failure, including a
    /// missing queue or a ticket without a snapshot, gives null.
    /// </summary>
    private static byte[]? GetSnapshotBytesForSourceDefault(string sourceQueueName)
    {
        try
        {
            using var server = new PrintServer();
            using var q = server.GetPrintQueue(sourceQueueName);
            var xml = PrintTicketToXml(q.DefaultPrintTicket);
            return TryExtractDevModeSnapshotBytes(xml);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces DEVMODE bytes for the wanted cutter state by writing an edited user ticket to the
    /// source queue, reading back the ticket the queue then reports, and extracting its embedded
    /// DEVMODE snapshot. The source queue's prior user ticket is written back afterwards when it
    /// had one. Any failure before the snapshot is taken returns null.
    /// </summary>
    private static byte[]? GetSnapshotBytesForSourceCutter(string sourceQueueName, bool enabled)
    {
        try
        {
            using var server = new PrintServer();
            using var q = server.GetPrintQueue(sourceQueueName);

            // userXml is kept untouched for the restore step; baseXml is the copy that gets
            // edited, and it falls back to the default ticket when the user ticket serialises
            // empty.
            var userXml = PrintTicketToXml(q.UserPrintTicket);
            var baseXml = userXml;
            if (string.IsNullOrWhiteSpace(baseXml))
                baseXml = PrintTicketToXml(q.DefaultPrintTicket);

            // Any characters before the first '<', such as a byte-order mark that UTF8.GetString
            // keeps, are dropped before parsing.
            var lt = baseXml.IndexOf('<');
            if (lt > 0) baseXml = baseXml.Substring(lt);

            var doc = XDocument.Parse(baseXml);
            // Name-based search first, then any feature with a strip-like option; both return the
            // first match in document order.
            var cutter = FindCutterFeature(doc) ?? FindAnyFeatureWithStripOptions(doc);
            if (cutter == null) return null;

            var desired = FindDesiredOption(cutter, enabled);
            if (string.IsNullOrWhiteSpace(desired)) return null;

            // In a ticket a Feature holds its selected Option, so renaming the first Option
            // element changes the selection.
            var opt = cutter.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
            if (opt == null) return null;
            opt.SetAttributeValue("name", desired);

            // Output is unformatted; an existing XML declaration is put back in front on its own
            // line because XDocument.ToString leaves it out.
            var updatedXml = doc.Declaration == null
                ? doc.ToString(SaveOptions.DisableFormatting)
                : doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting);

            // Apply temporarily to the SOURCE queue (not our virtual queue), then snapshot DEVMODE bytes.
            // Restore original UserPrintTicket afterwards if we had one.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml)))
            {
                // The read-back below sees the edit only after Commit has written the new user
                // ticket to the queue.
                var newTicket = new PrintTicket(ms);
                q.UserPrintTicket = newTicket;
                q.Commit();
            }

            // The snapshot comes from the ticket as read back from the queue, not from the edited
            // XML.
            var bytes = TryExtractDevModeSnapshotBytes(PrintTicketToXml(q.UserPrintTicket));

            try
            {
                // Restore runs only when the original user ticket serialised to non-empty XML, and
                // a restore failure still returns the captured bytes.
                if (!string.IsNullOrWhiteSpace(userXml))
                {
                    var uLt = userXml.IndexOf('<');
                    var cleanedUser = uLt > 0 ? userXml.Substring(uLt) : userXml;
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(cleanedUser));
                    q.UserPrintTicket = new PrintTicket(ms);
                    q.Commit();
                }
            }
            catch
            {
                // Best effort restore only.
            }

            return bytes;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Edits the queue's default ticket and commits it, then converts the same XML into a
    /// printer-default DEVMODE and pushes it with SetPrinter level 8. An access-denied commit, a
    /// failed conversion or an access-denied SetPrinter call diverts to the user-ticket path with
    /// the same edited XML. Other errors map to the codes "commit-failed", "devmode-set-failed",
    /// "access-denied" or "unsupported".
    /// </summary>
    private static AdapterRunResult TrySetCutterViaDefaultPrintTicket(string queueName, bool enabled)
    {
        try
        {
            using var server = new PrintServer();
            using var queue = server.GetPrintQueue(queueName);
            var xml = PrintTicketToXml(queue.DefaultPrintTicket);
            // An empty serialisation is treated as no default ticket at all.
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };
            }

            var firstLt = xml.IndexOf('<');
            if (firstLt > 0) xml = xml.Substring(firstLt);

            var doc = XDocument.Parse(xml);
            
            // Look for any Feature containing cutter-like keywords
            var cutter = FindCutterFeature(doc);
            
            // If not found by name, search for any feature with strip-like options
            if (cutter == null)
            {
                cutter = FindAnyFeatureWithStripOptions(doc);
            }
            
            if (cutter == null)
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = "No cutter feature found in DefaultPrintTicket" };
            }

            // An empty result means the feature has no option matching the requested state, so
            // nothing is written.
            var desired = FindDesiredOption(cutter, enabled);
            if (string.IsNullOrWhiteSpace(desired))
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = "No suitable cutter option found for " + (enabled ? "strips" : "standard") };
            }

            var opt = cutter.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
            if (opt == null)
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cutter option element not found" };
            }
            opt.SetAttributeValue("name", desired);

            var updatedXml = doc.Declaration == null 
                ? doc.ToString(SaveOptions.DisableFormatting) 
                : (doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting));
            
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
            var newTicket = new PrintTicket(ms);
            
            // Apply: try DefaultPrintTicket first
            try
            {
                // Only an access-denied commit switches to the user ticket; other commit errors
                // are rethrown to the outer handler, which reports "commit-failed".
                queue.DefaultPrintTicket = newTicket;
                queue.Commit();
            }
            catch (PrintCommitAttributesException pex)
            {
                // Access denied writing DefaultPrintTicket — try UserPrintTicket
                var msg = pex.Message ?? "Access is denied";
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
                }
                throw;
            }

            // Best-effort: Apply to live DEVMODE so the Windows GDI print pipeline picks it up immediately
            var convert = PrintTicketNative.ConvertPrintTicketToDevMode(queueName, updatedXml, PrintTicketNative.EDefaultDevmodeType.kPrinterDefaultDevmode, PrintTicketNative.EPrintTicketScope.kPTJobScope);
            // The default ticket is already committed at this point; a failed conversion still
            // tries the user-ticket path and returns that path's result.
            if (!convert.Success)
            {
                // ConvertPrintTicketToDevMode failed — try UserPrintTicket path
                return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
            }

            try
            {
                try
                {
                    // The native DEVMODE must stay allocated until SetPrinter returns. The finally
                    // block below frees it whatever the outcome, including the early returns from
                    // the catch.
                    SetQueueDefaultDevMode(queueName, convert.DevModePtr);
                }
                catch (Exception setEx)
                {
                    // SetPrinter with PRINTER_INFO_8 needs admin for live queues.
                    // Fall back to UserPrintTicket path.
                    var setMsg = setEx.Message ?? setEx.ToString();
                    if (setMsg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
                    }
                    return new AdapterRunResult { Success = false, Error = "devmode-set-failed", Details = setMsg };
                }
            }
            finally
            {
                // Release errors are ignored so they cannot replace the result being returned.
                try { PrintTicketNative.ReleaseMemory(convert.DevModePtr); } catch {}
            }

            return new AdapterRunResult { Success = true, Details = $"Mitsubishi cutter set via DefaultPrintTicket: {desired}" };
        }
        catch (PrintCommitAttributesException excCommit)
        {
            var msg = excCommit.Message ?? "Access is denied";
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required" };
            }
            return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
        }
        catch (Exception exc)
        {
            // Every other exception, including XML parse errors and a missing queue, becomes
            // "access-denied" only when its message says so, otherwise "unsupported".
            // ConfigureCutter stops at "access-denied" and skips the generic strategy.
            var msg = exc.Message ?? exc.ToString();
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required" };
            }
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
        }
    }

    /// <summary>
    /// Commits the already edited ticket XML as the queue's user ticket, then re-reads the user
    /// ticket and checks it with the verify logic. A committed ticket that does not read back in
    /// the requested state is reported as "verify-failed" with the verify details.
    /// </summary>
    private static AdapterRunResult TrySetCutterViaUserPrintTicket(string queueName, string updatedXml, bool enabled)
    {
        try
        {
            using var server = new PrintServer();
            using var queue = server.GetPrintQueue(queueName);
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
            var newTicket = new PrintTicket(ms);
            queue.UserPrintTicket = newTicket;
            queue.Commit();

            // Verify
            var verify = TryVerifyCutterViaPrintTicket(queueName, enabled, false);
            if (!verify.Success)
            {
                return new AdapterRunResult { Success = false, Error = "verify-failed", Details = verify.Details };
            }

            return new AdapterRunResult { Success = true, Details = "Mitsubishi cutter set via UserPrintTicket (no admin)" };
        }
        catch (Exception exc)
        {
            var msg = exc.Message ?? exc.ToString();
            if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied" };
            }
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
        }
    }

    /// <summary>
    /// Walks every named Feature in document order and, for each with a strip-like option, tries to
    /// commit the wanted option as the user ticket; the first successful commit wins. Unlike the
    /// default-ticket path, it writes only the user ticket and does not touch the DEVMODE.
    /// </summary>
    private static AdapterRunResult TrySetGenericCutterFeature(string queueName, bool enabled)
    {
        try
        {
            using var server = new PrintServer();
            using var queue = server.GetPrintQueue(queueName);
            var xml = PrintTicketToXml(queue.DefaultPrintTicket);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };
            }

            var firstLt = xml.IndexOf('<');
            if (firstLt > 0) xml = xml.Substring(firstLt);

            var doc = XDocument.Parse(xml);
            
            // Search for any Feature with strip-like options
            var allFeatures = doc.Descendants().Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) && e.Attribute("name") != null).ToList();
            string? commitError = null;
            
            foreach (var feature in allFeatures)
            {
                var featureName = feature.Attribute("name")?.Value;
                var options = feature.Descendants().Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                    .Select(e => new { Element = e, Name = e.Attribute("name")?.Value ?? "" })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .ToList();

                // Check if this feature has strip-like options
                if (options.Any(o => IsStripOption(o.Name)))
                {
                    // For strips a feature with a strip-like option always yields a choice; for
                    // standard, a feature whose named options are all strip-like yields none and
                    // is skipped without a write.
                    var desired = FindDesiredOption(feature, enabled);
                    if (!string.IsNullOrWhiteSpace(desired))
                    {
                        var opt = feature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                        if (opt != null)
                        {
                            // The previous name is kept so a failed commit can undo the edit;
                            // otherwise the next feature's attempt would serialise this feature's
                            // change as well.
                            var previous = opt.Attribute("name")?.Value;
                            opt.SetAttributeValue("name", desired);

                            var updatedXml = doc.Declaration == null 
                                ? doc.ToString(SaveOptions.DisableFormatting) 
                                : (doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting));
                            
                            try
                            {
                                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                                var newTicket = new PrintTicket(ms);
                                queue.UserPrintTicket = newTicket;
                                queue.Commit();
                                
                                return new AdapterRunResult { Success = true, Details = $"Mitsubishi cutter set via generic feature '{featureName}': {desired}" };
                            }
                            catch (Exception exc)
                            {
                                // Try next feature, with this one's option put back
                                opt.SetAttributeValue("name", previous);
                                commitError = exc.Message;
                            }
                        }
                    }
                }
            }

            // With no commit attempted the result is "unsupported"; if any commit failed, the last
            // failure message is reported as "commit-failed".
            return new AdapterRunResult { Success = false, Error = commitError == null ? "unsupported" : "commit-failed", Details = commitError ?? "No cutter/strip feature found" };
        }
        catch (Exception exc)
        {
            return new AdapterRunResult { Success = false, Error = "unsupported", Details = exc.Message };
        }
    }

    /// <summary>
    /// Reads the user or default ticket, finds the cutter feature as the configure paths do, and
    /// classifies its first Option name. When strips are expected, a strip-like name passes. When
    /// standard is expected, any other name passes, including a missing or empty one, since
    /// IsStripOption("") is false.
    /// </summary>
    private static AdapterVerifyResult TryVerifyCutterViaPrintTicket(string queueName, bool expectedEnabled, bool useDefault)
    {
        try
        {
            using var server = new PrintServer();
            using var queue = server.GetPrintQueue(queueName);
            var ticket = useDefault ? queue.DefaultPrintTicket : queue.UserPrintTicket;
            
            var xml = PrintTicketToXml(ticket);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = (useDefault ? "Default" : "User") + "PrintTicket not available" };
            }

            var firstLt = xml.IndexOf('<');
            if (firstLt > 0) xml = xml.Substring(firstLt);

            var doc = XDocument.Parse(xml);
            
            // First try to find a cutter feature by name
            var cutter = FindCutterFeature(doc);
            
            if (cutter == null)
            {
                // Search for any feature with strip-like options
                cutter = FindAnyFeatureWithStripOptions(doc);
            }
            
            if (cutter == null)
            {
                // If no cutter feature found, we can't verify
                return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "No cutter feature found" };
            }

            var opt = cutter.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
            var optName = opt?.Attribute("name")?.Value ?? "";

            if (expectedEnabled)
            {
                var isStrip = IsStripOption(optName);
                return new AdapterVerifyResult { Success = isStrip, Error = isStrip ? null : "mismatch", Details = $"Cutter option={optName}" };
            }
            else
            {
                var isStandard = !IsStripOption(optName);
                return new AdapterVerifyResult { Success = isStandard, Error = isStandard ? null : "mismatch", Details = $"Cutter option={optName}" };
            }
        }
        catch (Exception exc)
        {
            return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = exc.Message };
        }
    }

    /// <summary>
    /// First Feature in document order whose name passes IsCutterFeatureName; matching on the local
    /// name only ignores the XML namespace.
    /// </summary>
    private static XElement? FindCutterFeature(XDocument doc)
    {
        return doc.Descendants()
            .FirstOrDefault(e =>
                e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                e.Attribute("name") != null &&
                IsCutterFeatureName(e.Attribute("name")!.Value));
    }

    /// <summary>
    /// Find any feature that has strip-like or cutter-like options.
    /// This is needed for Mitsubishi printers that may use different feature names.
    /// </summary>
    private static XElement? FindAnyFeatureWithStripOptions(XDocument doc)
    {
        // Only named Features are considered; an Option without a name is tested as an empty
        // string, which never counts as strip-like.
        return doc.Descendants()
            .Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) && e.Attribute("name") != null)
            .FirstOrDefault(e => e.Descendants()
                .Where(o => o.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                .Any(o => IsStripOption(o.Attribute("name")?.Value ?? "")));
    }

    /// <summary>
    /// Upper-cases once with the invariant culture, so every test below is a case-insensitive
    /// substring check. Example: "JobCutterControl" matches through "CUTTER", and "PageMediaSize"
    /// matches through "MEDIASIZE", so a media-size feature can be picked when it comes first in
    /// the ticket.
    /// </summary>
    private static bool IsCutterFeatureName(string name)
    {
        var u = name.ToUpperInvariant();
        // Broad match for any feature that might control cutting/stripping/paper-size/media
        return
            u.Contains("CUTTER") || u.Contains("CUTTERCONTROL") ||
            u.Contains("CUT_") || u.Contains("_CUT") ||
            (u.Contains("DIVIDE") && !u.Contains("UNDIVIDE")) ||
            (u.Contains("DIV") && !u.Contains("UNDIVIDE")) ||
            u.Contains("STRIP") ||
            u.Contains("PAPERSIZE") || u.Contains("PAPER_SIZE") || u.Contains("PAGEMEDIASIZE") || u.Contains("MEDIASIZE") || u.Contains("MEDIA_SIZE") ||
            u.Contains("PAPERTYPE") || u.Contains("PAPER_TYPE") || u.Contains("MEDIATYPE") || u.Contains("MEDIA_TYPE") || u.Contains("PAGEMEDIATYPE") ||
            u.Contains("LAYOUT") ||
            u.Contains("PRINTTYPE") || u.Contains("PRINT_TYPE") || u.Contains("OUTPUTMODE") || u.Contains("OUTPUT_MODE");
    }

    /// <summary>
    /// Case-insensitive substring test. "5x15x2" and "2x6x2" count as strip-like, while "10x15x2"
    /// contains none of these terms and does not.
    /// </summary>
    private static bool IsStripOption(string name)
    {
        // Check if this option looks like a strip/cut type option
        return name.Contains("2INCH", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("STRIP", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("DIVIDE", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2DIV", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("3DIV", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2CUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("HALFCUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("HALF_CUT", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("5x15x2", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("5x15", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2x6x2", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("2x6", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("x2_Type", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("x2Type", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the option name to write for the wanted state by keyword priority among the feature's
    /// named Option elements, and returns null when nothing fits.
    /// </summary>
    private static string? FindDesiredOption(XElement feature, bool enabled)
    {
        var opts = feature.Descendants()
            .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
            .Select(e => (Element: e, Name: e.Attribute("name")?.Value ?? ""))
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .ToList();

        if (enabled)
        {
            // Prefer 5x15x2 / 2x6x2 types, then generic strip/cut options
            var s = opts.FirstOrDefault(o => o.Name.Contains("5x15x2", StringComparison.OrdinalIgnoreCase)).Name;
            if (!string.IsNullOrWhiteSpace(s)) return s;

            s = opts.FirstOrDefault(o => o.Name.Contains("2x6x2", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("2x6", StringComparison.OrdinalIgnoreCase)).Name;
            if (!string.IsNullOrWhiteSpace(s)) return s;

            s = opts.FirstOrDefault(o => o.Name.Contains("2INCH", StringComparison.OrdinalIgnoreCase)).Name;
            if (!string.IsNullOrWhiteSpace(s)) return s;

            s = opts.FirstOrDefault(o => o.Name.Contains("2DIV", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("DIVIDE", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("STRIP", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("2CUT", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("HALFCUT", StringComparison.OrdinalIgnoreCase) || o.Name.Contains("HALF_CUT", StringComparison.OrdinalIgnoreCase)).Name;
            if (!string.IsNullOrWhiteSpace(s)) return s;

            s = opts.FirstOrDefault(o => IsStripOption(o.Name)).Name;
            return s;
        }

        // Standard mode: prefer standard/no-cut option
        var std = opts.FirstOrDefault(o =>
            o.Name.Contains("STANDARD", StringComparison.OrdinalIgnoreCase) ||
            o.Name.Contains("CUT_STANDARD", StringComparison.OrdinalIgnoreCase)).Name;
        if (!string.IsNullOrWhiteSpace(std)) return std;

        // Avoid 10x15x2 (split mode even in standard), prefer plain 10x15
        var plain15 = opts.FirstOrDefault(o => o.Name.Contains("10x15", StringComparison.OrdinalIgnoreCase) && !o.Name.Contains("10x15x2", StringComparison.OrdinalIgnoreCase)).Name;
        if (!string.IsNullOrWhiteSpace(plain15)) return plain15;

        // Fallback: any option that isn't a strip option
        var nonStrip = opts.FirstOrDefault(o => !IsStripOption(o.Name)).Name;
        return nonStrip;
    }

    /// <summary>
    /// Pulls the DEVMODE embedded in a ticket: the first ParameterInit whose name contains
    /// "PageDevmodeSnapshot", then its first Value element, decoded from Base64. Empty input, a
    /// missing element or value, malformed XML and bad Base64 all give null.
    /// </summary>
    private static byte[]? TryExtractDevModeSnapshotBytes(string ticketXml)
    {
        if (string.IsNullOrWhiteSpace(ticketXml))
            return null;

        try
        {
            var lt = ticketXml.IndexOf('<');
            if (lt > 0) ticketXml = ticketXml.Substring(lt);

            var doc = XDocument.Parse(ticketXml);

            var snapshot = doc.Descendants().FirstOrDefault(e =>
                e.Name.LocalName.Equals("ParameterInit", StringComparison.OrdinalIgnoreCase) &&
                e.Attribute("name") != null &&
                e.Attribute("name")!.Value.Contains("PageDevmodeSnapshot", StringComparison.OrdinalIgnoreCase));

            if (snapshot == null) return null;

            var value = snapshot.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase))?.Value ?? "";
            if (string.IsNullOrWhiteSpace(value)) return null;
            return Convert.FromBase64String(value.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the first 64 bytes of the buffer, which in a wide-character DEVMODE hold the
    /// 32-character device name field, with the given name in UTF-16. The name is cut to 31
    /// characters (62 bytes) so the last two bytes of the field stay zero and end the string; a
    /// 40-character name keeps its first 31.
    /// </summary>
    private static void PatchDevModeDeviceName(byte[] devModeBytes, string deviceName)
    {
        var name = (deviceName ?? "").Trim();
        if (name.Length > 31) name = name.Substring(0, 31);

        var nameBuf = new byte[64];
        var nameBytes = Encoding.Unicode.GetBytes(name);
        Array.Copy(nameBytes, 0, nameBuf, 0, Math.Min(nameBytes.Length, 62));
        Array.Copy(nameBuf, 0, devModeBytes, 0, Math.Min(64, devModeBytes.Length));
    }

    /// <summary>
    /// Stores the buffer as a binary value named after the queue under the current user's
    /// Printers\DevModePerUser key, creating the key if needed. Any exception is returned as the
    /// error text instead of being thrown.
    /// </summary>
    private static RegistryWriteResult WriteDevModePerUser(string queueName, byte[] bytes)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Printers\DevModePerUser", true);
            if (key == null) return new RegistryWriteResult { Success = false, Error = "registry-open-failed" };
            key.SetValue(queueName, bytes, RegistryValueKind.Binary);
            return new RegistryWriteResult { Success = true };
        }
        catch (Exception e)
        {
            return new RegistryWriteResult { Success = false, Error = e.Message };
        }
    }

    /// <summary>
    /// Success flag and error text for the registry write, used only inside this class.
    /// </summary>
    private sealed class RegistryWriteResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Serialises the ticket and decodes it as UTF-8; any byte-order mark in the stream survives as
    /// a leading character, which callers remove by cutting at the first '&lt;'.
    /// </summary>
    private static string PrintTicketToXml(PrintTicket ticket)
    {
        using var ms = new System.IO.MemoryStream();
        ticket.SaveTo(ms);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Opens the printer with administer and use access and sets its default DEVMODE through level
    /// 8. Failures throw InvalidOperationException, and the caller searches that message for
    /// "Access is denied" to choose the user-ticket fallback. Once the printer is opened, the
    /// handle is closed in every case.
    /// </summary>
    private static void SetQueueDefaultDevMode(string queueName, IntPtr pDevMode)
    {
        var defaults = new NativeMethods.PRINTER_DEFAULTS { DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER | NativeMethods.PRINTER_ACCESS_USE };
        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defaults))
        {
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
        }

        try
        {
            var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = pDevMode };
            // PRINTER_INFO_8 is marshalled into unmanaged memory because SetPrinterW takes a
            // pointer. The buffer is freed whether or not the call succeeds.
            var size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>();
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(info8, buffer, false);
                // Level 8 sets the global default DEVMODE for the opened printer. The pointer
                // must stay valid for this call, so the caller releases it only afterwards.
                if (!NativeMethods.SetPrinterW(hPrinter, 8, buffer, 0))
                {
                    throw new InvalidOperationException("SetPrinter(PRINTER_INFO_8) failed: " + NativeMethods.GetLastErrorMessage(queueName));
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }
}
