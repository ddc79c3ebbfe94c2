/*
 * Exposes many entity types as sets on the database context, each property returning the context's
 * Set<T>() for its type. Because the class is partial, these members join whatever configuration
 * the other parts of AppDbContext declare. The properties hold no state of their own and read
 * Set<T>() each time. Callers query through a property with LINQ or stage Add, Update and Remove
 * calls on it. Those changes reach the database only when SaveChanges later runs on the same
 * context instance.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Each property is expression-bodied and has no setter. EF Core's DbSet discovery still finds
    /// public get-only DbSet properties and adds their entity types to the model. The context's set
    /// initializer skips them because they have no setter, so every read calls Set&lt;Marca&gt;(),
    /// which EF Core caches per context and entity type.
    /// </summary>
    public DbSet<Marca> Marcas => Set<Marca>();
    public DbSet<Colecao> Colecoes => Set<Colecao>();
    public DbSet<FamiliaProduto> FamiliasProduto => Set<FamiliaProduto>();
    public DbSet<GradeEixo> GradeEixos => Set<GradeEixo>();
    public DbSet<GradeValor> GradeValores => Set<GradeValor>();
    /// <summary>
    /// Unless the model configuration sets a table name explicitly, EF Core's convention names the
    /// table after the DbSet property, not the entity type. Renaming a property here can therefore
    /// change the table the type maps to.
    /// </summary>
    public DbSet<ProdutoCodigo> ProdutoCodigos => Set<ProdutoCodigo>();
    public DbSet<ProdutoFoto> ProdutoFotos => Set<ProdutoFoto>();
    public DbSet<ProdutoComponente> ProdutoComponentes => Set<ProdutoComponente>();
    public DbSet<ProdutoRelacionado> ProdutoRelacionados => Set<ProdutoRelacionado>();
    public DbSet<AplicacaoVeicular> AplicacoesVeiculares => Set<AplicacaoVeicular>();
    public DbSet<ProdutoMedicamento> ProdutoMedicamentos => Set<ProdutoMedicamento>();
    public DbSet<ProdutoSerie> ProdutoSeries => Set<ProdutoSerie>();
    public DbSet<ModeloEtiqueta> ModelosEtiqueta => Set<ModeloEtiqueta>();
    public DbSet<CodigoNaoEncontrado> CodigosNaoEncontrados => Set<CodigoNaoEncontrado>();
    /// <summary>
    /// Reading a property costs nothing and starts no query. A query runs only when the LINQ
    /// expression built on the set is enumerated or awaited.
    /// </summary>
    public DbSet<TabelaPreco> TabelasPreco => Set<TabelaPreco>();
    public DbSet<TabelaPrecoItem> TabelaPrecoItens => Set<TabelaPrecoItem>();
    public DbSet<FaixaQuantidade> FaixasQuantidade => Set<FaixaQuantidade>();
    public DbSet<Promocao> Promocoes => Set<Promocao>();
    public DbSet<PromocaoAlvo> PromocaoAlvos => Set<PromocaoAlvo>();
    public DbSet<LotePreco> LotesPreco => Set<LotePreco>();
    public DbSet<LotePrecoItem> LotePrecoItens => Set<LotePrecoItem>();
    public DbSet<EtiquetaPendente> EtiquetasPendentes => Set<EtiquetaPendente>();
    public DbSet<EtiquetaRebaixa> EtiquetasRebaixa => Set<EtiquetaRebaixa>();
    public DbSet<FidelidadeMovimento> FidelidadeMovimentos => Set<FidelidadeMovimento>();
    /// <summary>
    /// Entities loaded through these sets are tracked by the context by default. Reading many rows
    /// from one set in a long-lived context grows its change tracker; AsNoTracking on the query
    /// avoids that.
    /// </summary>
    public DbSet<VendaItemComponente> VendaItemComponentes => Set<VendaItemComponente>();
    public DbSet<VendaItemLote> VendaItemLotes => Set<VendaItemLote>();
    public DbSet<VendaItemComplemento> VendaItemComplementos => Set<VendaItemComplemento>();
    public DbSet<TicketTroca> TicketsTroca => Set<TicketTroca>();
    public DbSet<OperacaoUnica> OperacoesUnicas => Set<OperacaoUnica>();
    public DbSet<VendaPedido> VendaPedidos => Set<VendaPedido>();
    public DbSet<DevolucaoPagamento> DevolucaoPagamentos => Set<DevolucaoPagamento>();
    public DbSet<ReceitaControlada> ReceitasControladas => Set<ReceitaControlada>();
    public DbSet<VasilhameMovimento> VasilhameMovimentos => Set<VasilhameMovimento>();
    public DbSet<LayoutToque> LayoutsToque => Set<LayoutToque>();
    public DbSet<ContagemCaixa> ContagensCaixa => Set<ContagemCaixa>();
    public DbSet<ContagemItem> ContagemItens => Set<ContagemItem>();
    /// <summary>
    /// Find on a set first checks entities this context already tracks, matching on the type's
    /// primary key. It queries the database only when no tracked match exists.
    /// </summary>
    public DbSet<CaixaForma> CaixaFormas => Set<CaixaForma>();
    public DbSet<CaixaPausa> CaixaPausas => Set<CaixaPausa>();
    public DbSet<DiferencaCaixa> DiferencasCaixa => Set<DiferencaCaixa>();
    public DbSet<PlanoCrediario> PlanosCrediario => Set<PlanoCrediario>();
    public DbSet<ContratoCrediario> ContratosCrediario => Set<ContratoCrediario>();
    public DbSet<ContatoCliente> ContatosCliente => Set<ContatoCliente>();
    public DbSet<Adiantamento> Adiantamentos => Set<Adiantamento>();
    public DbSet<ReciboCaixa> RecibosCaixa => Set<ReciboCaixa>();
    public DbSet<ReciboForma> ReciboFormas => Set<ReciboForma>();
    public DbSet<TaxaCartao> TaxasCartao => Set<TaxaCartao>();
    public DbSet<RecebivelCartao> RecebiveisCartao => Set<RecebivelCartao>();
    public DbSet<Recorrencia> Recorrencias => Set<Recorrencia>();
    /// <summary>
    /// Remove on a set only marks the entity as deleted. The row is removed when SaveChanges runs,
    /// and any cascade to dependent rows follows the model configuration.
    /// </summary>
    public DbSet<Ambiente> Ambientes => Set<Ambiente>();
    public DbSet<Mesa> Mesas => Set<Mesa>();
    public DbSet<PedidoMesa> PedidoMesas => Set<PedidoMesa>();
    public DbSet<EstacaoPreparo> EstacoesPreparo => Set<EstacaoPreparo>();
    public DbSet<EstacaoExcecao> EstacaoExcecoes => Set<EstacaoExcecao>();
    public DbSet<Curso> Cursos => Set<Curso>();
    public DbSet<GrupoComplemento> GruposComplemento => Set<GrupoComplemento>();
    public DbSet<OpcaoComplemento> OpcoesComplemento => Set<OpcaoComplemento>();
    public DbSet<ProdutoGrupo> ProdutoGrupos => Set<ProdutoGrupo>();
    public DbSet<PedidoItemComplemento> PedidoItemComplementos => Set<PedidoItemComplemento>();
    public DbSet<TicketPreparo> TicketsPreparo => Set<TicketPreparo>();
    public DbSet<PedidoPagamento> PedidoPagamentos => Set<PedidoPagamento>();
    public DbSet<PedidoPagamentoEstorno> PedidoPagamentoEstornos => Set<PedidoPagamentoEstorno>();
    public DbSet<Couvert> Couverts => Set<Couvert>();
    public DbSet<SolicitacaoMesa> SolicitacoesMesa => Set<SolicitacaoMesa>();
    public DbSet<ChamadoMesa> ChamadosMesa => Set<ChamadoMesa>();
    public DbSet<ReservaMesa> ReservasMesa => Set<ReservaMesa>();
    public DbSet<ReservaMesaItem> ReservaMesaItens => Set<ReservaMesaItem>();
    /// <summary>
    /// The property has the same name as its type, FilaEspera. Under the property-name convention,
    /// the table takes that singular name rather than a plural one.
    /// </summary>
    public DbSet<FilaEspera> FilaEspera => Set<FilaEspera>();
    public DbSet<ComandaCartao> ComandasCartao => Set<ComandaCartao>();
    public DbSet<TurnoGarcom> TurnosGarcom => Set<TurnoGarcom>();
    public DbSet<TipoPrato> TiposPrato => Set<TipoPrato>();
    public DbSet<RodizioRegra> RodizioRegras => Set<RodizioRegra>();
    public DbSet<RodizioItem> RodizioItens => Set<RodizioItem>();
    public DbSet<TurnoFrentista> TurnosFrentista => Set<TurnoFrentista>();
    public DbSet<AreaEntrega> AreasEntrega => Set<AreaEntrega>();
    public DbSet<Viagem> Viagens => Set<Viagem>();
    public DbSet<ViagemParada> ViagemParadas => Set<ViagemParada>();
    public DbSet<Colaborador> Colaboradores => Set<Colaborador>();
    /// <summary>
    /// A DbContext instance, and with it every set here, does not support concurrent operations
    /// from several threads. Parallel queries need separate context instances.
    /// </summary>
    public DbSet<DocumentoVenda> DocumentosVenda => Set<DocumentoVenda>();
    public DbSet<DocumentoVendaItem> DocumentoVendaItens => Set<DocumentoVendaItem>();
    public DbSet<ReservaEstoque> ReservasEstoque => Set<ReservaEstoque>();
    public DbSet<InteresseProduto> InteressesProduto => Set<InteresseProduto>();
    public DbSet<Entrega> Entregas => Set<Entrega>();
    public DbSet<EntregaItem> EntregaItens => Set<EntregaItem>();
    public DbSet<ObjetoCliente> ObjetosCliente => Set<ObjetoCliente>();
    public DbSet<LembreteObjeto> LembretesObjeto => Set<LembreteObjeto>();
    public DbSet<OsSituacao> OsSituacoes => Set<OsSituacao>();
    public DbSet<OrdemServico> OrdensServico => Set<OrdemServico>();
    public DbSet<OrdemServicoItem> OrdemServicoItens => Set<OrdemServicoItem>();
    /// <summary>
    /// OsHistorico also shares its type's name. As with FilaEspera, the mapped table follows the
    /// property name unless it is configured elsewhere.
    /// </summary>
    public DbSet<OsHistorico> OsHistorico => Set<OsHistorico>();
    public DbSet<Anexo> Anexos => Set<Anexo>();
    public DbSet<RecursoAgenda> RecursosAgenda => Set<RecursoAgenda>();
    public DbSet<EscalaColaborador> EscalasColaborador => Set<EscalaColaborador>();
    public DbSet<BloqueioAgenda> BloqueiosAgenda => Set<BloqueioAgenda>();
    public DbSet<ServicoColaborador> ServicosColaborador => Set<ServicoColaborador>();
    public DbSet<Agendamento> Agendamentos => Set<Agendamento>();
    public DbSet<AgendamentoServico> AgendamentoServicos => Set<AgendamentoServico>();
    public DbSet<PacoteItem> PacoteItens => Set<PacoteItem>();
    public DbSet<PacoteCliente> PacotesCliente => Set<PacoteCliente>();
    public DbSet<PacoteSaldo> PacoteSaldos => Set<PacoteSaldo>();
    public DbSet<RegraComissao> RegrasComissao => Set<RegraComissao>();
    public DbSet<ComissaoLancamento> ComissaoLancamentos => Set<ComissaoLancamento>();
    public DbSet<FechamentoComissao> FechamentosComissao => Set<FechamentoComissao>();
    public DbSet<MetaVenda> MetasVenda => Set<MetaVenda>();
    public DbSet<VinculoFornecedor> VinculosFornecedor => Set<VinculoFornecedor>();
    /// <summary>
    /// Attach on a set starts tracking an entity as unchanged without querying. Only properties
    /// modified afterwards are written by SaveChanges.
    /// </summary>
    public DbSet<PedidoCompra> PedidosCompra => Set<PedidoCompra>();
    public DbSet<PedidoCompraItem> PedidoCompraItens => Set<PedidoCompraItem>();
    public DbSet<NotaEntrada> NotasEntrada => Set<NotaEntrada>();
    public DbSet<NotaEntradaItem> NotaEntradaItens => Set<NotaEntradaItem>();
    public DbSet<AgendaRecebimento> AgendaRecebimentos => Set<AgendaRecebimento>();
    public DbSet<ConferenciaLeitura> ConferenciaLeituras => Set<ConferenciaLeitura>();
    public DbSet<DevolucaoFornecedor> DevolucoesFornecedor => Set<DevolucaoFornecedor>();
    public DbSet<DevolucaoFornecedorItem> DevolucaoFornecedorItens => Set<DevolucaoFornecedorItem>();
    public DbSet<CreditoFornecedor> CreditosFornecedor => Set<CreditoFornecedor>();
    public DbSet<Receita> Receitas => Set<Receita>();
    public DbSet<ReceitaItem> ReceitaItens => Set<ReceitaItem>();
    public DbSet<OrdemProducao> OrdensProducao => Set<OrdemProducao>();
    public DbSet<OrdemProducaoItem> OrdemProducaoItens => Set<OrdemProducaoItem>();
    public DbSet<ModeloTransformacao> ModelosTransformacao => Set<ModeloTransformacao>();
    public DbSet<ModeloTransformacaoItem> ModeloTransformacaoItens => Set<ModeloTransformacaoItem>();
    public DbSet<Transformacao> Transformacoes => Set<Transformacao>();
    public DbSet<TransformacaoItem> TransformacaoItens => Set<TransformacaoItem>();
    public DbSet<RegistroValidade> RegistrosValidade => Set<RegistroValidade>();
    public DbSet<TarefaLoja> TarefasLoja => Set<TarefaLoja>();
    /// <summary>
    /// Terminais does not match its type name, TerminalLoja. Under the property-name convention the
    /// table follows the property, so code that assumes a table named after the type would look in
    /// the wrong place.
    /// </summary>
    public DbSet<TerminalLoja> Terminais => Set<TerminalLoja>();
    public DbSet<DispositivoApp> DispositivosApp => Set<DispositivoApp>();
    public DbSet<SessaoMobile> SessoesMobile => Set<SessaoMobile>();
    public DbSet<TarefaExecucao> TarefasExecucao => Set<TarefaExecucao>();
    public DbSet<SolicitacaoLiberacao> SolicitacoesLiberacao => Set<SolicitacaoLiberacao>();
    public DbSet<ChamadoApoio> ChamadosApoio => Set<ChamadoApoio>();
    public DbSet<Alerta> Alertas => Set<Alerta>();
    /// <summary>
    /// ResumoVendaDia keeps the singular type name as its property name, so its conventional table
    /// name is singular too.
    /// </summary>
    public DbSet<ResumoVendaDia> ResumoVendaDia => Set<ResumoVendaDia>();
    public DbSet<RupturaPeriodo> RupturaPeriodos => Set<RupturaPeriodo>();
    /// <summary>
    /// Add on a set marks the entity, and any new entities reachable through its navigations, as
    /// added. All of them are inserted together by the next SaveChanges.
    /// </summary>
    public DbSet<PerfilAcesso> PerfisAcesso => Set<PerfilAcesso>();
    public DbSet<PerfilPermissao> PerfilPermissoes => Set<PerfilPermissao>();
    public DbSet<UsuarioPermissao> UsuarioPermissoes => Set<UsuarioPermissao>();
    /// <summary>
    /// A new entity type follows the same pattern: declaring its property here puts the type in the
    /// model. The database schema must then contain the matching table before queries against the
    /// new set can succeed.
    /// </summary>
    public DbSet<ImportacaoLote> ImportacoesLote => Set<ImportacaoLote>();
}
