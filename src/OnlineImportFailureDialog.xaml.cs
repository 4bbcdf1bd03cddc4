using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>Shows why an online import failed with yt-dlp's log; Retry closes it with true.</summary>
public partial class OnlineImportFailureDialog : Window
{
    public OnlineImportFailureDialog(string message, string log)
    {
        InitializeComponent();
        LocalizationService.Current.Apply(this);
        MessageText.Text = message;
        LogText.Text = log;
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
