/*
 * Status response whose init-only properties are set at construction; its StatusCode is a string.
 */
namespace ValteTra.StatusAPI.Model
{
    public class StatusResponseDto
    {
        public string ReferenceNumber { get; init; }
        public string Status { get; init; }
        public string StatusCode { get; init; }
        public DateTimeOffset ReceivedOn { get; init; }
        public string TokenNumber { get; init; }
    }
}
