/*
 * Reads and writes a boolean kept as a DWORD. Every registry failure of the listed kinds is
 * swallowed rather than thrown.
 */
using Microsoft.Win32;

namespace TradingJournal.App.Licensing;

// One integer under HKEY_CURRENT_USER: 1 is set, 0 is explicitly clear, missing or unreadable tells nothing.
internal static class RegistryFlag
{

    public static bool? Read(string valueName, string keyPath = RegistryStore.DefaultKeyPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            // A value stored as another kind, such as a string or binary, counts as missing. Any
            // nonzero integer, such as 7, reads as true.
            return key?.GetValue(valueName) is int raw ? raw != 0 : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    public static void Write(string valueName, bool value, string keyPath = RegistryStore.DefaultKeyPath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(keyPath);
            // Failures are swallowed, so a caller cannot tell whether the flag was stored.
            key?.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
