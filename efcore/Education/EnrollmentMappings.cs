/*
 * An order's items and payments hang off the order by OrderId; their ids are given by the code, so
 * a payment added to a loaded order is inserted, not updated. Order and refund numbers are unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenraTia.Education;

namespace RenraTia.EntityFrameworkCore.Education;

public class EnrollmentOrderConfiguration : IEntityTypeConfiguration<EnrollmentOrder>
{
    public void Configure(EntityTypeBuilder<EnrollmentOrder> builder)
    {
        builder.HasIndex(x => x.OrderNo).IsUnique();
        builder.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.OrderId);
        builder.HasMany(x => x.Payments).WithOne().HasForeignKey(x => x.OrderId);
    }
}

public class EnrollmentOrderItemConfiguration : IEntityTypeConfiguration<EnrollmentOrderItem>
{
    public void Configure(EntityTypeBuilder<EnrollmentOrderItem> builder) => builder.Property(x => x.Id).ValueGeneratedNever();
}

public class EnrollmentPaymentConfiguration : IEntityTypeConfiguration<EnrollmentPayment>
{
    public void Configure(EntityTypeBuilder<EnrollmentPayment> builder) => builder.Property(x => x.Id).ValueGeneratedNever();
}

public class EnrollmentRefundConfiguration : IEntityTypeConfiguration<EnrollmentRefund>
{
    public void Configure(EntityTypeBuilder<EnrollmentRefund> builder) => builder.HasIndex(x => x.RefundNo).IsUnique();
}
