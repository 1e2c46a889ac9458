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
}
