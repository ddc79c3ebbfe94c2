using System.Diagnostics.CodeAnalysis;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Tudo o que precisa para fechar uma venda: os itens, a chave de
/// idempotência e os dados de contexto (caixa, usuário).
/// </summary>
public sealed record VendaRequisicao
{
	/// <summary>
	/// Chave, CaixaId and UsuarioId are required, so the compiler rejects any initializer that
	/// omits them; the other members fall back to their defaults.
	/// </summary>
	public required Guid Chave { get; init; }
	public required int CaixaId { get; init; }
	public required int UsuarioId { get; init; }
	/// <summary>
	/// Itens, Pagamentos, Pedidos and AbastecimentoIds default to empty lists when omitted, so a
	/// request built without them reads as empty rather than null.
	/// </summary>
	public IReadOnlyList<ItemVenda> Itens { get; init; } = [];
	/// <summary>
	/// Left unset, Desconto is zero.
	/// </summary>
	public decimal Desconto { get; init; }
	public IReadOnlyList<PagamentoNovo> Pagamentos { get; init; } = [];

	/// <summary>
	/// Nome digitado do cliente — vale quando a frente não escolhe um
	/// cadastro.
	/// </summary>
	public string? Cliente { get; init; }

	public int? ClienteId { get; init; }
	public int? VendedorId { get; init; }

	/// <summary>Tabela de preço promocional que vale — <c>null</c> é preço
	/// normal.</summary>
	public int? TabelaPrecoId { get; init; }

	/// <summary>Os pedidos cobrados nesta venda (conta junta de mesa,
	/// comanda).</summary>
	public IReadOnlyList<CobrancaPedido> Pedidos { get; init; } = [];

	public IReadOnlyList<int> AbastecimentoIds { get; init; } = [];
	public int? DocumentoId { get; init; }

	/// <summary>
	/// Pagamento à vista de uma O.S.
	/// </summary>
	public int? OrdemServicoId { get; init; }

	/// <summary>
	/// O agendamento de onde a venda nasce.
	/// </summary>
	public int? AgendamentoId { get; init; }

	public EntregaNova? Entrega { get; init; }
	public int? AutorizadoPorId { get; init; }
	public decimal? TotalEsperado { get; init; }
	public DateTime? MomentoPreco { get; init; }

	/// <summary>
	/// Left unset, this is false.
	/// </summary>
	public bool AceitarTotalMostrado { get; init; }

	/// <summary>
	/// O cliente pediu para viagem.
	/// </summary>
	public bool ParaViagem { get; init; }
	public string? Observacao { get; init; }

	/// <summary>O perfil da frente que está fechando a venda.</summary>
	public ModoVenda Modo { get; init; }

	/// <summary>Identificador de mesa ou comanda.</summary>
	public string? NumeroLocal { get; init; }

	/// <summary>
	/// A hora real do que foi vendido fora da tela; <c>null</c> é "agora".
	/// </summary>
	public DateTime? FeitaEm { get; init; }

	/// <summary>
	/// Total da contingência.
	/// </summary>
	public decimal? TotalContingencia { get; init; }
}
