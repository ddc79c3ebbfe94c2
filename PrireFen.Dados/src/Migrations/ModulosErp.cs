/*
 * Rolls back the ModulosErp schema change. Down removes foreign keys, then tables, then indexes,
 * then columns, all through EF Core's MigrationBuilder. The builder records each call as an
 * operation, so the order of the calls is the order the database runs them. Rolling back discards
 * every row in the dropped tables and every value in the dropped columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    public partial class ModulosErp : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These two foreign keys go first. They point from the surviving tables
            // movimentos_estoque and vendas into lotes and pedidos, and those tables cannot be
            // dropped while the constraints still reference them.
            migrationBuilder.DropForeignKey(
                name: "fk_movimentos_estoque_lotes_lote_id",
                table: "movimentos_estoque");

            migrationBuilder.DropForeignKey(
                name: "fk_vendas_pedidos_pedido_id",
                table: "vendas");

            // When adding or moving a drop here, keep each table after every table whose foreign
            // keys still reference it, or that drop fails and the rollback stops.
            migrationBuilder.DropTable(
                name: "abastecimentos");

            migrationBuilder.DropTable(
                name: "autorizacoes_supervisor");

            migrationBuilder.DropTable(
                name: "devolucao_itens");

            migrationBuilder.DropTable(
                name: "eventos_dispositivo");

            migrationBuilder.DropTable(
                name: "inventario_itens");

            migrationBuilder.DropTable(
                name: "lmc_fechamentos");

            // lotes can be dropped here only because its inbound key from movimentos_estoque was
            // removed at the top of the method.
            migrationBuilder.DropTable(
                name: "lotes");

            migrationBuilder.DropTable(
                name: "medicoes_tanque");

            migrationBuilder.DropTable(
                name: "movimentos_financeiros");

            migrationBuilder.DropTable(
                name: "pedido_itens");

            migrationBuilder.DropTable(
                name: "uso_assistente");

            migrationBuilder.DropTable(
                name: "venda_pagamentos");

            migrationBuilder.DropTable(
                name: "bicos");

            migrationBuilder.DropTable(
                name: "devolucoes");

            migrationBuilder.DropTable(
                name: "dispositivos");

            migrationBuilder.DropTable(
                name: "inventarios");

            migrationBuilder.DropTable(
                name: "baixas_titulo");

            // pedidos likewise depends on the earlier removal of fk_vendas_pedidos_pedido_id.
            migrationBuilder.DropTable(
                name: "pedidos");

            migrationBuilder.DropTable(
                name: "tanques");

            migrationBuilder.DropTable(
                name: "vales_troca");

            migrationBuilder.DropTable(
                name: "contas_financeiras");

            migrationBuilder.DropTable(
                name: "titulos");

            migrationBuilder.DropTable(
                name: "centros_custo");

            migrationBuilder.DropTable(
                name: "plano_contas");

            // Indexes are removed before the columns they cover, because pedido_id and lote_id are
            // dropped below.
            migrationBuilder.DropIndex(
                name: "ix_vendas_pedido_id",
                table: "vendas");

            migrationBuilder.DropIndex(
                name: "ix_movimentos_estoque_lote_id",
                table: "movimentos_estoque");

            // Only the index goes here. No step in Down drops the telefone column, so clientes
            // keeps it.
            migrationBuilder.DropIndex(
                name: "ix_clientes_telefone",
                table: "clientes");

            // This succeeds only after the foreign key and index on pedido_id are already gone,
            // which is why column drops come last.
            migrationBuilder.DropColumn(
                name: "pedido_id",
                table: "vendas");

            // Values in cracha_hash and pode_autorizar are lost and are not restored if the
            // migration is applied again.
            migrationBuilder.DropColumn(
                name: "cracha_hash",
                table: "usuarios");

            migrationBuilder.DropColumn(
                name: "pode_autorizar",
                table: "usuarios");

            // produtos loses nine columns in sequence, and each DropColumn is its own operation.
            migrationBuilder.DropColumn(
                name: "cest",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "cfop",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "codigo_anp",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "controla_lote",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "cst_csosn",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "exibir_no_totem",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "origem_mercadoria",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "pesavel",
                table: "produtos");

            migrationBuilder.DropColumn(
                name: "setor",
                table: "produtos");

            // lote_id can go now that both its foreign key and its index have been removed.
            migrationBuilder.DropColumn(
                name: "lote_id",
                table: "movimentos_estoque");

            migrationBuilder.DropColumn(
                name: "motivo",
                table: "movimentos_estoque");

            // From clientes only bairro, email and endereco are removed.
            migrationBuilder.DropColumn(
                name: "bairro",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "email",
                table: "clientes");

            migrationBuilder.DropColumn(
                name: "endereco",
                table: "clientes");
        }
    }
}
