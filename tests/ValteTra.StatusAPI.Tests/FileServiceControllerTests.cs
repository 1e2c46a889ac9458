/*
 * Checks the GetPdf route against zips saved under Uploads/EPDF and named by manuscript id plus
 * "_output.zip". The PDF entry comes back as application/pdf, with the entry name as its file
 * name. Bad or unmatched ids give 400, 404 or 500.
 */
using System.Net;
using System.Text.Json;

namespace ValteTra.StatusAPI.Tests;

public class FileServiceControllerTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task GetPdf_ReturnsThePdfInsideTheOutputZip()
    {
        api.SaveZip("EPDF", "M-100_output.zip", ("paper.pdf", "%PDF-1.4 body"));

        var response = await api.Client.GetAsync("api/FileService/GetPdf?ManuscriptId=M-100");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Equal("paper.pdf", response.Content.Headers.ContentDisposition.FileNameStar);
        Assert.Equal("%PDF-1.4 body", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GetPdf_RejectsEscapingIdsAndReportsMissingFiles()
    {
        api.SaveZip("EPDF", "M-101_output.zip", ("notes.txt", "no pdf here"));

        // %2F encodes '/', so the id arrives as ../../secret and must be refused with 400.
        var escaping = await api.Client.GetAsync("api/FileService/GetPdf?ManuscriptId=..%2F..%2Fsecret");
        var noPdf = await api.Client.GetAsync("api/FileService/GetPdf?ManuscriptId=M-101");
        // M-102 has no zip at all, and the test expects 500 with a JSON body whose statusCode is
        // the string "500", not a number.
        var noZip = await api.Client.GetAsync("api/FileService/GetPdf?ManuscriptId=M-102");

        Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, noPdf.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, noZip.StatusCode);
        var body = JsonDocument.Parse(await noZip.Content.ReadAsStringAsync()).RootElement;
        Assert.StartsWith("Failure:", body.GetProperty("message").GetString());
        Assert.Equal("500", body.GetProperty("statusCode").GetString());
    }
}
