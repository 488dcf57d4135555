/*
 * Reads the JSON string catalog embedded in the assembly that defines UiLanguage. It requires
 * every key to carry exactly the language codes in UiLanguage.Codes, and every translation to use
 * the same numbered placeholders as its English text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Crm.MobilePdfTool.Tests;

public sealed class CatalogTests
{
    [Fact]
    public void EveryEntryHasTheFourLanguagesWithTheEnglishPlaceholders()
    {
        using Stream stream = typeof(UiLanguage).Assembly.GetManifestResourceStream("PdfStudio.Strings.json")!;
        var catalog = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        // Placeholders are sorted, so a translation may reorder them: "{1} de {0}" and "{0} of
        // {1}" both give "{0},{1}". Duplicates are kept, so repeating a placeholder counts as a
        // mismatch.
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(match => match.Value).Order());

        foreach (var (key, texts) in catalog)
        {
            Assert.True(UiLanguage.Codes.Order().SequenceEqual(texts.Keys.Order()), key);
            foreach (string code in UiLanguage.Codes)
                Assert.True(Placeholders(texts["en"]) == Placeholders(texts[code]), $"{key} ({code})");
        }
    }
}
