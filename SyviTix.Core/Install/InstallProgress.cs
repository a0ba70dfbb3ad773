namespace SyviTix.Core.Install;

/// <summary>A single progress update emitted while installing a stack.</summary>
public sealed record InstallProgress(string Stage, double? Fraction = null);
