/*
 * Declares enums and service contracts shared by the data services. Several enums give a second
 * name to an existing value, so those names are interchangeable at run time. Each method of
 * IComissaoVenda, IFidelidadeVenda, ICreditoVenda, IFonteTrazer and IPacoteVenda receives an
 * AppDbContext from its caller instead of holding one, while IContingencia takes none.
 */
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;
/// <summary>
/// Values start at 1, so default(ModoAbastecimento), which is 0, matches no named member; the same
/// holds for ModoEtiquetaBalanca and SituacaoConciliacao.
/// </summary>
public enum ModoAbastecimento { Valor = 1, Litros = 2, Encerrante = 3 }
public enum ModoEtiquetaBalanca { Preco = 1, Peso = 2 }
/// <summary>
/// ComandaTemValoresPagos is the same value as ComandaPaga, so the two cannot be told apart at run
/// time and cannot both be case labels in one switch.
/// </summary>
public enum CondicaoRegra { ComandaPaga = 1, ComandaTemValoresPagos = ComandaPaga }
/// <summary>
/// Each channel is a distinct power of two, so channels combine with |: Mesa | Delivery is 2 + 16 =
/// 18. Zero means no channel, and the largest member, 512, fits in short.
/// </summary>
[Flags] public enum CanalVenda : short { Pdv = 1, Mesa = 2, Comanda = 4, Balcao = 8, Delivery = 16, Retirada = 32, Totem = 64, Vendedor = 128, QrMesa = 256, Consulta = 512 }
public interface IComissaoVenda
{
    void Gerar(AppDbContext db, Venda v);
    void Estornar(AppDbContext db, Venda v, Devolucao d);
    void LiberarPorBaixa(AppDbContext db, BaixaTitulo b);
}
public enum AgrupamentoFluxo { Diario, Mensal }
public enum TipoCodigoInterno
{
    /// <summary>
    /// The numbers are set explicitly and not in declaration order, so reordering members leaves
    /// their values unchanged; a new member needs its own unused number.
    /// </summary>
    Documento = 79, Suspensa = 83, PreVenda = 80, Agendamento = 65, Comanda = 77, Cupom = 86, Carne = 67, OrdemServico = 69, Entrega = 82, TicketTroca = 84, Vale = 71
}
public enum JanelaLoja { Hoje, Semana, Mes }
/// <summary>
/// Nao, Comanda, Sempre e Qualquer são outros nomes dos mesmos valores.
/// </summary>
public enum LiberacaoPagamento { Nunca, ComandaOuPedido, QualquerVenda, Nao = Nunca, Comanda = ComandaOuPedido, Sempre = QualquerVenda, Qualquer = QualquerVenda }
public interface IFidelidadeVenda
{
    decimal SaldoDisponivel(AppDbContext db, int clienteId);
    void Resgatar(AppDbContext db, Venda v, decimal valor, int usuarioId);
    void Creditar(AppDbContext db, Venda v);
    void Estornar(AppDbContext db, Venda v, Devolucao d);
}
public interface IContingencia
{
    bool Ligada { get; }
    EstadoConexao Estado { get; }
    LeituraCodigo Ler(string texto);
    DadosPreco DadosDePreco(IReadOnlyCollection<int> produtoIds);
    string Enfileirar(VendaRequisicao r, decimal total);
    (int quantidade, decimal total) Pendentes();
}
public enum EstadoConexao { Online, Instavel, Contingencia, Sincronizando }
public enum EstadoLicenca { Avaliacao, Licenciada, AVencer, EmCarencia, Bloqueada }
public enum FiltroItensInventario { Todos, Pendentes, Contados, Divergentes }
/// <summary>
/// Bytes equals Hex, so only Hex and Texto are distinct values.
/// </summary>
public enum FormatoCarga { Hex, Texto, Bytes = Hex }
public interface ICreditoVenda
{
    SimulacaoCrediario Simular(AppDbContext db, int planoId, decimal valor, int parcelas, DateOnly hoje, int? diaFixo);
    void ValidarLimite(AppDbContext db, Cliente travado, decimal valorPrazo, int usuarioId, int? autorizadoPorId);
    ContratoCrediario CriarContrato(AppDbContext db, Venda venda, Cliente travado, PagamentoNovo pag, int usuarioId, int? autorizadoPorId);
    void CancelarDaVenda(AppDbContext db, Venda venda, int usuarioId);
    decimal AbaterDevolucao(AppDbContext db, Venda venda, decimal valor, int usuarioId);
}
public interface IFonteTrazer
{
    string Chave { get; }
    string Rotulo { get; }
    string Modulo { get; }
    IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite);
    ItemTrazer PorCodigo(AppDbContext db, CodigoInterno codigo);
}
public interface IPacoteVenda
{
    void Criar(AppDbContext db, Venda v);
    void Usar(AppDbContext db, int pacoteSaldoId, Venda v);
    void Estornar(AppDbContext db, Venda v);
}
public enum MotivoBloqueio { Nenhum, AvaliacaoEncerrada, LicencaVencida }
public enum NaturezaItem { Mercadoria, Servico, Kit, Ingrediente, FeitoAoVender, FeitoAoProduzir }
public enum SituacaoConciliacao { JaImportado = 1, Correspondencia = 2, Nova = 3, AnteriorAoSaldoInicial = 4 }
public enum SituacaoFiltroTitulo { EmAberto, Aberto, Parcial, Pago, Cancelado, Todos }
/// <summary>
/// Ok, Transitorio e Desconhecido são outros nomes de Estavel, Instavel e Invalido; Indisponivel é a
/// balança que não pôde ser lida.
/// </summary>
public enum SituacaoPeso { Estavel, Instavel, Negativo, Sobrecarga, Invalido, Indisponivel,
    Ok = Estavel, Transitorio = Instavel, Desconhecido = Invalido }
public enum TipoLeitura { Nenhum, Produto, Embalagem, BalancaPreco, BalancaPeso, Rebaixa, Serie, Pai, Interno }
public enum TipoOpcao { SimNao, Texto, Inteiro, Decimal, Escolha, Segredo }
public enum UsoLeitura { Venda, Estoque }
