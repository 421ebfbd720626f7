using System.Windows;
using StrahlenklinikClient.Models;

namespace StrahlenklinikClient;

/// <summary>Details of one similar patient: EPOS id, score, staging, factors and staged date.</summary>
public partial class SimilarDetailWindow : Window
{
    public SimilarDetailWindow(SimilarPatient patient)
    {
        InitializeComponent();
        DataContext = patient ?? throw new ArgumentNullException(nameof(patient));
    }
}
