/*
 * Pairs a token with a link; the record form also requires both and checks the link is a URL.
 */
using System.ComponentModel.DataAnnotations;

namespace ValteTra.StatusAPI.Model
{
    public class LinkItem
    {
        public string Token { get; set; }
        public string Link { get; set; }
    }

    public record LinkItemDto(
        [property: Required] string Token,
        [property: Required, Url] string Link);
}
