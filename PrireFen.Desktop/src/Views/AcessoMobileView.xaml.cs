/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class AcessoMobileView : UserControl
{
    public AcessoMobileView()
    {
        InitializeComponent();
    }
}
