// Part of the SQL Server stand-in (see Program.cs): the two tables of src/Data/Schema.sql, kept in
// memory, and its three stored procedures applied to them as Schema.sql defines them.
namespace SqlServerStandIn;

public class StatusApiDetailsRow
{
    public int Id { get; set; }
    public string Source { get; set; }
    public string Links { get; set; }
    public string TokenNumber { get; set; }
    public string Status { get; set; }
    public string ReferenceNumber { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime? UpdatedOn { get; set; }
}

public class ManuscriptRow
{
    public string ManuscriptId { get; set; }
    public string JsonPayload { get; set; }
    public string Status { get; set; }
    public DateTime? UpdatedOn { get; set; }
}

public class Database
{
    // SQL Server's default collation compares strings without regard to case.
    private static readonly StringComparer Collation = StringComparer.OrdinalIgnoreCase;

    public List<StatusApiDetailsRow> StatusApiDetails { get; } = new();
    public Dictionary<string, ManuscriptRow> Manuscripts { get; } = new(Collation);

    /// <summary>
    /// Runs a procedure with its parameters (named without '@', null for NULL) and returns the row
    /// that it leaves, or null when it touches none. Any other procedure throws.
    /// </summary>
    public object Execute(string procedure, IReadOnlyDictionary<string, string> parameters)
    {
        lock (this)
        {
            if (Collation.Equals(procedure, "spInsertStatusApiDetails"))
                return InsertStatusApiDetails(parameters["Source"], parameters["Links"], parameters["TokenNumber"],
                    parameters["Status"], parameters["ReferenceNumber"]);
            if (Collation.Equals(procedure, "spUpdateJsonOnManuscriptId"))
                return UpdateJsonOnManuscriptId(parameters["ManuscriptId"], parameters["Payload"]);
            if (Collation.Equals(procedure, "spUpdateStatusForAssignment"))
                return UpdateStatusForAssignment(parameters["ManuscriptId"]);
            throw new NotSupportedException($"no procedure {procedure}");
        }
    }

    private StatusApiDetailsRow InsertStatusApiDetails(string source, string links, string tokenNumber, string status, string referenceNumber)
    {
        // NULL equals nothing in SQL, so a NULL Source or ReferenceNumber always inserts.
        var row = StatusApiDetails.FirstOrDefault(r => r.Source != null && r.ReferenceNumber != null
            && Collation.Equals(r.Source, source) && Collation.Equals(r.ReferenceNumber, referenceNumber));
        if (row == null)
        {
            row = new StatusApiDetailsRow { Id = StatusApiDetails.Count + 1, Source = source, ReferenceNumber = referenceNumber, CreatedOn = DateTime.UtcNow };
            StatusApiDetails.Add(row);
        }
        else
        {
            row.UpdatedOn = DateTime.UtcNow;
        }
        row.Links = links;
        row.TokenNumber = tokenNumber;
        row.Status = status;
        return row;
    }

    private ManuscriptRow UpdateJsonOnManuscriptId(string manuscriptId, string payload)
    {
        if (!Manuscripts.TryGetValue(manuscriptId, out var row))
            Manuscripts.Add(manuscriptId, row = new ManuscriptRow { ManuscriptId = manuscriptId });
        row.JsonPayload = payload;
        row.Status = "JsonReceivedInProcess";
        row.UpdatedOn = DateTime.UtcNow;
        return row;
    }

    private ManuscriptRow UpdateStatusForAssignment(string manuscriptId)
    {
        if (!Manuscripts.TryGetValue(manuscriptId, out var row))
            return null;
        row.Status = "OutputRecivedInProcess";
        row.UpdatedOn = DateTime.UtcNow;
        return row;
    }
}
