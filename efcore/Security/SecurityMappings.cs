/*
 * Indexes of the security tables that are looked up on every request or by user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenraTia.Platform;
using RenraTia.Platform.OpenApi;

namespace RenraTia.EntityFrameworkCore.Security;

public class ApiClientConfiguration : IEntityTypeConfiguration<ApiClient>
{
    public void Configure(EntityTypeBuilder<ApiClient> builder) => builder.HasIndex(x => x.KeyId).IsUnique();
}

public class UserDataScopeConfiguration : IEntityTypeConfiguration<UserDataScope>
{
    public void Configure(EntityTypeBuilder<UserDataScope> builder) => builder.HasIndex(x => x.UserId);
}
