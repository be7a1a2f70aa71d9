namespace ObvaTro.App;

/// <summary>One line of the recent activity: when (local time), whether it worked, and what it was.</summary>
public sealed record ActivityItem(string When, bool Ok, string Text)
{
    public string Mark => Ok ? "✓" : "✗";
}
