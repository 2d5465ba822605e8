/*
 * Holds the converter engines and picks one for a source document; by default LibreOffice is
 * listed before Microsoft Office, and list order decides ties.
 */
using System.IO;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

public sealed class ConverterEngineRegistry
{
    private readonly IReadOnlyList<IConverterEngine> _engines;

    public ConverterEngineRegistry()
        : this(new IConverterEngine[] { new LibreOfficeConverterEngine(), new MicrosoftOfficeConverterEngine() })
    {
    }

    public ConverterEngineRegistry(IReadOnlyList<IConverterEngine> engines)
    {
        _engines = engines ?? throw new ArgumentNullException(nameof(engines));
    }

    /// <summary>
    /// Re-queries IsAvailable and builds a new list on every access.
    /// </summary>
    public IReadOnlyList<IConverterEngine> AvailableEngines =>
        _engines.Where(engine => engine.IsAvailable).ToList();

    public IReadOnlyList<IConverterEngine> AllEngines => _engines;

    public bool HasAnyEngine => _engines.Any(engine => engine.IsAvailable);

    /// <summary>
    /// Returns null for unknown or PDF sources, and when no available engine can convert the file.
    /// For .doc, .docx, .xls, .xlsx, .ppt and .pptx, the Microsoft Office engine wins if it
    /// qualifies. Otherwise the first qualifying engine in list order is used.
    /// </summary>
    public IConverterEngine? SelectFor(string sourcePath)
    {
        var kind = DocumentKinds.Detect(sourcePath);
        if (kind == DocumentKind.Unknown || kind == DocumentKind.Pdf)
        {
            return null;
        }

        var candidates = _engines
            .Where(engine => engine.IsAvailable && DocumentKinds.CanConvert(engine.Kind, sourcePath))
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (IsMicrosoftFormat(sourcePath))
        {
            var office = candidates.FirstOrDefault(engine => engine.Kind == ConverterEngine.MicrosoftOffice);
            if (office is not null)
            {
                return office;
            }
        }

        return candidates[0];
    }

    private static bool IsMicrosoftFormat(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx";
    }
}
