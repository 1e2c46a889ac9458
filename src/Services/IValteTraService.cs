/*
 * Service contract for handling an EPDF link, handling uploaded file bytes and storing a
 * manuscript's JSON payload, with handlers returning MVC action results.
 */
using Microsoft.AspNetCore.Mvc;
using ValteTra.StatusAPI.Model;

namespace ValteTra.StatusAPI.Services;

public interface IValteTraService
{
    public Task<IActionResult> HandleEpdfLinkAsync(string referenceNumber, string link);

    Task<IActionResult> HandleFileAsync(string referenceNumber, string source, string link,
        string fileName, byte[] fileBytes);
    public DtoResponse InsertJson(string ManuscriptId, Dictionary<string, object> payload);
}
