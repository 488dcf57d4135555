/*
 * Drives PdfProcessingService on tiny PDFs built in a temporary folder. Every page is 500 points
 * high and its width identifies it, so reading widths and rotations back shows output order and
 * orientation. Covers recto-verso interleaving, merging with blank separators, encryption and
 * password rules, signing, input rejection and the embedded third-party notices. Expected messages
 * go through UiLanguage, so they match in any UI language.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Crm.MobilePdfTool.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Crm.MobilePdfTool.Tests;

public sealed class PdfJobTests : IDisposable
{
    /// <summary>
    /// Baseline options with protection and signing switched off; tests override one of them at a
    /// time.
    /// </summary>
    private static readonly PdfProtectionOptions NoProtection = new(false, "", "", true, true, PdfEncryptionStrength.Aes256);
    private static readonly PdfSignatureOptions NoSignature = new(false, "", "", "", "", "", false);
    private readonly string _folder = Directory.CreateTempSubdirectory("pdf-studio-").FullName;
    private readonly PdfProcessingService _service = new();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Builds a PDF with one page per width given in points, saved in _folder under name.
    /// </summary>
    private string Pdf(string name, params int[] pageWidths)
    {
        using var document = new PdfDocument();
        foreach (int width in pageWidths)
        {
            PdfPage page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(500);
        }
        string path = Path.Combine(_folder, name);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// Opens the PDF in import mode, using the password when one is given. It returns each page's
    /// width truncated to whole points, together with its Rotate value.
    /// </summary>
    private static (int Width, int Rotate)[] Pages(string path, string? password = null)
    {
        using PdfDocument document = password is null
            ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfPage>().Select(page => ((int)page.Width.Point, page.Rotate)).ToArray();
    }

    /// <summary>
    /// Merges a single one-page document (width 101) into out.pdf without blank pages; only
    /// protection or signature vary.
    /// </summary>
    private Task<PdfProcessingResult> Merge(PdfProtectionOptions? protection = null, PdfSignatureOptions? signature = null) =>
        _service.MergeAndSecureAsync(new MergeSecureRequest([Pdf("a.pdf", 101)], Path.Combine(_folder, "out.pdf"), false, protection ?? NoProtection, signature ?? NoSignature));

    [Fact]
    public async Task RectoVersoInterleavesWithReversedAndRotatedVerso()
    {
        // The verso's two true flags produce the reversed, 180-degree-rotated order checked below.
        var request = new RectoVersoRequest(
            new PdfSourceOptions(Pdf("recto.pdf", 101, 102, 103), false, false),
            new PdfSourceOptions(Pdf("verso.pdf", 201, 202, 203), true, true),
            Path.Combine(_folder, "out.pdf"));

        PdfProcessingResult result = await _service.MergeRectoVersoAsync(request);

        Assert.Equal(6, result.PageCount);
        // Recto pages 101, 102, 103 keep their order; verso 201, 202, 203 come back as 203, 202,
        // 201, each rotated 180 and placed after a recto page.
        Assert.Equal([(101, 0), (203, 180), (102, 0), (202, 180), (103, 0), (201, 180)], Pages(result.OutputPath));
    }

    [Fact]
    public async Task MergeKeepsOrderAndAddsBlankPagesOnlyBetweenDocuments()
    {
        var inputs = new[] { Pdf("a.pdf", 101), Pdf("b.pdf", 201, 202), Pdf("c.pdf", 301) };
        var request = new MergeSecureRequest(inputs, Path.Combine(_folder, "out.pdf"), true, NoProtection, NoSignature);

        PdfProcessingResult result = await _service.MergeAndSecureAsync(request);

        // One blank of width 101 follows a's single page. None follows b's two pages or the last
        // document c, giving five pages from four source pages.
        Assert.Equal([101, 101, 201, 202, 301], Pages(result.OutputPath).Select(page => page.Width));
    }

    [Theory]
    [InlineData(PdfEncryptionStrength.Aes256)]
    [InlineData(PdfEncryptionStrength.Aes128)]
    public async Task ProtectedOutputOpensOnlyWithThePassword(PdfEncryptionStrength strength)
    {
        PdfProcessingResult result = await Merge(new PdfProtectionOptions(true, "open", "owner", false, false, strength));

        // The raw file is searched as Latin-1 text. /CFM/AESV3 is PDF's AES-256 crypt filter
        // method and /CFM/AESV2 the AES-128 one.
        Assert.Contains(strength == PdfEncryptionStrength.Aes256 ? "/CFM/AESV3" : "/CFM/AESV2", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(result.OutputPath)));
        // Without the open password the file must not load at all.
        Assert.ThrowsAny<Exception>(() => Pages(result.OutputPath));
        Assert.Equal([(101, 0)], Pages(result.OutputPath, "open"));
    }

    [Theory]
    [InlineData("", "", true, "Saisissez un mot de passe d'ouverture ou un mot de passe proprietaire.")]
    [InlineData("open", "", false, "Un mot de passe proprietaire est requis pour limiter les permissions.")]
    [InlineData("same", "same", true, "Les mots de passe d'ouverture et proprietaire doivent etre differents.")]
    public async Task PasswordRulesAreEnforced(string open, string owner, bool allowAll, string message)
    {
        // The cases are protection on with both passwords empty, restricted permissions with no
        // owner password, and identical open and owner passwords.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => Merge(new PdfProtectionOptions(true, open, owner, allowAll, allowAll, PdfEncryptionStrength.Aes256)));
        Assert.Equal(UiLanguage.Text(message), exception.Message);
        // Validation must fail before anything is written to the output path.
        Assert.False(File.Exists(Path.Combine(_folder, "out.pdf")));
    }

    /// <summary>
    /// Creates a self-signed RSA-2048 certificate valid from yesterday to thirty days ahead. It is
    /// exported as a PFX protected by "secret".
    /// </summary>
    private string Certificate()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        string path = Path.Combine(_folder, "signer.pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "secret"));
        return path;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SignatureIsWritten(bool visible)
    {
        PdfProcessingResult result = await Merge(signature: new PdfSignatureOptions(true, Certificate(), "secret", "", "Paris", "", visible));

        string text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(result.OutputPath));
        // /ByteRange and the adbe.pkcs7.detached subfilter are the entries of a PDF detached CMS
        // signature.
        Assert.Contains("/ByteRange", text);
        Assert.Contains("/SubFilter/adbe.pkcs7.detached", text);
        // A visible signature gets a 260 by 58 point field 24 points from the lower-left corner
        // with an appearance stream; an invisible one must have no such rectangle.
        Assert.Equal(visible, text.Contains("/Rect[24 24 284 82]/AP"));
    }

    [Theory]
    [InlineData("wrong", "", "Le certificat PFX ou son mot de passe n'est pas valide.")]
    [InlineData("secret", "ftp://timestamp.example", "Le serveur d'horodatage doit etre une URL HTTP ou HTTPS valide.")]
    public async Task SignatureInputsAreRefused(string password, string timestampServer, string message)
    {
        // A wrong PFX password and a non-HTTP timestamp URL must both be refused with their own
        // messages.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => Merge(signature: new PdfSignatureOptions(true, Certificate(), password, "", "", timestampServer, false)));
        Assert.Equal(UiLanguage.Text(message), exception.Message);
    }

    [Fact]
    public void InputsThatAreNotReadablePdfsAreRefused()
    {
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "text");
        using (var locked = new PdfDocument())
        {
            locked.AddPage();
            locked.SecuritySettings.UserPassword = "open";
            locked.Save(Path.Combine(_folder, "locked.pdf"));
        }

        // A text file, a missing path and a password-locked PDF each give a different exception
        // type or message. The locked file's message names the file through the CannotReadPdf
        // format.
        Assert.Equal(UiLanguage.Text("Seuls les fichiers PDF sont acceptes."), Assert.Throws<InvalidDataException>(() => _service.GetPageCount(Path.Combine(_folder, "notes.txt"))).Message);
        Assert.Equal(UiLanguage.Text("Le fichier PDF est introuvable."), Assert.Throws<FileNotFoundException>(() => _service.GetPageCount(Path.Combine(_folder, "missing.pdf"))).Message);
        Assert.Equal(UiLanguage.Format("CannotReadPdf", "locked.pdf"), Assert.Throws<InvalidDataException>(() => _service.GetPageCount(Path.Combine(_folder, "locked.pdf"))).Message);
    }

    [Fact]
    public void ThirdPartyNoticesAreEmbedded()
    {
        using Stream? stream = typeof(PdfProcessingService).Assembly.GetManifestResourceStream("Crm.MobilePdfTool.THIRD-PARTY-NOTICES.md");
        // The notices file must be embedded under this resource name in the service assembly and
        // mention PDFsharp.
        Assert.NotNull(stream);
        Assert.Contains("PDFsharp", new StreamReader(stream).ReadToEnd());
    }
}
