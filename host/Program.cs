/*
 * Starts the RenraTia host: ASP.NET Core with the ABP modules (Volo.Abp.Core), then the request
 * pipeline: localization (the languages of ILanguageProvider, zh-Hans by default), authentication,
 * tenant, auditing, authorization, MVC, the realtime hub.
 */
using Microsoft.AspNetCore.Localization;
using RenraTia;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
var abpApplication = await builder.Services.AddApplicationAsync<RenraTiaHttpApiHostModule>();
var app = builder.Build();

app.UseAbpRequestLocalization(options => options.DefaultRequestCulture = new RequestCulture("zh-Hans"));
app.UseRouting();
app.UseAuthentication();
app.UseAbpMultiTenancy();
app.UseAbpAuditing();
app.UseAuthorization();
app.MapControllers();
app.MapHub<RenraTia.Realtime.NotificationHub>(RenraTia.Realtime.NotificationHub.Path);

await abpApplication.InitializeAsync(app.Services);
app.Lifetime.ApplicationStopping.Register(() => abpApplication.ShutdownAsync().GetAwaiter().GetResult());
await app.RunAsync();

public partial class Program
{
}
