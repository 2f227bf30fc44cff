/*
 * Stand-in for a Windows-only host API on this platform: the Windows registry
 * (Microsoft.Win32.Registry) throws PlatformNotSupportedException off Windows. This file-backed
 * replacement of the few members the program calls is compiled into the App in its place. Each
 * key is a folder under the user's own configuration folder, and its values are kept in one JSON
 * file there, rewritten whole through a temporary file so a reader never sees half a write.
 */
using System.Text.Json;

namespace Microsoft.Win32;

/// <summary>The kinds of value the program stores, with the framework's numbers.</summary>
internal enum RegistryValueKind
{
    String = 1,
    Binary = 3,
    DWord = 4,
}

/// <summary>The per-user hive.</summary>
internal static class Registry
{
    /// <summary>HKEY_CURRENT_USER, kept under the user's configuration folder.</summary>
    public static RegistryKey CurrentUser => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "registry", "HKEY_CURRENT_USER"), writable: true);
}

/// <summary>One key: a folder, with its values in <c>values.json</c>.</summary>
internal sealed class RegistryKey : IDisposable
{
    private const string ValuesFile = "values.json";

    // One lock for every key in this process, so two writers of one key never interleave.
    private static readonly object Sync = new();

    private readonly string _folder;
    private readonly bool _writable;

    internal RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var folder = PathOf(name);
        return Directory.Exists(folder) ? new RegistryKey(folder, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        var folder = PathOf(subkey);
        Directory.CreateDirectory(folder);
        return new RegistryKey(folder, writable: true);
    }

    public object? GetValue(string? name)
    {
        lock (Sync)
        {
            return Load().TryGetValue(name ?? string.Empty, out var stored) ? stored.ToValue() : null;
        }
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        RequireWritable();
        lock (Sync)
        {
            var values = Load();
            values[name ?? string.Empty] = StoredValue.From(value, valueKind);
            Save(values);
        }
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        RequireWritable();
        lock (Sync)
        {
            var values = Load();
            if (!values.Remove(name))
            {
                if (throwOnMissingValue)
                {
                    throw new ArgumentException("No value by that name exists.", nameof(name));
                }

                return;
            }

            Save(values);
        }
    }

    public void Dispose()
    {
    }

    // Key names use backslashes, as on Windows; each part becomes one folder.
    private string PathOf(string name) =>
        Path.Combine([_folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    private void RequireWritable()
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }

    private Dictionary<string, StoredValue> Load()
    {
        var path = Path.Combine(_folder, ValuesFile);
        if (!File.Exists(path))
        {
            return new Dictionary<string, StoredValue>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var read = JsonSerializer.Deserialize<Dictionary<string, StoredValue>>(File.ReadAllBytes(path));
            return new Dictionary<string, StoredValue>(read ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException exception)
        {
            // A damaged hive file reads as an unreadable key, as a damaged hive does on Windows.
            throw new IOException("The registry key's values cannot be read.", exception);
        }
    }

    private void Save(Dictionary<string, StoredValue> values)
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, ValuesFile);
        var temporary = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(values));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>A value as kept in the file: its kind, and its data as text.</summary>
    private sealed record StoredValue(RegistryValueKind Kind, string Data)
    {
        public static StoredValue From(object value, RegistryValueKind kind) => kind switch
        {
            RegistryValueKind.Binary => new(kind, Convert.ToBase64String((byte[])value)),
            RegistryValueKind.DWord => new(kind, Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => new(kind, value.ToString() ?? string.Empty),
        };

        public object ToValue() => Kind switch
        {
            RegistryValueKind.Binary => Convert.FromBase64String(Data),
            RegistryValueKind.DWord => int.Parse(Data, System.Globalization.CultureInfo.InvariantCulture),
            _ => Data,
        };
    }
}
