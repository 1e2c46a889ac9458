/*
 * Record bundling file bytes with the name and MIME type to send.
 */
namespace ValteTra.StatusAPI.Model
{
    public record FileDto(byte[] Content, string FileName, string ContentType);
}
