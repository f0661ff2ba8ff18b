namespace Fenrilia.Abstractions;

/// <summary>Background art comes in pairs: &lt;prefix&gt;-light.png and &lt;prefix&gt;-dark.png.</summary>
public static class BackgroundCatalog
{
    /// <summary>The distinct prefixes that have both halves, sorted ordinally.</summary>
    public static IReadOnlyList<string> PairPrefixes(IEnumerable<string> fileNames)
    {
        // A repeated name counts once, and a "-light.png" without its "-dark.png" partner is
        // dropped. For example, "sea-light.png" plus "sea-dark.png" gives the single prefix "sea".
        var names = fileNames.ToHashSet(StringComparer.Ordinal);
        return names.Where(n => n.EndsWith("-light.png", StringComparison.Ordinal))
            .Select(n => n[..^"-light.png".Length])
            .Where(p => names.Contains(p + "-dark.png"))
            .Order(StringComparer.Ordinal)
            .ToList();
    }
}
