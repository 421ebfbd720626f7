/*
 * Appends every page of each input PDF, in list order, to one new document, which is saved to the
 * output path only after all inputs have been read.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ZenriDor;

/// <summary>
/// Combines multiple PDF files in the order provided and writes the merged result.
/// </summary>
public static class PdfMergeService
{
    public static void Merge(IReadOnlyList<string> inputPaths, string outputPath)
    {
        if (inputPaths is null)
        {
            throw new ArgumentNullException(nameof(inputPaths));
        }

        if (inputPaths.Count == 0)
        {
            throw new ArgumentException("At least one input PDF is required.", nameof(inputPaths));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output path is required.", nameof(outputPath));
        }

        using var mergedDocument = new PdfDocument();

        foreach (var inputPath in inputPaths)
        {
            // A blank entry is caught only when the loop reaches it, after earlier files were
            // read, so Save never runs.
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                throw new ArgumentException("Input paths must not be empty.", nameof(inputPaths));
            }

            // Import mode opens the file so its pages can be added to another document.
            using var sourceDocument = PdfReader.Open(
                inputPath,
                PdfDocumentOpenMode.Import);

            for (var pageIndex = 0; pageIndex < sourceDocument.PageCount; pageIndex++)
            {
                // Pages keep their order within each file: inputs of 2 and 3 pages give output
                // pages 1–2, then 3–5.
                mergedDocument.AddPage(sourceDocument.Pages[pageIndex]);
            }
        }

        mergedDocument.Save(outputPath);
    }
}
