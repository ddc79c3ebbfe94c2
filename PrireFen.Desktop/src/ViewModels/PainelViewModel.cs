using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class PainelViewModel : PaginaViewModel
{
    public override string Titulo => "Painel";
    public override string Descricao => "Visão geral de vendas, estoque e dos módulos ativos";

    // Barras dos gráficos, prontas para a tela: um retângulo com esta altura.
    public record Barra(string Rotulo, decimal Valor, double Tamanho, string Dica);

    // Um cartão de módulo: o valor e, logo abaixo, um detalhe curto.
    public record CartaoModulo(string Rotulo, string Valor, string Detalhe,
        string Icone, string Tom, string Pagina);

    // Uma linha da lista de pendências. `Data` é o que ordena: do mais urgente
    // para o mais longe.
    public record AlertaPainel(DateOnly Data, string Tipo, string Descricao,
        string Quando, string Valor, string Tom, string Pagina);

    // Dinheiro de tela sai sempre em pt-BR, mesmo se o Windows do cliente estiver
    // noutra cultura.
    private static readonly CultureInfo PtBr = new("pt-BR");

    [ObservableProperty] private ResumoPainel? _resumo;
    [ObservableProperty] private string _infoMes = "";
    [ObservableProperty] private string _erroResumo = "";
    [ObservableProperty] private string _erroGraficos = "";
    [ObservableProperty] private string _erroModulos = "";
    [ObservableProperty] private bool _semVendasNoMes;
    [ObservableProperty] private bool _mostrarAlertas;
    [ObservableProperty] private string _rodapeAlertas = "";
    [ObservableProperty] private string _atualizadoEm = "";

    public ObservableCollection<Barra> VendasDias { get; } = [];
    public ObservableCollection<Barra> MaisVendidos { get; } = [];
    public ObservableCollection<CartaoModulo> CartoesModulos { get; } = [];
    public ObservableCollection<AlertaPainel> Alertas { get; } = [];

    // Leituras no banco, injetáveis: a tela baixa cada uma numa tarefa, mas o
    // teste cobre o que vira painel sem precisar de banco.
    internal Func<ResumoPainel> LerResumo { get; init; } = () => new PainelServico().Resumo();
    internal Func<ResumoGrafico> LerGraficos { get; init; } = () => new GraficoServico().Resumo();
    internal Func<IReadOnlySet<string>, PainelErp> LerModulos { get; init; } =
        mods => new PainelErpServico().Resumo(mods, null, 12);

    public PainelLojaViewModel Loja { get; } = new();

    // Uma carga por vez: pedir de novo enquanto uma está em curso devolve a
    // mesma; depois de terminada, uma nova começa.
    Task? _carga;

    // Visão de loja: carga própria, num bloco só (ver PainelLojaViewModel).
    public override Task CarregarAsync() => _carga is { IsCompleted: false } emAndamento
        ? emAndamento
        : _carga = EdicaoTela.Simples ? CarregarLojaAsync() : CarregarSecoesAsync();

    async Task CarregarLojaAsync()
    {
        Carregando = true;
        try
        {
            await Loja.CarregarAsync();
        }
        finally
        {
            Carregando = false;
        }
    }

    // As três seções do painel carregam em paralelo, cada uma por conta: os
    // cartões de cima não prendem o gráfico, e a falha de uma (servidor de
    // dados desligado, por exemplo) não apaga as seções que deram certo.
    async Task CarregarSecoesAsync()
    {
        Carregando = true;
        try
        {
            // SecaoAsync catches every exception, so WhenAll always completes and returns one flag
            // per section.
            bool[] feitas = await Task.WhenAll(
                SecaoAsync(CarregarResumoAsync, m => ErroResumo = m, "os indicadores de vendas e estoque"),
                SecaoAsync(CarregarGraficosAsync, m => ErroGraficos = m, "os gráficos de vendas"),
                SecaoAsync(CarregarModulosAsync, m => ErroModulos = m, "os indicadores dos módulos"));

            // The time is stamped only when at least one section loaded. It is marked "(parcial)"
            // when any section failed.
            if (feitas.Any(x => x))
            {
                AtualizadoEm = "Atualizado às " + DateTime.Now.ToString("HH:mm")
                    + (feitas.All(x => x) ? "" : " (parcial)");
            }
        }
        finally
        {
            Carregando = false;
        }
    }

    // Lê uma seção e diz se ela carregou. O texto do erro aparece na parte da
    // tela que falhou, no lugar dela.
    static async Task<bool> SecaoAsync(Func<Task<string?>> carregar, Action<string> erro, string oQue)
    {
        string? msg;
        try
        {
            msg = await carregar();
        }
        catch (Exception ex)
        {
            msg = "Não foi possível ler " + oQue + ": " + Motivo(ex);
        }

        // A successful load passes "" here, clearing an error left by an earlier attempt.
        erro(msg ?? "");
        return msg is null;
    }

    /// <summary>
    /// A connection failure gets a fixed text, a business-rule exception shows its own message, and
    /// anything else shows its innermost exception's message.
    /// </summary>
    static string Motivo(Exception ex) => FalhaBanco.SemConexao(ex)
        ? "Sem conexão com o servidor de banco de dados."
        : ex is RegraNegocioException ? ex.Message : ex.GetBaseException().Message;

    async Task<string?> CarregarResumoAsync()
    {
        Resumo = await Task.Run(LerResumo);
        return null;
    }

    // Os gráficos saem do mesmo jeito: banco noutra tarefa, barras calculadas
    // onde a tela já está. A barra mais alta pede o teto; a escala é a
    // mesma dentro de cada gráfico, para a comparação valer.
    async Task<string?> CarregarGraficosAsync()
    {
        ResumoGrafico g = await Task.Run(LerGraficos);

        // Math.Max(1, …) with DefaultIfEmpty(1) keeps the divisor at 1 or more, whether the list
        // is empty or every value is zero or negative.
        decimal maxDia = Math.Max(1, g.VendasPorDia.Select(p => p.Valor).DefaultIfEmpty(1).Max());
        VendasDias.Clear();
        foreach (PontoGrafico p in g.VendasPorDia)
        {
            // Heights run from 2 to 112, so a day with no sales still shows a thin bar. With a top
            // of 200, a day of 50 gets 50/200*110+2 = 29.5.
            VendasDias.Add(new Barra(p.Rotulo, p.Valor, (double)(p.Valor / maxDia) * 110 + 2, $"{p.Rotulo}: {p.Valor:C2}"));
        }

        decimal maxProd = Math.Max(1, g.TopProdutos.Select(p => p.Valor).DefaultIfEmpty(1).Max());
        MaisVendidos.Clear();
        foreach (PontoGrafico p in g.TopProdutos)
        {
            // No minimum here: the best seller gets exactly 100 and a zero value draws nothing.
            MaisVendidos.Add(new Barra(p.Rotulo, p.Valor, (double)(p.Valor / maxProd) * 100, $"{p.Valor:C2}"));
        }

        SemVendasNoMes = MaisVendidos.Count == 0;
        InfoMes = $"Mês: {g.FaturamentoMes:C2} vendidos, já sem descontos e devoluções · margem bruta {g.MargemMes:N1}%";
        return null;
    }

    // Os cartões só entram com os módulos ligados, para não lembrar de nada
    // que não existe ali.
    async Task<string?> CarregarModulosAsync()
    {
        // A leitura dos módulos vai ao banco: tarefa, não tela.
        (PainelErp e, IReadOnlySet<string> mods, bool mudou) = await Task.Run(() =>
        {
            // This snapshot has to be copied before Recarregar, or there is nothing to compare the
            // reloaded set against.
            HashSet<string> antes = [.. Modulos.Ativos];
            Modulos.Recarregar();
            IReadOnlySet<string> agora = Modulos.Ativos;
            // SetEquals ignores order, so the flag is set only when a module was turned on or off.
            return (LerModulos(agora), agora, !antes.SetEquals(agora));
        });

        // Se os módulos ativos mudaram, as outras telas (o menu, por exemplo)
        // ficam sabendo.
        if (mudou)
        {
            ModulosViewModel.NotificarAlteracao();
        }

        MontarModulos(e, mods);
        // The cards that did load are already built above, so a partial failure still shows them
        // next to this message.
        return e.Falhas.Count == 0 ? null
            : "Não foi possível ler: " + string.Join("; ", e.Falhas.Select(f => f.Secao + " (" + Motivo(f.Erro) + ")")) + ".";
    }

    void MontarModulos(PainelErp e, IReadOnlySet<string> ativos)
    {
        CartoesModulos.Clear();
        Alertas.Clear();
        // Read once, so every title and batch is compared against the same day.
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var alertas = new List<AlertaPainel>();

        PainelErpFinanceiro? fin = e.Financeiro;
        if (fin is not null)
        {
            CartoesModulos.Add(new CartaoModulo("CONTAS A PAGAR",
                fin.Pagar.TotalValor.ToString("C2", PtBr),
                fin.Pagar.TotalQtd == 0 ? "nada vencido nem vencendo hoje"
                : $"{fin.Pagar.VencidasQtd} vencida(s) · {fin.Pagar.HojeQtd} vence(m) hoje",
                "\uE825", // dinheiro
                fin.Pagar.VencidasQtd > 0 ? "Perigo" : fin.Pagar.HojeQtd > 0 ? "Alerta" : "Neutro",
                "Financeiro"));
            CartoesModulos.Add(new CartaoModulo("CONTAS A RECEBER",
                fin.Receber.TotalValor.ToString("C2", PtBr),
                fin.Receber.TotalQtd == 0 ? "nada atrasado nem vencendo hoje"
                : $"{fin.Receber.VencidasQtd} atrasada(s) · {fin.Receber.HojeQtd} vence(m) hoje",
                "\uE8C7",
                fin.Receber.VencidasQtd > 0 ? "Alerta" : fin.Receber.HojeQtd > 0 ? "Info" : "Neutro",
                "Financeiro"));

            foreach (PainelErpTitulo t in fin.Titulos)
            {
                bool vencido = t.Vencido(hoje);
                // Counts days overdue, so it is positive for past dates. Due 10/03 and read on
                // 12/03 gives "venceu 10/03 (2 dias)".
                int dias = hoje.DayNumber - t.Vencimento.DayNumber;
                string desc = t.Descricao
                    + (t.TotalParcelas > 1 ? $" ({t.Parcela}/{t.TotalParcelas})" : "")
                    + (string.IsNullOrWhiteSpace(t.Pessoa) ? "" : " · " + t.Pessoa);
                alertas.Add(new AlertaPainel(t.Vencimento,
                    t.Tipo == TipoTitulo.Pagar ? "A pagar" : "A receber",
                    desc,
                    vencido ? $"venceu {t.Vencimento:dd/MM} ({dias} dia{(dias == 1 ? "" : "s")})" : "vence hoje",
                    t.Saldo.ToString("C2", PtBr),
                    vencido ? "Perigo" : "Alerta",
                    "Financeiro"));
            }
        }

        PainelErpLotes? lot = e.Lotes;
        if (lot is not null)
        {
            CartoesModulos.Add(new CartaoModulo(
                "LOTES A VENCER (7 DIAS)",
                lot.TotalQtd.ToString("N0", PtBr),
                lot.TotalQtd == 0 ? "nenhum lote com saldo vencendo"
                : $"{lot.VencidosQtd} já vencido(s) · {lot.ValorCusto.ToString("C2", PtBr)} em custo",
                "\uE787", // aviso de defeito
                lot.VencidosQtd > 0 ? "Perigo" : lot.VencendoQtd > 0 ? "Alerta" : "Neutro",
                "ControleEstoque"));

            foreach (PainelErpLote l in lot.Lotes)
            {
                // The sign is the reverse of the titles loop: days left, negative once expired.
                int dias = l.Validade.DayNumber - hoje.DayNumber;
                string quando = dias < 0 ? $"venceu {l.Validade:dd/MM}"
                    : dias == 0 ? "vence hoje"
                    : $"vence {l.Validade:dd/MM} ({dias} dia{(dias == 1 ? "" : "s")})";
                alertas.Add(new AlertaPainel(l.Validade, "Validade",
                    $"{l.Produto} · lote {l.Numero} · {l.Quantidade.ToString("0.###", PtBr)} {l.Unidade}",
                    quando, l.ValorCusto.ToString("C2", PtBr),
                    dias < 0 ? "Perigo" : "Alerta", "ControleEstoque"));
            }
        }

        PainelErpPerdas? per = e.Perdas;
        if (per is not null)
        {
            CartoesModulos.Add(new CartaoModulo("PERDAS DO MÊS (CUSTO)",
                per.Valor.ToString("C2", PtBr),
                per.Lancamentos == 0 ? "nenhuma perda lançada"
                : $"{per.Lancamentos} lançamento(s) · maior: {per.PorMotivo[0].Nome.ToLowerInvariant()}",
                "\uE74D", // lixeira
                per.Valor > 0 ? "Alerta" : "Neutro", "ControleEstoque"));
        }

        PainelErpPedidos? ped = e.Pedidos;
        if (ped is not null)
        {
            CartoesModulos.Add(new CartaoModulo("PEDIDOS EM ABERTO",
                ped.Abertos.ToString("N0", PtBr),
                ped.Abertos == 0 ? "nenhuma comanda ou pedido aberto"
                : $"{ped.Valor.ToString("C2", PtBr)} · {ped.Prontos} pronto(s) · {ped.AguardandoPagamento} a cobrar",
                "\uE719",
                ped.Abertos > 0 ? "Roxo" : "Neutro", "Pedidos"));
        }

        PainelErpPosto? pos = e.Posto;
        if (pos is not null)
        {
            // The stored value is treated as UTC whatever its Kind. With no pending fill-up the
            // wait is zero.
            TimeSpan espera = pos.MaisAntigoUtc is { } mais
                ? DateTime.UtcNow - DateTime.SpecifyKind(mais, DateTimeKind.Utc)
                : TimeSpan.Zero;
            var post = "";
            if (pos.PerdasSobrasLmcMes != 0)
            {
                // Zero is skipped. Otherwise the sign is forced with a pt-BR comma: 3.5 shows
                // "+3,5 L" and -2 shows "-2 L".
                post = " · LMC no mês: " + pos.PerdasSobrasLmcMes.ToString("+0.##;-0.##", PtBr) + " L";
            }

            CartoesModulos.Add(new CartaoModulo("ABASTECIMENTOS A COBRAR",
                pos.Pendentes.ToString("N0", PtBr),
                (pos.Pendentes == 0 ? "tudo cobrado"
                : $"{pos.Litros.ToString("N2", PtBr)} L · {pos.Valor.ToString("C2", PtBr)} · mais antigo há {Duracao(espera)}") + post,
                "\uE804", // bomba de combustível
                pos.Pendentes == 0 ? "Neutro" : espera.TotalHours >= 2 ? "Alerta" : "Info", "Posto"));
        }

        // Titles and batches share one list, soonest date first. Same-day ties follow the ordinal
        // order of Tipo ("A pagar", "A receber", "Validade"). Only 15 are kept.
        foreach (AlertaPainel a in alertas.OrderBy(x => x.Data).ThenBy(x => x.Tipo).Take(15))
        {
            Alertas.Add(a);
        }

        // Depends only on the active modules, so an enabled section can show an empty list.
        MostrarAlertas = ativos.Contains("financeiro") || ativos.Contains("estoque_avancado");
        // The footer appears only when items were cut. With 20 items it reads "Mostrando 15 de
        // 20+".
        RodapeAlertas = alertas.Count > Alertas.Count
            ? $"Mostrando {Alertas.Count} de {alertas.Count}+ itens — veja todos na tela do módulo."
            : "";
    }

    // Tempo decorrido, em texto curto.
    static string Duracao(TimeSpan t) => t.TotalMinutes < 1 ? "menos de 1 min"
        : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min"
        : t.TotalDays < 1 ? $"{(int)t.TotalHours} h {t.Minutes:00}"
        : $"{(int)t.TotalDays} dia(s)";

    // Os cartões do Painel são links na prática: clicar leva à tela onde
    // aquele número vive e se trabalha.
    [RelayCommand]
    Task Abrir(string? pagina) => string.IsNullOrEmpty(pagina) ? Task.CompletedTask : Navegacao.IrParaAsync(pagina);

    [RelayCommand]
    Task Atualizar() => CarregarAsync();

    // Lista de compras: gera o PDF na pasta de relatórios e o abre.
    [RelayCommand]
    void ListaCompras() => Dialogo.Tentar(() =>
    {
        Relatorio r = RelatorioServico.ListaCompras();
        r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
        r.GeradoPor = Sessao.Atual.Nome;

        Directory.CreateDirectory(RelatoriosViewModel.PastaRelatorios);
        var caminho = Path.Combine(RelatoriosViewModel.PastaRelatorios,
            $"lista-de-compras-{DateTime.Now:yyyy-MM-dd-HHmm}.pdf");
        ExportadorPdf.Salvar(r, caminho);
        // UseShellExecute is required on .NET to open a file with its associated viewer instead of
        // trying to run it.
        Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
    });
}
