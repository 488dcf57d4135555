/*
 * Settings for password-protecting a PDF: the passwords, print and modify permissions, and AES key
 * strength.
 */
namespace Crm.MobilePdfTool.Services;

public sealed record PdfProtectionOptions(bool Enabled, string OpenPassword, string OwnerPassword, bool AllowPrinting, bool AllowModifications, PdfEncryptionStrength EncryptionStrength);

public enum PdfEncryptionStrength { Aes128, Aes256 }
