// Stand-in for the Windows registry's HKEY_CURRENT_USER (Microsoft.Win32.Registry) off Windows: a key is the
// folder SPOOL_STANDIN_DIR/registry/HKEY_CURRENT_USER/<key path> and each value a file holding its binary data.
using WindowsStandIns;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(SpoolStandInDir.Root, "registry", "HKEY_CURRENT_USER"));
}

public enum RegistryValueKind
{
    Binary = 3
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _dir;

    internal RegistryKey(string dir) => _dir = dir;

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var dir = SubKeyPath(name);
        return Directory.Exists(dir) ? new RegistryKey(dir) : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var dir = SubKeyPath(subkey);
        Directory.CreateDirectory(dir);
        return new RegistryKey(dir);
    }

    public object? GetValue(string? name)
    {
        var path = Path.Combine(_dir, name ?? "");
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// Unlike Microsoft.Win32, only byte[] values are stored here and valueKind is ignored; the
    /// real SetValue also takes strings and numbers.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (value is not byte[] bytes)
            throw new ArgumentException("Only binary values are kept by this stand-in", nameof(value));
        File.WriteAllBytes(Path.Combine(_dir, name ?? ""), bytes);
    }

    public void Dispose() { }

    private string SubKeyPath(string name) => Path.Combine(_dir, name.Replace('\\', '/'));
}
