using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// A venda aberta na tela de devolução: os itens com o que ainda pode voltar, o total já
/// devolvido, se foi no fiado, o valor pago e o já estornado no cartão e o quanto ainda pode ser
/// abatido da dívida do cliente.
/// </summary>
public sealed record VendaParaDevolucao(
    Venda Venda,
    List<ItemDevolvivel> Itens,
    decimal ValorJaDevolvido,
    bool EhFiado,
    decimal ValorCartao,
    decimal EstornadoCartao,
    decimal DividaCliente)
{
    /// <summary>Total sobre subtotal da venda, entre 0 e 1.</summary>
    public decimal Fator => DevolucaoServico.Fator(Venda);

    public bool PagaComCartao => ValorCartao > 0;

    /// <summary>O que ainda pode voltar para o cartão.</summary>
    public decimal CartaoDisponivel => Math.Max(0, ValorCartao - EstornadoCartao);

    /// <summary>
    /// Reparte um valor devolvido: a parte abatida da dívida no fiado (até <see cref="DividaCliente"/>)
    /// e o resto, que sai pela forma de reembolso escolhida.
    /// </summary>
    public (decimal Abatido, decimal Resto) Dividir(decimal valor)
    {
        var abatido = Math.Max(0, Math.Min(valor, DividaCliente));
        return (abatido, valor - abatido);
    }
}
