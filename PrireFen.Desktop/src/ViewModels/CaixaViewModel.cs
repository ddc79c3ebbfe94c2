/*
 * Drives the cash register page for this computer: it loads the open register, its sales and
 * returns, totals by payment method and the closed registers of the last 30 days, and offers
 * commands to open, add or withdraw cash, close, cancel sales, register returns and reprint
 * receipts. CarregarAsync runs every service query inside one background task and then refills the
 * observable collections. State-changing commands call it again afterwards so the screen matches
 * the stored data. Resumo is the shared state: null means no open register, and Aberto, Info and
 * InfoDevolucoes are all computed from it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class CaixaViewModel : PaginaViewModel
{
    public override string Titulo => "Caixa";
    public override string Descricao =>
        "Abertura, colocar e retirar dinheiro, fechamento, devoluções e vendas do caixa";
    /// <summary>
    /// There is no separate open flag; the register counts as open exactly while a summary is
    /// loaded.
    /// </summary>
    public bool Aberto => Resumo != null;
    /// <summary>
    /// The generated setter also raises change notifications for Aberto, Info and InfoDevolucoes,
    /// because all three read this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Aberto))]
    [NotifyPropertyChangedFor(nameof(Info))]
    [NotifyPropertyChangedFor(nameof(InfoDevolucoes))]
    private ResumoCaixa? _resumo;
    // Na aba Vendas do caixa, a venda marcada.
    [ObservableProperty] private Venda? _vendaSelecionada;
    // Na aba Devoluções do caixa, a devolução marcada (reimpressão do cupom).
    [ObservableProperty] private Devolucao? _devolucaoSelecionada;
    /// <summary>
    /// Only checks that someone is logged in; the supervisor or administrator check happens inside
    /// CancelarVenda.
    /// </summary>
    public bool PodeCancelar => Sessao.Usuario != null;
    public ObservableCollection<Venda> Vendas { get; } = [];
    /// <summary>
    /// Nothing raises this automatically when Devolucoes changes, so CarregarAsync raises it by
    /// hand after refilling the list.
    /// </summary>
    public bool TemDevolucoes => Devolucoes.Count > 0;
    public ObservableCollection<Caixa> Historico { get; } = [];
    public ObservableCollection<LinhaForma> Formas { get; } = [];
    public ObservableCollection<Devolucao> Devolucoes { get; } = [];
    /// <summary>
    /// CriadoEm is forced to UTC whatever its Kind and then converted; a stored 15:00 shows as
    /// 12:00 on a machine at UTC−3.
    /// </summary>
    public string Info => Resumo == null ? ""
        : $"Aberto em {DateTime.SpecifyKind(Resumo.Caixa.CriadoEm, DateTimeKind.Utc).ToLocalTime():dd/MM/yyyy HH:mm} " +
          $"por {Resumo.Caixa.UsuarioAbertura?.Nome} · computador {TextoTela.SemQuebra(Resumo.Caixa.Terminal)}";

    // Linha explicativa sob o saldo: o −R$ de devoluções desconta o dinheiro na gaveta.
    public string InfoDevolucoes
    {
        get
        {
            var r = Resumo;
            // The property pattern requires a non-null summary with a positive amount; zero leaves
            // the line empty.
            return r is { DevolucoesDinheiro: > 0 }
                ? $"inclui −{r.DevolucoesDinheiro:N2} de devoluções em dinheiro"
                : "";
        }
    }

    // Regras do PDV, para decidir se a retirada pede supervisor. Lidas a cada carga:
    // o administrador pode mudar o limite e a mudança vale na hora.
    private PdvRegras.Regras? _regras;

    /// <summary>
    /// Runs through ExecutarAsync, so it shares that method's loading and error handling.
    /// </summary>
    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // Capturado antes da thread de fundo: Sessao é estática compartilhada.
        var terminal = Sessao.Terminal;
        // With no open register for the terminal, the summary is null and sales and returns come
        // back empty, but history and rules are still read.
        var (resumo, vendas, janela, devolucoes, regras) = await Task.Run(() =>
        {
            var caixa = new CaixaServico().ObterAberto(terminal);
            return (
                caixa == null ? null : new CaixaServico().Resumo(caixa.Id),
                caixa == null ? [] : new VendaServico().ListarDoCaixa(caixa.Id),
                new CaixaServico().Historico(DateTime.Today.AddDays(-30), DateTime.Today),
                caixa == null ? [] : new DevolucaoServico().ListarDoCaixa(caixa.Id),
                PdvRegras.Ler());
        });
        // These assignments come after the await, so the collections are refilled outside the
        // background task.
        _regras = regras;
        Resumo = resumo;
        Vendas.Clear();
        foreach (var v in vendas) Vendas.Add(v);
        Historico.Clear();
        // Only closed registers go to history; the open one appears only through Resumo.
        foreach (var c in janela.Where(c => !c.Aberto)) Historico.Add(c);
        Devolucoes.Clear();
        foreach (var d in devolucoes) Devolucoes.Add(d);
        OnPropertyChanged(nameof(TemDevolucoes));
        Formas.Clear();
        // With no open register, Formas stays empty after the Clear above.
        if (resumo != null)
            foreach (var (forma, valor, qtd) in resumo.PorForma)
                Formas.Add(new LinhaForma(FormaPagamentoTexto.Nome(forma), qtd, valor));
    });

    [RelayCommand]
    private async Task Abrir()
    {
        // Pedir returns null when the operator cancels; the Carregando check keeps the command
        // from starting during a load.
        var r = PromptWindow.Pedir("Abrir caixa", "Informe o troco inicial (dinheiro na gaveta).", "TROCO INICIAL (R\u2060$)");
        if (r == null || Carregando) return;
        var terminal = Sessao.Terminal;
        // An empty value field opens the register with zero change.
        var valor = r.Value.Valor ?? 0;
        int usuario = Sessao.UsuarioId;
        Carregando = true;
        try
        {
            await Task.Run(() => new CaixaServico().Abrir(terminal, valor, usuario));
        }
        catch (Exception ex)
        {
            // On failure the reload is skipped and the screen keeps its previous state.
            ErroPdv.Mostrar(ex, "O caixa não foi aberto.");
            return;
        }
        finally { Carregando = false; }

        await CarregarAsync();
    }

    [RelayCommand]
    private Task Suprimento() => Lancar(TipoLancamentoCaixa.Suprimento, "Colocar dinheiro", "Dinheiro colocado no caixa.");

    [RelayCommand]
    private Task Sangria()
    {
        var regras = _regras;
        // With rules not yet loaded the hint is generic; a limit of zero or less means every
        // withdrawal needs a supervisor; a limit of 200 prints it formatted in the current
        // culture.
        return Lancar(TipoLancamentoCaixa.Sangria, "Retirar dinheiro",
            regras == null
                ? "Dinheiro retirado do caixa."
                : regras.SangriaMaxSemSupervisor <= 0
                    ? "Dinheiro retirado do caixa. Toda retirada exige autorização do supervisor."
                    : $"Dinheiro retirado do caixa. Acima de {regras.SangriaMaxSemSupervisor:C2} exige autorização do supervisor.");
    }

    private async Task Lancar(TipoLancamentoCaixa tipo, string titulo, string msg)
    {
        var r = PromptWindow.Pedir(titulo, msg, "VALOR (R\u2060$)", "DESCRIÇÃO (OPCIONAL)");
        // Without a summary there is no register id to post the entry to.
        if (r == null || Resumo == null || Carregando) return;
        var valor = r.Value.Valor ?? 0;

        // Retirada acima do limite das regras do PDV pede supervisor; dentro do limite
        // segue sem pedir nada.
        int? liberou = null;
        // Authorization is asked only for a positive withdrawal the rules flag, and only when the
        // logged user cannot already act as supervisor; missing rules never ask.
        if (tipo == TipoLancamentoCaixa.Sangria && valor > 0
            && (_regras?.SangriaExigeSupervisor(valor) ?? false)
            && !Supervisor.Pode(Sessao.Usuario))
        {
            liberou = Autorizacao.SolicitarPermissao(new("caixa.sangria"), "Retirar dinheiro acima do limite",
                $"Retirada de {valor:C2}" + (r.Value.Texto != null ? $" · {r.Value.Texto}" : ""));
            // Closing the authorization window without approval drops the entry entirely.
            if (liberou == null) return;
        }
        int caixaId = Resumo.Caixa.Id, usuario = Sessao.UsuarioId;
        await ExecutarAsync(async () =>
        {
            await Task.Run(() =>
                new CaixaServico().Lancar(caixaId, tipo, valor, r.Value.Texto, usuario, liberou));
            // The drawer opens only after the service call returned, and the method does not wait
            // for it.
            if (tipo == TipoLancamentoCaixa.Sangria)
                VendasViewModel.AbrirGavetaSemEsperar();
        });
        await CarregarAsync();
    }

    // O que conferir no fechamento: o total esperado em dinheiro e, com simples,
    // também os lançamentos por forma (débito, crédito, Pix).
    public static string TextoFechamento(ResumoCaixa r, bool simples)
    {
        // Amounts here always use pt-BR currency format, unlike the other messages, which use the
        // current culture.
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // Sums every summary row for the method; a method with no rows gives 0.
        decimal Forma(FormaPagamento f) => r.PorForma.Where(x => x.Forma == f).Sum(x => x.Total);
        var linha = $"Conte o dinheiro da gaveta. O sistema espera {r.DinheiroEsperado.ToString("C2", pt)} em dinheiro.";
        if (!simples) return linha;
        return linha +
            $"\nNa maquininha: débito {Forma(FormaPagamento.Debito).ToString("C2", pt)} · " +
            $"crédito {Forma(FormaPagamento.Credito).ToString("C2", pt)}." +
            $" Pix: {Forma(FormaPagamento.Pix).ToString("C2", pt)}.";
    }

    [RelayCommand]
    private async Task Fechar()
    {
        // Without an open register the dialog is not shown at all.
        if (Resumo == null) return;
        var r = PromptWindow.Pedir("Fechar caixa", TextoFechamento(Resumo, EdicaoTela.Simples),
            "DINHEIRO CONTADO (R\u2060$)", "OBSERVAÇÃO (OPCIONAL)");
        if (r == null || Carregando) return;
        int caixaId = Resumo.Caixa.Id;
        decimal contado = r.Value.Valor ?? 0;
        string? obs = r.Value.Texto;
        int usuario = Sessao.UsuarioId;
        Caixa fechado;
        Carregando = true;
        try
        {
            fechado = await Task.Run(() => new CaixaServico().Fechar(caixaId, contado, obs, usuario));
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex, "O caixa NÃO foi fechado: continua aberto.");
            return;
        }
        finally { Carregando = false; }
        // A missing difference counts as zero; a negative one is shown as a shortage with its sign
        // removed, so −20 reads as Falta 20.00.
        var diferenca = fechado.Diferenca ?? 0;
        var msg = $"Caixa fechado.\n\nEsperado: {fechado.ValorEsperado:C2}\nContado: {fechado.ValorContado:C2}\n" +
                  (diferenca == 0 ? "Sem diferença. ✓"
                   : diferenca > 0 ? $"Sobra: {diferenca:C2}"
                   : $"Falta: {-diferenca:C2}");
        Dialogo.Info(msg);

        await CarregarAsync();
    }

    [RelayCommand]
    private async Task CancelarVenda()
    {
        // The selection comes from the sales tab binding.
        if (VendaSelecionada is not Venda v)
        {
            Dialogo.Info("Selecione a venda na lista.");
            return;
        }
        if (v.Status == StatusVenda.Cancelada)
        {
            Dialogo.Info("Esta venda já está cancelada.");
            return;
        }
        var r = PromptWindow.Pedir($"Cancelar venda nº {v.Id}",
            $"Total {v.Total:C2}. Os produtos voltam para o estoque" +
            (v.Pagamentos.Any(p => p.Forma == FormaPagamento.ValeTroca) ? ", o saldo dos vales usados é devolvido" : "") +
            (v.PedidoId != null ? " e a comanda volta a ficar em aberto" : "") + ".",
            rotuloValor: null, rotuloTexto: "MOTIVO DO CANCELAMENTO *");
        // A null text ends the command, so the operator must give a reason or cancel.
        if (r?.Texto is not string motivo) return;

        // Cancelar uma venda antiga reverte estoque e volta a conta a "pagar": dono ou
        // supervisor autorizam, pelo supervisor no login ou pelo autorizador avulso.
        int? liberou = null;
        // Administrators and supervisors skip the prompt; anyone else needs an approval, whose id
        // goes to the service as liberou.
        if (!Sessao.EhAdministrador && !Supervisor.Pode(Sessao.Usuario))
        {
            liberou = Autorizacao.SolicitarPermissao(new("venda.cancelar"), "Cancelar venda",
                $"Venda nº {v.Id} · {v.Total:C2} · motivo: {motivo}");
            if (liberou == null) return;
        }
        int usuario = Sessao.UsuarioId;
        await ExecutarAsync(() => Task.Run(() =>
            new VendaServico().Cancelar(v.Id, motivo, usuario, liberou)));
        await CarregarAsync();
    }

    // Devolução da venda concluída marcada na lista.
    [RelayCommand]
    private async Task RegistrarDevolucao()
    {
        // Only a concluded sale passes its id; otherwise the return window opens with no sale
        // chosen.
        var vendaId = VendaSelecionada is { Status: StatusVenda.Concluida } v
            ? (int?)v.Id
            : null;
        // Reloads only when the window reports true, so dismissing it leaves the lists untouched.
        if (PdvDevolucaoWindow.Abrir(vendaId))
            await CarregarAsync();
    }

    // Reimpressão do cupom da devolução marcada na aba Devoluções do caixa.
    [RelayCommand]
    private void ReimprimirDevolucao()
    {
        if (DevolucaoSelecionada is not Devolucao d)
        {
            Dialogo.Info("Selecione a devolução na lista.");
            return;
        }
        // A null result means the receipt was sent; any other value is the error text shown to the
        // operator.
        var erro = Cupom.ImprimirDevolucao(d.Id);
        if (erro != null) Dialogo.Info("Não foi possível imprimir: " + erro);
    }

    // Abre a gaveta sem venda, com autorização; se ela não abrir, avisa em vez de ficar quieto.
    [RelayCommand]
    private async Task AbrirGaveta()
    {
        // Unlike withdrawals, this always asks for authorization, even when the logged user is a
        // supervisor.
        if (Autorizacao.SolicitarPermissao(new("caixa.gaveta"), "Abrir gaveta",
                "Abertura manual da gaveta · computador " + Sessao.Terminal) == null) return;
        if (!await Desktop.Perifericos.Hub.AbrirGavetaAsync())
            Dialogo.Info("A gaveta não abriu. Confira se há uma gaveta de dinheiro (ou impressora com gaveta) ativa para este computador em Dispositivos (ou sem o computador do caixa definido em Dispositivos).");
    }

    [RelayCommand]
    private void ReimprimirCupom()
    {
        if (VendaSelecionada is not Venda v)
        {
            Dialogo.Info("Selecione a venda na lista.");
            return;
        }
        var erro = Cupom.Imprimir(v.Id);
        if (erro != null) Dialogo.Info("Não foi possível imprimir: " + erro);
    }

    [RelayCommand]
    private Task Atualizar() => CarregarAsync();

    /// <summary>
    /// One row of the payment-method table, built from each entry of Resumo.PorForma with the
    /// method name already translated.
    /// </summary>
    public record LinhaForma(string Forma , int Quantidade , decimal Total);
}
