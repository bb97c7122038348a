/*
 * Runs one command per case through Spool and checks the JSON, exit code and printer-folder files.
 * It covers how queue names are built, when existing queues are kept, rebuilt or refused, and how
 * each adapter sets or verifies the strips mode. It also covers which error codes lookups report.
 * Several tests loop over cases inside one Spool, so later cases see queues made by earlier ones.
 * Print tickets are written straight into a queue's default.xml or user.xml to steer verification.
 */
using System.Text.Json;

namespace AlivePrintSpooler.Tests;

/// <summary>
/// The rules and branches the commands rest on, each case run through the program.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Opening of a PrintTicket declaring the psf and psk prefixes. Tests append Feature elements
    /// and the closing tag to it.
    /// </summary>
    private const string TicketHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><psf:PrintTicket version=\"1\" xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\">";

    [Fact]
    public void QueueNames_ReplaceReservedCharactersCollapseWhitespaceAndCutAt48()
    {
        using var spool = new Spool();
        // Trace: ':', '*', '"', '<', '>' and '|' each become '_'. Then the double space and the
        // tab collapse to single spaces, giving "Booth_1 _Photo_ _Corner_ _left_ a_very long name
        // indeed". Cutting at 48 characters ends right after "name" and drops " indeed".
        spool.AddPrinter("Booth:1  *Photo*\t\"Corner\" <left> a|very long name indeed", "Generic PCL Laser");

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "Booth:1  *Photo*\t\"Corner\" <left> a|very long name indeed");

        Assert.Equal(0, exit);
        const string suffix = "Booth_1 _Photo_ _Corner_ _left_ a_very long name";
        Assert.Equal("Alive Standard: " + suffix, json.GetProperty("standardQueueName").GetString());
        Assert.Equal("Alive Strips: " + suffix, json.GetProperty("stripsQueueName").GetString());
        Assert.True(Directory.Exists(spool.PrinterDir("Alive Strips: " + suffix)));
    }

    [Fact]
    public void UnmanagedQueueWithAnAliveName_IsAConflictAndNotDeleted()
    {
        using var spool = new Spool();
        // This queue has the managed name but no markers, so the command must refuse rather than
        // adopt or replace it.
        spool.AddPrinter("Alive Standard: Office Laser", "Generic PCL Laser");

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "Office Laser");

        Assert.Equal(2, exit);
        Assert.Equal("queue-name-conflict", json.GetProperty("errorCode").GetString());
        // The conflicting queue's info file survives, and no strips queue exists. The conflict is
        // found before anything is created or deleted.
        Assert.True(File.Exists(Path.Combine(spool.PrinterDir("Alive Standard: Office Laser"), "info")));
        Assert.False(Directory.Exists(spool.PrinterDir("Alive Strips: Office Laser")));
    }

    [Fact]
    public void ManagedQueues_AreKeptOnARerunAndRebuiltWithRecreate()
    {
        using var spool = new Spool();
        spool.Run("ensure-two-queues", "--source", "Office Laser");
        // The sentinel file shows whether the queue folder was rebuilt: it survives a plain rerun
        // and is gone after --recreate.
        var sentinel = Path.Combine(spool.PrinterDir("Alive Standard: Office Laser"), "kept");
        File.WriteAllText(sentinel, "");

        var (rerunExit, _) = spool.Run("ensure-two-queues", "--source", "Office Laser");
        Assert.Equal(0, rerunExit);
        Assert.True(File.Exists(sentinel));

        var (recreateExit, _) = spool.Run("ensure-two-queues", "--source", "Office Laser", "--recreate");
        Assert.Equal(0, recreateExit);
        Assert.False(File.Exists(sentinel));
        Assert.True(Directory.Exists(spool.PrinterDir("Alive Standard: Office Laser")));
    }

    [Fact]
    public void SourceMovedToAnotherPort_RebuildsItsManagedQueues()
    {
        using var spool = new Spool();
        spool.Run("ensure-two-queues", "--source", "Office Laser");
        var info = Path.Combine(spool.PrinterDir("Office Laser"), "info");
        // Changing the source's port changes the driver, port and source triple, and with it the
        // physical key. The rerun must therefore rebuild the managed queues on the new port, with
        // the key the ensure output reports.
        File.WriteAllText(info, File.ReadAllText(info).Replace("port=LPT1:", "port=USB004"));

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "Office Laser");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("success").GetBoolean());
        var (_, queue) = spool.Run("queue-info", "--queue", "Alive Standard: Office Laser");
        Assert.Equal("USB004", queue.GetProperty("portName").GetString());
        Assert.Equal(json.GetProperty("alivePhysicalKey").GetString(), queue.GetProperty("alivePhysicalKey").GetString());
    }

    [Fact]
    public void UserTicketInTheOtherMode_FailsVerificationWhateverTheDefaultTicketSays()
    {
        using var spool = new Spool();

        // Each case's user ticket selects that adapter's strips option, while the standard queue's
        // default ticket still says standard.
        foreach (var (source, userTicket) in new[]
        {
            ("DNP DS620", "<psf:Feature name=\"ns0000:DocumentCUTTERCONTROL\"><psf:Option name=\"ns0000:CUT_2INCH\" /></psf:Feature>"),
            ("Mitsubishi CP-D70DW", "<psf:Feature name=\"psk:PageMediaSize\"><psf:Option name=\"ns0000:5x15x2\" /></psf:Feature>"),
            ("HiTi P525L", "<psf:Feature name=\"psk:PageMediaSize\"><psf:Option name=\"psk:2x6x2\" /></psf:Feature>")
        })
        {
            spool.Run("ensure-two-queues", "--source", source);
            // The user ticket goes into the standard queue's user.xml. Verification fails on the
            // rerun, so the user ticket outranks the default ticket.
            File.WriteAllText(Path.Combine(spool.PrinterDir("Alive Standard: " + source), "user.xml"), TicketHead + userTicket + "</psf:PrintTicket>");

            var (exit, json) = spool.Run("ensure-two-queues", "--source", source);

            Assert.Equal(2, exit);
            Assert.Equal("standard-verify-failed", json.GetProperty("errorCode").GetString());
        }

        // The generic adapter verifies strips only: a strips default ticket with a standard user ticket.
        File.WriteAllText(Path.Combine(spool.PrinterDir("Office Laser"), "default.xml"), TicketHead + "<psf:Feature name=\"psk:JobCutter\"><psf:Option name=\"psk:Cut2Inch\" /></psf:Feature></psf:PrintTicket>");
        File.WriteAllText(Path.Combine(spool.PrinterDir("Office Laser"), "user.xml"), TicketHead + "<psf:Feature name=\"psk:JobCutter\"><psf:Option name=\"psk:CutStandard\" /></psf:Feature></psf:PrintTicket>");

        var (genericExit, generic) = spool.Run("verify-strips", "--queue", "Office Laser", "--driver", "Generic PCL Laser");

        Assert.Equal(2, genericExit);
        Assert.Equal("Cutter option=psk:CutStandard", generic.GetProperty("details").GetString());
    }

    [Fact]
    public void Adapter_IsChosenByDriverName()
    {
        using var spool = new Spool();

        foreach (var (driver, adapterId) in new[]
        {
            ("DP-DS Series1 DNP DS620", "dnp-ds"),
            ("DNP RX1hs", "dnp-ds"),
            ("HiTi P525L", "hiti"),
            ("Mitsubishi CP-D70DW", "mitsubishi"),
            ("DS Generic", "generic")
        })
        {
            // Every case uses the same queue, so only the --driver text decides the adapter. The
            // last case shows that "DS" in a driver name alone does not pick the dnp-ds adapter.
            var (_, json) = spool.Run("verify-strips", "--queue", "Office Laser", "--driver", driver);
            Assert.Equal(adapterId, json.GetProperty("adapterId").GetString());
        }
    }

    [Fact]
    public void Dnp_FallsBackToPrinterDriverDataWhenTheTicketHasNoCutterControl()
    {
        using var spool = new Spool();
        // The source's ticket has a media size but no cutter feature, so the mode can only be set
        // through PrinterDriverData.
        spool.AddPrinter("DNP Booth", "DNP DS620 Basic", TicketHead + "<psf:Feature name=\"psk:PageMediaSize\"><psf:Option name=\"psk:NorthAmerica4x6\" /></psf:Feature></psf:PrintTicket>");
        // "2InchCut" folds to "2inchcut", which the 2-inch cut lookup in PrinterDataReader
        // matches.
        spool.SetDriverDataDword("DNP Booth", "2InchCut", 0);

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "DNP Booth");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("stripsSupported").GetBoolean());
        // The standard queue gets a DWORD of 0 and the strips queue a DWORD of 1, as
        // WritePrinterDriverData writes them.
        Assert.Equal(0u, spool.ReadDriverDataDword("Alive Standard: DNP Booth", "2InchCut"));
        Assert.Equal(1u, spool.ReadDriverDataDword("Alive Strips: DNP Booth", "2InchCut"));
    }

    [Fact]
    public void HiTi_WithoutACutterFeature_PicksThePaperSizeForEachQueue()
    {
        using var spool = new Spool();

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "HiTi P525L");

        Assert.Equal(0, exit);
        Assert.Equal("hiti", json.GetProperty("adapterId").GetString());
        // Per-user settings are stored as one file per queue, named after the queue, under this
        // registry folder.
        var perUser = Path.Combine(spool.Dir, "registry", "HKEY_CURRENT_USER", "Printers", "DevModePerUser");
        var standard = File.ReadAllBytes(Path.Combine(perUser, "Alive Standard: HiTi P525L"));
        var strips = File.ReadAllBytes(Path.Combine(perUser, "Alive Strips: HiTi P525L"));
        // The two blobs must differ in the 16-bit value at byte offset 78. The strips blob must
        // also begin with its own queue name as UTF-16 within its first 62 bytes.
        Assert.Equal(257, BitConverter.ToInt16(standard, 78));
        Assert.Equal(258, BitConverter.ToInt16(strips, 78));
        Assert.StartsWith("Alive Strips: HiTi", System.Text.Encoding.Unicode.GetString(strips, 0, 62));
    }

    [Fact]
    public void Mitsubishi_SelectsTheStripMediaSizeForTheStripsQueue()
    {
        using var spool = new Spool();

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "Mitsubishi CP-D70DW");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("stripsSupported").GetBoolean());
        // The strips queue's default ticket selects the strip media size, and the standard queue
        // keeps the full-size one.
        Assert.Contains("<psf:Option name=\"ns0000:5x15x2\"", File.ReadAllText(Path.Combine(spool.PrinterDir("Alive Strips: Mitsubishi CP-D70DW"), "default.xml")));
        Assert.Contains("<psf:Option name=\"ns0000:10x15\"", File.ReadAllText(Path.Combine(spool.PrinterDir("Alive Standard: Mitsubishi CP-D70DW"), "default.xml")));
    }

    [Fact]
    public void Generic_WithoutACutter_SucceedsWithStripsUnsupported()
    {
        using var spool = new Spool();

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "Office Laser");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal("generic", json.GetProperty("adapterId").GetString());
        Assert.False(json.GetProperty("stripsSupported").GetBoolean());
        // A missing cutter is reported in the errors array but does not fail the command; only
        // stripsSupported turns false.
        Assert.NotEmpty(json.GetProperty("errors").EnumerateArray());
    }

    [Fact]
    public void Lookups_ReportMissingFilesAndUnknownQueues()
    {
        using var spool = new Spool();
        var image = Path.Combine(spool.Dir, "photo.png");
        // The file only needs to exist, so that the queue check, not the file check, is what fails
        // in the second case.
        File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });

        // A real queue with a missing file isolates the missing-file case.
        var (missingExit, missing) = spool.Run("print-exact", "--queue", "DNP DS620", "--file", Path.Combine(spool.Dir, "none.png"));
        Assert.Equal(2, missingExit);
        Assert.Equal("missing-file", missing.GetProperty("errorCode").GetString());

        var (invalidExit, invalid) = spool.Run("print-exact", "--queue", "No Such Printer", "--file", image);
        Assert.Equal(2, invalidExit);
        Assert.Equal("printer-invalid", invalid.GetProperty("errorCode").GetString());

        var (infoExit, info) = spool.Run("queue-info", "--queue", "No Such Printer");
        // queue-info reports an unknown queue as an argument error: exit 1, under "error".
        // print-exact and ensure-two-queues use exit 2 with "errorCode".
        Assert.Equal(1, infoExit);
        Assert.Equal("printer-not-found", info.GetProperty("error").GetString());

        var (sourceExit, source) = spool.Run("ensure-two-queues", "--source", "No Such Printer");
        Assert.Equal(2, sourceExit);
        Assert.Equal("source-not-found", source.GetProperty("errorCode").GetString());
    }

    [Fact]
    public void Discover_LeavesOutTheAliveQueues()
    {
        using var spool = new Spool();
        spool.Run("ensure-two-queues", "--source", "DNP DS620");

        var (_, json) = spool.Run("discover");

        var names = json.EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToList();
        // Assert.Equal compares the sequences in order, so discover must leave out both managed
        // queues and list the rest sorted by name.
        Assert.Equal(new[] { "DNP DS620", "HiTi P525L", "Mitsubishi CP-D70DW", "Office Laser" }, names);
    }
}
