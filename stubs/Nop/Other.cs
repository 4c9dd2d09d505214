// Stand-in for small parts of nopCommerce's libraries: only the members that are called.
namespace Nop.Core.Configuration
{
    /// <summary>Marks a class of settings</summary>
    public interface ISettings;
}

namespace Nop.Core.Domain.Localization
{
    /// <summary>Localization settings</summary>
    public class LocalizationSettings : Nop.Core.Configuration.ISettings;
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>Store</summary>
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Web.Framework.Themes
{
    /// <summary>Theme context</summary>
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    /// <summary>The shop's one theme</summary>
    public class ThemeContext : IThemeContext
    {
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Services.Common
{
    /// <summary>Generic attribute service: the plug-in asks for it and calls none of it</summary>
    public interface IGenericAttributeService;
}

namespace Nop.Services.Messages
{
    /// <summary>Workflow message service: the plug-in asks for it and calls none of it</summary>
    public interface IWorkflowMessageService;
}
