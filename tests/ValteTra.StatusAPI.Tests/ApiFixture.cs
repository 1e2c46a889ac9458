using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ValteTra.StatusAPI.Tests;

/// <summary>
/// Hosts the real Program with its uploads in a temporary folder.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public string BasePath { get; } = Directory.CreateTempSubdirectory("valtetra-").FullName;
    public HttpClient Client { get; }

    public ApiFixture()
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("FileStorage:BasePath", BasePath));
        Client = _factory.CreateClient();
    }

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(content);
            }
        }
        return memory.ToArray();
    }

    public void Dispose()
    {
        _factory.Dispose();
        Directory.Delete(BasePath, true);
    }
}
