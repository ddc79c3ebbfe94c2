/*
 * Holds the static mapping data and helper methods that AppDbContext uses to build its EF Core
 * model, along with the factory the dotnet ef tooling uses at design time. The data is kept in
 * plain tables rather than per-entity code. One table pairs entity types with table names. Another
 * maps foreign-key column aliases to the entity they point to. A set holds qualified Entity.Column
 * names, and a last table lists columns per older entity type. The three generic helpers each look
 * up properties of T by name on the ModelBuilder they receive. They set text columns without a
 * length, maximum lengths, or a CHECK constraint bound to a table name.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PrireFen.Dominio;

namespace PrireFen.Dados;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Each pair ties a domain entity type to a lowercase, underscore-separated table name. Names
    /// are not derived from the class name by a fixed rule, so every entry spells its name out:
    /// TerminalLoja maps to "terminais", and OsHistorico maps to the singular "os_historico".
    /// readonly only stops the field from being reassigned; the array's elements can still be
    /// replaced.
    /// </summary>
    private static readonly (Type Tipo, string Tabela)[] TabelasFase2 =
    [
        (typeof(Marca), "marcas"),
        (typeof(Colecao), "colecoes"),
        (typeof(FamiliaProduto), "familias_produto"),
        (typeof(GradeEixo), "grade_eixos"),
        (typeof(GradeValor), "grade_valores"),
        (typeof(ProdutoCodigo), "produto_codigos"),
        (typeof(ProdutoFoto), "produto_fotos"),
        (typeof(ProdutoComponente), "produto_componentes"),
        (typeof(ProdutoRelacionado), "produto_relacionados"),
        (typeof(AplicacaoVeicular), "aplicacoes_veiculares"),
        (typeof(ProdutoMedicamento), "produto_medicamentos"),
        (typeof(ProdutoSerie), "produto_series"),
        (typeof(ModeloEtiqueta), "modelos_etiqueta"),
        (typeof(CodigoNaoEncontrado), "codigos_nao_encontrados"),
        (typeof(TabelaPreco), "tabelas_preco"),
        (typeof(TabelaPrecoItem), "tabela_preco_itens"),
        (typeof(FaixaQuantidade), "faixas_quantidade"),
        (typeof(Promocao), "promocoes"),
        (typeof(PromocaoAlvo), "promocao_alvos"),
        (typeof(LotePreco), "lotes_preco"),
        (typeof(LotePrecoItem), "lote_preco_itens"),
        (typeof(EtiquetaPendente), "etiquetas_pendentes"),
        (typeof(EtiquetaRebaixa), "etiquetas_rebaixa"),
        (typeof(FidelidadeMovimento), "fidelidade_movimentos"),
        (typeof(VendaItemComponente), "venda_item_componentes"),
        (typeof(VendaItemLote), "venda_item_lotes"),
        (typeof(VendaItemComplemento), "venda_item_complementos"),
        (typeof(TicketTroca), "tickets_troca"),
        (typeof(OperacaoUnica), "operacoes_unicas"),
        (typeof(VendaPedido), "venda_pedidos"),
        (typeof(DevolucaoPagamento), "devolucao_pagamentos"),
        (typeof(ReceitaControlada), "receitas_controladas"),
        (typeof(VasilhameMovimento), "vasilhame_movimentos"),
        (typeof(LayoutToque), "layouts_toque"),
        (typeof(ContagemCaixa), "contagens_caixa"),
        (typeof(ContagemItem), "contagem_itens"),
        (typeof(CaixaForma), "caixa_formas"),
        (typeof(CaixaPausa), "caixa_pausas"),
        (typeof(DiferencaCaixa), "diferencas_caixa"),
        (typeof(PlanoCrediario), "planos_crediario"),
        (typeof(ContratoCrediario), "contratos_crediario"),
        (typeof(ContatoCliente), "contatos_cliente"),
        (typeof(Adiantamento), "adiantamentos"),
        (typeof(ReciboCaixa), "recibos_caixa"),
        (typeof(ReciboForma), "recibo_formas"),
        (typeof(TaxaCartao), "taxas_cartao"),
        (typeof(RecebivelCartao), "recebiveis_cartao"),
        (typeof(Recorrencia), "recorrencias"),
        (typeof(Ambiente), "ambientes"),
        (typeof(Mesa), "mesas"),
        (typeof(PedidoMesa), "pedido_mesas"),
        (typeof(EstacaoPreparo), "estacoes_preparo"),
        (typeof(EstacaoExcecao), "estacao_excecoes"),
        (typeof(Curso), "cursos"),
        (typeof(GrupoComplemento), "grupos_complemento"),
        (typeof(OpcaoComplemento), "opcoes_complemento"),
        (typeof(ProdutoGrupo), "produto_grupos"),
        (typeof(PedidoItemComplemento), "pedido_item_complementos"),
        (typeof(TicketPreparo), "tickets_preparo"),
        (typeof(PedidoPagamento), "pedido_pagamentos"),
        (typeof(PedidoPagamentoEstorno), "pedido_pagamento_estornos"),
        (typeof(Couvert), "couverts"),
        (typeof(SolicitacaoMesa), "solicitacoes_mesa"),
        (typeof(ChamadoMesa), "chamados_mesa"),
        (typeof(ReservaMesa), "reservas_mesa"),
        (typeof(ReservaMesaItem), "reserva_mesa_itens"),
        (typeof(FilaEspera), "fila_espera"),
        (typeof(ComandaCartao), "comandas_cartao"),
        (typeof(TurnoGarcom), "turnos_garcom"),
        (typeof(TipoPrato), "tipos_prato"),
        (typeof(RodizioRegra), "rodizio_regras"),
        (typeof(RodizioItem), "rodizio_itens"),
        (typeof(TurnoFrentista), "turnos_frentista"),
        (typeof(AreaEntrega), "areas_entrega"),
        (typeof(Viagem), "viagens"),
        (typeof(ViagemParada), "viagem_paradas"),
        (typeof(Colaborador), "colaboradores"),
        (typeof(DocumentoVenda), "documentos_venda"),
        (typeof(DocumentoVendaItem), "documento_venda_itens"),
        (typeof(ReservaEstoque), "reservas_estoque"),
        (typeof(InteresseProduto), "interesses_produto"),
        (typeof(Entrega), "entregas"),
        (typeof(EntregaItem), "entrega_itens"),
        (typeof(ObjetoCliente), "objetos_cliente"),
        (typeof(LembreteObjeto), "lembretes_objeto"),
        (typeof(OsSituacao), "os_situacoes"),
        (typeof(OrdemServico), "ordens_servico"),
        (typeof(OrdemServicoItem), "ordem_servico_itens"),
        (typeof(OsHistorico), "os_historico"),
        (typeof(Anexo), "anexos"),
        (typeof(RecursoAgenda), "recursos_agenda"),
        (typeof(EscalaColaborador), "escalas_colaborador"),
        (typeof(BloqueioAgenda), "bloqueios_agenda"),
        (typeof(ServicoColaborador), "servicos_colaborador"),
        (typeof(Agendamento), "agendamentos"),
        (typeof(AgendamentoServico), "agendamento_servicos"),
        (typeof(PacoteItem), "pacote_itens"),
        (typeof(PacoteCliente), "pacotes_cliente"),
        (typeof(PacoteSaldo), "pacote_saldos"),
        (typeof(RegraComissao), "regras_comissao"),
        (typeof(ComissaoLancamento), "comissao_lancamentos"),
        (typeof(FechamentoComissao), "fechamentos_comissao"),
        (typeof(MetaVenda), "metas_venda"),
        (typeof(VinculoFornecedor), "vinculos_fornecedor"),
        (typeof(PedidoCompra), "pedidos_compra"),
        (typeof(PedidoCompraItem), "pedido_compra_itens"),
        (typeof(NotaEntrada), "notas_entrada"),
        (typeof(NotaEntradaItem), "nota_entrada_itens"),
        (typeof(AgendaRecebimento), "agenda_recebimentos"),
        (typeof(ConferenciaLeitura), "conferencia_leituras"),
        (typeof(DevolucaoFornecedor), "devolucoes_fornecedor"),
        (typeof(DevolucaoFornecedorItem), "devolucao_fornecedor_itens"),
        (typeof(CreditoFornecedor), "creditos_fornecedor"),
        (typeof(Receita), "receitas"),
        (typeof(ReceitaItem), "receita_itens"),
        (typeof(OrdemProducao), "ordens_producao"),
        (typeof(OrdemProducaoItem), "ordem_producao_itens"),
        (typeof(ModeloTransformacao), "modelos_transformacao"),
        (typeof(ModeloTransformacaoItem), "modelo_transformacao_itens"),
        (typeof(Transformacao), "transformacoes"),
        (typeof(TransformacaoItem), "transformacao_itens"),
        (typeof(RegistroValidade), "registros_validade"),
        (typeof(TarefaLoja), "tarefas_loja"),
        (typeof(TerminalLoja), "terminais"),
        (typeof(DispositivoApp), "dispositivos_app"),
        (typeof(SessaoMobile), "sessoes_mobile"),
        (typeof(TarefaExecucao), "tarefas_execucao"),
        (typeof(SolicitacaoLiberacao), "solicitacoes_liberacao"),
        (typeof(ChamadoApoio), "chamados_apoio"),
        (typeof(Alerta), "alertas"),
        (typeof(ResumoVendaDia), "resumo_venda_dia"),
        (typeof(RupturaPeriodo), "ruptura_periodos"),
        (typeof(PerfilAcesso), "perfis_acesso"),
        (typeof(PerfilPermissao), "perfil_permissoes"),
        (typeof(UsuarioPermissao), "usuario_permissoes"),
        (typeof(ImportacaoLote), "importacoes_lote"),
    ];

    /// <summary>
    /// Apelido de coluna → o tipo da entidade que ele referencia, para as colunas
    /// cujo apelido não é o da classe-alvo.
    /// </summary>
    private static readonly Dictionary<string, Type> ApelidosFk = new()
    {
        ["PaiId"] = typeof(Produto),
        ["ComponenteId"] = typeof(Produto),
        ["RelacionadoId"] = typeof(Produto),
        ["InsumoId"] = typeof(Produto),
        ["DestinoId"] = typeof(Produto),
        ["ServicoId"] = typeof(Produto),
        ["PacoteId"] = typeof(Produto),
        ["ReferenciaId"] = typeof(Produto),
        ["EmbalagemProdutoId"] = typeof(Produto),
        ["VasilhameId"] = typeof(Produto),
        ["VendedorId"] = typeof(Colaborador),
        ["TecnicoId"] = typeof(Colaborador),
        ["EntregadorId"] = typeof(Colaborador),
        ["UsuarioId"] = typeof(Usuario),
        ["GarcomId"] = typeof(Usuario),
        ["GarcomPadraoId"] = typeof(Usuario),
        ["SolicitanteId"] = typeof(Usuario),
        ["UsuarioAtualId"] = typeof(Usuario),
        ["FrentistaId"] = typeof(Usuario),
        ["DocumentoId"] = typeof(DocumentoVenda),
        ["DocumentoItemId"] = typeof(DocumentoVendaItem),
        ["ObjetoId"] = typeof(ObjetoCliente),
        ["ContratoId"] = typeof(ContratoCrediario),
        ["RenegociadoParaId"] = typeof(ContratoCrediario),
        ["RenegociacaoDeId"] = typeof(ContratoCrediario),
        ["PlanoId"] = typeof(PlanoCrediario),
        ["CodigoId"] = typeof(ProdutoCodigo),
        ["OpcaoId"] = typeof(OpcaoComplemento),
        ["GrupoId"] = typeof(GrupoComplemento),
        ["EixoLinhaId"] = typeof(GradeEixo),
        ["EixoColunaId"] = typeof(GradeEixo),
        ["ValorLinhaId"] = typeof(GradeValor),
        ["ValorColunaId"] = typeof(GradeValor),
        ["FamiliaId"] = typeof(FamiliaProduto),
        ["EstacaoId"] = typeof(EstacaoPreparo),
        ["ProximaEstacaoId"] = typeof(EstacaoPreparo),
        ["SubstitutaId"] = typeof(EstacaoPreparo),
        ["SituacaoId"] = typeof(OsSituacao),
        ["PaiItemId"] = typeof(PedidoItem),
        ["GarantiaDeId"] = typeof(OrdemServico),
        ["RecursoId"] = typeof(RecursoAgenda),
        ["FechamentoId"] = typeof(FechamentoComissao),
        ["LiberacaoId"] = typeof(SolicitacaoLiberacao),
        ["ReciboId"] = typeof(ReciboCaixa),
        ["CaixaEstornoId"] = typeof(Caixa),
        ["VendaTrocaId"] = typeof(Venda),
        ["ModeloId"] = typeof(ModeloTransformacao),
    };

    /// <summary>
    /// Entries are written as the class name, a dot and the property name, such as
    /// "Anexo.EntidadeId". The set uses the default string comparer, so an entry matches only when
    /// case and spelling agree exactly with the C# names. Some entries overlap ApelidosFk. For
    /// example, DocumentoId maps to DocumentoVenda there, yet "Agendamento.DocumentoId" is listed
    /// here, so this entry is narrower than the alias.
    /// </summary>
    private static readonly HashSet<string> SemFk =
    [
        "DocumentoVenda.VendaId",
        "OrdemServico.VendaId",
        "Agendamento.VendaId",
        "Agendamento.OrdemServicoId",
        "Agendamento.DocumentoId",
        "ViagemParada.VendaId",
        "Anexo.EntidadeId",
        "OperacaoUnica.ResultadoId",
        "LembreteObjeto.OrdemServicoId",
        "Adiantamento.LancamentoCaixaId",
    ];

    /// <summary>
    /// Each entity type is paired with names of its columns. None of these 19 types appears in
    /// TabelasFase2. Columns are given as strings, so renaming a property is not caught by the
    /// compiler. Some names, such as EixoLinhaId or VendedorId, have an entry in ApelidosFk, while
    /// others, such as MarcaId or ConferidoPorId, do not.
    /// </summary>
    private static readonly (Type Entidade, string[] Colunas)[] FksEmAntigas =
    [
        (typeof(Produto), ["EixoLinhaId", "EixoColunaId", "ValorLinhaId", "ValorColunaId", "MarcaId", "ColecaoId", "FamiliaId", "FornecedorId", "EstacaoId", "CursoId", "VasilhameId"]),
        (typeof(Categoria), ["EstacaoId", "CursoId", "EmbalagemProdutoId"]),
        (typeof(HistoricoPreco), ["UsuarioId"]),
        (typeof(Usuario), ["PerfilAcessoId"]),
        (typeof(Caixa), ["UsuarioAtualId", "ConferidoPorId"]),
        (typeof(LancamentoCaixa), ["RecebidoPorId", "AutorizadoPorId", "ViagemId"]),
        (typeof(Venda), ["VendedorId", "TabelaPrecoId"]),
        (typeof(VendaItem), ["PromocaoId", "EtiquetaRebaixaId", "CodigoId", "VendedorId"]),
        (typeof(Cliente), ["TabelaPrecoId"]),
        (typeof(Recebimento), ["ReciboId"]),
        (typeof(VendaPagamento), ["PedidoPagamentoId", "AdiantamentoId", "ContratoId"]),
        (typeof(Devolucao), ["VendaTrocaId"]),
        (typeof(DevolucaoItem), ["LoteId"]),
        (typeof(Titulo), ["ContratoId", "RenegociadoParaId", "RecorrenciaId"]),
        (typeof(BaixaTitulo), ["CaixaId", "ReciboId"]),
        (typeof(InventarioItem), ["RecontadoPorId"]),
        (typeof(AutorizacaoSupervisor), ["LiberacaoId"]),
        (typeof(Pedido), ["MesaId", "GarcomId", "TaxaRemovidaPorId", "EntregadorId", "AreaEntregaId"]),
        (typeof(PedidoItem), ["PaiItemId", "EstacaoId", "CursoId", "PromocaoId", "CodigoId", "CanceladoPorId", "CouvertId"]),
    ];

    /// <summary>Mapeia as propriedades como <c>text</c>, sem limite de tamanho.</summary>
    private static void ColunasTextoSemLimite<T>(string[] props, ModelBuilder model) where T : class
    {
        // Each name is looked up as a property of T by string. HasColumnType sets the store type
        // to text. SetMaxLength(null) on the property metadata then clears any maximum length set
        // earlier, for instance by LimitesTamanho, so the model keeps no length that the text
        // column would not enforce. A later LimitesTamanho call on the same property would set a
        // length again, so the order of calls decides the result.
        foreach (var prop in props)
            model.Entity<T>().Property(prop).HasColumnType("text").Metadata.SetMaxLength(null);
    }

    /// <summary>Aplica o tamanho máximo de cada propriedade.</summary>
    private static void LimitesTamanho<T>((string Prop, int Tamanho)[] props, ModelBuilder model) where T : class
    {
        // Each tuple names a property of T and its limit. For example, ("Nome", 60) gives that
        // string column a length of 60, which the Npgsql provider renders as character
        // varying(60). A name repeated in the array is applied once per tuple, and the last
        // tuple's length wins.
        foreach (var (prop, tamanho) in props)
            model.Entity<T>().Property(prop).HasMaxLength(tamanho);
    }

    /// <summary>Declara um <c>CHECK</c> na tabela da entidade.</summary>
    private static void CheckConstraint<T>(string tabela, string nome, string sql, ModelBuilder model) where T : class
    {
        // ToTable both names the table and attaches the constraint. tabela must therefore be the
        // same name the entity is mapped to elsewhere, because a different value moves the entity
        // to that table. The sql text goes into the constraint as a raw SQL condition, so it must
        // refer to database column names rather than C# property names.
        model.Entity<T>().ToTable(tabela, t => t.HasCheckConstraint(nome, sql));
    }
}

/// <summary>
/// Criação de instância em tempo de design, usada pelo <c>dotnet ef</c>.
/// </summary>
public class DesignTimeFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    /// <summary>
    /// The dotnet ef tooling calls this to build the context without starting the application. args
    /// receives any extra arguments given to the tool and is not read here.
    /// </summary>
    public AppDbContext CreateDbContext(string[] args)
    {
        // The connection string names only a local host and a database called design, with no user
        // or password. Tool commands that actually open a connection depend on that server
        // accepting it.
        return new AppDbContext(Banco.Opcoes("Host=localhost;Database=design"));
    }
}
