using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Uma transação do extrato com a conta de plano proposta e a ação a tomar.</summary>
public partial class ItemConciliacaoViewModel : ObservableObject
{
    public ItemConciliacao Item { get; }

    /// <summary>Contas do plano disponíveis para classificar esta linha (categorizáveis).</summary>
    public IReadOnlyList<object> Opcoes { get; }

    private readonly PlanosNeutros _neutros;

    public ItemConciliacaoViewModel(ItemConciliacao item, IReadOnlyList<object> opcoes, PlanosNeutros neutros)
    {
        Item = item;
        Opcoes = opcoes;
        _neutros = neutros;
        // Plano sugerido para a linha, se houver. Nova sem ele: sugestão pelo memo.
        PlanoConta? casada = item.PlanoSugeridoId is int sid
            ? opcoes.OfType<PlanoConta>().FirstOrDefault(p => p.Id == sid) : null;
        // Demais linhas começam na primeira opção.
        _plano = item.Situacao == SituacaoConciliacao.Nova
            ? casada ?? Sugerir(item.Transacao, opcoes)
            : opcoes.FirstOrDefault();
        // Incluir por padrão quando já leva plano; a nova receita sem plano começa desmarcada.
        _incluir = PodeIncluir && (!EhNova || !Credito || Plano is PlanoConta);
    }

    public DateOnly Data => Item.Transacao.Data;
    public string Memo => Item.Transacao.Memo;
    public decimal Valor => Item.Transacao.Valor;
    /// <summary>
    /// A zero value is not a credit, so it gets no revenue warning and a new zero line starts
    /// included.
    /// </summary>
    public bool Credito => Item.Transacao.Valor > 0;
    public SituacaoConciliacao Situacao => Item.Situacao;
    public bool EhNova => Item.Situacao == SituacaoConciliacao.Nova;
    /// <summary>Possível correspondente sem vínculo: marca-se manualmente para confirmar, ou inclui mesmo assim.</summary>
    public bool EhCorrespondencia => Item.Situacao == SituacaoConciliacao.Correspondencia;
    /// <summary>Linha nova ou possível correspondente: pode ser incluída.</summary>
    public bool PodeIncluir => Item.Situacao is SituacaoConciliacao.Nova or SituacaoConciliacao.Correspondencia;

    /// <summary>O que esta linha bateu/casou (no texto da própria linha).</summary>
    public string Correspondente => Item.Situacao switch
    {
        SituacaoConciliacao.Correspondencia =>
            $"{Item.MovimentoData:dd/MM} · {Item.MovimentoDescricao}",
        SituacaoConciliacao.JaImportado => "Esta linha já foi importada nesta conta",
        SituacaoConciliacao.AnteriorAoSaldoInicial => "Anterior à data do saldo inicial da conta: o valor já está no saldo inicial",
        _ => "",
    };

    /// <summary>Aviso sob a linha nova.</summary>
    public string? Aviso
    {
        get
        {
            if (!EhNova) return null;
            // Movimento neutro fica fora do resultado; crédito sem plano pede conferência.
            if (_neutros.Contem((Plano as PlanoConta)?.Id))
                return "Recebimento de venda do PDV: fica fora da DRE e do fluxo (a venda já foi contada).";
            // The neutral check runs first, so a neutral account shows its own message instead of
            // this one.
            if (Credito && Plano is not PlanoConta)
                return "Confira antes de incluir. Se for Pix, cartão ou depósito de vendas do PDV, escolha a conta "
                  + "\"Recebimento de vendas do PDV\" ou \"Depósito do dinheiro do caixa\": a venda já está "
                  + "no fluxo e na DRE.";
            // Debits get no warning.
            return !Credito
                ? null
                : "Será lançado como receita. Se for recebimento de venda do PDV, use uma das contas "
                    + "\"já contado nas vendas\".";
        }
    }

    /// <summary>Sugestão simples pelo memo do banco (revisada depois na tela).</summary>
    private static object? Sugerir(TransacaoOfx t, IReadOnlyList<object> opcoes)
    {
        // Upper-casing with the invariant culture makes the keyword match ignore case whatever the
        // machine culture is.
        string m = t.Memo.ToUpperInvariant();
        // Negative values are debits. For those the keywords are tested in order and the first
        // match wins, so "TARIFA JUROS" gives 5.1.01. Zero and positive values only check for
        // yield.
        string? codigo = t.Valor < 0
            ? (m.Contains("TARIFA") || m.Contains("TAR ") || m.Contains("CESTA") || m.Contains("PACOTE") ? "5.1.01"
               : m.Contains("JUROS") || m.Contains("IOF") ? "5.1.02"
               : m.Contains("ENERGIA") || m.Contains("LUZ") ? "4.1.02"
               : m.Contains("ALUGUEL") ? "4.1.01" : null)
            : ((m.Contains("REND") || m.Contains("APLIC")) ? "1.2.01" : null);
        // A code that no account carries falls back to the first option, and the result is null
        // when the list is empty.
        return opcoes.OfType<PlanoConta>().FirstOrDefault(p => p.Codigo == codigo) ?? opcoes.FirstOrDefault();
    }

    /// <summary>
    /// This is set only in the constructor. Changing Plano later never toggles it.
    /// </summary>
    [ObservableProperty] private bool _incluir;
    /// <summary>
    /// Aviso reads Plano, so it must be re-raised whenever the account changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Aviso))]
    private object? _plano;
}
