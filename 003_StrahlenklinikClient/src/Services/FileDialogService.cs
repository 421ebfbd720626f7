/*
 * Shows the Win32 open and save dialogs and returns the chosen path, or null on cancel. The PDF
 * picker and the PDF save share one filter, and the PDF save is SaveFile with PDF defaults.
 */
using Microsoft.Win32;

namespace StrahlenklinikClient.Services;

/// <summary>Open and save dialogs of Microsoft.Win32; each returns null when the user cancels.</summary>
public sealed class FileDialogService : IFileDialogService
{
    private const string PdfFilter = "PDF-Dateien (*.pdf)|*.pdf";

    public string? PickPdfFile()
    {
        var dialog = new OpenFileDialog { Filter = PdfFilter, Title = "PDF-Datei auswählen", CheckFileExists = true };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SavePdfFile(string defaultFileName) =>
        SaveFile(defaultFileName, PdfFilter, ".pdf", "PDF speichern");

    public string? SaveFile(string defaultFileName, string filter, string defaultExt, string title)
    {
        // AddExtension with DefaultExt appends the extension to a typed name that has none, e.g.
        // "befund" becomes "befund.pdf".
        var dialog = new SaveFileDialog { FileName = defaultFileName, Filter = filter, DefaultExt = defaultExt, Title = title, AddExtension = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
