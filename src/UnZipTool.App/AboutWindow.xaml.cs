/*
 * Fills the About window when it is built: the product line with the current edition's suffix, and
 * the contact text; the button closes it.
 */
using System.Windows;
using UnZipTool.Core.Licensing;

namespace UnZipTool.App;

/// <summary>「关于」：产品名、版本与客户端内置的联系渠道。</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ProductText.Text = "UnZipTool v1.0.0" + ProductEdition.Current.EditionSuffix;
        ContactText.Text = ClientIssuerContact.Describe();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
