namespace PrireFen.Dominio;

// De onde o cliente recebe o valor devolvido. AbatimentoFiado = 3 é o que a
// migração RecebimentoDevolucao procura nas devoluções; o CASE de reembolso de
// CaixaServico.EsperadoPorForma lê 1, 2, 3, 5, 6, 7 e 8 e deixa o cartão (4) de fora.
public enum ReembolsoDevolucao
{
    Dinheiro = 1,
    ValeTroca,
    AbatimentoFiado = 3,
    Cartao,                 // estorno feito na maquininha
    AbatimentoCrediario,
    Pix,
    Fidelidade,
    Sinal,
    Troca,
    Multipla,
}

// Devolução total ou parcial, com ou sem cupom. UsuarioId = quem registrou,
// AutorizadoPorId = quem liberou.
public class Devolucao : Entidade
{
    public int? VendaId { get; set; }          // null na devolução sem cupom
    public Venda? Venda { get; set; }
    public int UsuarioId { get; set; }
    public int? AutorizadoPorId { get; set; }
    public int? CaixaId { get; set; }           // devolução em espécie sai do caixa do operador
    public ReembolsoDevolucao Reembolso { get; set; }
    public string Motivo { get; set; } = "";
    public decimal Valor { get; set; }          // total da devolução
    public int? ValeTrocaId { get; set; }       // reembolso em vale
    public Guid? Chave { get; set; }            // chave do cupom original
    /// <summary>
    /// A return without a receipt has a null VendaId and null VendaItemId on its items. Keep these
    /// consistent when creating either kind.
    /// </summary>
    public bool SemCupom { get; set; }
    public int? VendaTrocaId { get; set; }      // venda do produto novo na troca
    public Guid? Grupo { get; set; }            // vincula devolução e venda da troca

    public List<DevolucaoItem> Itens { get; set; } = [];
    public List<DevolucaoPagamento> Pagamentos { get; set; } = [];
}

// Item de uma devolução. VendaItemId null na devolução sem cupom.
public class DevolucaoItem
{
    public int Id { get; set; }
    public int DevolucaoId { get; set; }
    public Devolucao? Devolucao { get; set; }
    public int? VendaItemId { get; set; }
    public int ProdutoId { get; set; }
    public decimal Quantidade { get; set; }
    public decimal Valor { get; set; }
    /// <summary>
    /// Defaults to true, so a returned item goes back to stock unless it is flagged otherwise, for
    /// example when it has a Defeito.
    /// </summary>
    public bool VoltaEstoque { get; set; } = true;
    public int? LoteId { get; set; }
    public string? Serie { get; set; }
    public string? Defeito { get; set; }
}
