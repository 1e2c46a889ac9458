/*
 * Runs stored procedures against the DefaultConnection database, and each call opens its own
 * connection. One method records a status row, sends null arguments as database nulls and reports
 * failure as false. The other two update manuscript data and let database errors reach the caller.
 */
using System.Data.SqlClient;
using System.Text.Json;
using ValteTra.StatusAPI.Model;

namespace ValteTra.StatusAPI.Repository
{
    public class RepositoryService: IRepositoryService
    {
        private readonly string _connectionString;
        public RepositoryService(IConfiguration configuration)
        {
            // Read once per instance and reused by every call below.
            _connectionString = configuration.GetConnectionString("DefaultConnection");
        }
        /// <summary>
        /// Calls spInsertStatusApiDetails with five values; any exception from connecting or
        /// executing is caught and turned into false, so callers get no error detail.
        /// </summary>
        public async Task<bool> InsertOrUpdateStatusApiDetails(
     string source, string link, string tokenNumber, string status, string referenceNumber)
        {
            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync();
            
                    using (var cmd = new SqlCommand("spInsertStatusApiDetails", conn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
            
                        // Attach parameters
                        cmd.Parameters.AddWithValue("@Source", source ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@Links", link ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@TokenNumber", tokenNumber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@Status", status ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferenceNumber", referenceNumber ?? (object)DBNull.Value);
            
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                return true; // success
            }
            catch (System.Exception)
            {
                return false; // failure
            }
        }
        /// <summary>
        /// Serializes the payload dictionary to a JSON string and passes it, with the manuscript
        /// id, to spUpdateJsonOnManuscriptId; exceptions are not caught, and CreatedOn stays empty.
        /// </summary>
        public DtoResponse InsertJson(string ManuscriptId, Dictionary<string, object> payload)
        {
            DtoResponse dtoResponse = new DtoResponse();
            var sql = @"spUpdateJsonOnManuscriptId";
            string jsonString = JsonSerializer.Serialize(payload);
            using var connection = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(sql, connection);
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ManuscriptId", ManuscriptId);
                cmd.Parameters.AddWithValue("@Payload", jsonString);
                // The connection opens only after the command is built, and it must be open before
                // ExecuteNonQuery.
                connection.Open();
                cmd.ExecuteNonQuery();
                // Reached only when the procedure ran without throwing.
                dtoResponse.IsAdded = true;
                dtoResponse.Message = "Json Data Inserted Successfully";
            }
            return dtoResponse;
        }
        /// <summary>
        /// Runs spUpdateStatusForAssignment for the manuscript; it returns true once the procedure
        /// completes, while a failure throws instead of returning false.
        /// </summary>
        public bool UpdateStatusManuscript(string ManuscriptId)
        {
            var sql = @"spUpdateStatusForAssignment";
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var cmd = new SqlCommand(sql, connection);
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ManuscriptId", ManuscriptId);
                cmd.ExecuteNonQuery();
            }
            return true;
        }
    }
}
