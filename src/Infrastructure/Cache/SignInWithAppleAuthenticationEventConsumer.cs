using Nop.Core.Events;
using Nop.Services.Authentication.External;
using Nop.Services.Events;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;

using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Nop.Services.Customers;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure.Cache
{
    /// <summary>
    /// The event consumer for customers registered through this external authentication method
    /// The main function is to update the customer name by the data returned by the provider
    /// </summary>
    public class SignInWithAppleAuthenticationEventConsumer : IConsumer<CustomerAutoRegisteredByExternalMethodEvent>
    {

        private readonly ICustomerService _customerService;
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _logger;

        /// <summary>
        /// Initializes a new instance of the SignInWithAppleAuthenticationEventConsumer class.
        /// </summary>
        /// <param name="customerService">The customer service.</param>
        /// <param name="signInWithAppleSettings">The settings of the plug-in.</param>
        /// <param name="zendatraLogger">The logger for the plugin.</param>
        public SignInWithAppleAuthenticationEventConsumer(ICustomerService customerService, SignInWithAppleSettings signInWithAppleSettings, ZENDATRALogger zendatraLogger)
        {
            _customerService = customerService;
            _showDebugInfo = signInWithAppleSettings.showDebugInfo;
            _logger = zendatraLogger;
        }

        /// <summary>
        /// The function is to log the messages
        /// </summary>
        /// <param name="message">The message string</param>
        private async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo)
                await _logger.LogMessageAsync(message);
        }


        /// <summary>
        /// The method to handle event
        /// </summary>
        /// <param name="eventMessage">The CustomerAutoRegisteredByExternalMethodEvent event</param>
        public async Task HandleEventAsync(CustomerAutoRegisteredByExternalMethodEvent eventMessage)
        {
            // Do nothing if there is no any parameters or not the customer is not yet provided by this plugin
            if (eventMessage?.Customer != null
                    && eventMessage.AuthenticationParameters != null
                    && eventMessage.AuthenticationParameters.ProviderSystemName.StartsWith(PluginLog.SystemName))
            {
                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(a.op("\0\0", 61561));
                    sb.AppendLine(a.op("\0\u0001\0", 61638) + eventMessage.Customer.Id);
                    sb.AppendLine(a.op("\0\u0002", 59603) + eventMessage.AuthenticationParameters.ProviderSystemName);
                    sb.AppendLine(a.op("\0\u0003", 59225) + eventMessage.AuthenticationParameters.ExternalDisplayIdentifier);
                    sb.AppendLine(a.op("\0\u0004", 63153) + eventMessage.AuthenticationParameters.ExternalIdentifier);
                    sb.AppendLine(a.op("\0\u0005", 63168) + eventMessage.AuthenticationParameters.Email);
                    sb.AppendLine(a.op("\0\u0006", 57656)
                                + (string.IsNullOrEmpty(eventMessage.AuthenticationParameters.AccessToken) ? string.Empty : "***"));

                    if (eventMessage.AuthenticationParameters.Claims != null)
                    {
                        foreach (var claim in eventMessage.AuthenticationParameters.Claims)
                        {
                            sb.AppendLine(a.op("\0\a\0", 59486)
                                        + claim.Type
                                        + a.op("", 61855)
                                        + claim.Value);
                        }
                    }
                    await LogMessageAsync(sb.ToString());
                }

                var firstName = eventMessage.AuthenticationParameters.Claims?.FirstOrDefault(claim => claim.Type == 
                                a.op("\0\b", 61935))?.Value;
                var lastName = eventMessage.AuthenticationParameters.Claims?.FirstOrDefault(claim => claim.Type == 
                                a.op("\0\t", 62478))?.Value;
                var username = eventMessage.AuthenticationParameters.Claims?.FirstOrDefault(claim => claim.Type == 
                                a.op("\0\n", 58590))?.Value;
                if (!string.IsNullOrWhiteSpace(username))
                {
                    string cleanedFullName = username.Trim();
                    // Split the cleaned name by single spaces
                    string[] names = cleanedFullName.Split(' ');
                    // Take first word. If no first name found fallback to FullName or Username
                    string givenName = names.Count() > 0 ? names.First() : cleanedFullName;
                    // Take last word. If no last name found, set to blank
                    string familyName = names.Count() > 1 ? names.Last() : string.Empty;
                    if (eventMessage.AuthenticationParameters.Claims == null)
                    {
                        eventMessage.AuthenticationParameters.Claims =
                                        new List<ExternalAuthenticationClaim>();
                    }
                    if (string.IsNullOrWhiteSpace(firstName)) eventMessage.AuthenticationParameters.Claims.Add(
                        new ExternalAuthenticationClaim(
                            a.op("\0\v", 60127),
                            firstName = givenName));
                    if (string.IsNullOrWhiteSpace(lastName)) eventMessage.AuthenticationParameters.Claims.Add(
                        new ExternalAuthenticationClaim(
                            a.op("\0\f", 58279),
                            lastName = familyName));
                }
                // Update customer firstname and lastname
                if (!string.IsNullOrEmpty(firstName))
                {
                    eventMessage.Customer.FirstName = firstName;
                }
                if (!string.IsNullOrEmpty(lastName))
                {
                    eventMessage.Customer.LastName = lastName;
                }
                await _customerService.UpdateCustomerAsync(eventMessage.Customer);
            }

        }
    }
}
