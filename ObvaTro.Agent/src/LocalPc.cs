using System.Runtime.InteropServices;
using System.ServiceProcess;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>What the agent reads and changes on its own PC: its numbers and its Windows services.</summary>
internal static class LocalPc
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public static PcInfo Inventory()
    {
        long totalMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20, freeMb = 0;
        int cpu = 0;
        if (OperatingSystem.IsWindows())
        {
            var m = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref m)) (totalMb, freeMb) = ((long)(m.TotalPhys >> 20), (long)(m.AvailPhys >> 20));
            // Busy share over half a second: kernel time includes idle time.
            if (GetSystemTimes(out var i0, out var k0, out var u0))
            {
                Thread.Sleep(500);
                GetSystemTimes(out var i1, out var k1, out var u1);
                long all = k1 - k0 + u1 - u0;
                cpu = all > 0 ? (int)Math.Clamp(100 * (all - (i1 - i0)) / all, 0, 100) : 0;
            }
        }
        var disks = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new DiskInfo(d.Name.TrimEnd('\\'), d.TotalSize >> 30, d.AvailableFreeSpace >> 30)).ToList();
        return new PcInfo(RuntimeInformation.OSDescription, cpu, totalMb, freeMb, disks, Environment.TickCount64 / 1000);
    }

    public static List<ServiceInfo> Services() =>
        ServiceController.GetServices().OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => { using (s) return new ServiceInfo(s.ServiceName, s.DisplayName, s.Status.ToString()); }).ToList();

    /// <summary>Stops the service (when it runs) and starts it again.</summary>
    public static (bool, string) Restart(string name)
    {
        using var s = ServiceSetup.Find(name) ?? throw new InvalidOperationException("There is no service named " + name + ".");
        if (s.Status != ServiceControllerStatus.Stopped)
        {
            s.Stop();
            s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
        }
        s.Start();
        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
        return (true, s.DisplayName + " was restarted.");
    }
}
