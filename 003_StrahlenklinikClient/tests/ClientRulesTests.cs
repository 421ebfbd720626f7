/*
 * Tests client rules that need no network, or only a stub handler. They cover how the results view
 * model turns ratings and hand edits into field corrections, and when a PACE field counts as
 * edited. They also check version comparison and the update manifest check, the mapping of
 * connection failures to user messages, and config loading. Results builds a fresh view model from
 * fixed JSON on every call, so tests never share field state.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using StrahlenklinikClient.Models;
using StrahlenklinikClient.Services;
using StrahlenklinikClient.ViewModels;
using Xunit;

namespace StrahlenklinikClient.Tests;

public sealed class ClientRulesTests
{
    /// <summary>
    /// Three mask fields and four PACE fields: a value field, a checkbox, one named chat, and one
    /// with an empty key.
    /// </summary>
    private static ResultsViewModel Results() => new(JsonSerializer.Deserialize<StructuredResult>("""
        {"maskFields":[{"key":"tnmT","label":"T","value":"pT2"},{"key":"tnmN","label":"N","value":"N1"},{"key":"tnmM","label":"M","value":"M0"}],
         "pace":[{"key":"Dose","label":"Dosis","value":"60 Gy"},
                 {"key":"boost","label":"Boost","isCheckbox":true,"checked":false},
                 {"key":"chat","label":"Chat","value":"alt"},
                 {"key":"","label":"Ohne Schlüssel","value":"x"}]}
        """)!);

    [Fact]
    public void Results_BuildCorrectionsFromRatingsAndHandEdits()
    {
        var results = Results();
        // The mask fields get one good rating, one bad and one none. Dose gets a Docky value and
        // then a hand edit. Boost is found through an upper-case key. Chat is changed only through
        // Docky.
        results.MaskFields[0].Rating = "good";
        results.MaskFields[1].Rating = "bad";
        results.FindPaceField("dose")!.ApplyDockyValue("70 Gy");
        results.FindPaceField("dose")!.Value = "66 Gy";
        results.FindPaceField("BOOST")!.Checked = true;
        results.FindPaceField("chat")!.ApplyDockyValue("neu");

        var corrections = results.BuildFieldCorrections();

        // Expected, field by field: a good rating repeats the value and marks it correct. A bad
        // rating gives a null correction marked wrong. The unrated field tnmM and the chat field
        // changed only by Docky give nothing. Dose keeps its server key spelling and original 60
        // Gy against the last hand value 66 Gy, not the Docky value 70 Gy. The checkbox is
        // reported as the strings "false" and "true".
        Assert.Equal(new[]
        {
            new FieldCorrection("mask", "tnmT", "pT2", "pT2", true),
            new FieldCorrection("mask", "tnmN", "N1", null, false),
            new FieldCorrection("pace", "Dose", "60 Gy", "66 Gy", false),
            new FieldCorrection("pace", "boost", "false", "true", false),
        }, corrections);
        Assert.Equal(3, results.VisiblePaceFields.Count);
        Assert.True(results.HasUsablePaceValues);
        // Only the field without a key, which the exports leave out, still has a value.
        foreach (var field in results.VisiblePaceFields) { field.Value = null; field.Checked = null; }
        Assert.False(results.HasUsablePaceValues);
    }

    [Fact]
    public void PaceField_IsEditedOnlyWhileItDiffersFromTheServer()
    {
        // Lookup ignores case: "DOSE" finds the field keyed "Dose".
        var field = Results().FindPaceField("DOSE")!;
        var changes = new List<string?>();
        field.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        // IsEdited compares against the server value, so setting 60 Gy back clears it, and the
        // change is announced through PropertyChanged.
        field.Value = "66 Gy";
        Assert.True(field.IsEdited);
        field.Value = "60 Gy";
        Assert.False(field.IsEdited);
        Assert.Contains(nameof(PaceField.IsEdited), changes);
        // An unknown key and a null key both give null rather than throwing.
        Assert.Null(Results().FindPaceField("unbekannt"));
        Assert.Null(Results().FindPaceField(null));
    }

    /// <summary>
    /// Cases: "1.5" against "1.5.0" counts as an update. A current version with prerelease and
    /// build suffixes against "v1.5.0" does not, nor does a lower manifest version or a missing
    /// one. Strings that are not version numbers count as an update when they differ; "build-a+1"
    /// against "BUILD-A" shows that the part from "+" and the letter case are not counted.
    /// </summary>
    [Theory]
    [InlineData("1.4.0", "1.5.0", true)]
    [InlineData("1.5", "1.5.0", true)]
    [InlineData("1.5.0-beta+3f2", "v1.5.0", false)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0", null, false)]
    [InlineData("build-a", "build-b", true)]
    [InlineData("build-a+1", "BUILD-A", false)]
    public void UpdateService_ComparesVersions(string current, string? manifest, bool available)
    {
        Assert.Equal(available, UpdateService.IsUpdateAvailable(current, manifest));
    }

    [Fact]
    public async Task UpdateService_ChecksTheChannelsManifest()
    {
        var handler = new ApiClientTests.StubHandler(HttpStatusCode.OK, """{"version":"999.0.0","url":"https://example.test/setup.exe","mandatory":true}""");

        // The channel picks the manifest path, Staging giving /staging/latest.json; version
        // 999.0.0 is higher than any current one.
        var result = await UpdateService.CheckAsync(UpdateChannel.Staging, new HttpClient(handler));

        Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
        Assert.Equal("999.0.0", result.LatestVersion);
        Assert.True(result.Mandatory);
        Assert.EndsWith("/staging/latest.json", handler.Request!.RequestUri!.ToString());

        // A body that is not JSON and a 404 both come back as an Error status instead of an
        // exception.
        var broken = await UpdateService.CheckAsync(UpdateChannel.Prod, new HttpClient(new ApiClientTests.StubHandler(HttpStatusCode.OK, "kein json")));
        Assert.Equal(UpdateStatus.Error, broken.Status);
        var missing = await UpdateService.CheckAsync(UpdateChannel.Prod, new HttpClient(new ApiClientTests.StubHandler(HttpStatusCode.NotFound, "")));
        Assert.Equal(UpdateStatus.Error, missing.Status);
    }

    [Fact]
    public void ConnectionErrorMapper_NamesUnreachableBackendsOnly()
    {
        // Only connection failures get a message: a refused socket, a failed name lookup and a
        // cancellation caused by a TimeoutException. A server error answer and a plain
        // cancellation give null.
        Assert.Contains("nicht erreichbar", ConnectionErrorMapper.MapToUserMessage(
            new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
        Assert.Contains("nicht gefunden", ConnectionErrorMapper.MapToUserMessage(
            new HttpRequestException(HttpRequestError.NameResolutionError, "x")));
        Assert.Contains("Zeitüberschreitung", ConnectionErrorMapper.MapToUserMessage(
            new TaskCanceledException("x", new TimeoutException())));
        Assert.Null(ConnectionErrorMapper.MapToUserMessage(new ApiException(HttpStatusCode.BadRequest, "x")));
        Assert.Null(ConnectionErrorMapper.MapToUserMessage(new TaskCanceledException("abgebrochen")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"BackendBaseUrl\":\"api/medical\"}")]
    [InlineData("{\"BackendBaseUrl\":\"ftp://backend.test/\"}")]
    [InlineData("{ kaputt")]
    public void AppConfig_RefusesMissingFilesAndBadAddresses(string? content)
    {
        var path = Path.Combine(Path.GetTempPath(), $"appsettings-{Guid.NewGuid():N}.json");
        if (content is not null) File.WriteAllText(path, content);
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => AppConfig.Load(path));
            Assert.Contains(path, error.Message);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AppConfig_ReadsTheShippedSettings()
    {
        var config = AppConfig.Load();
        // The parameterless Load reads the default settings file; Uri prints a bare host address
        // with a trailing slash.
        Assert.Equal("http://localhost:8000/", config.BaseUri.ToString());
    }
}
