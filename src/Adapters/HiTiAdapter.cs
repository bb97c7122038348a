/*
 * Switches a photo printer queue between plain prints and cut strips, and checks which of the two
 * modes its print tickets hold, for drivers whose name matches this adapter. Configuring tries
 * strategies in order and the first success wins. It first copies a DEVMODE snapshot from the
 * queue's source queue into the current user's DevModePerUser registry value. It then rewrites the
 * cutter option in the default print ticket, then scans every ticket feature for strip-like
 * options, and last swaps the paper size in a DEVMODE. Each ticket strategy parses the ticket as
 * XML, finds a cutter-like Feature, picks an option name with FindDesiredOption and writes it onto
 * that feature's first Option element. Verifying reads the default and user tickets and classifies
 * the selected option with the same name rules; the class keeps no state beyond constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using AlivePrintSpooler.WinSpool;
using Microsoft.Win32;

namespace AlivePrintSpooler.Adapters
{
    public sealed class HiTiAdapter : IDriverAdapter
    {
        /// <summary>
        /// Capability indices passed to DeviceCapabilitiesW in EnumPaperSizes. DC_PAPERS yields
        /// paper ids as 16-bit values, DC_PAPERSIZE yields width and height pairs in tenths of a
        /// millimetre, and DC_PAPERNAMES yields names in 64-character slots.
        /// </summary>
        private const int DC_PAPERS = 2;
        private const int DC_PAPERSIZE = 3;
        private const int DC_PAPERNAMES = 16;

        public string AdapterId => "hiti";

        /// <summary>
        /// Matches by case-insensitive substring, so a name such as "My Hi-Ti Driver" or "HITI
        /// photo" matches. Null, empty or whitespace names never match.
        /// </summary>
        public bool Match(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName)) return false;
            var d = driverName.ToLowerInvariant();
            return d.Contains("hiti") || d.Contains("hi-ti");
        }

        /// <summary>
        /// Standard and strips differ only in the flag handed to the shared configure and verify
        /// paths: false means no cutting, true means cut strips.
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
            return VerifyCutter(queueName, enabled: false);
        }

        public AdapterVerifyResult VerifyStrips(string queueName)
        {
            return VerifyCutter(queueName, enabled: true);
        }

        /// <summary>
        /// The snapshot path needs an inferred source queue and a snapshot of at least 128 bytes,
        /// and its failures are silent. An access-denied result from the default-ticket strategy
        /// ends the search at once, so the generic and paper-size strategies never run in that
        /// case.
        /// </summary>
        private static AdapterRunResult ConfigureCutter(string queueName, bool enabled)
        {
            // Preferred: apply a DEVMODE snapshot captured from the source queue.
            var source = InferSourceQueueName(queueName);
            if (!string.IsNullOrWhiteSpace(source))
            {
                // For strips, only a snapshot taken with the cutter option switched on is
                // accepted. For standard, a snapshot with the no-cut option is tried first. When
                // that returns null, for example because the source has no cutter feature, the
                // source's unchanged default-ticket snapshot is used instead.
                var bytes = enabled
                    ? GetSnapshotBytesForSourceCutter(source, enabled: true)
                    : GetSnapshotBytesForSourceCutter(source, enabled: false) ?? GetSnapshotBytesForSourceDefault(source);

                // Null or short arrays skip the registry write. A failed write is not reported
                // either; both cases fall through to the ticket strategies below.
                if (bytes is { Length: >= 128 })
                {
                    // The snapshot carries the source queue's device name in its first 64 bytes,
                    // so that name is replaced with this queue's name before the bytes are stored
                    // under this queue's value name.
                    PatchDevModeDeviceName(bytes, queueName);
                    var wr = WriteDevModePerUser(queueName, bytes);
                    if (wr.Success)
                    {
                        return new AdapterRunResult
                        {
                            Success = true,
                            Details = enabled ? "Configured HiTi strip cut via per-user DEVMODE (DevModePerUser)" : "Configured HiTi standard (no cut) via per-user DEVMODE (DevModePerUser)"
                        };
                    }
                }
            }

            // First: try default print ticket
            var primary = TrySetCutterViaDefaultPrintTicket(queueName, enabled);
            if (primary.Success) return primary;
            if (primary.Error == "access-denied") return primary; // surface access-denied early

            // Second: try scanning all features generically for cut-like options
            var secondary = TrySetGenericCutterFeature(queueName, enabled);
            if (secondary.Success) return secondary;

            // Third: paper-size swap (last resort).
            var fallback = TrySetCutterViaPaperSize(queueName, enabled);
            if (fallback.Success) return fallback;

            // Reached only when all three strategies failed without an early access-denied return.
            // Strip mode then reports unsupported with a manual instruction.
            if (enabled)
            {
                return new AdapterRunResult
                {
                    Success = false,
                    Error = "unsupported",
                    Details = "HiTi driver does not expose a cutter feature that can be configured programmatically. Please set the strip/cut mode manually in the printer preferences, then re-run Configure."
                };
            }

            // Standard mode requested but no cutter feature exists — driver is already in standard mode
            return new AdapterRunResult { Success = true, Details = "No cutter feature found; assuming standard (no cut) defaults" };
        }

        /// <summary>
        /// Checks the default ticket first, then the user ticket. Either one matching is enough,
        /// unless the user ticket, which is what the user prints with, shows the other mode.
        /// Standard mode passes when neither ticket yields a usable feature, mirroring
        /// ConfigureCutter.
        /// </summary>
        private static AdapterVerifyResult VerifyCutter(string queueName, bool enabled)
        {
            // Both tickets are read before any decision so that a user-ticket mismatch can
            // override a passing default ticket. Example, verifying strips: the default option
            // "ns:Strip_2inch" passes, but a user option "ns:Standard" gives mismatch, so the user
            // result is returned.
            var result = TryVerifyCutterViaPrintTicket(queueName, enabled, useDefault: true);
            // Check the user ticket too
            var userResult = TryVerifyCutterViaPrintTicket(queueName, enabled, useDefault: false);
            if (userResult.Error == "mismatch") return userResult;
            if (result.Success) return result;
            if (userResult.Success) return userResult;

            // Reached when neither ticket passed and the user ticket's error is not a mismatch,
            // though the default ticket's may be. Both lacking a cutter feature or failing to load
            // leads here.
            if (enabled)
            {
                return new AdapterVerifyResult
                {
                    Success = false,
                    Error = "unsupported",
                    Details = "Cannot verify HiTi cutter state programmatically"
                };
            }

            return new AdapterVerifyResult
            {
                Success = true,
                Details = "No cutter feature found; assuming standard defaults are correct"
            };
        }

        // ---- Source queue inference ----

        private static string? InferSourceQueueName(string queueName)
        {
            // The marker stored on the queue takes priority. Any failure reading it is swallowed
            // so that the name-prefix rules below still run.
            try
            {
                var markers = WinSpool.PrinterDataReader.ReadAliveMarkers(queueName);
                if (!string.IsNullOrWhiteSpace(markers.AliveSourceQueueName))
                    return markers.AliveSourceQueueName.Trim();
            }
            catch { }

            const string standardPrefix = "Alive Standard:";
            const string stripsPrefix = "Alive Strips:";
            // Falls back to parsing the queue name. For "Alive Strips: Booth" the first ':' is at
            // index 12, and the trimmed remainder "Booth" is returned. A name ending at the colon,
            // or one with neither prefix, yields null.
            if (queueName.StartsWith(standardPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var idx = queueName.IndexOf(':');
                if (idx >= 0 && idx + 1 < queueName.Length)
                    return queueName.Substring(idx + 1).Trim();
            }
            if (queueName.StartsWith(stripsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var idx = queueName.IndexOf(':');
                if (idx >= 0 && idx + 1 < queueName.Length)
                    return queueName.Substring(idx + 1).Trim();
            }

            return null;
        }

        /// <summary>
        /// Returns the DEVMODE snapshot embedded in the source queue's default ticket without
        /// changing the queue. Any error yields null.
        /// </summary>
        private static byte[]? GetSnapshotBytesForSourceDefault(string sourceQueueName)
        {
            try
            {
                using var ps = new PrintServer();
                using var src = ps.GetPrintQueue(sourceQueueName);
                var xml = PrintTicketToXml(src.DefaultPrintTicket);
                return TryExtractDevModeSnapshotBytes(xml);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Obtains a DEVMODE for the wanted cutter mode by committing a modified user ticket to the
        /// source queue and reading the snapshot back from the ticket the queue then reports. The
        /// source's previous user ticket is written back afterwards when its text was not blank.
        /// Errors before the snapshot is read return null, and ConfigureCutter then moves on.
        /// </summary>
        private static byte[]? GetSnapshotBytesForSourceCutter(string sourceQueueName, bool enabled)
        {
            try
            {
                using var ps = new PrintServer();
                using var src = ps.GetPrintQueue(sourceQueueName);

                // Saved before the change so it can be restored at the end. The default ticket
                // becomes the base only when the user ticket serialises to blank text.
                var existingUser = PrintTicketToXml(src.UserPrintTicket);

                var xml = existingUser;
                if (string.IsNullOrWhiteSpace(xml))
                {
                    xml = PrintTicketToXml(src.DefaultPrintTicket);
                }

                // Drops any characters before the first '<', such as a byte-order mark decoded
                // from the stream, so XDocument.Parse starts at the XML. The other parsing methods
                // trim the same way.
                var headerIdx = xml.IndexOf('<');
                if (headerIdx > 0) xml = xml.Substring(headerIdx);

                var doc = XDocument.Parse(xml);
                var cutterFeature = FindCutterFeature(doc) ?? FindAnyFeatureWithStripOptions(doc);
                if (cutterFeature is null) return null;

                // Collects the named Option elements under the feature. Elements with a missing or
                // blank name are left out, so FindDesiredOption only sees real choices.
                var options = cutterFeature
                    .Descendants()
                    .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                    .Select(e => (el: e, name: (string?)e.Attribute("name") ?? ""))
                    .Where(x => !string.IsNullOrWhiteSpace(x.name))
                    .ToList();

                var desired = FindDesiredOption(options, enabled);
                if (string.IsNullOrWhiteSpace(desired)) return null;

                // In a print ticket a Feature holds its selected Option. Renaming the first
                // Option's name attribute therefore changes the selection in place.
                var optEl = cutterFeature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                if (optEl is null) return null;
                optEl.SetAttributeValue("name", desired);

                // XDocument.ToString leaves out the XML declaration, so the declaration is
                // prepended by hand when the parsed document had one. DisableFormatting keeps the
                // text unindented.
                var updatedXml = doc.Declaration is not null ? doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting) : doc.ToString(SaveOptions.DisableFormatting);
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml)))
                {
                    var ticket = new PrintTicket(ms);
                    src.UserPrintTicket = ticket;
                    src.Commit();
                }

                // Read after Commit, so the snapshot reflects the switched cutter option as the
                // queue serialises its user ticket at that point.
                var snap = TryExtractDevModeSnapshotBytes(PrintTicketToXml(src.UserPrintTicket));

                // Restore the source queue UserPrintTicket to what it was before we modified it.
                try
                {
                    // The restore is best effort: a failure is ignored and the snapshot is still
                    // returned. When the saved text was blank, nothing is written back.
                    if (!string.IsNullOrWhiteSpace(existingUser))
                    {
                        int ridx = existingUser.IndexOf('<');
                        string restore = ridx > 0 ? existingUser.Substring(ridx) : existingUser;
                        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(restore)))
                        {
                            src.UserPrintTicket = new PrintTicket(ms);
                            src.Commit();
                        }
                    }
                }
                catch { }

                return snap;
            }
            catch
            {
                return null;
            }
        }

        // ---- Strategy A: default print ticket ----

        private static AdapterRunResult TrySetCutterViaDefaultPrintTicket(string queueName, bool enabled)
        {
            // Commits the rewritten default ticket. It then also converts the ticket to a DEVMODE
            // and sets that as the printer default through SetPrinter level 8. Access denied on
            // commit or on SetPrinter, and a failed conversion, all hand the same updated XML to
            // the user-ticket path. Other failures map to commit-failed, devmode-set-failed or
            // unsupported.
            try
            {
                using var server = new PrintServer();
                using var queue = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(queue.DefaultPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };

                var headerIdx = xml.IndexOf('<');
                if (headerIdx > 0) xml = xml.Substring(headerIdx);

                var doc = XDocument.Parse(xml);
                var cutterFeature = FindCutterFeature(doc) ?? FindAnyFeatureWithStripOptions(doc);
                if (cutterFeature is null)
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "No cutter feature found in DefaultPrintTicket" };

                var options = cutterFeature
                    .Descendants()
                    .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                    .Select(e => (el: e, name: (string?)e.Attribute("name") ?? ""))
                    .Where(x => !string.IsNullOrWhiteSpace(x.name))
                    .ToList();

                // Null here means the feature offers no option for the requested mode.
                // FindDesiredOption sets the order of preference.
                var desired = FindDesiredOption(options, enabled);
                if (string.IsNullOrWhiteSpace(desired))
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = $"No suitable cutter option found for {(enabled ? "strips" : "standard")}" };

                var optionElement = cutterFeature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                if (optionElement is null)
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cutter option element not found" };

                optionElement.SetAttributeValue("name", desired);

                // Write updated ticket
                var updatedXml = doc.Declaration is not null ? doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting) : doc.ToString(SaveOptions.DisableFormatting);
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                var newTicket = new PrintTicket(ms);

                try
                {
                    queue.DefaultPrintTicket = newTicket;
                    queue.Commit();
                }
                catch (PrintCommitAttributesException pcEx)
                {
                    // Access denied on commit — fall back to the per-user ticket
                    var msg = pcEx.Message ?? "Access is denied";
                    // Matching is on the message text. Only an access-denied message switches to
                    // the user ticket; any other commit failure is rethrown to the outer handlers.
                    if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        // Try UserPrintTicket (no admin needed)
                        return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
                    }
                    throw;
                }

                // Apply DEVMODE to spooler
                var convertResult = PrintTicketNative.ConvertPrintTicketToDevMode(
                    queueName,
                    updatedXml,
                    PrintTicketNative.EDefaultDevmodeType.kPrinterDefaultDevmode,
                    PrintTicketNative.EPrintTicketScope.kPTJobScope);

                // A failed conversion leaves the committed default ticket in place, and the
                // user-ticket path then writes and verifies the same XML.
                if (!convertResult.Success)
                {
                    // DEVMODE conversion failed; set the user ticket and verify by reading back
                    return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
                }

                try
                {
                    try
                    {
                        SetQueueDefaultDevMode(queueName, convertResult.DevModePtr);
                    }
                    catch (Exception ex)
                    {
                        var msg = ex.Message ?? ex.ToString();
                        if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                        {
                            return TrySetCutterViaUserPrintTicket(queueName, updatedXml, enabled);
                        }
                        return new AdapterRunResult { Success = false, Error = "devmode-set-failed", Details = msg };
                    }
                }
                finally
                {
                    // The DEVMODE memory comes from the conversion call and is released even when
                    // SetPrinter throws. A failure to release it is ignored.
                    try { PrintTicketNative.ReleaseMemory(convertResult.DevModePtr); } catch { }
                }

                // Success is reported only after both the ticket commit and the SetPrinter call
                // have succeeded.
                return new AdapterRunResult { Success = true, Details = $"HiTi cutter set via DefaultPrintTicket: {desired}" };
            }
            catch (PrintCommitAttributesException pcEx)
            {
                var msg = pcEx.Message ?? "Access is denied";
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required" };
                }
                // A commit failure rethrown from the inner handler ends up here as commit-failed,
                // carrying its message.
                return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
            }
            catch (Exception ex)
            {
                // Other failures, such as the queue not opening or the XML not parsing, become
                // unsupported. A message saying access is denied becomes access-denied instead,
                // which ConfigureCutter treats as final.
                var msg = ex.Message ?? ex.ToString();
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required" };
                }
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
            }
        }

        private static AdapterRunResult TrySetCutterViaUserPrintTicket(string queueName, string updatedXml, bool enabled)
        {
            // Writes the already-updated XML as the queue's user ticket, then reads the user
            // ticket back through TryVerifyCutterViaPrintTicket. If the commit does not leave the
            // requested mode in place, the result is verify-failed with the verifier's details.
            try
            {
                using var server = new PrintServer();
                using var queue = server.GetPrintQueue(queueName);

                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                var ticket = new PrintTicket(ms);
                queue.UserPrintTicket = ticket;
                queue.Commit();

                // Re-read and verify
                var verify = TryVerifyCutterViaPrintTicket(queueName, enabled, useDefault: false);
                if (!verify.Success)
                {
                    return new AdapterRunResult
                    {
                        Success = false,
                        Error = "verify-failed",
                        Details = verify.Details
                    };
                }

                return new AdapterRunResult
                {
                    Success = true,
                    Details = "HiTi cutter set via UserPrintTicket (no admin)"
                };
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? ex.ToString();
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied" };
                }
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = msg };
            }
        }

        // ---- Strategy B: scan all features generically ----

        private static AdapterRunResult TrySetGenericCutterFeature(string queueName, bool enabled)
        {
            // Unlike the default-ticket strategy, this one ignores feature names. Each named
            // Feature of the default ticket is tried in document order. The first feature whose
            // change commits as the user ticket wins; the default ticket is only read here, never
            // committed.
            try
            {
                using var server = new PrintServer();
                using var queue = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(queue.DefaultPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };

                var headerIdx = xml.IndexOf('<');
                if (headerIdx > 0) xml = xml.Substring(headerIdx);

                var doc = XDocument.Parse(xml);
                var features = doc.Descendants()
                    .Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase)
                                && (string?)e.Attribute("name") is not null)
                    .ToList();

                foreach (var feature in features)
                {
                    var featureName = (string?)feature.Attribute("name");
                    var options = feature
                        .Descendants()
                        .Where(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                        .Select(e => (el: e, name: (string?)e.Attribute("name") ?? ""))
                        .Where(x => !string.IsNullOrWhiteSpace(x.name))
                        .ToList();

                    // A feature qualifies only when at least one of its option names passes
                    // IsStripOption, such as a feature offering "ns:Strip_2inch".
                    if (!options.Any(o => IsStripOption(o.name)))
                        continue;

                    var desired = FindDesiredOption(options, enabled);
                    if (string.IsNullOrWhiteSpace(desired))
                        continue;

                    var optionElement = feature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                    if (optionElement is null) continue;

                    optionElement.SetAttributeValue("name", desired);

                    var updatedXml = doc.Declaration is not null ? doc.Declaration + "\n" + doc.ToString(SaveOptions.DisableFormatting) : doc.ToString(SaveOptions.DisableFormatting);

                    // Commit via UserPrintTicket (safe fallback)
                    try
                    {
                        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                        var ticket = new PrintTicket(ms);
                        queue.UserPrintTicket = ticket;
                        queue.Commit();

                        return new AdapterRunResult
                        {
                            Success = true,
                            Details = $"HiTi cutter set via generic feature '{featureName}': {desired}"
                        };
                    }
                    catch
                    {
                        // Try next feature
                    }
                }

                return new AdapterRunResult
                {
                    Success = false,
                    Error = "unsupported",
                    Details = "No cutter/strip feature found"
                };
            }
            catch (Exception ex)
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = ex.Message };
            }
        }

        // ---- Strategy C: paper-size swap ----
        //
        // Pick the driver paper entry that matches the desired mode (strip/cut paper
        // or a standard 4x6 paper), patch it into the source DEVMODE and write the
        // result to the per-user DevModePerUser registry data.

        private static AdapterRunResult TrySetCutterViaPaperSize(string queueName, bool enabled)
        {
            // The DEVMODE comes from the source queue, or from this queue when no source can be
            // inferred, and must be at least 128 bytes. Paper ids and sizes are listed through
            // DeviceCapabilities on that same printer.
            try
            {
                var source = InferSourceQueueName(queueName) ?? queueName;

                var infoTuple = PrinterInfoReader.TryGetInfoAndDevMode(source);
                if (!infoTuple.HasValue || infoTuple.Value.DevModeBytes is not { Length: >= 128 } bytes)
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cannot read source DEVMODE" };

                // --- Enumerate available paper sizes ---
                var papers = EnumPaperSizes(source);
                if (papers.Count == 0)
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "No paper sizes found via DeviceCapabilities" };

                // Writes every paper the driver reports to standard error, so the chosen entry can
                // be compared with what was available.
                System.Console.Error.WriteLine($"[HiTi] Available paper sizes for '{source}': " +
                    string.Join(", ", papers.Select(p => $"{p.Name}(id={p.Id},w={p.WidthTenths},h={p.HeightTenths})")));

                // --- Pick the target paper entry ---
                PaperSizeEntry targetPaper;
                bool found = false;
                // Strip mode takes the first paper whose name looks like strip or cut paper.
                // Standard mode takes the first 4x6-named paper that is not also strip-named, or
                // else the first non-strip paper within the 4x6 size tolerance. Example: papers
                // "6x8", "4x6 2cut" and "4x6" give "4x6 2cut" for strips (it contains 2CUT) and
                // "4x6" for standard.
                if (enabled)
                {
                    var stripPapers = papers.Where(p => IsStripPaperName(p.Name)).ToList();
                    if (stripPapers.Count > 0)
                    {
                        targetPaper = stripPapers[0];
                        found = true;
                    }
                    else
                    {
                        targetPaper = default;
                    }
                }
                else
                {
                    var namedPapers = papers.Where(p => IsStandard4x6PaperName(p.Name) && !IsStripPaperName(p.Name)).ToList();
                    if (namedPapers.Count > 0)
                    {
                        targetPaper = namedPapers[0];
                        found = true;
                    }
                    else
                    {
                        // Fall back to any non-strip paper with 4x6 dimensions
                        var sizedPapers = papers.Where(p => Is4x6Dimensions(p.WidthTenths, p.HeightTenths) && !IsStripPaperName(p.Name)).ToList();
                        if (sizedPapers.Count > 0)
                        {
                            targetPaper = sizedPapers[0];
                            found = true;
                        }
                        else
                        {
                            targetPaper = default;
                        }
                    }
                }

                // The found flag guards targetPaper, which holds only a default value with a null
                // name when no entry was picked.
                if (!found)
                {
                    return new AdapterRunResult
                    {
                        Success = false,
                        Error = "unsupported",
                        Details = enabled ? "No strip/cut paper size found in driver" : "No standard 4x6 paper size found in driver"
                    };
                }

                Console.Error.WriteLine($"[HiTi] Selected paper: '{targetPaper.Name}' (id={targetPaper.Id}) for mode={(enabled ? "strips" : "standard")}");

                // --- Patch DEVMODE bytes ---
                var patched = (byte[])bytes.Clone();
                PatchDevModeDeviceName(patched, queueName);
                PatchDevModePaperSize(patched, targetPaper.Id, targetPaper.WidthTenths, targetPaper.HeightTenths);

                // A failed registry write is reported as registry-failed, carrying the write's
                // error text.
                var writeResult = WriteDevModePerUser(queueName, patched);
                if (!writeResult.Success)
                    return new AdapterRunResult
                    {
                        Success = false,
                        Error = "registry-failed",
                        Details = $"WriteDevModePerUser failed: {writeResult.Error}"
                    };

                return new AdapterRunResult
                {
                    Success = true,
                    Details = enabled
                        ? $"Configured HiTi strip cut via paper size '{targetPaper.Name}' (id={targetPaper.Id})"
                        : $"Configured HiTi standard via paper size '{targetPaper.Name}' (id={targetPaper.Id})"
                };
            }
            catch (Exception ex)
            {
                return new AdapterRunResult { Success = false, Error = "unsupported", Details = $"Paper size strategy failed: {ex.Message}" };
            }
        }

        /// <summary>
        /// Tests substrings of the upper-cased name. "Photo 2x6 strip" matches through 2X6 and
        /// STRIP, while "6x8" matches none of the fragments.
        /// </summary>
        private static bool IsStripPaperName(string name)
        {
            var upper = name.ToUpperInvariant();
            return upper.Contains("2CUT") || upper.Contains("2-CUT") || upper.Contains("2 CUT") ||
                   upper.Contains("2DIV") || upper.Contains("2-DIV") || upper.Contains("2 DIV") ||
                   upper.Contains("3CUT") || upper.Contains("3-CUT") || upper.Contains("3 CUT") ||
                   upper.Contains("3DIV") || upper.Contains("3-DIV") || upper.Contains("3 DIV") ||
                   upper.Contains("STRIP") || upper.Contains("HALF") || upper.Contains("2X6") ||
                   upper.Contains("2 X 6") || upper.Contains("5X15X2") ||
                   upper.Contains("2X6X2") || upper.Contains("DIVIDE");
        }

        /// <summary>
        /// Any name containing PC, such as "PC Size", counts as 4x6 here. Strip-named entries are
        /// excluded by the caller, not by this test.
        /// </summary>
        private static bool IsStandard4x6PaperName(string name)
        {
            var upper = name.ToUpperInvariant();
            return upper.Contains("4X6") || upper.Contains("4 X 6") ||
                   upper.Contains("10X15") || upper.Contains("10 X 15") ||
                   upper.Contains("PC") || upper.Contains("POSTCARD");
        }

        private static bool Is4x6Dimensions(int widthTenths, int heightTenths)
        {
            // 4x6 = 101.6mm x 152.4mm (10.16cm x 15.24cm) = 1016 x 1524 tenths
            var w = Math.Min(widthTenths, heightTenths);
            // Ordering the two values makes the test independent of orientation. 1520 x 1020
            // becomes w=1020 and h=1520 and passes, while 1270 x 1780 fails on both bounds.
            var h = Math.Max(widthTenths, heightTenths);
            // Tolerance ±5mm (50 tenths) for driver rounding
            return w >= 966 && w <= 1066 && h >= 1474 && h <= 1574;
        }

        /// <summary>
        /// Offsets follow the DEVMODEW layout, where the 32-character device name fills bytes 0 to
        /// 63. Arrays shorter than 84 bytes are left untouched, since the last field written ends
        /// at byte 83.
        /// </summary>
        private static void PatchDevModePaperSize(byte[] devMode, short paperId, int widthTenths, int heightTenths)
        {
            if (devMode.Length < 84) return;
            // dmFields at offset 72 (DEVMODEW): set DM_PAPERSIZE(2) + DM_PAPERLENGTH(4) + DM_PAPERWIDTH(8) = 14
            var fields = BitConverter.ToUInt32(devMode, 72) | 14u;
            // The OR keeps every flag already set in dmFields and adds the three paper flags. For
            // example, 0x00000001 becomes 0x0000000F.
            Array.Copy(BitConverter.GetBytes(fields), 0, devMode, 72, 4);
            // dmPaperSize at offset 78
            Array.Copy(BitConverter.GetBytes(paperId), 0, devMode, 78, 2);
            // dmPaperLength at offset 80, dmPaperWidth at offset 82
            Array.Copy(BitConverter.GetBytes((short)Math.Min(heightTenths, short.MaxValue)), 0, devMode, 80, 2);
            // Both lengths are clamped to short.MaxValue because the fields are 16-bit. A value of
            // 40000 tenths would be written as 32767.
            Array.Copy(BitConverter.GetBytes((short)Math.Min(widthTenths, short.MaxValue)), 0, devMode, 82, 2);
        }

        /// <summary>
        /// Calls DeviceCapabilitiesW once with no buffer to learn the count, then fills three
        /// buffers sized from it. Failures are logged, and whatever was collected is returned,
        /// possibly an empty list.
        /// </summary>
        private static List<PaperSizeEntry> EnumPaperSizes(string printerName)
        {
            var results = new List<PaperSizeEntry>();
            try
            {
                int count = NativeMethods.DeviceCapabilitiesW(printerName, null, DC_PAPERS, IntPtr.Zero, IntPtr.Zero);
                if (count <= 0) return results;

                // For a count of 5, the buffers are 10 bytes of ids, 640 bytes of names (64 UTF-16
                // characters each) and 40 bytes of width and height pairs.
                var papers = Marshal.AllocHGlobal(count * sizeof(short));
                var names = Marshal.AllocHGlobal(count * 128);
                var sizes = Marshal.AllocHGlobal(count * sizeof(int) * 2);
                try
                {
                    int paperCount = NativeMethods.DeviceCapabilitiesW(printerName, null, DC_PAPERS, papers, IntPtr.Zero);
                    int nameCount = NativeMethods.DeviceCapabilitiesW(printerName, null, DC_PAPERNAMES, names, IntPtr.Zero);
                    int sizeCount = NativeMethods.DeviceCapabilitiesW(printerName, null, DC_PAPERSIZE, sizes, IntPtr.Zero);

                    // The shortest of the three counts bounds the loop, so entry i pairs id, name
                    // and size from the same index. A -1 error from any call makes n negative, and
                    // nothing is added.
                    int n = Math.Min(Math.Min(paperCount, nameCount), sizeCount);
                    for (int i = 0; i < n; i++)
                    {
                        var id   = Marshal.ReadInt16(papers, i * sizeof(short));
                        // Paper names fill the full 64-char slot with no terminator when the name
                        // is that long. Reading a fixed 64 chars and then cutting at the first NUL
                        // covers both the full and the terminated case.
                        var name = Marshal.PtrToStringUni(names + i * 128, 64)?.Split('\0')[0].Trim() ?? "";
                        // Sizes are two 32-bit values per entry, width first, so entry i starts at
                        // byte i*8 and its height at byte i*8+4.
                        var w    = Marshal.ReadInt32(sizes, i * sizeof(int) * 2);
                        var h    = Marshal.ReadInt32(sizes, i * sizeof(int) * 2 + sizeof(int));
                        results.Add(new PaperSizeEntry(name, id, w, h));
                    }
                }
                finally
                {
                    // Freed in finally, so a throw while reading entries still releases all three
                    // buffers.
                    Marshal.FreeHGlobal(papers);
                    Marshal.FreeHGlobal(names);
                    Marshal.FreeHGlobal(sizes);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[HiTi] EnumPaperSizes failed: {ex.Message}");
            }
            return results;
        }

        /// <summary>
        /// Name comes from DC_PAPERNAMES, Id from DC_PAPERS, and both lengths from DC_PAPERSIZE in
        /// tenths of a millimetre.
        /// </summary>
        private record struct PaperSizeEntry(string Name, short Id, int WidthTenths, int HeightTenths);

        /// <summary>
        /// Reads either the default or the user ticket and locates the cutter feature with the same
        /// search as configuration. It then classifies the first Option's name: strips pass only
        /// for a strip-like name, and standard passes for any other name, including an empty one. A
        /// wrong mode gives mismatch, while missing tickets, missing features and exceptions give
        /// unsupported.
        /// </summary>
        private static AdapterVerifyResult TryVerifyCutterViaPrintTicket(string queueName, bool enabled, bool useDefault)
        {
            try
            {
                using var server = new PrintServer();
                using var queue = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(useDefault ? queue.DefaultPrintTicket : queue.UserPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = $"{(useDefault ? "Default" : "User")}PrintTicket not available" };

                var headerIdx = xml.IndexOf('<');
                if (headerIdx > 0) xml = xml.Substring(headerIdx);

                var doc = XDocument.Parse(xml);
                var cutterFeature = FindCutterFeature(doc) ?? FindAnyFeatureWithStripOptions(doc);
                if (cutterFeature is null)
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "No cutter feature found" };

                var optionName = cutterFeature
                    .Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                    ?.Attribute("name")?.Value ?? "";

                if (enabled)
                {
                    var isStrip = IsStripOption(optionName);
                    return new AdapterVerifyResult
                    {
                        Success = isStrip,
                        Error = isStrip ? null : "mismatch",
                        Details = $"Cutter option={optionName}"
                    };
                }
                else
                {
                    // Standard mode requested: cutter option must be a standard (no-cut) option
                    var isStandard = !IsStripOption(optionName);
                    return new AdapterVerifyResult
                    {
                        Success = isStandard,
                        Error = isStandard ? null : "mismatch",
                        Details = $"Cutter option={optionName}"
                    };
                }
            }
            catch (Exception ex)
            {
                return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = ex.Message };
            }
        }

        // ---- Shared helpers ----

        private static XElement? FindCutterFeature(XDocument doc)
        {
            // Returns the first matching Feature in document order. A broad match such as a media
            // type feature earlier in the ticket therefore wins over a later one named for the
            // cutter.
            return doc
                .Descendants()
                .Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase)
                            && (string?)e.Attribute("name") is not null
                            && IsCutterFeatureName((string?)e.Attribute("name")))
                .FirstOrDefault();
        }

        /// <summary>
        /// This deliberately includes broad names such as paper type, media type and layout, since
        /// drivers may put the cut choice there. UNDIVIDE does not count as a DIV or DIVIDE match.
        /// </summary>
        private static bool IsCutterFeatureName(string name)
        {
            // Example: "ns0000:CutterControl" matches through CUTTER and "psk:PageMediaType"
            // through MEDIATYPE, while "ns:Undivide" passes neither DIV test.
            var upper = name.ToUpperInvariant();
            return upper.Contains("CUTTER") ||
                   upper.Contains("CUTTERCONTROL") ||
                   upper.Contains("CUT_") ||
                   upper.Contains("_CUT") ||
                   (upper.Contains("DIVIDE") && !upper.Contains("UNDIVIDE")) ||
                   (upper.Contains("DIV") && !upper.Contains("UNDIVIDE")) ||
                   upper.Contains("STRIP") ||
                   upper.Contains("PAPERTYPE") ||
                   upper.Contains("PAPER_TYPE") ||
                   upper.Contains("MEDIATYPE") ||
                   upper.Contains("MEDIA_TYPE") ||
                   upper.Contains("PAGEMEDIATYPE") ||
                   upper.Contains("LAYOUT") ||
                   upper.Contains("PRINTTYPE") ||
                   upper.Contains("PRINT_TYPE") ||
                   upper.Contains("OUTPUTMODE") ||
                   upper.Contains("OUTPUT_MODE");
        }

        /// <summary>
        /// This case-insensitive test is shared by configuration, verification and feature search,
        /// so adding a fragment changes which options count as strips everywhere. "ns:Strip_2inch"
        /// matches; "ns:Standard" does not.
        /// </summary>
        private static bool IsStripOption(string name)
        {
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
        /// The fallback when no feature name looks cutter-related. It returns the first named
        /// Feature that owns at least one strip-like Option, or null.
        /// </summary>
        private static XElement? FindAnyFeatureWithStripOptions(XDocument doc)
        {
            return doc.Descendants()
                .Where(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) && (string?)e.Attribute("name") is not null)
                .FirstOrDefault(e => e.Descendants()
                    .Where(o => o.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase))
                    .Any(o => IsStripOption((string?)o.Attribute("name") ?? "")));
        }

        /// <summary>
        /// For strips, the first option containing 2INCH wins, otherwise the first strip-like
        /// option. For standard, the first containing STANDARD wins, otherwise the first non-strip
        /// option. With no match, FirstOrDefault returns a default tuple whose name is null.
        /// Example: ["ns:Off", "ns:Strip_2inch"] gives "ns:Strip_2inch" for strips and "ns:Off" for
        /// standard.
        /// </summary>
        private static string? FindDesiredOption(List<(XElement el, string name)> options, bool enabled)
        {
            if (enabled)
            {
                // Strip mode: prefer a 2INCH option, then any strip option
                var twoInch = options.FirstOrDefault(o =>
                    o.name.Contains("2INCH", StringComparison.OrdinalIgnoreCase)).name;
                if (!string.IsNullOrWhiteSpace(twoInch)) return twoInch;
                return options.FirstOrDefault(o => IsStripOption(o.name)).name;
            }
            else
            {
                // Standard mode: name containing "Standard", else first non-strip name
                var exactStd = options.FirstOrDefault(o =>
                    o.name.Contains("STANDARD", StringComparison.OrdinalIgnoreCase) ||
                    o.name.Contains("CUT_STANDARD", StringComparison.OrdinalIgnoreCase)).name;
                if (!string.IsNullOrWhiteSpace(exactStd)) return exactStd;
                return options.FirstOrDefault(o => !IsStripOption(o.name)).name;
            }
        }

        /// <summary>
        /// Finds a ParameterInit whose name contains PageDevmodeSnapshot and base64-decodes the
        /// text of its first Value descendant. Blank input, missing elements, blank values,
        /// malformed XML and invalid base64 all return null.
        /// </summary>
        private static byte[]? TryExtractDevModeSnapshotBytes(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                int headerIdx = xml.IndexOf('<');
                if (headerIdx > 0) xml = xml.Substring(headerIdx);

                var doc = XDocument.Parse(xml);
                var paramInit = doc.Descendants()
                    .Where(e => e.Name.LocalName.Equals("ParameterInit", StringComparison.OrdinalIgnoreCase)
                                && (string?)e.Attribute("name") is { } n
                                && n.Contains("PageDevmodeSnapshot", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                if (paramInit is null) return null;

                var valueEl = paramInit.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase));
                var base64 = valueEl?.Value ?? "";
                if (string.IsNullOrWhiteSpace(base64)) return null;

                return Convert.FromBase64String(base64.Trim());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The name is cut to 31 characters so that at least one NUL remains in the 32-character
        /// field. A 40-character queue name keeps its first 31 characters (62 bytes) followed by
        /// two zero bytes. All 64 bytes are overwritten, which clears any longer previous name.
        /// </summary>
        private static void PatchDevModeDeviceName(byte[] devModeBytes, string deviceName)
        {
            // dmDeviceName is first 32 chars of DEVMODE
            var name = (deviceName ?? "").Trim();
            if (name.Length > 31) name = name.Substring(0, 31);

            var nameBytes = new byte[64]; // 32 chars * 2 bytes, null padded
            var src = System.Text.Encoding.Unicode.GetBytes(name);
            Array.Copy(src, 0, nameBytes, 0, Math.Min(src.Length, nameBytes.Length - 2));
            Array.Copy(nameBytes, 0, devModeBytes, 0, Math.Min(64, devModeBytes.Length));
        }

        /// <summary>
        /// Stores the bytes as a binary value named after the queue under
        /// HKEY_CURRENT_USER\Printers\DevModePerUser, creating the key when it is missing. Failures
        /// come back as a result rather than an exception.
        /// </summary>
        private static RegistryWriteResult WriteDevModePerUser(string queueName, byte[] bytes)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Printers\DevModePerUser", true);
                if (key is null) return new RegistryWriteResult { Success = false, Error = "registry-open-failed" };
                key.SetValue(queueName, bytes, Microsoft.Win32.RegistryValueKind.Binary);
                return new RegistryWriteResult { Success = true };
            }
            catch (Exception ex)
            {
                return new RegistryWriteResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Error holds registry-open-failed or the exception message and is null on success.
        /// </summary>
        private sealed class RegistryWriteResult
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Serialises the ticket through SaveTo and decodes the bytes as UTF-8. Callers strip
        /// anything before the first '&lt;' before parsing.
        /// </summary>
        private static string PrintTicketToXml(PrintTicket ticket)
        {
            using var ms = new MemoryStream();
            ticket.SaveTo(ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Opens the printer with administer and use access and applies the DEVMODE through
        /// SetPrinter level 8. An open or SetPrinter failure throws InvalidOperationException with
        /// the last-error text; the caller looks for access denied in that message. The printer
        /// handle is closed on every path after a successful open.
        /// </summary>
        private static void SetQueueDefaultDevMode(string queueName, IntPtr pDevMode)
        {
            var pd = new NativeMethods.PRINTER_DEFAULTS
            {
                DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER | NativeMethods.PRINTER_ACCESS_USE,
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };

            if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref pd))
                throw new InvalidOperationException($"OpenPrinter failed: {NativeMethods.GetLastErrorMessage(queueName)}");

            try
            {
                var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = pDevMode };
                // Level 8 carries only a DEVMODE pointer. The struct is copied to unmanaged memory
                // for the call and freed right after, while the DEVMODE itself stays owned by the
                // caller.
                var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>());
                try
                {
                    Marshal.StructureToPtr(info8, ptr, false);
                    if (!NativeMethods.SetPrinterW(hPrinter, 8, ptr, 0))
                        throw new InvalidOperationException($"SetPrinter(PRINTER_INFO_8) failed: {NativeMethods.GetLastErrorMessage(queueName)}");
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
        }
    }
}
