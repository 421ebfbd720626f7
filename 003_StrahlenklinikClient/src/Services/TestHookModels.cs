namespace StrahlenklinikClient.Services;

/// <summary>The client's state as the test hook reports it (<c>GET /state</c>).</summary>
public sealed class TestHookState
{
    public List<TestHookPaceField> PaceFields { get; set; } = new();
    public TestHookBounds WindowBounds { get; set; } = new();
    public TestHookBounds? DockyBounds { get; set; }
    public bool OnScreen { get; set; }
}

/// <summary>One visible PACE field and its value.</summary>
public sealed class TestHookPaceField
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>A window's position and size in device-independent units.</summary>
public sealed class TestHookBounds
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

/// <summary>
/// A user-level action of the client (see <see cref="RecordEventTypes"/>) with its payload, e.g.
/// "field-set" with key and value. The recording stores it; the test hook replays it.
/// </summary>
public sealed record TestHookInteraction(string Type, IReadOnlyDictionary<string, object?> Payload);
