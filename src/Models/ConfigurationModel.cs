/*
 * Carries the plugin's admin settings form between the configuration page and its controller,
 * together with licence display data. TeamId, ClientId, KeyId and PrivateKey each pair with an
 * _OverrideForStore flag. This follows the nopCommerce convention in which
 * ActiveStoreScopeConfiguration picks the store being edited and each flag marks whether that
 * value is kept for that store instead of being shared. The remaining fields have no such flag.
 */
using MelveVo.Plugin.ExternalAuth.SignInWithApple;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Models
{
    /// <summary>
    /// Represents a plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Under the nopCommerce store-scope convention, zero means all stores are being edited;
        /// otherwise it holds the selected store's identifier.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.TeamId")]
        public string TeamId { get; set; }
        public bool TeamId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.KeyId")]
        public string KeyId { get; set; }
        public bool KeyId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.PrivateKey")]
        public string PrivateKey { get; set; }
        public bool PrivateKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.ReturnURL")]
        public string Redirect_URI { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.IsActive")]
        public bool IsActive { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.ExternalAuth.SignInWithApple.StoreUrl")]
        public virtual string StoreUrl { get; set; }


        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Holds text rather than a date value, so it is shown exactly as it was filled in.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

    }
}
