using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Services;

/// <summary>The client's state as the test hook reports it (<c>GET /state</c>).</summary>
public sealed class TestHookState
{
    [JsonPropertyName("paceFields")]
    public List<TestHookPaceField> PaceFields { get; set; } = new();

    [JsonPropertyName("windowBounds")]
    public TestHookBounds WindowBounds { get; set; } = new();

    [JsonPropertyName("dockyBounds")]
    public TestHookBounds? DockyBounds { get; set; }

    [JsonPropertyName("onScreen")]
    public bool OnScreen { get; set; }
}

/// <summary>One visible PACE field and its value.</summary>
public sealed class TestHookPaceField
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;
}

/// <summary>A window's position and size in device-independent units.</summary>
public sealed class TestHookBounds
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("w")]
    public double W { get; set; }

    [JsonPropertyName("h")]
    public double H { get; set; }
}

/// <summary>
/// A user-level action of the client (see <see cref="RecordEventTypes"/>) with its payload, e.g.
/// "field-set" with key and value. The recording stores it; the test hook replays it.
/// </summary>
public sealed record TestHookInteraction(string Type, IReadOnlyDictionary<string, object?> Payload);
