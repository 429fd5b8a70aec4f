/*
 * Holds upgrade cost rows and two helpers over them: Normalize checks limits and merges rows by
 * name into a name-sorted list, and Missing subtracts what is carried to leave only shortfalls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;

namespace Solrerix.RunicEnchantingCompatibility {
internal sealed class Cost {
  internal readonly string Name, Resource;
  internal readonly int Amount;
  internal Cost(string name, string resource, int amount) { Name = name; Resource = resource; Amount = amount; }
}

internal static class Rules {
  /// <summary>
  /// At most 32 rows, each amount 1 to 100000 with a running total of at most 100000; rows with the
  /// same name and resource are summed, e.g. Wood 5 and Wood 3 give Wood 8, while a differing
  /// resource throws.
  /// </summary>
  internal static List<Cost> Normalize(IEnumerable<Cost> rows) {
    var normalized = new Dictionary<string, Cost>(StringComparer.Ordinal);
    var count = 0;
    var total = 0;
    foreach (var row in rows) {
      if (++count > 32 || row == null || string.IsNullOrEmpty(row.Name) || string.IsNullOrEmpty(row.Resource) || row.Amount <= 0 || row.Amount > 100_000 || (total += row.Amount) > 100_000)
        throw new NotSupportedException("Unsupported or excessive table upgrade cost.");
      if (normalized.TryGetValue(row.Name, out var old)) { if (old.Resource != row.Resource) throw new NotSupportedException("Ambiguous material name in upgrade cost."); normalized[row.Name] = new Cost(row.Name, row.Resource, old.Amount + row.Amount); }
      else normalized.Add(row.Name, row);
    }
    return normalized.Values.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
  }

  /// <summary>
  /// Negative carried counts are treated as zero and fully covered rows are dropped: need 8, carry
  /// 3 gives 5, and carry 10 removes the row.
  /// </summary>
  internal static List<Cost> Missing(IEnumerable<Cost> costs, Func<string, int> carried) { return costs.Select(c => new Cost(c.Name, c.Resource, Math.Max(0, c.Amount - Math.Max(0, carried(c.Name))))).Where(c => c.Amount > 0).ToList(); }
}
}
