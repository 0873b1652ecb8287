using System.Runtime.InteropServices;

namespace EventPlayerDesktop.App.Services;

/// <summary>Battery and network readings for the header. A machine without a battery reads as full and on mains power.</summary>
public readonly record struct SystemInfo(int BatteryPercent, bool IsCharging, int SignalLevel);

/// <summary>
/// Reads the battery (Windows power status, or /sys/class/power_supply on Linux) and a 0-4 network
/// signal level (Wi-Fi link quality from /proc/net/wireless, 4 for a wired link, 0 offline).
/// </summary>
public static class SystemInfoService
{
    public static SystemInfo Query()
    {
        var (percent, charging) = OperatingSystem.IsWindows() ? WindowsBattery() : LinuxBattery();
        return new SystemInfo(percent, charging, SignalLevel());
    }

    private static (int, bool) LinuxBattery()
    {
        try
        {
            foreach (var supply in Directory.EnumerateDirectories("/sys/class/power_supply"))
            {
                var capacity = Path.Combine(supply, "capacity");
                if (File.ReadAllText(Path.Combine(supply, "type")).Trim() != "Battery" || !File.Exists(capacity))
                    continue;
                var status = File.ReadAllText(Path.Combine(supply, "status")).Trim();
                return (int.Parse(File.ReadAllText(capacity).Trim()), status is "Charging" or "Full");
            }
        }
        catch
        {
            // no readable battery
        }
        return (100, true);
    }

    private static (int, bool) WindowsBattery()
    {
        try
        {
            if (GetSystemPowerStatus(out var status) && status.BatteryLifePercent <= 100)
                return (status.BatteryLifePercent, status.ACLineStatus == 1);
        }
        catch
        {
            // power status unavailable
        }
        return (100, true);
    }

    private static int SignalLevel()
    {
        try
        {
            if (File.Exists("/proc/net/wireless"))
            {
                // Lines after the two headers: "wlan0: 0000   54.  -56.  -256 ...", quality out of 70.
                foreach (var line in File.ReadLines("/proc/net/wireless").Skip(2))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 2 && double.TryParse(parts[2].TrimEnd('.'), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var quality))
                        return (int)Math.Clamp(Math.Ceiling(quality / 70 * 4), 0, 4);
                }
            }
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? 4 : 0;
        }
        catch
        {
            return 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);
}
