/*
 * Data-access contract for saving status and link details, storing a manuscript's JSON payload and
 * updating a manuscript's status.
 */
using ValteTra.StatusAPI.Model;

namespace ValteTra.StatusAPI.Repository;

public interface IRepositoryService
{
    public Task<bool> InsertOrUpdateStatusApiDetails(string source, string links, string tokenNumber, string status,string referenceNumber);
    public DtoResponse InsertJson(string ManuscriptId, Dictionary<string, object> payload);
    public bool UpdateStatusManuscript(string ManuscriptId);
}
