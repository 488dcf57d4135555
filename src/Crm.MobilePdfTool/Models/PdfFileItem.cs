/*
 * Holds one PDF's path, its file name taken from that path, its page count, and a localized
 * page-count label.
 */
namespace Crm.MobilePdfTool.Models;

public sealed class PdfFileItem(string path, int pageCount)
{
    public string Path { get; } = path;
    public string Name { get; } = System.IO.Path.GetFileName(path);
    public int PageCount { get; } = pageCount;
    public string Details => UiLanguage.Format("PageCountDetails", PageCount);
}
