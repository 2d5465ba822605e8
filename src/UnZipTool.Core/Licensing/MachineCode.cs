using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// The fixed identity of the machine a license is bound to. Derived from the Windows
/// <c>MachineGuid</c> (stable across runs and reboots, changes on OS reinstall) and hashed,
/// so the raw GUID never leaves the process.
/// </summary>
public static class MachineCode
{
    private const string MachineGuidKey = "SOFTWARE\\Microsoft\\Cryptography";
    private const string MachineGuidValue = "MachineGuid";

    /// <summary>
    /// Computed once per process and thread-safe, so the registry is read at most once.
    /// </summary>
    private static readonly Lazy<string> Cached = new(Compute, isThreadSafe: true);

    public static string Current => Cached.Value;

    private static string Compute()
    {
        // 优先使用注册表中的 MachineGuid；不可用时回落到机器名、系统版本与处理器数。
        string? machineSeed = OperatingSystem.IsWindows() ? ReadMachineGuid() : null;
        if (machineSeed is null)
        {
            machineSeed = FallbackSeed();
        }

        // The fixed prefix separates this hash from other uses of the same seed; changing it
        // changes every machine code and invalidates all bound licenses.
        string material = "UnZipTool.MachineId/v1"
            + "|" + machineSeed;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // 32 of the 64 hex characters are kept, which is 128 bits of the hash.
        string hex = Convert.ToHexString(hash)[..32];      // 32 chars

        // 每 4 个字符一组，用连字符分隔。
        var grouped = new StringBuilder(hex.Length + hex.Length / 4);
        // For example, 32 characters become eight groups of four joined by seven hyphens, 39
        // characters in all.
        for (int i = 0; i < hex.Length; i++)
        {
            if (i > 0 && i % 4 == 0) grouped.Append('-');
            grouped.Append(hex[i]);
        }
        return grouped.ToString();
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        // The 64-bit view is tried first, so a 32-bit process still reads the native MachineGuid.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hive.OpenSubKey(MachineGuidKey);
                if (key?.GetValue(MachineGuidValue) is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid.Trim();
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // This registry view is unreadable; try the next one. When both fail the
                // caller falls back to FallbackSeed.
            }
        }
        return null;
    }

    /// <summary>注册表不可用时的回落种文。</summary>
    private static string FallbackSeed() => $"{Environment.MachineName}|{Environment.OSVersion.Version}|{Environment.ProcessorCount}";
}
