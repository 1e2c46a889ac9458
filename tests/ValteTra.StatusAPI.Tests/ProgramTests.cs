/*
 * Fetches the generated Swagger document from the shared host and checks that each of the three
 * routes appears in its text.
 */
namespace ValteTra.StatusAPI.Tests;

public class ProgramTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Swagger_DocumentListsTheThreeRoutes()
    {
        var document = await api.Client.GetStringAsync("swagger/v1/swagger.json");

        Assert.Contains("/api/ValteTraStatus/status", document);
        Assert.Contains("/api/ValteTraStatus/get-json-from-zip", document);
        Assert.Contains("/api/FileService/GetPdf", document);
    }
}
