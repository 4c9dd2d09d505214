// Stand-in for nopCommerce's Nop.Web.Framework and the parts of Nop.Web that plug-ins use: only the members that are called.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Base controller</summary>
    public abstract class BaseController : Controller
    {
        protected virtual IActionResult AccessDeniedView() => StatusCode(403, "Access denied.");
    }

    /// <summary>Base controller of plug-ins</summary>
    public abstract class BasePluginController : BaseController;
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base controller of the admin area</summary>
    [Area("Admin")]
    [AutoValidateAntiforgeryToken]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController;
}

namespace Nop.Web.Framework.Models
{
    /// <summary>Base model</summary>
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name taken from a locale resource</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>Registers a plug-in's routes</summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>Base view component</summary>
    public abstract class NopViewComponent : ViewComponent;
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    /// <summary>Level of a system warning</summary>
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    /// <summary>A system warning</summary>
    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin's system warnings are made</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
