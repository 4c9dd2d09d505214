/*
 * Adds a licence notice to the admin system warnings list each time that list is built. Nothing is
 * added when the licence message is null or empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using MelveVo.Plugin.ExternalAuth.SignInWithApple;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _testDataPlugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _testDataPlugin = testDataPlugin;
        }
        /// <summary>
        /// Adds the licence message to the system warnings
        /// </summary>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var msg = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(msg)) return;

            // DontEncode passes the message through without HTML encoding, so any markup it
            // contains is rendered.
            eventMessage.SystemWarnings.Add(new SystemWarningModel { Level = SystemWarningLevel.CopyrightRemovalKey, Text = PluginLog.SystemName + " Info: " + msg, DontEncode = true });
        }
    }

}
