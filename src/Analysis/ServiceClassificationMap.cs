using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Maps a symbol to its classification, keyed by symbol equality.
/// Unknown or null symbols classify as "other".
/// </summary>
public sealed class ServiceClassificationMap
{
    /// <summary>
    /// SymbolEqualityComparer.Default ignores nullability annotations, so two symbols differing
    /// only in nullability share one entry.
    /// </summary>
    private readonly Dictionary<ISymbol, string> _map = new(SymbolEqualityComparer.Default);

    public void Set(ISymbol symbol, string classification) => _map[symbol] = classification;

    public string Classify(ISymbol? symbol) =>
        symbol is not null && _map.TryGetValue(symbol, out var classification) ? classification : "other";

    public void MergeFrom(ServiceClassificationMap other)
    {
        // On duplicate symbols the other map's classification overwrites this one's.
        foreach (var (symbol, classification) in other._map)
            _map[symbol] = classification;
    }
}
