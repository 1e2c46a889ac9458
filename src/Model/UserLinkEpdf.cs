/*
 * Entity classes for the EPDF link table in the Transaction schema and for status history.
 * UserLinkEpdf holds one request's identifiers, link, status and output path, and StatusLog
 * records a status against a reference number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace ValteTra.StatusAPI.Model;

[Table("UserLinkEpdf", Schema = "Transaction")]
public class UserLinkEpdf
{
    [Key]
    public long Id { get; set; }
    
    [Required]
    public string ReferenceNumber { get; set; }
    
    [Required]
    public string UserId { get; set; }

    [Required]
    public string ManuscriptId { get; set; }

    [Required]
    public string TokenNumber { get; set; }

    /// <summary>
    /// Held as free text rather than the Status enum, with new rows starting as "LinkRecived".
    /// </summary>
    [Required]
    public string Status { get; set; } = "LinkRecived";
    public string? Link { get; set; }

    public DateTimeOffset CreatedOn { get; set; }

    public DateTimeOffset? UpdatedOn { get; set; }
    public string? OutputPath { get; set; }
    
}


public class StatusLog
{
    [Key]
    public long Id { get; set; }
    [Required]
    public string ReferenceNumber { get; set; }
    [Required]
    public string Status { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
}
