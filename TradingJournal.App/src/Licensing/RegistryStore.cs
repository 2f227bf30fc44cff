/*
 * Stores one opaque byte array in a named registry value and reads it back. Read gives null for
 * any failure or mismatch, Write reports success as a bool, and Delete never throws for the listed
 * failures.
 */
using Microsoft.Win32;

namespace TradingJournal.App.Licensing;

// The registry leg of the twin, kept as a binary value under HKEY_CURRENT_USER.
internal sealed class RegistryStore : IProtectedStore
{

    /// <summary>
    /// The same key path is the default for RegistryFlag and is where TermsRecord reads its
    /// registry copy.
    /// </summary>
    public const string DefaultKeyPath = "Software\\Selbeno\\Proof";

    private readonly string _keyPath;

    private readonly string _valueName;


    public RegistryStore(string valueName, string keyPath = DefaultKeyPath) { _keyPath = keyPath; _valueName = valueName; }

    public string Location => "HKCU\\" + _keyPath + "\\" + _valueName;

    public byte[]? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            // A value of another kind, such as a string, gives null exactly like a missing value.
            return key?.GetValue(_valueName) as byte[];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    public bool Write(byte[] content)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
            if (key is null) { return false; }
            key.SetValue(_valueName, content, RegistryValueKind.Binary);
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    internal void Delete()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath, true);
            // Passing false means a value that is already gone is not an error.
            key?.DeleteValue(_valueName, false);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
