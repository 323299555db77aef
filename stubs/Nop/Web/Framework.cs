// Stand-in for nopCommerce's Nop.Web.Framework and Nop.Web (the host program, on no registry here):
// the base controllers, models, filters, menu, widget zones, validators and grid helpers the
// plug-in names, written from its calls.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
    }

    /// <summary>Base of plug-in controllers (admin and public).</summary>
    public abstract class BasePluginController : BaseController
    {
    }
}

namespace Nop.Web.Controllers
{
    /// <summary>Base of storefront controllers.</summary>
    public abstract class BasePublicController : Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Keeps a posted string as typed; the stand-in's model binding trims nothing anyway.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute
    {
    }

    /// <summary>An empty JSON answer ("null").</summary>
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources of the working language.</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            Infrastructure.ServiceLocator.Current?.GetService<ILocalizationService>()?.GetResourceAsync(ResourceKey).Result ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>The services of the current request, for attributes that cannot take injection.</summary>
    public static class ServiceLocator
    {
        public static Microsoft.AspNetCore.Http.IHttpContextAccessor HttpContextAccessor { get; set; }

        public static IServiceProvider Current => HttpContextAccessor?.HttpContext?.RequestServices;
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>A grid request: Start and Length as the grid posts them, Draw echoed back.</summary>
    public record BaseSearchModel : BaseNopModel
    {
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = 15;
        public int Page => Start / Math.Max(Length, 1) + 1;
        public int PageSize => Math.Max(Length, 1);

        public void SetGridPageSize()
        {
            Start = 0;
            Length = 15;
        }
    }

    /// <summary>One grid page: the rows and the counts the grid shows.</summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TListModelItem, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TListModelItem>> dataFillFunction)
            where TListModel : BasePagedListModel<TListModelItem>
            where TListModelItem : BaseNopModel
        {
            var data = new List<TListModelItem>();
            await foreach (var item in dataFillFunction())
                data.Add(item);

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        /// <summary>Projects each element with an asynchronous selector, in order.</summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        /// <summary>Sets the rule's message from a localized text being looked up.</summary>
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> errorMessage) =>
            rule.WithMessage(errorMessage.GetAwaiter().GetResult());
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Admin area access; the stand-in's admin is always its administrator (no sign-in).</summary>
    public sealed class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
        {
        }

        private sealed class AuthorizeAdminFilter : IAsyncAuthorizationFilter
        {
            private readonly IWorkContext _workContext;
            private readonly Services.Customers.ICustomerService _customerService;

            public AuthorizeAdminFilter(IWorkContext workContext, Services.Customers.ICustomerService customerService)
            {
                _workContext = workContext;
                _customerService = customerService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await _customerService.IsInCustomerRoleAsync(await _workContext.GetCurrentCustomerAsync(), Core.Domain.Customers.NopCustomerDefaults.AdministratorsRoleName))
                    context.Result = new ForbidResult();
            }
        }
    }

    /// <summary>Passes only when the current customer holds the permission.</summary>
    public sealed class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissionSystemName];
        }

        private sealed class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly string _permissionSystemName;
            private readonly IPermissionService _permissionService;

            public CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService)
            {
                _permissionSystemName = permissionSystemName;
                _permissionService = permissionService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await _permissionService.AuthorizeAsync(_permissionSystemName))
                    context.Result = new ContentResult { StatusCode = 403, Content = $"Access denied: {_permissionSystemName}" };
            }
        }
    }

    /// <summary>
    /// Language SEO codes in URLs; the stand-in serves no URLs with a language code, so there is
    /// nothing to check.
    /// </summary>
    public sealed class CheckLanguageSeoCodeAttribute : ActionFilterAttribute
    {
        public CheckLanguageSeoCodeAttribute(bool ignore = false)
        {
            IgnoreFilter = ignore;
        }

        public bool IgnoreFilter { get; }
    }

    /// <summary>Selects the action only when the form posts one of the named submit buttons.</summary>
    public sealed class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }

    /// <summary>Sets a bool action parameter to whether the form posted the named submit button.</summary>
    public sealed class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[_actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(_formKeyName);
        }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public string IconClass { get; set; }
        public IList<string> PermissionNames { get; set; } = new List<string>();
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>Published while the admin menu is built, so plug-ins can add their items.</summary>
    public class AdminMenuCreatedEvent
    {
        private readonly string _pathBase;

        public AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem, string pathBase = "")
        {
            RootMenuItem = rootMenuItem;
            _pathBase = pathBase ?? string.Empty;
        }

        public Menu.AdminMenuItem RootMenuItem { get; }

        public string GetMenuItemUrl(string controllerName, string actionName) => $"{_pathBase}/Admin/{controllerName}/{actionName}";
    }
}
