using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

/// <summary>
/// Vom Server gelieferte Diagnose mit ihrer Fundstelle im Dokument (Seite und Rahmen).
/// </summary>
public sealed class AnchoredDiagnosis
{
    /// <summary>
    /// Missing JSON fields keep defaults: false, null, null, and empty strings for code and
    /// description.
    /// </summary>
    [JsonPropertyName("confident")]
    public bool Confident { get; set; }

    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("box")]
    public BoundingBox? Box { get; set; }

    /// <summary>Server liefert 1-basierte Seitenzahl.</summary>
    [JsonIgnore]
    public bool HasPage => Page is > 0;

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}

/// <summary>Rahmen einer Fundstelle, durch seine vier Eckpunkte beschrieben.</summary>
public sealed class BoundingBox
{
    /// <summary>
    /// The corner points default to (0, 0) when they are absent from the JSON, never null.
    /// </summary>
    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; set; }

    [JsonPropertyName("topLeft")]
    public BoundingPoint TopLeft { get; set; } = new BoundingPoint();

    [JsonPropertyName("topRight")]
    public BoundingPoint TopRight { get; set; } = new BoundingPoint();

    [JsonPropertyName("bottomRight")]
    public BoundingPoint BottomRight { get; set; } = new BoundingPoint();

    [JsonPropertyName("bottomLeft")]
    public BoundingPoint BottomLeft { get; set; } = new BoundingPoint();
}

/// <summary>Eckpunkt eines <see cref="BoundingBox"/>.</summary>
public sealed class BoundingPoint
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }
}
