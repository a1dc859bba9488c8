/*
 * Files that import both Volo.Abp.Identity and Microsoft.AspNetCore.Identity mean ABP's user by
 * IdentityUser; the shared framework also carries Microsoft's IdentityUser class, which real ABP
 * does not reference, so the name is pinned to ABP's here.
 */
global using IdentityUser = Volo.Abp.Identity.IdentityUser;
