/*
 * Extends a PostgreSQL schema through Entity Framework Core: Up creates twenty-four tables, adds
 * columns to the existing usuarios, clientes, vendas, produtos and movimentos_estoque tables,
 * builds indexes, and adds two foreign keys at the end. Steps run in the order written, so a table
 * whose inline foreign key points at another new table must be created after that table. The keys
 * linking abastecimentos to bicos and bicos to tanques are added last because those three tables
 * are created in the reverse of their dependency order. The tables vendas, clientes, fornecedores,
 * produtos, usuarios and movimentos_estoque must already exist when Up runs, because constraints
 * and new columns refer to them; otherwise the first statement that touches a missing table fails.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
namespace PrireFen.Dados.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261121033446_ModulosErp")]
public partial class ModulosErp : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Every id in this migration uses IdentityByDefaultColumn, which Npgsql emits as GENERATED
        // BY DEFAULT AS IDENTITY. PostgreSQL fills the id when an insert omits it but still
        // accepts an explicit id, and an explicit id does not advance the identity sequence, so a
        // later generated value can equal an id that was inserted by hand and fail on the primary
        // key.
        migrationBuilder.CreateTable(
            name: "centros_custo",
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
                // nome also gets the unique index ix_centros_custo_nome further down. Under
                // PostgreSQL's default deterministic collation, text comparison is case-sensitive,
                // so "Loja" and "loja" can both exist while a second "Loja" is rejected.
                table.PrimaryKey("pk_centros_custo", x => x.id);
            });

        // saldo_inicial is an unconstrained numeric, so PostgreSQL keeps the exact decimal written
        // with no rounding to a fixed scale. data_saldo_inicial is a date with no time part.
        // Deleting a row here cascades to its movimentos_financeiros, but baixas_titulo refers to
        // this table without cascade, so the delete fails while any baixa still points at the
        // account.
        migrationBuilder.CreateTable(
            name: "contas_financeiras",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                banco = table.Column<string>(type: "text", nullable: true),
                agencia = table.Column<string>(type: "text", nullable: true),
                numero = table.Column<string>(type: "text", nullable: true),
                saldo_inicial = table.Column<decimal>(type: "numeric", nullable: false),
                data_saldo_inicial = table.Column<DateOnly>(type: "date", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // nome is unique through ix_contas_financeiras_nome, with the same case-sensitive
                // comparison as centros_custo.
                table.PrimaryKey("pk_contas_financeiras", x => x.id);
            });

        // tipo and conexao are smallint codes, which hold C# short values from -32768 to 32767.
        // Their meanings live in application code, not in the database. No foreign key from
        // eventos_dispositivo points here, so deleting a device leaves its events in place.
        migrationBuilder.CreateTable(
            name: "dispositivos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                nome = table.Column<string>(type: "text", nullable: false),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                conexao = table.Column<short>(type: "smallint", nullable: false),
                endereco = table.Column<string>(type: "text", nullable: true),
                parametros = table.Column<string>(type: "text", nullable: true),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                terminal = table.Column<string>(type: "text", nullable: true),
                token_hash = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_dispositivos", x => x.id);
            });

        // Unlike the other tables, the id here is bigint, whose range reaches about 9.2 × 10^18
        // instead of integer's 2,147,483,647. The table has no atualizado_em column.
        // dispositivo_id and usuario_id carry no foreign key, so the database accepts any integer
        // in them.
        migrationBuilder.CreateTable(
            name: "eventos_dispositivo",
            columns: table => new
            {
                id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                dispositivo_id = table.Column<int>(type: "integer", nullable: false),
                tipo = table.Column<string>(type: "text", nullable: false),
                detalhes = table.Column<string>(type: "text", nullable: true),
                sucesso = table.Column<bool>(type: "boolean", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // Only the primary key is declared, so the database creates no index on
                // dispositivo_id for queries by device.
                table.PrimaryKey("pk_eventos_dispositivo", x => x.id);
            });

        // categoria_id is nullable and has no foreign key. finalizado_em stays null until the
        // application sets it. Deleting an inventario cascades to all its inventario_itens through
        // fk_inventario_itens_inventarios_inventario_id.
        migrationBuilder.CreateTable(
            name: "inventarios",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                descricao = table.Column<string>(type: "text", nullable: false),
                categoria_id = table.Column<int>(type: "integer", nullable: true),
                status = table.Column<short>(type: "smallint", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                finalizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                observacao = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_inventarios", x => x.id);
            });

        // codigo is unique through ix_plano_contas_codigo. movimentos_financeiros and titulos
        // refer to this table with NO ACTION, so a plano_contas row still used by either of them
        // cannot be deleted.
        migrationBuilder.CreateTable(
            name: "plano_contas",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                codigo = table.Column<string>(type: "text", nullable: false),
                nome = table.Column<string>(type: "text", nullable: false),
                natureza = table.Column<short>(type: "smallint", nullable: false),
                grupo_dre = table.Column<short>(type: "smallint", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // natureza and grupo_dre are smallint codes with no check constraint, so any short
                // value is stored as given.
                table.PrimaryKey("pk_plano_contas", x => x.id);
            });

        // tokens_entrada and tokens_saida are 32-bit integers. A value above 2,147,483,647 makes
        // the insert fail with an out-of-range error instead of wrapping around. custo_estimado is
        // an exact numeric, and usuario_id has no foreign key.
        migrationBuilder.CreateTable(
            name: "uso_assistente",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                tokens_entrada = table.Column<int>(type: "integer", nullable: false),
                tokens_saida = table.Column<int>(type: "integer", nullable: false),
                custo_estimado = table.Column<decimal>(type: "numeric", nullable: false),
                modelo = table.Column<string>(type: "text", nullable: false),
                sucesso = table.Column<bool>(type: "boolean", nullable: false),
                pergunta = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_uso_assistente", x => x.id);
            });

        // valor and saldo are two independent numeric columns. The database does not derive saldo
        // from valor or keep it within valor, so the code that spends a voucher must update saldo
        // itself. codigo has no index in this migration, so duplicate codes are accepted and
        // lookups by codigo scan the table.
        migrationBuilder.CreateTable(
            name: "vales_troca",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                codigo = table.Column<string>(type: "text", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                saldo = table.Column<decimal>(type: "numeric", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                cliente_id = table.Column<int>(type: "integer", nullable: true),
                valido_ate = table.Column<DateOnly>(type: "date", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // cliente_id and valido_ate are nullable and unconstrained. A null valido_ate is
                // stored as null, not as a sentinel date.
                table.PrimaryKey("pk_vales_troca", x => x.id);
            });

        // This table is created after contas_financeiras and plano_contas because its inline
        // foreign keys need both principal tables to exist. baixa_titulo_id and centro_custo_id
        // carry no foreign key here, so deleting a baixa or a centro leaves the referring
        // movement's value unchanged. transferencia is a nullable uuid; conciliado and
        // conciliado_em are separate columns that the database does not keep in step.
        migrationBuilder.CreateTable(
            name: "movimentos_financeiros",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                conta_financeira_id = table.Column<int>(type: "integer", nullable: false),
                data = table.Column<DateOnly>(type: "date", nullable: false),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                plano_conta_id = table.Column<int>(type: "integer", nullable: true),
                centro_custo_id = table.Column<int>(type: "integer", nullable: true),
                descricao = table.Column<string>(type: "text", nullable: false),
                baixa_titulo_id = table.Column<int>(type: "integer", nullable: true),
                transferencia = table.Column<Guid>(type: "uuid", nullable: true),
                conciliado = table.Column<bool>(type: "boolean", nullable: false),
                conciliado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                id_extrato = table.Column<string>(type: "text", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // The constraint names follow a pk_, fk_ and ix_ convention in lowercase
                // snake_case. These names are what PostgreSQL reports in constraint violation
                // errors.
                table.PrimaryKey("pk_movimentos_financeiros", x => x.id);
                // The full generated name would be 64 characters long, for example 3 for "fk_" up
                // to 62 after "financeira_", plus 2 for "id". PostgreSQL limits identifiers to 63
                // bytes, so the name is cut to end with "_". Anything that drops or renames this
                // constraint must use the cut form. Cascade means deleting a conta_financeira also
                // deletes every movement row that points at it.
                table.ForeignKey(
                    name: "fk_movimentos_financeiros_contas_financeiras_conta_financeira_",
                    column: x => x.conta_financeira_id,
                    principalTable: "contas_financeiras",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // No onDelete is given, so the key is created with PostgreSQL's NO ACTION:
                // deleting a referenced plano_contas row raises an error. Rows whose
                // plano_conta_id is null are not checked at all.
                table.ForeignKey(
                    name: "fk_movimentos_financeiros_plano_contas_plano_conta_id",
                    column: x => x.plano_conta_id,
                    principalTable: "plano_contas",
                    principalColumn: "id");
            });

        // metodo is character varying(10), so PostgreSQL rejects an insert or update with an
        // 11-character value instead of truncating it. terminal is required text while
        // solicitante_id may be null. Neither supervisor_id nor solicitante_id has a foreign key.
        migrationBuilder.CreateTable(
            name: "autorizacoes_supervisor",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                acao = table.Column<string>(type: "text", nullable: false),
                detalhes = table.Column<string>(type: "text", nullable: true),
                supervisor_id = table.Column<int>(type: "integer", nullable: false),
                solicitante_id = table.Column<int>(type: "integer", nullable: true),
                metodo = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                terminal = table.Column<string>(type: "text", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Only the primary key is declared, so lookups by supervisor or terminal have no
                // supporting index.
                table.PrimaryKey("pk_autorizacoes_supervisor", x => x.id);
            });

        // Most columns are nullable so that a pedido can be saved before the customer, address or
        // payment details are known. origem is limited to 10 characters like
        // autorizacoes_supervisor.metodo. taxa_entrega and desconto are required numerics, while
        // troco_para and forma_pagamento_prevista may be null. tipo, identificador and status also
        // feed the filtered unique index ux_pedidos_identificador_aberto.
        migrationBuilder.CreateTable(
            name: "pedidos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                identificador = table.Column<string>(type: "text", nullable: true),
                senha = table.Column<int>(type: "integer", nullable: true),
                cliente_id = table.Column<int>(type: "integer", nullable: true),
                cliente_nome = table.Column<string>(type: "text", nullable: true),
                telefone = table.Column<string>(type: "text", nullable: true),
                status = table.Column<short>(type: "smallint", nullable: false),
                origem = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                endereco = table.Column<string>(type: "text", nullable: true),
                bairro = table.Column<string>(type: "text", nullable: true),
                referencia = table.Column<string>(type: "text", nullable: true),
                taxa_entrega = table.Column<decimal>(type: "numeric", nullable: false),
                desconto = table.Column<decimal>(type: "numeric", nullable: false),
                observacao = table.Column<string>(type: "text", nullable: true),
                forma_pagamento_prevista = table.Column<short>(type: "smallint", nullable: true),
                troco_para = table.Column<decimal>(type: "numeric", nullable: true),
                entregador = table.Column<string>(type: "text", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                venda_id = table.Column<int>(type: "integer", nullable: true),
                previsao_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                fechado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                cancelado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                motivo_cancelamento = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Deleting a pedido cascades to its pedido_itens. vendas.pedido_id, added below,
                // is a plain integer with no key, so it is not affected.
                table.PrimaryKey("pk_pedidos", x => x.id);
            });

        // venda_id is required. Its defaultValue of 0 only applies to inserts that leave the
        // column out, and any such row must still pass the foreign key to vendas.
        migrationBuilder.CreateTable(
            name: "devolucoes",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                venda_id = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                autorizado_por_id = table.Column<int>(type: "integer", nullable: true),
                caixa_id = table.Column<int>(type: "integer", nullable: true),
                reembolso = table.Column<short>(type: "smallint", nullable: false),
                motivo = table.Column<string>(type: "text", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                vale_troca_id = table.Column<int>(type: "integer", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Deleting a devolucao cascades to its devolucao_itens.
                table.PrimaryKey("pk_devolucoes", x => x.id);
                // NO ACTION here and cascade on venda_pagamentos combine as follows: deleting a
                // venda that has two payments and no devolucoes removes all three rows, while the
                // same delete on a venda that has one devolucao fails and removes nothing.
                table.ForeignKey(
                    name: "fk_devolucoes_vendas_venda_id",
                    column: x => x.venda_id,
                    principalTable: "vendas",
                    principalColumn: "id");
            });

        // fornecedor_id and cliente_id are both nullable and independent, so the database allows
        // either, both or neither to be set. valor, valor_pago, juros_pagos and
        // descontos_concedidos are separate exact numerics that the database does not relate to
        // each other. parcela and total_parcelas are plain integers with no check between them, so
        // the writing code must keep them consistent. grupo is a nullable uuid.
        migrationBuilder.CreateTable(
            name: "titulos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                tipo = table.Column<short>(type: "smallint", nullable: false),
                documento = table.Column<string>(type: "text", nullable: true),
                fornecedor_id = table.Column<int>(type: "integer", nullable: true),
                cliente_id = table.Column<int>(type: "integer", nullable: true),
                pessoa_nome = table.Column<string>(type: "text", nullable: true),
                plano_conta_id = table.Column<int>(type: "integer", nullable: true),
                centro_custo_id = table.Column<int>(type: "integer", nullable: true),
                emissao = table.Column<DateOnly>(type: "date", nullable: false),
                vencimento = table.Column<DateOnly>(type: "date", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                valor_pago = table.Column<decimal>(type: "numeric", nullable: false),
                juros_pagos = table.Column<decimal>(type: "numeric", nullable: false),
                descontos_concedidos = table.Column<decimal>(type: "numeric", nullable: false),
                status = table.Column<short>(type: "smallint", nullable: false),
                descricao = table.Column<string>(type: "text", nullable: false),
                parcela = table.Column<int>(type: "integer", nullable: false),
                total_parcelas = table.Column<int>(type: "integer", nullable: false),
                grupo = table.Column<Guid>(type: "uuid", nullable: true),
                venda_id = table.Column<int>(type: "integer", nullable: true),
                observacao = table.Column<string>(type: "text", nullable: true),
                origem = table.Column<string>(type: "text", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                cancelado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                motivo_cancelamento = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Deleting a titulo cascades to its baixas_titulo, but
                // movimentos_financeiros.baixa_titulo_id has no key and keeps its value.
                table.PrimaryKey("pk_titulos", x => x.id);
                // This key and the next three use NO ACTION, so a centro, cliente, fornecedor or
                // plano_contas row still named by a titulo cannot be deleted. A null column skips
                // its check.
                table.ForeignKey(
                    name: "fk_titulos_centros_custo_centro_custo_id",
                    column: x => x.centro_custo_id,
                    principalTable: "centros_custo",
                    principalColumn: "id");
                // clientes must already exist, since no table named clientes is created in this
                // migration.
                table.ForeignKey(
                    name: "fk_titulos_clientes_cliente_id",
                    column: x => x.cliente_id,
                    principalTable: "clientes",
                    principalColumn: "id");
                // fornecedores must already exist as well; the key's index is created further down
                // as ix_titulos_fornecedor_id.
                table.ForeignKey(
                    name: "fk_titulos_fornecedores_fornecedor_id",
                    column: x => x.fornecedor_id,
                    principalTable: "fornecedores",
                    principalColumn: "id");
                table.ForeignKey(
                    name: "fk_titulos_plano_contas_plano_conta_id",
                    column: x => x.plano_conta_id,
                    principalTable: "plano_contas",
                    principalColumn: "id");
            });

        // This table has no criado_em or atualizado_em columns. troco is required, so the writing
        // code must store 0 when there is no change. valor_recebido may be null. vale_troca_id has
        // no foreign key to vales_troca.
        migrationBuilder.CreateTable(
            name: "venda_pagamentos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                venda_id = table.Column<int>(type: "integer", nullable: false),
                forma = table.Column<short>(type: "smallint", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                parcelas = table.Column<int>(type: "integer", nullable: false),
                valor_recebido = table.Column<decimal>(type: "numeric", nullable: true),
                troco = table.Column<decimal>(type: "numeric", nullable: false),
                bandeira = table.Column<string>(type: "text", nullable: true),
                autorizacao = table.Column<string>(type: "text", nullable: true),
                vale_troca_id = table.Column<int>(type: "integer", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_venda_pagamentos", x => x.id);
                // Cascade means payment rows never outlive their venda.
                table.ForeignKey(
                    name: "fk_venda_pagamentos_vendas_venda_id",
                    column: x => x.venda_id,
                    principalTable: "vendas",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This table is created after titulos and contas_financeiras because both of its inline
        // keys need those tables. estornada and estornada_em are separate columns, and no check
        // forces estornada_em to be set when estornada is true.
        migrationBuilder.CreateTable(
            name: "baixas_titulo",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                titulo_id = table.Column<int>(type: "integer", nullable: false),
                data = table.Column<DateOnly>(type: "date", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                juros = table.Column<decimal>(type: "numeric", nullable: false),
                desconto = table.Column<decimal>(type: "numeric", nullable: false),
                forma = table.Column<short>(type: "smallint", nullable: false),
                conta_financeira_id = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                estornada = table.Column<bool>(type: "boolean", nullable: false),
                estornada_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                observacao = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_baixas_titulo", x => x.id);
                // NO ACTION: an account with baixas cannot be deleted. The column's defaultValue
                // of 0 only applies to inserts that leave it out, and those still need a matching
                // contas_financeiras id.
                table.ForeignKey(
                    name: "fk_baixas_titulo_contas_financeiras_conta_financeira_id",
                    column: x => x.conta_financeira_id,
                    principalTable: "contas_financeiras",
                    principalColumn: "id");
                // Cascade: deleting a titulo deletes its baixas.
                table.ForeignKey(
                    name: "fk_baixas_titulo_titulos_titulo_id",
                    column: x => x.titulo_id,
                    principalTable: "titulos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // bico_id is required, but its foreign key is added only at the end with AddForeignKey,
        // because bicos does not exist yet at this point. total is stored on its own and not
        // computed from litros and preco_litro, so 40 litres at 6.00 gives 240.00 only if the
        // writer stores it. encerrante_inicial and encerrante_final are likewise not checked
        // against each other.
        migrationBuilder.CreateTable(
            name: "abastecimentos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                bico_id = table.Column<int>(type: "integer", nullable: false),
                litros = table.Column<decimal>(type: "numeric", nullable: false),
                preco_litro = table.Column<decimal>(type: "numeric", nullable: false),
                total = table.Column<decimal>(type: "numeric", nullable: false),
                encerrante_inicial = table.Column<decimal>(type: "numeric", nullable: false),
                encerrante_final = table.Column<decimal>(type: "numeric", nullable: false),
                frentista_id = table.Column<int>(type: "integer", nullable: true),
                venda_id = table.Column<int>(type: "integer", nullable: true),
                placa = table.Column<string>(type: "text", nullable: true),
                km = table.Column<int>(type: "integer", nullable: true),
                cliente_id = table.Column<int>(type: "integer", nullable: true),
                status = table.Column<short>(type: "smallint", nullable: false),
                origem = table.Column<string>(type: "text", nullable: false),
                excluido = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // excluido is a required boolean flag, so rows marked this way stay in the table
                // and every query must filter on it.
                table.PrimaryKey("pk_abastecimentos", x => x.id);
            });

        // tanque_id is required, and its key to tanques is added at the end for the same ordering
        // reason as abastecimentos.bico_id. encerrante_atual is an exact numeric updated only by
        // application code.
        migrationBuilder.CreateTable(
            name: "bicos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                numero = table.Column<int>(type: "integer", nullable: false),
                bomba = table.Column<int>(type: "integer", nullable: true),
                tanque_id = table.Column<int>(type: "integer", nullable: false),
                encerrante_atual = table.Column<decimal>(type: "numeric", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // numero has no unique index, so two active bicos can share a number.
                table.PrimaryKey("pk_bicos", x => x.id);
            });

        // contado and contado_em are nullable, so a line can exist with saldo_sistema set before
        // any count is entered. The pair (inventario_id, produto_id) is unique through
        // ix_inventario_itens_inventario_id_produto_id, so one product appears at most once per
        // inventario.
        migrationBuilder.CreateTable(
            name: "inventario_itens",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                inventario_id = table.Column<int>(type: "integer", nullable: false),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                saldo_sistema = table.Column<decimal>(type: "numeric", nullable: false),
                contado = table.Column<decimal>(type: "numeric", nullable: true),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                contado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_inventario_itens", x => x.id);
                // Cascade: deleting an inventario removes its lines.
                table.ForeignKey(
                    name: "fk_inventario_itens_inventarios_inventario_id",
                    column: x => x.inventario_id,
                    principalTable: "inventarios",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Cascade from produtos: deleting a product also deletes its lines in every
                // inventario.
                table.ForeignKey(
                    name: "fk_inventario_itens_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // estoque_abertura, volume_recebido, volume_vendido, estoque_escritural,
        // estoque_fechamento and perdas_sobras are all stored values. The database derives none of
        // them from the others. produto_id has only the plain index ix_lmc_fechamentos_produto_id,
        // so more than one row for the same product and data is accepted.
        migrationBuilder.CreateTable(
            name: "lmc_fechamentos",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                data = table.Column<DateOnly>(type: "date", nullable: false),
                estoque_abertura = table.Column<decimal>(type: "numeric", nullable: false),
                volume_recebido = table.Column<decimal>(type: "numeric", nullable: false),
                volume_vendido = table.Column<decimal>(type: "numeric", nullable: false),
                estoque_escritural = table.Column<decimal>(type: "numeric", nullable: false),
                estoque_fechamento = table.Column<decimal>(type: "numeric", nullable: false),
                perdas_sobras = table.Column<decimal>(type: "numeric", nullable: false),
                fechado = table.Column<bool>(type: "boolean", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                observacao = table.Column<string>(type: "text", nullable: true),
                abertura_completa = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_lmc_fechamentos", x => x.id);
                // Cascade: deleting a product deletes all of its closing rows, including ones with
                // fechado set to true.
                table.ForeignKey(
                    name: "fk_lmc_fechamentos_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // (produto_id, numero) is unique through ix_lotes_produto_id_numero. fabricacao and
        // validade are optional dates, and quantidade is an exact numeric.
        migrationBuilder.CreateTable(
            name: "lotes",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                numero = table.Column<string>(type: "text", nullable: false),
                fabricacao = table.Column<DateOnly>(type: "date", nullable: true),
                validade = table.Column<DateOnly>(type: "date", nullable: true),
                quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_lotes", x => x.id);
                // Cascade: deleting a product deletes its lotes. movimentos_estoque.lote_id has no
                // key, so movements that name a deleted lote keep the old id.
                table.ForeignKey(
                    name: "fk_lotes_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // eletrico and excluido are required booleans. Deleting a product sets off a chain of
        // cascades: its tanques go, then their bicos and medicoes_tanque, and through the deferred
        // key the bicos' abastecimentos.
        migrationBuilder.CreateTable(
            name: "tanques",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                numero = table.Column<int>(type: "integer", nullable: false),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                capacidade = table.Column<decimal>(type: "numeric", nullable: false),
                ativo = table.Column<bool>(type: "boolean", nullable: false),
                eletrico = table.Column<bool>(type: "boolean", nullable: false),
                excluido = table.Column<bool>(type: "boolean", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_tanques", x => x.id);
                table.ForeignKey(
                    name: "fk_tanques_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // devolucao_itens is created after devolucoes so that its inline key can point at it.
        // venda_item_id and produto_id have no foreign key here. volta_estoque is a required flag
        // and does not update stock by itself.
        migrationBuilder.CreateTable(
            name: "devolucao_itens",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                devolucao_id = table.Column<int>(type: "integer", nullable: false),
                venda_item_id = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                valor = table.Column<decimal>(type: "numeric", nullable: false),
                volta_estoque = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_devolucao_itens", x => x.id);
                // Cascade: items are removed together with their devolucao.
                table.ForeignKey(
                    name: "fk_devolucao_itens_devolucoes_devolucao_id",
                    column: x => x.devolucao_id,
                    principalTable: "devolucoes",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // total is stored, not computed: 2 units at 3.50 must be written as 7.00 by the
        // application, and the database does not check that. unidade is limited to 6 characters.
        // setor and status are required smallint codes.
        migrationBuilder.CreateTable(
            name: "pedido_itens",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                pedido_id = table.Column<int>(type: "integer", nullable: false),
                produto_id = table.Column<int>(type: "integer", nullable: false),
                descricao = table.Column<string>(type: "text", nullable: false),
                quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                preco_unitario = table.Column<decimal>(type: "numeric", nullable: false),
                total = table.Column<decimal>(type: "numeric", nullable: false),
                observacao = table.Column<string>(type: "text", nullable: true),
                setor = table.Column<short>(type: "smallint", nullable: false),
                unidade = table.Column<string>(type: "character varying(6)", maxLength: 6, nullable: false),
                status = table.Column<short>(type: "smallint", nullable: false),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: true),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_pedido_itens", x => x.id);
                // Cascade from pedidos: deleting a pedido removes its items.
                table.ForeignKey(
                    name: "fk_pedido_itens_pedidos_pedido_id",
                    column: x => x.pedido_id,
                    principalTable: "pedidos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Cascade from produtos: deleting a product removes it from every pedido's items,
                // while the pedido rows themselves remain.
                table.ForeignKey(
                    name: "fk_pedido_itens_produtos_produto_id",
                    column: x => x.produto_id,
                    principalTable: "produtos",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // medicoes_tanque is created after tanques because of its inline key. momento is a
        // smallint code. Nothing makes (tanque_id, data, momento) unique, so repeated readings for
        // the same slot are all kept.
        migrationBuilder.CreateTable(
            name: "medicoes_tanque",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                tanque_id = table.Column<int>(type: "integer", nullable: false),
                data = table.Column<DateOnly>(type: "date", nullable: false),
                momento = table.Column<short>(type: "smallint", nullable: false),
                volume = table.Column<decimal>(type: "numeric", nullable: false),
                usuario_id = table.Column<int>(type: "integer", nullable: false),
                observacao = table.Column<string>(type: "text", nullable: true),
                criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_medicoes_tanque", x => x.id);
                // Cascade: a tank's readings are deleted with it.
                table.ForeignKey(
                    name: "fk_medicoes_tanque_tanques_tanque_id",
                    column: x => x.tanque_id,
                    principalTable: "tanques",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A NOT NULL column added to a table that already holds rows needs a default, or
        // PostgreSQL cannot fill the existing rows and the ALTER fails. Here every existing
        // usuario gets false.
        migrationBuilder.AddColumn<bool>(
            name: "pode_autorizar",
            table: "usuarios",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so existing usuarios get null and no default is needed.
        migrationBuilder.AddColumn<string>(
            name: "cracha_hash",
            table: "usuarios",
            type: "text",
            nullable: true);

        // endereco, bairro and email are all nullable, so existing clientes get null in each of
        // them.
        migrationBuilder.AddColumn<string>(
            name: "endereco",
            table: "clientes",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "bairro",
            table: "clientes",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "email",
            table: "clientes",
            type: "text",
            nullable: true);

        // pedido_id is a nullable integer with no foreign key; the index ix_vendas_pedido_id only
        // speeds lookups. Existing vendas get null.
        migrationBuilder.AddColumn<int>(
            name: "pedido_id",
            table: "vendas",
            type: "integer",
            nullable: true);

        // pesavel, controla_lote and exibir_no_totem all default to false, so every existing
        // product starts with each flag off.
        migrationBuilder.AddColumn<bool>(
            name: "pesavel",
            table: "produtos",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "controla_lote",
            table: "produtos",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // setor defaults to the code 0 for existing products. The short cast matches the smallint
        // column type.
        migrationBuilder.AddColumn<short>(
            name: "setor",
            table: "produtos",
            type: "smallint",
            nullable: false,
            defaultValue: (short)0);

        migrationBuilder.AddColumn<bool>(
            name: "exibir_no_totem",
            table: "produtos",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // cest, cfop and cst_csosn are nullable text, so existing products get null until they are
        // filled in.
        migrationBuilder.AddColumn<string>(
            name: "cest",
            table: "produtos",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "cfop",
            table: "produtos",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "cst_csosn",
            table: "produtos",
            type: "text",
            nullable: true);

        // Existing products get code 0 for origem_mercadoria.
        migrationBuilder.AddColumn<short>(
            name: "origem_mercadoria",
            table: "produtos",
            type: "smallint",
            nullable: false,
            defaultValue: (short)0);

        // codigo_anp is nullable text, and no index is created on it.
        migrationBuilder.AddColumn<string>(
            name: "codigo_anp",
            table: "produtos",
            type: "text",
            nullable: true);

        // Existing stock movements read back with motivo 0 after the migration, because the
        // default fills rows that predate the column.
        migrationBuilder.AddColumn<short>(
            name: "motivo",
            table: "movimentos_estoque",
            type: "smallint",
            nullable: false,
            defaultValue: (short)0);

        // lote_id is nullable and has no foreign key to lotes, so the database does not check that
        // the id exists.
        migrationBuilder.AddColumn<int>(
            name: "lote_id",
            table: "movimentos_estoque",
            type: "integer",
            nullable: true);

        // PostgreSQL does not index foreign key columns on its own. These indexes serve joins by
        // the key and the lookups PostgreSQL runs on the referencing table when a principal row is
        // deleted under CASCADE or NO ACTION. The order in which indexes are created among
        // themselves does not matter.
        migrationBuilder.CreateIndex(
            name: "ix_abastecimentos_bico_id",
            table: "abastecimentos",
            column: "bico_id");

        migrationBuilder.CreateIndex(
            name: "ix_baixas_titulo_conta_financeira_id",
            table: "baixas_titulo",
            column: "conta_financeira_id");

        migrationBuilder.CreateIndex(
            name: "ix_baixas_titulo_titulo_id",
            table: "baixas_titulo",
            column: "titulo_id");

        migrationBuilder.CreateIndex(
            name: "ix_bicos_tanque_id",
            table: "bicos",
            column: "tanque_id");

        // Unique: a second centro with exactly the same nome is rejected.
        migrationBuilder.CreateIndex(
            name: "ix_centros_custo_nome",
            table: "centros_custo",
            column: "nome",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_contas_financeiras_nome",
            table: "contas_financeiras",
            column: "nome",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_devolucao_itens_devolucao_id",
            table: "devolucao_itens",
            column: "devolucao_id");

        migrationBuilder.CreateIndex(
            name: "ix_devolucoes_venda_id",
            table: "devolucoes",
            column: "venda_id");

        // The composite index leads with inventario_id, so lookups by inventario_id alone can use
        // it and no separate index on that column is needed. Inserting produto 5 into inventario 1
        // twice fails on the second insert, while produto 5 in inventario 2 is accepted.
        migrationBuilder.CreateIndex(
            name: "ix_inventario_itens_inventario_id_produto_id",
            table: "inventario_itens",
            columns: new[] { "inventario_id", "produto_id" },
            unique: true);

        // produto_id is the second column of the composite index, so lookups by product alone,
        // including the cascade from produtos, need this separate index.
        migrationBuilder.CreateIndex(
            name: "ix_inventario_itens_produto_id",
            table: "inventario_itens",
            column: "produto_id");

        migrationBuilder.CreateIndex(
            name: "ix_lmc_fechamentos_produto_id",
            table: "lmc_fechamentos",
            column: "produto_id");

        // Same reasoning as the inventario index: numero "A1" may exist for produto 1 and produto
        // 2, but a second "A1" for produto 1 is rejected. The leading produto_id also covers the
        // cascade lookup.
        migrationBuilder.CreateIndex(
            name: "ix_lotes_produto_id_numero",
            table: "lotes",
            columns: new[] { "produto_id", "numero" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_medicoes_tanque_tanque_id",
            table: "medicoes_tanque",
            column: "tanque_id");

        migrationBuilder.CreateIndex(
            name: "ix_movimentos_financeiros_conta_financeira_id",
            table: "movimentos_financeiros",
            column: "conta_financeira_id");

        migrationBuilder.CreateIndex(
            name: "ix_movimentos_financeiros_plano_conta_id",
            table: "movimentos_financeiros",
            column: "plano_conta_id");

        migrationBuilder.CreateIndex(
            name: "ix_pedido_itens_pedido_id",
            table: "pedido_itens",
            column: "pedido_id");

        migrationBuilder.CreateIndex(
            name: "ix_pedido_itens_produto_id",
            table: "pedido_itens",
            column: "produto_id");

        // A partial unique index: uniqueness of (tipo, identificador) applies only to rows whose
        // status is neither 6 nor 7. Two rows with tipo 1 and identificador "12" collide while
        // both have another status, but once one of them has status 6 or 7 a new one is accepted.
        // A null identificador never collides, because PostgreSQL treats nulls as distinct in
        // unique indexes. The filter is raw SQL, so the status codes it names must match what the
        // application writes.
        migrationBuilder.CreateIndex(
            name: "ux_pedidos_identificador_aberto",
            table: "pedidos",
            columns: new[] { "tipo", "identificador" },
            unique: true,
            filter: "status NOT IN (6, 7)");

        // Unique: each codigo appears once in plano_contas.
        migrationBuilder.CreateIndex(
            name: "ix_plano_contas_codigo",
            table: "plano_contas",
            column: "codigo",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_tanques_produto_id",
            table: "tanques",
            column: "produto_id");

        migrationBuilder.CreateIndex(
            name: "ix_titulos_centro_custo_id",
            table: "titulos",
            column: "centro_custo_id");

        migrationBuilder.CreateIndex(
            name: "ix_titulos_fornecedor_id",
            table: "titulos",
            column: "fornecedor_id");

        migrationBuilder.CreateIndex(
            name: "ix_titulos_plano_conta_id",
            table: "titulos",
            column: "plano_conta_id");

        migrationBuilder.CreateIndex(
            name: "ix_venda_pagamentos_venda_id",
            table: "venda_pagamentos",
            column: "venda_id");

        migrationBuilder.CreateIndex(
            name: "ix_vendas_pedido_id",
            table: "vendas",
            column: "pedido_id");

        // The cliente_id index backs fk_titulos_clientes_cliente_id like the other titulos key
        // indexes; placing it after the vendas index does not change the result.
        migrationBuilder.CreateIndex(
            name: "ix_titulos_cliente_id",
            table: "titulos",
            column: "cliente_id");

        // Added now because bicos did not exist when abastecimentos was created. Cascade: deleting
        // a bico deletes all its abastecimentos. Existing abastecimentos rows would have to
        // reference real bicos for this to succeed, and both tables are empty at this point.
        migrationBuilder.AddForeignKey(
            name: "fk_abastecimentos_bicos_bico_id",
            table: "abastecimentos",
            column: "bico_id",
            principalTable: "bicos",
            principalColumn: "id",
            onDelete: ReferentialAction.Cascade);

        // Closes the cascade chain: deleting tanque 3 deletes its bicos, and through the previous
        // key each of their abastecimentos, together with tanque 3's medicoes_tanque. Deleting a
        // product therefore reaches all four tables.
        migrationBuilder.AddForeignKey(
            name: "fk_bicos_tanques_tanque_id",
            table: "bicos",
            column: "tanque_id",
            principalTable: "tanques",
            principalColumn: "id",
            onDelete: ReferentialAction.Cascade);
    }
}
