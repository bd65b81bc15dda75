/*
 * Enumerates three network health conditions as plain values.
 */
namespace NetFinder.Core.Health;

/// <summary>
/// Implicit values are 0, 1 and 2, in declaration order.
/// </summary>
public enum HealthKind { IpConflict, Loop, BroadcastStorm }
