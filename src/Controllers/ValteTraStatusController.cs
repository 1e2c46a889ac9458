/*
 * Takes multipart status posts and dispatches them on the Source and Type headers. UCC JSON
 * uploads and EPDF output uploads go through FileProcess, which has the service save the upload
 * and record its status. EPDF link posts go straight to the service. For UCC, FileProcess then
 * opens the zip that was just saved under the source's upload folder, copies its top-level JSON
 * files into a per-manuscript folder once, parses each one and stores them all through a
 * RepositoryService. GetJsonFromZip does the same extract-and-read steps for a zip already on disk
 * and returns the parsed files. IsInsideFolder checks every path built from request values.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ValteTra.StatusAPI.Repository;
using ValteTra.StatusAPI.Services;
using System.IO.Compression;
using System.Text.Json;

namespace ValteTra.StatusAPI.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class ValteTraStatusController : ControllerBase
    {
        private readonly IValteTraService _service;
        /// <summary>
        /// Supplies FileStorage:BasePath and is handed to each RepositoryService the actions
        /// create.
        /// </summary>
        private readonly IConfiguration _configuration;


        public ValteTraStatusController(IValteTraService service, IConfiguration configuration)
        {
            _service = service;
            _configuration = configuration;
        }

        /// <summary>
        /// A null Source or Type header makes ToUpper or ToLower throw inside the try, so the
        /// caller gets the 500 body rather than the 400.
        /// </summary>
        [HttpPost("status")]
        [Consumes("multipart/form-data")]
        public async Task<IActionResult> Status(
    [FromHeader(Name = "Source")] string source,
    [FromHeader(Name = "Link")] string link,
    [FromHeader(Name = "Reference-Number")] string referenceNumber,
    [FromHeader(Name = "Type")] string type,
    IFormFile file)
        {
            try
            {
                switch (source.ToUpper())
                {
                    // Both comparisons ignore case, so "ucc" with "JSON" matches; UCC with any
                    // other type falls through to the 400 below.
                    case "UCC" when type.ToLower() == "json":
                        return await FileProcess(referenceNumber, file, source);
                    // Only the types "link" and "output" are handled here; any other type breaks
                    // out to the 400.
                    case "EPDF":
                        if (type.ToLower() == "link")
                            return await _service.HandleEpdfLinkAsync(referenceNumber, link);
                        else if (type.ToLower() == "output")
                            return await FileProcess(referenceNumber, file, source);
                        break;
                }

                // Reached for every unmatched pair, for example Source "UCC" with Type "link".
                return BadRequest(new
                {
                    ReferenceNumber = referenceNumber,
                    Status = "Failure",
                    StatusCode = 400,
                    ProcessedOn = DateTime.UtcNow
                });
            }
            catch (System.Exception)
            {
                // Also catches extraction, file and JSON parse failures thrown from FileProcess.
                return StatusCode(500, new
                {
                    ReferenceNumber = referenceNumber,
                    Status = "Failure",
                    StatusCode = 500
                    ,
                    ProcessedOn = DateTime.UtcNow
                });
            }
        }

        /// <summary>
        /// Always runs the service call first, then does the per-source post-processing, and
        /// returns the service's result unless a post-processing check returns earlier.
        /// </summary>
        private async Task<IActionResult> FileProcess(string referenceNumber, IFormFile formFile, string source)
        {
            if (formFile != null && formFile.Length > 0)
            {
                // The whole upload is buffered in memory because HandleFileAsync takes a byte
                // array.
                using var memoryStream = new MemoryStream();
                await formFile.CopyToAsync(memoryStream);
                var fileBytes = memoryStream.ToArray();
                var output = await _service.HandleFileAsync(referenceNumber, source, null, formFile.FileName, fileBytes);
                RepositoryService repositoryService = new RepositoryService(_configuration);
                if (source.ToLower() == "ucc")
                {
                    var basePath = _configuration["FileStorage:BasePath"];
                    // uploads/source folder
                    var uploadsDir = Path.Combine(basePath, "Uploads", source);

                    if (!Directory.Exists(uploadsDir))
                        Directory.CreateDirectory(uploadsDir);

                    // Replace removes every ".zip" and is case-sensitive: "M123.zip" gives "M123"
                    // and zipPath ".../M123.zip", while "M1.ZIP" gives "M1.ZIP" and a zipPath of
                    // "M1.ZIP.zip" that is not found.
                    string manuscriptId = Path.GetFileName(formFile.FileName).Replace(".zip", "");
                    var zipPath = Path.Combine(uploadsDir, manuscriptId + ".zip");

                    // For the name "..zip", manuscriptId becomes ".", which resolves to uploadsDir
                    // itself without a trailing separator, so it is rejected.
                    if (!IsInsideFolder(uploadsDir, Path.Combine(uploadsDir, manuscriptId)))
                        return BadRequest("manuscriptId is invalid");

                    if (!System.IO.File.Exists(zipPath))
                        return NotFound("Zip file for manuscriptId " + manuscriptId + " not found");

                    // unzip folder path
                    var unzipFolder = Path.Combine(uploadsDir, manuscriptId);

                    // 👉 Extract only if folder not exists
                    if (!Directory.Exists(unzipFolder))
                    {
                        // 1. extract to temp folder
                        var tempFolder = Path.Combine(uploadsDir, manuscriptId + "_Extracted");

                        // Clears a temp folder left by an interrupted run, because
                        // ExtractToDirectory throws if a file it extracts already exists.
                        if (Directory.Exists(tempFolder))
                            Directory.Delete(tempFolder, true);

                        Directory.CreateDirectory(tempFolder);

                        // Only top-level JSON files are collected next, because GetFiles does not
                        // recurse; JSON files in subfolders of the zip are ignored.
                        ZipFile.ExtractToDirectory(zipPath, tempFolder);

                        // 2. create manuscriptId folder
                        Directory.CreateDirectory(unzipFolder);

                        // 3. copy only JSON files to manuscriptId folder
                        var jsonFiles = Directory.GetFiles(tempFolder, "*.json");

                        if (!jsonFiles.Any())
                        {
                            Directory.Delete(tempFolder, true);
                            // A non-recursive delete works because the folder is still empty.
                            // Removing it lets a later request try the extraction again, since the
                            // folder's existence is what skips extraction.
                            Directory.Delete(unzipFolder);
                            return NotFound("No JSON files found inside the zip");
                        }

                        foreach (var jsonFile in jsonFiles)
                        {
                            var fileNameJson = Path.GetFileName(jsonFile);
                            var destination = Path.Combine(unzipFolder, fileNameJson);

                            System.IO.File.Copy(jsonFile, destination, true);
                        }

                        // 4. delete temp folder
                        Directory.Delete(tempFolder, true);
                    }

                    // 4. read all json files from manuscriptId folder
                    Dictionary<string, object> allJsonContents = new Dictionary<string, object>();

                    // Reads whatever the folder holds, whether it was just filled or filled by an
                    // earlier request; a replaced zip is not re-extracted while the folder exists.
                    var jsonFilesInFolder = Directory.GetFiles(unzipFolder, "*.json");

                    foreach (var file in jsonFilesInFolder)
                    {
                        
                            var jsonBytes = await System.IO.File.ReadAllBytesAsync(file);
                            var json = System.Text.Encoding.UTF8.GetString(jsonBytes);

                            
                            // Yields a JsonElement; invalid JSON throws and ends up as the 500 in
                            // Status.
                            var jsonObject = JsonSerializer.Deserialize<object>(json);

                            // Keys are file names, which are unique within one folder, so Add
                            // cannot hit a duplicate.
                            allJsonContents.Add(Path.GetFileName(file), jsonObject);
                    }
                    repositoryService.InsertJson(manuscriptId, allJsonContents);

                }
                else if (source.ToUpper() == "EPDF")
                {
                    // "M123_output.zip" gives "M123"; no file is extracted for EPDF.
                    string manuscriptId = formFile.FileName.Replace("_output.zip", "");
                    repositoryService.UpdateStatusManuscript(manuscriptId);
                }
                return output;
            }

            // Covers a missing or zero-length upload.
            return BadRequest(new
            {
                ReferenceNumber = referenceNumber,
                Status = "Failure",
                StatusCode = 400,
                ProcessedOn = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Stores and returns the JSON of a zip that already sits in Uploads/&lt;source&gt;,
        /// without any upload. Unlike FileProcess, it also validates source.
        /// </summary>
        [HttpGet("get-json-from-zip")]
        public async Task<IActionResult> GetJsonFromZip([FromQuery] string manuscriptId, [FromQuery] string source)
        {
            // Source is not checked here; a null source makes Path.Combine throw, which becomes
            // the 500 below.
            if (string.IsNullOrEmpty(manuscriptId))
                return BadRequest("manuscriptId is missing in request");

            try
            {
                var basePath = _configuration["FileStorage:BasePath"];
                // uploads/source folder
                var uploadsRoot = Path.Combine(basePath, "Uploads");
                var uploadsDir = Path.Combine(uploadsRoot, source);

                // An empty source resolves to the Uploads root itself, and "../x" resolves outside
                // it; both fail the check.
                if (!IsInsideFolder(uploadsRoot, uploadsDir))
                    return BadRequest("source is invalid");

                // The folder is created even when the zip check below then returns 404.
                if (!Directory.Exists(uploadsDir))
                    Directory.CreateDirectory(uploadsDir);

                var zipPath = Path.Combine(uploadsDir, manuscriptId + ".zip");

                if (!IsInsideFolder(uploadsDir, Path.Combine(uploadsDir, manuscriptId)))
                    return BadRequest("manuscriptId is invalid");

                if (!System.IO.File.Exists(zipPath))
                    return NotFound("Zip file for manuscriptId " + manuscriptId + " not found");

                // unzip folder path
                var unzipFolder = Path.Combine(uploadsDir, manuscriptId);

                // 👉 Extract only if folder not exists
                if (!Directory.Exists(unzipFolder))
                {
                    // 1. extract to temp folder
                    var tempFolder = Path.Combine(uploadsDir, manuscriptId + "_Extracted");

                    if (Directory.Exists(tempFolder))
                        Directory.Delete(tempFolder, true);

                    Directory.CreateDirectory(tempFolder);

                    ZipFile.ExtractToDirectory(zipPath, tempFolder);

                    // 2. create manuscriptId folder
                    Directory.CreateDirectory(unzipFolder);

                    // 3. copy only JSON files to manuscriptId folder
                    var jsonFiles = Directory.GetFiles(tempFolder, "*.json");

                    if (!jsonFiles.Any())
                    {
                        Directory.Delete(tempFolder, true);
                        Directory.Delete(unzipFolder);
                        return NotFound("No JSON files found inside the zip");
                    }

                    foreach (var jsonFile in jsonFiles)
                    {
                        var fileNameJson = Path.GetFileName(jsonFile);
                        var destination = Path.Combine(unzipFolder, fileNameJson);

                        System.IO.File.Copy(jsonFile, destination, true);
                    }

                    // 4. delete temp folder
                    Directory.Delete(tempFolder, true);
                }

                // 4. read all json files from manuscriptId folder
                Dictionary<string, object> allJsonContents = new Dictionary<string, object>();

                var jsonFilesInFolder = Directory.GetFiles(unzipFolder, "*.json");

                foreach (var file in jsonFilesInFolder)
                {
                    var fileBytes = await System.IO.File.ReadAllBytesAsync(file);
                    var json = System.Text.Encoding.UTF8.GetString(fileBytes);

                    var jsonObject = JsonSerializer.Deserialize<object>(json);

                    allJsonContents.Add(Path.GetFileName(file), jsonObject);
                }

                // Same storage call as the UCC branch of FileProcess; the dictionary is then
                // returned as a JSON object keyed by file name.
                var repositoryService = new RepositoryService(_configuration);
                repositoryService.InsertJson(manuscriptId, allJsonContents);
                return Ok(allJsonContents);
            }
            catch (System.Exception ex)
            {
                // The exception message is placed in the plain-text body.
                return StatusCode(500, "Something went wrong: " + ex.Message);
            }
        }

        /// <summary>
        /// Appending the separator stops sibling prefixes from matching. With folder
        /// /d/Uploads/UCC, the path /d/Uploads/UCC2 does not start with "/d/Uploads/UCC/" and is
        /// rejected, as is the folder itself. The comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var folderFull = Path.GetFullPath(folder);
            if (!folderFull.EndsWith(Path.DirectorySeparatorChar))
                folderFull += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folderFull, StringComparison.Ordinal);
        }
    }
}
