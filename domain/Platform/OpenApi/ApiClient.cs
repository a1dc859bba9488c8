/*
 * Open API clients: a key ("keyId.secret", only the secret's hash is stored) bound to a user whose
 * rights the calls get, the log of the calls made with a key, and the key generator.
 */
using System.Security.Cryptography;
using System.Text;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// The key id is fixed at creation; the secret changes only through ResetSecret, and the other
/// fields through Update.
/// </summary>
public class ApiClient : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; protected set; } = null!;
    public virtual string KeyId { get; protected set; } = null!;
    public virtual string SecretHash { get; protected set; } = null!;
    public virtual Guid BoundUserId { get; protected set; }
    public virtual string? Description { get; protected set; }
    /// <summary>Client IP addresses allowed to use the key, separated by commas; empty allows any.</summary>
    public virtual string? AllowedIps { get; protected set; }
    public virtual string? Scopes { get; protected set; }
    public virtual DateTime? ExpireTime { get; protected set; }
    public virtual bool IsActive { get; protected set; }
    public virtual DateTime? LastUsedTime { get; protected set; }
    public virtual long CallCount { get; protected set; }

    protected ApiClient()
    {
    }

    public ApiClient(Guid id, string name, string keyId, string secretHash, Guid boundUserId, string? description,
        string? allowedIps, string? scopes, DateTime? expireTime, bool isActive) : base(id)
    {
        // KeyId and SecretHash are set here and not in Update, so editing a client never changes
        // its credentials.
        KeyId = keyId;
        SecretHash = secretHash;
        Update(name, boundUserId, description, allowedIps, scopes, expireTime, isActive);
    }

    public virtual void Update(string name, Guid boundUserId, string? description, string? allowedIps, string? scopes, DateTime? expireTime, bool isActive)
    {
        // Throws if the name is null, whitespace or longer than 128 characters; the constructor
        // passes through here too.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 128);
        BoundUserId = boundUserId;
        Description = description;
        AllowedIps = allowedIps;
        Scopes = scopes;
        ExpireTime = expireTime;
        IsActive = isActive;
    }

    /// <summary>
    /// Expects a hash made by ApiClientSecret.Hash with this client's KeyId, because verification
    /// recomputes the hash from the key id.
    /// </summary>
    public virtual void ResetSecret(string secretHash) => SecretHash = secretHash;

    /// <summary>
    /// A null ExpireTime never expires, and at exactly ExpireTime the key already counts as
    /// expired.
    /// </summary>
    public virtual bool IsExpired(DateTime now) => ExpireTime.HasValue && ExpireTime.Value <= now;

    public virtual bool IsIpAllowed(string? ip)
        => string.IsNullOrWhiteSpace(AllowedIps)
           || AllowedIps.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(ip);

    public virtual void MarkUsed(DateTime now)
    {
        LastUsedTime = now;
        CallCount++;
    }
}

public class ApiCallLog : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string KeyId { get; protected set; } = null!;
    public virtual string? ClientName { get; protected set; }
    public virtual string Method { get; protected set; } = null!;
    public virtual string Path { get; protected set; } = null!;
    public virtual int StatusCode { get; protected set; }
    public virtual long DurationMs { get; protected set; }
    public virtual string? IpAddress { get; protected set; }
    public virtual bool Success { get; protected set; }
    public virtual string? FailReason { get; protected set; }

    protected ApiCallLog()
    {
    }

    /// <summary>
    /// TenantId is taken as an argument here, unlike the other entities, and may be null.
    /// </summary>
    public ApiCallLog(Guid id, Guid? tenantId, string keyId, string? clientName, string method, string path, int statusCode,
        long durationMs, string? ipAddress, bool success, string? failReason) : base(id)
    {
        TenantId = tenantId;
        KeyId = keyId;
        ClientName = clientName;
        Method = method;
        Path = path;
        StatusCode = statusCode;
        DurationMs = durationMs;
        IpAddress = ipAddress;
        Success = success;
        FailReason = failReason;
    }
}

public static class ApiClientSecret
{
    /// <summary>
    /// The key id is "ak" plus 16 lowercase hex characters from 8 random bytes. The secret is 48
    /// lowercase hex characters from 24 random bytes. The plain secret exists only in the returned
    /// tuple.
    /// </summary>
    public static (string KeyId, string Secret, string Hash) Generate()
    {
        var keyId = "ak" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var secret = GenerateSecret();
        return (keyId, secret, Hash(keyId, secret));
    }

    public static string GenerateSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of "keyId:secret", written as 64 uppercase hex characters, so
    /// one secret hashes differently under each key. Verify compares against this uppercase form
    /// byte by byte, so a stored hash in lowercase never matches.
    /// </summary>
    public static string Hash(string keyId, string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyId + ":" + secret)));

    /// <summary>Checks a secret against the stored hash in constant time.</summary>
    public static bool Verify(string keyId, string secret, string hash)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(keyId, secret)), Encoding.ASCII.GetBytes(hash));
}
