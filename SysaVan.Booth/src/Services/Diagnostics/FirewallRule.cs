namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>The booth's inbound firewall rule as Windows holds it, and the program it lets in.</summary>
public sealed record FirewallRule(FirewallRuleState State, string? Program);

public enum FirewallRuleState
{
    /// <summary>Enabled, for this program.</summary>
    On,
    /// <summary>Missing or disabled.</summary>
    Off,
    /// <summary>Enabled for another program (an older install's path).</summary>
    OtherProgram,
    /// <summary>The firewall couldn't be read.</summary>
    Unknown,
}
