using System.Net;
using System.Text.Json;

namespace ValteTra.StatusAPI.Tests;

public class ValteTraStatusControllerTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    private async Task<(HttpStatusCode Status, JsonElement Body)> PostStatus(
        string source, string type, string referenceNumber, string link = null, string fileName = null, byte[] file = null)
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
        var response = await api.Client.SendAsync(request);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task Status_RejectsASourceAndTypeThatNoJobTakes()
    {
        var (status, body) = await PostStatus("XYZ", "json", "R-100", fileName: "M-100.zip", file: ApiFixture.Zip(("a.json", "{}")));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Failure", body.GetProperty("status").GetString());
        Assert.Equal("R-100", body.GetProperty("referenceNumber").GetString());
    }

    private Task<(HttpStatusCode Status, JsonElement Body)> PostUccZip(string manuscriptId, string referenceNumber) =>
        PostStatus("UCC", "json", referenceNumber, fileName: $"{manuscriptId}.zip",
            file: ApiFixture.Zip(("a.json", "{\"title\":\"A\"}"), ("b.json", $"{{\"body\":\"{new string('x', 5000)}\"}}"), ("notes.txt", "skipped")));

    [Fact]
    public async Task Status_UccJsonKeepsTheZipAndItsJsonAndStoresThePayload()
    {
        var (status, _) = await PostUccZip("M-200", "R-200");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(File.Exists(api.Uploads("UCC", "M-200.zip")));
        Assert.Equal(["a.json", "b.json"], Directory.GetFiles(api.Uploads("UCC", "M-200")).Select(Path.GetFileName).Order());
        var manuscript = api.Database.Manuscripts["M-200"];
        Assert.Contains("\"a.json\"", manuscript.JsonPayload);
        Assert.Contains("\"b.json\"", manuscript.JsonPayload);
        Assert.Equal("JsonReceivedInProcess", manuscript.Status);
        Assert.Contains(api.Database.StatusApiDetails, row => row.Source == "UCC" && row.ReferenceNumber == "R-200");
    }

    [Fact]
    public async Task Status_EpdfLinkIsRecordedWithATokenAndMustNotBeEmpty()
    {
        var (status, body) = await PostStatus("EPDF", "link", "R-300", link: "https://example.org/proof/300");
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
        await PostUccZip("M-400", "R-400");

        var (status, _) = await PostStatus("EPDF", "output", "R-401", fileName: "M-400_output.zip",
            file: ApiFixture.Zip(("paper.pdf", "%PDF-1.4")));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(File.Exists(api.Uploads("EPDF", "M-400_output.zip")));
        Assert.Equal("OutputRecivedInProcess", api.Database.Manuscripts["M-400"].Status);
    }

    [Fact]
    public async Task GetJsonFromZip_ReturnsAndStoresTheJsonFiles()
    {
        api.SaveZip("UCC", "M-500.zip", ("c.json", "{\"n\":1}"), ("d.txt", "skipped"));

        var response = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?manuscriptId=M-500&source=UCC");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("{\"c.json\":{\"n\":1}}", await response.Content.ReadAsStringAsync());
        Assert.Equal("{\"c.json\":{\"n\":1}}", api.Database.Manuscripts["M-500"].JsonPayload);
    }

    [Fact]
    public async Task GetJsonFromZip_RejectsAMissingIdAndAnEscapingSource()
    {
        var missingId = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?source=UCC");
        var escaping = await api.Client.GetAsync("api/ValteTraStatus/get-json-from-zip?manuscriptId=M-501&source=..");

        Assert.Equal(HttpStatusCode.BadRequest, missingId.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
        Assert.Equal("source is invalid", await escaping.Content.ReadAsStringAsync());
    }
}
