/*
 * Derives per-machine identifiers on Windows from registry values and the system volume serial.
 * RawParts joins the machine GUID, CPU identifier, baseboard product, system product name and
 * volume serial with "|". MachineId and HardwareFp hash that string with SHA-256, and fall back to
 * hashing the machine name when the read throws. Each result is cached in a static field once
 * computed, so registry or hardware changes are not seen until the process restarts.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace DallaTec.Data;

public static class HwFingerprint
{
    static string? _machineId;
    static string? _hwFp;
    static string? _raw;

    public static string MachineId()
    {
        if (!string.IsNullOrEmpty(_machineId)) return _machineId!;
        try
        {
            var raw = RawParts();
            // With separators and spaces removed, fewer than six characters means the reads mostly
            // came back empty, e.g. "||||" becomes "", so the machine name is hashed instead.
            if (raw.Replace("|", "").Trim().Length < 6)
            {
                // Keeps the first 32 of the 64 hex characters, upper-cased. The "fallback|" prefix
                // keeps this value apart from a hash of the raw parts.
                _machineId = Sha256Hex("fallback|" + Environment.MachineName).Substring(0, 32).ToUpperInvariant();
                return _machineId;
            }
            _machineId = Sha256Hex(raw).Substring(0, 32).ToUpperInvariant();
        }
        catch
        {
            _machineId = Sha256Hex("fallback|" + Environment.MachineName).Substring(0, 32).ToUpperInvariant();
        }
        return _machineId;
    }

    public static string HardwareFp()
    {
        if (!string.IsNullOrEmpty(_hwFp)) return _hwFp!;
        try
        {
            // Full 64-character lowercase hex. The "hw|" prefix makes it differ from MachineId's
            // hash of the same raw string.
            _hwFp = Sha256Hex("hw|" + RawParts());
        }
        catch
        {
            _hwFp = Sha256Hex("hw|fallback|" + Environment.MachineName);
        }
        return _hwFp;
    }

    public static string RawParts()
    {
        if (!string.IsNullOrEmpty(_raw)) return _raw!;
        var mg = RegValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        var cpu = RegValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier");
        var board = RegValue(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
        var model = RegValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
        var vol = VolumeSerial();
        // Changing the order or the set of parts changes every identifier derived from this
        // string.
        _raw = string.Join("|", mg, cpu, board, model, vol);
        return _raw;
    }

    public static string RegValue(string subKey, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key or value gives an empty string, so the part still keeps its slot
            // between separators.
            return Convert.ToString(k?.GetValue(name)) ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static string VolumeSerial()
    {
        try
        {
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows); // 系统盘路径 e.g. C:\Windows
            // Keeps the drive letter and colon of the Windows folder, e.g. C:\Windows gives C:\.
            // It uses C:\ when the path is shorter than two characters.
            var root = win.Length >= 2 ? (win.Substring(0, 2) + "\\") : "C:\\";
            // The label and file-system name buffers are passed as null with size 0, so only the
            // serial is read. It is formatted as eight uppercase hex digits.
            if (GetVolumeInformation(root, null!, 0, out var serial, out _, out _, null!, 0))
                return serial.ToString("X8");
        }
        catch { }
        return "";
    }

    static string Sha256Hex(string raw)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        var sb = new StringBuilder(64);
        // Two lowercase hex digits per byte, so 32 bytes give a 64-character string.
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformation(string root, System.Text.StringBuilder label, int labelSize, out uint serial, out uint maxLen, out uint flags, System.Text.StringBuilder fsName, int fsSize);
}
