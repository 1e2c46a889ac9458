/*
 * Carries an insert outcome flag, a message and creation text back to callers.
 */
namespace ValteTra.StatusAPI.Model
{
    public class DtoResponse
    {
        public bool IsAdded { get; set; }
        public string Message { get; set; } = string.Empty;

        public string CreatedOn { get; set; } = string.Empty;

    }
}
