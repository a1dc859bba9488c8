/*
 * Keys of the ticket's child tables: a step is keyed by ticket and step number; an action's id is
 * given by the ticket, so an action added to a loaded ticket is inserted, not updated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenraTia.Reviews;

namespace RenraTia.EntityFrameworkCore.Reviews;

public class ReviewStepConfiguration : IEntityTypeConfiguration<ReviewStep>
{
    public void Configure(EntityTypeBuilder<ReviewStep> builder) => builder.HasKey(x => new { x.ReviewTicketId, x.Step });
}

public class ReviewActionConfiguration : IEntityTypeConfiguration<ReviewAction>
{
    public void Configure(EntityTypeBuilder<ReviewAction> builder) => builder.Property(x => x.Id).ValueGeneratedNever();
}
