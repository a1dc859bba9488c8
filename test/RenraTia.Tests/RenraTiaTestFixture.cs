/*
 * Starts the real host once per test run on a fresh PostgreSQL database (background timers off;
 * tests run worker ticks themselves) and gives tests: app services resolved from the container
 * inside a unit of work as a given user and tenant, and HTTP clients signed in through the login
 * endpoint.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenraTia.Reviews;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace RenraTia;

public class RenraTiaTestFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string AdminPassword = "1q2w3E*";
    private const string PostgresServer = "Host=localhost;Port=5432;Username=postgres;Password=postgres";

    public string DatabaseName { get; } = "renratia_test_" + Guid.NewGuid().ToString("N")[..12];
    public string ConnectionString => $"{PostgresServer};Database={DatabaseName}";
    public Guid AdminUserId { get; private set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Test");
        builder.UseSetting("ConnectionStrings:Default", ConnectionString);
        builder.UseSetting("BackgroundWorkers:IsEnabled", "false");
        builder.UseSetting("App:AdminPassword", AdminPassword);
        builder.ConfigureTestServices(services => services.AddTransient<IReviewHandler, TestReviewHandler>());
    }

    public async Task InitializeAsync()
    {
        // The host creates the database on start.
        AdminUserId = await WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IIdentityUserRepository>().FindByNormalizedUserNameAsync("ADMIN"))!.Id, principal: null);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        // Schools provisioned during the run have databases of their own, named by their connection strings.
        var databases = new List<string> { DatabaseName };
        await using (var host = new NpgsqlConnection(ConnectionString))
        {
            await host.OpenAsync();
            await using var select = new NpgsqlCommand("SELECT \"Value\" FROM \"AbpTenantConnectionStrings\"", host);
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                databases.Add(new NpgsqlConnectionStringBuilder(reader.GetString(0)).Database!);
            }
        }
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(PostgresServer + ";Database=postgres");
        await connection.OpenAsync();
        foreach (var database in databases.Distinct())
        {
            await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>The host admin as a principal (role admin holds every permission).</summary>
    public ClaimsPrincipal Admin => CreatePrincipal(AdminUserId, "admin", null, "admin");

    public static ClaimsPrincipal CreatePrincipal(Guid userId, string userName, Guid? tenantId, params string[] roles)
    {
        var claims = new List<Claim> { new(AbpClaimTypes.UserId, userId.ToString()), new(AbpClaimTypes.UserName, userName) };
        if (tenantId.HasValue)
        {
            claims.Add(new Claim(AbpClaimTypes.TenantId, tenantId.Value.ToString()));
        }
        claims.AddRange(roles.Select(r => new Claim(AbpClaimTypes.Role, r)));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Test"));
    }

    /// <summary>Runs the action with a new scope, as the given user (admin by default) and tenant, in a completed unit of work.</summary>
    public async Task<T> WithUnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> action, ClaimsPrincipal? principal = null, Guid? tenantId = null, bool asAdmin = true)
    {
        using var scope = Services.CreateScope();
        var sp = scope.ServiceProvider;
        using var user = sp.GetRequiredService<ICurrentPrincipalAccessor>().Change(principal ?? (asAdmin && AdminUserId != Guid.Empty ? Admin : new ClaimsPrincipal()));
        using var tenant = sp.GetRequiredService<ICurrentTenant>().Change(tenantId);
        using var uow = sp.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true, isTransactional: true);
        var result = await action(sp);
        await uow.CompleteAsync();
        return result;
    }

    public Task WithUnitOfWorkAsync(Func<IServiceProvider, Task> action, ClaimsPrincipal? principal = null, Guid? tenantId = null)
        => WithUnitOfWorkAsync<bool>(async sp => { await action(sp); return true; }, principal, tenantId);

    /// <summary>Resolves an app service and calls it inside a unit of work as admin (or the given user).</summary>
    public Task<TResult> CallAsync<TService, TResult>(Func<TService, Task<TResult>> call, ClaimsPrincipal? principal = null, Guid? tenantId = null)
        where TService : notnull
        => WithUnitOfWorkAsync(sp => call(sp.GetRequiredService<TService>()), principal, tenantId);

    /// <summary>An HTTP client signed in through /api/account/login (optionally in a tenant, by the __tenant header).</summary>
    public async Task<HttpClient> LoginAsync(string userName = "admin", string password = AdminPassword, string? tenant = null)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        if (tenant != null)
        {
            client.DefaultRequestHeaders.Add("__tenant", tenant);
        }
        var response = await client.PostAsJsonAsync("/api/account/login", new { userNameOrEmailAddress = userName, password });
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.Equal(1, result.GetProperty("result").GetInt32());
        return client;
    }

    /// <summary>Creates a user with the given roles (through the host's identity endpoint) and signs them in.</summary>
    public async Task<HttpClient> CreateUserAndLoginAsync(string userName, params string[] roles)
    {
        var admin = await LoginAsync();
        var response = await admin.PostAsJsonAsync("/api/identity/users",
            new { userName, email = userName + "@test.local", password = AdminPassword, roleNames = roles });
        response.EnsureSuccessStatusCode();
        return await LoginAsync(userName);
    }
}

[CollectionDefinition(Name)]
public class RenraTiaCollection : ICollectionFixture<RenraTiaTestFixture>
{
    public const string Name = "RenraTia";
}
