/*
 * Turns a conversion request into a call on one engine from the registry, and reports which engine
 * ran and how long it took. The status members read the registry on each access, so engines added
 * later through Registry show up without rebuilding this object. ConvertAsync asks SelectFor for
 * an engine. When none fits, it throws ArchiveServiceException with a message that depends on
 * whether any engine exists at all and on what kind of document the source is.
 */
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>
/// <see cref="IDocumentConverter"/> 的主实现。
/// 持有一份按优先级排好的引擎注册表，每次转换用第一个"吃得下"的那个。
/// </summary>
public sealed class DocumentConverter : IDocumentConverter
{
    /// <summary>引擎注册表。暴露出来只是为了让应用层能在运行时追加自研引擎。</summary>
    private readonly ConverterEngineRegistry _registry;

    public DocumentConverter()
        : this(new ConverterEngineRegistry())
    {
    }

    public DocumentConverter(ConverterEngineRegistry registry)
    {
        // A null registry is rejected here, so every member below can read _registry without
        // further checks.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public ConverterEngineRegistry Registry => _registry;

    // ---------------------------------------------------------------
    // 状态
    // ---------------------------------------------------------------

    public ConverterEngine ActiveEngine =>
        _registry.AvailableEngines.FirstOrDefault()?.Kind ?? ConverterEngine.None;

    /// <summary>
    /// Builds a new list on each read, in the registry's AvailableEngines order.
    /// </summary>
    public IReadOnlyList<ConverterEngine> AvailableEngineKinds =>
        _registry.AvailableEngines.Select(e => e.Kind).ToList();

    public bool IsAvailable => _registry.HasAnyEngine;

    /// <summary>
    /// 一个引擎都没有时要告诉用户的话——要列出"补哪个引擎"，而不只是报错。
    /// </summary>
    public string UnavailableReason
    {
        get
        {
            // With at least one engine present there is nothing to explain, so the reason is an
            // empty string rather than null.
            if (_registry.HasAnyEngine)
            {
                return string.Empty;
            }

            var lines = new List<string> { "未检测到可用的文档转换引擎。请任装其一：" };
            // Adds one bullet per registered engine, each carrying that engine's own install
            // advice; the lines are joined with \n.
            lines.AddRange(_registry.AllEngines.Select(e => "· " + e.UnavailableReason));
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// 一句话能力摘要，适合状态栏。例：「LibreOffice」「内置引擎、LibreOffice」。
    /// </summary>
    public string CapabilitySummary
    {
        get
        {
            var engines = _registry.AvailableEngines;
            if (engines.Count == 0)
            {
                return "当前不可用";
            }

            return string.Join("、", engines.Select(e => ConvertResult.EngineName(e.Kind)));
        }
    }

    // ---------------------------------------------------------------
    // 转换
    // ---------------------------------------------------------------

    public IConverterEngine? TrySelectEngine(string sourcePath)
    {
        return _registry.SelectFor(sourcePath);
    }

    public async Task<ConvertResult> ConvertAsync(ConvertOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var engine = _registry.SelectFor(options.SourcePath);
        if (engine is null)
        {
            // 没有可用引擎：如实报出来，并带上能用的替代方案。
            if (!_registry.HasAnyEngine)
            {
                // With no engine at all, the message is the full install list built by
                // UnavailableReason rather than a per-format message.
                throw new ArchiveServiceException(UnavailableReason);
            }

            var kind = DocumentKinds.Detect(options.SourcePath);
            var ext = Path.GetExtension(options.SourcePath);
            // For example, a .pdf source gets the no-conversion-needed message and an unrecognized
            // extension gets the unknown-type one. Anything else names the current engines through
            // CapabilitySummary.
            var message = kind switch
            {
                DocumentKind.Pdf => "这已经是 PDF 了，无需转换。",
                DocumentKind.Unknown => $"无法识别「{ext}」是什么类型的文档，暂不支持转换。",
                _ => $"当前可用的引擎（{CapabilitySummary}）不支持转换{DocumentKinds.DisplayName(kind)}（{ext}）。"
                     + "装一个 LibreOffice 可以覆盖更多格式。",
            };
            throw new ArchiveServiceException(message);
        }

        // Timing starts after selection, so the duration covers only the engine's own work.
        // Exceptions from the engine pass through unwrapped and no result is built.
        var started = DateTime.UtcNow;
        await engine.ConvertAsync(options, cancellationToken).ConfigureAwait(false);
        return new ConvertResult(options.DestinationPath, engine.Kind, DateTime.UtcNow - started);
    }
}
