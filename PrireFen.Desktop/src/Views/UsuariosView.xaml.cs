/*
 * Code-behind for a user form: the save click passes both password boxes to the view model and
 * empties them only when saving reports success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class UsuariosView : UserControl
{
    public UsuariosView() => InitializeComponent();

    private async void Salvar_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UsuariosViewModel vm) return;
        if (await vm.Salvar(Senha.Password, Senha2.Password))
        {
            Senha.Clear();
            Senha2.Clear();
        }
    }
}
