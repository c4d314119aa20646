// Stand-in for Fernwood's licensing client (SGU.Tools.Licensing) and the licensing server it talks to,
// which can't be had here. Like a licensing server that refuses, it turns down every trial, activation
// and revalidation with a message, and it accepts no stored licence: the program stays the free edition.
namespace SGU.Tools.Licensing;

/// <summary>The licensing server's answer to a request.</summary>
public sealed record LicenseAnswer(bool Ok, string Message);

/// <summary>The licence state of this computer for one product.</summary>
public sealed class LicenseClient(string product, string licenseFile)
{
    public const string Refusal = "The licensing server turned the request down: trials and activations are not available for this copy.";

    /// <summary>Always false: no stored licence is accepted.</summary>
    public bool IsLicensed => false;

    public bool IsTrial => false;

    /// <summary>The licence's plan name ("redline" includes the Word redline export); empty without a licence.</summary>
    public string Plan => "";

    public string StatusText => File.Exists(licenseFile)
        ? $"The stored {product} license could not be confirmed: free edition."
        : $"No {product} license on this computer: free edition.";

    public Task<LicenseAnswer> StartTrialAsync(string email) => Refuse();

    public Task<LicenseAnswer> ActivateAsync(string key, string email) => Refuse();

    public Task<LicenseAnswer> RevalidateAsync() => Refuse();

    private static Task<LicenseAnswer> Refuse() => Task.FromResult(new LicenseAnswer(false, Refusal));
}
