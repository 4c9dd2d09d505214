using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Asks the licence server for the plug-in's licence and trial, and keeps its last answer
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private LicenseAnswer _answer;
    private string _debug = string.Empty;

    #endregion

    #region Ctor

    public TestDataPlugin(IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The licence server's answer
    /// </summary>
    private class LicenseAnswer
    {
        public LicenseStatus Status { get; set; }
        public string TrialPeriodEnd { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Sends the serial number and the store URL to the licence server
    /// </summary>
    /// <param name="request">What is asked: "register" or "trial"</param>
    private async Task<LicenseAnswer> AskAsync(string request)
    {
        var settings = EngineContext.Current.Resolve<SignInWithAppleSettings>();
        var sent = new Dictionary<string, string>
        {
            ["systemName"] = PluginLog.SystemName,
            ["serialNumber"] = settings.SerialNumber ?? string.Empty,
            ["storeUrl"] = await GetStoreUrlAsync()
        };
        var url = _configuration["LicenseServer:Url"]?.TrimEnd('/') + "/" + request;

        LicenseAnswer answer;
        string received;
        try
        {
            using var response = await _httpClientFactory.CreateClient().PostAsync(url, new FormUrlEncodedContent(sent));
            var body = await response.Content.ReadAsStringAsync();
            received = $"{(int)response.StatusCode} {body}";
            answer = JsonConvert.DeserializeObject<LicenseAnswer>(body) ?? new LicenseAnswer();
        }
        catch (Exception exception)
        {
            received = exception.Message;
            answer = new LicenseAnswer { Errors = { "The licence server gave no answer: " + exception.Message } };
        }

        _debug = $"Licence request to {url}{Environment.NewLine}Sent: {JsonConvert.SerializeObject(sent)}{Environment.NewLine}Received: {received}";
        return answer;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Registers the serial number and the store URL with the licence server again
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _answer = await AskAsync("register");
    }

    /// <summary>
    /// Gets the status of the last answer, asking the server when there is none yet
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        _answer ??= await AskAsync("register");
        return _answer.Status;
    }

    /// <summary>
    /// Gets the message to show while the plug-in is not licensed; empty once it is
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Licensed => string.Empty,
            LicenseStatus.Trial => $"The plug-in runs on a trial that ends {GetTrialPeriodEnd()}. Enter a serial number on its configuration page.",
            _ => "The plug-in is not licensed. Enter a serial number on its configuration page, or ask for a trial."
        };
    }

    /// <summary>
    /// Gets the end of the trial that the server granted; empty when none
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return _answer?.TrialPeriodEnd ?? string.Empty;
    }

    /// <summary>
    /// Asks the server for a trial; true only when it is granted
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        _answer = await AskAsync("trial");
        return _answer.Status == LicenseStatus.Trial;
    }

    /// <summary>
    /// Gets whether the server gave reasons
    /// </summary>
    public bool HasErrors()
    {
        return _answer?.Errors.Count > 0;
    }

    /// <summary>
    /// Gets the server's reasons
    /// </summary>
    public IList<string> GetErrors()
    {
        return _answer?.Errors ?? new List<string>();
    }

    /// <summary>
    /// Gets what was sent to the server and what came back
    /// </summary>
    public string GetDebug()
    {
        return _debug;
    }

    /// <summary>
    /// Gets the URL of the current store
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        return (await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync()).Url;
    }

    #endregion
}
