namespace NetFinder.Core.Reach;

/// <summary>How a command ended: whether it succeeded, and what it printed.</summary>
public sealed record CommandResult(bool Ok, string Output);
