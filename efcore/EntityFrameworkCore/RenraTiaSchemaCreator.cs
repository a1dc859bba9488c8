/*
 * Creates the whole schema of RenraTiaDbContext in a database that has none yet: the host's at
 * start-up and a tenant's own when it is provisioned.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace RenraTia.EntityFrameworkCore;

public class RenraTiaSchemaCreator : ITransientDependency
{
    private readonly IServiceProvider _serviceProvider;

    public RenraTiaSchemaCreator(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>True when the tables were created, false when the database already had them.</summary>
    public async Task<bool> EnsureCreatedAsync(string connectionString)
    {
        await using var dbContext = UnitOfWorkDbContextProvider<RenraTiaDbContext>.CreateDbContext(_serviceProvider, connectionString);
        return await dbContext.Database.EnsureCreatedAsync();
    }
}
