/*
 * Adds two PostgreSQL tables to the Entity Framework Core model and drops them again on rollback.
 * Up creates each table, with every column non-nullable and an identity key, and then adds the
 * indexes, which must come after the tables they cover. The first table holds stock rows tied to a
 * source file, line number, company and period. The second logs removed entries with a reason,
 * user and UTC time. The tables share several column names but have no foreign key between them,
 * so neither depends on the other.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PrireFen.Dados.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261121052255_LmcAberturaCompleta")]
public partial class LmcAberturaCompleta : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is NOT NULL, so an insert must supply each value.
        migrationBuilder.CreateTable(
            name: "aberturas_periodo",
            columns: table => new
            {
                lmc_abertura_registro = table.Column<string>(type: "text", nullable: false),
                lmc_empresa = table.Column<int>(type: "integer", nullable: false),
                cd_produto = table.Column<string>(type: "text", nullable: false),
                sigla = table.Column<string>(type: "text", nullable: false),
                nr_cnpj_cpf = table.Column<string>(type: "text", nullable: false),
                arquivo_origem = table.Column<string>(type: "text", nullable: false),
                nr_linha = table.Column<int>(type: "integer", nullable: false),
                dt_escrituracao = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                dt_periodo_inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                dt_periodo_fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ano_escrituracao = table.Column<int>(type: "integer", nullable: false),
                mes_escrituracao = table.Column<int>(type: "integer", nullable: false),
                estoque = table.Column<decimal>(type: "numeric(18,4)", nullable: false),
                md5_arquivo = table.Column<string>(type: "text", nullable: false),
                origem = table.Column<string>(type: "text", nullable: false),
                data_importacao_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
            },
            constraints: table =>
            {
                // The primary key is the surrogate id. Business uniqueness is enforced separately
                // by the seven-column unique index below.
                table.PrimaryKey("pk_aberturas_periodo", x => x.id);
            });

        // The columns repeat the record, file, line, company and origin fields of the first table,
        // but only as plain values. Nothing stops a log row from pointing at a missing or deleted
        // row.
        migrationBuilder.CreateTable(
            name: "log_lancamentos_excluidos_sped",
            columns: table => new
            {
                lmc_abertura_registro = table.Column<string>(type: "text", nullable: false),
                arquivo_origem = table.Column<string>(type: "text", nullable: false),
                nr_linha = table.Column<int>(type: "integer", nullable: false),
                lmc_empresa = table.Column<int>(type: "integer", nullable: false),
                origem = table.Column<string>(type: "text", nullable: false),
                data_exclusao_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                motivo = table.Column<string>(type: "text", nullable: false),
                usuario = table.Column<string>(type: "text", nullable: false),
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
            },
            constraints: table =>
            {
                // IdentityByDefault lets PostgreSQL generate the id, but an explicit id in an
                // insert is still accepted.
                table.PrimaryKey("pk_log_lancamentos_excluidos_sped", x => x.id);
            });

        // The composite order allows filtering by year alone or by year plus month. A filter on
        // month alone gains little from this index.
        migrationBuilder.CreateIndex(
            name: "IX_aberturas_periodo_ano_escrituracao_mes_escrituracao",
            table: "aberturas_periodo",
            columns: ["ano_escrituracao", "mes_escrituracao"]);

        // Inserting the same product, code, document number, company, record, file and line twice
        // raises a unique violation. Any import must therefore skip or update such rows. The name
        // is shortened to fit PostgreSQL's 63-character identifier limit.
        migrationBuilder.CreateIndex(
            name: "IX_aberturas_periodo_cd_produto_sigla_nr_cnpj_cpf_lmc_empresa_~",
            table: "aberturas_periodo",
            columns: ["cd_produto", "sigla", "nr_cnpj_cpf", "lmc_empresa", "lmc_abertura_registro", "arquivo_origem", "nr_linha"],
            unique: true);

        // The index is not unique, so many log rows may share one record value.
        migrationBuilder.CreateIndex(
            name: "IX_log_lancamentos_excluidos_sped_lmc_abertura_registro",
            table: "log_lancamentos_excluidos_sped",
            column: "lmc_abertura_registro");

        migrationBuilder.CreateIndex(
            name: "IX_log_lancamentos_excluidos_sped_lmc_empresa_origem_arquivo_ord~",
            table: "log_lancamentos_excluidos_sped",
            columns: ["lmc_empresa", "origem", "arquivo_origem", "nr_linha"]);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // PostgreSQL drops a table's indexes with it, so no separate DropIndex calls are needed.
        migrationBuilder.DropTable(
            name: "aberturas_periodo");

        // With no foreign key between the tables, the drop order does not matter.
        migrationBuilder.DropTable(
            name: "log_lancamentos_excluidos_sped");
    }
}
