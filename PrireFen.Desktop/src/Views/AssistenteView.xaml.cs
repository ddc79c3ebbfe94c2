/*
 * Connects a chat-style view to its AssistenteViewModel. New messages and changes of Processando
 * scroll the transcript to its end, Esc anywhere in the host window cancels a running request, and
 * Enter in the question box sends it. Handlers on the view model and the window are attached on
 * Loaded or DataContextChanged and removed on Unloaded. Both bind methods skip a repeat call with
 * the same target, so no handler is attached twice.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class AssistenteView : UserControl
{
    private AssistenteViewModel? _vm;
    private Window? _janela;

    public AssistenteView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Vincular(DataContext as AssistenteViewModel);
        Loaded += (_, _) =>
        {
            Vincular(DataContext as AssistenteViewModel);
            VincularJanela(Window.GetWindow(this));
            RolarParaFim();
            // Input priority lets pending layout finish before focusing, and IsVisible avoids
            // focusing a hidden box.
            Dispatcher.BeginInvoke(() =>
            {
                if (CampoPergunta.IsVisible) CampoPergunta.Focus();
            }, DispatcherPriority.Input);
        };
        Unloaded += (_, _) => { Vincular(null); VincularJanela(null); };
    }

    private void VincularJanela(Window? janela)
    {
        if (_janela == janela) return;
        if (_janela is not null) _janela.PreviewKeyDown -= Janela_PreviewKeyDown;
        _janela = janela;
        if (_janela is not null) _janela.PreviewKeyDown += Janela_PreviewKeyDown;
    }

    /// <summary>
    /// Esc sem modificadores, em qualquer ponto da janela, cancela a solicitação do assistente
    /// que ainda está em processamento.
    /// </summary>
    private void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // IsVisible keeps a hidden view from reacting, since the window handler stays attached
        // while the view is loaded.
        if (e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None || !IsVisible) return;
        var vm = _vm;
        if (vm is null || !vm.Processando || !vm.CancelarCommand.CanExecute(null)) return;

        // The key is consumed only when a cancel actually runs; otherwise Esc reaches the rest of
        // the window.
        e.Handled = true;
        vm.CancelarCommand.Execute(null);
    }

    private void Vincular(AssistenteViewModel? vm)
    {
        if (_vm == vm) return;
        if (_vm is not null)
        {
            _vm.MensagemAdicionada -= RolarParaFim;
            _vm.PropertyChanged -= VmPropertyChanged;
        }
        _vm = vm;
        if (_vm is not null)
        {
            _vm.MensagemAdicionada += RolarParaFim;
            _vm.PropertyChanged += VmPropertyChanged;
        }
    }

    /// <summary>
    /// Ao terminar de processar (sucesso ou erro), devolve o foco ao campo de pergunta para o usuário
    /// poder digitar a próxima solicitação sem precisar clicar de novo.
    /// </summary>
    private void VmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AssistenteViewModel.Processando)) return;
        RolarParaFim();
        if (_vm?.Processando == false)
            Dispatcher.BeginInvoke(() => { if (CampoPergunta.IsVisible) CampoPergunta.Focus(); }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Background priority runs after the new content is laid out, so ScrollToEnd reaches the real
    /// end.
    /// </summary>
    private void RolarParaFim()
        => Dispatcher.BeginInvoke(() => Rolagem.ScrollToEnd(), DispatcherPriority.Background);

    /// <summary>Enter envia; Shift+Enter (ou Ctrl+Enter) insere quebra de linha.</summary>
    private void CampoPergunta_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;
        // Shift+Enter is left unhandled for the TextBox itself, while Ctrl+Enter inserts the line
        // break here.
        if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && sender is TextBox box)
            {
                int pos = box.CaretIndex;
                box.SelectedText = Environment.NewLine;
                // Example: with the caret at 5 and no selection, the inserted two-character line
                // break puts the caret at 7.
                box.CaretIndex = pos + Environment.NewLine.Length;
                box.SelectionLength = 0;
                e.Handled = true;
            }
            return;
        }
        // Plain Enter is consumed even when sending is not allowed, so it never adds a line break.
        e.Handled = true;
        if (_vm?.EnviarCommand.CanExecute(null) == true)
            _vm.EnviarCommand.Execute(null);
    }
}
