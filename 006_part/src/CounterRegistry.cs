/*
 * Keeps one static, shared map from string keys to integer counts.
 */
using System.Collections.Generic;

internal class CounterRegistry {
  /// <summary>
  /// Defaults to null, since this class gives it no initializer.
  /// </summary>
  internal static Dictionary<string, int> Counters;
}
