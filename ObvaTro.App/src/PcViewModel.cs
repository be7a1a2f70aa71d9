using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObvaTro.Controller;
using ObvaTro.Core;

namespace ObvaTro.App;

/// <summary>
/// One PC as the window shows it. It wraps the device the controller already knows about
/// and adds the things only this machine needs: whether somebody here is waiting for its
/// answer, and the last result to show.
/// </summary>
public sealed partial class PcViewModel : INotifyPropertyChanged
{
    private bool _online;
    private DateTimeOffset _lastSeen;
    private PcInfo? _info;
    private DateTimeOffset _infoAt;
    private bool _busy;
    private string _lastResult = "";

    /// <summary>The controller's record for this PC.</summary>
    public Device Device { get; }

    public string Id => Device.Id;
    public string Name => Device.MachineName;

    public PcViewModel(Device device) => Device = device;

    public bool Online
    {
        get => _online;
        // Raised even when the value is unchanged, so every card property that depends on online
        // state is re-read on each refresh.
        private set { Set(ref _online, value); Changed("StatusBrush", nameof(StatusText), nameof(Dim), nameof(ActionsEnabled)); }
    }

    /// <summary>Last inventory reply, shown in the card body. Empty until the PC has answered once.</summary>
    public PcInfo? Info
    {
        get => _info;
        // Stamps the time and re-announces every derived card value, since each one is computed
        // from the reply.
        set { _info = value; _infoAt = DateTimeOffset.UtcNow; Changed(
            nameof(Subtitle), nameof(CpuPercent), nameof(CpuText), nameof(RamPercent), nameof(RamText),
            nameof(DiskPercent), nameof(DiskText), nameof(UptimeText), nameof(HasInfo), "HasInfoVisibility",
            nameof(Warning), nameof(HasWarning)); }
    }

    /// <summary>When the inventory was taken.</summary>
    public DateTimeOffset InfoAt => _infoAt;

    /// <summary>Don't ask this PC again for a while: it didn't answer, so keep the screen quiet.</summary>
    public void InfoTried() => _infoAt = DateTimeOffset.UtcNow.AddMinutes(4);

    /// <summary>The result of the action somebody just ran here, or why it never ran. Empty normally.</summary>
    public string LastResult
    {
        get => _lastResult;
        set => Set(ref _lastResult, value);
    }

    /// <summary>True while a command from this controller is still waiting for its answer.</summary>
    public bool Busy
    {
        get => _busy;
        set { Set(ref _busy, value); Changed(nameof(ActionsEnabled), nameof(BusyVisible)); }
    }

    public bool BusyVisible => _busy;

    public bool ActionsEnabled => _online && !_busy;

    /// <summary>How strong the card is. Offline cards are dimmed but still where they always are.</summary>
    public double Dim => _online ? 1.0 : 0.55;

    /// <summary>Takes what the controller currently knows.</summary>
    public void Refresh()
    {
        // Copied before Online is set, so the status text raised by that setter already sees the
        // new time.
        _lastSeen = Device.LastSeen;
        Online = Device.Online;
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// MinValue is read as "never seen since start".
    /// </summary>
    public string StatusText => Online
        ? "Online"
        : _lastSeen == DateTimeOffset.MinValue
            ? "Not seen yet since the app started"
            : "Offline · last seen " + Ago(_lastSeen);

    public bool HasInfo => _info != null;

    /// <summary>Second line of the card, e.g. the Windows edition; empty until the PC has answered once.</summary>
    public string Subtitle => _info != null ? _info.Os.Replace("Microsoft ", "") : "";
    public double CpuPercent => _info?.CpuPercent ?? 0;
    public string CpuText => _info != null ? $"Processor {_info.CpuPercent}%" : "";
    /// <summary>0..100; <see cref="RamText"/> is the human line.</summary>
    public double RamPercent => _info is { RamTotalMb: not 0 } ? 100.0 * (_info.RamTotalMb - _info.RamFreeMb) / _info.RamTotalMb : 0;
    public string RamText => _info != null
        ? $"Memory {(_info.RamTotalMb - _info.RamFreeMb) / 1024.0:0.0} of {_info.RamTotalMb / 1024.0:0.0} GB used"
        : "";
    /// <summary>
    /// Shows the fullest drive. A drive reporting zero size counts as 0 rather than dividing by
    /// zero.
    /// </summary>
    public double DiskPercent => (_info?.Disks.Count ?? 0) > 0
        ? _info!.Disks.Max(d => d.TotalGb == 0 ? 0 : 100.0 * (d.TotalGb - d.FreeGb) / d.TotalGb)
        : 0;
    public string DiskText => (_info?.Disks.Count ?? 0) > 0
        ? "Disk " + string.Join(" · ", _info!.Disks.Select(d => $"{d.Name} {d.FreeGb} GB free"))
        : "";
    public string UptimeText => _info != null ? "Running for " + Span(TimeSpan.FromSeconds(_info.UptimeSeconds)) : "";

    /// <summary>
    /// Only things worth saying out loud: Microsoft stops sending updates for an OS (so it can't
    /// be kept safe), or a drive is nearly full. Empty unless one of those is true.
    /// </summary>
    public string Warning
    {
        get
        {
            if (_info == null) return "";
            // Only one warning is shown. An outdated OS wins over a full drive, which wins over
            // low memory.
            if (OldWindows.IsOld(_info.Os)) return OldWindows.PcWarning(_info.Os);
            // Under a tenth free counts as nearly full. For example, 20 GB free of 250 warns
            // because 200 < 250. Only the first such drive is named.
            var tight = _info.Disks.FirstOrDefault(d => d.TotalGb > 0 && d.FreeGb * 10 < d.TotalGb);
            if (tight != null) return $"Drive {tight.Name} is almost full ({tight.FreeGb} GB free).";
            if (_info.RamTotalMb > 0 && _info.RamFreeMb * 10 < _info.RamTotalMb) return "This PC is short of memory.";
            return "";
        }
    }

    /// <summary>
    /// Recomputes Warning on every read.
    /// </summary>
    public bool HasWarning => Warning.Length > 0;

    public static string Ago(DateTimeOffset when)
    {
        // A time in the future clamps to 0. Each unit runs to 1.5 or 2 of the next, so 5399 s
        // gives "89 min ago" and 172799 s gives "47 h ago".
        var d = (int)Math.Max(0, (DateTimeOffset.UtcNow - when).TotalSeconds);
        if (d < 90) return d + " s ago";
        if (d < 90 * 60) return d / 60 + " min ago";
        if (d < 86400 * 2) return d / 3600 + " h ago";
        return d / 86400 + " days ago";
    }

    /// <summary>
    /// Larger units drop the smaller remainder. For example, 93784 s gives "1 d 2 h".
    /// </summary>
    public static string Span(TimeSpan t) => t.TotalDays >= 1 ? $"{(int)t.TotalDays} d {t.Hours} h"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{(int)t.TotalMinutes} min";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises only on a real change, under the calling property's name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private void Changed(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
