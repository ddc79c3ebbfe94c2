namespace PrireFen.Dominio;

/// <summary>
/// Tipo do item. Os números valem no banco: ck_produtos_tipo usa 2 (combo), 5 (pai de grade, sem pai)
/// e 6 (composição, o único com Composicao diferente de Nenhuma).
/// </summary>
public enum TipoProduto { Mercadoria = 1, Combo, Servico, Insumo, GradePai, Composicao, FolhaRosto }

/// <summary>Política de estoque. Zero = segue a configuração da loja; o combo exige NaoControlar (3).</summary>
public enum PoliticaEstoque { Livre = 1, Travado, NaoControlar }

/// <summary>Como o item se compõe: pelos componentes na venda ou pela receita (fórmula).</summary>
public enum ModoComposicao { Nenhuma, NaVenda, Formula }

// Venda por medida.
public enum ModoMedida { }

public class Produto : Entidade
{
    public string Codigo { get; set; } = "";
    public string? CodigoBarras { get; set; }
    public string? Ncm { get; set; }
    public string Nome { get; set; } = "";
    public int? CategoriaId { get; set; }
    public Categoria? Categoria { get; set; }
    public string Unidade { get; set; } = "UN";

    public decimal PrecoCusto { get; set; }
    public decimal PrecoVenda { get; set; }

    /// <summary>
    /// Physical stock. Disponivel subtracts reserved and unavailable without any floor, so it can
    /// go negative.
    /// </summary>
    public decimal EstoqueAtual { get; set; }
    /// <summary>Quantidade reservada.</summary>
    public decimal EstoqueReservado { get; set; }
    /// <summary>Quantidade indisponível.</summary>
    public decimal EstoqueIndisponivel { get; set; }
    /// <summary>Físico − reservado − indisponível.</summary>
    public decimal Disponivel => EstoqueAtual - EstoqueReservado - EstoqueIndisponivel;
    public decimal EstoqueMinimo { get; set; }
    public decimal? MargemAlvo { get; set; }
    public decimal? MargemMinima { get; set; }
    public bool Pesavel { get; set; }
    public bool ControlaLote { get; set; }
    public SetorPreparo Setor { get; set; }
    /// <summary>Totem (plano b): aparece no cardápio do autoatendimento.</summary>
    public bool ExibirNoTotem { get; set; }

    // Dados fiscais do produto (herdados pelo XML da NF-e de entrada)
    public string? Cest { get; set; }
    public string? Cfop { get; set; }                // CFOP padrão de venda
    public string? CstCsosn { get; set; }            // CST ICMS ou CSOSN do Simples
    public short OrigemMercadoria { get; set; }      // origem da mercadoria (0 a 8)
    public string? CodigoAnp { get; set; }           // combustíveis
    public bool Ativo { get; set; } = true;

    public List<MovimentoEstoque> Movimentos { get; set; } = [];
    public List<HistoricoPreco> HistoricoPrecos { get; set; } = [];

    /// <summary>
    /// This is markup on cost, not margin on price: cost 10 and price 15 give 50.00. A cost of zero
    /// or less gives 0 instead of dividing by zero.
    /// </summary>
    public decimal MargemPercentual => PrecoCusto > 0
        ? Math.Round((PrecoVenda - PrecoCusto) / PrecoCusto * 100m, 2)
        : 0m;

    /// <summary>
    /// Stock equal to the minimum already counts as low: stock 5 with minimum 5 gives true. Only
    /// JaTeveEntrada == false silences the warning; null still warns.
    /// </summary>
    public bool EstoqueBaixo => Ativo && ControlaEstoque && JaTeveEntrada != false && EstoqueAtual <= EstoqueMinimo;
    /// <summary>
    /// Services, combos, grid parents and items composed at sale never control stock, whatever
    /// PoliticaEstoque says.
    /// </summary>
    public bool ControlaEstoque => PoliticaEstoque != PoliticaEstoque.NaoControlar
        && Tipo != TipoProduto.Servico && Tipo != TipoProduto.Combo && Tipo != TipoProduto.GradePai && Composicao != ModoComposicao.NaVenda;

    /// <summary>Produto que já teve entrada: false suprime o aviso de estoque baixo; NULL = não informado (avisa).</summary>
    public bool? JaTeveEntrada { get; set; }
    /// <summary>
    /// Valued at cost price; negative stock gives a negative value.
    /// </summary>
    public decimal ValorEmEstoque => EstoqueAtual * PrecoCusto;

    public TipoProduto Tipo { get; set; } = TipoProduto.Mercadoria;
    public PoliticaEstoque PoliticaEstoque { get; set; }
    public ModoComposicao Composicao { get; set; }
    /// <summary>Casas DECIMAIS da quantidade deste item: em KG (ou METRO/L) o operador pesa/mede FRAÇÃO e um inteiro rejeita 0,3. Padrão 3 (0,300 kg).</summary>
    public short CasasQuantidade { get; set; } = 3;

    // Variações (grade): pai guarda a base (categoria, setor, custo, exibição); filhos guardam eixo e valor próprios
    public int? PaiId { get; set; }
    public Produto? Pai { get; set; }
    public int? EixoLinhaId { get; set; }
    public int? EixoColunaId { get; set; }
    public int? ValorLinhaId { get; set; }
    public int? ValorColunaId { get; set; }
    public bool PrecoProprio { get; set; }
    /// <summary>
    /// The children here point back to this product through PaiId.
    /// </summary>
    public List<Produto> Variacoes { get; set; } = [];

    public string? Referencia { get; set; }
    public int? MarcaId { get; set; }
    public int? ColecaoId { get; set; }
    public int? FamiliaId { get; set; }
    public int? FornecedorId { get; set; }
    public string? Localizacao { get; set; }
    public decimal? ConteudoLiquido { get; set; }
    public string? UnidadeConteudo { get; set; }
    public decimal? RendimentoEmbalagem { get; set; }
    public string? UnidadeRendimento { get; set; }
    public ModoMedida ModoMedida { get; set; }
    public decimal? MedidaMinima { get; set; }
    public decimal? MedidaMultiplo { get; set; }
    public decimal? ComissaoPercentual { get; set; }
    public bool ControlaSerie { get; set; }
    public int? GarantiaDias { get; set; }
    public int? ValidadeDias { get; set; }
    public bool ExigeMaioridade { get; set; }
    public bool SemTaxaServico { get; set; }

    // Restaurante: preparo e cardápio
    public DestinoPreparo DestinoPreparo { get; set; }
    public int? EstacaoId { get; set; }
    public int? CursoId { get; set; }
    public int? TempoPreparoMin { get; set; }
    public bool Esgotado { get; set; }
    public DateTime? EsgotadoAte { get; set; }
    public decimal? PorcoesRestantes { get; set; }
    public string? DescricaoCardapio { get; set; }
    public string? Alergenos { get; set; }
    public int? DuracaoMin { get; set; }
    public int? VasilhameId { get; set; }
}
