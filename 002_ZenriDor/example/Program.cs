/*
 * Merges the PDFs after the first argument into the first, then prints the result's full path and
 * page count.
 */
using PdfSharp.Pdf.IO;
using ZenriDor;

// Usage: dotnet run --project 002_ZenriDor/example -- OUT.pdf IN1.pdf IN2.pdf ...
if (args.Length < 1)
{
    Console.Error.WriteLine("Aufruf: OUT.pdf IN1.pdf IN2.pdf ...");
    return 2;
}

try
{
    // With only OUT given, the input list is empty, so Merge throws and the program exits with 1.
    PdfMergeService.Merge(args[1..], args[0]);
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

using var merged = PdfReader.Open(args[0], PdfDocumentOpenMode.Import);
Console.WriteLine($"{Path.GetFullPath(args[0])}: {merged.PageCount} Seiten");
return 0;
