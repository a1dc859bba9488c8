/*
 * Stores named views of a page's query string for each user and page key, with one view per page
 * marked as default. Every method first resolves the current user id and scopes all reads and
 * writes to it, so one user never sees or changes another's views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace RenraTia.Platform.SavedViews;
[Authorize]
public class SavedViewAppService : RenraTiaAppService, ISavedViewAppService
{
    private readonly IRepository<SavedView, Guid> _repository;
    private readonly ICurrentUser _currentUser;
    public SavedViewAppService(IRepository<SavedView, Guid> repository, ICurrentUser currentUser) { _repository=repository; _currentUser=currentUser; }

    public async Task<List<SavedViewDto>> GetListAsync(string pageKey)
    {
        var userId = RequireUserId(); Volo.Abp.Check.NotNullOrWhiteSpace(pageKey, nameof(pageKey), 64);
        // Returns the default view first, then the rest by name in the current culture.
        return (await _repository.GetListAsync(x=>x.UserId==userId && x.PageKey==pageKey)).OrderByDescending(x=>x.IsDefault).ThenBy(x=>x.Name, StringComparer.CurrentCulture).Select(Map).ToList();
    }
    /// <summary>
    /// Saving is an upsert keyed by user, trimmed page key and trimmed name: a match only gets its
    /// query string replaced and keeps its default flag.
    /// </summary>
    public async Task<SavedViewDto> SaveAsync(SaveSavedViewDto input)
    {
        var userId = RequireUserId(); Volo.Abp.Check.NotNullOrWhiteSpace(input.PageKey,nameof(input.PageKey),64); Volo.Abp.Check.NotNullOrWhiteSpace(input.Name,nameof(input.Name),50);
        var pageKey=input.PageKey.Trim(); var name=input.Name.Trim();
        var existing = await _repository.FirstOrDefaultAsync(x=>x.UserId==userId && x.PageKey==pageKey && x.Name==name);
        if(existing!=null){ existing.SetQueryString(input.QueryString); await _repository.UpdateAsync(existing, autoSave: true); return Map(existing); }
        // The cap of 30 applies only to new names: at 30 views an existing name can still be
        // overwritten, while a new one throws SavedViewLimitReached with max 30.
        var count=(await _repository.GetListAsync(x=>x.UserId==userId && x.PageKey==pageKey)).Count; if(count>=30) throw new BusinessException("RenraTia:SavedViewLimitReached").WithData("max",30);
        var entity=new SavedView(GuidGenerator.Create(),userId,pageKey,name,input.QueryString); await _repository.InsertAsync(entity, autoSave: true); return Map(entity);
    }
    /// <summary>
    /// Matching id and user together makes another user's id report SavedViewNotFound instead of
    /// deleting it.
    /// </summary>
    public async Task DeleteAsync(Guid id){ var userId=RequireUserId(); var e=await _repository.FirstOrDefaultAsync(x=>x.Id==id && x.UserId==userId) ?? throw new BusinessException("RenraTia:SavedViewNotFound"); await _repository.DeleteAsync(e, autoSave: true); }
    public async Task SetDefaultAsync(Guid id)
    {
        var userId=RequireUserId(); var target=await _repository.FirstOrDefaultAsync(x=>x.Id==id && x.UserId==userId) ?? throw new BusinessException("RenraTia:SavedViewNotFound");
        // Other defaults on the same page are cleared before the target is set; the target is
        // excluded, so setting it twice is harmless.
        var existing=await _repository.GetListAsync(x=>x.UserId==userId && x.PageKey==target.PageKey && x.IsDefault && x.Id!=id); foreach(var item in existing){ item.SetDefault(false); await _repository.UpdateAsync(item); }
        target.SetDefault(true); await _repository.UpdateAsync(target, autoSave: true);
    }
    /// <summary>
    /// Throws LoginRequired when the current user has no id.
    /// </summary>
    private Guid RequireUserId() => _currentUser.Id ?? throw new BusinessException("RenraTia:LoginRequired");
    private static SavedViewDto Map(SavedView view)=>new(){Id=view.Id,PageKey=view.PageKey,Name=view.Name,QueryString=view.QueryString,IsDefault=view.IsDefault};
}
