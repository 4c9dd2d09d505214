namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Models;

public class PublicInfoModel
{
    public string ClientId { get; set; }
    /// <summary>
    /// Gets or sets the Redirect URI
    /// </summary>
    public string Redirect_URI { get; set; }

    /// <summary>
    /// Gets or sets the ID of current customer (if exist)
    /// </summary>
    public int CustomerId { get; set; }

}
