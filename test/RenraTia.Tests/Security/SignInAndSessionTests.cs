/*
 * Sign-in as the program records it: two-factor sign-in with a code computed from the setup key,
 * security and login logs, online sessions with their heartbeat, force logout (a school's user by
 * the host too), closing sessions (one, and stale ones by the login-session-timeout job).
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Sessions;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Security;

/// <summary>
/// Each test signs in a new user with a random name, so log and session filters by that name match
/// only that test's rows.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class SignInAndSessionTests(RenraTiaTestFixture fixture)
{
    private async Task<(int Result, HttpClient Client)> SignInAsync(string userName, string password, string? code = null)
    {
        // Cookies stay on, so the returned client keeps the session when sign-in succeeds. The
        // results seen here are 1 for success, 2 for a wrong password or unknown user, and 5 when
        // a two-factor code is missing or wrong.
        var client = fixture.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        var response = await client.PostAsJsonAsync("/api/account/login", new { userNameOrEmailAddress = userName, password, twoFactorCode = code });
        return ((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetInt32(), client);
    }

    /// <summary>RFC 6238 code (SHA1, 6 digits, 30 s) of a base32 key, as an authenticator app computes it.</summary>
    private static string Totp(string base32Key)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        // Base32 decoding. Spaces are dropped and letters uppercased, and each character adds 5
        // bits to the buffer. Once 8 or more bits are buffered, the top 8 become a key byte and
        // bits drops by 8. The int buffer overflows for long keys, but only its low bits are read,
        // and the byte cast keeps the low 8.
        foreach (var c in base32Key.Replace(" ", "").ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if ((bits += 5) >= 8)
            {
                key.Add((byte)(buffer >> (bits -= 8)));
            }
        }
        // The counter is the number of 30-second steps since the Unix epoch, as an 8-byte
        // big-endian value. BitConverter gives machine byte order, which is little-endian on
        // common hardware, hence the reverse.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        // Dynamic truncation. The low 4 bits of the last hash byte pick an offset from 0 to 15.
        // The four bytes there form a number with its top bit cleared, and the last six decimal
        // digits are kept, zero-padded, so 42 becomes 000042.
        var offset = hash[^1] & 0xf;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task Two_factor_is_enabled_with_a_code_from_the_setup_key_then_required_at_sign_in_and_disabled()
    {
        var name = "tf" + Guid.NewGuid().ToString("N")[..8];
        var user = await fixture.CreateUserAndLoginAsync(name);
        var setup = await user.GetJsonAsync("/api/app/two-factor/get-setup");
        var secret = setup.GetProperty("secret").GetString()!;
        Assert.StartsWith($"otpauth://totp/RenraTia:{name}?secret={secret.Replace(" ", "")}", setup.GetProperty("otpAuthUri").GetString());
        // A code that cannot be the current one: 000000, or 111111 if 000000 happens to be the
        // live code. Enabling with it is refused.
        await user.PostJsonAsync("/api/app/two-factor/enable", new { code = "000000" == Totp(secret) ? "111111" : "000000" }, HttpStatusCode.Forbidden);
        var enabled = await user.PostJsonAsync("/api/app/two-factor/enable", new { code = Totp(secret) });
        var recoveryCodes = enabled.GetProperty("recoveryCodes").EnumerateArray().Select(x => x.GetString()!).ToList();
        // Enabling returns ten one-time recovery codes.
        Assert.Equal(10, recoveryCodes.Count);

        // Once two-factor is enabled, sign-in with no code or with a five-digit code gives 5; the
        // live code gives 1.
        Assert.Equal(5, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword)).Result);
        Assert.Equal(5, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword, "12345")).Result);
        Assert.Equal(1, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword, Totp(secret))).Result);
        // A recovery code signs in in place of the live code and is used up: nine remain, and
        // reusing it gives 5 again.
        var (result, withRecovery) = await SignInAsync(name, RenraTiaTestFixture.AdminPassword, recoveryCodes[0]);
        Assert.Equal(1, result);
        var status = await withRecovery.GetJsonAsync("/api/app/two-factor/get-status");
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.Equal(9, status.GetProperty("recoveryCodesLeft").GetInt32());
        Assert.Equal(5, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword, recoveryCodes[0])).Result);

        // Disabling is refused with a wrong password and accepted with a live code; afterwards the
        // password alone signs in.
        await user.PostJsonAsync("/api/app/two-factor/disable", new { password = "wrong" }, HttpStatusCode.Forbidden);
        await user.PostJsonAsync("/api/app/two-factor/disable", new { code = Totp(secret) });
        Assert.False((await user.GetJsonAsync("/api/app/two-factor/get-status")).GetProperty("enabled").GetBoolean());
        Assert.Equal(1, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword)).Result);

        // An administrator resets another user's two-factor sign-in.
        var newSecret = (await user.GetJsonAsync("/api/app/two-factor/get-setup")).GetProperty("secret").GetString()!;
        // After disabling, setup hands out a new key rather than the old one.
        Assert.NotEqual(secret, newSecret);
        await user.PostJsonAsync("/api/app/two-factor/enable", new { code = Totp(newSecret) });
        // A plain user may not reset anyone's two-factor sign-in, even for an id that matches no
        // user.
        await user.PostJsonAsync($"/api/app/two-factor/reset-for-user?userId={Guid.NewGuid()}", null, HttpStatusCode.Forbidden);
        var admin = await fixture.LoginAsync();
        // The user id is looked up by name in the api client user list.
        var userId = (await admin.GetJsonAsync($"/api/app/api-clients/get-users")).EnumerateArray()
            .Single(u => u.GetProperty("userName").GetString() == name).GetProperty("id").GetGuid();
        await admin.PostJsonAsync($"/api/app/two-factor/reset-for-user?userId={userId}");
        // After the admin's reset the user signs in with the password alone, although two-factor
        // had been enabled again.
        Assert.Equal(1, (await SignInAsync(name, RenraTiaTestFixture.AdminPassword)).Result);
    }

    [Fact]
    public async Task A_signed_in_user_is_listed_online_with_a_live_heartbeat_and_is_forced_out()
    {
        var name = "on" + Guid.NewGuid().ToString("N")[..8];
        var user = await fixture.CreateUserAndLoginAsync(name);
        // A wrong password and an unknown user name both give result 2.
        Assert.Equal(2, (await SignInAsync(name, "wrong password")).Result);
        Assert.Equal(2, (await SignInAsync(name + "x", "wrong password")).Result); // an unknown user name
        var admin = await fixture.LoginAsync();

        // Both failures are logged as LoginFailed under the name that was typed, even the unknown
        // one. Sorting makes the check independent of list order, and name sorts before name plus
        // "x".
        var failed = await admin.GetJsonAsync($"/api/app/security-logs/get-list?result=Failed&filterText={name}");
        Assert.Equal([(name, "LoginFailed"), (name + "x", "LoginFailed")], failed.GetProperty("items").EnumerateArray()
            .Select(x => (x.GetProperty("userName").GetString(), x.GetProperty("action").GetString())).Order());
        var succeeded = await admin.GetJsonAsync($"/api/app/security-logs/get-list?result=Succeeded&filterText={name}");
        Assert.Equal("LoginSucceeded", succeeded.GetProperty("items")[0].GetProperty("action").GetString());
        var logins = await admin.GetJsonAsync($"/api/app/login-log-admin/get-list?keyword={name}");
        // Two failed attempts plus the successful sign-in that created the client; ordinal sorting
        // puts Failed before Success.
        Assert.Equal(["Failed", "Failed", "Success"], logins.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("result").GetString()).Order());

        // The online list holds this user's login record, still active.
        var online = (await admin.GetJsonAsync($"/api/app/login-log-admin/get-online?keyword={name}")).GetProperty("items")[0];
        Assert.True(online.GetProperty("isActive").GetBoolean());
        var summary = await admin.GetJsonAsync("/api/app/login-log-admin/get-online-summary");
        // heartbeatAvailable and an activeCount of at least 1 are read over all users, so any
        // active session meets the count.
        Assert.True(summary.GetProperty("heartbeatAvailable").GetBoolean());
        Assert.True(summary.GetProperty("activeCount").GetInt32() >= 1);

        // Single requires exactly one web session for this user among up to 1000 listed.
        var sessions = await admin.GetJsonAsync("/api/app/online-users/get-list?clientId=RenraTia_Web&maxResultCount=1000");
        var session = sessions.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("userName").GetString() == name);
        Assert.Contains("RenraTia_Web", (await admin.GetJsonAsync("/api/app/online-users/get-clients")).GetProperty("items").EnumerateArray()
            .Select(x => x.GetString()));
        // The same request succeeds before the force logout and gets 401 after it, so the user's
        // existing sign-in stops working at once.
        await user.GetJsonAsync("/api/app/ui-preference/get");
        await admin.PostJsonAsync($"/api/app/online-users/{session.GetProperty("id").GetGuid()}/force-logout");
        await user.GetJsonAsync("/api/app/ui-preference/get", HttpStatusCode.Unauthorized);

        // Uses the login record's id from the online list. The first close returns true, and a
        // second finds it already closed and returns false. The admin close is recorded with
        // reason Timeout.
        var loginId = online.GetProperty("id").GetGuid();
        Assert.True((await admin.PostJsonAsync($"/api/app/login-log-admin/{loginId}/close-session")).GetBoolean());
        Assert.False((await admin.PostJsonAsync($"/api/app/login-log-admin/{loginId}/close-session")).GetBoolean());
        var closed = (await admin.GetJsonAsync($"/api/app/login-log-admin/get-list?keyword={name}&result=Success")).GetProperty("items")[0];
        Assert.Equal("Timeout", closed.GetProperty("closeReason").GetString());
    }

    [Fact]
    public async Task The_host_lists_a_schools_signed_in_user_and_forces_it_out()
    {
        // The host admin provisions a school and signs in as the school's admin.
        var host = await fixture.LoginAsync();
        var school = await MultiTenancy.TenantDatabases.ProvisionAsync(host);
        var user = await fixture.LoginAsync(tenant: school.Name);

        // The host's online list includes the school's sign-in, told apart from other admin
        // sign-ins by tenant name.
        var online = (await host.GetJsonAsync("/api/app/login-log-admin/get-online?keyword=admin&maxResultCount=1000")).GetProperty("items")
            .EnumerateArray().Single(x => x.GetProperty("tenantName").GetString() == school.Name);
        Assert.True(online.GetProperty("isActive").GetBoolean());
        // The host's session list is matched by user id, and the host's force logout ends the
        // school user's sign-in.
        var session = (await host.GetJsonAsync("/api/app/online-users/get-list?maxResultCount=1000")).GetProperty("items").EnumerateArray()
            .Single(x => x.GetProperty("userId").GetGuid() == online.GetProperty("userId").GetGuid());
        Assert.Equal("admin", session.GetProperty("userName").GetString());
        await host.PostJsonAsync($"/api/app/online-users/{session.GetProperty("id").GetGuid()}/force-logout");
        await user.GetJsonAsync("/api/app/ui-preference/get", HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Signing_out_closes_the_login_record_and_ends_the_session()
    {
        var name = "so" + Guid.NewGuid().ToString("N")[..8];
        var user = await fixture.CreateUserAndLoginAsync(name);
        // Signing out makes the same client's next request return 401.
        await user.PostAsync("/api/account/logout", null);
        await user.GetJsonAsync("/api/app/ui-preference/get", HttpStatusCode.Unauthorized);
        var admin = await fixture.LoginAsync();
        // The login record is closed with reason Logout and given a duration text.
        var login = (await admin.GetJsonAsync($"/api/app/login-log-admin/get-list?keyword={name}")).GetProperty("items")[0];
        Assert.Equal("Logout", login.GetProperty("closeReason").GetString());
        Assert.NotEqual(JsonValueKind.Null, login.GetProperty("durationText").ValueKind);
    }

    [Fact]
    public async Task The_timeout_job_closes_sessions_idle_past_the_threshold_at_their_last_activity()
    {
        var stale = Guid.NewGuid();
        // A session that signed in three hours ago, with no logout and no recorded activity,
        // inserted straight through the repository.
        var loginTime = DateTime.Now.AddHours(-3);
        await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<PortalLoginSession, Guid>>().InsertAsync(
            new PortalLoginSession(stale, null, Guid.NewGuid(), "idle", "Web", PortalLoginSession.SuccessResult, null, loginTime, null, null)));
        var admin = await fixture.LoginAsync();
        // run-now executes the timeout job at once, whatever its every-ten-minutes schedule.
        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "会话收尾", jobKey = "login-session-timeout", cronExpression = "*/10 * * * *", isEnabled = true });
        var result = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{job.GetProperty("id").GetGuid()}/run-now");
        // The message reports exactly one session closed: the idle one inserted here.
        Assert.Contains("收尾 1 条", result.GetString());

        var closed = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<PortalLoginSession, Guid>>().GetAsync(stale));
        // With no activity recorded, the logout time is the login time itself, so the duration is
        // 0. The time is compared within one second, not exactly.
        Assert.Equal("Timeout", closed.CloseReason);
        Assert.Equal(loginTime, closed.LogoutTime!.Value, TimeSpan.FromSeconds(1));
        Assert.Equal(0, closed.DurationSeconds);
        // The manual close finds nothing left, because the job already closed the stale session.
        Assert.Equal(0, (await admin.PostJsonAsync("/api/app/login-log-admin/close-stale-sessions")).GetProperty("closedCount").GetInt32());
    }
}
