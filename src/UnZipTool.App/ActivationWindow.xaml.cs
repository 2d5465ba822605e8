/*
 * Implements the license dialog, where the user copies the machine id, drafts a purchase email for
 * a chosen plan, and loads license text from a paste or a file, then activates or deactivates it
 * through the supplied LicenseStore. Everything the XAML shows comes from dependency properties on
 * the window. The message bar is driven only through ShowMessage, and the issuer contact block
 * only through RefreshIssuerContact, which runs in the constructor and again after a successful
 * activation. The LicenseActivated and LicenseDeactivated flags record the outcome so the caller
 * can read them after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UnZipTool.Core.Licensing;

namespace UnZipTool.App;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Frozen brushes are read-only, so these static instances can be shared by every window. They
    /// must stay above the DependencyProperty fields because static initializers run in textual
    /// order, and the Info pair serves as the registered default for the message brushes.
    /// </summary>
    private static readonly Brush SuccessBackground = Freeze("#ECFDF3");
    private static readonly Brush SuccessForeground = Freeze("#067647");
    private static readonly Brush FailureBackground = Freeze("#FEF3F2");
    private static readonly Brush FailureForeground = Freeze("#B42318");
    private static readonly Brush InfoBackground = Freeze("#EEF1FE");
    private static readonly Brush InfoForeground = Freeze("#3B5BDB");

    /// <summary>
    /// Starts false, so the message bar stays hidden until the first ShowMessage call; code in this
    /// class never sets it back to false.
    /// </summary>
    public static readonly DependencyProperty HasMessageProperty =
        DependencyProperty.Register(nameof(HasMessage), typeof(bool), typeof(ActivationWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ActivationWindow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageGlyphProperty =
        DependencyProperty.Register(nameof(MessageGlyph), typeof(string), typeof(ActivationWindow), new PropertyMetadata(InfoGlyph));

    public static readonly DependencyProperty MessageBackgroundProperty =
        DependencyProperty.Register(nameof(MessageBackground), typeof(Brush), typeof(ActivationWindow), new PropertyMetadata(InfoBackground));

    public static readonly DependencyProperty MessageForegroundProperty =
        DependencyProperty.Register(nameof(MessageForeground), typeof(Brush), typeof(ActivationWindow), new PropertyMetadata(InfoForeground));

    public static readonly DependencyProperty HasIssuerContactProperty =
        DependencyProperty.Register(nameof(HasIssuerContact), typeof(bool), typeof(ActivationWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IssuerTitleProperty =
        DependencyProperty.Register(nameof(IssuerTitle), typeof(string), typeof(ActivationWindow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IssuerContactProperty =
        DependencyProperty.Register(nameof(IssuerContact), typeof(string), typeof(ActivationWindow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FreeTierSummaryProperty =
        DependencyProperty.Register(nameof(FreeTierSummary), typeof(string), typeof(ActivationWindow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Supplies Current, Activate and Deactivate for every action in the window.
    /// </summary>
    private readonly LicenseStore _license;

    // 提示条图标（Segoe MDL2 字体图标的码点）。
    private const string InfoGlyph = "\uE946";   // ℹ

    public ActivationWindow(LicenseStore license)
    {
        // Named elements such as PlanList and LicenseBox exist only after InitializeComponent, so
        // this call must come first.
        InitializeComponent();
        _license = license;
        // An anonymous object is enough here because the binding only reads MachineId once.
        DataContext = new { MachineId = LicenseStore.MachineId };
        PlanList.ItemsSource = LicensePlanCatalog.All;

        var policy = license.Policy;
        // The conditional operator binds looser than +, so the closing sentence is appended only
        // on the limited branch; with limits of 200 and 20, the text states both counts and then
        // the activation note.
        FreeTierSummary = policy.IsUnlimited
            ? "本机已激活，四个模式均不限量。"
            : $"免费版单次限额：解压/压缩 {policy.MaxExtractFiles} 个文件，" +
              $"文档转换 {policy.MaxDocumentConvertFiles} 个文件，图片转换不限。"
            + "激活后全部解除，且无需联网验证。";

        RefreshIssuerContact();
    }

    // 点某个档位 → 生成询价邮件（正文自动带上本机身份码与档位）。
    private void ChoosePlan_Click(object sender, RoutedEventArgs e)
    {
        // Tag carries the plan Id bound in the DataTemplate. Any other sender or a non-string
        // Tag is ignored.
        if (sender is not FrameworkElement { Tag: string code })
        {
            return;
        }

        // An unknown plan id returns null and the click is ignored silently.
        var plan = LicensePlanCatalog.Find(code);
        if (plan is null)
        {
            return;
        }

        // 询价邮箱：优先取已导入授权里的签发方邮箱，否则用客户端自带的默认。
        var issuerEmail = _license.Current.Payload?.IssuerEmail;
        if (string.IsNullOrWhiteSpace(issuerEmail))
        {
            issuerEmail = "licensing@issuer.example";
        }

        if (string.IsNullOrWhiteSpace(issuerEmail))
        {
            ShowMessage("\uE7BA", "客户端未配置签发方邮箱，无法发送询价邮件。", MessageKind.Failure);
            return;
        }

        var machine = LicenseStore.MachineId;
        // EscapeDataString percent-encodes spaces, newlines and CJK text (for example "\n" becomes
        // %0A), so the plan name and body cannot break the mailto query.
        var subject = Uri.EscapeDataString($"UnZipTool 授权购买咨询 - {plan.Name}");
        var body = Uri.EscapeDataString(
            "我想购买 UnZipTool 授权：\n\n"
            + $"档位：{plan.Name}（{plan.DescribeDuration()}）\n"
            + $"标价：{plan.PriceText}\n"
            + $"本机身份码：{machine}\n\n"
            + "请告知付款方式，谢谢。\n");

        // UseShellExecute lets the shell hand the mailto URI to the registered mail client. When
        // no client is registered, Start throws and the catch block shows the address and machine
        // id so the user can send the email by hand.
        try
        {
            // mailto 会自动填好收件人、主题和正文，用户在本机邮件客户端点发送即可。
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"mailto:{issuerEmail}?subject={subject}&body={body}",
                UseShellExecute = true
            });
            ShowMessage("\uE8D7", "已为「" + plan.Name + "」生成询价邮件，并自动带上你的身份码。\n发出后签发方会回复价格与付款方式；收到授权码后到下方粘贴激活。", MessageKind.Info);
        }
        catch (Exception ex)
        {
            ShowMessage("\uE783", $"无法打开邮件客户端：{ex.Message}\n\n" + $"请手动发邮件到 {issuerEmail}，并注明：\n档位 {plan.Name}、身份码 {machine}", MessageKind.Failure);
        }
    }
    /// <summary>
    /// Picks the contact source in priority order: the imported license payload, then the client's
    /// built-in contact, otherwise the block is hidden and its text is cleared.
    /// </summary>
    private void RefreshIssuerContact()
    {
        var payload = _license.Current.Payload;
        if (payload is not null && payload.HasIssuerContact)
        {
            HasIssuerContact = true;
            IssuerTitle = string.IsNullOrWhiteSpace(payload.Issuer)
                ? "签发方联系方式"
                : "签发方：" + payload.Issuer;
            IssuerContact = payload.DescribeIssuerContact();
        }
        else if (ClientIssuerContact.IsConfigured)
        {
            HasIssuerContact = true;
            IssuerTitle = "签发方：UnZipTool";
            IssuerContact = ClientIssuerContact.Describe();
        }
        else
        {
            HasIssuerContact = false;
            IssuerTitle = string.Empty;
            IssuerContact = string.Empty;
        }
    }

    public bool HasIssuerContact
    {
        get => (bool)GetValue(HasIssuerContactProperty);
        private set => SetValue(HasIssuerContactProperty, value);
    }

    public string IssuerTitle
    {
        get => (string)GetValue(IssuerTitleProperty);
        private set => SetValue(IssuerTitleProperty, value);
    }

    public string IssuerContact
    {
        get => (string)GetValue(IssuerContactProperty);
        private set => SetValue(IssuerContactProperty, value);
    }

    public string FreeTierSummary
    {
        get => (string)GetValue(FreeTierSummaryProperty);
        private set => SetValue(FreeTierSummaryProperty, value);
    }

    public bool HasMessage
    {
        get => (bool)GetValue(HasMessageProperty);
        set => SetValue(HasMessageProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string MessageGlyph
    {
        get => (string)GetValue(MessageGlyphProperty);
        set => SetValue(MessageGlyphProperty, value);
    }

    public Brush MessageBackground
    {
        get => (Brush)GetValue(MessageBackgroundProperty);
        set => SetValue(MessageBackgroundProperty, value);
    }

    public Brush MessageForeground
    {
        get => (Brush)GetValue(MessageForegroundProperty);
        set => SetValue(MessageForegroundProperty, value);
    }

    /// <summary>
    /// Set true on a successful activation and never cleared here, so after one session of
    /// activating and then deactivating, both flags can be true.
    /// </summary>
    public bool LicenseActivated { get; private set; }

    public bool LicenseDeactivated { get; private set; }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // A payload without a licensee, or no payload at all, falls back to a generic label in the
        // prompt.
        var who = _license.Current.Payload?.Licensee ?? "当前用户";
        // Any answer other than Yes leaves the license untouched.
        if (MessageBox.Show(this,
                "将注销本机的授权（" + who + "），并删除本地授权文件。\n\n"
                + "注销后回到免费版：单次解压最多 200 个文件、200 MB。\n\n"
                + "如果你还留着当初那份授权码，随时可以在这里重新导入；\n"
                + "若已丢失，需要联系签发方重新签发。\n\n确定注销？",
                "注销授权", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _license.Deactivate();
        LicenseDeactivated = true;
        ShowMessage(InfoGlyph, "已注销授权，本机恢复为免费版。\n留好授权码的话，随时可以重新导入。", MessageKind.Info);
    }

    /// <summary>
    /// Runs exactly the same path as the activate button, with the window itself as the sender.
    /// </summary>
    internal void PreviewActivate(string licenseText)
    {
        LicenseBox.Text = licenseText;
        Activate_Click(this, new RoutedEventArgs());
    }

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SetText can throw while another process holds the clipboard, so the failure is shown
            // in the message bar instead of escaping.
            Clipboard.SetText(LicenseStore.MachineId);
            ShowMessage(InfoGlyph, "本机身份码已复制，直接发给签发方即可。", MessageKind.Info);
        }
        catch (Exception ex)
        {
            ShowMessage("\uE783", "复制失败：" + ex.Message, MessageKind.Failure);
        }
    }

    private void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择授权文件",
            Filter = "UnZipTool 授权文件|*.lic;*.txt;*.json|所有文件|*.*"
        };

        // ShowDialog returns bool?, and only an explicit true (a chosen file) continues.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Only fills the box; activation still needs the button. Only IO and access errors are
            // caught, so any other exception propagates.
            var text = System.IO.File.ReadAllText(dialog.FileName);
            LicenseBox.Text = text;
            ShowMessage(InfoGlyph, "已读取 " + System.IO.Path.GetFileName(dialog.FileName) + "，点「立即激活」完成。", MessageKind.Info);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowMessage("\uE783", "无法读取文件：" + ex.Message, MessageKind.Failure);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Trimming makes whitespace-only input count as empty and strips stray spaces picked up
        // from a paste.
        var text = LicenseBox.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            ShowMessage("\uE7BA", "请先粘贴授权码，或点「导入文件」选择 .lic 文件。", MessageKind.Failure);
            return;
        }

        var result = _license.Activate(text);
        if (result.IsValid)
        {
            LicenseActivated = true;
            // 校验通过时 Payload 非空。
            var payload = result.Payload;
            var validity = payload.DescribeValidity();
            RefreshIssuerContact();
            ShowMessage("\uE73E",
                $"激活成功！\n被授权人：{payload.Licensee}\n版本：{payload.Edition}\n授权：{validity}",
                MessageKind.Success);
        }
        else
        {
            // On failure, the result text already carries the issuer contact.
            ShowMessage("\uE783", result.DescribeWithIssuerContact(), MessageKind.Failure);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowMessage(string glyph, string text, MessageKind kind)
    {
        MessageGlyph = glyph;
        Message = text;
        // Any kind other than Success or Failure falls back to the Info colors.
        var (background, foreground) = kind switch
        {
            MessageKind.Success => (SuccessBackground, SuccessForeground),
            MessageKind.Failure => (FailureBackground, FailureForeground),
            _ => (InfoBackground, InfoForeground)
        };
        MessageBackground = background;
        MessageForeground = foreground;
        // Set last, so the bar becomes visible with its glyph, text and colors already updated.
        HasMessage = true;
    }

    /// <summary>
    /// Parses a hex color string and returns a frozen, shareable brush.
    /// </summary>
    private static Brush Freeze(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private enum MessageKind
    {
        Info,
        Success,
        Failure
    }
}
