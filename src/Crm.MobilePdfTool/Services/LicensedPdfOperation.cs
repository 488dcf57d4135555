/*
 * Gates a PDF operation behind a caller-supplied licence check, and hands the verified entitlement
 * to that operation.
 */
using System;
using System.Threading.Tasks;
using Velrilor.Licensing;

namespace Crm.MobilePdfTool.Services;

public static class LicensedPdfOperation {
    public const string Product = "app-pdf-studio";
    public static async Task<T> RunAsync<T>(Func<Task<LicenseEntitlement>> verify, Func<LicenseEntitlement, Task<T>> operation) {
        var entitlement = await verify();
        // Both the status and the product must match; otherwise the operation never runs and a
        // localized error is thrown.
        if (entitlement.Status != "active" || entitlement.Product != Product) throw new LicenseException(UiLanguage.Text("An active PDF Studio licence is required. Open Settings to activate this computer."));
        return await operation(entitlement);
    }
}
