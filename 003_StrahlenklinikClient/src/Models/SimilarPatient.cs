using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

/// <summary>
/// One similar historical patient delivered by
/// <c>POST /api/medical/similar-patients</c>.
///
/// The server ranks staged cases and enriches them with patient and result metadata
/// when available.
/// </summary>
public sealed class SimilarPatient
{
    /// <summary>
    /// Shown as-is with " %" appended; no clamping, so 87 becomes "87 %".
    /// </summary>
    [JsonPropertyName("score")]
    public int Score { get; set; }

    /// <summary>
    /// Date the case was staged. Null when unknown.
    /// </summary>
    [JsonPropertyName("stagedAt")]
    public string? StagedAt { get; set; }

    // ── Depersonalized patient metadata ─────────────────────────────────────────────

    /// <summary>Opaque case identifier. Empty when no patient record is linked.</summary>
    [JsonPropertyName("patientId")]
    public string PatientId { get; set; } = string.Empty;

    /// <summary>Source EPOS/HIS id as the backend knows it.</summary>
    [JsonPropertyName("eposId")]
    public string EposId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("t")]
    public string T { get; set; } = string.Empty;

    [JsonPropertyName("n")]
    public string N { get; set; } = string.Empty;

    [JsonPropertyName("m")]
    public string M { get; set; } = string.Empty;

    [JsonPropertyName("stage")]
    public string Stage { get; set; } = string.Empty;

    /// <summary>Pre-built staging string from the backend. Empty when not provided.</summary>
    [JsonPropertyName("staging")]
    public string Staging { get; set; } = string.Empty;

    /// <summary>Per-factor match breakdown for the score.</summary>
    [JsonPropertyName("factors")]
    public List<SimilarFactor> Factors { get; set; } = new();

    // ── UI display helpers (not part of the wire format) ───────────────────────────
    // The backend sends `t`, `n`, `m`, `stage` as raw staging codes ("3" for T, "0" for N,
    // "0" for M, "III" for stage). Everything below builds the displayed "T3 N0 M0 III" string
    // in one place.

    /// <summary>
    /// EPOS id shown in the UI: the EPOS id if the record has one, otherwise the
    /// <c>patientId</c>; "–" when neither is known.
    /// </summary>
    [JsonIgnore]
    public string DisplayEposId => string.IsNullOrWhiteSpace(EposId)
        ? (string.IsNullOrWhiteSpace(PatientId) ? "–" : PatientId.Trim())
        : EposId.Trim();

    /// <summary>"100 %" style badge text for the Score column.</summary>
    [JsonIgnore]
    public string DisplayScore => $"{Score} %";

    /// <summary>
    /// Displayable staging — e.g. "T3  N0  M0  UICC III". Prefers the pre-built
    /// <see cref="Staging"/> string from the backend; otherwise builds from the raw
    /// T/N/M/stage fields. Empty string when the case has no staging info.
    /// </summary>
    [JsonIgnore]
    public string DisplayStaging
    {
        get
        {
            // A backend-built staging string wins outright, even when T, N, M or stage are also
            // set.
            if (!string.IsNullOrWhiteSpace(Staging))
                return Staging.Trim();

            var parts = new List<string>();
            // Blank codes are skipped, so a missing N leaves no gap: T="3", N="", M="0" gives "T3
            // M0".
            void Add(string value, char letter)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                // The prefix check ignores case, so "n0" is kept unchanged rather than becoming
                // "Nn0".
                var code = value.Trim();
                // Backend sends bare digits ("3") or with the letter ("N0"); normalize both.
                parts.Add(code.StartsWith(letter.ToString(), StringComparison.OrdinalIgnoreCase) ? code : $"{letter}{code}");
            }
            // Order is fixed T, N, M, then stage, two spaces apart: T="3", N="N0", M="0",
            // Stage="III" gives "T3  N0  M0  UICC III".
            Add(T, 'T');
            Add(N, 'N');
            Add(M, 'M');
            if (!string.IsNullOrWhiteSpace(Stage))
                parts.Add("UICC " + Stage.Trim());
            return string.Join("  ", parts);
        }
    }

    /// <summary>
    /// Per-factor match breakdown shown as a tooltip over the Score: factor labels joined with
    /// a match-quality glyph each ("Geschlecht ✓   Tumorart ≈   Alter ✗"). Empty string when
    /// the case carries no factors.
    /// </summary>
    [JsonIgnore]
    public string DisplayFactors
    {
        get
        {
            if (Factors.Count == 0)
                return string.Empty;
            // MatchGlyph compares exactly, so "Full", null or any unknown value shows ✗.
            return string.Join("   ", Factors.Select(f => f.DisplayLabel + " " + MatchGlyph(f.Match)));
        }
    }

    /// <summary>
    /// Secondary cell line: "EPOS &lt;id&gt;" on the left, the displayable staging on the right.
    /// Empty when both are missing.
    /// </summary>
    [JsonIgnore]
    public string DisplaySecondary
    {
        get
        {
            // Unlike DisplayEposId, this never falls back to PatientId, so a case with only a
            // patient id shows just its staging.
            var epos = string.IsNullOrWhiteSpace(EposId) ? string.Empty : "EPOS " + EposId.Trim();
            var staging = DisplayStaging;
            if (string.IsNullOrWhiteSpace(staging))
                return epos;
            if (string.IsNullOrWhiteSpace(epos))
                return staging;
            // Both present: "EPOS 123  |  T3  N0".
            return epos + "  |  " + staging;
        }
    }

    /// <summary>match value → display glyph: full ✓ / partial ≈ / not ✗.</summary>
    internal static string MatchGlyph(string match) => match switch
    {
        "full" => "✓",
        "partial" => "≈",
        _ => "✗",
    };
}
