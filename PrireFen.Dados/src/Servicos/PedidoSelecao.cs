/*
 * Turns order data into Portuguese display text and turns local day ranges into UTC instants. Each
 * enum label falls back to the value's name, except sectors, which fall back to a dash. Situacao
 * and Rotulo build on these labels for a whole order.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static class PedidoTexto
{
    public static string Tipo(TipoPedido t) => t switch
    {
        TipoPedido.Comanda => "Comanda",
        TipoPedido.Mesa => "Mesa",
        TipoPedido.Balcao => "Balcão",
        TipoPedido.Delivery => "Delivery",
        TipoPedido.Retirada => "Retirada",
        TipoPedido.Totem => "Totem",
        _ => t.ToString()
    };

    /// <summary>
    /// Finalizado is shown as "Pago", not as a literal translation.
    /// </summary>
    public static string Status(StatusPedido s) => s switch
    {
        StatusPedido.Aberto => "Aberto",
        StatusPedido.EmPreparo => "Em preparo",
        StatusPedido.Pronto => "Pronto",
        StatusPedido.SaiuParaEntrega => "Saiu para entrega",
        StatusPedido.Entregue => "Entregue",
        StatusPedido.Finalizado => "Pago",
        StatusPedido.Cancelado => "Cancelado",
        _ => s.ToString()
    };

    public static string StatusItem(StatusItemPedido s) => s switch
    {
        StatusItemPedido.Pendente => "Pendente",
        StatusItemPedido.EmPreparo => "Em preparo",
        StatusItemPedido.PedidoPronto => "Pronto",
        StatusItemPedido.Entregue => "Entregue",
        StatusItemPedido.Cancelado => "Cancelado",
        _ => s.ToString()
    };

    public static string Setor(SetorPreparo s) => s switch
    {
        SetorPreparo.Cozinha => "Cozinha",
        SetorPreparo.Bar => "Bar",
        SetorPreparo.Padaria => "Padaria",
        _ => "—"
    };

    public static string Situacao(Pedido p)
    {
        var etapa = PedidoServico.EtapaPago(p);
        // If EtapaPago returns null, or a stage other than Aberto, EmPreparo or Pronto, the plain
        // status label is used. For example, stage Pronto gives "Pago · pronto".
        return etapa == null
            ? Status(p.Status)
            : etapa == StatusPedido.Aberto ? "Pago · na fila"
            : etapa == StatusPedido.EmPreparo ? "Pago · em preparo"
            : etapa == StatusPedido.Pronto ? "Pago · pronto"
            : Status(p.Status);
    }

    /// <summary>
    /// Types other than Comanda, Mesa and Delivery show the senha when it has a value. For example,
    /// Balcao with senha 12 gives "Balcão · senha 12". Without a senha, they show the Id.
    /// </summary>
    public static string Rotulo(Pedido p) => p.Tipo switch
    {
        TipoPedido.Comanda => $"Comanda {p.Identificador}",
        TipoPedido.Mesa => $"Mesa {p.Identificador}",
        TipoPedido.Delivery => $"Delivery nº {p.Id}",
        _ => p.Senha is int senha ? $"{Tipo(p.Tipo)} · senha {senha}" : $"{Tipo(p.Tipo)} nº {p.Id}"
    };
}

public static class Periodo
{
    /// <summary>
    /// Both inputs lose their time of day and are read as local whatever their Kind. The end
    /// becomes midnight after ate, so day 1 to day 3 yields the UTC start of day 1 and of day 4.
    /// </summary>
    public static (DateTime De, DateTime Ate) EmUtc(DateTime de, DateTime ate)
        => (DateTime.SpecifyKind(de.Date, DateTimeKind.Local).ToUniversalTime(),
            DateTime.SpecifyKind(ate.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime());
}
