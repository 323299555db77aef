// Stand-in for the storefront and admin pages of nopCommerce (the host program, on no registry
// here) that a plug-in's work is reached through: home and product pages with the widget zone, the
// language switch, pictures, and an admin dashboard to install / uninstall plug-ins, run scheduled
// tasks now and choose the store being configured.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers
{
    public class HomeController : BasePublicController
    {
        private readonly IProductService _productService;
        private readonly IStoreContext _storeContext;

        public HomeController(IProductService productService, IStoreContext storeContext)
        {
            _productService = productService;
            _storeContext = storeContext;
        }

        public async Task<IActionResult> Index() =>
            View(await _productService.SearchProductsAsync(storeId: (await _storeContext.GetCurrentStoreAsync()).Id, visibleIndividuallyOnly: true));
    }

    public class ProductController : BasePublicController
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IUrlRecordService _urlRecordService;

        public ProductController(IRepository<Product> productRepository, IUrlRecordService urlRecordService)
        {
            _productRepository = productRepository;
            _urlRecordService = urlRecordService;
        }

        public async Task<IActionResult> ProductDetails(string sename)
        {
            // Every published product is loaded and compared by its search engine name here,
            // whereas the host resolves the slug through its URL records and routes straight to
            // the one product.
            foreach (var product in await _productRepository.GetAllAsync(query => query.Where(product => product.Published && !product.Deleted)))
            {
                if (string.Equals(await _urlRecordService.GetSeNameAsync(product), sename, StringComparison.OrdinalIgnoreCase))
                    return View(product);
            }

            return NotFound();
        }
    }

    public class CheckoutController : BasePublicController
    {
        public IActionResult Index() => View();
    }

    public class CommonController : BasePublicController
    {
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;

        public CommonController(ILanguageService languageService, IWorkContext workContext)
        {
            _languageService = languageService;
            _workContext = workContext;
        }

        /// <summary>Switches the working language, as the host's change-language action does.</summary>
        public async Task<IActionResult> SetLanguage(int langid, string returnUrl = "")
        {
            if (await _languageService.GetLanguageByIdAsync(langid) is { Published: true } language)
                await _workContext.SetWorkingLanguageAsync(language);

            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
        }
    }

    public class PictureController : BasePublicController
    {
        private readonly IPictureService _pictureService;

        public PictureController(IPictureService pictureService)
        {
            _pictureService = pictureService;
        }

        [Route("picture/{id:int}")]
        public async Task<IActionResult> Get(int id) =>
            await _pictureService.GetPictureByIdAsync(id) is { BinaryData: not null } picture
                ? File(picture.BinaryData, picture.MimeType)
                : NotFound();
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    [Framework.Mvc.Filters.AuthorizeAdmin]
    [AutoValidateAntiforgeryToken]
    public class HomeController : BaseController
    {
        private readonly INotificationService _notificationService;
        private readonly IPictureService _pictureService;
        private readonly IPluginService _pluginService;
        private readonly Framework.PluginInstaller _pluginInstaller;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ScheduleTaskRunner _scheduleTaskRunner;
        private readonly IStoreService _storeService;

        public HomeController(INotificationService notificationService, IPictureService pictureService, IPluginService pluginService,
            Framework.PluginInstaller pluginInstaller, IScheduleTaskService scheduleTaskService, ScheduleTaskRunner scheduleTaskRunner,
            IStoreService storeService)
        {
            _notificationService = notificationService;
            _pictureService = pictureService;
            _pluginService = pluginService;
            _pluginInstaller = pluginInstaller;
            _scheduleTaskService = scheduleTaskService;
            _scheduleTaskRunner = scheduleTaskRunner;
            _storeService = storeService;
        }

        public record DashboardModel(IList<(PluginDescriptor Descriptor, string ConfigurationUrl)> Plugins,
            IList<Core.Domain.ScheduleTasks.ScheduleTask> Tasks, IList<Core.Domain.Stores.Store> Stores);

        public async Task<IActionResult> Index()
        {
            var plugins = new List<(PluginDescriptor, string)>();
            foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync(LoadPluginsMode.All))
                plugins.Add((descriptor, descriptor.Installed ? _pluginService.CreateInstance<IPlugin>(descriptor, HttpContext.RequestServices).GetConfigurationPageUrl() : null));

            return View(new DashboardModel(plugins, await _scheduleTaskService.GetAllTasksAsync(true), await _storeService.GetAllStoresAsync()));
        }

        private async Task<PluginDescriptor> FindPluginAsync(string systemName) =>
            (await _pluginService.GetPluginDescriptorsAsync(LoadPluginsMode.All)).FirstOrDefault(descriptor => descriptor.SystemName == systemName);

        [HttpPost]
        public async Task<IActionResult> InstallPlugin(string systemName)
        {
            if (await FindPluginAsync(systemName) is { Installed: false } descriptor)
            {
                // The plug-in is installed at once here, whereas the host only marks it for
                // installation and carries that out when the application restarts.
                await _pluginInstaller.InstallAsync(descriptor);
                _notificationService.SuccessNotification($"{descriptor.FriendlyName} installed");
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        public async Task<IActionResult> UninstallPlugin(string systemName)
        {
            if (await FindPluginAsync(systemName) is { Installed: true } descriptor)
            {
                // Uninstalling also happens at once here, whereas the host only marks the plug-in
                // and removes it when the application restarts.
                await _pluginInstaller.UninstallAsync(descriptor);
                _notificationService.SuccessNotification($"{descriptor.FriendlyName} uninstalled");
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        public async Task<IActionResult> RunTask(int id)
        {
            if (await _scheduleTaskService.GetTaskByIdAsync(id) is { } task)
            {
                try
                {
                    await _scheduleTaskRunner.ExecuteAsync(task);
                    _notificationService.SuccessNotification($"Task '{task.Name}' has been run");
                }
                catch (Exception exception)
                {
                    _notificationService.ErrorNotification($"Task '{task.Name}' failed: {exception.Message}");
                }
            }

            return RedirectToAction(nameof(Index));
        }

        /// <summary>Chooses the store whose settings the configuration pages edit (0 = all stores).</summary>
        public IActionResult SetStoreScope(int storeid, string returnUrl = "")
        {
            // The chosen store scope is kept in a cookie here, whereas the host keeps it as an
            // attribute of the current customer.
            Response.Cookies.Append(Framework.WebStoreContext.StoreScopeCookieName, storeid.ToString());
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : Url.Action(nameof(Index))!);
        }

        /// <summary>Stores an uploaded picture; answers its id and URL.</summary>
        [HttpPost]
        public async Task<IActionResult> AsyncUpload(IFormFile qqfile)
        {
            if (qqfile is not { Length: > 0 })
                return Json(new { success = false });

            using var stream = new MemoryStream();
            await qqfile.CopyToAsync(stream);
            var picture = await _pictureService.InsertPictureAsync(stream.ToArray(), qqfile.ContentType, Path.GetFileNameWithoutExtension(qqfile.FileName));
            return Json(new { success = true, pictureId = picture.Id, imageUrl = await _pictureService.GetPictureUrlAsync(picture.Id, 100) });
        }
    }
}

namespace Nop.Web.Components
{
    /// <summary>Renders a widget zone: the view components of the active widgets for it.</summary>
    public class WidgetViewComponent : ViewComponent
    {
        private readonly Framework.WidgetZoneService _widgetZoneService;

        public WidgetViewComponent(Framework.WidgetZoneService widgetZoneService)
        {
            _widgetZoneService = widgetZoneService;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone) =>
            View((widgetZone, await _widgetZoneService.GetViewComponentTypesAsync(widgetZone)));
    }
}
