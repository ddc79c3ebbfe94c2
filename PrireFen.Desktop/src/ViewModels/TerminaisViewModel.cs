using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Views;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Computador desta loja — nome (administrador), situação, tarefas agendadas.</summary>
public partial class TerminaisViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Computador.</summary>
    public static bool Pronta => false;

    /// <summary>Computador.</summary>
    public static Type View => typeof(TerminaisView);

    /// <inheritdoc />
    public override string Titulo => "Computadores";

    /// <inheritdoc />
    public override string Descricao => "Computadores da loja";

    public ObservableCollection<ComputadorLinha> Itens { get; } = [];
    public ObservableCollection<TarefaLinha> Tarefas { get; } = [];

    /// <summary>Quando não há nenhuma tarefa registrada, a página não a mostra.</summary>
    public bool TemTarefas => Tarefas.Count > 0;

    [ObservableProperty] private string _nomeAtual = Sessao.Terminal;

    /// <summary>Avisa que o nome deste computador foi trocado.</summary>
    public event Action? NomeMudou;
    [ObservableProperty] private string _novoNome = "";
    [ObservableProperty] private string? _mensagemErro;

    /// <summary>Só o administrador muda o nome de um computador.</summary>
    public bool EhAdministrador => Sessao.EhAdministrador;

    /// <summary>
    /// Settable, so the rename and the confirmation can be replaced without the service or a
    /// dialog.
    /// </summary>
    internal Action<string, int, bool> Mudar { get; set; } = (nome, usuario, assumir) => TerminalServico.Renomear(nome, usuario, assumir);
    internal Func<string, bool> Confirmar { get; set; } = Dialogo.Confirmar;

    [RelayCommand]
    private Task Atualizar() => CarregarAsync();

    /// <inheritdoc />
    public override async Task CarregarAsync()
    {
        // Renomear checks this flag, so a rename can't start while a load is running.
        Carregando = true;
        MensagemErro = null;
        try
        {
            // Both queries run off the UI thread. The collections are filled after the await, back
            // on the caller's thread.
            var (terminais, agendados) = await Task.Run(() => (TerminalServico.Situacao(), Agendador.Situacao()));

            Itens.Clear();
            foreach (var t in terminais)
                Itens.Add(new ComputadorLinha(
                    t.Terminal.Nome,
                    t.EsteComputador,
                    t.Ligado ? "Ligado" : $"Desligado (último sinal: {Quando(t.Terminal.UltimoBatimento)})",
                    t.Ligado,
                    t.Operador is { } op ? $"Aberto por {op}" : "Fechado",
                    t.Terminal.Versao));

            Tarefas.Clear();
            foreach (var t in agendados)
                Tarefas.Add(new TarefaLinha(t.Nome,
                    t.UltimoSucesso is { } u ? Quando(u) : "Ainda não rodou",
                    t.Erro));
            // TemTarefas is computed from Tarefas and raises no change notice of its own.
            OnPropertyChanged(nameof(TemTarefas));
        }
        catch (Exception erro)
        {
            MensagemErro = FalhaBanco.SemConexao(erro)
                ? "Sem conexão com o servidor de banco de dados."
                : erro.GetBaseException().Message;
        }
        finally { Carregando = false; }
    }

    private static string Quando(DateTime utc)
    {
        // Any year before 2000 counts as no signal yet, such as DateTime.MinValue.
        if (utc.Year < 2000) return "nunca";
        // Marks the value as UTC so the local conversion doesn't depend on the Kind it arrived
        // with.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return local.Date == DateTime.Today ? $"hoje às {local:HH:mm}" : local.ToString("dd/MM/yyyy HH:mm");
    }

    [RelayCommand]
    private async Task Renomear()
    {
        // Um Enter dado antes de a troca acabar não pode disparar duas trocas concorrentes.
        if (Carregando) return;

        // The trimmed name is the one checked, sent to the service and shown afterwards.
        var nome = NovoNome.Trim();
        // Read on the UI thread before the work moves to a background task.
        var usuario = Sessao.UsuarioId;
        Carregando = true;
        try
        {
            // A sessão pode ter expirado desde a abertura da tela — a troca não passa sem ser administrador.
            try
            {
                Sessao.ExigirAdministrador();
                // Dois PCs com o mesmo nome é o estrago que esta troca ainda pode causar.
                var assumir = await Task.Run(() => TerminalServico.NomeDeOutroDesligado(nome));
                if (assumir && !Confirmar($"\"{nome}\" é o nome de outro computador, que está desligado.\n\nEste computador substitui aquele e deve ficar com a gaveta, a impressora e o histórico dele?"))
                    return;
                await Task.Run(() => Mudar(nome, usuario, assumir));
            }
            catch (Exception erro) { Dialogo.Erro(erro); return; }
        }
        finally { Carregando = false; }

        // Reached only after the rename succeeded. Cancelling the confirmation or any error
        // returns earlier, inside the try, so the finally still clears Carregando but the name
        // shown stays the same.
        NomeAtual = nome;
        NovoNome = "";
        NomeMudou?.Invoke();
    }
}
