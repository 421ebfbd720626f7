/*
 * Abstracts open and save dialogs, each returning a file path as a nullable string.
 */
namespace StrahlenklinikClient.Services;

public interface IFileDialogService
{
    string? PickPdfFile();
    string? SavePdfFile(string defaultFileName);
    string? SaveFile(string defaultFileName, string filter, string defaultExt, string title);
}
