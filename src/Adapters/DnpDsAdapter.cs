/*
 * Switches a DNP DS-series printer queue between standard prints and 2-inch strips by setting the
 * driver's DocumentCUTTERCONTROL print-ticket option to CUT_STANDARD or CUT_2INCH, and checks
 * which option is in effect. Configuring first tries a per-user route: it sets the option on the
 * source queue's UserPrintTicket, takes the DEVMODE snapshot embedded in that ticket, renames it
 * for the alive queue and stores it under HKCU\Printers\DevModePerUser. If no usable snapshot
 * comes back, it edits the alive queue's DefaultPrintTicket, then its UserPrintTicket, and finally
 * a PrinterDriverData value, in that order. Verifying reads driver data first, then the
 * UserPrintTicket, then the DefaultPrintTicket. Each helper opens its own PrintServer and queue,
 * so no state is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Xml.Linq;
using AlivePrintSpooler.Models;
using AlivePrintSpooler.WinSpool;
using Microsoft.Win32;

namespace AlivePrintSpooler.Adapters
{
    public sealed class DnpDsAdapter : IDriverAdapter
    {
        /// <summary>
        /// Identifier under which this adapter is known to the rest of the spooler.
        /// </summary>
        public string AdapterId => "dnp-ds";

        /// <summary>
        /// Case-insensitive name test. It needs a DNP marker ("dnp", "dp-ds", or a "dp-" prefix
        /// together with "ds") and also a series token ("ds" or "rx1"). For example, "DNP RX1hs
        /// DS620" passes on "dnp" and "ds", while "Generic Text Only" fails the first test.
        /// </summary>
        public bool Match(string driverName)
        {
            // Null, empty or blank driver names never match, which also keeps ToLowerInvariant
            // from running on null.
            if (string.IsNullOrWhiteSpace(driverName))
            {
                return false;
            }

            var n = driverName.ToLowerInvariant();

            // Examples:
            // - DNP DS-Series
            // - DP-DS Series1 DNP DS620
            // - DNP RX1hs DS620
            var hasDnp = n.Contains("dnp");
            // A "dp-" prefix alone is not enough; the name must also contain "ds" somewhere after
            // lowering.
            var hasDpDs = n.Contains("dp-ds") || (n.StartsWith("dp-") && n.Contains("ds"));
            var hasDs = n.Contains("ds") || n.Contains("rx1") || n.Contains("rx1hs");

            return (hasDnp || hasDpDs) && hasDs;
        }

        /// <summary>
        /// Standard mode means the 2-inch cut is turned off. All of the work and the fallback order
        /// live in SetTwoInchCut.
        /// </summary>
        public AdapterRunResult ConfigureStandard(string queueName)
        {
            return SetTwoInchCut(queueName, enabled: false);
        }

        /// <summary>
        /// Strips mode means the 2-inch cut is turned on, going through the same SetTwoInchCut path
        /// as standard mode.
        /// </summary>
        public AdapterRunResult ConfigureStrips(string queueName)
        {
            return SetTwoInchCut(queueName, enabled: true);
        }

        /// <summary>
        /// Checks that the cut is off, trying three sources in turn: driver data values, then the
        /// UserPrintTicket, then the DefaultPrintTicket. Only the first source that gives a
        /// definite answer is used.
        /// </summary>
        public AdapterVerifyResult VerifyStandard(string queueName)
        {
            // Standard mode must not have "2-inch cut" enabled.
            var cut = TryReadTwoInchCut(queueName);
            // A non-null driver-data value is final, whichever way it reads. The print tickets are
            // only consulted when no driver-data value can be found at all.
            if (cut != null)
            {
                return new AdapterVerifyResult
                {
                    Success = cut.Value == false,
                    Error = cut.Value == false ? null : "mismatch",
                    Details = $"2-inch cut is {(cut.Value ? "enabled" : "disabled")} (from DEVMODE)"
                };
            }

            // For DNP DS‑Series, the "2‑inch cut" toggle is a Document Feature:
            // PrintTicket: psf:Feature[@name contains "DocumentCUTTERCONTROL"] / psf:Option
            // The UserPrintTicket is checked before the DefaultPrintTicket.
            var userCut = TryVerifyCutterControlViaUserPrintTicket(queueName, enabled: false);
            // A mismatch on the user ticket is final, since that ticket is what the user prints
            // with. Any other failure is not: the next source is tried, and if every source fails
            // the result is "unsupported".
            if (userCut.Success || userCut.Error == "mismatch") return userCut;

            // Only a matching default ticket is returned. A mismatch here, like any other failure,
            // ends in the generic "unsupported" result below.
            var ticket = TryVerifyCutterControlViaDefaultPrintTicket(queueName, enabled: false);
            if (ticket.Success) return ticket;

            return new AdapterVerifyResult
            {
                Success = false,
                Error = "unsupported",
                Details = "DNP driver data key for 2-inch cut not found"
            };
        }

        /// <summary>
        /// Mirror image of VerifyStandard that expects the cut to be on (CUT_2INCH). The source
        /// order and the rule for when a result is final are the same.
        /// </summary>
        public AdapterVerifyResult VerifyStrips(string queueName)
        {
            var cut = TryReadTwoInchCut(queueName);
            // Driver data decides alone whenever TryReadTwoInchCut returns a value, so a different
            // ticket setting is not looked at.
            if (cut != null)
            {
                return new AdapterVerifyResult
                {
                    Success = cut.Value == true,
                    Error = cut.Value == true ? null : "mismatch",
                    Details = $"2-inch cut is {(cut.Value ? "enabled" : "disabled")} (from DEVMODE)"
                };
            }

            // For DNP DS‑Series, the "2‑inch cut" toggle is a Document Feature:
            // PrintTicket: psf:Feature[@name contains "DocumentCUTTERCONTROL"] / psf:Option
            // The UserPrintTicket is checked before the DefaultPrintTicket.
            var userCut = TryVerifyCutterControlViaUserPrintTicket(queueName, enabled: true);
            // As in VerifyStandard, a user-ticket mismatch is reported directly. Only
            // "unsupported" or "verify-failed" lets the default ticket be tried.
            if (userCut.Success || userCut.Error == "mismatch") return userCut;

            var ticket = TryVerifyCutterControlViaDefaultPrintTicket(queueName, enabled: true);
            if (ticket.Success) return ticket;

            return new AdapterVerifyResult
            {
                Success = false,
                Error = "unsupported",
                Details = "DNP driver data key for 2-inch cut not found"
            };
        }

        /// <summary>
        /// Returns the first path that finishes. The DevModePerUser write is tried first, then the
        /// DefaultPrintTicket edit (which can itself fall back to the UserPrintTicket), then a
        /// direct PrinterDriverData write that is verified afterwards.
        /// </summary>
        private static AdapterRunResult SetTwoInchCut(string queueName, bool enabled)
        {
            // Preferred path (no admin/elevation): copy DEVMODE snapshot from source queue,
            // patch its embedded dmDeviceName to the alive queue name, then write:
            // HKCU\Printers\DevModePerUser\<queueName> = (BINARY) bytes
            var source = InferSourceQueueName(queueName);
            // Without a source queue there is no snapshot to copy, so control goes straight to the
            // print-ticket fallback below.
            if (!string.IsNullOrWhiteSpace(source))
            {
                // For either mode, DocumentCUTTERCONTROL is set in the source queue's UserPrintTicket,
                // then that DEVMODE snapshot (with dmDeviceName patched) is copied into DevModePerUser
                // for the alive queue. Standard mode takes the source's default snapshot only when
                // that gives none.
                var bytes = enabled ? GetSnapshotBytesForSourceCutter(source, enabled: true) : GetSnapshotBytesForSourceCutter(source, enabled: false) ?? GetSnapshotBytesForSourceDefault(source);
                // Missing snapshots, and snapshots shorter than 128 bytes, are not used. The code
                // then falls through to the print-ticket fallback instead of writing a truncated
                // DEVMODE.
                if (bytes != null && bytes.Length >= 128)
                {
                    // Must run before the write, so that the stored DEVMODE carries the alive
                    // queue's name in dmDeviceName rather than the source queue's.
                    PatchDevModeDeviceName(bytes, queueName);
                    var write = WriteDevModePerUser(queueName, bytes);
                    if (!write.Success)
                    {
                        // Access problems are recognised by the exception text, which
                        // WriteDevModePerUser passes on as Error. Any other failure text is
                        // reported as "write-failed".
                        if ((write.Error ?? "").Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                        {
                            return new AdapterRunResult
                            {
                                Success = false,
                                Error = "access-denied",
                                Details = "Access denied while setting per-user printer preferences (DevModePerUser)"
                            };
                        }
                        return new AdapterRunResult { Success = false, Error = "write-failed", Details = write.Error ?? "Failed to write DevModePerUser" };
                    }
                    return new AdapterRunResult
                    {
                        Success = true,
                        Details = enabled
                            ? "Configured DS620 cut via per-user DEVMODE (DevModePerUser)"
                            : "Configured DS620 standard (no cut) via per-user DEVMODE (DevModePerUser)"
                    };
                }
            }

            // Fallback: try DefaultPrintTicket on OEM cutter feature (may be denied without admin).
            var ticketResult = TrySetCutterControlViaDefaultPrintTicket(queueName, enabled: enabled);
            // Of the ticket outcomes, only "unsupported" continues to the driver-data route.
            // Success, "access-denied" and every other error such as "verify-failed" or
            // "commit-failed" are returned unchanged.
            if (ticketResult.Success)
            {
                return ticketResult;
            }
            if (ticketResult.Error == "access-denied")
            {
                return ticketResult;
            }
            if (ticketResult.Error != "unsupported")
            {
                return ticketResult;
            }

            // Last resort: locate the driver's own value for the 2-inch cut and write the boolean
            // directly.
            var actual = PrinterDataReader.FindDnpTwoInchCutValueName(queueName);
            if (actual == null) return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cannot locate DNP '2-inch cut' setting in PrinterDriverData" };

            var writeResult = PrinterDataReader.WritePrinterDriverData(queueName, actual, enabled);
            if (!writeResult.Success)
            {
                return new AdapterRunResult { Success = false, Error = "write-failed", Details = writeResult.Error ?? "Failed to write PrinterDriverData" };
            }

            // VerifyStrips and VerifyStandard are instance methods, so a throwaway instance is
            // created. Verification checks driver data first, which is what was just written.
            var verify = enabled ? new DnpDsAdapter().VerifyStrips(queueName) : new DnpDsAdapter().VerifyStandard(queueName);
            if (!verify.Success)
            {
                return new AdapterRunResult { Success = false, Error = "verify-failed", Details = verify.Details ?? "Verification failed" };
            }

            return new AdapterRunResult { Success = true, Details = $"Set '{actual}' to {(enabled ? "enabled" : "disabled")} and verified" };
        }

        /// <summary>
        /// Works out which real queue an alive queue copies its settings from. The registry markers
        /// win; otherwise the name is parsed. Returns null when neither gives a name.
        /// </summary>
        private static string? InferSourceQueueName(string queueName)
        {
            // Prefer registry markers if present.
            try
            {
                // Any failure while reading the markers is swallowed, so a missing or unreadable
                // marker just leads to name parsing.
                var markers = PrinterDataReader.ReadAliveMarkers(queueName);
                if (!string.IsNullOrWhiteSpace(markers.AliveSourceQueueName))
                {
                    return markers.AliveSourceQueueName.Trim();
                }
            }
            catch
            {
                // ignore; fall back to name parsing
            }

            // Fallback: parse "Alive Strips:<source>" / "Alive Standard:<source>"
            if (queueName.StartsWith("Alive Strips:", StringComparison.OrdinalIgnoreCase) ||
                queueName.StartsWith("Alive Standard:", StringComparison.OrdinalIgnoreCase))
            {
                // Splits at the first colon. For "Alive Strips: DS620", the colon is at index 12,
                // and the text after it trims to "DS620". Any later colons stay part of the source
                // name.
                var idx = queueName.IndexOf(':');
                // A name that ends at the colon, such as "Alive Standard:", leaves nothing to take
                // and returns null.
                if (idx >= 0 && idx + 1 < queueName.Length)
                {
                    return queueName.Substring(idx + 1).Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the source queue's DefaultPrintTicket without changing it and extracts its
        /// embedded DEVMODE snapshot. Any exception, such as an unknown queue, gives null.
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
        /// Gets a DEVMODE snapshot with the cutter option already applied. It temporarily rewrites
        /// the source queue's UserPrintTicket, commits it, reads the snapshot back and then puts
        /// the original user ticket back. Returns null when the feature, its prefix or its Option
        /// element cannot be found, or on any exception.
        /// </summary>
        private static byte[]? GetSnapshotBytesForSourceCutter(string sourceQueueName, bool enabled)
        {
            try
            {
                using var server = new PrintServer();
                using var q = server.GetPrintQueue(sourceQueueName);

                // Start from whichever ticket already contains cutter feature (User > Default).
                var xml = PrintTicketToXml(q.UserPrintTicket);
                // The unmodified user ticket is kept so it can be restored after the snapshot is
                // taken.
                var originalUserXml = xml;
                if (string.IsNullOrWhiteSpace(xml))
                {
                    // An empty user ticket is replaced by the default ticket as the starting XML,
                    // so the same edit works either way.
                    xml = PrintTicketToXml(q.DefaultPrintTicket);
                }
                // Skips any bytes before the first '<' (for example a byte-order mark left by
                // UTF-8 decoding). If there is no '<' at all, Parse throws and the method returns
                // null.
                var idx = xml.IndexOf('<');
                if (idx > 0) xml = xml.Substring(idx);
                var doc = XDocument.Parse(xml);

                var feature = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                                         (string?)e.Attribute("name") is { } name &&
                                         name.Contains("DocumentCUTTERCONTROL", StringComparison.OrdinalIgnoreCase));
                if (feature == null) return null;

                var name = (string)feature.Attribute("name")!;
                // The OEM namespace prefix comes from the feature name. For
                // "oem:DocumentCUTTERCONTROL" the prefix is "oem", so the option becomes
                // "oem:CUT_2INCH" or "oem:CUT_STANDARD".
                var prefix = name.Contains(':') ? name.Split(':')[0] : null;
                // A feature name without a colon has no prefix to build a valid option name from,
                // so the source route is dropped.
                if (string.IsNullOrWhiteSpace(prefix)) return null;

                var desiredOption = $"{prefix}:{(enabled ? "CUT_2INCH" : "CUT_STANDARD")}";
                // Only the first Option under the feature is renamed. Its other content is left as
                // the driver wrote it.
                var option = feature.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                if (option == null) return null;
                option.SetAttributeValue("name", desiredOption);

                // XDocument.ToString leaves out the XML declaration, so it is put back in front
                // when the parsed ticket had one.
                var updatedXml = doc.Declaration == null
                    ? doc.ToString(SaveOptions.DisableFormatting)
                    : doc.Declaration.ToString() + "\n" + doc.ToString(SaveOptions.DisableFormatting);

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml)))
                {
                    var pt = new PrintTicket(ms);
                    // Committing to the source queue is what makes the driver rebuild the ticket
                    // and its PageDevmodeSnapshot with the new cutter option.
                    q.UserPrintTicket = pt;
                    q.Commit();
                }

                // The snapshot is taken from the ticket as read back after the commit, not from
                // the edited XML, so it reflects what the driver accepted.
                var outBytes = TryExtractDevModeSnapshotBytes(PrintTicketToXml(q.UserPrintTicket));

                // Restore UserPrintTicket to original state.
                try
                {
                    // Restoring only happens when the user ticket was non-empty at the start. If
                    // the default ticket was used as the starting point, the modified user ticket
                    // stays on the source queue.
                    if (!string.IsNullOrWhiteSpace(originalUserXml))
                    {
                        var orig = originalUserXml;
                        idx = orig.IndexOf('<');
                        if (idx > 0) orig = orig.Substring(idx);
                        using var ms2 = new MemoryStream(Encoding.UTF8.GetBytes(orig));
                        q.UserPrintTicket = new PrintTicket(ms2);
                        q.Commit();
                    }
                }
                catch
                {
                    // Ignore.
                }

                return outBytes;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Outcome of the registry write. Error holds either a fixed code or the exception message.
        /// </summary>
        private sealed class RegistryWriteResult
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Stores the DEVMODE bytes as a REG_BINARY value named after the queue. CreateSubKey opens
        /// the key, or creates it if it does not exist yet. Exceptions are turned into a failed
        /// result carrying their message, not thrown.
        /// </summary>
        private static RegistryWriteResult WriteDevModePerUser(string queueName, byte[] bytes)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Printers\DevModePerUser", writable: true);
                // CreateSubKey can return null without throwing, so this is reported as its own
                // error code.
                if (key == null)
                {
                    return new RegistryWriteResult { Success = false, Error = "registry-open-failed" };
                }

                // An existing value for the same queue name is overwritten, so the last call wins.
                key.SetValue(queueName, bytes, RegistryValueKind.Binary);
                return new RegistryWriteResult { Success = true };
            }
            catch (Exception ex)
            {
                return new RegistryWriteResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Pulls the binary DEVMODE out of a print ticket. It finds the first ParameterInit whose
        /// name contains PageDevmodeSnapshot and base64-decodes the text of its first Value
        /// descendant. Returns null for empty input, a missing node, an empty value, bad XML or bad
        /// base64.
        /// </summary>
        private static byte[]? TryExtractDevModeSnapshotBytes(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            try
            {
                var start = xml.IndexOf('<');
                if (start > 0) xml = xml.Substring(start);

                var doc = XDocument.Parse(xml);
                var node = doc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("ParameterInit", StringComparison.OrdinalIgnoreCase) &&
                    (string?)e.Attribute("name") is { } name &&
                    name.Contains("PageDevmodeSnapshot", StringComparison.OrdinalIgnoreCase));

                if (node == null)
                {
                    return null;
                }

                var valueNode = node.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase));
                var value = valueNode?.Value ?? "";
                if (string.IsNullOrWhiteSpace(value)) return null;

                // Invalid base64 throws FormatException, which the catch below turns into null.
                return Convert.FromBase64String(value.Trim());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the first 64 bytes of the buffer in place. Callers pass buffers of at least
        /// 128 bytes, so the name field is always fully covered.
        /// </summary>
        private static void PatchDevModeDeviceName(byte[] devModeBytes, string deviceName)
        {
            // dmDeviceName is the first 32 WCHARs (64 bytes) of DEVMODEW.
            var name = (deviceName ?? "").Trim();
            // At most 31 characters are kept, so the 32nd WCHAR slot stays zero and terminates the
            // name. For example, an 18-character name fills 36 bytes and leaves the remaining 28
            // bytes zero.
            if (name.Length > 31) name = name.Substring(0, 31);

            // A fresh zeroed 64-byte field is used, so any leftover characters from the source
            // queue's longer name are cleared as well.
            var dmDeviceName = new byte[64];
            var bytes = Encoding.Unicode.GetBytes(name);
            Array.Copy(bytes, 0, dmDeviceName, 0, Math.Min(bytes.Length, 62)); // leave null terminator as 0

            Array.Copy(dmDeviceName, 0, devModeBytes, 0, Math.Min(64, devModeBytes.Length));
        }

        /// <summary>
        /// Edits the alive queue's DefaultPrintTicket and commits it, reads it back to confirm,
        /// then converts the edited XML into a printer-default DEVMODE and writes it with
        /// PRINTER_INFO_8. An access-denied commit or DEVMODE write, or a failed conversion, sends
        /// the same edited XML to TrySetCutterControlViaUserPrintTicket. A missing ticket, feature,
        /// prefix or option returns "unsupported", which SetTwoInchCut treats as permission to try
        /// driver data.
        /// </summary>
        private static AdapterRunResult TrySetCutterControlViaDefaultPrintTicket(string queueName, bool enabled)
        {
            try
            {
                using var server = new PrintServer();
                using var q = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(q.DefaultPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };
                }

                // Some drivers emit extra XML preamble (seen as raw bytes); XML must start at '<'.
                var startIdx = xml.IndexOf('<');
                // Only a positive index is cut. With no '<' at all, Parse throws and the outer
                // catch reports "printticket-failed".
                if (startIdx > 0)
                {
                    xml = xml.Substring(startIdx);
                }

                var doc = XDocument.Parse(xml);

                var feature = doc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                    (string?)e.Attribute("name") is { } name &&
                    name.Contains("DocumentCUTTERCONTROL", StringComparison.OrdinalIgnoreCase));

                if (feature == null)
                {
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "CUTTERCONTROL feature not present in DefaultPrintTicket" };
                }

                var name = (string)feature.Attribute("name")!;
                var prefix = name.Contains(':') ? name.Split(':')[0] : null;
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "Cannot determine OEM namespace prefix for CUTTERCONTROL" };
                }

                var desiredOption = $"{prefix}:{(enabled ? "CUT_2INCH" : "CUT_STANDARD")}";

                var option = feature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                if (option == null)
                {
                    return new AdapterRunResult { Success = false, Error = "unsupported", Details = "CUTTERCONTROL option not found in DefaultPrintTicket" };
                }

                option.SetAttributeValue("name", desiredOption);

                var updatedXml = doc.Declaration == null
                    ? doc.ToString(SaveOptions.DisableFormatting)
                    : doc.Declaration.ToString() + "\n" + doc.ToString(SaveOptions.DisableFormatting);

                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                var pt = new PrintTicket(ms);
                try
                {
                    // Committing can throw PrintCommitAttributesException when the caller lacks
                    // the rights to change queue defaults.
                    q.DefaultPrintTicket = pt;
                    q.Commit();
                }
                catch (PrintCommitAttributesException cex)
                {
                    // When committing the DefaultPrintTicket is denied, fall back to committing
                    // the UserPrintTicket (no elevation).
                    var msg = cex.Message ?? "Access is denied";
                    if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        return TrySetCutterControlViaUserPrintTicket(queueName, updatedXml, desiredOption, enabled);
                    }
                    // Commit errors other than access denied go to the outer
                    // PrintCommitAttributesException handler and come back as "commit-failed".
                    throw;
                }

                // Verify by reading DefaultPrintTicket back.
                var verify = TryVerifyCutterControlViaDefaultPrintTicket(queueName, enabled);
                if (!verify.Success)
                {
                    return new AdapterRunResult { Success = false, Error = "verify-failed", Details = verify.Details };
                }

                // Also force the DEVMODE that drivers use for job start (does not require driver unload).
                var conv = PrintTicketNative.ConvertPrintTicketToDevMode(
                    queueName,
                    updatedXml,
                    PrintTicketNative.EDefaultDevmodeType.kPrinterDefaultDevmode,
                    PrintTicketNative.EPrintTicketScope.kPTJobScope);

                // The DefaultPrintTicket may already be committed at this point. The
                // UserPrintTicket is then set as well, and its verification decides the result.
                if (!conv.Success)
                {
                    // Fallback to UserPrintTicket if PrintTicket->DEVMODE conversion isn't available.
                    return TrySetCutterControlViaUserPrintTicket(queueName, updatedXml, desiredOption, enabled);
                }

                try
                {
                    try
                    {
                        // Writing PRINTER_INFO_8 opens the printer with administer access, so
                        // without elevation this throws and is retried through the user ticket.
                        SetQueueDefaultDevMode(queueName, conv.DevModePtr);
                    }
                    catch (Exception ex)
                    {
                        var msg = ex.Message ?? ex.ToString();
                        if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                        {
                            return TrySetCutterControlViaUserPrintTicket(queueName, updatedXml, desiredOption, enabled);
                        }

                        return new AdapterRunResult { Success = false, Error = "devmode-set-failed", Details = msg };
                    }
                }
                finally
                {
                    // Free convert buffer regardless.
                    try
                    {
                        // Runs on every exit from the try above, including both early returns, so
                        // the buffer from the conversion is always released.
                        PrintTicketNative.ReleaseMemory(conv.DevModePtr);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Success means all three steps finished: the ticket was committed, the read-back
                // matched, and the default DEVMODE was written.
                return new AdapterRunResult { Success = true, Details = $"DefaultPrintTicket set: DocumentCUTTERCONTROL={desiredOption}" };
            }
            catch (PrintCommitAttributesException ex)
            {
                // A null message is treated as access denied, so such failures are reported as
                // needing elevation.
                var msg = ex.Message ?? "Access is denied";
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required to set DefaultPrintTicket (Access is denied)" };
                }
                return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? ex.ToString();
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Elevation required to set DefaultPrintTicket (Access is denied)" };
                }
                return new AdapterRunResult { Success = false, Error = "printticket-failed", Details = msg };
            }
        }

        /// <summary>
        /// Applies an already edited ticket XML as the queue's UserPrintTicket, which per-user
        /// settings allow without elevation. It then confirms by reading the user ticket back. The
        /// whole ticket, not just the cutter option, replaces the current user ticket.
        /// </summary>
        private static AdapterRunResult TrySetCutterControlViaUserPrintTicket(string queueName, string updatedXml, string desiredOption, bool enabled)
        {
            try
            {
                using var server = new PrintServer();
                using var q = server.GetPrintQueue(queueName);

                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(updatedXml));
                var pt = new PrintTicket(ms);
                q.UserPrintTicket = pt;
                q.Commit();

                // Verify correctness.
                var verify = TryVerifyCutterControlViaUserPrintTicket(queueName, enabled);
                if (!verify.Success)
                {
                    return new AdapterRunResult { Success = false, Error = "verify-failed", Details = verify.Details };
                }

                return new AdapterRunResult { Success = true, Details = $"UserPrintTicket set: DocumentCUTTERCONTROL={desiredOption} (no admin)" };
            }
            catch (PrintCommitAttributesException pex)
            {
                var msg = pex.Message ?? "Access is denied";
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting UserPrintTicket" };
                }
                return new AdapterRunResult { Success = false, Error = "commit-failed", Details = msg };
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? ex.ToString();
                if (msg.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    return new AdapterRunResult { Success = false, Error = "access-denied", Details = "Access is denied while setting UserPrintTicket" };
                }
                return new AdapterRunResult { Success = false, Error = "printticket-failed", Details = msg };
            }
        }

        /// <summary>
        /// Opens the queue with PRINTER_ACCESS_USE and sets PRINTER_INFO_9, the per-user DEVMODE.
        /// The DEVMODE memory belongs to the caller; only the small struct buffer is allocated and
        /// freed here. Failures are thrown as InvalidOperationException.
        /// </summary>
        private static void SetQueueUserDevMode(string queueName, nint pDevMode)
        {
            // Use PRINTER_INFO_9 (per-user). Requires document access (valid pDevMode).
            var defs = new NativeMethods.PRINTER_DEFAULTS
            {
                DesiredAccess = NativeMethods.PRINTER_ACCESS_USE,
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };

            if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defs))
            {
                throw new InvalidOperationException($"OpenPrinter failed: {NativeMethods.GetLastErrorMessage(queueName)}");
            }

            try
            {
                var info9 = new NativeMethods.PRINTER_INFO_9 { pDevMode = pDevMode };
                // The unmanaged buffer holds only the PRINTER_INFO_9 struct, whose single field
                // points at the caller's DEVMODE.
                var size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.PRINTER_INFO_9>();
                var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                try
                {
                    // The buffer is freshly allocated, so there is no old content to destroy,
                    // hence fDeleteOld is false.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(info9, buf, false);
                    if (!NativeMethods.SetPrinterW(hPrinter, 9, buf, 0))
                    {
                        throw new InvalidOperationException($"SetPrinter(PRINTER_INFO_9) failed: {NativeMethods.GetLastErrorMessage(queueName)}");
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
                }
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Same pattern as SetQueueUserDevMode, but at level 8, the queue-wide default DEVMODE,
        /// opened with administer access. The exception text reaches the caller, which checks it
        /// for "Access is denied".
        /// </summary>
        private static void SetQueueDefaultDevMode(string queueName, nint pDevMode)
        {
            // Use PRINTER_INFO_8 (global default devmode).
            // Requires ADMINISTER access for writing.
            var defs = new NativeMethods.PRINTER_DEFAULTS
            {
                DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER | NativeMethods.PRINTER_ACCESS_USE,
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };

            // Without administer rights the failure usually happens here, before SetPrinter is
            // reached.
            if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defs))
            {
                throw new InvalidOperationException($"OpenPrinter failed: {NativeMethods.GetLastErrorMessage(queueName)}");
            }

            try
            {
                var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = pDevMode };
                var size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>();
                var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(info8, buf, false);
                    if (!NativeMethods.SetPrinterW(hPrinter, 8, buf, 0))
                    {
                        throw new InvalidOperationException($"SetPrinter(PRINTER_INFO_8) failed: {NativeMethods.GetLastErrorMessage(queueName)}");
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
                }
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Reads the alive queue's DefaultPrintTicket and compares the first Option under the
        /// cutter feature with the prefixed CUT_2INCH or CUT_STANDARD name, ignoring case. A
        /// missing ticket, feature or prefix gives "unsupported"; any exception gives
        /// "verify-failed".
        /// </summary>
        private static AdapterVerifyResult TryVerifyCutterControlViaDefaultPrintTicket(string queueName, bool enabled)
        {
            try
            {
                using var server = new PrintServer();
                using var q = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(q.DefaultPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "DefaultPrintTicket not available" };
                }

                var startIdx = xml.IndexOf('<');
                if (startIdx > 0)
                {
                    xml = xml.Substring(startIdx);
                }

                var doc = XDocument.Parse(xml);

                var feature = doc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                    (string?)e.Attribute("name") is { } name &&
                    name.Contains("DocumentCUTTERCONTROL", StringComparison.OrdinalIgnoreCase));

                if (feature == null)
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "CUTTERCONTROL feature not present in DefaultPrintTicket" };
                }

                var name = (string)feature.Attribute("name")!;
                var prefix = name.Contains(':') ? name.Split(':')[0] : null;
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "Cannot determine OEM namespace prefix" };
                }

                var desired = $"{prefix}:{(enabled ? "CUT_2INCH" : "CUT_STANDARD")}";
                var option = feature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                // A missing Option element or name attribute becomes an empty string, which never
                // equals the desired name and so reports "mismatch".
                var actual = (string?)option?.Attribute("name") ?? "";

                var match = string.Equals(actual, desired, StringComparison.OrdinalIgnoreCase);
                return new AdapterVerifyResult
                {
                    Success = match,
                    Error = match ? null : "mismatch",
                    Details = $"DocumentCUTTERCONTROL={actual}"
                };
            }
            catch (Exception ex)
            {
                return new AdapterVerifyResult { Success = false, Error = "verify-failed", Details = ex.Message };
            }
        }

        /// <summary>
        /// Same check as the DefaultPrintTicket version, applied to the UserPrintTicket. The Verify
        /// methods treat its "mismatch" as final, while "unsupported" and "verify-failed" let them
        /// try the next source.
        /// </summary>
        private static AdapterVerifyResult TryVerifyCutterControlViaUserPrintTicket(string queueName, bool enabled)
        {
            try
            {
                using var server = new PrintServer();
                using var q = server.GetPrintQueue(queueName);

                var xml = PrintTicketToXml(q.UserPrintTicket);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "UserPrintTicket not available" };
                }

                var startIdx = xml.IndexOf('<');
                if (startIdx > 0)
                {
                    xml = xml.Substring(startIdx);
                }

                var doc = XDocument.Parse(xml);

                var feature = doc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName.Equals("Feature", StringComparison.OrdinalIgnoreCase) &&
                    (string?)e.Attribute("name") is { } name &&
                    name.Contains("DocumentCUTTERCONTROL", StringComparison.OrdinalIgnoreCase));

                if (feature == null)
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "CUTTERCONTROL feature not present in UserPrintTicket" };
                }

                var name = (string)feature.Attribute("name")!;
                var prefix = name.Contains(':') ? name.Split(':')[0] : null;
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    return new AdapterVerifyResult { Success = false, Error = "unsupported", Details = "Cannot determine OEM namespace prefix" };
                }

                var desired = $"{prefix}:{(enabled ? "CUT_2INCH" : "CUT_STANDARD")}";
                var option = feature.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("Option", StringComparison.OrdinalIgnoreCase));
                var actual = (string?)option?.Attribute("name") ?? "";
                var match = string.Equals(actual, desired, StringComparison.OrdinalIgnoreCase);

                return new AdapterVerifyResult
                {
                    Success = match,
                    Error = match ? null : "mismatch",
                    Details = $"UserPrintTicket DocumentCUTTERCONTROL={actual}"
                };
            }
            catch (Exception ex)
            {
                return new AdapterVerifyResult { Success = false, Error = "verify-failed", Details = ex.Message };
            }
        }

        /// <summary>
        /// Serializes a ticket to a string by saving it to memory and decoding it as UTF-8. A
        /// leading byte-order mark survives as a character, which is why every caller cuts the text
        /// back to the first '&lt;'.
        /// </summary>
        private static string PrintTicketToXml(PrintTicket ticket)
        {
            using (var ms = new MemoryStream())
            {
                ticket.SaveTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Asks the driver for its current DEVMODE through DocumentPropertiesW and writes it back
        /// as the queue default through PRINTER_INFO_8, using administer access.
        /// </summary>
        private static void RefreshDefaultDevMode(string queueName)
        {
            var defs = new NativeMethods.PRINTER_DEFAULTS
            {
                DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER | NativeMethods.PRINTER_ACCESS_USE,
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };

            if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defs))
            {
                throw new InvalidOperationException($"OpenPrinter failed: {NativeMethods.GetLastErrorMessage(queueName)}");
            }

            try
            {
                // With a null output buffer and mode 0, DocumentPropertiesW returns the number of
                // bytes the full DEVMODE needs. That value sizes the allocation below.
                var needed = NativeMethods.DocumentPropertiesW(IntPtr.Zero, hPrinter, queueName, IntPtr.Zero, IntPtr.Zero, 0);
                // Sizes of zero or less, or above 64000 bytes, are rejected before any memory is
                // allocated.
                if (needed <= 0 || needed > 64000)
                {
                    throw new InvalidOperationException("DocumentProperties returned invalid size");
                }

                var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
                try
                {
                    // DM_OUT_BUFFER makes the driver fill the buffer; a negative return means the
                    // call failed.
                    var res = NativeMethods.DocumentPropertiesW(IntPtr.Zero, hPrinter, queueName, buf, IntPtr.Zero, NativeMethods.DM_OUT_BUFFER);
                    if (res < 0)
                    {
                        throw new InvalidOperationException("DocumentProperties failed");
                    }

                    var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = buf };
                    var size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>();
                    var buf2 = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                    try
                    {
                        System.Runtime.InteropServices.Marshal.StructureToPtr(info8, buf2, false);
                        if (!NativeMethods.SetPrinterW(hPrinter, 8, buf2, 0))
                        {
                            throw new InvalidOperationException($"SetPrinter(PRINTER_INFO_8) failed: {NativeMethods.GetLastErrorMessage(queueName)}");
                        }
                    }
                    finally
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(buf2);
                    }
                }
                finally
                {
                    // Freed only after SetPrinter has returned, since the PRINTER_INFO_8 struct
                    // points into this buffer.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
                }
            }
            finally
            {
                NativeMethods.ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Reads the cut setting from driver data: true, false, or null when the setting cannot be
        /// found. It uses the DNP value found by name if one exists, otherwise the FeatureKeyword
        /// pair.
        /// </summary>
        private static bool? TryReadTwoInchCut(string queueName)
        {
            var valueName = PrinterDataReader.FindDnpTwoInchCutValueName(queueName);
            if (valueName != null)
            {
                return PrinterDataReader.ReadPrinterDriverDataAsBool(queueName, valueName);
            }

            // Fallback: infer from FeatureKeywordSize/FeatureKeyword length heuristics.
            var ksize = PrinterDataReader.ReadPrinterDriverDataDword(queueName, "FeatureKeywordSize") ?? 0;
            var kbytes = PrinterDataReader.ReadPrinterDriverDataBinary(queueName, "FeatureKeyword");
            // Only a 2-byte keyword is read, as a little-endian UInt16, where any non-zero value
            // means enabled. For example, the bytes 01 00 give 1, so the result is true.
            if (ksize == 2 && kbytes != null && kbytes.Length >= 2)
            {
                return BitConverter.ToUInt16(kbytes, 0) != 0;
            }

            return null;
        }
    }
}
