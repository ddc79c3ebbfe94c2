/*
 * Creates the base PostgreSQL schema in one Entity Framework Core migration. Up builds fourteen
 * tables with their keys and foreign keys, then adds lookup indexes, one filtered unique index and
 * one check constraint; Down drops the same tables. Every table is created only after the tables
 * it references exist, because PostgreSQL rejects a foreign key to a table that is not there yet.
 * Down removes the tables in the reverse dependency order. Most tables share an identity integer
 * id and the criado_em and atualizado_em timestamps, while configuracoes is keyed by a text key
 * instead.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PrireFen.Dados.Migrations;

/// <summary>As tabelas base, anteriores aos módulos: produtos, clientes, usuários, vendas, caixas e o que delas depende.</summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261120000000_Inicial")]
public partial class Inicial : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Key/value store with no foreign keys in either direction, so its place in the creation
        // order does not matter. Keys are limited to 60 characters and values to 1000; PostgreSQL
        // rejects longer strings rather than truncating them.
        migrationBuilder.CreateTable(
            name: "configuracoes",
            columns: table => new
            {
                chave = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                valor = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true)
            },
            constraints: table =>
            {
                // The key is the primary key, so each setting exists at most once. Inserting an
                // existing chave fails, so a writer that changes a setting has to update the row
                // instead of adding one.
                table.PrimaryKey("pk_configuracoes", x => x.chave);
            });

        // Created before movimentos_estoque, whose fornecedor_id points here. The id column uses
        // identity "by default", so PostgreSQL fills it when the insert leaves it out but still
        // accepts an explicit value.
        migrationBuilder.CreateTable(
            name: "fornecedores",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                documento = table.Column<string>(type: "text", nullable: true),
                telefone = table.Column<string>(type: "text", nullable: true),
                contato = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Only the id is constrained. Nothing here makes nome or documento unique, so two
                // suppliers may share them.
                table.PrimaryKey("pk_fornecedores", x => x.id);
            });

        // Audit entries are independent rows. usuario_id and usuario_nome are both nullable, so an
        // entry can be written with no user attached.
        migrationBuilder.CreateTable(
            name: "log_auditoria",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                usuario_nome = table.Column<string>(type: "text", nullable: true),
                acao = table.Column<string>(type: "text", nullable: false),
                detalhes = table.Column<string>(type: "text", nullable: true),
                origem = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                terminal = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // origem is the only size-limited column here, at 10 characters, and it is
                // required. An insert with a longer or null origem fails.
                table.PrimaryKey("pk_log_auditoria", x => x.id);
            });

        // Must exist before caixas, vendas, lancamentos_caixa and movimentos_estoque, which all
        // reference usuarios.id. perfil is a smallint and senha_hash is a required text column.
        migrationBuilder.CreateTable(
            name: "usuarios",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                login = table.Column<string>(type: "text", nullable: false),
                senha_hash = table.Column<string>(type: "text", nullable: false),
                perfil = table.Column<short>(type: "smallint", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                acesso_mobile = table.Column<bool>(type: "boolean", nullable: false),
                ultimo_acesso = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Only id is keyed. Neither login nor any other column gets a uniqueness
                // constraint in this migration.
                table.PrimaryKey("pk_usuarios", x => x.id);
            });

        // Created ahead of recebimentos, the only table here with a foreign key to clientes.
        // limite_fiado is a required numeric, so every row must supply a value, zero included.
        migrationBuilder.CreateTable(
            name: "clientes",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                telefone = table.Column<string>(type: "text", nullable: true),
                documento = table.Column<string>(type: "text", nullable: true),
                limite_fiado = table.Column<decimal>(type: "numeric", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Plain numeric with no precision or scale means PostgreSQL keeps monetary values
                // exactly as given, with no rounding at the column level.
                table.PrimaryKey("pk_clientes", x => x.id);
            });

        // A caixa row is opened with terminal, valor_abertura and usuario_abertura_id. The closing
        // columns (fechado_em, usuario_fechamento_id, valor_esperado, valor_contado) stay nullable
        // until it is closed. A null fechado_em is what the filtered unique index at the end of Up
        // treats as "open".
        migrationBuilder.CreateTable(
            name: "caixas",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                terminal = table.Column<string>(type: "text", nullable: false),
                valor_abertura = table.Column<decimal>(type: "numeric", nullable: false),
                usuario_abertura_id = table.Column<int>(type: "integer", nullable: false),
                fechado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                usuario_fechamento_id = table.Column<int>(type: "integer", nullable: true),
                valor_esperado = table.Column<decimal>(type: "numeric", nullable: true),
                valor_contado = table.Column<decimal>(type: "numeric", nullable: true),
                observacao = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Referenced by vendas, so this table must be created before it.
                table.PrimaryKey("pk_caixas", x => x.id);
                // Cascade means that deleting a user also deletes every caixa that user opened.
                // That in turn cascades to those caixas' vendas and their venda_itens.
                table.ForeignKey(
                    name: "fk_caixas_usuarios_usuario_abertura_id",
                    column: x => x.usuario_abertura_id,
                    principalTable: "usuarios",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // No onDelete is given, so the default NoAction applies. A user who closed some
                // caixa cannot be deleted while that row still points at it. A null
                // usuario_fechamento_id is not checked at all.
                table.ForeignKey(
                    name: "fk_caixas_usuarios_usuario_fechamento_id",
                    column: x => x.usuario_fechamento_id,
                    principalTable: "usuarios",
                    principalColumn: "id");
            });

        // The sale header references a caixa and a user, and keeps subtotal, desconto, total and
        // troco as required numerics. valor_recebido, the cancellation columns and the client
        // fields are nullable, so a sale can have no client and need not be cancelled.
        migrationBuilder.CreateTable(
            name: "vendas",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                caixa_id = table.Column<int>(type: "integer", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                cliente_id = table.Column<int>(type: "integer", nullable: true),
                cliente = table.Column<string>(type: "text", nullable: true),
                subtotal = table.Column<decimal>(type: "numeric", nullable: false),
                desconto = table.Column<decimal>(type: "numeric", nullable: false),
                total = table.Column<decimal>(type: "numeric", nullable: false),
                forma_pagamento = table.Column<short>(type: "smallint", nullable: false),
                valor_recebido = table.Column<decimal>(type: "numeric", nullable: true),
                troco = table.Column<decimal>(type: "numeric", nullable: false),
                status = table.Column<short>(type: "smallint", nullable: false),
                cancelada_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                usuario_cancelamento_id = table.Column<int>(type: "integer", nullable: true),
                motivo_cancelamento = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Referenced by venda_itens, so it precedes that table.
                table.PrimaryKey("pk_vendas", x => x.id);
                // Deleting a caixa deletes all its sales, and through the next cascade all their
                // items.
                table.ForeignKey(
                    name: "fk_vendas_caixas_caixa_id",
                    column: x => x.caixa_id,
                    principalTable: "caixas",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting a user also deletes that user's sales. The same user row is also
                // reached through the caixas cascade above.
                table.ForeignKey(
                    name: "fk_vendas_usuarios_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuarios",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A client payment row. cliente_id is required, while caixa_id is nullable, so a payment
        // can be recorded outside any caixa.
        migrationBuilder.CreateTable(
            name: "recebimentos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                cliente_id = table.Column<int>(type: "integer", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                forma = table.Column<short>(type: "smallint", nullable: false),
                caixa_id = table.Column<int>(type: "integer", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                observacao = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_recebimentos", x => x.id);
                // Cascade means that removing a client removes all that client's recebimentos
                // rows.
                table.ForeignKey(
                    name: "fk_recebimentos_clientes_cliente_id",
                    column: x => x.cliente_id,
                    principalTable: "clientes",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Cash-drawer movement rows. tipo is a smallint and valor a required numeric. caixa_id and
        // usuario_id are required and indexed further down.
        migrationBuilder.CreateTable(
            name: "lancamentos_caixa",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                caixa_id = table.Column<int>(type: "integer", nullable: false),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                descricao = table.Column<string>(type: "text", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_lancamentos_caixa", x => x.id);
                // Cascade means that deleting the user also deletes the movements that user
                // recorded.
                table.ForeignKey(
                    name: "fk_lancamentos_caixa_usuarios_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuarios",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Only produtos references this table, so creating it just before produtos is enough to
        // satisfy the ordering rule.
        migrationBuilder.CreateTable(
            name: "categorias",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_categorias", x => x.id);
            });

        // Product master. ja_teve_entrada is a nullable boolean, so it has three states (true,
        // false and null) that readers must handle. codigo is required, but nothing here makes it
        // or codigo_barras unique.
        migrationBuilder.CreateTable(
            name: "produtos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                codigo = table.Column<string>(type: "text", nullable: false),
                codigo_barras = table.Column<string>(type: "text", nullable: true),
                ncm = table.Column<string>(type: "text", nullable: true),
                nome = table.Column<string>(type: "text", nullable: false),
                categoria_id = table.Column<int>(type: "integer", nullable: true),
                unidade = table.Column<string>(type: "text", nullable: false),
                preco_custo = table.Column<decimal>(type: "numeric", nullable: false),
                preco_venda = table.Column<decimal>(type: "numeric", nullable: false),
                estoque_atual = table.Column<decimal>(type: "numeric", nullable: false),
                estoque_minimo = table.Column<decimal>(type: "numeric", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                ja_teve_entrada = table.Column<bool>(type: "boolean", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Referenced by historico_precos and movimentos_estoque, so it must exist before
                // both.
                table.PrimaryKey("pk_produtos", x => x.id);
                // categoria_id is nullable, so a product may have no category. With the default
                // NoAction, a category that still has products cannot be deleted.
                table.ForeignKey(
                    name: "fk_produtos_categorias_categoria_id",
                    column: x => x.categoria_id,
                    principalTable: "categorias",
                    principalColumn: "id");
            });

        // Each row records a price change as before/after pairs for both cost and sale price. For
        // example, a cost change from 5.00 to 6.00 with the sale price unchanged at 8.00 gives
        // custo_anterior 5.00, custo_novo 6.00 and venda_anterior = venda_nova = 8.00.
        migrationBuilder.CreateTable(
            name: "historico_precos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                custo_anterior = table.Column<decimal>(type: "numeric", nullable: false),
                custo_novo = table.Column<decimal>(type: "numeric", nullable: false),
                venda_anterior = table.Column<decimal>(type: "numeric", nullable: false),
                venda_nova = table.Column<decimal>(type: "numeric", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_historico_precos", x => x.id);
                // Deleting a product deletes its price history with it.
                table.ForeignKey(
                    name: "fk_historico_precos_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Stock movement ledger. Each row stores quantidade together with saldo_anterior and
        // saldo_posterior, so a product's balance can be followed row by row. For example, an
        // entry of 10 on a balance of 4 would carry 4 and 14. The table links to a product, and
        // optionally to a supplier and a user.
        migrationBuilder.CreateTable(
            name: "movimentos_estoque",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                saldo_anterior = table.Column<decimal>(type: "numeric", nullable: false),
                saldo_posterior = table.Column<decimal>(type: "numeric", nullable: false),
                custo_unitario = table.Column<decimal>(type: "numeric", nullable: true),
                documento = table.Column<string>(type: "text", nullable: true),
                observacao = table.Column<string>(type: "text", nullable: true),
                fornecedor_id = table.Column<int>(type: "integer", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                origem = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Because it references three tables, this table is created after fornecedores,
                // produtos and usuarios.
                table.PrimaryKey("pk_movimentos_estoque", x => x.id);
                // fornecedor_id is nullable, so it is only checked when set. A supplier still
                // referenced by a movement cannot be deleted (default NoAction).
                table.ForeignKey(
                    name: "fk_movimentos_estoque_fornecedores_fornecedor_id",
                    column: x => x.fornecedor_id,
                    principalTable: "fornecedores",
                    principalColumn: "id");
                // Deleting a product deletes its whole movement ledger along with it.
                table.ForeignKey(
                    name: "fk_movimentos_estoque_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // usuario_id is nullable and checked only when present. A user referenced here
                // blocks deletion of that user, unlike the cascading links from caixas and vendas.
                table.ForeignKey(
                    name: "fk_movimentos_estoque_usuarios_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuarios",
                    principalColumn: "id");
            });

        // Sale lines keep descricao, unidade (at most 6 characters) and prices in their own row,
        // so reading an item needs no join. Unlike the other tables, this one has no criado_em or
        // atualizado_em columns.
        migrationBuilder.CreateTable(
            name: "venda_itens",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                venda_id = table.Column<int>(type: "integer", nullable: false),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                descricao = table.Column<string>(type: "text", nullable: false),
                unidade = table.Column<string>(type: "character varying(6)", maxLength: 6, nullable: false),
                quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                preco_unitario = table.Column<decimal>(type: "numeric", nullable: false),
                total = table.Column<decimal>(type: "numeric", nullable: false),
                custo_unitario = table.Column<decimal>(type: "numeric", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_venda_itens", x => x.id);
                // Items belong to their sale: deleting a venda deletes its lines.
                table.ForeignKey(
                    name: "fk_venda_itens_vendas_venda_id",
                    column: x => x.venda_id,
                    principalTable: "vendas",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // PostgreSQL does not index foreign key columns on its own. These indexes serve joins by
        // the referencing column and the lookups done when a parent row is deleted or its key
        // changes.
        migrationBuilder.CreateIndex(
            name: "ix_caixas_usuario_abertura_id",
            table: "caixas",
            column: "usuario_abertura_id");

        migrationBuilder.CreateIndex(
            name: "ix_caixas_usuario_fechamento_id",
            table: "caixas",
            column: "usuario_fechamento_id");

        migrationBuilder.CreateIndex(
            name: "ix_historico_precos_produto_id",
            table: "historico_precos",
            column: "produto_id");

        // Indexes caixa_id of lancamentos_caixa so that the movements of one caixa can be listed
        // without a full scan.
        migrationBuilder.CreateIndex(
            name: "ix_lancamentos_caixa_caixa_id",
            table: "lancamentos_caixa",
            column: "caixa_id");

        migrationBuilder.CreateIndex(
            name: "ix_lancamentos_caixa_usuario_id",
            table: "lancamentos_caixa",
            column: "usuario_id");

        // fornecedor_id is mostly null in stock movements. A plain B-tree index still stores those
        // rows, so this index covers every movement.
        migrationBuilder.CreateIndex(
            name: "ix_movimentos_estoque_fornecedor_id",
            table: "movimentos_estoque",
            column: "fornecedor_id");

        migrationBuilder.CreateIndex(
            name: "ix_movimentos_estoque_produto_id",
            table: "movimentos_estoque",
            column: "produto_id");

        migrationBuilder.CreateIndex(
            name: "ix_movimentos_estoque_usuario_id",
            table: "movimentos_estoque",
            column: "usuario_id");

        migrationBuilder.CreateIndex(
            name: "ix_produtos_categoria_id",
            table: "produtos",
            column: "categoria_id");

        // Supports listing a client's payments and the cascade delete from clientes.
        migrationBuilder.CreateIndex(
            name: "ix_recebimentos_cliente_id",
            table: "recebimentos",
            column: "cliente_id");

        // Supports loading a sale's items and the cascade delete from vendas.
        migrationBuilder.CreateIndex(
            name: "ix_venda_itens_venda_id",
            table: "venda_itens",
            column: "venda_id");

        migrationBuilder.CreateIndex(
            name: "ix_vendas_caixa_id",
            table: "vendas",
            column: "caixa_id");

        migrationBuilder.CreateIndex(
            name: "ix_vendas_usuario_id",
            table: "vendas",
            column: "usuario_id");

        // Partial unique index that only includes rows where fechado_em IS NULL, so each terminal
        // can have at most one open caixa. For example, with an open caixa on terminal A,
        // inserting a second open one for A fails. Once the first gets a fechado_em, it leaves the
        // index and a new caixa can be opened. Closed caixas per terminal are unlimited.
        migrationBuilder.CreateIndex(
            name: "ux_caixas_terminal_aberto",
            table: "caixas",
            column: "terminal",
            unique: true,
            filter: "fechado_em IS NULL");

        // Stock may never go below zero. For example, with estoque_atual 2, an update that
        // subtracts 3 would store -1 and is rejected, failing the whole statement or transaction.
        // saldo_posterior in movimentos_estoque is not covered by this check.
        migrationBuilder.AddCheckConstraint(
            name: "ck_produtos_estoque_nao_negativo",
            table: "produtos",
            sql: "estoque_atual >= 0");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped children-first, the reverse of their dependencies. Dropping a
        // referenced table while a foreign key still points at it would fail. Each DROP TABLE also
        // removes that table's indexes and check constraints, so Down needs no separate DropIndex
        // calls.
        migrationBuilder.DropTable(
            name: "venda_itens");

        migrationBuilder.DropTable(
            name: "movimentos_estoque");

        migrationBuilder.DropTable(
            name: "historico_precos");

        // By this point historico_precos and movimentos_estoque are gone, so nothing references
        // produtos any more. The table is dropped together with its stock check.
        migrationBuilder.DropTable(
            name: "produtos");

        // Safe to drop only after produtos, its sole referencing table.
        migrationBuilder.DropTable(
            name: "categorias");

        migrationBuilder.DropTable(
            name: "lancamentos_caixa");

        migrationBuilder.DropTable(
            name: "recebimentos");

        // Dropped after venda_itens and before caixas and usuarios, which it references.
        migrationBuilder.DropTable(
            name: "vendas");

        // Dropping this table also drops the one-open-caixa-per-terminal index.
        migrationBuilder.DropTable(
            name: "caixas");

        migrationBuilder.DropTable(
            name: "clientes");

        // Every table referencing usuarios (caixas, vendas, lancamentos_caixa, movimentos_estoque)
        // has been dropped above, which this step requires.
        migrationBuilder.DropTable(
            name: "usuarios");

        migrationBuilder.DropTable(
            name: "log_auditoria");

        migrationBuilder.DropTable(
            name: "fornecedores");

        // configuracoes has no relationships, so its place at the end is not forced by any
        // dependency.
        migrationBuilder.DropTable(
            name: "configuracoes");
    }
}
