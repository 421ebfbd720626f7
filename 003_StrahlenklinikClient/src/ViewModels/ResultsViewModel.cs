using System.Collections.ObjectModel;
using StrahlenklinikClient.Models;

namespace StrahlenklinikClient.ViewModels;

/// <summary>The analysis result as the main window shows it: diagnoses, mask and PACE fields, similar patients.</summary>
public sealed class ResultsViewModel : ObservableObject
{
    private AnchoredDiagnosis? _selectedDiagnosis;

    public ResultsViewModel(StructuredResult source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Diagnoses = source.Icd10;
        MaskFields = source.MaskFields;
        PaceFields = source.Pace;
        // A field without a key cannot be found, exported or corrected, so it is not shown.
        VisiblePaceFields = source.Pace.Where(f => !string.IsNullOrWhiteSpace(f.Key)).ToList();
    }

    /// <summary>The server's result.</summary>
    public StructuredResult Source { get; }

    public IReadOnlyList<AnchoredDiagnosis> Diagnoses { get; }

    public AnchoredDiagnosis? SelectedDiagnosis
    {
        get => _selectedDiagnosis;
        set => SetProperty(ref _selectedDiagnosis, value);
    }

    public IReadOnlyList<MaskField> MaskFields { get; }

    public IReadOnlyList<PaceField> PaceFields { get; }

    /// <summary>The PACE fields the view lists and the exports send: those with a key.</summary>
    public IReadOnlyList<PaceField> VisiblePaceFields { get; }

    /// <summary>Whether any visible PACE field has a value or a ticked checkbox.</summary>
    public bool HasUsablePaceValues => VisiblePaceFields.Any(f => f.IsCheckbox ? f.Checked == true : f.HasValue);

    /// <summary>Similar historical patients, filled after the analysis.</summary>
    public ObservableCollection<SimilarPatient> SimilarPatients { get; } = new();

    /// <summary>The first PACE field whose key matches, ignoring case.</summary>
    public PaceField? FindPaceField(string? key) => string.IsNullOrWhiteSpace(key)
        ? null
        : PaceFields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

    public void SetSimilarPatients(IEnumerable<SimilarPatient> patients)
    {
        SimilarPatients.Clear();
        foreach (var patient in patients) SimilarPatients.Add(patient);
    }

    /// <summary>
    /// The mask fields rated good (correct, the value kept as the corrected one) or bad (wrong, no
    /// corrected value), then the PACE fields the doctor changed by hand, with the server's and the
    /// doctor's value. Docky's edits are not the doctor's, unless the doctor changed the field after.
    /// </summary>
    public List<FieldCorrection> BuildFieldCorrections()
    {
        var corrections = MaskFields
            .Where(f => f.IsGood || f.IsBad)
            .Select(f => new FieldCorrection("mask", f.Key, f.Value, f.IsGood ? f.Value : null, f.IsGood))
            .ToList();
        corrections.AddRange(PaceFields
            .Where(f => f.IsEdited && !f.IsDockyEdited)
            .Select(f => f.IsCheckbox
                ? new FieldCorrection("pace", f.Key, CheckText(f.ServerChecked), CheckText(f.Checked), false)
                : new FieldCorrection("pace", f.Key, f.ServerValue, f.Value, false)));
        return corrections;
    }

    private static string? CheckText(bool? value) => value?.ToString().ToLowerInvariant();
}
