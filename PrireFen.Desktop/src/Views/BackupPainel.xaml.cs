namespace PrireFen.Desktop.Views;

using System.Windows;
using System.Windows.Controls;
using Dados;
using Dominio;

public partial class BackupPainel : UserControl
{
    /// <summary>
    /// Only loads the XAML; GradeCopias is read-only and lists the Backups of its RelatoriosViewModel.
    /// </summary>
    public BackupPainel()
    {
        InitializeComponent();
    }
}
