using System;

namespace UnZipTool.Core.Models;

/// <summary>
/// 单选按钮组里「枚举值 ↔ 文案」的一项。
/// </summary>
/// <param name="Value">选项绑定的枚举值本身。</param>
/// <param name="DisplayName">直接显示在按钮上的主文案，应自带格式说明（如扩展名）。</param>
/// <param name="Hint">
/// 顺带说明「会丢什么 / 有什么讲究」的正文，面向不懂文件格式的用户。
/// </param>
/// <remarks>
/// <see cref="ToString"/> 返回 <see cref="DisplayName"/>，绑定时可直接显示。
/// </remarks>
public sealed record EnumOption<T>(T Value, string DisplayName, string Hint = "")
    where T : struct, Enum
{
    /// <summary>
    /// Overridden so a plain ItemsControl or ComboBox shows the label without a DisplayMemberPath
    /// or template.
    /// </summary>
    public override string ToString() => DisplayName;
}
