/*
 * Takes a snapshot of the machine as display strings: OS name, install date, boot time, CPU, GPU,
 * total RAM, primary screen size, and OS architecture with the .NET major version. Most values
 * come from HKLM registry reads. Total RAM comes from a kernel32 memory call, screen size from WPF
 * SystemParameters, and architecture from RuntimeInformation. Each reader falls back to an em
 * dash, or to text filtered for nulls. As a result, a missing registry key or failed memory call
 * gives a placeholder rather than an empty field or an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ZalreMex.Check.Models;

namespace ZalreMex.Check.Services;

public static class SystemProfileService
{
    public static SystemProfile Capture()
    {
        // Boot time is the current local time minus the uptime from TickCount64. For example,
        // 3,600,000 ms of uptime at 12:00 gives 11:00. Screen size is WPF's device-independent
        // units, formatted without decimals.
        return new SystemProfile(
            ReadWindowsName(),
            ReadInstallDate(),
            (DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64)).ToString("dd.MM.yyyy HH:mm"),
            ReadRegistryText(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "—",
            ReadGraphics(),
            ReadMemory(),
            $"{System.Windows.SystemParameters.PrimaryScreenWidth:0} × {System.Windows.SystemParameters.PrimaryScreenHeight:0}",
            $"{RuntimeInformation.OSArchitecture} · .NET {Environment.Version.Major}");
    }

    private static string ReadWindowsName()
    {
        var product = ReadRegistryText(
            Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "ProductName") ?? "Windows";

        var version = ReadRegistryText(
            Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "DisplayVersion");

        var build = ReadRegistryText(
            Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "CurrentBuildNumber");

        // Joins the non-blank parts with a middle dot and prefixes the build number with "build".
        // For example, "Windows 10 Pro · 22H2 · build 19045".
        return string.Join(" · ",
            new[] { product, version, build is null ? null : "build " + build }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string ReadInstallDate()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // InstallDate holds Unix seconds. A missing value becomes 0, which yields the dash.
            var seconds = Convert.ToInt64(key?.GetValue("InstallDate") ?? 0L);
            return seconds <= 0
                ? "—"
                : DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
        }
        catch
        {
            return "—";
        }
    }

    private static string ReadGraphics()
    {
        try
        {
            using var classRoot = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Video");
            // Goes through each adapter key in turn and reads its first instance, 0000. DriverDesc
            // is preferred over AdapterString, and any "Basic Display" entry is skipped. The first
            // remaining name wins.
            foreach (var guid in classRoot?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var adapter = classRoot!.OpenSubKey($@"{guid}\0000");
                var name = adapter?.GetValue("DriverDesc")?.ToString();
                name ??= adapter?.GetValue("HardwareInformation.AdapterString")?.ToString();
                if (!string.IsNullOrWhiteSpace(name) &&
                    !name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase))
                {
                    return name.Trim();
                }
            }
        }
        catch
        {
        }

        // Reached when no adapter name qualifies or the registry read throws, since the catch
        // above is empty.
        return "—";
    }

    private static string ReadMemory()
    {
        // The native call requires Length to be set to the struct size before it is made.
        var status = new MemoryStatus
        {
            Length = (uint)Marshal.SizeOf<MemoryStatus>()
        };

        // Converts bytes to gigabytes with one decimal. For example, 17,179,869,184 bytes gives
        // "16.0 GB".
        return GlobalMemoryStatusEx(ref status)
            ? $"{status.TotalPhysical / 1024.0 / 1024.0 / 1024.0:0.0} GB"
            : "—";
    }

    private static string? ReadRegistryText(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue(name)?.ToString()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Sequential layout marshals the fields in declaration order, so this order must match the
    /// native MEMORYSTATUSEX structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
