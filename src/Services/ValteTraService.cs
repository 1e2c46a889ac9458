/*
 * Backs the status controller with three operations. HandleEpdfLinkAsync records an EPDF link.
 * HandleFileAsync writes an upload under FileStorage:BasePath/Uploads/<source> and records it.
 * InsertJson passes parsed JSON on to the repository. Each recording call creates a new GUID token
 * and the status "Uploaded" and passes them to InsertOrUpdateStatusApiDetails. A false result or
 * an exception becomes a 500 object result, and success becomes a 200 that echoes the reference
 * number. The results are IActionResult values that the controller returns unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using ValteTra.StatusAPI.Model;
using ValteTra.StatusAPI.Repository;
using ValteTra.StatusAPI.Services;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTra.StatusAPI.Services
{
    public class ValteTraService: IValteTraService
    {
        private readonly IWebHostEnvironment _env;
        private readonly IRepositoryService _repositoryService;
        private readonly IConfiguration _configuration;

        public ValteTraService(IWebHostEnvironment env, IRepositoryService repositoryService, IConfiguration configuration)
        {
            _env = env;
            _repositoryService = repositoryService;
            _configuration = configuration;
        }

        /// <summary>
        /// A null or empty link returns 400 before the repository is called.
        /// </summary>
        public async Task<IActionResult> HandleEpdfLinkAsync(string referenceNumber, string link)
        {
            try
            {
                if (string.IsNullOrEmpty(link))
                    return new BadRequestObjectResult(new
                    {
                        ReferenceNumber = referenceNumber,
                        Status = "Failure",
                        Error = "Link cannot be empty",
                        StatusCode = 400,
                        ProcessedOn = DateTime.UtcNow
                    });

                // Save to repository with token generation
                var token = Guid.NewGuid().ToString();
                string status = "Uploaded";
                // The token is stored but not included in any response body.
                var result = await _repositoryService.InsertOrUpdateStatusApiDetails("EPDF",link, token, status,referenceNumber);
                if (!result)
                    return new ObjectResult(new
                    {
                        ReferenceNumber = referenceNumber,
                        Status = "Failure",
                        Error = "Failed to save link",
                        StatusCode = 500,
                        ProcessedOn = DateTime.UtcNow
                    })
                    { StatusCode = 500 };

                return new OkObjectResult(new
                {
                    ReferenceNumber = referenceNumber,
                    Links = link,
                    Source = "EPDF",
                    Status = "Success",
                    StatusCode = 200,
                    ProcessedOn = DateTime.UtcNow
                });
            }
            catch (System.Exception ex)
            {
                return new ObjectResult(new
                {
                    ReferenceNumber = referenceNumber,
                    Status = "Failure",
                    Error = ex.Message,
                    StatusCode = 500,
                    ProcessedOn = DateTime.UtcNow
                })
                { StatusCode = 500 };
            }
        }

        /// <summary>
        /// Takes link last, unlike the public HandleFileAsync; the call at the bottom reorders the
        /// arguments.
        /// </summary>
        private async Task<IActionResult> HandleFile(string referenceNumber, string source, string fileName, byte[] fileBytes, string link)
        {
            try
            {
                // Save file physically
                var basePath = _configuration["FileStorage:BasePath"];


                var uploadsDir = Path.Combine(basePath, "Uploads", source);
                if (!Directory.Exists(uploadsDir))
                    Directory.CreateDirectory(uploadsDir);

                // GetFileName drops directory parts, so "a/b/M1.zip" is saved as "M1.zip". A null
                // name becomes "", which makes filePath the directory itself; the write then
                // throws and is caught as a 500.
                var savedFileName = Path.GetFileName(fileName ?? "");
                var filePath = Path.Combine(uploadsDir, savedFileName);

                // Overwrites any earlier file of the same name, which is how a re-sent zip
                // replaces the old one.
                await System.IO.File.WriteAllBytesAsync(filePath, fileBytes);

                // Save to DB
                var token = Guid.NewGuid().ToString();
                string status = "Uploaded";
                // The controller passes null as link for file uploads.
                var result = await _repositoryService.InsertOrUpdateStatusApiDetails(source,link, token, status, referenceNumber);
                if (!result)
                    return new ObjectResult(new
                    {
                        ReferenceNumber = referenceNumber,
                        Status = "Failure",
                        Error = "Failed to save file details",
                        StatusCode = 500,
                        ProcessedOn = DateTime.UtcNow
                    })
                    { StatusCode = 500 };

                // The body includes the full server path the file was written to.
                return new OkObjectResult(new
                {
                    ReferenceNumber = referenceNumber,
                    FileName = savedFileName,
                    FilePath = filePath,
                    Source = source,
                    Status = "Success",
                    StatusCode = 200,
                    ProcessedOn = DateTime.UtcNow
                });
            }
            catch (System.Exception ex)
            {
                return new ObjectResult(new
                {
                    ReferenceNumber = referenceNumber,
                    Status = "Failure",
                    StatusCode = 500
,                    Error = ex.Message,
                    ProcessedOn = DateTime.UtcNow
                })
                {
                    StatusCode = 500
                };
            }
        }
        public Task<IActionResult> HandleFileAsync(string referenceNumber, string source, string link, string fileName, byte[] fileBytes)
        {
            return HandleFile(referenceNumber,source, fileName, fileBytes, link);
        }
        /// <summary>
        /// Returns the repository's DtoResponse unchanged.
        /// </summary>
        public DtoResponse InsertJson(string ManuscriptId, Dictionary<string, object> payload)
        {
            return _repositoryService.InsertJson(ManuscriptId, payload);
        }

    }
}
