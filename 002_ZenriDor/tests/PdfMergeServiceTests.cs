/*
 * Tests PdfMergeService.Merge against small PDFs written into a temporary directory that belongs
 * to one test class instance and that Dispose deletes recursively. Each page gets a distinct
 * width, so the widths read back from the merged file show both page count and page order.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ZenriDor.Tests;

public sealed class PdfMergeServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenridor-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes a PDF whose pages have the given widths, so page order can be read back.</summary>
    private string MakePdf(string name, params double[] widths)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
        }
        var path = Path.Combine(_dir, name);
        document.Save(path);
        return path;
    }

    [Fact]
    public void Merge_KeepsAllPagesInInputOrder()
    {
        var first = MakePdf("a.pdf", 101, 102);
        var second = MakePdf("b.pdf", 201, 202, 203);
        var output = Path.Combine(_dir, "out.pdf");

        PdfMergeService.Merge(new[] { first, second }, output);

        using var merged = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // Rounding to whole points lets the widths read back compare equal to the integer widths
        // that MakePdf wrote.
        var widths = Enumerable.Range(0, merged.PageCount).Select(i => Math.Round(merged.Pages[i].Width.Point)).ToArray();
        // Pages from a.pdf come first, then those from b.pdf, each in its own order.
        Assert.Equal(new double[] { 101, 102, 201, 202, 203 }, widths);
    }

    [Fact]
    public void Merge_RejectsBadArguments()
    {
        var output = Path.Combine(_dir, "out.pdf");
        var valid = MakePdf("a.pdf", 100);

        Assert.Throws<ArgumentNullException>(() => PdfMergeService.Merge(null!, output));
        Assert.Throws<ArgumentException>(() => PdfMergeService.Merge(Array.Empty<string>(), output));
        // A whitespace-only output path is rejected like an empty input list.
        Assert.Throws<ArgumentException>(() => PdfMergeService.Merge(new[] { valid }, " "));
        var blank = Assert.Throws<ArgumentException>(() => PdfMergeService.Merge(new[] { valid, "" }, output));
        // The blank entry inside the input list must be reported against inputPaths, not against
        // the output path.
        Assert.Equal("inputPaths", blank.ParamName);
        // A bad input throws before the output is written.
        Assert.ThrowsAny<IOException>(() => PdfMergeService.Merge(new[] { valid, Path.Combine(_dir, "missing.pdf") }, output));
        // No earlier call in this test created out.pdf, so its absence shows that the failed
        // merges wrote nothing.
        Assert.False(File.Exists(output));
    }
}
