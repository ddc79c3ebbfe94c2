using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261121062801_DepositosTransferencias")]
    public partial class DepositosTransferencias : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "depositos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    padrao = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_depositos", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "saldos_deposito",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    deposito_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_saldos_deposito", x => x.id);
                    table.ForeignKey(
                        name: "fk_saldos_deposito_depositos_deposito_id",
                        column: x => x.deposito_id,
                        principalTable: "depositos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_saldos_deposito_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "transferencias_estoque",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    origem_id = table.Column<int>(type: "integer", nullable: false),
                    destino_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    observacao = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_transferencias_estoque", x => x.id);
                    table.ForeignKey(
                        name: "fk_transferencias_estoque_depositos_destino_id",
                        column: x => x.destino_id,
                        principalTable: "depositos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_transferencias_estoque_depositos_origem_id",
                        column: x => x.origem_id,
                        principalTable: "depositos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_transferencias_estoque_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "ix_saldos_deposito_deposito_id_produto_id",
                table: "saldos_deposito",
                columns: new[] { "deposito_id", "produto_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_saldos_deposito_produto_id",
                table: "saldos_deposito",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_transferencias_estoque_destino_id",
                table: "transferencias_estoque",
                column: "destino_id");

            migrationBuilder.CreateIndex(
                name: "ix_transferencias_estoque_origem_id",
                table: "transferencias_estoque",
                column: "origem_id");

            migrationBuilder.CreateIndex(
                name: "ix_transferencias_estoque_produto_id",
                table: "transferencias_estoque",
                column: "produto_id");

            migrationBuilder.AddCheckConstraint(
                name: "ck_saldos_deposito_nao_negativo",
                table: "saldos_deposito",
                sql: "quantidade >= 0");
        }
    }
}
