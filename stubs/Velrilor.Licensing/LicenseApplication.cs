// Stand-in for VELRILOR's licensing client, which no package registry serves.
// It stands for the licence server and always refuses: every call throws LicenseException,
// so the program's PDF operations stop at the licence check, as they do without a licence.
namespace Velrilor.Licensing;

public sealed record LicenseEntitlement(string Status, string Product, string? CompanyName, string? HolderName, DateTimeOffset? ValidUntil);

public sealed class LicenseException(string message) : Exception(message);

public sealed class LicenseApplication(string serviceUrl, string productId) : IDisposable
{
    public Task<LicenseEntitlement> ActivateInBrowserAsync(CancellationToken cancellation) => Refuse();

    public Task<LicenseEntitlement> RequireActiveAsync(string? deviceName = null, CancellationToken cancellation = default) => Refuse();

    public Task DeactivateAsync(CancellationToken cancellation) => Refuse();

    public void Dispose() { }

    private Task<LicenseEntitlement> Refuse() =>
        Task.FromException<LicenseEntitlement>(new LicenseException($"The licence server {serviceUrl} cannot be reached for {productId}."));
}
