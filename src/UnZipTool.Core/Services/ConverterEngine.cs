/*
 * Names the kinds of document conversion engine and defines what each engine exposes: whether it
 * is installed, why it is not, and the conversion itself.
 */
namespace UnZipTool.Core.Services;

/// <summary>文档转换引擎的种类；None 排第一，default 即「没有引擎」。</summary>
public enum ConverterEngine
{
    None,
    Native,
    LibreOffice,
    MicrosoftOffice,
}

/// <summary>一个文档转换引擎：本机装没装、装不上时怎么跟用户说，以及转换本身。</summary>
public interface IConverterEngine
{
    ConverterEngine Kind { get; }

    bool IsAvailable { get; }

    /// <summary>不可用时给用户的安装提示。</summary>
    string? UnavailableReason { get; }

    /// <summary>把源文件转成目标路径扩展名所指的格式。</summary>
    Task ConvertAsync(ConvertOptions options, CancellationToken cancellationToken);
}
