/*
 * Drives the status and get-json-from-zip routes through the shared host, then checks the HTTP
 * replies, the in-memory Database rows and the upload folders. Every test in the class shares one
 * ApiFixture, so each test uses its own manuscript ids and reference numbers to keep rows and
 * files apart.
 */
using System.Net;
using System.Text.Json;
using ValteTra.StatusAPI.Model;
using ValteTra.StatusAPI.Repository;

namespace ValteTra.StatusAPI.Tests;

public class ValteTraStatusControllerTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Sends Source, Type and Reference-Number as headers, and Link only when one is given, with
    /// TryAddWithoutValidation taking it as given, the empty string included. The "note" part keeps
    /// the body multipart even without a file. A reply that does not start with '{' yields a
    /// default JsonElement, and reading a property from it throws.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> PostStatus(
        string source, string type, string referenceNumber, string link = null, string fileName = null, byte[] file = null, HttpClient client = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/ValteTraStatus/status");
        request.Headers.Add("Source", source);
        request.Headers.Add("Type", type);
        request.Headers.Add("Reference-Number", referenceNumber);
        if (link != null)
            request.Headers.TryAddWithoutValidation("Link", link);
        var content = new MultipartFormDataContent { { new StringContent(referenceNumber), "note" } };
        if (file != null)
            content.Add(new ByteArrayContent(file), "file", fileName);
        request.Content = content;
        var response = await (client ?? api.Client).SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, body.StartsWith('{') ? JsonDocument.Parse(body).RootElement : default);
    }

    [Fact]
    public async Task Status_RejectsASourceAndTypeThatNoJobTakes()
    {
        // XYZ is a source that no job takes, so the reply is 400 with status Failure and the
        // reference number echoed.
        var (status, body) = await PostStatus("XYZ", "json", "R-100", fileName: "M-100.zip", file: ApiFixture.Zip(("a.json", "{}")));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Failure", body.GetProperty("status").GetString());
        Assert.Equal("R-100", body.GetProperty("referenceNumber").GetString());
    }

    /// <summary>
    /// The zip holds two JSON entries, one over 5000 characters, and one text entry, and the tests
    /// expect only the .json entries to be extracted and stored.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> PostUccZip(string manuscriptId, string referenceNumber) =>
        PostStatus("UCC", "json", referenceNumber, fileName: $"{manuscriptId}.zip",
            file: ApiFixture.Zip(("a.json", "{\"title\":\"A\"}"), ("b.json", $"{{\"body\":\"{new string('x', 5000)}\"}}"), ("notes.txt", "skipped")));

    [Fact]
    public async Task Status_UccJsonKeepsTheZipAndItsJsonAndStoresThePayload()
    {
        var (status, _) = await PostUccZip("M-200", "R-200");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(File.Exists(api.Uploads("UCC", "M-200.zip")));
        // Order sorts the names so the check does not depend on the order in which the file system
        // lists files.
        Assert.Equal(["a.json", "b.json"], Directory.GetFiles(api.Uploads("UCC", "M-200")).Select(Path.GetFileName).Order());
        var manuscript = api.Database.Manuscripts["M-200"];
        Assert.Contains("\"a.json\"", manuscript.JsonPayload);
        Assert.Contains("\"b.json\"", manuscript.JsonPayload);
        Assert.Equal("JsonReceivedInProcess", manuscript.Status);
        Assert.Contains(api.Database.StatusApiDetails, row => row.Source == "UCC" && row.ReferenceNumber == "R-200");

        // M-201 first comes with no JSON entry and gets 404, and the retry with the same reference
        // number must then succeed and store the payload.
        var (noJsonStatus, _) = await PostStatus("UCC", "json", "R-201", fileName: "M-201.zip", file: ApiFixture.Zip(("notes.txt", "no json")));
        var (retryStatus, _) = await PostUccZip("M-201", "R-201");

        Assert.Equal(HttpStatusCode.NotFound, noJsonStatus);
        Assert.Equal(HttpStatusCode.OK, retryStatus);
        Assert.Contains("\"a.json\"", api.Database.Manuscripts["M-201"].JsonPayload);
    }

    /// <summary>
    /// InsertOrUpdateStatusApiDetails always answers false, so a test can see how the route reacts
    /// when no status row is recorded. The other two members throw NotSupportedException if called.
    /// </summary>
    private sealed class RepositoryThatRecordsNothing : IRepositoryService
    {
        public Task<bool> InsertOrUpdateStatusApiDetails(string source, string links, string tokenNumber, string status, string referenceNumber) =>
            Task.FromResult(false);
        public DtoResponse InsertJson(string ManuscriptId, Dictionary<string, object> payload) => throw new NotSupportedException();
        public bool UpdateStatusManuscript(string ManuscriptId) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Status_EpdfLinkIsRecordedWithATokenAndMustNotBeEmpty()
    {
        var (status, body) = await PostStatus("EPDF", "link", "R-300", link: "https://example.org/proof/300");
        // An empty link is expected to give 400 with the error "Link cannot be empty".
        var (emptyStatus, emptyBody) = await PostStatus("EPDF", "link", "R-301", link: "");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("https://example.org/proof/300", body.GetProperty("links").GetString());
        var row = Assert.Single(api.Database.StatusApiDetails, row => row.ReferenceNumber == "R-300");
        Assert.Equal("https://example.org/proof/300", row.Links);
        Assert.False(string.IsNullOrEmpty(row.TokenNumber));
        Assert.Equal(HttpStatusCode.BadRequest, emptyStatus);
        Assert.Equal("Link cannot be empty", emptyBody.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Status_EpdfOutputKeepsTheZipAndMarksTheManuscript()
    {
        // M-400 is first stored through the UCC path because spUpdateStatusForAssignment changes
        // only an existing manuscript row and touches nothing otherwise.
        await PostUccZip("M-400", "R-400");

        var (status, _) = await PostStatus("EPDF", "output", "R-401", fileName: "M-400_output.zip",
            file: ApiFixture.Zip(("paper.pdf", "%PDF-1.4")));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(File.Exists(api.Uploads("EPDF", "M-400_output.zip")));
        Assert.Equal("OutputRecivedInProcess", api.Database.Manuscripts["M-400"].Status);

        // The same output upload, sent through a client whose repository records nothing, is
        // expected to answer 500 with status Failure.
        var (unrecordedStatus, unrecordedBody) = await PostStatus("EPDF", "output", "R-402", fileName: "M-400_output.zip",
            file: ApiFixture.Zip(("paper.pdf", "%PDF-1.4")), client: api.ClientWith<IRepositoryService>(new RepositoryThatRecordsNothing()));

        Assert.Equal(HttpStatusCode.InternalServerError, unrecordedStatus);
        Assert.Equal("Failure", unrecordedBody.GetProperty("status").GetString());
    }

    [Fact]
    public async Task GetJsonFromZip_ReturnsAndStoresTheJsonFiles()
    {
        // The zip is first saved without JSON to get 404, then overwritten with one JSON entry.
        // Both the reply and the stored payload are an object keyed by entry name, without the
        // .txt entry.
        api.SaveZip("UCC", "M-500.zip", ("d.txt", "skipped"));
        var noJson = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?manuscriptId=M-500&source=UCC");
        api.SaveZip("UCC", "M-500.zip", ("c.json", "{\"n\":1}"), ("d.txt", "skipped"));

        var response = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?manuscriptId=M-500&source=UCC");

        Assert.Equal(HttpStatusCode.NotFound, noJson.StatusCode);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("{\"c.json\":{\"n\":1}}", await response.Content.ReadAsStringAsync());
        Assert.Equal("{\"c.json\":{\"n\":1}}", api.Database.Manuscripts["M-500"].JsonPayload);

        // Four zips of 200 entries each are fetched at once, and each reply must hold exactly its
        // own 200 names, all prefixed by its id.
        string[] ids = ["M-510", "M-511", "M-512", "M-513"];
        foreach (var id in ids)
            api.SaveZip("UCC", $"{id}.zip", [.. Enumerable.Range(0, 200).Select(n => ($"{id}-{n}.json", "{}"))]);
        var together = await Task.WhenAll(ids.Select(id => api.Client.GetStringAsync($"api/ValteTraStatus/get-json-from-zip?manuscriptId={id}&source=UCC")));
        foreach (var (id, json) in ids.Zip(together))
        {
            var names = JsonDocument.Parse(json).RootElement.EnumerateObject().Select(file => file.Name).ToList();
            Assert.Equal(200, names.Count);
            Assert.All(names, name => Assert.StartsWith(id + "-", name));
        }
    }

    [Fact]
    public async Task GetJsonFromZip_RejectsAMissingIdAndAnEscapingSource()
    {
        // A missing manuscriptId gives 400, and a source of ".." gives 400 with the plain-text
        // body "source is invalid".
        var missingId = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?source=UCC");
        var escaping = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?manuscriptId=M-501&source=..");

        Assert.Equal(HttpStatusCode.BadRequest, missingId.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
        Assert.Equal("source is invalid", await escaping.Content.ReadAsStringAsync());
    }
}
