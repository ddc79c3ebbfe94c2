using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// A janela principal: o menu lateral por hub, a página aberta, a faixa da licença e o aviso de
/// versão nova. Uma página aparece quando o perfil da sessão a enxerga, a permissão dela libera e
/// algum dos seus módulos está ativo.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Páginas já abertas nesta sessão, pela chave: voltar a uma página encontra o que ficou nela
    /// (a venda em curso, por exemplo).
    /// </summary>
    private readonly Dictionary<string, PaginaViewModel> _paginas = new();

    /// <summary>
    /// Resposta de Permissao.Pode por chave de permissão, lida uma vez por sessão: a conferência de
    /// 60 s olha os módulos sem voltar ao banco por página.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _permissoes = new();

    /// <summary>Hub e chave de cada linha do menu montado, para só remontar quando muda.</summary>
    private List<string> _menuMontado = new();

    private List<string>? _atalhos;
    private PaginaInfo? _atual;

    /// <summary>Conta as navegações: só a mais recente chega à tela.</summary>
    private int _navegacao;

    [ObservableProperty] private PaginaViewModel? _paginaAtual;
    [ObservableProperty] private string _paginaNome = "";

    /// <summary>Texto da faixa amarela da licença; nulo esconde a faixa.</summary>
    [ObservableProperty] private string? _faixaLicenca;

    /// <summary>Versão já baixada que esta sessão pode instalar; nulo esconde "Atualizar agora".</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AtualizarAgoraCommand))]
    private string? _versaoPronta;

    /// <summary>Linhas da lateral: o nome de cada hub e, abaixo dele, as suas páginas.</summary>
    public ObservableCollection<ItemMenu> Itens { get; } = new();

    /// <summary>Edição simples: páginas numeradas, uma tecla para cada.</summary>
    public bool Simples { get; } = EdicaoTela.Simples;

    public PainelViewModel Painel => Pagina<PainelViewModel>("Painel");

    public VendasViewModel Vendas => Pagina<VendasViewModel>("Vendas");

    /// <summary>Onde a sessão começa: o perfil Caixa nas vendas, os demais no painel.</summary>
    private static string PaginaInicial => Sessao.EhCaixa ? "Vendas" : "Painel";

    public MainViewModel()
    {
        // The cashier's first page is opened by the window, through Navegar, once it is loaded.
        // Other users see the dashboard at once; the window loads it.
        if (!Sessao.EhCaixa && CatalogoPaginas.Obter("Painel") is { } painel)
            Mostrar(painel);
    }

    /// <summary>
    /// Abre a página da chave, se a sessão pode vê-la, e lê os dados dela. Chave desconhecida ou de
    /// página ainda não pronta não faz nada.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public async Task Navegar(string? chave)
    {
        if (CatalogoPaginas.Obter(chave) is not { } pagina) return;
        var vez = ++_navegacao;

        string? motivo;
        try
        {
            // Module and permission reads may reach the database, so they run off the UI thread.
            motivo = await Task.Run(() => Bloqueio(pagina));
        }
        catch (Exception e)
        {
            Dialogo.Erro(e);
            return;
        }
        // A later click has already taken over the screen.
        if (vez != _navegacao) return;
        if (motivo is not null)
        {
            Dialogo.Info(motivo);
            return;
        }

        Mostrar(pagina);
        try
        {
            await PaginaAtual!.CarregarAsync();
        }
        catch (Exception e)
        {
            Dialogo.Erro(e);
        }
    }

    /// <summary>
    /// As chaves das páginas do menu, na ordem em que aparecem: a primeira é o Ctrl+1. Fica fixa
    /// na sessão, para cada número levar sempre à mesma página.
    /// </summary>
    public IReadOnlyList<string> AtalhosMenu() => _atalhos ??= CatalogoPaginas.HubsVisiveis()
        .SelectMany(h => h.Itens)
        .Select(p => p.Chave)
        .Take(9) // Ctrl+1 a Ctrl+9
        .ToList();

    /// <summary>
    /// Confere os módulos e a licença (de minuto em minuto): remonta o menu quando algo mudou,
    /// atualiza a faixa da licença e sai da página cujo módulo foi desligado.
    /// </summary>
    public async Task VerificarModulosAsync()
    {
        List<(string Hub, List<PaginaInfo> Itens)> hubs;
        string? faixa;
        try
        {
            (hubs, faixa) = await Task.Run(() =>
            {
                var lista = CatalogoPaginas.HubsVisiveis()
                    .Select(h => (h.Hub, Itens: h.Itens.Where(p => PermissaoLibera(p)).ToList()))
                    .Where(h => h.Itens.Count > 0)
                    .ToList();
                return (lista, Faixa());
            });
        }
        catch (Exception)
        {
            // Sem banco agora: o menu fica como estava e a próxima volta tenta de novo.
            return;
        }

        MontarMenu(hubs);
        FaixaLicenca = faixa;

        // The page on screen lost its module (switched off, or the licence no longer includes
        // it): the session goes back to its first page.
        if (_atual is { ModuloLigado: false } fechada)
        {
            Dialogo.Info(Modulos.MensagemIndisponivel(fechada.ModulosQualquer[0]));
            await Navegar(PaginaInicial);
        }
    }

    /// <summary>
    /// Procura versão nova (de seis em seis horas) e a baixa em silêncio. O botão "Atualizar
    /// agora" aparece quando ela está pronta e o aviso vale para esta sessão.
    /// </summary>
    public async Task VerificarAtualizacaoAsync()
    {
        // VerificarAsync never throws: no internet or no package gives null.
        var versao = await Atualizador.VerificarAsync();
        VersaoPronta = Atualizador.MostrarAviso(versao, Edicao.Atual, Sessao.EhAdministrador, adiado: false)
            ? versao
            : null;
    }

    private bool PodeAtualizarAgora() => VersaoPronta is not null;

    /// <summary>Instala a versão baixada e reinicia, depois de confirmar.</summary>
    [RelayCommand(CanExecute = nameof(PodeAtualizarAgora))]
    private async Task AtualizarAgora()
    {
        if (VersaoPronta is not { } versao) return;
        try
        {
            // Fora da edição gratuita, o caixa aberto neste computador impede a atualização.
            var terminal = Sessao.Terminal;
            var caixaAberto = await Task.Run(() => new CaixaServico().ObterAberto(terminal) is not null);
            if (Atualizador.MotivoRecusa(Edicao.Atual, caixaAberto) is { } recusa)
            {
                Dialogo.Info(recusa);
                return;
            }
            if (!Dialogo.Confirmar($"Instalar a versão {versao} agora?\n\nO programa fecha e abre de novo já atualizado."))
                return;
            await Atualizador.BaixarAplicarEReiniciarAsync();
        }
        catch (Exception e)
        {
            Dialogo.Erro(e);
        }
    }

    // ---------------- páginas ----------------

    private void Mostrar(PaginaInfo pagina)
    {
        _atual = pagina;
        PaginaAtual = Pagina(pagina);
        PaginaNome = pagina.Titulo;
        foreach (var item in Itens.OfType<ItemMenuPagina>())
            item.Selecionado = item.Pagina.Chave == pagina.Chave;
    }

    /// <summary>A página da chave, criada na primeira vez e reaproveitada depois.</summary>
    private PaginaViewModel Pagina(PaginaInfo pagina)
    {
        if (!_paginas.TryGetValue(pagina.Chave, out var vm))
            _paginas[pagina.Chave] = vm = pagina.Criar();
        return vm;
    }

    private T Pagina<T>(string chave) where T : PaginaViewModel
        => (T)Pagina(CatalogoPaginas.Obter(chave)
                     ?? throw new InvalidOperationException($"A página \"{chave}\" não está no catálogo."));

    /// <summary>Por que a sessão não abre a página, ou nulo quando abre.</summary>
    private string? Bloqueio(PaginaInfo pagina)
    {
        if (!pagina.Permitida)
            return pagina.Acesso == AcessoPagina.Administrador
                ? "Esta página é exclusiva de administradores."
                : "Esta página não está disponível para o perfil Caixa.";
        if (!pagina.ModuloLigado)
            return Modulos.MensagemIndisponivel(pagina.ModulosQualquer[0]);
        if (!PermissaoLibera(pagina))
            return "Você não tem permissão para abrir esta página. Fale com o administrador.";
        return null;
    }

    /// <summary>A permissão da página libera o usuário da sessão (sem permissão declarada, libera).</summary>
    private bool PermissaoLibera(PaginaInfo pagina)
    {
        if (string.IsNullOrEmpty(pagina.Permissao)) return true;
        if (Sessao.Usuario is not { } usuario) return false;
        return _permissoes.GetOrAdd(pagina.Permissao, chave => Permissao.Pode(usuario, chave));
    }

    /// <summary>Faixa da licença: só para administradores, no texto curto da janela principal.</summary>
    private static string? Faixa() => Sessao.EhAdministrador ? LicencaTextos.Faixa(Modulos.Licenca) : null;

    // ---------------- menu ----------------

    private void MontarMenu(IReadOnlyList<(string Hub, List<PaginaInfo> Itens)> hubs)
    {
        var montado = hubs.SelectMany(h => h.Itens.Select(p => h.Hub + "|" + p.Chave)).ToList();
        if (montado.SequenceEqual(_menuMontado)) return;
        _menuMontado = montado;

        var atalhos = Simples ? (List<string>)AtalhosMenu() : null;
        Itens.Clear();
        foreach (var (hub, paginas) in hubs)
        {
            Itens.Add(new ItemMenuGrupo(hub, primeiro: Itens.Count == 0) { Visivel = true });
            foreach (var p in paginas)
            {
                // Na edição simples a linha mostra o número da sua tecla.
                var numero = atalhos?.IndexOf(p.Chave) + 1 ?? 0;
                Itens.Add(new ItemMenuPagina(p)
                {
                    Dica = numero > 0 ? "Ctrl+" + numero : p.Dica,
                    Visivel = true,
                    Selecionado = p.Chave == _atual?.Chave,
                });
            }
        }
    }
}
