using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NetFinder.Core.Net;

namespace NetFinder.Core.Health;

/// <summary>
/// The kinds of network health problem this component reports.
/// </summary>
public enum HealthKind { IpConflict, Loop, BroadcastStorm }
