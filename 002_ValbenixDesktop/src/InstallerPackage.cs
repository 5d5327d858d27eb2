/*
 * Checks a downloaded Windows Installer package before use by reading values from its Property
 * table through msi.dll. Verify throws InvalidDataException unless the product name, upgrade code,
 * host id and version match what is expected. Read runs one parameterized query per property.
 * Check turns any nonzero Win32 result into an exception, and every handle is closed in a finally
 * block.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Valbenix.Desktop;

internal static class InstallerPackage
{
    internal const string UpgradeCode = "{8D0C70EC-CCB4-4EE9-8E0E-970F528D3A58}";
    internal const string TestUpgradeCode = "{5782F174-F0CC-46CF-A46B-912CAD973720}";

    internal static void Verify(string path, Version expectedVersion, Guid expectedServer, bool privateTest = false)
    {
        // A persistence value of 0 opens the database read-only.
        Check(MsiOpenDatabase(path, 0, out var database));
        try
        {
            var product = Read(database, "ProductName");
            // privateTest selects the test product names and the test upgrade code, so release and
            // test packages cannot stand in for each other.
            if(privateTest ? product is not ("Pokémail TEST" or "Kine TEST")
                : product is not ("Valbenix" or "Pokémail" or "Kine"))
                throw new InvalidDataException("The update is not a Pokémail installer.");
            // Both sides are parsed as Guids, so differences in braces and letter case do not
            // matter.
            if(!Guid.TryParse(Read(database, "UpgradeCode"), out var upgrade)
                || upgrade != Guid.Parse(privateTest ? TestUpgradeCode : UpgradeCode))
                throw new InvalidDataException("The update is not a Pokémail installer.");
            if(!Guid.TryParse(Read(database, "VALBENIXSERVERID"), out var server) || server != expectedServer)
                throw new InvalidDataException("The installer belongs to a different Pokémail host.");
            // Major, minor and build must match, with a missing build counted as 0, and the
            // expected revision must be absent or 0. For example, expected 2.4 accepts actual
            // 2.4.0.7.
            if(!Version.TryParse(Read(database, "ProductVersion"), out var actual)
                || actual.Major != expectedVersion.Major || actual.Minor != expectedVersion.Minor
                || Math.Max(0, actual.Build) != Math.Max(0, expectedVersion.Build)
                || Math.Max(0, expectedVersion.Revision) != 0)
                throw new InvalidDataException("The downloaded installer has the wrong version.");
        }
        finally { MsiCloseHandle(database); }
    }

    static string Read(uint database, string property)
    {
        // The property name is bound to the "?" from record field 1 rather than spliced into the
        // query text.
        Check(MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out var view));
        try
        {
            var parameters = MsiCreateRecord(1);
            try
            {
                Check(MsiRecordSetString(parameters, 1, property));
                Check(MsiViewExecute(view, parameters));
            }
            finally { MsiCloseHandle(parameters); }
            // A missing property makes the fetch return a nonzero code, which Check turns into an
            // exception.
            Check(MsiViewFetch(view, out var row));
            try
            {
                // The 1024-character buffer size is passed in length; a longer value returns a
                // nonzero code, so Check throws.
                var value = new StringBuilder(1024);
                uint length = 1024;
                Check(MsiRecordGetString(row, 1, value, ref length));
                return value.ToString();
            }
            finally { MsiCloseHandle(row); }
        }
        finally { MsiCloseHandle(view); }
    }

    static void Check(uint result)
    {
        if(result != 0)
            throw new InvalidDataException("Could not read the Windows installer: " + new Win32Exception((int)result).Message);
    }

    /// <summary>
    /// MSI handles are 32-bit values, so every handle here is a uint.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiOpenDatabase(string path, nint persistence, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")]
    static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")]
    static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")]
    static extern uint MsiCreateRecord(uint fields);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiRecordSetString(uint record, uint field, string value);
    [DllImport("msi.dll")]
    static extern uint MsiCloseHandle(uint handle);
}
