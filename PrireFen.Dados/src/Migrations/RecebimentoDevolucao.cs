/*
 * Links receipts to returns. Up adds a nullable reference column on recebimentos, indexes it, adds
 * a foreign key to devolucoes, and then fills it in for existing rows whose observacao text names
 * a matching sale and return. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PrireFen.Dados;

#nullable disable

namespace PrireFen.Dados.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261121052310_RecebimentoDevolucao")]
    public partial class RecebimentoDevolucao : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable so existing receipts stay valid; rows the backfill doesn't
            // match keep null.
            migrationBuilder.AddColumn<int>(
                name: "devolucao_id",
                table: "recebimentos",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "ix_recebimentos_devolucao_id",
                table: "recebimentos",
                column: "devolucao_id");

            // Restrict makes deleting a return fail while any receipt still points at it.
            migrationBuilder.AddForeignKey(
                name: "fk_recebimentos_devolucoes_devolucao_id",
                table: "recebimentos",
                column: "devolucao_id",
                principalTable: "devolucoes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // Example: a row with observacao "Devolução venda 42 (devolução nº 7)" gets
            // devolucao_id 7 only if return 7 has venda_id 42 and reembolso 3.
            migrationBuilder.Sql(@"
UPDATE recebimentos r SET devolucao_id = d.id
FROM devolucoes d
WHERE r.devolucao_id IS NULL AND r.forma = 9 AND r.caixa_id IS NULL
  AND r.observacao ~ '^Devolução venda [0-9]+ \(devolução nº [0-9]+\)$'
  AND d.id = substring(r.observacao from 'nº ([0-9]+)\)$')::int
  AND d.venda_id = substring(r.observacao from '^Devolução venda ([0-9]+) ')::int
  AND d.reembolso = 3;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "fk_recebimentos_devolucoes_devolucao_id",
                table: "recebimentos");

            migrationBuilder.DropIndex(
                name: "ix_recebimentos_devolucao_id",
                table: "recebimentos");

            // Dropping the column discards the backfilled links.
            migrationBuilder.DropColumn(
                name: "devolucao_id",
                table: "recebimentos");
        }
    }
}
