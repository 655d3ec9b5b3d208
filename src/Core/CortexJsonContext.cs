using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CortexZero.Core;

/// <summary>
/// Source-generated JSON metadata for everything the game serialises, so saves and voice manifests
/// need no reflection (mobile/AOT exports trim it away).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(CampaignState))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal partial class CortexJsonContext : JsonSerializerContext { }
