namespace ValteTra.StatusAPI.Model
{
    /// <summary>
    /// Links, TokenNumber, Status and ReferenceNumber match the parameters of
    /// spInsertStatusApiDetails.
    /// </summary>
    public class StatusApiDetailsDto
    {


        public int UserId { get; set; } // from claims or token.

        public string Links { get; set; } // “Link” or token link.
        public string TokenNumber { get; set; } // e.g., “AA001.4A4212B1D”.
        public string ManuscriptId { get; set; } // “2025-UCC-0035”.
        public string Status { get; set; } // e.g., “Assigned”.
        public string ReferenceNumber { get; set; } // if present.
        public string AssignedBy { get; set; } // Given By”.

    }
}
