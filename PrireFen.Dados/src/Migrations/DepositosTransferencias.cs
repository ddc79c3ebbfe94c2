/*
 * Reverts this migration by dropping three tables, saldos_deposito and transferencias_estoque
 * first and depositos last.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    public partial class DepositosTransferencias : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "saldos_deposito");

            migrationBuilder.DropTable(
                name: "transferencias_estoque");

            // Dropped last, so any foreign keys from the two earlier tables to depositos are
            // already gone.
            migrationBuilder.DropTable(
                name: "depositos");
        }
    }
}
