/*
 * Issues the next number of a business code: the tenant's enabled override (NumberingRulesStore)
 * wins over the caller's prefix, width and period; the counter advances under a lock in its own
 * unit of work, so a number is never issued twice.
 */
using System.Text.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Numbering;

public interface INumberingService
{
    /// <summary>
    /// These defaults apply only when the tenant has no enabled override for the business code.
    /// </summary>
    Task<string> NextAsync(string bizCode, string prefix, int sequenceLength = 4, NumberingPeriod period = NumberingPeriod.Day);
}

public class NumberingService : INumberingService, ITransientDependency
{
    private readonly NumberingRulesStore _rulesStore;
    private readonly IRepository<NumberSequence, Guid> _sequenceRepository;
    private readonly IAbpDistributedLock _distributedLock;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;

    public NumberingService(NumberingRulesStore rulesStore, IRepository<NumberSequence, Guid> sequenceRepository,
        IAbpDistributedLock distributedLock, IUnitOfWorkManager unitOfWorkManager, IGuidGenerator guidGenerator,
        ICurrentTenant currentTenant, IClock clock)
    {
        _rulesStore = rulesStore;
        _sequenceRepository = sequenceRepository;
        _distributedLock = distributedLock;
        _unitOfWorkManager = unitOfWorkManager;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
        _clock = clock;
    }

    public async Task<string> NextAsync(string bizCode, string prefix, int sequenceLength = 4, NumberingPeriod period = NumberingPeriod.Day)
    {
        // Each field of an enabled override replaces the caller's value on its own; a null Prefix,
        // SequenceLength or Period keeps what the caller passed.
        var rule = await _rulesStore.FindEffectiveAsync(bizCode);
        prefix = rule?.Prefix ?? prefix;
        sequenceLength = rule?.SequenceLength ?? sequenceLength;
        period = rule?.Period ?? period;
        // With Month the key is the current time as "yyyyMM", so a new counter row, and numbering
        // from 1, starts when the month changes; None gives "ALL", one row for good.
        var periodKey = NumberingPeriodKey.From(period, _clock.Now);

        // The lock is per tenant and business code, not per period. If it cannot be taken within
        // 10 seconds, an AbpException naming the business code is thrown and no number is issued.
        await using var handle = await _distributedLock.TryAcquireAsync($"RenraTia:Numbering:{_currentTenant.Id}:{bizCode}", TimeSpan.FromSeconds(10))
            ?? throw new Volo.Abp.AbpException($"取号超时：{bizCode}");
        // A new transactional unit of work commits the counter on its own, so a number stays used
        // even if the caller's transaction later rolls back. Because uow is declared after the
        // lock handle, it is disposed before the lock is released.
        using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: true);
        var sequence = await _sequenceRepository.FirstOrDefaultAsync(x => x.BizCode == bizCode && x.Period == periodKey);
        // First number of a period: a new row starts at 0, and Next below makes it 1.
        if (sequence == null)
        {
            sequence = await _sequenceRepository.InsertAsync(new NumberSequence(_guidGenerator.Create(), bizCode, periodKey));
        }
        var value = sequence.Next();
        await uow.CompleteAsync();
        // Example: prefix "CLS", width 4 and value 7 give the prefix, the period key and "0007".
        // PadLeft never truncates, so the value 12345 still prints five digits.
        return NumberingPeriodKey.Format(prefix, period, periodKey, value, sequenceLength);
    }
}

/// <summary>A tenant's override of a catalog rule; null fields keep the default.</summary>
public class NumberingRule
{
    public string BizCode { get; set; } = null!;
    public string? Prefix { get; set; }
    public int? SequenceLength { get; set; }
    public NumberingPeriod? Period { get; set; }
    /// <summary>
    /// An override with IsEnabled false is skipped by FindEffectiveAsync, so all of its fields fall
    /// back to the caller's values.
    /// </summary>
    public bool IsEnabled { get; set; }
    public string? Remark { get; set; }
}

/// <summary>The current tenant's (or the host's) overrides, kept as JSON in a setting of that tenant.</summary>
public class NumberingRulesStore : ITransientDependency
{
    public const string SettingName = "RenraTia.Numbering.Rules";

    private readonly ISettingManager _settingManager;
    private readonly ICurrentTenant _currentTenant;

    public NumberingRulesStore(ISettingManager settingManager, ICurrentTenant currentTenant)
    {
        _settingManager = settingManager;
        _currentTenant = currentTenant;
    }

    public async Task<List<NumberingRule>> GetOverridesAsync()
    {
        // With fallback false only the tenant's own value is read, so a tenant without overrides
        // gets none, not the host's.
        var json = _currentTenant.Id.HasValue
            ? await _settingManager.GetOrNullForTenantAsync(SettingName, _currentTenant.Id.Value, fallback: false)
            : await _settingManager.GetOrNullGlobalAsync(SettingName, fallback: false);
        // A missing, empty or whitespace setting means no overrides.
        return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<NumberingRule>>(json)!;
    }

    /// <summary>
    /// Takes the first enabled entry whose code matches exactly, case-sensitively; a later
    /// duplicate is never used.
    /// </summary>
    public async Task<NumberingRule?> FindEffectiveAsync(string bizCode)
        => (await GetOverridesAsync()).FirstOrDefault(x => x.BizCode == bizCode && x.IsEnabled);

    /// <summary>
    /// Writes the whole list, replacing every earlier override of the current tenant, or the global
    /// value when there is no tenant.
    /// </summary>
    public Task SaveAsync(IEnumerable<NumberingRule> rules)
        => _settingManager.SetForTenantOrGlobalAsync(_currentTenant.Id, SettingName, JsonSerializer.Serialize(rules.ToList()));
}
