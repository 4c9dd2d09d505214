// Stand-in for nopCommerce's domain classes (Nop.Core.Domain.Customers): only the members that are called.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

/// <summary>Customer</summary>
public class Customer : BaseEntity
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool Active { get; set; } = true;
    public bool Deleted { get; set; }
    public bool IsAdministrator { get; set; }
}

/// <summary>A customer's tie to an external authentication method</summary>
public class ExternalAuthenticationRecord : BaseEntity
{
    public int CustomerId { get; set; }
    public string Email { get; set; }
    public string ExternalIdentifier { get; set; }
    public string ExternalDisplayIdentifier { get; set; }
    public string OAuthAccessToken { get; set; }
    public string ProviderSystemName { get; set; }
}

/// <summary>External authentication settings</summary>
public class ExternalAuthenticationSettings : ISettings
{
    public List<string> ActiveAuthenticationMethodSystemNames { get; set; } = new();
}

/// <summary>Customer settings</summary>
public class CustomerSettings : ISettings;
