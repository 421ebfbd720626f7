/*
 * Maps an analysis response onto typed properties through System.Text.Json names: patient info,
 * tumor type, extraction JSON, ICD-10 diagnoses, labs, mask and PACE fields, a base64 PDF and
 * document text. Two computed properties are marked JsonIgnore, so the serializer skips them. They
 * turn the deserialized data into strings for the UI.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

public sealed class StructuredResult
{
    [JsonPropertyName("patientInfo")]
    public AnalysisPatientInfo? PatientInfo { get; set; }

    [JsonPropertyName("tumorType")]
    public string? TumorType { get; set; }

    [JsonPropertyName("extraction")]
    public JsonElement? Extraction { get; set; }

    /// <summary>
    /// Returns the raw JSON text only when extraction holds a value; a missing property or a JSON
    /// null both give null.
    /// </summary>
    [JsonIgnore]
    public string? ExtractionJson =>
        Extraction is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } extraction
            ? extraction.GetRawText()
            : null;

    /// <summary>
    /// Patient bar text. A fallback notice when the backend returned no patient information.
    /// </summary>
    [JsonIgnore]
    public string PatientSummary
    {
        get
        {
            if (PatientInfo is null)
                return "Keine Patienteninformation vom Backend geliefert.";

            // Name is added untrimmed and birth date trimmed, joined with "  |  ".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(PatientInfo.Name))
                parts.Add(PatientInfo.Name);
            if (!string.IsNullOrWhiteSpace(PatientInfo.BirthDate))
                parts.Add(PatientInfo.BirthDate.Trim());

            // If both are blank, this falls back to the same notice as a missing PatientInfo.
            return parts.Count > 0
                ? string.Join("  |  ", parts)
                : "Keine Patienteninformation vom Backend geliefert.";
        }
    }

    [JsonPropertyName("searchablePdfBase64")]
    public string SearchablePdfBase64 { get; set; } = string.Empty;

    [JsonPropertyName("icd10")]
    public List<AnchoredDiagnosis> Icd10 { get; set; } = new();

    /// <summary>
    /// Labs stay raw JSON elements with no typed model.
    /// </summary>
    [JsonPropertyName("labs")]
    public List<JsonElement> Labs { get; set; } = new();

    [JsonPropertyName("maskFields")]
    public List<MaskField> MaskFields { get; set; } = new();

    [JsonPropertyName("pace")]
    public List<PaceField> Pace { get; set; } = new();

    [JsonPropertyName("documentText")]
    public string DocumentText { get; set; } = string.Empty;
}

public sealed class AnalysisPatientInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("birthDate")]
    public string? BirthDate { get; set; }
}

public sealed record WordRegion(int Index, string Key, string Html, bool Edited);
