/*
 * Terms dialog whose Accept button is enabled only while the box is checked. Only Accept returns
 * true, and App shuts down on any other result.
 */
using System.Windows;

namespace EldeVik.App;

public partial class ConsentWindow : Window
{
    public ConsentWindow()
    {
        InitializeComponent();
    }

    private void Agree_Changed(object sender, RoutedEventArgs e)
    {
        AcceptBtn.IsEnabled = Agree.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
