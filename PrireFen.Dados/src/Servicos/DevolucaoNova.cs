using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O pedido de devolução vindo da tela: a venda, os itens e quanto de cada, o motivo, a forma de
/// reembolso, quem registra, quem autorizou e o caixa aberto do terminal (se houver).
/// </summary>
public sealed record DevolucaoNova(
    int VendaId,
    IReadOnlyList<ItemDevolucaoNovo> Itens,
    string Motivo,
    ReembolsoDevolucao Reembolso,
    int UsuarioId,
    int? AutorizadoPorId,
    int? CaixaId);

/// <summary>
/// Um item a devolver: o item da venda, a quantidade e se volta ao estoque (false = avariado).
/// </summary>
public sealed record ItemDevolucaoNovo(int VendaItemId, decimal Quantidade, bool VoltaEstoque);
