/*
 * Starts a TdsServer over an in-memory Database, then points the Program's connection string at
 * that server's port and its FileStorage:BasePath at a fresh temporary folder. Tests read Database
 * directly to see the rows the stored procedures left. They use Uploads, SaveZip and Zip to build
 * archives and lay them out under BasePath/Uploads.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

namespace ValteTra.StatusAPI.Tests;

/// <summary>
/// Hosts the real Program with its uploads in a temporary folder and its database in the SQL Server
/// stand-in, started on a free port.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public string BasePath { get; } = Directory.CreateTempSubdirectory("valtetra-").FullName;
    public Database Database { get; } = new();
    public HttpClient Client { get; }

    public ApiFixture()
    {
        // Port 0 lets the operating system choose a free port, and Port is read only after Start
        // has bound the listener.
        var sqlServer = new TdsServer(Database, 0);
        sqlServer.Start();
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("FileStorage:BasePath", BasePath)
            .UseSetting("ConnectionStrings:DefaultConnection", $"Server=127.0.0.1,{sqlServer.Port};Encrypt=False"));
        Client = _factory.CreateClient();
    }

    /// <summary>A client of the same host with one service replaced.</summary>
    public HttpClient ClientWith<TService>(TService service) where TService : class =>
        _factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddSingleton(service))).CreateClient();

    /// <summary>
    /// For example, Uploads("EPDF", "M-100_output.zip") gives
    /// BasePath/Uploads/EPDF/M-100_output.zip.
    /// </summary>
    public string Uploads(params string[] parts) => Path.Combine([BasePath, "Uploads", .. parts]);

    public void SaveZip(string source, string fileName, params (string Name, string Content)[] entries)
    {
        Directory.CreateDirectory(Uploads(source));
        File.WriteAllBytes(Uploads(source, fileName), Zip(entries));
    }

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray because ZipArchive writes its central directory
        // on dispose, and reading memory earlier would give an incomplete zip.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes(content));
            }
        }
        return memory.ToArray();
    }

    public void Dispose()
    {
        _factory.Dispose();
        // The recursive delete removes every file that the tests and the host wrote under
        // BasePath.
        Directory.Delete(BasePath, true);
    }
}
