using System.Windows;
using System.Windows.Media;

namespace UnZipTool.App.Controls;

/// <summary>
/// 拖放区的虚线圆角边框：沿自身边界画一圈虚线，拖入时由 MainWindow 换成强调色。
/// </summary>
public sealed class DashedRoundedRectangle : FrameworkElement
{
    private const double StrokeThickness = 1.5;
    private const double CornerRadius = 8;

    /// <summary>
    /// AffectsRender makes a new brush redraw the outline at once, which the drag highlight relies
    /// on.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(DashedRoundedRectangle),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public DashedRoundedRectangle()
    {
        // 默认描边取 App 注入的 DragDashBrush。
        SetResourceReference(StrokeProperty, "DragDashBrush");
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var pen = new Pen(Stroke, StrokeThickness) { DashStyle = new DashStyle([4, 3], 0) };
        // The outline is inset by half the pen width so the whole stroke stays inside the bounds.
        var inset = StrokeThickness / 2;
        var bounds = new Rect(
            inset,
            inset,
            Math.Max(0, ActualWidth - StrokeThickness),
            Math.Max(0, ActualHeight - StrokeThickness));
        drawingContext.DrawRoundedRectangle(null, pen, bounds, CornerRadius, CornerRadius);
    }
}
