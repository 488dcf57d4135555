/*
 * Tracks the UI language, which is read from a settings file at startup with English as the
 * fallback. Text is translated through an embedded JSON catalog keyed first by text and then by
 * language code. Select saves a new code, refreshes the WPF resources and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace Crm.MobilePdfTool;

public static class UiLanguage {
    public static event Action? Changed;
    public static readonly string[] Codes = ["en", "fr", "es", "pt"];
    public static string Current { get; private set; } = ReadPreference();
    /// <summary>
    /// When CRM_PDF_SETTINGS_ROOT is set, it replaces the local application data folder.
    /// </summary>
    private static string PreferencePath => Path.Combine(Environment.GetEnvironmentVariable("CRM_PDF_SETTINGS_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRILOR", "PdfStudio"), "language.json");
    private static readonly Dictionary<string, Dictionary<string, string>> Catalog = LoadCatalog();
    private static Dictionary<string, Dictionary<string, string>> LoadCatalog() {
        using var stream = typeof(UiLanguage).Assembly.GetManifestResourceStream("PdfStudio.Strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }
    private static string ReadPreference() {
        try {
            var value = JsonSerializer.Deserialize<string>(File.ReadAllText(PreferencePath));
            // A null or unlisted code yields "en", just as a missing or corrupt file does.
            return Codes.Contains(value) ? value! : "en";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return "en"; }
    }
    /// <summary>
    /// Unknown keys come back unchanged, and known keys must carry an entry for every code in
    /// Codes.
    /// </summary>
    public static string Text(string key) => Catalog.TryGetValue(key, out var values) ? values[Current] : key;
    public static string Format(string key, params object[] args) => string.Format(System.Globalization.CultureInfo.GetCultureInfo(Current), Text(key), args);
    /// <summary>
    /// Cutting the SHA-256 hex to 16 characters gives each key a fixed 18-character resource name.
    /// </summary>
    public static string ResourceKey(string key) => "L_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..16];
    public static void ApplyResources() {
        if (Application.Current == null) return;
        foreach (var key in Catalog.Keys) Application.Current.Resources[ResourceKey(key)] = Text(key);
    }
    public static void Select(string code) {
        if (!Codes.Contains(code)) throw new ArgumentException("Unsupported language.", nameof(code));
        var path = PreferencePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temp file and then moving it over the target replaces the preference
        // as a whole, and the finally block removes the temp file if the move failed.
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(partial, JsonSerializer.Serialize(code));
            File.Move(partial, path, true);
        } finally { if (File.Exists(partial)) File.Delete(partial); }
        Current = code;
        ApplyResources();
        Changed?.Invoke();
    }
}
