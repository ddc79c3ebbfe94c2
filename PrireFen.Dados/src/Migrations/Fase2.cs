/*
 * Rolls the PostgreSQL schema back from Fase2: EF Core runs Down when this migration is reverted,
 * executing each step in the order written. It first uses raw SQL to remove a version-check
 * trigger and its function and to reset a produtos storage setting. It then drops foreign keys,
 * whole tables, indexes and check constraints, and the columns on the tables that remain. After
 * that it narrows column types and restores NOT NULL on several columns. Finally it creates two
 * indexes and two non-negative stock checks, and every table or column dropped along the way loses
 * its data for good.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PrireFen.Dados;

#nullable disable

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    public partial class Fase2 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DO $d$
DECLARE t text;
BEGIN
  FOR t IN SELECT c.relname FROM pg_trigger g JOIN pg_class c ON c.oid = g.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE g.tgname = 'tg_exigir_versao' AND n.nspname = current_schema()
  LOOP
    EXECUTE format('DROP TRIGGER IF EXISTS tg_exigir_versao ON %I', t);
  END LOOP;
END $d$;
DROP FUNCTION IF EXISTS obveria_exigir_versao();");

            // RESET puts produtos back to PostgreSQL's default fillfactor, which for tables is
            // 100, meaning pages are packed full. The setting only governs how new or rewritten
            // pages are filled. Rows already stored keep their current layout until a table
            // rewrite repacks them.
            migrationBuilder.Sql("ALTER TABLE produtos RESET (fillfactor);");

            // Foreign keys are removed before any table, index or column. PostgreSQL refuses DROP
            // TABLE without CASCADE while a constraint on another table still targets it, so these
            // drops must stay ahead of the DropTable block. This constraint's column, liberacao_id
            // on autorizacoes_supervisor, is removed at the very end of the column block, and its
            // index is removed just before that block starts.
            migrationBuilder.DropForeignKey(
                name: "fk_autorizacoes_supervisor_solicitacoes_liberacao_liberacao_id",
                table: "autorizacoes_supervisor");

            // baixas_titulo loses both its caixa and recibo links here. The matching indexes and
            // the caixa_id and recibo_id columns go further down, and recibos_caixa itself is one
            // of the tables that is dropped.
            migrationBuilder.DropForeignKey(
                name: "fk_baixas_titulo_caixas_caixa_id",
                table: "baixas_titulo");

            migrationBuilder.DropForeignKey(
                name: "fk_baixas_titulo_recibos_caixa_recibo_id",
                table: "baixas_titulo");

            // caixas loses two constraints on user columns, conferido_por_id and usuario_atual_id.
            // The usuarios table stays, so only these constraints, their indexes and the two
            // columns are removed.
            migrationBuilder.DropForeignKey(
                name: "fk_caixas_usuarios_conferido_por_id",
                table: "caixas");

            migrationBuilder.DropForeignKey(
                name: "fk_caixas_usuarios_usuario_atual_id",
                table: "caixas");

            // categorias has three constraints removed, on curso_id, estacao_id and
            // embalagem_produto_id. All three columns are dropped in the categorias column block,
            // and cursos and estacoes_preparo are among the tables dropped outright.
            migrationBuilder.DropForeignKey(
                name: "fk_categorias_cursos_curso_id",
                table: "categorias");

            migrationBuilder.DropForeignKey(
                name: "fk_categorias_estacoes_preparo_estacao_id",
                table: "categorias");

            migrationBuilder.DropForeignKey(
                name: "fk_categorias_produtos_embalagem_produto_id",
                table: "categorias");

            // clientes.tabela_preco_id goes in three steps across the phases: this constraint,
            // then ix_clientes_tabela_preco_id, then the column. The tabelas_preco table is one of
            // the last tables dropped.
            migrationBuilder.DropForeignKey(
                name: "fk_clientes_tabelas_preco_tabela_preco_id",
                table: "clientes");

            // For devolucao_itens.lote_id, the constraint, the index and the column are removed in
            // that order. Each step runs only after the one before it, so no later statement still
            // finds a dependent object.
            migrationBuilder.DropForeignKey(
                name: "fk_devolucao_itens_lotes_lote_id",
                table: "devolucao_itens");

            // The venda_troca_id link on devolucoes goes first here. The index and the column
            // follow in their own phases, alongside the removal of chave, grupo and sem_cupom from
            // devolucoes.
            migrationBuilder.DropForeignKey(
                name: "fk_devolucoes_vendas_venda_troca_id",
                table: "devolucoes");

            migrationBuilder.DropForeignKey(
                name: "fk_historico_precos_usuarios_usuario_id",
                table: "historico_precos");

            migrationBuilder.DropForeignKey(
                name: "fk_inventario_itens_usuarios_recontado_por_id",
                table: "inventario_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_lancamentos_caixa_usuarios_autorizado_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropForeignKey(
                name: "fk_lancamentos_caixa_usuarios_recebido_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropForeignKey(
                name: "fk_lancamentos_caixa_viagens_viagem_id",
                table: "lancamentos_caixa");

            // pedido_itens has seven constraints removed, from this line through the
            // cancelado_por_id entry. Every one of their columns is dropped later in the
            // pedido_itens column block.
            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_couverts_couvert_id",
                table: "pedido_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_cursos_curso_id",
                table: "pedido_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_estacoes_preparo_estacao_id",
                table: "pedido_itens");

            // The constraint name pairs pedido_itens with itself. Because the table survives, only
            // the constraint, ix_pedido_itens_pai_item_id and the pai_item_id column are removed.
            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_pedido_itens_pai_item_id",
                table: "pedido_itens");

            // The codigo_id constraints here and on venda_itens are cleared before produto_codigos
            // is dropped, in the second half of the table list.
            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_produto_codigos_codigo_id",
                table: "pedido_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_promocoes_promocao_id",
                table: "pedido_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_pedido_itens_usuarios_cancelado_por_id",
                table: "pedido_itens");

            // pedidos has five constraints removed, on area_entrega_id, entregador_id, mesa_id,
            // garcom_id and taxa_removida_por_id. The areas_entrega, mesas and colaboradores
            // tables are dropped later, and all five columns are removed in the pedidos column
            // block.
            migrationBuilder.DropForeignKey(
                name: "fk_pedidos_areas_entrega_area_entrega_id",
                table: "pedidos");

            migrationBuilder.DropForeignKey(
                name: "fk_pedidos_colaboradores_entregador_id",
                table: "pedidos");

            migrationBuilder.DropForeignKey(
                name: "fk_pedidos_mesas_mesa_id",
                table: "pedidos");

            migrationBuilder.DropForeignKey(
                name: "fk_pedidos_usuarios_garcom_id",
                table: "pedidos");

            migrationBuilder.DropForeignKey(
                name: "fk_pedidos_usuarios_taxa_removida_por_id",
                table: "pedidos");

            // produtos has twelve constraints removed, from this line through the vasilhame_id
            // entry. The four grade references (eixo_coluna, eixo_linha, valor_coluna,
            // valor_linha) are cleared here, ahead of the drops of grade_valores and grade_eixos.
            migrationBuilder.DropForeignKey(
                name: "fk_produtos_colecoes_colecao_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_cursos_curso_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_estacoes_preparo_estacao_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_familias_produto_familia_id",
                table: "produtos");

            // The fornecedores table is kept; it only loses columns later. Here produtos loses
            // just its fornecedor_id constraint.
            migrationBuilder.DropForeignKey(
                name: "fk_produtos_fornecedores_fornecedor_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_grade_eixos_eixo_coluna_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_grade_eixos_eixo_linha_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_grade_valores_valor_coluna_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_grade_valores_valor_linha_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_marcas_marca_id",
                table: "produtos");

            // The pai_id and vasilhame_id constraint names pair produtos with itself. The table
            // stays, so only these constraints, ix_produtos_pai_id and ix_produtos_vasilhame_id,
            // and the two columns are removed.
            migrationBuilder.DropForeignKey(
                name: "fk_produtos_produtos_pai_id",
                table: "produtos");

            migrationBuilder.DropForeignKey(
                name: "fk_produtos_produtos_vasilhame_id",
                table: "produtos");

            // recebimentos.recibo_id follows the same pattern as baixas_titulo: constraint now,
            // then index and column. This clears the way for recibos_caixa to be dropped.
            migrationBuilder.DropForeignKey(
                name: "fk_recebimentos_recibos_caixa_recibo_id",
                table: "recebimentos");

            // titulos has three constraints removed: contrato_id, renegociado_para_id and
            // recorrencia_id. The contratos_crediario and recorrencias tables are dropped later,
            // and all three columns are removed in the titulos column block.
            migrationBuilder.DropForeignKey(
                name: "fk_titulos_contratos_crediario_contrato_id",
                table: "titulos");

            migrationBuilder.DropForeignKey(
                name: "fk_titulos_contratos_crediario_renegociado_para_id",
                table: "titulos");

            migrationBuilder.DropForeignKey(
                name: "fk_titulos_recorrencias_recorrencia_id",
                table: "titulos");

            // usuarios.perfil_acesso_id is unlinked here, ahead of the perfis_acesso and
            // perfil_permissoes table drops. The column itself goes in the usuarios column block.
            migrationBuilder.DropForeignKey(
                name: "fk_usuarios_perfis_acesso_perfil_acesso_id",
                table: "usuarios");

            // venda_itens has four constraints removed: vendedor_id, etiqueta_rebaixa_id,
            // codigo_id and promocao_id. etiquetas_rebaixa, produto_codigos and promocoes are all
            // among the dropped tables.
            migrationBuilder.DropForeignKey(
                name: "fk_venda_itens_colaboradores_vendedor_id",
                table: "venda_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_venda_itens_etiquetas_rebaixa_etiqueta_rebaixa_id",
                table: "venda_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_venda_itens_produto_codigos_codigo_id",
                table: "venda_itens");

            migrationBuilder.DropForeignKey(
                name: "fk_venda_itens_promocoes_promocao_id",
                table: "venda_itens");

            // venda_pagamentos has three constraints removed, on adiantamento_id, contrato_id and
            // pedido_pagamento_id. They go before adiantamentos, contratos_crediario and
            // pedido_pagamentos are dropped.
            migrationBuilder.DropForeignKey(
                name: "fk_venda_pagamentos_adiantamentos_adiantamento_id",
                table: "venda_pagamentos");

            migrationBuilder.DropForeignKey(
                name: "fk_venda_pagamentos_contratos_crediario_contrato_id",
                table: "venda_pagamentos");

            migrationBuilder.DropForeignKey(
                name: "fk_venda_pagamentos_pedido_pagamentos_pedido_pagamento_id",
                table: "venda_pagamentos");

            // These two vendas constraints are the last foreign-key drops in this method.
            // colaboradores and tabelas_preco are among the final tables removed.
            migrationBuilder.DropForeignKey(
                name: "fk_vendas_colaboradores_vendedor_id",
                table: "vendas");

            migrationBuilder.DropForeignKey(
                name: "fk_vendas_tabelas_preco_tabela_preco_id",
                table: "vendas");

            // Table drops begin. Each DropTable deletes the table with all its rows and indexes,
            // so a rollback cannot bring this data back. Keep any table that references another
            // ahead of the table it references. Moving an entry earlier can make the migration
            // stop on a constraint that still targets that table.
            migrationBuilder.DropTable(
                name: "adiantamentos");

            migrationBuilder.DropTable(
                name: "agenda_recebimentos");

            migrationBuilder.DropTable(
                name: "agendamento_servicos");

            migrationBuilder.DropTable(
                name: "alertas");

            migrationBuilder.DropTable(
                name: "anexos");

            migrationBuilder.DropTable(
                name: "aplicacoes_veiculares");

            // areas_entrega can go this early because the pedidos constraint on area_entrega_id
            // was removed at the start of Down.
            migrationBuilder.DropTable(
                name: "areas_entrega");

            migrationBuilder.DropTable(
                name: "bloqueios_agenda");

            migrationBuilder.DropTable(
                name: "caixa_formas");

            migrationBuilder.DropTable(
                name: "caixa_pausas");

            migrationBuilder.DropTable(
                name: "chamados_apoio");

            migrationBuilder.DropTable(
                name: "chamados_mesa");

            migrationBuilder.DropTable(
                name: "codigos_nao_encontrados");

            migrationBuilder.DropTable(
                name: "comandas_cartao");

            migrationBuilder.DropTable(
                name: "comissao_lancamentos");

            migrationBuilder.DropTable(
                name: "conferencia_leituras");

            migrationBuilder.DropTable(
                name: "contagem_itens");

            migrationBuilder.DropTable(
                name: "contatos_cliente");

            migrationBuilder.DropTable(
                name: "couverts");

            migrationBuilder.DropTable(
                name: "creditos_fornecedor");

            // cursos is dropped after the curso_id constraints on categorias, pedido_itens and
            // produtos were removed above.
            migrationBuilder.DropTable(
                name: "cursos");

            migrationBuilder.DropTable(
                name: "devolucao_fornecedor_itens");

            migrationBuilder.DropTable(
                name: "devolucao_pagamentos");

            migrationBuilder.DropTable(
                name: "diferencas_caixa");

            migrationBuilder.DropTable(
                name: "entrega_itens");

            migrationBuilder.DropTable(
                name: "escalas_colaborador");

            migrationBuilder.DropTable(
                name: "estacao_excecoes");

            migrationBuilder.DropTable(
                name: "etiquetas_pendentes");

            // etiquetas_rebaixa goes after venda_itens lost its etiqueta_rebaixa_id constraint.
            // The column and its index on venda_itens are removed later.
            migrationBuilder.DropTable(
                name: "etiquetas_rebaixa");

            migrationBuilder.DropTable(
                name: "faixas_quantidade");

            migrationBuilder.DropTable(
                name: "fidelidade_movimentos");

            migrationBuilder.DropTable(
                name: "fila_espera");

            migrationBuilder.DropTable(
                name: "grade_valores");

            migrationBuilder.DropTable(
                name: "importacoes_lote");

            migrationBuilder.DropTable(
                name: "interesses_produto");

            migrationBuilder.DropTable(
                name: "layouts_toque");

            migrationBuilder.DropTable(
                name: "lembretes_objeto");

            migrationBuilder.DropTable(
                name: "lote_preco_itens");

            migrationBuilder.DropTable(
                name: "metas_venda");

            migrationBuilder.DropTable(
                name: "modelo_transformacao_itens");

            migrationBuilder.DropTable(
                name: "modelos_etiqueta");

            migrationBuilder.DropTable(
                name: "operacoes_unicas");

            migrationBuilder.DropTable(
                name: "ordem_producao_itens");

            migrationBuilder.DropTable(
                name: "os_historico");

            migrationBuilder.DropTable(
                name: "pacote_itens");

            migrationBuilder.DropTable(
                name: "pedido_item_complementos");

            migrationBuilder.DropTable(
                name: "pedido_mesas");

            migrationBuilder.DropTable(
                name: "pedido_pagamento_estornos");

            // perfil_permissoes is dropped well before perfis_acesso. That order keeps the
            // referencing-first rule if it points at that table.
            migrationBuilder.DropTable(
                name: "perfil_permissoes");

            migrationBuilder.DropTable(
                name: "produto_componentes");

            migrationBuilder.DropTable(
                name: "produto_fotos");

            migrationBuilder.DropTable(
                name: "produto_grupos");

            migrationBuilder.DropTable(
                name: "produto_medicamentos");

            migrationBuilder.DropTable(
                name: "produto_relacionados");

            migrationBuilder.DropTable(
                name: "produto_series");

            migrationBuilder.DropTable(
                name: "promocao_alvos");

            migrationBuilder.DropTable(
                name: "recebiveis_cartao");

            migrationBuilder.DropTable(
                name: "receita_itens");

            migrationBuilder.DropTable(
                name: "receitas_controladas");

            migrationBuilder.DropTable(
                name: "recibo_formas");

            migrationBuilder.DropTable(
                name: "recorrencias");

            migrationBuilder.DropTable(
                name: "registros_validade");

            migrationBuilder.DropTable(
                name: "regras_comissao");

            migrationBuilder.DropTable(
                name: "reserva_mesa_itens");

            migrationBuilder.DropTable(
                name: "reservas_estoque");

            migrationBuilder.DropTable(
                name: "resumo_venda_dia");

            migrationBuilder.DropTable(
                name: "rodizio_itens");

            migrationBuilder.DropTable(
                name: "ruptura_periodos");

            migrationBuilder.DropTable(
                name: "servicos_colaborador");

            migrationBuilder.DropTable(
                name: "sessoes_mobile");

            // solicitacoes_liberacao is dropped after the autorizacoes_supervisor constraint was
            // removed first in Down. The liberacao_id column survives until the last DropColumn.
            migrationBuilder.DropTable(
                name: "solicitacoes_liberacao");

            migrationBuilder.DropTable(
                name: "solicitacoes_mesa");

            migrationBuilder.DropTable(
                name: "tabela_preco_itens");

            migrationBuilder.DropTable(
                name: "tarefas_execucao");

            migrationBuilder.DropTable(
                name: "tarefas_loja");

            migrationBuilder.DropTable(
                name: "terminais");

            migrationBuilder.DropTable(
                name: "tickets_preparo");

            migrationBuilder.DropTable(
                name: "tickets_troca");

            migrationBuilder.DropTable(
                name: "tipos_prato");

            migrationBuilder.DropTable(
                name: "transformacao_itens");

            migrationBuilder.DropTable(
                name: "turnos_frentista");

            migrationBuilder.DropTable(
                name: "turnos_garcom");

            migrationBuilder.DropTable(
                name: "usuario_permissoes");

            migrationBuilder.DropTable(
                name: "vasilhame_movimentos");

            migrationBuilder.DropTable(
                name: "venda_item_complementos");

            migrationBuilder.DropTable(
                name: "venda_item_componentes");

            migrationBuilder.DropTable(
                name: "venda_item_lotes");

            migrationBuilder.DropTable(
                name: "venda_pedidos");

            migrationBuilder.DropTable(
                name: "viagem_paradas");

            migrationBuilder.DropTable(
                name: "vinculos_fornecedor");

            // agendamentos comes after agendamento_servicos. That keeps the referencing-first rule
            // if the service rows point at it.
            migrationBuilder.DropTable(
                name: "agendamentos");

            migrationBuilder.DropTable(
                name: "pacote_saldos");

            migrationBuilder.DropTable(
                name: "fechamentos_comissao");

            migrationBuilder.DropTable(
                name: "contagens_caixa");

            migrationBuilder.DropTable(
                name: "devolucoes_fornecedor");

            migrationBuilder.DropTable(
                name: "contratos_crediario");

            migrationBuilder.DropTable(
                name: "grade_eixos");

            migrationBuilder.DropTable(
                name: "lotes_preco");

            migrationBuilder.DropTable(
                name: "ordens_producao");

            // pedido_pagamentos goes after pedido_pagamento_estornos and after venda_pagamentos
            // lost its pedido_pagamento_id constraint.
            migrationBuilder.DropTable(
                name: "pedido_pagamentos");

            migrationBuilder.DropTable(
                name: "perfis_acesso");

            migrationBuilder.DropTable(
                name: "nota_entrada_itens");

            migrationBuilder.DropTable(
                name: "colecoes");

            migrationBuilder.DropTable(
                name: "familias_produto");

            migrationBuilder.DropTable(
                name: "promocoes");

            migrationBuilder.DropTable(
                name: "taxas_cartao");

            migrationBuilder.DropTable(
                name: "receitas");

            migrationBuilder.DropTable(
                name: "recibos_caixa");

            migrationBuilder.DropTable(
                name: "marcas");

            migrationBuilder.DropTable(
                name: "reservas_mesa");

            migrationBuilder.DropTable(
                name: "documento_venda_itens");

            migrationBuilder.DropTable(
                name: "ordem_servico_itens");

            migrationBuilder.DropTable(
                name: "rodizio_regras");

            migrationBuilder.DropTable(
                name: "dispositivos_app");

            migrationBuilder.DropTable(
                name: "transformacoes");

            migrationBuilder.DropTable(
                name: "opcoes_complemento");

            migrationBuilder.DropTable(
                name: "entregas");

            migrationBuilder.DropTable(
                name: "viagens");

            migrationBuilder.DropTable(
                name: "recursos_agenda");

            migrationBuilder.DropTable(
                name: "pacotes_cliente");

            migrationBuilder.DropTable(
                name: "planos_crediario");

            migrationBuilder.DropTable(
                name: "notas_entrada");

            migrationBuilder.DropTable(
                name: "pedido_compra_itens");

            // produto_codigos is removed only now, after both item tables lost their codigo_id
            // constraints and the other produto_ tables were dropped.
            migrationBuilder.DropTable(
                name: "produto_codigos");

            migrationBuilder.DropTable(
                name: "ordens_servico");

            migrationBuilder.DropTable(
                name: "estacoes_preparo");

            migrationBuilder.DropTable(
                name: "mesas");

            migrationBuilder.DropTable(
                name: "modelos_transformacao");

            migrationBuilder.DropTable(
                name: "grupos_complemento");

            migrationBuilder.DropTable(
                name: "documentos_venda");

            migrationBuilder.DropTable(
                name: "pedidos_compra");

            migrationBuilder.DropTable(
                name: "objetos_cliente");

            migrationBuilder.DropTable(
                name: "os_situacoes");

            // colaboradores is dropped after escalas_colaborador, servicos_colaborador,
            // comissao_lancamentos and the turno tables. It also follows the removal of the
            // vendedor_id and entregador_id constraints.
            migrationBuilder.DropTable(
                name: "colaboradores");

            migrationBuilder.DropTable(
                name: "tabelas_preco");

            // ambientes is the last table dropped, so any table dropped earlier that pointed at it
            // is already gone.
            migrationBuilder.DropTable(
                name: "ambientes");

            // Index and check-constraint drops on surviving tables start here, before any
            // DropColumn. PostgreSQL drops an index together with a column it covers, so a
            // DropIndex by name placed after that column's removal would fail on an index that no
            // longer exists.
            migrationBuilder.DropIndex(
                name: "ix_vendas_chave",
                table: "vendas");

            migrationBuilder.DropIndex(
                name: "ix_vendas_tabela_preco_id",
                table: "vendas");

            migrationBuilder.DropIndex(
                name: "ix_vendas_vendedor_id",
                table: "vendas");

            // Dropping checks by name before the column drops follows the same rule as the
            // indexes. ALTER TABLE DROP CONSTRAINT fails if PostgreSQL has already removed the
            // constraint along with a column it tests.
            migrationBuilder.DropCheckConstraint(
                name: "ck_vendas_servico",
                table: "vendas");

            migrationBuilder.DropIndex(
                name: "ix_venda_pagamentos_adiantamento_id",
                table: "venda_pagamentos");

            migrationBuilder.DropIndex(
                name: "ix_venda_pagamentos_contrato_id",
                table: "venda_pagamentos");

            migrationBuilder.DropIndex(
                name: "ix_venda_pagamentos_pedido_pagamento_id",
                table: "venda_pagamentos");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_codigo_id",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_documento_item_id",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_etiqueta_rebaixa_id",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_pedido_item_id",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_promocao_id",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_venda_itens_vendedor_id",
                table: "venda_itens");

            // ck_venda_itens_entregar is removed before the venda_itens column block, which
            // includes entrega and saldo_entregar.
            migrationBuilder.DropCheckConstraint(
                name: "ck_venda_itens_entregar",
                table: "venda_itens");

            migrationBuilder.DropIndex(
                name: "ix_usuarios_perfil_acesso_id",
                table: "usuarios");

            // ix_titulos_cliente_id_status_vencimento is replaced near the end of Down by
            // ix_titulos_cliente_id on cliente_id alone. Queries that filter on cliente_id still
            // have an index to use after the rollback.
            migrationBuilder.DropIndex(
                name: "ix_titulos_cliente_id_status_vencimento",
                table: "titulos");

            migrationBuilder.DropIndex(
                name: "ix_titulos_contrato_id",
                table: "titulos");

            migrationBuilder.DropIndex(
                name: "ix_titulos_recorrencia_id_competencia",
                table: "titulos");

            migrationBuilder.DropIndex(
                name: "ix_titulos_renegociado_para_id",
                table: "titulos");

            migrationBuilder.DropIndex(
                name: "ix_recebimentos_criado_em",
                table: "recebimentos");

            migrationBuilder.DropIndex(
                name: "ix_recebimentos_recibo_id",
                table: "recebimentos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_colecao_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_curso_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_eixo_coluna_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_eixo_linha_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_estacao_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_familia_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_fornecedor_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_marca_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_nome_ordem",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_pai_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_valor_coluna_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_valor_linha_id",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_produtos_vasilhame_id",
                table: "produtos");

            // ux_produtos_variacao is a unique index. Once it is gone, the uniqueness it enforced
            // no longer applies to any column that survives on produtos.
            migrationBuilder.DropIndex(
                name: "ux_produtos_variacao",
                table: "produtos");

            // The three produtos checks go before the produtos column block, which drops
            // casas_quantidade, estoque_reservado and tipo.
            migrationBuilder.DropCheckConstraint(
                name: "ck_produtos_casas",
                table: "produtos");

            migrationBuilder.DropCheckConstraint(
                name: "ck_produtos_reservado",
                table: "produtos");

            migrationBuilder.DropCheckConstraint(
                name: "ck_produtos_tipo",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_area_entrega_id",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_chave",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_criado_em",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_entregador_id",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_garcom_id",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_mesa_id",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedidos_taxa_removida_por_id",
                table: "pedidos");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_cancelado_por_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_codigo_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_couvert_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_curso_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_envio_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_estacao_id_status",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_pai_item_id",
                table: "pedido_itens");

            migrationBuilder.DropIndex(
                name: "ix_pedido_itens_promocao_id",
                table: "pedido_itens");

            // ck_pedido_itens_pago is removed ahead of quantidade_paga and valor_pago leaving
            // pedido_itens.
            migrationBuilder.DropCheckConstraint(
                name: "ck_pedido_itens_pago",
                table: "pedido_itens");

            // movimentos_financeiros, movimentos_estoque and log_auditoria keep all their columns.
            // Dropping these indexes only changes query plans and write cost, not stored data.
            migrationBuilder.DropIndex(
                name: "ix_movimentos_financeiros_data",
                table: "movimentos_financeiros");

            migrationBuilder.DropIndex(
                name: "ix_movimentos_perdas",
                table: "movimentos_estoque");

            migrationBuilder.DropIndex(
                name: "ix_log_auditoria_detalhes",
                table: "log_auditoria");

            migrationBuilder.DropIndex(
                name: "ix_lancamentos_caixa_autorizado_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropIndex(
                name: "ix_lancamentos_caixa_chave",
                table: "lancamentos_caixa");

            migrationBuilder.DropIndex(
                name: "ix_lancamentos_caixa_recebido_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropIndex(
                name: "ix_lancamentos_caixa_viagem_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropIndex(
                name: "ix_inventario_itens_recontado_por_id",
                table: "inventario_itens");

            migrationBuilder.DropIndex(
                name: "ix_historico_precos_criado_em",
                table: "historico_precos");

            migrationBuilder.DropIndex(
                name: "ix_historico_precos_usuario_id",
                table: "historico_precos");

            migrationBuilder.DropIndex(
                name: "ix_devolucoes_chave",
                table: "devolucoes");

            migrationBuilder.DropIndex(
                name: "ix_devolucoes_criado_em",
                table: "devolucoes");

            migrationBuilder.DropIndex(
                name: "ix_devolucoes_venda_troca_id",
                table: "devolucoes");

            migrationBuilder.DropCheckConstraint(
                name: "ck_devolucoes_origem",
                table: "devolucoes");

            migrationBuilder.DropIndex(
                name: "ix_devolucao_itens_lote_id",
                table: "devolucao_itens");

            migrationBuilder.DropIndex(
                name: "ix_clientes_documento",
                table: "clientes");

            // Only this index on clientes is dropped. Down removes no extension, so whatever
            // operator class the index used stays installed.
            migrationBuilder.DropIndex(
                name: "ix_clientes_nome_trgm",
                table: "clientes");

            migrationBuilder.DropIndex(
                name: "ix_clientes_tabela_preco_id",
                table: "clientes");

            // The telefone_digitos index is removed here, and the column follows in the clientes
            // block.
            migrationBuilder.DropIndex(
                name: "ix_clientes_telefone_digitos",
                table: "clientes");

            migrationBuilder.DropIndex(
                name: "ix_categorias_curso_id",
                table: "categorias");

            migrationBuilder.DropIndex(
                name: "ix_categorias_embalagem_produto_id",
                table: "categorias");

            migrationBuilder.DropIndex(
                name: "ix_categorias_estacao_id",
                table: "categorias");

            migrationBuilder.DropIndex(
                name: "ix_caixas_conferido_por_id",
                table: "caixas");

            migrationBuilder.DropIndex(
                name: "ix_caixas_usuario_atual_id",
                table: "caixas");

            // ux_caixas_terminal_aberto is dropped here and created again as the last step of Down
            // with a fechado_em IS NULL filter. The net effect redefines the index rather than
            // removing it.
            migrationBuilder.DropIndex(
                name: "ux_caixas_terminal_aberto",
                table: "caixas");

            migrationBuilder.DropIndex(
                name: "ix_baixas_titulo_caixa_id",
                table: "baixas_titulo");

            migrationBuilder.DropIndex(
                name: "ix_baixas_titulo_data",
                table: "baixas_titulo");

            migrationBuilder.DropIndex(
                name: "ix_baixas_titulo_recibo_id",
                table: "baixas_titulo");

            // Both baixas_titulo checks go before multa is dropped and before conta_financeira_id
            // is made NOT NULL, so neither check can block those steps.
            migrationBuilder.DropCheckConstraint(
                name: "ck_baixas_destino",
                table: "baixas_titulo");

            migrationBuilder.DropCheckConstraint(
                name: "ck_baixas_multa",
                table: "baixas_titulo");

            migrationBuilder.DropIndex(
                name: "ix_autorizacoes_supervisor_liberacao_id",
                table: "autorizacoes_supervisor");

            // Column drops on the surviving tables begin. Each removes its data permanently. The
            // constraints and indexes named in this method for these columns are already gone, so
            // each plain DROP COLUMN has nothing left to fail on.
            migrationBuilder.DropColumn(
                name: "agendamento_id",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "chave",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "documento_id",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "feita_no_terminal_em",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "hash_conteudo",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "modo",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "numero_local",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "observacao",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "ordem_servico_id",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "tabela_preco_id",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "tardia",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "taxa_entrega",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "valor_servico",
                table: "vendas");

            migrationBuilder.DropColumn(
                name: "vendedor_id",
                table: "vendas");

            // venda_pagamentos loses the three columns whose constraints and indexes were removed
            // earlier.
            migrationBuilder.DropColumn(
                name: "adiantamento_id",
                table: "venda_pagamentos");

            migrationBuilder.DropColumn(
                name: "contrato_id",
                table: "venda_pagamentos");

            migrationBuilder.DropColumn(
                name: "pedido_pagamento_id",
                table: "venda_pagamentos");

            // venda_itens loses eighteen columns, from codigo_id through vendedor_id. The index
            // steps above cover codigo_id, documento_item_id, etiqueta_rebaixa_id, pedido_item_id,
            // promocao_id and vendedor_id.
            migrationBuilder.DropColumn(
                name: "codigo_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "desconto",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "desconto_promocao",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "documento_item_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "entrega",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "etiqueta_rebaixa_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "medidas_json",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "observacao",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "ordem_servico_item_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "origem_preco",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "para_viagem",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "pedido_item_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "preco_tabela",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "promocao_id",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "quantidade_vendida",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "saldo_entregar",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "unidade_vendida",
                table: "venda_itens");

            migrationBuilder.DropColumn(
                name: "vendedor_id",
                table: "venda_itens");

            // vales_troca has no index or constraint steps in Down; it only loses these four
            // columns.
            migrationBuilder.DropColumn(
                name: "bloqueado_em",
                table: "vales_troca");

            migrationBuilder.DropColumn(
                name: "de_para",
                table: "vales_troca");

            migrationBuilder.DropColumn(
                name: "pin_hash",
                table: "vales_troca");

            migrationBuilder.DropColumn(
                name: "tipo",
                table: "vales_troca");

            // For usuarios, perfil_acesso_id loses its constraint and index first, then its
            // column. pin_hash and valido_ate are dropped alongside it.
            migrationBuilder.DropColumn(
                name: "perfil_acesso_id",
                table: "usuarios");

            migrationBuilder.DropColumn(
                name: "pin_hash",
                table: "usuarios");

            migrationBuilder.DropColumn(
                name: "valido_ate",
                table: "usuarios");

            // titulos loses eight columns. Three of them, contrato_id, recorrencia_id and
            // renegociado_para_id, had their constraints and indexes cleared in earlier phases.
            migrationBuilder.DropColumn(
                name: "carencia_dias",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "competencia",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "contrato_id",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "juros_mes_percentual",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "multa_percentual",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "recorrencia_id",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "renegociado_para_id",
                table: "titulos");

            migrationBuilder.DropColumn(
                name: "vencimento_original",
                table: "titulos");

            // For recebimentos, estornado and recibo_id go; recibo_id was unlinked and unindexed
            // above.
            migrationBuilder.DropColumn(
                name: "estornado",
                table: "recebimentos");

            migrationBuilder.DropColumn(
                name: "recibo_id",
                table: "recebimentos");

            // produtos loses forty-four columns, from alergenos through vasilhame_id. Every one of
            // its twelve removed constraints has its column in this run.
            migrationBuilder.DropColumn(
                name: "alergenos",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "casas_quantidade",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "colecao_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "comissao_percentual",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "composicao",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "conteudo_liquido",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "controla_serie",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "curso_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "descricao_cardapio",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "destino_preparo",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "duracao_min",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "eixo_coluna_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "eixo_linha_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "esgotado",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "esgotado_ate",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "estacao_id",
                table: "produtos");

            // estoque_indisponivel and estoque_reservado are dropped, and estoque_atual is kept.
            // Only estoque_atual receives the non-negative check added near the end of Down.
            migrationBuilder.DropColumn(
                name: "estoque_indisponivel",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "estoque_reservado",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "exige_maioridade",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "familia_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "fornecedor_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "garantia_dias",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "localizacao",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "marca_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "margem_alvo",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "margem_minima",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "medida_minima",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "medida_multiplo",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "modo_medida",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "pai_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "politica_estoque",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "porcoes_restantes",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "preco_proprio",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "referencia",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "rendimento_embalagem",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "sem_taxa_servico",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "tempo_preparo_min",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "tipo",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "unidade_conteudo",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "unidade_rendimento",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "validade_dias",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "valor_coluna_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "valor_linha_id",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "vasilhame_id",
                table: "produtos");

            // pedidos loses twenty-two columns. The five whose constraints were dropped earlier
            // are among them.
            migrationBuilder.DropColumn(
                name: "agendado_para",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "apelido",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "area_entrega_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "cep",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "chave",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "conta_bloqueada",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "entregador_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "garcom_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "liberado_cozinha",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "localizador",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "mesa_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "motivo_taxa_removida",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "para_viagem",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "pedido_pai_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "pessoas",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "pre_conta_em",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "pre_conta_total",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "pre_conta_vias",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "repasse_entregador",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "servico_cobrado",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "taxa_removida_por_id",
                table: "pedidos");

            migrationBuilder.DropColumn(
                name: "taxa_servico_percentual",
                table: "pedidos");

            // pedido_itens loses twenty-seven columns. These include the payment columns tested by
            // ck_pedido_itens_pago and the seven columns whose constraints went first.
            migrationBuilder.DropColumn(
                name: "acrescimo_complementos",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "cancelado_por_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "codigo_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "cortesia",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "couvert_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "curso_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "desconto_promocao",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "em_espera",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "entregue_em",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "envio_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "estacao_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "incluso",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "iniciado_em",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "liberado_em",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "medidas_json",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "motivo_cancelamento",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "origem_preco",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "pai_item_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "para_viagem",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "perda_no_cancelamento",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "pessoa",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "preco_tabela",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "promocao_id",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "pronto_em",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "quantidade_paga",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "sequencia",
                table: "pedido_itens");

            migrationBuilder.DropColumn(
                name: "valor_pago",
                table: "pedido_itens");

            // lancamentos_caixa loses nine columns. Four of them, autorizado_por_id, chave,
            // recebido_por_id and viagem_id, had indexes removed above; viagens is already
            // dropped.
            migrationBuilder.DropColumn(
                name: "autorizado_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "categoria",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "chave",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "envelope",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "forma",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "recebido_em",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "recebido_por_id",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "valor_recebido_cofre",
                table: "lancamentos_caixa");

            migrationBuilder.DropColumn(
                name: "viagem_id",
                table: "lancamentos_caixa");

            // inventarios and inventario_itens lose their columns here.
            // inventario_itens.recontado_por_id had its constraint and index removed earlier.
            migrationBuilder.DropColumn(
                name: "cego",
                table: "inventarios");

            migrationBuilder.DropColumn(
                name: "filtro_json",
                table: "inventarios");

            migrationBuilder.DropColumn(
                name: "recontar_acima_percentual",
                table: "inventarios");

            migrationBuilder.DropColumn(
                name: "recontar_acima_valor",
                table: "inventarios");

            migrationBuilder.DropColumn(
                name: "rotativo",
                table: "inventarios");

            migrationBuilder.DropColumn(
                name: "recontado_por_id",
                table: "inventario_itens");

            migrationBuilder.DropColumn(
                name: "recontar",
                table: "inventario_itens");

            migrationBuilder.DropColumn(
                name: "segunda_contagem",
                table: "inventario_itens");

            // historico_precos loses motivo, origem and usuario_id. usuario_id's constraint and
            // index are already gone.
            migrationBuilder.DropColumn(
                name: "motivo",
                table: "historico_precos");

            migrationBuilder.DropColumn(
                name: "origem",
                table: "historico_precos");

            migrationBuilder.DropColumn(
                name: "usuario_id",
                table: "historico_precos");

            // fornecedores keeps its table and loses eight columns. No other step in Down touches
            // it.
            migrationBuilder.DropColumn(
                name: "condicao_pagamento",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "dias_visita",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "email",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "endereco",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "observacao",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "pedido_minimo",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "prazo_entrega_dias",
                table: "fornecedores");

            migrationBuilder.DropColumn(
                name: "troca_aceita",
                table: "fornecedores");

            // devolucoes loses four columns, including chave and venda_troca_id, whose indexes and
            // constraint were removed above.
            migrationBuilder.DropColumn(
                name: "chave",
                table: "devolucoes");

            migrationBuilder.DropColumn(
                name: "grupo",
                table: "devolucoes");

            migrationBuilder.DropColumn(
                name: "sem_cupom",
                table: "devolucoes");

            migrationBuilder.DropColumn(
                name: "venda_troca_id",
                table: "devolucoes");

            // devolucao_itens loses defeito, lote_id and serie. venda_item_id stays and is made
            // NOT NULL later.
            migrationBuilder.DropColumn(
                name: "defeito",
                table: "devolucao_itens");

            migrationBuilder.DropColumn(
                name: "lote_id",
                table: "devolucao_itens");

            migrationBuilder.DropColumn(
                name: "serie",
                table: "devolucao_itens");

            // depositos loses a single column, vendavel.
            migrationBuilder.DropColumn(
                name: "vendavel",
                table: "depositos");

            // clientes loses nineteen columns. The indexed ones, tabela_preco_id and
            // telefone_digitos, were cleared in the index phase.
            migrationBuilder.DropColumn(
                name: "anonimizado_em",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "bloqueado",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "cep",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "cidade",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "clube_desde",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "complemento",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "dias_atraso_max",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "limite_credito",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "marketing_em",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "marketing_revogado_em",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "motivo_bloqueio",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "nascimento",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "numero",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "observacao",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "tabela_preco_id",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "tamanhos_json",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "telefone_digitos",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "termo_clube_versao",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "uf",
                table: "clientes");

            // categorias loses eleven columns, including the three that were unlinked first in
            // Down.
            migrationBuilder.DropColumn(
                name: "cor",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "curso_id",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "destino_preparo",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "dias_semana",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "embalagem_produto_id",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "estacao_id",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "hora_fim",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "hora_inicio",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "margem_alvo",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "margem_minima",
                table: "categorias");

            migrationBuilder.DropColumn(
                name: "ordem",
                table: "categorias");

            // caixas loses seven columns. conferido_por_id and usuario_atual_id had their
            // constraints and indexes removed earlier.
            migrationBuilder.DropColumn(
                name: "compartilhado",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "conferido_em",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "conferido_por_id",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "justificativa_conferencia",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "suspenso_em",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "troco_proximo",
                table: "caixas");

            migrationBuilder.DropColumn(
                name: "usuario_atual_id",
                table: "caixas");

            // baixas_titulo loses autorizacao, caixa_id, multa and recibo_id. Both checks on this
            // table were dropped first.
            migrationBuilder.DropColumn(
                name: "autorizacao",
                table: "baixas_titulo");

            migrationBuilder.DropColumn(
                name: "caixa_id",
                table: "baixas_titulo");

            migrationBuilder.DropColumn(
                name: "multa",
                table: "baixas_titulo");

            migrationBuilder.DropColumn(
                name: "recibo_id",
                table: "baixas_titulo");

            // This last column drop completes the chain started by the first foreign-key drop in
            // Down.
            migrationBuilder.DropColumn(
                name: "liberacao_id",
                table: "autorizacoes_supervisor");

            // Shrinks venda_itens.unidade from 10 to 6 characters. PostgreSQL checks every stored
            // value during the type change and aborts if any is longer. For example, a 7-character
            // unit saved under the 10-character limit stops the rollback here. Values of six or
            // fewer characters pass unchanged.
            migrationBuilder.AlterColumn<string>(
                name: "unidade",
                table: "venda_itens",
                type: "character varying(6)",
                maxLength: 6,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10);

            // Shrinks pedidos.origem from 30 to 10 characters. Any stored value of 11 or more
            // characters makes this ALTER fail, so such rows must be shortened before reverting.
            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "pedidos",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30);

            // Same narrowing as venda_itens.unidade: values longer than 6 characters block the
            // change.
            migrationBuilder.AlterColumn<string>(
                name: "unidade",
                table: "pedido_itens",
                type: "character varying(6)",
                maxLength: 6,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10);

            // movimentos_estoque.origem stays nullable, so NULLs pass. Only non-null values over
            // 10 characters can fail the change.
            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "movimentos_estoque",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldNullable: true);

            // log_auditoria.origem is non-null and narrowed from 30 to 10 characters. Any stored
            // entry longer than 10 characters stops the rollback.
            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "log_auditoria",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30);

            // Restores NOT NULL on devolucoes.venda_id, with 0 as the column default. A NULL left
            // in any row makes SET NOT NULL fail, so check for NULLs first unless the generated
            // SQL fills them with the default before the constraint is applied.
            migrationBuilder.AlterColumn<int>(
                name: "venda_id",
                table: "devolucoes",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // devolucao_itens.venda_item_id gets the same NOT NULL and default 0 treatment as
            // devolucoes.venda_id, with the same failure if NULLs remain.
            migrationBuilder.AlterColumn<int>(
                name: "venda_item_id",
                table: "devolucao_itens",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // configuracoes.valor goes from unbounded text to 1000 characters. A value of 1001
            // characters or more aborts the change, while NULL stays allowed.
            migrationBuilder.AlterColumn<string>(
                name: "valor",
                table: "configuracoes",
                type: "character varying(1000)",
                maxLength: 1000,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            // configuracoes.chave is halved from 120 to 60 characters and stays non-null. Any key
            // of 61 or more characters blocks the rollback.
            migrationBuilder.AlterColumn<string>(
                name: "chave",
                table: "configuracoes",
                type: "character varying(60)",
                maxLength: 60,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(120)",
                oldMaxLength: 120);

            // Restores NOT NULL with default 0 on baixas_titulo.conta_financeira_id. Rows still
            // holding NULL make this step fail.
            migrationBuilder.AlterColumn<int>(
                name: "conta_financeira_id",
                table: "baixas_titulo",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // autorizacoes_supervisor.metodo goes from 30 to 10 characters, with the same length
            // check on existing rows.
            migrationBuilder.AlterColumn<string>(
                name: "metodo",
                table: "autorizacoes_supervisor",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30);

            // Gives titulos an index on cliente_id alone, replacing the composite index dropped
            // above. The builder call does not request CONCURRENTLY, so writes to titulos wait
            // until the build finishes.
            migrationBuilder.CreateIndex(
                name: "ix_titulos_cliente_id",
                table: "titulos",
                column: "cliente_id");

            // Adding the check scans saldos_deposito and fails if any row is below zero; a row at
            // -2 stops the rollback. Zero passes, and so does NULL, because a CHECK only rejects
            // rows where its expression is false.
            migrationBuilder.AddCheckConstraint(
                name: "ck_saldos_deposito_nao_negativo",
                table: "saldos_deposito",
                sql: "quantidade >= 0");

            // The same validation applies to produtos.estoque_atual. Any negative stock left by
            // movements recorded while this check was absent must be corrected before Down can
            // finish.
            migrationBuilder.AddCheckConstraint(
                name: "ck_produtos_estoque_nao_negativo",
                table: "produtos",
                sql: "estoque_atual >= 0");

            // Recreates the unique index as a partial index, so uniqueness on terminal applies
            // only to rows whose fechado_em is NULL. Any number of closed caixas may share
            // terminal T1, but a second open row for T1 is rejected. The build fails if two open
            // rows for one terminal already exist. Rows with a NULL terminal never conflict, since
            // NULLs count as distinct in a unique index.
            migrationBuilder.CreateIndex(
                name: "ux_caixas_terminal_aberto",
                table: "caixas",
                column: "terminal",
                unique: true,
                filter: "fechado_em IS NULL");
        }
    }
}
