/*
 * Turns one existing Windows print queue into two local queues, "Alive Standard" and "Alive
 * Strips", on the same driver and port. The source's DEVMODE, driver data and Alive markers are
 * copied onto them, and a driver-specific adapter then configures and verifies each one.
 * EnsureTwoQueues runs the whole sequence in a fixed order: the standard queue is created before
 * the strips queue, and for each queue the adapter configures before it verifies. All outcomes go
 * into one EnsureQueuesResult, which EnsureQueue also writes to when it fails, so the first
 * specific error code that is set is the one kept. System.Printing DLL failures inside adapter
 * calls become warnings, and the step is treated as passed.
 */
using AlivePrintSpooler.Adapters;
using AlivePrintSpooler.Models;
using System.Runtime.InteropServices;

namespace AlivePrintSpooler.WinSpool;

internal static class QueueProvisioner
{
    /// <summary>
    /// SelectAdapterByDriver walks this array in order and returns the first adapter whose Match
    /// accepts the driver name, so the order of entries decides which adapter wins.
    /// </summary>
    private static readonly IDriverAdapter[] Adapters = {
        new DnpDsAdapter(),
        new HiTiAdapter(),
        new MitsubishiAdapter(),
        new GenericAdapter()
    };

    /// <summary>
    /// Every path returns the same result object. A failure sets Success false with ErrorCode and
    /// ErrorMessage, while steps that are not fatal only add to Warnings or Errors. forceRecreate
    /// is passed to EnsureQueue for both queues.
    /// </summary>
    public static EnsureQueuesResult EnsureTwoQueues(string sourceQueueName, bool forceRecreate = false)
    {
        var result = new EnsureQueuesResult { SourceQueueName = sourceQueueName };

        // A null result means the source queue could not be read, and nothing is created in that
        // case.
        var source = PrinterInfoReader.TryGetInfoAndDevMode(sourceQueueName);
        if (source == null)
        {
            result.Success = false;
            result.ErrorCode = "source-not-found";
            result.ErrorMessage = $"Source printer queue '{sourceQueueName}' not found";
            return result;
        }

        result.DriverName = source.Value.DriverName;
        result.PortName = source.Value.PortName;
        result.PrintProcessor = source.Value.PrintProcessor;
        result.DataType = source.Value.DataType;

        // Both names share one sanitized suffix. For example, "Office: Printer" becomes "Office_
        // Printer", giving "Alive Standard: Office_ Printer" and "Alive Strips: Office_ Printer".
        var baseSuffix = SanitizeBaseName(sourceQueueName);
        result.StandardQueueName = $"Alive Standard: {baseSuffix}";
        result.StripsQueueName = $"Alive Strips: {baseSuffix}";
        // The same key is written into both queues' markers and is compared again by EnsureQueue
        // on later runs to recognise queues this code made.
        result.AlivePhysicalKey = PrinterDataReader.ComputeAlivePhysicalKey(result.DriverName, result.PortName, sourceQueueName);

        // EnsureQueue may already have set a specific code such as queue-name-conflict. The ??=
        // keeps that code and only falls back to the generic one when none was set.
        if (!EnsureQueue(result.StandardQueueName, "standard", result.DriverName, result.PortName, result.PrintProcessor, result.DataType, result.AlivePhysicalKey, sourceQueueName, source.Value.DevModeBytes, forceRecreate, result))
        {
            result.Success = false;
            result.ErrorCode ??= "standard-failed";
            result.ErrorMessage ??= "Failed to ensure standard queue";
            return result;
        }

        if (!EnsureQueue(result.StripsQueueName, "strips", result.DriverName, result.PortName, result.PrintProcessor, result.DataType, result.AlivePhysicalKey, sourceQueueName, source.Value.DevModeBytes, forceRecreate, result))
        {
            result.Success = false;
            result.ErrorCode ??= "strips-failed";
            result.ErrorMessage ??= "Failed to ensure strips queue";
            return result;
        }

        // Runs only after both queues exist. A failed copy is a warning, not a failure.
        try
        {
            PrinterDataReader.CopyPrinterDriverData(sourceQueueName, result.StandardQueueName, null);
            PrinterDataReader.CopyPrinterDriverData(sourceQueueName, result.StripsQueueName, null);
        }
        catch (Exception ex)
        {
            result.Warnings.Add("Failed to copy PrinterDriverData defaults: " + ex.Message);
        }

        // Markers are written here again because EnsureQueue returns early without writing them
        // when it reuses a queue or cannot delete one. Unlike in EnsureQueue, a failure at this
        // point is only a warning.
        try
        {
            PrinterDataReader.WriteAliveMarkers(result.StandardQueueName, result.AlivePhysicalKey, "standard", sourceQueueName);
            PrinterDataReader.WriteAliveMarkers(result.StripsQueueName, result.AlivePhysicalKey, "strips", sourceQueueName);
        }
        catch (Exception ex)
        {
            result.Warnings.Add("Failed to write Alive markers: " + ex.Message);
        }

        // The adapter is chosen from the source's driver name, and its id is recorded so callers
        // can see which one ran.
        var adapter = SelectAdapter(result.DriverName);
        result.AdapterId = adapter.AdapterId;

        // Use adapter methods which may throw DLL errors - handle gracefully
        AdapterRunResult runStandard;
        // Only exceptions that IsWpfDllException accepts are caught here; any other exception
        // propagates out of EnsureTwoQueues. The substitute successful result lets the flow
        // continue with whatever defaults the queue already has.
        try
        {
            runStandard = adapter.ConfigureStandard(result.StandardQueueName);
        }
        catch (Exception ex) when (IsWpfDllException(ex))
        {
            result.Warnings.Add($"System.Printing DLL error during configureStandard (WPF subsystem unavailable): {ex.GetBaseException().Message}");
            runStandard = new AdapterRunResult { Success = true, Details = "Skipped (System.Printing unavailable); using existing queue configuration" };
        }

        // The text is trimmed so a null Details leaves no trailing space. For example, Error "x"
        // with no Details gives "Adapter configureStandard failed: x". An access-denied error maps
        // to elevation-required, and any other error maps to standard-config-failed.
        if (!runStandard.Success)
        {
            result.Errors.Add(("Adapter configureStandard failed: " + (runStandard.Error ?? "error") + " " + runStandard.Details).Trim());

            if (string.Equals(runStandard.Error, "access-denied", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.ErrorCode = "elevation-required";
                result.ErrorMessage = "Elevation required to configure printer defaults (Access is denied)";
                return result;
            }

            result.Success = false;
            result.ErrorCode = "standard-config-failed";
            result.ErrorMessage = runStandard.Details ?? "Failed to configure standard queue defaults";
            return result;
        }

        // Verification is reached only after configureStandard succeeded or was skipped.
        AdapterVerifyResult verifyStandard;
        try
        {
            verifyStandard = adapter.VerifyStandard(result.StandardQueueName);
        }
        catch (Exception ex) when (IsWpfDllException(ex))
        {
            result.Warnings.Add($"System.Printing DLL error during verifyStandard: {ex.GetBaseException().Message}");
            verifyStandard = new AdapterVerifyResult { Success = true, Details = "Skipped verification (System.Printing unavailable)" };
        }

        if (!verifyStandard.Success)
        {
            result.Errors.Add(("Adapter verifyStandard failed: " + (verifyStandard.Error ?? "error") + " " + verifyStandard.Details).Trim());

            if (string.Equals(verifyStandard.Error, "access-denied", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.ErrorCode = "elevation-required";
                result.ErrorMessage = "Elevation required to configure printer defaults (Access is denied)";
                return result;
            }

            result.Success = false;
            result.ErrorCode = "standard-verify-failed";
            result.ErrorMessage = verifyStandard.Details ?? "Failed to verify standard queue defaults";
            return result;
        }

        AdapterRunResult runStrips;
        try
        {
            runStrips = adapter.ConfigureStrips(result.StripsQueueName);
        }
        catch (Exception ex) when (IsWpfDllException(ex))
        {
            result.Warnings.Add($"System.Printing DLL error during configureStrips: {ex.GetBaseException().Message}");
            runStrips = new AdapterRunResult { Success = true, Details = "Skipped (System.Printing unavailable); using existing queue configuration" };
        }

        // Strips failures are sorted differently from standard ones. "unsupported" is not fatal:
        // StripsSupported becomes false, the details go to Errors, and the call can still end with
        // Success true. Access-denied and every other error end the call, and those two cases add
        // nothing to Errors.
        if (!runStrips.Success)
        {
            if (string.Equals(runStrips.Error, "access-denied", StringComparison.OrdinalIgnoreCase))
            {
                result.Success = false;
                result.ErrorCode = "elevation-required";
                result.ErrorMessage = "Elevation required to configure strip cut defaults (Access is denied)";
                return result;
            }

            if (string.Equals(runStrips.Error, "unsupported", StringComparison.OrdinalIgnoreCase))
            {
                result.StripsSupported = false;
                result.Errors.Add(runStrips.Details ?? "This printer driver does not support programmatic strip cut configuration");
            }
            else
            {
                result.Success = false;
                result.ErrorCode = "strips-config-failed";
                result.ErrorMessage = runStrips.Details ?? "Failed to configure strips queue defaults";
                return result;
            }
        }
        else
        {
            // Verification runs only when configuration succeeded. StripsSupported mirrors its
            // outcome, and a failed verify other than access-denied is recorded in Errors without
            // failing the whole call.
            AdapterVerifyResult verifyStrips;
            try
            {
                verifyStrips = adapter.VerifyStrips(result.StripsQueueName);
            }
            catch (Exception ex) when (IsWpfDllException(ex))
            {
                result.Warnings.Add($"System.Printing DLL error during verifyStrips: {ex.GetBaseException().Message}");
                verifyStrips = new AdapterVerifyResult { Success = true, Details = "Skipped verification (System.Printing unavailable)" };
            }

            result.StripsSupported = verifyStrips.Success;
            if (!verifyStrips.Success)
            {
                result.Errors.Add(("Adapter verifyStrips failed: " + (verifyStrips.Error ?? "error") + " " + verifyStrips.Details).Trim());

                if (string.Equals(verifyStrips.Error, "access-denied", StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = false;
                    result.ErrorCode = "elevation-required";
                    result.ErrorMessage = "Elevation required to configure strip cut defaults (Access is denied)";
                    return result;
                }
            }
        }

        // Success is true here even when Errors or Warnings are non-empty, for example after
        // unsupported strips or a failed strips verify.
        result.Success = true;
        return result;
    }

    /// <summary>
    /// Returns true when a queue with this name is usable, whether it was reused, recreated, or
    /// kept after a failed delete. On false it has already written Success, ErrorCode and
    /// ErrorMessage into result.
    /// </summary>
    private static bool EnsureQueue(
        string queueName,
        string mode,
        string driverName,
        string portName,
        string printProcessor,
        string dataType,
        string alivePhysicalKey,
        string sourceQueueName,
        byte[]? sourceDevModeBytes,
        bool forceRecreate,
        EnsureQueuesResult result)
    {
        var existing = PrinterInfoReader.TryGetPrinterInfo(queueName);
        if (existing != null)
        {
            // Beyond the key or source-name check, the marker must show the queue as Alive-managed
            // and its mode must equal the requested one, so a strips queue is never reused as the
            // standard queue.
            var markers = PrinterDataReader.ReadAliveMarkers(queueName);
            // A key made before the source moved to another driver or port no longer matches,
            // so the source queue name marker recognises the queue as well.
            var markersMatch = markers.AliveManaged
                && (string.Equals(markers.AlivePhysicalKey, alivePhysicalKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(markers.AliveSourceQueueName, sourceQueueName, StringComparison.OrdinalIgnoreCase))
                && string.Equals(markers.AliveMode, mode, StringComparison.OrdinalIgnoreCase);

            // Driver and port are compared with the source's current values, ignoring case.
            var expectedDriverMatch = string.Equals(existing.DriverName, driverName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.PortName, portName, StringComparison.OrdinalIgnoreCase);

            // If markers and driver both match, the queue is reused unless forceRecreate is set.
            // If markers match but the driver or port differs, it falls through to delete and
            // recreate. If markers do not match, the queue is left untouched and reported as a
            // conflict, whatever its driver.
            if (markersMatch && expectedDriverMatch)
            {
                if (!forceRecreate)
                    return true;
            }
            else if (!markersMatch)
            {
                result.Success = false;
                result.ErrorCode = "queue-name-conflict";
                result.ErrorMessage = $"Queue '{queueName}' already exists but is not managed by Alive";
                return false;
            }

            // After an access-denied delete the old queue stays with its old driver and port, and
            // returns true so the adapter configures it in place. Any other delete error is fatal
            // as delete-failed.
            try
            {
                DeleteQueue(queueName);
            }
            catch (Exception ex)
            {
                // If we can't delete an existing queue (common without elevation), continue and try to (re)configure it in-place.
                if ((ex.Message ?? ex.ToString()).Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add($"Could not delete existing Alive queue '{queueName}' (Access is denied). Reconfiguring in place.");
                    return true;
                }

                result.Success = false;
                result.ErrorCode = "delete-failed";
                result.ErrorMessage = $"Failed to delete existing Alive queue '{queueName}': {ex.Message}";
                return false;
            }
        }

        // Reached when no queue existed or the old one was deleted.
        try
        {
            CreateQueue(queueName, driverName, portName, printProcessor, dataType);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorCode = "create-failed";
            result.ErrorMessage = $"Failed to create queue '{queueName}': {ex.Message}";
            return false;
        }

        // Skipped when the source gave no DEVMODE bytes or an empty array. A failure here only
        // warns, so the queue keeps the driver's own defaults.
        try
        {
            if (sourceDevModeBytes != null && sourceDevModeBytes.Length > 0)
                SetQueueDevMode(queueName, sourceDevModeBytes);
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Failed to copy DEVMODE defaults to '{queueName}': {ex.Message}");
        }

        // Marker writing is fatal here because the check above treats an existing queue whose
        // markers do not match as a name conflict on a later run.
        try
        {
            PrinterDataReader.WriteAliveMarkers(queueName, alivePhysicalKey, mode, sourceQueueName);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorCode = "marker-write-failed";
            result.ErrorMessage = $"Failed to write Alive markers for '{queueName}': {ex.Message}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A blank print processor becomes "WinPrint" and a blank data type becomes "RAW". The null
    /// server name in AddPrinterW targets the local machine. The returned handle is closed at once
    /// because only creation is needed, and every string and the struct buffer are freed in finally
    /// whether AddPrinterW succeeds or throws.
    /// </summary>
    private static void CreateQueue(string queueName, string driverName, string portName, string printProcessor, string dataType)
    {
        var info = new NativeMethods.PRINTER_INFO_2
        {
            pPrinterName = Marshal.StringToHGlobalUni(queueName),
            pPortName = Marshal.StringToHGlobalUni(portName),
            pDriverName = Marshal.StringToHGlobalUni(driverName),
            pPrintProcessor = Marshal.StringToHGlobalUni(string.IsNullOrWhiteSpace(printProcessor) ? "WinPrint" : printProcessor),
            pDatatype = Marshal.StringToHGlobalUni(string.IsNullOrWhiteSpace(dataType) ? "RAW" : dataType),
            Attributes = NativeMethods.PRINTER_ATTRIBUTE_LOCAL
        };

        // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
        // structure to release.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.PRINTER_INFO_2>());
        try
        {
            Marshal.StructureToPtr(info, ptr, fDeleteOld: false);
            var hPrinter = NativeMethods.AddPrinterW(null, 2, ptr);
            if (hPrinter == IntPtr.Zero)
                throw new InvalidOperationException("AddPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));

            NativeMethods.ClosePrinter(hPrinter);
        }
        finally
        {
            Marshal.FreeHGlobal(info.pPrinterName);
            Marshal.FreeHGlobal(info.pPortName);
            Marshal.FreeHGlobal(info.pDriverName);
            Marshal.FreeHGlobal(info.pPrintProcessor);
            Marshal.FreeHGlobal(info.pDatatype);
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Opens with administer access, which DeletePrinter needs, and closes the handle in finally
    /// whatever the outcome. EnsureQueue looks for "Access is denied" in the exception messages
    /// thrown here.
    /// </summary>
    private static void DeleteQueue(string queueName)
    {
        var defaults = new NativeMethods.PRINTER_DEFAULTS
        {
            DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER,
            pDatatype = IntPtr.Zero,
            pDevMode = IntPtr.Zero
        };

        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defaults))
        {
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
        }

        try
        {
            if (!NativeMethods.DeletePrinter(hPrinter))
            {
                throw new InvalidOperationException("DeletePrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Sets the queue's default DEVMODE through PRINTER_INFO_8 with the source bytes copied
    /// unchanged. The native copy lives only until SetPrinterW returns.
    /// </summary>
    private static void SetQueueDevMode(string queueName, byte[] devModeBytes)
    {
        var defaults = new NativeMethods.PRINTER_DEFAULTS
        {
            DesiredAccess = NativeMethods.PRINTER_ACCESS_ADMINISTER,
            pDatatype = IntPtr.Zero,
            pDevMode = IntPtr.Zero
        };

        // Administer access is requested because SetPrinterW changes the queue's defaults.
        if (!NativeMethods.OpenPrinterW(queueName, out var hPrinter, ref defaults))
        {
            throw new InvalidOperationException("OpenPrinter failed: " + NativeMethods.GetLastErrorMessage(queueName));
        }

        try
        {
            // The DEVMODE bytes are copied into unmanaged memory that the PRINTER_INFO_8 pointer
            // refers to. Both buffers are freed in the inner finally once SetPrinterW returns or
            // throws.
            var pDevMode = Marshal.AllocHGlobal(devModeBytes.Length);
            Marshal.Copy(devModeBytes, 0, pDevMode, devModeBytes.Length);

            var info8 = new NativeMethods.PRINTER_INFO_8 { pDevMode = pDevMode };
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.PRINTER_INFO_8>());
            Marshal.StructureToPtr(info8, ptr, fDeleteOld: false);
            try
            {
                // Level 8 sets the queue's global default DEVMODE, and 0 is the Command argument.
                if (!NativeMethods.SetPrinterW(hPrinter, 8, ptr, 0))
                    throw new InvalidOperationException("SetPrinter(PRINTER_INFO_8) failed: " + NativeMethods.GetLastErrorMessage(queueName));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(pDevMode);
            }
        }
        finally
        {
            NativeMethods.ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Returns the first adapter in Adapters that matches. When none does, it returns a new
    /// GenericAdapter instance rather than the one held in the array.
    /// </summary>
    public static IDriverAdapter SelectAdapterByDriver(string driverName)
    {
        foreach (var a in Adapters)
            if (a.Match(driverName))
                return a;
        return new GenericAdapter();
    }


    /// <summary>
    /// Private wrapper used by EnsureTwoQueues, with the same result as SelectAdapterByDriver.
    /// </summary>
    private static IDriverAdapter SelectAdapter(string driverName)
    {
        return SelectAdapterByDriver(driverName);
    }

    /// <summary>
    /// Checks if an exception (or any inner exception) is a WPF/System.Printing DLL problem.
    /// This catches errors like "WindowsBase.dll" missing, "SetWindowLongPtr" not found, etc.
    /// </summary>
    private static bool IsWpfDllException(Exception ex)
    {
        // DllNotFoundException is the primary indicator
        if (ex is DllNotFoundException) return true;

        // TypeInitializationException wraps DllNotFoundException when static constructors fail
        if (ex is TypeInitializationException) return true;

        // Walk the inner exception chain looking for DLL-related errors
        var current = ex;
        // The loop starts at ex itself, so the top-level message is tested as well as each
        // InnerException until the chain ends. A message containing any of the three substrings,
        // in any case, counts as a match.
        while (current != null)
        {
            if (current is DllNotFoundException) return true;

            // A null Message is treated as empty so the Contains checks cannot throw.
            var msg = current.Message ?? "";
            if (msg.Contains("WindowsBase", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("SetWindowLongPtr", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("NativeMethodsSetLastError", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }

    private static string SanitizeBaseName(string sourceQueueName)
    {
        // Each reserved character becomes an underscore, and then every run of spaces, tabs or
        // newlines collapses to one space. For example, "  Lab\DNP   DS620 " becomes "Lab_DNP
        // DS620". A name that is only whitespace gives an empty suffix.
        var s = sourceQueueName.Trim();

        foreach (var ch in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
            s = s.Replace(ch, '_');

        s = string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

        // Keep names short-ish for UI
        if (s.Length > 48)
            s = s.Substring(0, 48).Trim();

        // A longer name keeps only its first 48 characters, and a space left at the cut is
        // trimmed, so the result can be shorter than 48.
        return s;
    }
}
