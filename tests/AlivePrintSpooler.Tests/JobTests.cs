/*
 * Drives each command once through Spool.Run, which gives an exit code and the parsed JSON output.
 * The tests check both, along with the files the commands leave in the printer folders. Exit code
 * 0 is success, 1 an argument error reported under "error", and 2 a command that ran but failed.
 * Tests that need the managed queues run ensure-two-queues first, which names them "Alive
 * Standard: " and "Alive Strips: " plus the source queue name.
 */
using System.Text.Json;

namespace AlivePrintSpooler.Tests;

/// <summary>
/// One test per command, each run as a user runs it.
/// </summary>
public class JobTests
{
    [Fact]
    public void Discover_ListsTheInstalledPrintersWithDriverAndPort()
    {
        // Each test builds its own Spool, disposed by the using declaration when the test ends.
        using var spool = new Spool();

        var (exit, json) = spool.Run("discover");

        Assert.Equal(0, exit);
        var printers = json.EnumerateArray().Select(p => (p.GetProperty("name").GetString(), p.GetProperty("driverName").GetString(), p.GetProperty("portName").GetString())).ToList();
        // Four is the whole set of printers a new Spool lists. Each tuple compares name, driver
        // and port together, so a wrong port fails even with the right name.
        Assert.Equal(4, printers.Count);
        Assert.Contains(("DNP DS620", "DNP DS620", "USB001"), printers);
        Assert.Contains(("Office Laser", "Generic PCL Laser", "LPT1:"), printers);
    }

    [Fact]
    public void EnsureTwoQueues_CreatesBothQueuesAndSetsTheirCutters()
    {
        using var spool = new Spool();

        var (exit, json) = spool.Run("ensure-two-queues", "--source", "DNP DS620");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal("dnp-ds", json.GetProperty("adapterId").GetString());
        Assert.True(json.GetProperty("stripsSupported").GetBoolean());
        Assert.Equal("Alive Strips: DNP DS620", json.GetProperty("stripsQueueName").GetString());
        // The two queues differ only in the cutter option written into each queue's default.xml.
        Assert.Contains("ns0000:CUT_STANDARD", File.ReadAllText(Path.Combine(spool.PrinterDir("Alive Standard: DNP DS620"), "default.xml")));
        Assert.Contains("ns0000:CUT_2INCH", File.ReadAllText(Path.Combine(spool.PrinterDir("Alive Strips: DNP DS620"), "default.xml")));
    }

    [Fact]
    public void PrintExact_SpoolsOneJobWithItsCopies()
    {
        using var spool = new Spool();
        spool.Run("ensure-two-queues", "--source", "DNP DS620");
        var image = Path.Combine(spool.Dir, "photo.png");
        // The file only has to exist and hold image bytes for print-exact to read.
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));

        var (exit, json) = spool.Run("print-exact", "--queue", "Alive Strips: DNP DS620", "--file", image, "--copies", "2");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal("ns0000:CUT_2INCH", json.GetProperty("userCutterOption").GetString());
        var jobs = Path.Combine(spool.PrinterDir("Alive Strips: DNP DS620"), "jobs");
        // A single job file, 1.ps, holds both copies. The copy count travels as a "copies=2" line
        // in the matching options file, not as a second job.
        Assert.StartsWith("%!PS", File.ReadAllText(Path.Combine(jobs, "1.ps")));
        Assert.Contains("copies=2", File.ReadAllLines(Path.Combine(jobs, "1.options")));
    }

    [Fact]
    public void QueueInfo_ShowsTheQueueAndItsAliveMarkers()
    {
        using var spool = new Spool();
        // The ensure output is kept so the physical key it reports can be compared with the one
        // queue-info reads back from the markers.
        var (_, ensured) = spool.Run("ensure-two-queues", "--source", "DNP DS620");

        var (exit, json) = spool.Run("queue-info", "--queue", "Alive Strips: DNP DS620");

        Assert.Equal(0, exit);
        Assert.Equal("DNP DS620", json.GetProperty("driverName").GetString());
        Assert.Equal("USB001", json.GetProperty("portName").GetString());
        Assert.True(json.GetProperty("aliveManaged").GetBoolean());
        // The strips queue carries mode "strips" and points back to its source queue by name.
        Assert.Equal("strips", json.GetProperty("aliveMode").GetString());
        Assert.Equal("DNP DS620", json.GetProperty("aliveSourceQueueName").GetString());
        Assert.Equal(ensured.GetProperty("alivePhysicalKey").GetString(), json.GetProperty("alivePhysicalKey").GetString());
    }

    [Fact]
    public void DumpDriverData_ListsTheDecodedValues()
    {
        using var spool = new Spool();

        var (exit, json) = spool.Run("dump-driver-data", "--queue", "DNP DS620");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("success").GetBoolean());
        var values = json.GetProperty("values").EnumerateArray().ToDictionary(v => v.GetProperty("name").GetString()!);
        Assert.Equal("REG_SZ", values["MediaName"].GetProperty("type").GetString());
        Assert.Equal("PC 4x6", values["MediaName"].GetProperty("value").GetString());
        // GetInt32 succeeds only if Decode gave a number, so Resolution must be stored as a DWORD
        // or QWORD.
        Assert.Equal(300, values["Resolution"].GetProperty("value").GetInt32());
    }

    [Fact]
    public void VerifyStrips_PassesOnTheStripsQueueAndFailsOnTheStandardOne()
    {
        using var spool = new Spool();
        spool.Run("ensure-two-queues", "--source", "DNP DS620");

        var (stripsExit, strips) = spool.Run("verify-strips", "--queue", "Alive Strips: DNP DS620", "--driver", "DNP DS620");
        var (standardExit, standard) = spool.Run("verify-strips", "--queue", "Alive Standard: DNP DS620", "--driver", "DNP DS620");

        Assert.Equal(0, stripsExit);
        Assert.True(strips.GetProperty("success").GetBoolean());
        // settingsHash has the same 64 lowercase hex form as ComputeAlivePhysicalKey's output. It
        // must differ between the two queues.
        Assert.Matches("^[0-9a-f]{64}$", strips.GetProperty("settingsHash").GetString());
        // Exit 2 marks a check that ran and failed, unlike the 1 used for bad arguments.
        Assert.Equal(2, standardExit);
        Assert.False(standard.GetProperty("success").GetBoolean());
        Assert.NotEqual(strips.GetProperty("settingsHash").GetString(), standard.GetProperty("settingsHash").GetString());
    }

    [Fact]
    public void ArgumentErrors_ExitWithCodeOne()
    {
        using var spool = new Spool();

        // Each case pairs an argument list with the error text expected under "error". Command
        // failures elsewhere use "errorCode" instead.
        foreach (var (args, error) in new[]
        {
            (Array.Empty<string>(), "missing-command"),
            (new[] { "bogus" }, "unknown-command"),
            (new[] { "ensure-two-queues" }, "missing-arg"),
            (new[] { "print-exact", "--queue", "DNP DS620" }, "missing-arg"),
            (new[] { "verify-strips", "--queue", "DNP DS620" }, "missing-arg")
        })
        {
            var (exit, json) = spool.Run(args);
            Assert.Equal(1, exit);
            Assert.Equal(error, json.GetProperty("error").GetString());
        }
    }
}
