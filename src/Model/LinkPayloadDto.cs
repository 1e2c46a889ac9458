/*
 * Validated request body with a manuscript id, a reference number and at least one token link.
 */
using System.ComponentModel.DataAnnotations;

namespace ValteTra.StatusAPI.Model
{
    public record LinkPayloadDto(
        [property: Required] string ManuscriptId,
        [property: Required] string ReferenceNumber,
        [property: Required, MinLength(1)] List<LinkItemDto> Links);
}
