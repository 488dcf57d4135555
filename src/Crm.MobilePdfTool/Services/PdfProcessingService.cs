/*
 * Merges PDF files with PDFsharp in two ways: it interleaves a recto file and a verso file page by
 * page, or it concatenates a list of files and can then encrypt and sign the result. Both public
 * merge methods first validate the input and output paths, open every source in import mode and
 * copy pages into a new output document. The output is then saved to a temporary file in the
 * destination folder. That file is reopened, and its page count is checked before it takes the
 * place of the destination. The source documents and any signing certificate stay open until that
 * save has finished, and they are disposed afterwards.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using System.Security.Cryptography.X509Certificates;

namespace Crm.MobilePdfTool.Services;

/// <summary>
/// InputPaths gives the merge order; AddBlankAfterOddDocuments pads a document with an odd page
/// count before the next one, but it never pads the last document.
/// </summary>
public sealed record MergeSecureRequest(
    IReadOnlyList<string> InputPaths,
    string OutputPath,
    bool AddBlankAfterOddDocuments,
    PdfProtectionOptions Protection,
    PdfSignatureOptions Signature);

/// <summary>
/// PageCount is the count taken before saving, which the written file was checked against.
/// </summary>
public sealed record PdfProcessingResult(
    string OutputPath,
    int PageCount);

public sealed class PdfProcessingService
{
    /// <summary>
    /// Runs once per process, before any instance is used, so that fonts requested through XFont
    /// (as in the signature stamp) have a fallback when they cannot be resolved.
    /// </summary>
    static PdfProcessingService()
    {
        GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
    }

    /// <summary>
    /// Validates the path, opens the file in import mode only to read its count, and disposes it on
    /// return.
    /// </summary>
    public int GetPageCount(string path)
    {
        using PdfDocument source = OpenForImport(ValidateInputPath(path));
        return source.PageCount;
    }

    /// <summary>
    /// Takes pages alternately from recto then verso. Each source can be reversed or turned 180
    /// degrees on its own, and the output is saved and verified before returning.
    /// </summary>
    public async Task<PdfProcessingResult> MergeRectoVersoAsync(RectoVersoRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string rectoPath = ValidateInputPath(request.Recto.Path);
        string versoPath = ValidateInputPath(request.Verso.Path);
        string outputPath = ValidateOutputPath(request.OutputPath, [rectoPath, versoPath]);

        using PdfDocument recto = OpenForImport(rectoPath);
        using PdfDocument verso = OpenForImport(versoPath);
        using PdfDocument output = CreateOutputDocument("Fusion recto-verso");

        // Example: recto with 3 pages and verso with 2 gives 3 rounds and the output order R0 V0
        // R1 V1 R2; on the last round AddSelectedPage skips the verso because it has run out of
        // pages.
        int sheetCount = Math.Max(recto.PageCount, verso.PageCount);
        for (int index = 0; index < sheetCount; index++)
        {
            AddSelectedPage(output, recto, index, request.Recto);
            AddSelectedPage(output, verso, index, request.Verso);
        }

        // Reached only when both sources have zero pages, because every index below the larger
        // count adds at least one page.
        if (output.PageCount == 0)
            throw new InvalidOperationException(UiLanguage.Text("Les deux fichiers PDF sont vides."));

        // Taken before saving so that ValidateWrittenPdf can compare the reopened file against
        // what was built in memory.
        int outputPageCount = output.PageCount;
        await SaveTransactionallyAsync(output, outputPath, outputPageCount).ConfigureAwait(false);
        return new PdfProcessingResult(outputPath, outputPageCount);
    }

    /// <summary>
    /// Concatenates the inputs in order, optionally pads them with blank pages, applies protection
    /// and then the signature, and saves through the verified temporary-file path.
    /// </summary>
    public async Task<PdfProcessingResult> MergeAndSecureAsync(MergeSecureRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.InputPaths.Count == 0)
            throw new InvalidOperationException(UiLanguage.Text("Ajoutez au moins un fichier PDF."));

        // Every path is validated before any file is opened, so a bad path in the list fails the
        // call before any work starts.
        string[] inputs = request.InputPaths.Select(ValidateInputPath).ToArray();
        string outputPath = ValidateOutputPath(request.OutputPath, inputs);

        // Opened documents are collected here so the finally block disposes each one that was
        // opened, even when a later file fails to open.
        var openedDocuments = new List<PdfDocument>(inputs.Length);
        try
        {
            foreach (string input in inputs)
                openedDocuments.Add(OpenForImport(input));

            using PdfDocument output = CreateOutputDocument("Fusion de documents PDF");
            for (int documentIndex = 0; documentIndex < openedDocuments.Count; documentIndex++)
            {
                PdfDocument source = openedDocuments[documentIndex];
                PdfPage? lastImportedPage = null;
                foreach (PdfPage page in source.Pages)
                    lastImportedPage = ImportPage(output, page);

                // Example with padding on and inputs of 3, 2 and 5 pages: 3 + blank + 2 + 5 gives
                // 11 pages, and the last document is never padded.
                bool hasFollowingDocument = documentIndex < openedDocuments.Count - 1;
                if (request.AddBlankAfterOddDocuments && hasFollowingDocument && source.PageCount % 2 != 0)
                    AddBlankPage(output, lastImportedPage);
            }

            if (output.PageCount == 0)
                throw new InvalidOperationException(UiLanguage.Text("Les fichiers PDF selectionnes sont vides."));

            // Protection is applied before signing. The owner password it returns is kept so that
            // the encrypted file can be reopened for the page-count check.
            string? validationPassword = ApplyProtection(output, request.Protection);
            using X509Certificate2? signingCertificate = ApplySignature(output, request.Signature);
            // Captured before the save, which runs the signing and encryption, so that the
            // expected count reflects the built document.
            int outputPageCount = output.PageCount;
            await SaveTransactionallyAsync(output, outputPath, outputPageCount, validationPassword)
                .ConfigureAwait(false);
            return new PdfProcessingResult(outputPath, outputPageCount);
        }
        finally
        {
            foreach (PdfDocument document in openedDocuments)
                document.Dispose();
        }
    }

    /// <summary>
    /// Every output starts empty with fixed metadata; only the title differs between the two merge
    /// modes.
    /// </summary>
    private static PdfDocument CreateOutputDocument(string title)
    {
        return new PdfDocument
        {
            Info =
            {
                Title = title,
                Creator = "VELRILOR PDF Studio"
            }
        };
    }

    /// <summary>
    /// Copies at most one page for a given interleave round and adds nothing once this source has
    /// no page for that round.
    /// </summary>
    private static void AddSelectedPage(
        PdfDocument output,
        PdfDocument source,
        int interleaveIndex,
        PdfSourceOptions options)
    {
        if (interleaveIndex >= source.PageCount)
            return;

        // With ReversePages, round 0 takes the last page; for a 4-page source the rounds map to 3,
        // 2, 1, 0.
        int sourceIndex = options.ReversePages
            ? source.PageCount - 1 - interleaveIndex
            : interleaveIndex;
        PdfPage page = ImportPage(output, source.Pages[sourceIndex]);
        if (options.Rotate180)
            page.Rotate = NormalizeRotation(page.Rotate + 180);
    }

    /// <summary>
    /// Maps any multiple of 90, including negative ones, into 0 to 359; for example -90 % 360 is
    /// -90, and adding 360 gives 270.
    /// </summary>
    private static int NormalizeRotation(int rotation)
    {
        int normalized = rotation % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// When the source page's /Rotate entry is an indirect reference to an integer, a direct
    /// integer of the same value is put in for the duration of the copy, so the imported page gets
    /// a plain rotation value. The finally block restores the original entry so the source page is
    /// left as it was.
    /// </summary>
    private static PdfPage ImportPage(PdfDocument output, PdfPage source)
    {
        PdfItem? originalRotation = source.Elements["/Rotate"];
        if (originalRotation is not PdfReference { Value: PdfIntegerObject inheritedRotation })
            return output.AddPage(source);

        source.Elements["/Rotate"] = new PdfInteger(inheritedRotation.Value);
        try
        {
            return output.AddPage(source);
        }
        finally
        {
            source.Elements["/Rotate"] = originalRotation;
        }
    }

    /// <summary>
    /// The blank page takes the size and rotation of the page before it, so the padding matches the
    /// preceding document; with no previous page it keeps the default page size.
    /// </summary>
    private static void AddBlankPage(PdfDocument output, PdfPage? previousPage)
    {
        PdfPage blank = output.AddPage();
        if (previousPage is null)
            return;

        blank.Width = previousPage.Width;
        blank.Height = previousPage.Height;
        blank.Rotate = previousPage.Rotate;
    }

    /// <summary>
    /// Returns null when protection is off; otherwise it returns the owner password that was
    /// actually set, which is used to reopen the saved file.
    /// </summary>
    private static string? ApplyProtection(PdfDocument document, PdfProtectionOptions options)
    {
        if (!options.Enabled)
            return null;

        string open = options.OpenPassword ?? string.Empty;
        string requestedOwner = options.OwnerPassword ?? string.Empty;
        if (string.IsNullOrEmpty(open) && string.IsNullOrEmpty(requestedOwner))
            throw new InvalidOperationException(UiLanguage.Text("Saisissez un mot de passe d'ouverture ou un mot de passe proprietaire."));

        // Restricting printing or modification needs an owner password supplied by the user; an
        // open password alone is rejected here.
        if ((!options.AllowPrinting || !options.AllowModifications)
            && string.IsNullOrEmpty(requestedOwner))
        {
            throw new InvalidOperationException(UiLanguage.Text("Un mot de passe proprietaire est requis pour limiter les permissions."));
        }

        // The check is only applied when an open password is set, so an empty open password with
        // an owner password is allowed.
        if (!string.IsNullOrEmpty(open) && open == requestedOwner)
            throw new InvalidOperationException(UiLanguage.Text("Les mots de passe d'ouverture et proprietaire doivent etre differents."));

        // When only an open password is given, a random 32-byte value encoded as Base64 becomes
        // the owner password; it goes only to the save check and is not returned to the caller.
        string owner = string.IsNullOrEmpty(requestedOwner)
            ? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            : requestedOwner;
        // An empty user password lets the file open without a prompt while the permission flags
        // below still apply.
        document.SecuritySettings.UserPassword = open;
        document.SecuritySettings.OwnerPassword = owner;
        document.SecuritySettings.PermitPrint = options.AllowPrinting;
        document.SecuritySettings.PermitFullQualityPrint = options.AllowPrinting;
        document.SecuritySettings.PermitModifyDocument = options.AllowModifications;
        document.SecuritySettings.PermitAnnotations = options.AllowModifications;
        document.SecuritySettings.PermitFormsFill = options.AllowModifications;
        document.SecuritySettings.PermitAssembleDocument = options.AllowModifications;
        // Content extraction, annotations, form filling and page assembly all follow the single
        // AllowModifications flag.
        document.SecuritySettings.PermitExtractContent = options.AllowModifications;

        // Aes256 selects the V5 handler; any other strength uses V4 with AES. Both also encrypt
        // the metadata.
        if (options.EncryptionStrength == PdfEncryptionStrength.Aes256)
            document.SecurityHandler.SetEncryptionToV5(encryptMetadata: true);
        else
            document.SecurityHandler.SetEncryptionToV4UsingAES(encryptMetadata: true);

        return owner;
    }

    /// <summary>
    /// Returns the loaded certificate for the caller to dispose after saving; any failure after
    /// loading disposes it here and rethrows.
    /// </summary>
    private static X509Certificate2? ApplySignature(PdfDocument document, PdfSignatureOptions options)
    {
        if (!options.Enabled)
            return null;

        if (string.IsNullOrWhiteSpace(options.CertificatePath) || !File.Exists(options.CertificatePath))
            throw new InvalidOperationException(UiLanguage.Text("Selectionnez un certificat PFX existant."));

        X509Certificate2 certificate;
        try
        {
            // EphemeralKeySet keeps the private key in memory instead of writing it to a key
            // store.
            certificate = X509CertificateLoader.LoadPkcs12FromFile(
                options.CertificatePath,
                options.CertificatePassword,
                X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // A wrong password and a malformed file both end up as this one message, with the
            // original exception kept as the inner one.
            throw new InvalidOperationException(UiLanguage.Text("Le certificat PFX ou son mot de passe n'est pas valide."), exception);
        }

        try
        {
            if (!certificate.HasPrivateKey)
                throw new InvalidOperationException(UiLanguage.Text("Le certificat PFX ne contient pas de cle privee."));

            // NotBefore and NotAfter are local times on X509Certificate2, so the comparison uses
            // local now.
            DateTime now = DateTime.Now;
            if (now < certificate.NotBefore || now > certificate.NotAfter)
                throw new InvalidOperationException(UiLanguage.Text("Le certificat PFX n'est pas actuellement valide."));

            // Parsed inside the try block so that an invalid timestamp URL still disposes the
            // certificate.
            Uri? timestampServer = ParseTimestampUri(options.TimestampServer);
            string signerName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            var signatureOptions = new DigitalSignatureOptions
            {
                AppName = "VELRILOR PDF Studio",
                ContactInfo = signerName,
                Reason = string.IsNullOrWhiteSpace(options.Reason)
                    ? UiLanguage.Text("Validation du document")
                    : options.Reason.Trim(),
                Location = options.Location?.Trim() ?? string.Empty,
                PageIndex = 0,
                Rectangle = options.Visible ? new XRect(24, 24, 260, 58) : default,
                AppearanceHandler = options.Visible ? new PdfSignatureAppearance(signerName) : null
            };

            DigitalSignatureHandler.ForDocument(
                document,
                new PdfSharpDefaultSigner(
                    certificate,
                    PdfMessageDigestType.SHA256,
                    timestampServer),
                signatureOptions);
            return certificate;
        }
        catch
        {
            certificate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A blank value means no timestamp server; anything else must be an absolute HTTP or HTTPS URL
    /// once trimmed.
    /// </summary>
    private static Uri? ParseTimestampUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(UiLanguage.Text("Le serveur d'horodatage doit etre une URL HTTP ou HTTPS valide."));
        }

        return uri;
    }

    /// <summary>
    /// The temporary file sits in the destination folder under a dot-prefixed name with a GUID, for
    /// example ".report.&lt;guid&gt;.tmp.pdf", so that replacing the destination stays within one
    /// folder. The finally block removes the temporary file whenever it is still there.
    /// </summary>
    private static async Task SaveTransactionallyAsync(
        PdfDocument document,
        string outputPath,
        int expectedPageCount,
        string? validationPassword = null)
    {
        string outputDirectory = Path.GetDirectoryName(outputPath)
            ?? throw new InvalidOperationException(UiLanguage.Text("Le dossier de destination est invalide."));
        string temporaryPath = Path.Combine(
            outputDirectory,
            $".{Path.GetFileNameWithoutExtension(outputPath)}.{Guid.NewGuid():N}.tmp.pdf");

        try
        {
            await document.SaveAsync(temporaryPath).ConfigureAwait(false);
            // The destination is only touched after the written file has reopened with the
            // expected page count.
            ValidateWrittenPdf(temporaryPath, expectedPageCount, validationPassword);
            ReplaceDestination(temporaryPath, outputPath);
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Exceptions from reopening the file propagate unchanged; only a page-count mismatch raises
    /// InvalidDataException here.
    /// </summary>
    private static void ValidateWrittenPdf(
        string path,
        int expectedPageCount,
        string? password)
    {
        using PdfDocument written = string.IsNullOrEmpty(password)
            ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);

        if (written.PageCount != expectedPageCount)
        {
            throw new InvalidDataException(
                UiLanguage.Format("InvalidPageCount", written.PageCount, expectedPageCount));
        }
    }

    /// <summary>
    /// A new destination is simply moved into place. An existing one is swapped out through a
    /// backup file named with a GUID, and that backup is deleted once the swap succeeds.
    /// </summary>
    private static void ReplaceDestination(string temporaryPath, string outputPath)
    {
        if (!File.Exists(outputPath))
        {
            File.Move(temporaryPath, outputPath);
            return;
        }

        string? outputDirectory = Path.GetDirectoryName(outputPath);
        string backupPath = Path.Combine(
            outputDirectory!,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.backup");
        try
        {
            File.Replace(temporaryPath, outputPath, backupPath, ignoreMetadataErrors: true);
            TryDelete(backupPath);
        }
        catch (PlatformNotSupportedException)
        {
            // Used when File.Replace is not supported on the platform or fails with an I/O error.
            ReplaceUsingMoves(temporaryPath, outputPath, backupPath);
        }
        catch (IOException)
        {
            ReplaceUsingMoves(temporaryPath, outputPath, backupPath);
        }
    }

    /// <summary>
    /// Moves the existing output aside, then moves the new file in. If that second move fails and
    /// the output is missing, the backup is moved back before the exception is rethrown.
    /// </summary>
    private static void ReplaceUsingMoves(string temporaryPath, string outputPath, string backupPath)
    {
        // Clears any file already at the backup name so that the first move can succeed.
        if (File.Exists(backupPath))
            File.Delete(backupPath);

        File.Move(outputPath, backupPath);
        try
        {
            File.Move(temporaryPath, outputPath);
            TryDelete(backupPath);
        }
        catch
        {
            if (!File.Exists(outputPath) && File.Exists(backupPath))
                File.Move(backupPath, outputPath);
            throw;
        }
    }

    /// <summary>
    /// Only PdfReaderException is turned into a message naming the file; other errors, such as I/O
    /// failures, pass through unchanged.
    /// </summary>
    private static PdfDocument OpenForImport(string path)
    {
        try
        {
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }
        catch (PdfReaderException exception)
        {
            throw new InvalidDataException(
                UiLanguage.Format("CannotReadPdf", Path.GetFileName(path)),
                exception);
        }
    }

    /// <summary>
    /// Returns the full path, so the later comparison with the output path works on normalized
    /// paths; the extension check ignores case.
    /// </summary>
    private static string ValidateInputPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException(UiLanguage.Text("Selectionnez un fichier PDF."));

        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException(UiLanguage.Text("Le fichier PDF est introuvable."), fullPath);

        if (!string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiLanguage.Text("Seuls les fichiers PDF sont acceptes."));

        return fullPath;
    }

    private static string ValidateOutputPath(string path, IReadOnlyCollection<string> inputs)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException(UiLanguage.Text("Selectionnez le fichier PDF de destination."));

        string output = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiLanguage.Text("La destination doit avoir l'extension .pdf."));

        // Full paths are compared case-insensitively, so "C:\Docs\A.PDF" counts as the same file
        // as "c:\docs\a.pdf".
        if (inputs.Any(input => string.Equals(output, input, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(UiLanguage.Text("Le fichier de sortie ne peut pas remplacer un PDF source."));

        string outputDirectory = Path.GetDirectoryName(output)
            ?? throw new InvalidOperationException(UiLanguage.Text("Le dossier de destination est invalide."));
        if (!Directory.Exists(outputDirectory))
            throw new DirectoryNotFoundException(UiLanguage.Text("Le dossier de destination n'existe pas."));

        return output;
    }

    /// <summary>
    /// Swallows every error because it is used only for cleanup, and a leftover temporary or backup
    /// file must not hide the result or the original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Draws the visible signature stamp: a tinted box with a border, a check mark badge, a title and
/// the signer's name.
/// </summary>
internal sealed class PdfSignatureAppearance : IAnnotationAppearanceHandler
{
    private string signerName;

    public PdfSignatureAppearance(string signerName)
    {
        this.signerName = signerName;
    }

    /// <summary>
    /// Coordinates are relative to the annotation box, and the fixed offsets are laid out for the
    /// 260 by 58 rectangle that ApplySignature uses.
    /// </summary>
    public void DrawAppearance(XGraphics graphics, XRect rectangle)
    {
        var accentPen = new XPen(XColor.FromArgb(0xE7, 0x43, 0x5A), 1.2);
        var background = new XSolidBrush(XColor.FromArgb(0xFA, 0xF7, 0xF8));
        var accentBrush = new XSolidBrush(XColor.FromArgb(0xE7, 0x43, 0x5A));
        var textBrush = new XSolidBrush(XColor.FromArgb(0x17, 0x20, 0x33));

        graphics.DrawRectangle(background, 0, 0, rectangle.Width, rectangle.Height);
        // The border is inset by half the 1.2 pen width so the stroke stays inside the box.
        graphics.DrawRectangle(accentPen, 0.6, 0.6, rectangle.Width - 1.2, rectangle.Height - 1.2);
        graphics.DrawEllipse(accentBrush, 10, 11, 28, 28);

        var checkPen = new XPen(XColors.White, 2.4) { LineCap = XLineCap.Round };
        // The two strokes form a check mark centred in the 28-point badge drawn at 10,11.
        graphics.DrawLine(checkPen, 17, 25, 23, 31);
        graphics.DrawLine(checkPen, 23, 31, 33, 19);

        var titleFont = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold);
        var detailFont = new XFont("Segoe UI", 7, XFontStyleEx.Regular);
        graphics.DrawString(UiLanguage.Text("SIGNATURE NUMERIQUE"), titleFont, accentBrush,
            new XPoint(48, 19));

        var textFormatter = new PdfSharp.Drawing.Layout.XTextFormatter(graphics);
        // For a 260 by 58 box, the name wraps inside a 204 by 30 area starting at 48,24; the
        // minimums of 20 and 10 keep the area positive in smaller boxes.
        textFormatter.DrawString(
            signerName,
            detailFont,
            textBrush,
            new XRect(48, 24, Math.Max(20, rectangle.Width - 56), Math.Max(10, rectangle.Height - 28)),
            XStringFormats.TopLeft);
    }
}
