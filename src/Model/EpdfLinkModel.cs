/*
 * Groups a manuscript id and its reference number with one link.
 */
namespace ValteTra.StatusAPI.Model
{
    public class EpdfLinkModel
    {
        public string ManuscriptId { get; set; }
        public string ReferenceNumber { get; set; }
        public string Link { get; set; }
    }
}
