/*
 * Describes a recto/verso job: two source PDFs, each optionally page-reversed or rotated 180
 * degrees, and one output path.
 */
namespace Crm.MobilePdfTool.Services;

public sealed record PdfSourceOptions(string Path, bool ReversePages, bool Rotate180);
public sealed record RectoVersoRequest(PdfSourceOptions Recto, PdfSourceOptions Verso, string OutputPath);
