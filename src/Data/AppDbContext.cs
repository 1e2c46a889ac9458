/*
 * Entity Framework Core context exposing the UserLinkEpdf and StatusLog tables, configured through
 * injected options.
 */
using Microsoft.EntityFrameworkCore;
using ValteTra.StatusAPI.Model;

namespace ValteTra.StatusAPI.Data;

public class AppDbContext : DbContext
{
    
    public DbSet<UserLinkEpdf> UserLinkEpdf { get; set; }
    public DbSet<StatusLog> StatusLogs { get; set; }
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }
}
