using System;
using System.Diagnostics;
using System.Windows;

using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Janela da tela <see cref="TerminaisView"/> — aberta pelas Configurações. Renomear o
/// computador em que o programa está reinicia o programa.
/// </summary>
public partial class TerminaisWindow : Window
{
    internal TerminaisWindow(TerminaisViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Loading is started without waiting, so the window appears before the list is filled.
        Loaded += (_, _) => _ = vm.CarregarAsync();
    }

    /// <summary>Abre as Configurações dos Terminais; ao renomear este computador, reinicia o programa.</summary>
    public static void Abrir(Window dono)
    {
        var vm = new TerminaisViewModel();
        var mudou = false;
        var janela = new TerminaisWindow(vm) { Owner = dono };
        // Only this event sets mudou. Closing the window any other way returns without restarting.
        vm.NomeMudou += () =>
        {
            mudou = true;
            janela.Close();
        };
        janela.ShowDialog();
        if (!mudou)
        {
            return;
        }
        Dialogo.Info($"Este computador agora se chama \"{vm.NomeAtual}\". O programa será reiniciado.");
        // The new instance starts from the same executable before this one shuts down.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
}
