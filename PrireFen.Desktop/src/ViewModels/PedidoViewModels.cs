using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Paleta dos selos de status de pedido/item — um só lugar para a UI inteira
/// (monitor do atendente, cozinha e tela de acompanhamento). Lê os pincéis do
/// tema atual, então muda de tom junto com o aplicativo.
/// </summary>
public static class PedidosTons
{
    /// <summary>
    /// Unknown tones, including "neutro", fall to the theme's plain background here and to
    /// TextoSuave in Cor.
    /// </summary>
    public static Brush Fundo(string tom) => Pincel(tom switch
    {
        "info" => "InfoSuave",
        "alerta" => "AlertaSuave",
        "verde" => "PrimariaSuave",
        "roxo" => "RoxoSuave",
        "perigo" => "PerigoSuave",
        _ => "Fundo",
    });

    public static Brush Cor(string tom) => Pincel(tom switch
    {
        "info" => "Info",
        "alerta" => "Alerta",
        "verde" => "PrimariaEscura",
        "roxo" => "Roxo",
        "perigo" => "Perigo",
        _ => "TextoSuave",
    });

    /// <summary>
    /// The resource is looked up on every read and not cached, so a theme change shows on the next
    /// read. With no running Application or no such key, the badge falls back to gray.
    /// </summary>
    private static Brush Pincel(string chave) => System.Windows.Application.Current?.TryFindResource(chave) as Brush
        ?? Brushes.Gray;

    /// <summary>
    /// Any status not listed, such as Entregue, maps to "neutro" and gets the default colours.
    /// </summary>
    public static string Tom(StatusPedido s) => s switch
    {
        StatusPedido.Aberto => "info",
        StatusPedido.EmPreparo => "alerta",
        StatusPedido.Pronto => "verde",
        StatusPedido.SaiuParaEntrega => "roxo",
        StatusPedido.Cancelado => "perigo",
        _ => "neutro",
    };

    public static string Tom(StatusItemPedido s) => s switch
    {
        StatusItemPedido.EmPreparo => "alerta",
        StatusItemPedido.PedidoPronto => "verde",
        StatusItemPedido.Cancelado => "perigo",
        StatusItemPedido.Pendente => "info",
        _ => "neutro",
    };

    /// <summary>Horários são guardados em UTC; a tela mostra na hora local.</summary>
    public static DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// The value is read as UTC whatever its Kind, so an Unspecified time from storage is not taken
    /// as local time.
    /// </summary>
    public static string Decorrido(DateTime utc)
    {
        // Negative spans from a future timestamp clamp to 0 and the minutes are truncated. For
        // example, 0 gives "agora", 45 gives "45 min" and 125 gives "2h05".
        int min = (int)Math.Max(0, (DateTime.UtcNow - DateTime.SpecifyKind(utc, DateTimeKind.Utc)).TotalMinutes);
        return min < 1 ? "agora" : min < 60 ? $"{min} min" : $"{min / 60}h{min % 60:00}";
    }
}

/// <summary>Cartão de uma comanda no monitor do atendente.</summary>
public class CartaoComanda
{
    public required Pedido Pedido { get; init; }

    public int Id => Pedido.Id;
    public string Tipo => PedidoTexto.Tipo(Pedido.Tipo).ToUpperInvariant();
    /// <summary>
    /// Without an Identificador the order Id is shown.
    /// </summary>
    public string Numero => Pedido.Identificador ?? Pedido.Id.ToString();
    public bool EhMesa => Pedido.Tipo == TipoPedido.Mesa;

    /// <summary>Valor cobrável desde o início da comanda (o caixa recebe aos poucos).</summary>
    public decimal Total => Pedido.Total;

    /// <summary>
    /// Cancelled items are excluded from the count and from ItensTexto.
    /// </summary>
    public int QtdItens => Pedido.Itens.Count(i => i.Status != StatusItemPedido.Cancelado);
    public int Pendentes => Pedido.Itens.Count(i => i.Status is StatusItemPedido.Pendente or StatusItemPedido.EmPreparo);
    /// <summary>
    /// Ready items with no sector are not counted as waiting to be served.
    /// </summary>
    public int Prontos => Pedido.Itens.Count(i => i.Status == StatusItemPedido.PedidoPronto && i.Setor != SetorPreparo.Nenhum);

    /// <summary>
    /// These classes raise no change notifications, so elapsed times refresh only when a binding
    /// re-reads them or the card is rebuilt.
    /// </summary>
    public string Tempo => "há " + PedidosTons.Decorrido(Pedido.CriadoEm);
    public string? Cliente => Pedido.ClienteNome;

    public string ItensTexto => QtdItens switch { 0 => "sem itens", 1 => "1 item", _ => $"{QtdItens} itens" };

    /// <summary>O que ele faz com a comanda agora: servir, aguardar ou nada.</summary>
    public string? Situacao => Prontos > 0 ? $"{Prontos} pronto(s) p/ servir" :
        Pendentes > 0 ? $"{Pendentes} em preparo" : null;
}

/// <summary>Uma linha da comanda com o status do item e o que ainda dá para fazer.</summary>
public class ItemLinha
{
    public required PedidoItem Item { get; init; }

    public int Id => Item.Id;
    public string Descricao => Item.Descricao;
    public decimal Quantidade => Item.Quantidade;
    public string Unidade => Item.Unidade;
    public decimal PrecoUnitario => Item.PrecoUnitario;
    public decimal Total => Item.Total;
    public string? Observacao => Item.Observacao;
    public bool Cancelado => Item.Status == StatusItemPedido.Cancelado;

    public string StatusTexto => PedidoTexto.StatusItem(Item.Status);
    public string SetorTexto => PedidoTexto.Setor(Item.Setor);
    public string Hora => PedidosTons.Local(Item.CriadoEm).ToString("HH:mm");

    public Brush SeloFundo => PedidosTons.Fundo(PedidosTons.Tom(Item.Status));
    public Brush SeloCor => PedidosTons.Cor(PedidosTons.Tom(Item.Status));
}

/// <summary>Uma linha do acompanhamento/painel de saída de pedidos.</summary>
public class PedidoLinha
{
    public required Pedido Pedido { get; init; }

    public int Id => Pedido.Id;

    /// <summary>
    /// O número que o cliente enxerga: a <c>Senha</c>, quando houver; caso
    /// contrário, "#" seguido do <c>Id</c>.
    /// </summary>
    public string Numero => Pedido.Senha is { } s
        ? s.ToString()
        : "#" + Pedido.Id;

    public string Tipo => PedidoTexto.Tipo(Pedido.Tipo);
    /// <summary>
    /// A missing name falls back to "Balcão" for counter orders and to "—" for every other type.
    /// </summary>
    public string Cliente => Pedido.ClienteNome ?? (Pedido.Tipo == TipoPedido.Balcao ? "Balcão" : "—");
    /// <summary>
    /// For delivery, only the non-blank parts of Bairro and Endereco are joined, so both blank
    /// gives an empty string. Other order types show the phone number, which may be null.
    /// </summary>
    public string Local => Pedido.Tipo == TipoPedido.Delivery
        ? string.Join(" · ", new[] { Pedido.Bairro, Pedido.Endereco }.Where(x => !string.IsNullOrWhiteSpace(x)))
        : Pedido.Telefone;
    /// <summary>Última etapa alcançada sem retrocesso — o que o cliente consulta no acompanhamento.</summary>
    public StatusPedido? EtapaPago => PedidoServico.EtapaPago(Pedido);
    /// <summary>O que será mostrado ao cliente (não o status técnico).</summary>
    public string StatusTexto => PedidoTexto.Situacao(Pedido);
    public decimal Total => Pedido.Total;
    public string Hora => PedidosTons.Local(Pedido.CriadoEm).ToString("dd/MM HH:mm");
    /// <summary>
    /// Previsao is empty when there is no forecast. In that case Atrasado is never true, because it
    /// needs a forecast earlier than UtcNow and a status other than Entregue.
    /// </summary>
    public string Previsao => Pedido.PrevisaoEm is { } p ? PedidosTons.Local(p).ToString("HH:mm") : "";
    /// <summary>Passou da previsão e ainda não foi entregue.</summary>
    public bool Atrasado => (Pedido.EmAberto || EtapaPago is not null) && Pedido.PrevisaoEm is { } p
                            && p < DateTime.UtcNow && Pedido.Status != StatusPedido.Entregue;

    public string? Entregador => Pedido.Entregador;

    /// <summary>As cores seguem a etapa alcançada, quando houver; senão, o status do pedido.</summary>
    public Brush SeloFundo => PedidosTons.Fundo(PedidosTons.Tom(EtapaPago ?? Pedido.Status));
    public Brush SeloCor => PedidosTons.Cor(PedidosTons.Tom(EtapaPago ?? Pedido.Status));
}

/// <summary>Item na tela da cozinha.</summary>
public class ItemCozinha
{
    public required PedidoItem Item { get; init; }

    public int Id => Item.Id;
    public string Texto => $"{Numero.Qtd(Item.Quantidade)}× {Item.Descricao}";
    public string? Observacao => Item.Observacao;
    public string SetorTexto => PedidoTexto.Setor(Item.Setor);
    public bool EmPreparo => Item.Status == StatusItemPedido.EmPreparo;
    public string Botao => EmPreparo ? "Pronto ✓" : "Iniciar";
    public string StatusTexto => PedidoTexto.StatusItem(Item.Status);

    public Brush SeloFundo => PedidosTons.Fundo(PedidosTons.Tom(Item.Status));
    public Brush SeloCor => PedidosTons.Cor(PedidosTons.Tom(Item.Status));
}

/// <summary>
/// Comanda na tela da cozinha. Uma por pedido — o KDS (Kitchen Display System)
/// mostra o pedido inteiro para o preparador gerenciar, não item avulso.
/// </summary>
public class CartaoCozinha
{
    public required int PedidoId { get; init; }
    public required string Rotulo { get; init; }   // "Balcão" ou "Mesa 3"
    public required string Tipo { get; init; }     // chave: balcao | delivery
    public string? Cliente { get; init; }
    public string? Observacao { get; init; }
    /// <summary>Quando o pedido entrou na esteira (CriadoEm de um item). Alimenta
    /// o tempo = agora − Desde e a faixa de gargalo.</summary>
    public required DateTime Desde { get; init; }
    /// <summary>O cliente já pagou o pedido inteiro (PIX confirmado ou Mercado Pago
    /// aprovado).</summary>
    public bool Pago { get; init; }
    public List<ItemCozinha> Itens { get; init; } = [];

    /// <summary>
    /// The minutes are truncated, so 10 min 59 s still counts as 10 and stays green. The band turns
    /// amber at 11 minutes and red at 21.
    /// </summary>
    public int Minutos => (int)Math.Max(0, (DateTime.UtcNow - DateTime.SpecifyKind(Desde, DateTimeKind.Utc)).TotalMinutes);
    public string Tempo => PedidosTons.Decorrido(Desde);

    /// <summary>
    /// Verde até 10 min, âmbar até 20, perigo depois — fora do padrão. Alimenta
    /// a faixa do cartão e o reconhecimento do gargalo.
    /// </summary>
    public string Tom => Minutos <= 10 ? "verde" : Minutos <= 20 ? "alerta" : "perigo";
    public Brush Faixa => PedidosTons.Cor(Tom);
    public Brush FaixaSuave => PedidosTons.Fundo(Tom);
}
