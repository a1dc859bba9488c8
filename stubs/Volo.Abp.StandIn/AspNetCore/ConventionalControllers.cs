/*
 * Stand-in for Volo.Abp.AspNetCore.Mvc: every concrete IApplicationService (without
 * [RemoteService(IsEnabled = false)] on the class itself) becomes an MVC controller under
 * api/app/{service}/[{id}/]{action}; the verb comes from the method name; complex parameters bind
 * from the body for POST/PUT and from the query otherwise; IRemoteStreamContent binds from a form
 * file and is sent back as a file. Each action runs in a unit of work, and exceptions become
 * {error:{code,message}} with ABP's status codes.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.ExceptionHandling.Localization;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc
{
    /// <summary>
    /// The feature provider decides which types become controllers. The convention then replaces
    /// their routes, verbs and binding sources. The activator takes each controller from the
    /// container, so property injection applies. The action filter wraps every action in its own
    /// unit of work and turns failures into the error body through the converter.
    /// </summary>
    public class AbpConventionalControllerFeatureProvider : Microsoft.AspNetCore.Mvc.Controllers.ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
            => IsRemoteService(typeInfo) || base.IsController(typeInfo);

        /// <summary>
        /// Any concrete, non-generic, public IApplicationService in an application part qualifies.
        /// ABP exposes only services from assemblies registered with
        /// ConventionalControllers.Create.
        /// </summary>
        public static bool IsRemoteService(Type type)
            => type is { IsClass: true, IsAbstract: false, IsPublic: true, IsGenericType: false } &&
               typeof(IApplicationService).IsAssignableFrom(type) &&
               type.GetCustomAttribute<RemoteServiceAttribute>(inherit: false)?.IsEnabled != false;
    }

    public class AbpServiceConvention : IApplicationModelConvention
    {
        private static readonly Type[] SimpleTypes =
            [typeof(string), typeof(Guid), typeof(DateTime), typeof(DateTimeOffset), typeof(decimal), typeof(TimeSpan), typeof(DateOnly), typeof(TimeOnly)];

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                if (!AbpConventionalControllerFeatureProvider.IsRemoteService(controller.ControllerType))
                {
                    continue;
                }
                // Only the AppService postfix is cut. ABP also cuts ApplicationService and
                // Service, so OrderService becomes order-service here but order in ABP.
                var serviceName = ToKebab(controller.ControllerType.Name.RemovePostFix("AppService"));
                controller.ControllerName = controller.ControllerType.Name.RemovePostFix("AppService");
                controller.Selectors.Clear();
                foreach (var action in controller.Actions.ToList())
                {
                    var methodName = action.ActionMethod.Name.RemovePostFix("Async");
                    var verb = GetVerb(methodName);
                    var hasId = action.Parameters.Any(p => p.ParameterName == "id");
                    // The route keeps the whole method name: GetListAsync on BookAppService gives
                    // GET api/app/book/get-list. ABP's route builder drops the verb prefix, giving
                    // GET api/app/book for the same action.
                    var template = $"api/app/{serviceName}/{(hasId ? "{id}/" : "")}{ToKebab(methodName)}";
                    action.Selectors.Clear();
                    var selector = new SelectorModel
                    {
                        AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)),
                        ActionConstraints = { new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint([verb]) }
                    };
                    // Controller and action attributes ([Authorize], [AllowAnonymous], ...) are the endpoint's metadata.
                    foreach (var attribute in controller.Attributes.Concat(action.Attributes))
                    {
                        selector.EndpointMetadata.Add(attribute);
                    }
                    selector.EndpointMetadata.Add(new HttpMethodMetadata([verb]));
                    action.Selectors.Add(selector);
                    var bodyTaken = false;
                    foreach (var parameter in action.Parameters)
                    {
                        var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                        if (parameter.ParameterName == "id")
                        {
                            parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Path };
                        }
                        else if (typeof(IRemoteStreamContent).IsAssignableFrom(type))
                        {
                            parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.FormFile, BinderType = typeof(RemoteStreamContentModelBinder) };
                        }
                        else if (!IsSimple(type) && (verb == "POST" || verb == "PUT") && !bodyTaken)
                        {
                            bodyTaken = true;
                            parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Body };
                        }
                        else
                        {
                            parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Query };
                        }
                    }
                }
            }
        }

        private static bool IsSimple(Type type) => type.IsPrimitive || type.IsEnum || SimpleTypes.Contains(type);

        /// <summary>
        /// A name starting with Patch gets POST here, whereas ABP's conventions give PATCH.
        /// </summary>
        public static string GetVerb(string methodName)
        {
            static bool Starts(string name, params string[] prefixes) => prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
            if (Starts(methodName, "Get")) return "GET";
            if (Starts(methodName, "Create", "Add", "Insert")) return "POST";
            if (Starts(methodName, "Update", "Put")) return "PUT";
            if (Starts(methodName, "Delete", "Remove")) return "DELETE";
            return "POST";
        }

        public static string ToKebab(string name)
        {
            var builder = new System.Text.StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (char.IsUpper(c))
                {
                    if (i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    {
                        builder.Append('-');
                    }
                    builder.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }

    public class RemoteStreamContentModelBinder : IModelBinder
    {
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var request = bindingContext.HttpContext.Request;
            if (!request.HasFormContentType)
            {
                return;
            }
            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile(bindingContext.ModelName) ?? form.Files.FirstOrDefault();
            if (file != null)
            {
                bindingContext.Result = ModelBindingResult.Success(
                    new RemoteStreamContent(file.OpenReadStream(), file.FileName, file.ContentType, file.Length));
            }
        }
    }

    public class RemoteServiceErrorInfo
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? Details { get; set; }
        public IDictionary<string, object?>? Data { get; set; }
        public List<RemoteServiceValidationErrorInfo>? ValidationErrors { get; set; }
    }

    public class RemoteServiceValidationErrorInfo
    {
        public string Message { get; set; } = null!;
        public string[] Members { get; set; } = [];
    }

    /// <summary>Turns an exception into ABP's error body and status code.</summary>
    public class AbpExceptionToErrorInfoConverter : Volo.Abp.DependencyInjection.ITransientDependency
    {
        private readonly IStringLocalizerFactory _localizerFactory;
        private readonly AbpExceptionLocalizationOptions _options;

        public AbpExceptionToErrorInfoConverter(IStringLocalizerFactory localizerFactory, IOptions<AbpExceptionLocalizationOptions> options)
        {
            _localizerFactory = localizerFactory;
            _options = options.Value;
        }

        public (int Status, RemoteServiceErrorInfo Error) Convert(Exception exception, bool isAuthenticated)
        {
            if (exception is AggregateException { InnerException: not null } aggregate)
            {
                exception = aggregate.InnerException;
            }
            var error = new RemoteServiceErrorInfo { Message = exception.Message };
            if (exception is IHasErrorCode { Code: not null } coded)
            {
                error.Code = coded.Code;
                var localized = LocalizeCode(coded.Code, exception);
                if (localized != null && (exception is not UserFriendlyException || exception.Message == coded.Code || string.IsNullOrEmpty(exception.Message)))
                {
                    error.Message = localized;
                }
            }
            if (exception is IHasErrorDetails details)
            {
                error.Details = details.Details;
            }
            if (exception.Data.Count > 0)
            {
                error.Data = exception.Data.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => exception.Data[k]);
            }

            // ABP answers AbpValidationException with 400; this switch has no case for it.
            var status = exception switch
            {
                IHasHttpStatusCode withStatus when withStatus.HttpStatusCode > 0 => withStatus.HttpStatusCode,
                AbpAuthorizationException => isAuthenticated ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized,
                EntityNotFoundException => StatusCodes.Status404NotFound,
                AbpDbConcurrencyException => StatusCodes.Status409Conflict,
                IUserFriendlyException or IBusinessException => StatusCodes.Status403Forbidden,
                NotImplementedException => StatusCodes.Status501NotImplemented,
                _ => StatusCodes.Status500InternalServerError
            };
            if (status == StatusCodes.Status500InternalServerError)
            {
                error = new RemoteServiceErrorInfo { Message = "An internal error occurred during your request!" };
            }
            if (exception is EntityNotFoundException)
            {
                error.Message = "There is no entity with the given id.";
            }
            return (status, error);
        }

        private string? LocalizeCode(string code, Exception exception)
        {
            var separator = code.IndexOf(':');
            if (separator <= 0 || !_options.ErrorCodeNamespaceMappings.TryGetValue(code[..separator], out var resourceType))
            {
                return null;
            }
            var localized = _localizerFactory.Create(resourceType)[code];
            if (localized.ResourceNotFound)
            {
                return null;
            }
            var message = localized.Value;
            foreach (var key in exception.Data.Keys)
            {
                message = message.Replace("{" + key + "}", exception.Data[key]?.ToString());
            }
            return message;
        }
    }

    /// <summary>Unit of work, validation, error mapping and audit data for every conventional action.</summary>
    public class AbpConventionalActionFilter : IAsyncActionFilter
    {
        public const string AuditItemKey = "__abp_audit_action";

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var http = context.HttpContext;
            if (context.ActionDescriptor is not ControllerActionDescriptor action)
            {
                await next();
                return;
            }
            http.Items[AuditItemKey] = new AuditActionInfo(
                action.ControllerTypeInfo.FullName!, action.MethodInfo.Name, SerializeArguments(context.ActionArguments));

            if (!context.ModelState.IsValid)
            {
                var errors = context.ModelState
                    .Where(e => e.Value!.Errors.Count > 0)
                    .Select(e => new RemoteServiceValidationErrorInfo { Message = e.Value!.Errors[0].ErrorMessage, Members = [e.Key] })
                    .ToList();
                context.Result = new ObjectResult(new { error = new RemoteServiceErrorInfo { Message = "Your request is not valid!", ValidationErrors = errors } })
                { StatusCode = StatusCodes.Status400BadRequest };
                return;
            }

            var uowAttribute = action.MethodInfo.GetCustomAttribute<UnitOfWorkAttribute>(true)
                               ?? action.ControllerTypeInfo.GetCustomAttribute<UnitOfWorkAttribute>(true);
            var unitOfWorkManager = http.RequestServices.GetRequiredService<IUnitOfWorkManager>();
            var isTransactional = uowAttribute?.IsTransactional ?? !HttpMethods.IsGet(http.Request.Method);
            using var uow = unitOfWorkManager.Begin(new AbpUnitOfWorkOptions { IsTransactional = isTransactional }, requiresNew: true);
            var executed = await next();
            if (executed.Exception != null && !executed.ExceptionHandled)
            {
                HandleException(executed, executed.Exception);
                return;
            }
            try
            {
                await uow.CompleteAsync(http.RequestAborted);
            }
            catch (Exception ex)
            {
                HandleException(executed, ex);
                return;
            }
            if (executed.Result is ObjectResult { Value: IRemoteStreamContent content })
            {
                executed.Result = new FileStreamResult(content.GetStream(), content.ContentType ?? "application/octet-stream")
                {
                    FileDownloadName = content.FileName
                };
            }
        }

        private static void HandleException(ActionExecutedContext executed, Exception exception)
        {
            var http = executed.HttpContext;
            http.Items["__abp_exception"] = exception;
            http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Volo.Abp.AspNetCore").LogWarning(exception, "Request failed");
            var converter = http.RequestServices.GetRequiredService<AbpExceptionToErrorInfoConverter>();
            var (status, error) = converter.Convert(exception, http.User.Identity?.IsAuthenticated == true);
            executed.Result = new ObjectResult(new { error }) { StatusCode = status };
            executed.ExceptionHandled = true;
        }

        private static string SerializeArguments(IDictionary<string, object?> arguments)
        {
            try
            {
                return JsonSerializer.Serialize(arguments.Where(a => a.Value is not IRemoteStreamContent and not Stream)
                    .ToDictionary(a => a.Key, a => a.Value));
            }
            catch
            {
                return "{}";
            }
        }
    }

    /// <summary>Application services come from the container (with their property injection); other controllers are built as MVC builds them.</summary>
    public class AbpControllerActivator : IControllerActivator
    {
        public object Create(ControllerContext context)
        {
            var type = context.ActionDescriptor.ControllerTypeInfo.AsType();
            var services = context.HttpContext.RequestServices;
            return services.GetService(type) ?? ActivatorUtilities.CreateInstance(services, type);
        }

        public void Release(ControllerContext context, object controller)
        {
        }
    }

    public record AuditActionInfo(string ServiceName, string MethodName, string Parameters);

    public static class AbpMvcServiceCollectionExtensions
    {
        /// <summary>MVC with the application services as controllers (resolved from the container).</summary>
        public static IMvcBuilder AddAbpConventionalControllers(this IServiceCollection services)
        {
            var builder = services.AddControllers(options =>
            {
                options.Conventions.Add(new AbpServiceConvention());
                options.Filters.Add<AbpConventionalActionFilter>();
                // Strings are sent as JSON, like every other result.
                options.OutputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.StringOutputFormatter>();
            });
            builder.ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new AbpConventionalControllerFeatureProvider());
            });
            services.AddSingleton<IControllerActivator, AbpControllerActivator>();
            return builder;
        }

        public static IMvcBuilder AddApplicationPartsOf(this IMvcBuilder builder, params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
            {
                builder.AddApplicationPart(assembly);
            }
            return builder;
        }
    }
}

namespace Volo.Abp.ExceptionHandling.Localization
{
    /// <summary>Error-code namespaces ("RenraTia" of "RenraTia:010001") mapped to the resource whose key is the code.</summary>
    public class AbpExceptionLocalizationOptions
    {
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new();

        public void MapCodeNamespace(string errorCodeNamespace, Type type) => ErrorCodeNamespaceMappings[errorCodeNamespace] = type;
    }

}
