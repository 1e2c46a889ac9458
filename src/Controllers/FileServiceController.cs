/*
 * Serves a manuscript's PDF for download over HTTP GET. Paths for the zip and a per-manuscript
 * extract folder are built under the configured storage root's Uploads/EPDF folder from
 * ManuscriptId. Both paths are checked with IsWithinFolder before UnzipFile runs, and the first
 * PDF found after extraction is returned. The extract folder stays on disk, so requests for the
 * same id reuse it.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.IO.Compression;

namespace ValteTra.StatusAPI.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class FileServiceController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public FileServiceController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

      [HttpGet]
        [Route("GetPdf")]

        public IActionResult DownloadFile(string ManuscriptId)
        {

            string basePath = _configuration["FileStorage:BasePath"];
            string epdfFolder = Path.Combine(basePath, "Uploads", "EPDF");
            // For ManuscriptId "M1" these become <base>/Uploads/EPDF/M1_output.zip and
            // <base>/Uploads/EPDF/M1_extract.
            string zipFilePath = Path.Combine(epdfFolder, $"{ManuscriptId}_output.zip");
            string extractPath = Path.Combine(epdfFolder, $"{ManuscriptId}_extract");

            // An id with ".." segments or separators can send Path.Combine outside epdfFolder, so
            // both resolved paths are checked and a failure returns 400 before anything is created
            // or read.
            if (!IsWithinFolder(epdfFolder, zipFilePath) || !IsWithinFolder(epdfFolder, extractPath))
            {
                return BadRequest("Invalid manuscript id.");
            }

            // Create extract folder if it doesn't exist
            Directory.CreateDirectory(extractPath);
            // Files left by an earlier request for the same id are overwritten; a missing zip
            // makes ExtractToDirectory throw instead of reaching the NotFound branch.
            UnzipFile(zipFilePath, extractPath);
            // Get the extracted PDF file from the right folder
            var pdfFiles = Directory.GetFiles(extractPath, "*.pdf", SearchOption.AllDirectories);

            if (pdfFiles.Length == 0)
            {
                return NotFound("PDF file does not exist in the extracted folder.");
            }

            // Subfolders are searched too, and when several PDFs exist the first entry from
            // Directory.GetFiles is sent, whose order is not specified.
            var pdfFilePath = pdfFiles[0];
            var fileName = Path.GetFileName(pdfFilePath);

            byte[] fileBytes = System.IO.File.ReadAllBytes(pdfFilePath);
            return File(fileBytes, "application/pdf", fileName);
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            // The trailing separator keeps a sibling such as EPDF2 from passing, since the prefix
            // must then be EPDF followed by a separator.
            if (!root.EndsWith(Path.DirectorySeparatorChar))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Ordinal comparison makes the check case-sensitive.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        private string UnzipFile(string SourcePath, string destinationPath)
        {
            ZipFile.ExtractToDirectory(SourcePath, destinationPath, overwriteFiles: true);
            return "";
        }
    }
}
