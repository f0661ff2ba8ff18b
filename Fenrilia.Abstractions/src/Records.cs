namespace Fenrilia.Abstractions;

/// <summary>Currency rates: units of each currency per one US dollar.</summary>
public sealed record RateSnapshot(IReadOnlyDictionary<string, decimal> RatesPerUsd);

/// <summary>A folder outside the notes folder whose notes are shown too.</summary>
public sealed record MonitoredFolder(string Id, string Path, string Name, bool Subfolders);
