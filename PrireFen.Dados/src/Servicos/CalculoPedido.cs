using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

/// Fonte da verdade dos totais da conta: subtotal − desconto + taxa de serviço − pagamentos.
public static class CalculoPedido
{
    /// Chaves de configuração do percentual padrão (% exibida na tela, convertida no cálculo).
    public const string ChaveTaxaMesa = "pedidos.taxa_servico.mesa";
    public const string ChaveTaxaComanda = "pedidos.taxa_servico.comanda";
    public const string ChaveTaxaNoCouvert = "pedidos.taxa_servico.couvert";

    public static TotalPedido Calcular(AppDbContext db, Pedido p, IReadOnlyList<PedidoItem> itens, decimal? percentual = null)
    {
        if (percentual is < 0 or > 100)
            throw new RegraNegocioException("A taxa de serviço deve ficar entre 0% e 100%.");

        // Cancelled items count toward neither subtotal, paid nor service base.
        var ativos = itens.Where(i => i.Status != StatusItemPedido.Cancelado).ToList();
        var subtotal = ativos.Sum(i => i.Total);
        var pago = ativos.Sum(i => i.ValorPago);

        var taxa = Math.Round(p.TaxaEntrega, 2);
        // rateio do pedido movido para outro caixa: a entrega só é do pedido de origem — o outro fica sem taxa
        if (taxa > 0 && db.VendaPedidos.AsNoTracking().Any(x => x.PedidoId == p.Id
            && db.Vendas.Any(v => v.Id == x.VendaId && v.Status == StatusVenda.Concluida && v.TaxaEntrega > 0)))
            taxa = 0;
        // The cap uses the order's own delivery fee, even when the fee was zeroed above for a sale
        // moved to another till.
        var descontoAbatido = Math.Min(Math.Round(p.Desconto, 2), subtotal + Math.Round(p.TaxaEntrega, 2));
        // Share of the discount on items already paid, with paid capped at subtotal. For example,
        // discount 10, subtotal 100 and paid 40 give 4.00, so 6.00 is left to subtract from what
        // is owed.
        var descontoItens = subtotal > 0 ? Math.Round(descontoAbatido * Math.Min(pago, subtotal) / subtotal, 2) : 0;
        var descontoRestante = descontoAbatido - descontoItens;

        // An explicit argument wins, then the order's stored percentage, then the configured
        // default for its type.
        var percentualTaxa = percentual ?? p.TaxaServicoPercentual ?? PercentualPadrao(db, p.Tipo);

        var taxaServico = 0m;
        if (percentualTaxa > 0)
        {
            var baseServico = BaseServico(db, ativos);
            // Each base real takes its share of the discount. For example, base 80, subtotal 100
            // and discount 10 leave a base of 72.
            if (subtotal > 0 && descontoAbatido > 0)
                baseServico -= descontoAbatido * baseServico / subtotal;  // couvert e isentos seguem isentos
            // Service already charged is deducted. For example, 10% of 72 is 7.20, and 5 already
            // charged leaves 2.20.
            taxaServico = Math.Max(0m, Math.Round(baseServico * percentualTaxa / 100, 2) - p.ServicoCobrado);  // nunca negativa
        }

        // crédito de pagamentos que o pedido transferiu para outra venda (mesma pessoa, outro caixa)
        var creditoOutrasVendas = p.Id > 0 ? Creditos(db, p.Id) : 0m;

        return new TotalPedido(subtotal, pago, taxa, descontoRestante, taxaServico, creditoOutrasVendas,
            subtotal - pago + taxa - descontoRestante + taxaServico - creditoOutrasVendas);
    }

    // percentual sugerido de serviço pelo tipo do pedido, da config exibida na tela (1,5 → 1,5%)
    public static decimal PercentualPadrao(AppDbContext db, TipoPedido tipo)
    {
        var chave = tipo switch
        {
            TipoPedido.Comanda => ChaveTaxaComanda,
            TipoPedido.Mesa => ChaveTaxaMesa,
            _ => null  // balcão/delivery/retirada: sem sugestão
        };
        if (chave == null) return 0;
        var v = db.Configuracoes.AsNoTracking().Where(c => c.Chave == chave).Select(c => c.Valor).FirstOrDefault();
        // A null from LerDecimal becomes 0, and the result is held to 0–100.
        return Math.Clamp(PdvRegras.LerDecimal(v) ?? 0, 0, 100);
    }

    // produto isento de serviço não entra na base; couvert só entra se não houver couvert no pedido ou se a config mandar
    private static decimal BaseServico(AppDbContext db, List<PedidoItem> itens)
    {
        var ids = itens.Select(i => i.ProdutoId).Distinct().ToList();
        var isentos = db.Produtos.AsNoTracking().Where(x => ids.Contains(x.Id) && x.SemTaxaServico).Select(x => x.Id).ToHashSet();
        // Cover charges stay in the base when the order has none, or when the setting is exactly
        // "sim".
        var comCouvert = !itens.Any(i => i.CouvertId != null)
            || db.Configuracoes.AsNoTracking().Any(c => c.Chave == ChaveTaxaNoCouvert && c.Valor == "sim");
        return itens.Where(i => !isentos.Contains(i.ProdutoId) && (comCouvert || i.CouvertId == null)).Sum(i => i.Total);
    }

    /// Crédito do pedido: pagamentos recebidos (menos estornos) que não foram encaminhados a uma venda aberta.
    private static decimal Creditos(AppDbContext db, int pedidoId)
    {
        var recebido = db.PedidoPagamentos.AsNoTracking().Where(x => x.PedidoId == pedidoId)
            .Sum(x => (decimal?)(x.Valor - x.ValorEstornado)) ?? 0;
        if (recebido == 0) return 0;
        var encaminhado = db.VendaPagamentos.AsNoTracking()
            .Where(v => v.Venda.Status == StatusVenda.Concluida && v.PedidoPagamentoId != null
                && db.PedidoPagamentos.Any(x => x.Id == v.PedidoPagamentoId && x.PedidoId == pedidoId))
            .Sum(v => (decimal?)v.Valor) ?? 0;
        return recebido - encaminhado;
    }

    /// Valor livre de um pagamento do PEDIDO: não encaminhado ao caixa via Recebimentos (VendaPagamento de venda aberta).
    internal static decimal CreditoDisponivel(AppDbContext db, PedidoPagamento pg)
    {
        var encaminhado = db.VendaPagamentos.AsNoTracking().Where(v => v.PedidoPagamentoId == pg.Id && v.Venda.Status == StatusVenda.Concluida).Sum(v => (decimal?)v.Valor) ?? 0;
        // Never below zero, even when more was forwarded than is left.
        return Math.Max(0, pg.Valor - pg.ValorEstornado - encaminhado);
    }

    /// Rateia um total entre pesos em centavos exatos — o resto do arredondamento cai no último.
    internal static decimal[] Ratear(decimal total, IReadOnlyList<decimal> pesos)
    {
        var partes = new decimal[pesos.Count];
        var soma = pesos.Sum(p => Math.Max(0, p));
        if (pesos.Count == 0) return partes;
        // With no positive weight, the whole total goes to the last slot.
        if (soma <= 0) { partes[^1] = total; return partes; }
        // só nos pesos POSITIVOS (e pulando os zerados do fim) — a sobra do arredondamento cai no último rateado, nunca num peso 0
        var ultimo = pesos.Count - 1;
        while (ultimo > 0 && pesos[ultimo] <= 0) ultimo--;
        var rateado = 0m;
        // Each part is truncated to cents, so the remainder goes to the last positive weight. For
        // example, 10 over 1, 1, 1 gives 3.33, 3.33 and 3.34.
        for (var i = 0; i < ultimo; i++)
        { partes[i] = Math.Truncate(total * Math.Max(0, pesos[i]) / soma * 100) / 100; rateado += partes[i]; }
        partes[ultimo] = total - rateado;
        return partes;
    }
}

// TotalPedido: a declaração completa está em TotalPedido.cs.
