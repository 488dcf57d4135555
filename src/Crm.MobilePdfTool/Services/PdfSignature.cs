using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;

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
