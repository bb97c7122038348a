namespace AlivePrintSpooler.Adapters;

/// <summary>
/// One printer driver family. Match picks the adapter from the source queue's driver name; the
/// Configure methods set a queue's cutter and the Verify methods read it back.
/// </summary>
public interface IDriverAdapter
{
    string AdapterId { get; }

    bool Match(string driverName);

    AdapterRunResult ConfigureStandard(string queueName);

    AdapterRunResult ConfigureStrips(string queueName);

    AdapterVerifyResult VerifyStandard(string queueName);

    AdapterVerifyResult VerifyStrips(string queueName);
}
