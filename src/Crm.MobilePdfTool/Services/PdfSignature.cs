/*
 * Settings for digitally signing a PDF with a certificate file, an optional timestamp server and
 * visibility.
 */
namespace Crm.MobilePdfTool.Services;

public sealed record PdfSignatureOptions(
    bool Enabled,
    string CertificatePath,
    string CertificatePassword,
    string Reason,
    string Location,
    string TimestampServer,
    bool Visible
);
