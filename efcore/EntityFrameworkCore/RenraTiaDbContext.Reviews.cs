/*
 * Approval tables: tickets, their approver steps and their action log.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Reviews;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<ReviewTicket> ReviewTickets { get; set; } = null!;
    public DbSet<ReviewStep> ReviewSteps { get; set; } = null!;
    public DbSet<ReviewAction> ReviewActions { get; set; } = null!;
}
