/*
 * Builds the Entity Framework Core model for the entity types listed in TabelasFase2, and adds
 * foreign keys to the older tables listed in FksEmAntigas. The order of steps matters. Table
 * mapping and explicit relationships come first. Then foreign keys are generated by naming
 * convention and their delete behaviour is normalized. After that come column types and lengths,
 * PostgreSQL check constraints and indexes, and finally the enum storage type. Every step works on
 * the same ModelBuilder, so a later step sees, and may override, what an earlier one set.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados;

public partial class AppDbContext
{
    /// <summary>
    /// Runs while the model is built and only changes metadata on the ModelBuilder it receives.
    /// Several loops below read foreign keys and properties created by earlier steps, so moving a
    /// block can change the resulting schema.
    /// </summary>
    private static void ConfigurarFase2(ModelBuilder m)
    {
        // Each TabelasFase2 entry pairs a CLR type with its table name. Calling m.Entity(tipo)
        // also adds the type to the model, which the convention loops further down depend on.
        foreach (var (tipo, tabela) in AppDbContext.TabelasFase2) m.Entity(tipo).ToTable(tabela);

        // 1:1 com a chave na própria tabela de extensão.
        m.Entity<ProdutoFoto>(e =>
        {
            // The key is the product's own id, not a new one. ValueGeneratedNever stops EF from
            // treating this single int key as database-generated, so the caller must set ProdutoId
            // before insert.
            e.HasKey(x => x.ProdutoId); e.Property(x => x.ProdutoId).ValueGeneratedNever();
            // There is no navigation on either side. Deleting a Produto deletes its photo row with
            // it, and the unique foreign key keeps it at one photo row per product.
            e.HasOne<Produto>().WithOne().HasForeignKey<ProdutoFoto>(x => x.ProdutoId).OnDelete(DeleteBehavior.Cascade);
        });
        m.Entity<ProdutoMedicamento>(e =>
        {
            // Same one-to-one pattern as the photo: one row per product, with the key supplied by
            // the caller.
            e.HasKey(x => x.ProdutoId); e.Property(x => x.ProdutoId).ValueGeneratedNever();
            e.HasOne<Produto>().WithOne().HasForeignKey<ProdutoMedicamento>(x => x.ProdutoId).OnDelete(DeleteBehavior.Cascade);
        });
        m.Entity<RodizioRegra>(e =>
        {
            // Same pattern again, giving at most one RodizioRegra per product, removed with the
            // product.
            e.HasKey(x => x.ProdutoId); e.Property(x => x.ProdutoId).ValueGeneratedNever();
            e.HasOne<Produto>().WithOne().HasForeignKey<RodizioRegra>(x => x.ProdutoId).OnDelete(DeleteBehavior.Cascade);
        });

        // Chaves sem Id.
        m.Entity<OperacaoUnica>().HasKey(x => x.Chave);
        // The name is the key, so there is exactly one execution row per task name, and saving a
        // second row with the same name fails.
        m.Entity<TarefaExecucao>().HasKey(x => x.Nome);
        // One summary row per day and product. The index on (ProdutoId, Data) further down serves
        // lookups that start from the product.
        m.Entity<ResumoVendaDia>().HasKey(x => new { x.Data, x.ProdutoId });
        m.Entity<VendaPedido>(e =>
        {
            // The composite key lets a pedido be linked to a venda only once.
            e.HasKey(x => new { x.VendaId, x.PedidoId });
            // Because Venda has the PedidosCobrados navigation, the Restrict loop below leaves
            // this Cascade alone, and deleting a Venda removes its links.
            e.HasOne<Venda>().WithMany(v => v.PedidosCobrados).HasForeignKey(x => x.VendaId).OnDelete(DeleteBehavior.Cascade);
        });

        m.Entity<Produto>(e =>
        {
            // Restrict means a product that still has variations cannot be deleted until they are
            // removed or moved.
            e.HasOne(x => x.Pai).WithMany(x => x.Variacoes).HasForeignKey(x => x.PaiId).OnDelete(DeleteBehavior.Restrict);
            // Disponivel gets no column, so it is never stored or read from the database.
            e.Ignore(x => x.Disponivel);
        });
        // Suspenso is left unmapped, like Disponivel above.
        m.Entity<Caixa>().Ignore(x => x.Suspenso);
        // TotalSemServico is not mapped to any column.
        m.Entity<Venda>().Ignore(x => x.TotalSemServico);

        // An Ambiente that still has mesas cannot be deleted.
        m.Entity<Ambiente>().HasMany(x => x.Mesas).WithOne().HasForeignKey(x => x.AmbienteId).OnDelete(DeleteBehavior.Restrict);

        // Referências sem navegação no modelo.
        CriarFk(m, typeof(Transformacao), nameof(Transformacao.OrigemId), typeof(Produto));
        // OrigemId points at Produto, so the principal type is given explicitly here rather than
        // left to the convention loop.
        CriarFk(m, typeof(ModeloTransformacao), nameof(ModeloTransformacao.OrigemId), typeof(Produto));
        // This is a self-reference: a document's OrigemId points at another DocumentoVenda.
        CriarFk(m, typeof(DocumentoVenda), nameof(DocumentoVenda.OrigemId), typeof(DocumentoVenda));

        // The foreign key name comes from nameof on one type but is applied to all three by
        // string. Each of the three types must keep a property named VendaItemId.
        foreach (var tipo in new[] { typeof(VendaItemComponente), typeof(VendaItemLote), typeof(VendaItemComplemento) })
            m.Entity(tipo).HasOne(typeof(VendaItem)).WithMany()
                .HasForeignKey(nameof(VendaItemComponente.VendaItemId)).OnDelete(DeleteBehavior.Cascade);

        // FKs por convenção: as colunas `*Id` inteiras dos tipos da Fase 2, exceto as listadas em `SemFk`.
        foreach (var t in AppDbContext.TabelasFase2)
            foreach (var p in m.Entity(t.Tipo).Metadata.GetProperties().ToList())
                if (p.Name.EndsWith("Id", StringComparison.Ordinal) && p.Name != "Id" && (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(int)
                    && !AppDbContext.SemFk.Contains(t.Tipo.Name + "." + p.Name))
                    CriarFk(m, t.Tipo, p.Name);

        // FKs em tabelas herdadas de versão anterior.
        foreach (var (t, props) in AppDbContext.FksEmAntigas)
            foreach (var p in props) CriarFk(m, t, p);

        // This step normalizes delete behaviour after all foreign keys exist. It applies to keys
        // with no collection navigation from the principal that are not one-to-one. They are set
        // to Restrict, so deleting a referenced row fails instead of cascading. Explicit
        // one-to-one extensions (unique) and VendaPedido (has navigation) keep Cascade. The three
        // VendaItem child types are left for the next loop.
        foreach (var t in AppDbContext.TabelasFase2)
            foreach (var fk in m.Entity(t.Tipo).Metadata.GetForeignKeys())
                if (fk.PrincipalToDependent == null && !fk.IsUnique
                    && t.Tipo != typeof(VendaItemComponente) && t.Tipo != typeof(VendaItemLote) && t.Tipo != typeof(VendaItemComplemento))
                    fk.DeleteBehavior = DeleteBehavior.Restrict;

        // For the three VendaItem children, only the key to VendaItem cascades. A foreign key to
        // any other principal, for example a lot, becomes Restrict. Deleting the item removes its
        // children, but a referenced lot cannot be deleted while it is still in use.
        foreach (var tipo in new[] { typeof(VendaItemComponente), typeof(VendaItemLote), typeof(VendaItemComplemento) })
            foreach (var fk in m.Entity(tipo).Metadata.GetForeignKeys())
                fk.DeleteBehavior = fk.PrincipalEntityType.ClrType == typeof(VendaItem) ? DeleteBehavior.Cascade : DeleteBehavior.Restrict;

        // Colunas `*Json` ficam sem limite, como texto.
        foreach (var et in m.Model.GetEntityTypes())
            foreach (var p in et.GetProperties())
                if (p.ClrType == typeof(string) && p.Name.EndsWith("Json", StringComparison.Ordinal))
                {
                    // This covers every entity type in the model, not only the TabelasFase2 types.
                    // A string property such as ConfigJson loses any length limit.
                    p.SetMaxLength(null);
                    // Together with the null max length, the column is created as PostgreSQL text
                    // instead of varchar(n).
                    p.SetColumnType("text");
                }

        // This is a local helper that captures m. It maps each named property of T to a text
        // column. The names go through nameof at the call sites, so renaming a property breaks the
        // build instead of the mapping.
        void ColunasTexto<T>(string[] colunas) where T : class
        {
            foreach (var coluna in colunas) m.Entity<T>().Property(coluna).HasColumnType("text");
        }
        // This helper sets varchar(n) lengths by property name. EF does not check lengths before
        // saving, so an over-long value fails at the database when the changes are saved.
        void TamanhosMaximos<T>((string Coluna, int Max)[] extra) where T : class
        {
            foreach (var (coluna, max) in extra) m.Entity<T>().Property(coluna).HasMaxLength(max);
        }

        // Configuracao.Valor is unbounded text, while Chave is capped at 120 characters.
        ColunasTexto<Configuracao>([nameof(Configuracao.Valor)]);
        TamanhosMaximos<Configuracao>([(nameof(Configuracao.Chave), 120)]);
        ColunasTexto<NotaEntrada>([nameof(NotaEntrada.Xml)]);
        ColunasTexto<AreaEntrega>([nameof(AreaEntrega.Bairros)]);
        ColunasTexto<Receita>([nameof(Receita.ModoPreparo)]);
        ColunasTexto<OsHistorico>([nameof(Dominio.OsHistorico.Texto)]);
        ColunasTexto<ContatoCliente>([nameof(ContatoCliente.Texto)]);
        ColunasTexto<OrdemServico>([nameof(OrdemServico.Defeito), nameof(OrdemServico.Laudo), nameof(OrdemServico.Solucao), nameof(OrdemServico.ObservacaoInterna)]);
        TamanhosMaximos<MovimentoEstoque>([(nameof(MovimentoEstoque.Origem), 30)]);
        TamanhosMaximos<LogAuditoria>([(nameof(LogAuditoria.Origem), 30)]);
        TamanhosMaximos<AutorizacaoSupervisor>([(nameof(AutorizacaoSupervisor.Metodo), 30)]);
        // Cep is 9 characters, enough for a postal code written with its hyphen, such as
        // "12345-678".
        TamanhosMaximos<Pedido>([(nameof(Pedido.Origem), 30), (nameof(Pedido.Apelido), 40), (nameof(Pedido.Localizador), 20), (nameof(Pedido.Cep), 9)]);
        TamanhosMaximos<VendaItem>([(nameof(VendaItem.Unidade), 10), (nameof(VendaItem.UnidadeVendida), 10)]);
        TamanhosMaximos<PedidoItem>([(nameof(PedidoItem.Unidade), 10)]);
        TamanhosMaximos<DocumentoVendaItem>([(nameof(DocumentoVendaItem.Unidade), 10)]);
        // These calls run after the Json loop, so they only affect the properties named here.
        TamanhosMaximos<Produto>([(nameof(Produto.DescricaoCardapio), 500), (nameof(Produto.Referencia), 60), (nameof(Produto.Localizacao), 40), (nameof(Produto.UnidadeConteudo), 10), (nameof(Produto.UnidadeRendimento), 10)]);
        TamanhosMaximos<ProdutoCodigo>([(nameof(ProdutoCodigo.Codigo), 60), (nameof(ProdutoCodigo.Sigla), 10)]);
        TamanhosMaximos<CodigoNaoEncontrado>([(nameof(CodigoNaoEncontrado.Codigo), 60)]);
        TamanhosMaximos<ProdutoSerie>([(nameof(ProdutoSerie.Numero), 60)]);
        TamanhosMaximos<Venda>([(nameof(Venda.HashConteudo), 64), (nameof(Venda.NumeroLocal), 30), (nameof(Venda.Observacao), 300)]);
        TamanhosMaximos<OperacaoUnica>([(nameof(OperacaoUnica.HashConteudo), 64), (nameof(OperacaoUnica.Tipo), 40)]);
        TamanhosMaximos<ReciboCaixa>([(nameof(ReciboCaixa.HashConteudo), 64)]);
        // Uf holds 2 characters, and TelefoneDigitos up to 15.
        TamanhosMaximos<Cliente>([(nameof(Cliente.TelefoneDigitos), 15), (nameof(Cliente.Uf), 2), (nameof(Cliente.Cep), 9), (nameof(Cliente.Cidade), 80), (nameof(Cliente.Observacao), 1000)]);
        TamanhosMaximos<Fornecedor>([(nameof(Fornecedor.Email), 120), (nameof(Fornecedor.CondicaoPagamento), 60), (nameof(Fornecedor.Observacao), 500)]);
        TamanhosMaximos<Caixa>([(nameof(Caixa.JustificativaConferencia), 300)]);
        TamanhosMaximos<LancamentoCaixa>([(nameof(LancamentoCaixa.Envelope), 30)]);
        TamanhosMaximos<Mesa>([(nameof(Mesa.Numero), 30), (nameof(Mesa.TokenQr), 32)]);
        TamanhosMaximos<ComandaCartao>([(nameof(ComandaCartao.Numero), 30)]);
        TamanhosMaximos<Ambiente>([(nameof(Ambiente.TerminalConta), 60)]);
        TamanhosMaximos<DispositivoApp>([(nameof(DispositivoApp.TokenHash), 100), (nameof(DispositivoApp.CodigoPareamentoHash), 100), (nameof(DispositivoApp.Terminal), 60)]);
        // Ip is 45 characters, the longest textual form of an IPv6 address, which also fits IPv4.
        TamanhosMaximos<SessaoMobile>([(nameof(SessaoMobile.TokenHash), 100), (nameof(SessaoMobile.Ip), 45)]);
        TamanhosMaximos<SolicitacaoLiberacao>([(nameof(SolicitacaoLiberacao.HashDados), 100), (nameof(SolicitacaoLiberacao.TokenHash), 100), (nameof(SolicitacaoLiberacao.Permissao), 60), (nameof(SolicitacaoLiberacao.Terminal), 60), (nameof(SolicitacaoLiberacao.Detalhes), 1000)]);
        TamanhosMaximos<ChamadoApoio>([(nameof(ChamadoApoio.Terminal), 60)]);
        TamanhosMaximos<TerminalLoja>([(nameof(TerminalLoja.Nome), 60), (nameof(TerminalLoja.Versao), 20)]);
        TamanhosMaximos<PerfilPermissao>([(nameof(PerfilPermissao.Chave), 60)]);
        TamanhosMaximos<UsuarioPermissao>([(nameof(UsuarioPermissao.Chave), 60)]);
        // NotaEntrada gets both a text Xml column and length limits, from two separate calls.
        TamanhosMaximos<NotaEntrada>([(nameof(NotaEntrada.ChaveNfe), 44), (nameof(NotaEntrada.Numero), 20), (nameof(NotaEntrada.Serie), 5)]);
        TamanhosMaximos<DevolucaoFornecedor>([(nameof(DevolucaoFornecedor.ChaveNfeExterna), 44)]);
        TamanhosMaximos<Alerta>([(nameof(Alerta.Chave), 120), (nameof(Alerta.Titulo), 150), (nameof(Alerta.Detalhe), 500)]);
        TamanhosMaximos<Anexo>([(nameof(Anexo.Entidade), 30), (nameof(Anexo.Tipo), 20), (nameof(Anexo.Sha256), 64)]);
        TamanhosMaximos<TarefaExecucao>([(nameof(TarefaExecucao.Nome), 60), (nameof(TarefaExecucao.Erro), 1000), (nameof(TarefaExecucao.Terminal), 60)]);
        TamanhosMaximos<TicketPreparo>([(nameof(TicketPreparo.Terminal), 60), (nameof(TicketPreparo.Erro), 500)]);
        TamanhosMaximos<EstacaoPreparo>([(nameof(EstacaoPreparo.Cor), 9), (nameof(EstacaoPreparo.Terminal), 60)]);
        TamanhosMaximos<OsSituacao>([(nameof(OsSituacao.Cor), 9)]);
        TamanhosMaximos<Categoria>([(nameof(Categoria.Cor), 9)]);
        TamanhosMaximos<LayoutToque>([(nameof(LayoutToque.Terminal), 60)]);
        TamanhosMaximos<DocumentoVenda>([(nameof(DocumentoVenda.Terminal), 60), (nameof(DocumentoVenda.TravadoPor), 60), (nameof(DocumentoVenda.Observacao), 1000)]);
        TamanhosMaximos<HistoricoPreco>([(nameof(HistoricoPreco.Origem), 20)]);
        TamanhosMaximos<Promocao>([(nameof(Promocao.Nome), 100)]);

        // Each constraint call repeats the table name, which must match the name the entity
        // already maps to, or the call would remap it. The SQL uses snake_case column names that
        // EF does not check, so renaming a property means updating these strings.
        m.Entity<Produto>(e => e.ToTable("produtos", t => t.HasCheckConstraint("ck_produtos_reservado",
            "estoque_reservado >= 0 AND estoque_indisponivel >= 0")));
        // Three rules hold at once. Tipo 2 requires politica_estoque 3. A nonzero composicao is
        // allowed only when tipo is 6, and vice versa. Tipo 5 may not have a pai_id.
        m.Entity<Produto>(e => e.ToTable("produtos", t => t.HasCheckConstraint("ck_produtos_tipo",
            "(tipo <> 2 OR politica_estoque = 3) AND ((composicao <> 0) = (tipo = 6)) AND (tipo <> 5 OR pai_id IS NULL)")));
        // BETWEEN is inclusive, so 0 and 4 are both accepted and 5 is rejected.
        m.Entity<Produto>(e => e.ToTable("produtos", t => t.HasCheckConstraint("ck_produtos_casas",
            "casas_quantidade BETWEEN 0 AND 4")));
        m.Entity<Venda>(e => e.ToTable("vendas", t => t.HasCheckConstraint("ck_vendas_servico",
            "valor_servico >= 0 AND taxa_entrega >= 0")));
        // The amount still to deliver stays within the item's quantity. With quantidade 3, the
        // saldo_entregar values 0 to 3 pass and 4 fails.
        m.Entity<VendaItem>(e => e.ToTable("venda_itens", t => t.HasCheckConstraint("ck_venda_itens_entregar",
            "saldo_entregar >= 0 AND saldo_entregar <= quantidade")));
        // A return either points to a sale, or is flagged sem_cupom and carries the authorizer's
        // id.
        m.Entity<Devolucao>(e => e.ToTable("devolucoes", t => t.HasCheckConstraint("ck_devolucoes_origem",
            "venda_id IS NOT NULL OR (sem_cupom AND autorizado_por_id IS NOT NULL)")));
        // A payment must go to a financial account or to a cash drawer, and it may go to both.
        m.Entity<BaixaTitulo>(e => e.ToTable("baixas_titulo", t => t.HasCheckConstraint("ck_baixas_destino",
            "conta_financeira_id IS NOT NULL OR caixa_id IS NOT NULL")));
        m.Entity<BaixaTitulo>(e => e.ToTable("baixas_titulo", t => t.HasCheckConstraint("ck_baixas_multa",
            "multa >= 0")));
        // With quantidade 2, quantidade_paga may be 0, 1 or 2, and valor_pago must not be
        // negative.
        m.Entity<PedidoItem>(e => e.ToTable("pedido_itens", t => t.HasCheckConstraint("ck_pedido_itens_pago",
            "quantidade_paga >= 0 AND quantidade_paga <= quantidade AND valor_pago >= 0")));
        m.Entity<ProdutoCodigo>(e => e.ToTable("produto_codigos", t => t.HasCheckConstraint("ck_produto_codigos_fator",
            "fator > 0")));
        // This also prevents a product from listing itself as its own component.
        m.Entity<ProdutoComponente>(e => e.ToTable("produto_componentes", t => t.HasCheckConstraint("ck_produto_componentes",
            "quantidade > 0 AND produto_id <> componente_id")));
        // Comparing two IS NULL results with <> acts as exclusive-or. With produto_id 10 and
        // familia_id null, (false) <> (true) is true and the row passes. With both null, or both
        // set, the row fails. Price and percentage follow the same rule.
        m.Entity<FaixaQuantidade>(e => e.ToTable("faixas_quantidade", t => t.HasCheckConstraint("ck_faixas",
            "(produto_id IS NULL) <> (familia_id IS NULL) AND quantidade_minima > 0 AND (preco IS NULL) <> (percentual IS NULL)")));
        // A null percentage is allowed. Otherwise it must be above 0 and at most 100, so 100
        // passes and 0 fails.
        m.Entity<Promocao>(e => e.ToTable("promocoes", t => t.HasCheckConstraint("ck_promocoes_percentual",
            "percentual IS NULL OR (percentual > 0 AND percentual <= 100)")));
        m.Entity<EtiquetaRebaixa>(e => e.ToTable("etiquetas_rebaixa", t => t.HasCheckConstraint("ck_etiquetas_rebaixa",
            "quantidade_usada >= 0 AND preco >= 0")));
        // What was returned can never exceed what was sold from the lot.
        m.Entity<VendaItemLote>(e => e.ToTable("venda_item_lotes", t => t.HasCheckConstraint("ck_venda_item_lotes",
            "quantidade > 0 AND devolvida >= 0 AND devolvida <= quantidade")));
        // The remaining balance stays between 0 and the original amount. Credito fornecedor below
        // uses the same rule.
        m.Entity<Adiantamento>(e => e.ToTable("adiantamentos", t => t.HasCheckConstraint("ck_adiantamentos",
            "saldo >= 0 AND saldo <= valor")));
        m.Entity<ReciboForma>(e => e.ToTable("recibo_formas", t => t.HasCheckConstraint("ck_recibo_formas",
            "valor > 0 AND troco >= 0")));
        // Refunds of a payment never exceed the payment. With valor 50, valor_estornado 50 passes
        // and 51 fails.
        m.Entity<PedidoPagamento>(e => e.ToTable("pedido_pagamentos", t => t.HasCheckConstraint("ck_pedido_pagamentos",
            "valor > 0 AND valor_estornado >= 0 AND valor_estornado <= valor")));
        m.Entity<PedidoPagamentoEstorno>(e => e.ToTable("pedido_pagamento_estornos", t => t.HasCheckConstraint("ck_pedido_pagamento_estornos",
            "valor > 0")));
        // A group is attached to a product or to a category, never both and never neither.
        m.Entity<ProdutoGrupo>(e => e.ToTable("produto_grupos", t => t.HasCheckConstraint("ck_produto_grupos",
            "(produto_id IS NULL) <> (categoria_id IS NULL)")));
        // With minimo 0 and maximo 1 the row passes. With minimo 2 and maximo 1 it fails, and
        // maximo 0 always fails.
        m.Entity<GrupoComplemento>(e => e.ToTable("grupos_complemento", t => t.HasCheckConstraint("ck_grupos_complemento",
            "minimo >= 0 AND maximo >= 1 AND maximo >= minimo")));
        // With quantidade 5, vendida 3 plus devolvida 2 passes, while vendida 3 plus devolvida 3
        // fails.
        m.Entity<DocumentoVendaItem>(e => e.ToTable("documento_venda_itens", t => t.HasCheckConstraint("ck_documento_itens",
            "quantidade > 0 AND quantidade_vendida >= 0 AND quantidade_devolvida >= 0 AND quantidade_vendida + quantidade_devolvida <= quantidade")));
        m.Entity<ReservaEstoque>(e => e.ToTable("reservas_estoque", t => t.HasCheckConstraint("ck_reservas_estoque",
            "quantidade > 0")));
        // A delivery comes either from a sale or from a document, never both.
        m.Entity<Entrega>(e => e.ToTable("entregas", t => t.HasCheckConstraint("ck_entregas_origem",
            "(venda_id IS NULL) <> (documento_id IS NULL)")));
        // Each delivery item references exactly one of a sale item or a document item, and its
        // quantity is positive.
        m.Entity<EntregaItem>(e => e.ToTable("entrega_itens", t => t.HasCheckConstraint("ck_entrega_itens",
            "quantidade > 0 AND (venda_item_id IS NULL) <> (documento_item_id IS NULL)")));
        // A parada liga um pedido OU uma entrega — nunca os dois nem nenhum.
        m.Entity<ViagemParada>(e => e.ToTable("viagem_paradas", t => t.HasCheckConstraint("ck_viagem_paradas",
            "(pedido_id IS NULL) <> (entrega_id IS NULL)")));
        // Same exclusive-or as product groups: either a product or a category.
        m.Entity<RodizioItem>(e => e.ToTable("rodizio_itens", t => t.HasCheckConstraint("ck_rodizio_itens",
            "(produto_id IS NULL) <> (categoria_id IS NULL)")));
        // An appointment ending exactly when it starts is rejected, because the end must be
        // strictly later.
        m.Entity<Agendamento>(e => e.ToTable("agendamentos", t => t.HasCheckConstraint("ck_agendamentos",
            "fim > inicio")));
        // Used sessions stay between 0 and the package total.
        m.Entity<PacoteSaldo>(e => e.ToTable("pacote_saldos", t => t.HasCheckConstraint("ck_pacote_saldos",
            "usadas >= 0 AND usadas <= total")));
        m.Entity<CreditoFornecedor>(e => e.ToTable("creditos_fornecedor", t => t.HasCheckConstraint("ck_creditos_fornecedor",
            "saldo >= 0 AND saldo <= valor")));
        m.Entity<Receita>(e => e.ToTable("receitas", t => t.HasCheckConstraint("ck_receitas",
            "rendimento > 0")));
        m.Entity<TipoPrato>(e => e.ToTable("tipos_prato", t => t.HasCheckConstraint("ck_tipos_prato",
            "tara >= 0")));

        // This is a partial unique index. A terminal can have only one cash drawer that is neither
        // closed nor suspended, while closed ones are not counted.
        m.Entity<Caixa>(e => e.HasIndex(x => x.Terminal).IsUnique()
            .HasFilter("fechado_em IS NULL AND suspenso_em IS NULL")
            .HasDatabaseName("ux_caixas_terminal_aberto"));
        m.Entity<Venda>(e =>
        {
            // The unique Chave means a second insert of the same sale fails instead of duplicating
            // it.
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => x.VendedorId);
            e.HasIndex(x => x.PedidoId);
        });
        m.Entity<VendaItem>(e =>
        {
            // This is a partial index. Rows without a pedido item are left out, which keeps the
            // index to the rows that lookups by that id can match.
            e.HasIndex(x => x.PedidoItemId).HasFilter("pedido_item_id IS NOT NULL");
            e.HasIndex(x => x.PromocaoId).HasFilter("promocao_id IS NOT NULL");
            e.HasIndex(x => x.DocumentoItemId).HasFilter("documento_item_id IS NOT NULL");
        });
        m.Entity<Pedido>(e =>
        {
            // PostgreSQL already treats nulls as distinct in a unique index, so this filter only
            // keeps null keys out of the index.
            e.HasIndex(x => x.Chave).IsUnique().HasFilter("chave IS NOT NULL");
            // Only pedidos whose status is not 6 or 7 are indexed by mesa.
            e.HasIndex(x => x.MesaId).HasFilter("status NOT IN (6, 7)");
            // Um só número aberto por tipo: a abertura e a renumeração tratam a violação (23505)
            // quando outro terminal abre o mesmo número ao mesmo tempo.
            e.HasIndex(x => new { x.Tipo, x.Identificador }).IsUnique().HasFilter("status NOT IN (6, 7)")
                .HasDatabaseName("ux_pedidos_identificador_aberto");
            e.HasIndex(x => x.CriadoEm);
        });
        m.Entity<PedidoItem>(e =>
        {
            // Only items with status 1, 2 or 3 enter this index on station and status.
            e.HasIndex(x => new { x.EstacaoId, x.Status }).HasFilter("status IN (1, 2, 3)");
            e.HasIndex(x => x.EnvioId).HasFilter("envio_id IS NOT NULL");
        });
        m.Entity<Produto>(e =>
        {
            // Giving the index its own name lets it coexist with other indexes on the same
            // property in EF's model.
            e.HasIndex(x => x.Nome, "ix_produtos_nome_ordem").HasDatabaseName("ix_produtos_nome_ordem");
            e.HasIndex(x => x.PaiId);
            e.HasIndex(x => x.FamiliaId);
            // AreNullsDistinct(false) makes nulls compare as equal. Two variations of pai 7 with
            // the same line value and a null column value therefore collide, where plain
            // PostgreSQL would accept both.
            e.HasIndex(x => new { x.PaiId, x.ValorLinhaId, x.ValorColunaId })
                .IsUnique().HasFilter("pai_id IS NOT NULL").AreNullsDistinct(false).HasDatabaseName("ux_produtos_variacao");
        });
        m.Entity<ProdutoCodigo>(e =>
        {
            // Codigo has two indexes, told apart by their names. This one is unique only among
            // active codes of types 1, 2 and 3, so an inactive duplicate is allowed.
            e.HasIndex(x => x.Codigo, "ux_produto_codigos_venda").IsUnique().HasDatabaseName("ux_produto_codigos_venda")
                .HasFilter("tipo IN (1, 2, 3) AND ativo");
            // Within tipo 6, each supplier can use a given code only once.
            e.HasIndex(x => new { x.FornecedorId, x.Codigo }).IsUnique().HasDatabaseName("ux_produto_codigos_fornecedor")
                .HasFilter("tipo = 6");
            // A gin trigram index supports substring search on codes. The gin_trgm_ops operator
            // class comes from PostgreSQL's pg_trgm extension, which must be present for this
            // index to be created.
            e.HasIndex(x => x.Codigo, "ix_produto_codigos_trgm").HasMethod("gin").HasOperators("gin_trgm_ops").HasDatabaseName("ix_produto_codigos_trgm");
            e.HasIndex(x => x.ProdutoId);
        });
        m.Entity<GradeEixo>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<GradeValor>().HasIndex(x => new { x.GradeEixoId, x.Nome }).IsUnique();
        m.Entity<Marca>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<Colecao>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<FamiliaProduto>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<ProdutoSerie>().HasIndex(x => new { x.ProdutoId, x.Numero }).IsUnique();
        m.Entity<ProdutoComponente>().HasIndex(x => new { x.ProdutoId, x.ComponenteId }).IsUnique();
        m.Entity<ProdutoRelacionado>().HasIndex(x => new { x.ProdutoId, x.RelacionadoId, x.Tipo }).IsUnique();
        m.Entity<CodigoNaoEncontrado>().HasIndex(x => x.Codigo).IsUnique();
        m.Entity<TabelaPreco>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<TabelaPrecoItem>().HasIndex(x => new { x.TabelaPrecoId, x.ProdutoId }).IsUnique();
        // Duas faixas no mesmo degrau seriam ambíguas, então o índice é único.
        m.Entity<FaixaQuantidade>(e =>
        {
            // The filter limits uniqueness to product-level tiers. Family-level tiers get their
            // own index on the next line.
            e.HasIndex(x => new { x.ProdutoId, x.QuantidadeMinima }).IsUnique().HasFilter("produto_id IS NOT NULL");
            e.HasIndex(x => new { x.FamiliaId, x.QuantidadeMinima }).IsUnique().HasFilter("familia_id IS NOT NULL");
        });
        m.Entity<Promocao>().HasIndex(x => new { x.Ativa, x.Inicio, x.Fim });
        // At most one pending label per product, meaning one that is neither printed nor
        // cancelled. Once it is printed or cancelled, a new one can be queued.
        m.Entity<EtiquetaPendente>(e => e.HasIndex(x => x.ProdutoId, "ux_etiquetas_pendentes")
            .IsUnique().HasFilter("impressa_em IS NULL AND NOT cancelada").HasDatabaseName("ux_etiquetas_pendentes"));
        m.Entity<EtiquetaRebaixa>().HasIndex(x => x.Codigo).IsUnique();
        m.Entity<FidelidadeMovimento>(e =>
        {
            // Adding Id as a second column orders one client's movements by insertion within the
            // index.
            e.HasIndex(x => new { x.ClienteId, x.Id });
            // Repetir o crédito da mesma venda nunca duplica os pontos.
            e.HasIndex(x => x.VendaId, "ux_fidelidade_credito_venda").IsUnique().HasFilter("tipo = 1 AND venda_id IS NOT NULL")
                .HasDatabaseName("ux_fidelidade_credito_venda");
        });
        m.Entity<TicketTroca>().HasIndex(x => x.Codigo).IsUnique();
        m.Entity<VendaItemLote>().HasIndex(x => x.LoteId);
        m.Entity<VendaPedido>().HasIndex(x => x.PedidoId);
        m.Entity<HistoricoPreco>().HasIndex(x => x.CriadoEm);
        m.Entity<MovimentoEstoque>()
            .HasIndex(x => x.CriadoEm, "ix_movimentos_perdas").HasDatabaseName("ix_movimentos_perdas")
            .HasFilter("motivo BETWEEN 1 AND 5");

        // The same trigram operator class as above, applied to audit details.
        m.Entity<LogAuditoria>().HasIndex(x => x.Detalhes).HasMethod("gin").HasOperators("gin_trgm_ops");
        m.Entity<Cliente>(e =>
        {
            // Busca por trecho do nome: `Contains` vira `ILIKE '%texto%'` — B-tree não ajuda com
            // coringa no início; o gin com trigrama atende.
            e.HasIndex(x => x.Nome, "ix_clientes_nome_trgm").HasMethod("gin").HasOperators("gin_trgm_ops").HasDatabaseName("ix_clientes_nome_trgm");
            // Documento and TelefoneDigitos use plain B-tree indexes, which suit lookups by the
            // whole value.
            e.HasIndex(x => x.Documento);
            e.HasIndex(x => x.TelefoneDigitos);
        });

        m.Entity<Devolucao>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique().HasFilter("chave IS NOT NULL");
            e.HasIndex(x => x.CriadoEm);
        });
        m.Entity<LancamentoCaixa>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique().HasFilter("chave IS NOT NULL");
            e.HasIndex(x => x.CaixaId);
        });
        m.Entity<ReciboCaixa>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => x.CaixaId);
        });
        m.Entity<Recebimento>(e =>
        {
            e.HasIndex(x => x.ReciboId);
            e.HasIndex(x => x.CriadoEm);
        });
        m.Entity<BaixaTitulo>(e =>
        {
            // Only payments made through a cash drawer are indexed here.
            e.HasIndex(x => x.CaixaId).HasFilter("caixa_id IS NOT NULL");
            e.HasIndex(x => x.ReciboId);
            e.HasIndex(x => x.Data);
        });
        m.Entity<CaixaForma>().HasIndex(x => new { x.CaixaId, x.Forma }).IsUnique();
        m.Entity<DiferencaCaixa>().HasIndex(x => new { x.CaixaId, x.Forma }).IsUnique();
        m.Entity<PlanoCrediario>().HasIndex(x => x.Nome).IsUnique();
        // A sale can have at most one crediário contract, while contracts without a sale are
        // unrestricted.
        m.Entity<ContratoCrediario>().HasIndex(x => x.VendaId).IsUnique().HasFilter("venda_id IS NOT NULL");
        m.Entity<Titulo>(e =>
        {
            e.HasIndex(x => new { x.ClienteId, x.Status, x.Vencimento });
            e.HasIndex(x => x.ContratoId);
            // A recurrence produces at most one title per competência.
            e.HasIndex(x => new { x.RecorrenciaId, x.Competencia }).IsUnique().HasFilter("recorrencia_id IS NOT NULL");
        });
        m.Entity<Adiantamento>().HasIndex(x => x.Chave).IsUnique();
        m.Entity<RecebivelCartao>(e =>
        {
            // A card payment can have each installment number only once.
            e.HasIndex(x => new { x.VendaPagamentoId, x.Parcela }).IsUnique();
            e.HasIndex(x => new { x.Status, x.Previsto });
            e.HasIndex(x => x.ChaveArquivo).IsUnique().HasFilter("chave_arquivo IS NOT NULL");
        });
        m.Entity<MovimentoFinanceiro>().HasIndex(x => x.Data);

        m.Entity<Ambiente>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<Mesa>(e =>
        {
            // Each Mesa has a unique number and a unique QR token.
            e.HasIndex(x => x.Numero).IsUnique();
            e.HasIndex(x => x.TokenQr).IsUnique();
        });
        m.Entity<PedidoMesa>(e =>
        {
            e.HasIndex(x => new { x.PedidoId, x.MesaId }).IsUnique();
            e.HasIndex(x => x.MesaId);
        });

        m.Entity<EstacaoPreparo>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<EstacaoExcecao>().HasIndex(x => new { x.AmbienteId, x.EstacaoId }).IsUnique();
        m.Entity<Curso>().HasIndex(x => x.Nome).IsUnique();

        m.Entity<ProdutoGrupo>(e =>
        {
            // Same pattern as the quantity tiers: uniqueness is split by whether the row is
            // attached to a product or to a category.
            e.HasIndex(x => new { x.ProdutoId, x.GrupoComplementoId }).IsUnique()
                .HasFilter("produto_id IS NOT NULL");
            e.HasIndex(x => new { x.CategoriaId, x.GrupoComplementoId }).IsUnique()
                .HasFilter("categoria_id IS NOT NULL");
        });
        m.Entity<TicketPreparo>().HasIndex(x => new { x.Status, x.Terminal });

        m.Entity<PedidoPagamento>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => x.PedidoId);
            e.HasIndex(x => x.CaixaId);
        });
        m.Entity<PedidoPagamentoEstorno>().HasIndex(x => x.CaixaId);

        m.Entity<SolicitacaoMesa>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => x.Status);
        });
        // A mesa can have only one open call of each type. Once a call is concluded, a new one of
        // the same type can be opened.
        m.Entity<ChamadoMesa>(e => e.HasIndex(x => new { x.MesaId, x.Tipo }).IsUnique()
            .HasFilter("concluido_em IS NULL"));
        m.Entity<ReservaMesa>().HasIndex(x => x.Inicio);

        m.Entity<ComandaCartao>(e => e.HasIndex(x => x.Numero).IsUnique());
        // Only one shift with a null fim per user, so a new shift requires the previous one to be
        // closed.
        m.Entity<TurnoGarcom>().HasIndex(x => x.UsuarioId).IsUnique().HasFilter("fim IS NULL");
        // The same one-open-shift rule for frentistas.
        m.Entity<TurnoFrentista>().HasIndex(x => x.FrentistaId).IsUnique().HasFilter("fim IS NULL");
        m.Entity<Viagem>(e => e.HasIndex(x => new { x.EntregadorId, x.Status }));
        // Repeated m.Entity calls all configure the same entity. A pedido can be in only one stop
        // whose resultado is 0, and the same applies to entregas on the next call.
        m.Entity<ViagemParada>(e => e.HasIndex(x => x.PedidoId).IsUnique()
            .HasFilter("resultado = 0 AND pedido_id IS NOT NULL"));
        m.Entity<ViagemParada>(e => e.HasIndex(x => x.EntregaId).IsUnique()
            .HasFilter("resultado = 0 AND entrega_id IS NOT NULL"));
        // A given baixa key can be recorded on only one stop.
        m.Entity<ViagemParada>(e => e.HasIndex(x => x.ChaveBaixa).IsUnique()
            .HasFilter("chave_baixa IS NOT NULL"));

        m.Entity<Colaborador>(e =>
        {
            e.HasIndex(x => x.Codigo).IsUnique().HasFilter("codigo IS NOT NULL");
            e.HasIndex(x => x.UsuarioId).IsUnique().HasFilter("usuario_id IS NOT NULL");
        });
        m.Entity<DocumentoVenda>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => new { x.Tipo, x.Status, x.CriadoEm });
        });
        m.Entity<ReservaEstoque>(e =>
        {
            e.HasIndex(x => x.ProdutoId, "ix_reservas_ativas").HasDatabaseName("ix_reservas_ativas").HasFilter("status = 1");
            e.HasIndex(x => x.ExpiraEm).HasFilter("status = 1");
        });
        m.Entity<InteresseProduto>().HasIndex(x => x.ProdutoId).HasFilter("resolvido_em IS NULL");
        m.Entity<ObjetoCliente>(e =>
        {
            e.HasIndex(x => x.ClienteId);
            e.HasIndex(x => x.Placa);
        });
        m.Entity<OsSituacao>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<OrdemServico>(e =>
        {
            e.HasIndex(x => x.SituacaoId);
            e.HasIndex(x => x.TecnicoId);
        });
        m.Entity<Anexo>().HasIndex(x => new { x.Entidade, x.EntidadeId });

        m.Entity<Agendamento>(e =>
        {
            e.HasIndex(x => new { x.ColaboradorId, x.Inicio });
            e.HasIndex(x => new { x.RecursoId, x.Inicio });
        });
        m.Entity<ServicoColaborador>().HasIndex(x => new { x.ColaboradorId, x.ProdutoId }).IsUnique();

        m.Entity<ComissaoLancamento>(e =>
        {
            // Nulls count as equal here. The same item, colaborador and tipo with both DevolucaoId
            // and BaixaTituloId null can be stored only once, and differing devolução or baixa ids
            // create separate rows.
            e.HasIndex(x => new { x.VendaItemId, x.ColaboradorId, x.Tipo, x.DevolucaoId, x.BaixaTituloId })
                .IsUnique().HasDatabaseName("ux_comissao_item")
                .HasFilter("venda_item_id IS NOT NULL").AreNullsDistinct(false);
        });

        // With nulls equal, each month can hold only one goal without a colaborador, and one per
        // colaborador.
        m.Entity<MetaVenda>().HasIndex(x => new { x.Mes, x.ColaboradorId })
                .IsUnique().AreNullsDistinct(false);

        m.Entity<VinculoFornecedor>().HasIndex(x => new { x.FornecedorId, x.CodigoFornecedor }).IsUnique();

        m.Entity<NotaEntrada>(e =>
        {
            // Notes with status 5 are left out, so their access key can appear again on another
            // note.
            e.HasIndex(x => x.ChaveNfe).IsUnique()
                .HasFilter("chave_nfe IS NOT NULL AND status <> 5");
            // The supplier, number and series must be unique together, but this is only checked
            // for notes that have both a number and a supplier and whose status is not 5.
            e.HasIndex(x => new { x.FornecedorId, x.Numero, x.Serie }).IsUnique()
                .HasDatabaseName("ux_notas_entrada_numero").HasFilter("numero IS NOT NULL AND fornecedor_id IS NOT NULL AND status <> 5")
                .AreNullsDistinct(false);
        });

        m.Entity<AgendaRecebimento>().HasIndex(x => x.Previsto);

        m.Entity<ConferenciaLeitura>(e =>
        {
            e.HasIndex(x => x.Chave).IsUnique();
            e.HasIndex(x => x.NotaEntradaId);
        });

        // Each product has at most one recipe.
        m.Entity<Receita>().HasIndex(x => x.ProdutoId).IsUnique();
        m.Entity<ReceitaItem>().HasIndex(x => new { x.ReceitaId, x.InsumoId }).IsUnique();
        m.Entity<RegistroValidade>().HasIndex(x => x.Validade).HasFilter("resolvido_em IS NULL");
        m.Entity<TerminalLoja>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<DispositivoApp>(e =>
        {
            e.HasIndex(x => x.TokenHash).IsUnique().HasFilter("token_hash IS NOT NULL");
            e.HasIndex(x => x.CodigoPareamentoHash).HasFilter("codigo_pareamento_hash IS NOT NULL");
        });
        m.Entity<SessaoMobile>(e =>
        {
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasIndex(x => x.UsuarioId);
        });

        // The alert key is unique only among unresolved alerts, so a resolved alert does not block
        // a new one with the same key.
        m.Entity<Alerta>().HasIndex(x => x.Chave).IsUnique().HasFilter("resolvido_em IS NULL");
        m.Entity<ResumoVendaDia>()
            .HasIndex(x => new { x.ProdutoId, x.Data });

        m.Entity<RupturaPeriodo>(e =>
        {
            e.HasIndex(x => new { x.ProdutoId, x.Inicio });
            e.HasIndex(x => x.ProdutoId, "ux_ruptura_aberta").IsUnique().HasDatabaseName("ux_ruptura_aberta") // no máximo um período aberto por produto
                .HasFilter("fim IS NULL");
        });
        // Only open tasks, with no concluida_em, are indexed by tipo.
        m.Entity<TarefaLoja>().HasIndex(x => x.Tipo).HasFilter("concluida_em IS NULL");

        m.Entity<SolicitacaoLiberacao>().HasIndex(x => new { x.Status, x.ExpiraEm });
        m.Entity<PerfilAcesso>().HasIndex(x => x.Nome).IsUnique();
        m.Entity<PerfilPermissao>().HasIndex(x => new { x.PerfilAcessoId, x.Chave }).IsUnique();
        m.Entity<UsuarioPermissao>().HasIndex(x => new { x.UsuarioId, x.Chave }).IsUnique();

        // Enums sem conversor próprio são gravados como smallint.
        foreach (var p in m.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
            if ((Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType).IsEnum && p.GetValueConverter() == null && p.GetProviderClrType() == null)
                p.SetProviderClrType(typeof(short));
    }
}
