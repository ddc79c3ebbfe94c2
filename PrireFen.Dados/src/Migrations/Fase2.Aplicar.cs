using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261122000000_Fase2")]
    public partial class Fase2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Os índices de trigrama precisam da extensão pg_trgm.
            migrationBuilder.Sql("CREATE EXTENSION IF NOT EXISTS pg_trgm;");

            migrationBuilder.DropIndex(
                name: "ix_titulos_cliente_id",
                table: "titulos");

            migrationBuilder.DropCheckConstraint(
                name: "ck_saldos_deposito_nao_negativo",
                table: "saldos_deposito");

            migrationBuilder.DropCheckConstraint(
                name: "ck_produtos_estoque_nao_negativo",
                table: "produtos");

            migrationBuilder.DropIndex(
                name: "ux_caixas_terminal_aberto",
                table: "caixas");

            migrationBuilder.CreateTable(
                name: "agenda_recebimentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    previsto = table.Column<DateOnly>(type: "date", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_agenda_recebimentos", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "alertas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    tipo = table.Column<string>(type: "text", nullable: false),
                    gravidade = table.Column<short>(type: "smallint", nullable: false),
                    titulo = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: false),
                    detalhe = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    pagina = table.Column<string>(type: "text", nullable: true),
                    permissao = table.Column<string>(type: "text", nullable: true),
                    resolvido_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_alertas", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "ambientes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    impressora_conta = table.Column<string>(type: "text", nullable: true),
                    impressora_conta_reserva = table.Column<string>(type: "text", nullable: true),
                    terminal_conta = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ambientes", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "anexos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    entidade = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    entidade_id = table.Column<int>(type: "integer", nullable: false),
                    tipo = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    sha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_anexos", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "areas_entrega",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    bairros = table.Column<string>(type: "text", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_areas_entrega", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "bloqueios_agenda",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_bloqueios_agenda", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "chamados_apoio",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_chamados_apoio", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "colecoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    estacao = table.Column<string>(type: "text", nullable: true),
                    ano = table.Column<int>(type: "integer", nullable: true),
                    lancamento = table.Column<DateOnly>(type: "date", nullable: true),
                    fim = table.Column<DateOnly>(type: "date", nullable: true),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_colecoes", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "comandas_cartao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_comandas_cartao", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "creditos_fornecedor",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    saldo = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_creditos_fornecedor", x => x.id);
                    table.CheckConstraint("ck_creditos_fornecedor", "saldo >= 0 AND saldo <= valor");
                });

            migrationBuilder.CreateTable(
                name: "cursos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    sempre_libera = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_cursos", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "devolucao_fornecedor_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_devolucao_fornecedor_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "devolucoes_fornecedor",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave_nfe_externa = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_devolucoes_fornecedor", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "dispositivos_app",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    token_hash = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    codigo_pareamento_hash = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_dispositivos_app", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "documento_venda_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    unidade = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade_vendida = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade_devolvida = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_documento_venda_itens", x => x.id);
                    table.CheckConstraint("ck_documento_itens", "quantidade > 0 AND quantidade_vendida >= 0 AND quantidade_devolvida >= 0 AND quantidade_vendida + quantidade_devolvida <= quantidade");
                });

            migrationBuilder.CreateTable(
                name: "documentos_venda",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    origem_id = table.Column<int>(type: "integer", nullable: true),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    travado_por = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    observacao = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_documentos_venda", x => x.id);
                    table.ForeignKey(
                        name: "fk_documentos_venda_documentos_venda_origem_id",
                        column: x => x.origem_id,
                        principalTable: "documentos_venda",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "escalas_colaborador",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_escalas_colaborador", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "estacoes_preparo",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    cor = table.Column<string>(type: "character varying(9)", maxLength: 9, nullable: false),
                    usa_kds = table.Column<bool>(type: "boolean", nullable: false),
                    imprime = table.Column<bool>(type: "boolean", nullable: false),
                    impressora = table.Column<string>(type: "text", nullable: true),
                    impressora_reserva = table.Column<string>(type: "text", nullable: true),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    vias = table.Column<int>(type: "integer", nullable: false),
                    agrupar = table.Column<short>(type: "smallint", nullable: false),
                    proxima_estacao_id = table.Column<int>(type: "integer", nullable: true),
                    ordem = table.Column<int>(type: "integer", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    imprime_cancelamento = table.Column<bool>(type: "boolean", nullable: false),
                    setor_legado = table.Column<short>(type: "smallint", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_estacoes_preparo", x => x.id);
                    table.ForeignKey(
                        name: "fk_estacoes_preparo_estacoes_preparo_proxima_estacao_id",
                        column: x => x.proxima_estacao_id,
                        principalTable: "estacoes_preparo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "familias_produto",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    soma_quantidade = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_familias_produto", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "fechamentos_comissao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_fechamentos_comissao", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "fila_espera",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_fila_espera", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "grade_eixos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_grade_eixos", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "grupos_complemento",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    minimo = table.Column<int>(type: "integer", nullable: false),
                    maximo = table.Column<int>(type: "integer", nullable: false),
                    regra_preco = table.Column<short>(type: "smallint", nullable: false),
                    repetir = table.Column<bool>(type: "boolean", nullable: false),
                    gratis = table.Column<int>(type: "integer", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_grupos_complemento", x => x.id);
                    table.CheckConstraint("ck_grupos_complemento", "minimo >= 0 AND maximo >= 1 AND maximo >= minimo");
                });

            migrationBuilder.CreateTable(
                name: "importacoes_lote",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_importacoes_lote", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "layouts_toque",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    definicao_json = table.Column<string>(type: "text", nullable: false),
                    padrao = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_layouts_toque", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "marcas",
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
                    table.PrimaryKey("pk_marcas", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "modelos_etiqueta",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    saida = table.Column<string>(type: "text", nullable: false),
                    largura_mm = table.Column<decimal>(type: "numeric", nullable: false),
                    altura_mm = table.Column<decimal>(type: "numeric", nullable: false),
                    colunas = table.Column<int>(type: "integer", nullable: false),
                    definicao_json = table.Column<string>(type: "text", nullable: false),
                    padrao = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_modelos_etiqueta", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "nota_entrada_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_nota_entrada_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "operacoes_unicas",
                columns: table => new
                {
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    resultado_id = table.Column<int>(type: "integer", nullable: true),
                    resultado_json = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    hash_conteudo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_operacoes_unicas", x => x.chave);
                });

            migrationBuilder.CreateTable(
                name: "ordem_producao_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ordem_producao_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "ordem_servico_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ordem_servico_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "ordens_producao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ordens_producao", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "os_historico",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    texto = table.Column<string>(type: "text", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_os_historico", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "os_situacoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    cor = table.Column<string>(type: "character varying(9)", maxLength: 9, nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false),
                    inicial = table.Column<bool>(type: "boolean", nullable: false),
                    reserva_pecas = table.Column<bool>(type: "boolean", nullable: false),
                    bloqueia_edicao = table.Column<bool>(type: "boolean", nullable: false),
                    pronta = table.Column<bool>(type: "boolean", nullable: false),
                    entregue = table.Column<bool>(type: "boolean", nullable: false),
                    cancelada = table.Column<bool>(type: "boolean", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_os_situacoes", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "pacote_saldos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    total = table.Column<int>(type: "integer", nullable: false),
                    usadas = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pacote_saldos", x => x.id);
                    table.CheckConstraint("ck_pacote_saldos", "usadas >= 0 AND usadas <= total");
                });

            migrationBuilder.CreateTable(
                name: "pedido_compra_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedido_compra_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "pedidos_compra",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedidos_compra", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "perfis_acesso",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    @base = table.Column<short>(name: "base", type: "smallint", nullable: false),
                    sistema = table.Column<bool>(type: "boolean", nullable: false),
                    desconto_item_max = table.Column<decimal>(type: "numeric", nullable: true),
                    desconto_venda_max = table.Column<decimal>(type: "numeric", nullable: true),
                    sangria_max = table.Column<decimal>(type: "numeric", nullable: true),
                    devolucao_max = table.Column<decimal>(type: "numeric", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_perfis_acesso", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "planos_crediario",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    max_parcelas = table.Column<int>(type: "integer", nullable: false),
                    parcela_minima = table.Column<decimal>(type: "numeric", nullable: false),
                    entrada_minima_percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    dias_primeira = table.Column<int>(type: "integer", nullable: false),
                    multa_percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    juros_percentual_mes = table.Column<decimal>(type: "numeric", nullable: false),
                    mora_mes_percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    dia_fixo = table.Column<int>(type: "integer", nullable: true),
                    carencia_dias = table.Column<int>(type: "integer", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_planos_crediario", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "recursos_agenda",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_recursos_agenda", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "registros_validade",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    validade = table.Column<DateOnly>(type: "date", nullable: false),
                    resolvido_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_registros_validade", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "regras_comissao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_regras_comissao", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "reserva_mesa_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_reserva_mesa_itens", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "reservas_mesa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_reservas_mesa", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "solicitacoes_liberacao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    permissao = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    detalhes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    hash_dados = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    token_hash = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    status = table.Column<int>(type: "integer", nullable: false),
                    expira_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_solicitacoes_liberacao", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tarefas_execucao",
                columns: table => new
                {
                    nome = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    erro = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ultimo_sucesso = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tarefas_execucao", x => x.nome);
                });

            migrationBuilder.CreateTable(
                name: "tarefas_loja",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    tipo = table.Column<string>(type: "text", nullable: false),
                    concluida_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tarefas_loja", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "tipos_prato",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    tara = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tipos_prato", x => x.id);
                    table.CheckConstraint("ck_tipos_prato", "tara >= 0");
                });

            migrationBuilder.CreateTable(
                name: "tabelas_preco",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    modo = table.Column<short>(type: "smallint", nullable: false),
                    percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    arredondar = table.Column<decimal>(type: "numeric", nullable: true),
                    inicio = table.Column<DateOnly>(type: "date", nullable: true),
                    fim = table.Column<DateOnly>(type: "date", nullable: true),
                    forma = table.Column<short>(type: "smallint", nullable: true),
                    dias_semana = table.Column<short>(type: "smallint", nullable: true),
                    hora_inicio = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    hora_fim = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    ambiente_id = table.Column<int>(type: "integer", nullable: true),
                    combina_promocao = table.Column<bool>(type: "boolean", nullable: false),
                    substitui = table.Column<bool>(type: "boolean", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tabelas_preco", x => x.id);
                    table.ForeignKey(
                        name: "fk_tabelas_preco_ambientes_ambiente_id",
                        column: x => x.ambiente_id,
                        principalTable: "ambientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "taxas_cartao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    operadora = table.Column<string>(type: "text", nullable: false),
                    bandeira = table.Column<string>(type: "text", nullable: true),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    parcelas_de = table.Column<int>(type: "integer", nullable: false),
                    parcelas_ate = table.Column<int>(type: "integer", nullable: false),
                    percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    tarifa = table.Column<decimal>(type: "numeric", nullable: false),
                    dias = table.Column<int>(type: "integer", nullable: false),
                    dias_uteis = table.Column<bool>(type: "boolean", nullable: false),
                    conta_financeira_id = table.Column<int>(type: "integer", nullable: true),
                    inicio = table.Column<DateOnly>(type: "date", nullable: false),
                    fim = table.Column<DateOnly>(type: "date", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_taxas_cartao", x => x.id);
                    table.ForeignKey(
                        name: "fk_taxas_cartao_contas_financeiras_conta_financeira_id",
                        column: x => x.conta_financeira_id,
                        principalTable: "contas_financeiras",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "estacao_excecoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ambiente_id = table.Column<int>(type: "integer", nullable: false),
                    estacao_id = table.Column<int>(type: "integer", nullable: false),
                    substituta_id = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_estacao_excecoes", x => x.id);
                    table.ForeignKey(
                        name: "fk_estacao_excecoes_ambientes_ambiente_id",
                        column: x => x.ambiente_id,
                        principalTable: "ambientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_estacao_excecoes_estacoes_preparo_estacao_id",
                        column: x => x.estacao_id,
                        principalTable: "estacoes_preparo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_estacao_excecoes_estacoes_preparo_substituta_id",
                        column: x => x.substituta_id,
                        principalTable: "estacoes_preparo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "notas_entrada",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    fornecedor_id = table.Column<int>(type: "integer", nullable: true),
                    numero = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    serie = table.Column<string>(type: "character varying(5)", maxLength: 5, nullable: true),
                    chave_nfe = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: true),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    xml = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_notas_entrada", x => x.id);
                    table.ForeignKey(
                        name: "fk_notas_entrada_fornecedores_fornecedor_id",
                        column: x => x.fornecedor_id,
                        principalTable: "fornecedores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "vinculos_fornecedor",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    fornecedor_id = table.Column<int>(type: "integer", nullable: false),
                    codigo_fornecedor = table.Column<string>(type: "text", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_vinculos_fornecedor", x => x.id);
                    table.ForeignKey(
                        name: "fk_vinculos_fornecedor_fornecedores_fornecedor_id",
                        column: x => x.fornecedor_id,
                        principalTable: "fornecedores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "grade_valores",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    grade_eixo_id = table.Column<int>(type: "integer", nullable: false),
                    nome = table.Column<string>(type: "text", nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_grade_valores", x => x.id);
                    table.ForeignKey(
                        name: "fk_grade_valores_grade_eixos_grade_eixo_id",
                        column: x => x.grade_eixo_id,
                        principalTable: "grade_eixos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "perfil_permissoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    perfil_acesso_id = table.Column<int>(type: "integer", nullable: false),
                    chave = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    nivel = table.Column<short>(type: "smallint", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_perfil_permissoes", x => x.id);
                    table.ForeignKey(
                        name: "fk_perfil_permissoes_perfis_acesso_perfil_acesso_id",
                        column: x => x.perfil_acesso_id,
                        principalTable: "perfis_acesso",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "conferencia_leituras",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<string>(type: "text", nullable: false),
                    nota_entrada_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_conferencia_leituras", x => x.id);
                    table.ForeignKey(
                        name: "fk_conferencia_leituras_notas_entrada_nota_entrada_id",
                        column: x => x.nota_entrada_id,
                        principalTable: "notas_entrada",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "colaboradores",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    codigo = table.Column<string>(type: "text", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: true),
                    comissao_percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_colaboradores", x => x.id);
                    table.ForeignKey(
                        name: "fk_colaboradores_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "lotes_preco",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    vigente_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    aplicado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    nota_entrada_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_lotes_preco", x => x.id);
                    table.ForeignKey(
                        name: "fk_lotes_preco_notas_entrada_nota_entrada_id",
                        column: x => x.nota_entrada_id,
                        principalTable: "notas_entrada",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_lotes_preco_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "mesas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ambiente_id = table.Column<int>(type: "integer", nullable: false),
                    numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    lugares = table.Column<int>(type: "integer", nullable: false),
                    x = table.Column<double>(type: "double precision", nullable: false),
                    y = table.Column<double>(type: "double precision", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    bloqueada = table.Column<bool>(type: "boolean", nullable: false),
                    motivo_bloqueio = table.Column<string>(type: "text", nullable: true),
                    garcom_padrao_id = table.Column<int>(type: "integer", nullable: true),
                    token_qr = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    aguardando_limpeza_desde = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_mesas", x => x.id);
                    table.ForeignKey(
                        name: "fk_mesas_ambientes_ambiente_id",
                        column: x => x.ambiente_id,
                        principalTable: "ambientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_mesas_usuarios_garcom_padrao_id",
                        column: x => x.garcom_padrao_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "promocoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    dias_semana = table.Column<short>(type: "smallint", nullable: true),
                    hora_inicio = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    hora_fim = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    somente_clube = table.Column<bool>(type: "boolean", nullable: false),
                    somente_aniversariante = table.Column<bool>(type: "boolean", nullable: false),
                    tabela_preco_id = table.Column<int>(type: "integer", nullable: true),
                    canais = table.Column<short>(type: "smallint", nullable: true),
                    forma = table.Column<short>(type: "smallint", nullable: true),
                    quantidade_gatilho = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade_beneficio = table.Column<decimal>(type: "numeric", nullable: false),
                    repetir = table.Column<bool>(type: "boolean", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: true),
                    percentual = table.Column<decimal>(type: "numeric", nullable: true),
                    valor_minimo = table.Column<decimal>(type: "numeric", nullable: true),
                    acumula = table.Column<bool>(type: "boolean", nullable: false),
                    prioridade = table.Column<int>(type: "integer", nullable: false),
                    limite_por_venda = table.Column<decimal>(type: "numeric", nullable: true),
                    limite_total = table.Column<decimal>(type: "numeric", nullable: true),
                    quantidade_usada = table.Column<decimal>(type: "numeric", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_promocoes", x => x.id);
                    table.CheckConstraint("ck_promocoes_percentual", "percentual IS NULL OR (percentual > 0 AND percentual <= 100)");
                    table.ForeignKey(
                        name: "fk_promocoes_tabelas_preco_tabela_preco_id",
                        column: x => x.tabela_preco_id,
                        principalTable: "tabelas_preco",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocoes_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sessoes_mobile",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    token_hash = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ip = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sessoes_mobile", x => x.id);
                    table.ForeignKey(
                        name: "fk_sessoes_mobile_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "turnos_frentista",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    frentista_id = table.Column<int>(type: "integer", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_turnos_frentista", x => x.id);
                    table.ForeignKey(
                        name: "fk_turnos_frentista_usuarios_frentista_id",
                        column: x => x.frentista_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "turnos_garcom",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_turnos_garcom", x => x.id);
                    table.ForeignKey(
                        name: "fk_turnos_garcom_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "usuario_permissoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    chave = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    nivel = table.Column<short>(type: "smallint", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_usuario_permissoes", x => x.id);
                    table.ForeignKey(
                        name: "fk_usuario_permissoes_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "contatos_cliente",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    cliente_id = table.Column<int>(type: "integer", nullable: false),
                    canal = table.Column<string>(type: "text", nullable: false),
                    assunto = table.Column<string>(type: "text", nullable: false),
                    resultado = table.Column<string>(type: "text", nullable: true),
                    texto = table.Column<string>(type: "text", nullable: true),
                    promessa_para = table.Column<DateOnly>(type: "date", nullable: true),
                    promessa_valor = table.Column<decimal>(type: "numeric", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_contatos_cliente", x => x.id);
                    table.ForeignKey(
                        name: "fk_contatos_cliente_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contatos_cliente_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "objetos_cliente",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    cliente_id = table.Column<int>(type: "integer", nullable: false),
                    placa = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_objetos_cliente", x => x.id);
                    table.ForeignKey(
                        name: "fk_objetos_cliente_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "recorrencias",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    descricao = table.Column<string>(type: "text", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    fornecedor_id = table.Column<int>(type: "integer", nullable: true),
                    cliente_id = table.Column<int>(type: "integer", nullable: true),
                    plano_conta_id = table.Column<int>(type: "integer", nullable: true),
                    centro_custo_id = table.Column<int>(type: "integer", nullable: true),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    estimado = table.Column<bool>(type: "boolean", nullable: false),
                    periodicidade = table.Column<short>(type: "smallint", nullable: false),
                    cada_dias = table.Column<int>(type: "integer", nullable: true),
                    inicio = table.Column<DateOnly>(type: "date", nullable: false),
                    fim = table.Column<DateOnly>(type: "date", nullable: true),
                    vezes = table.Column<int>(type: "integer", nullable: true),
                    fim_de_semana = table.Column<short>(type: "smallint", nullable: false),
                    pausada = table.Column<bool>(type: "boolean", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_recorrencias", x => x.id);
                    table.ForeignKey(
                        name: "fk_recorrencias_centros_custo_centro_custo_id",
                        column: x => x.centro_custo_id,
                        principalTable: "centros_custo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recorrencias_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recorrencias_fornecedores_fornecedor_id",
                        column: x => x.fornecedor_id,
                        principalTable: "fornecedores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recorrencias_plano_contas_plano_conta_id",
                        column: x => x.plano_conta_id,
                        principalTable: "plano_contas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recorrencias_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "caixa_formas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    esperado = table.Column<decimal>(type: "numeric", nullable: false),
                    declarado = table.Column<decimal>(type: "numeric", nullable: false),
                    conferido = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_caixa_formas", x => x.id);
                    table.ForeignKey(
                        name: "fk_caixa_formas_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "caixa_pausas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    tipo = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_caixa_pausas", x => x.id);
                    table.ForeignKey(
                        name: "fk_caixa_pausas_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_caixa_pausas_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "contagens_caixa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    momento = table.Column<short>(type: "smallint", nullable: false),
                    total = table.Column<decimal>(type: "numeric", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_contagens_caixa", x => x.id);
                    table.ForeignKey(
                        name: "fk_contagens_caixa_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contagens_caixa_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "diferencas_caixa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    motivo = table.Column<string>(type: "text", nullable: true),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    tratado_por_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_diferencas_caixa", x => x.id);
                    table.ForeignKey(
                        name: "fk_diferencas_caixa_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_diferencas_caixa_usuarios_tratado_por_id",
                        column: x => x.tratado_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_diferencas_caixa_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "recibos_caixa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    cliente_id = table.Column<int>(type: "integer", nullable: true),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    total = table.Column<decimal>(type: "numeric", nullable: false),
                    estornado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    estornado_por_id = table.Column<int>(type: "integer", nullable: true),
                    caixa_estorno_id = table.Column<int>(type: "integer", nullable: true),
                    motivo_estorno = table.Column<string>(type: "text", nullable: true),
                    hash_conteudo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_recibos_caixa", x => x.id);
                    table.ForeignKey(
                        name: "fk_recibos_caixa_caixas_caixa_estorno_id",
                        column: x => x.caixa_estorno_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recibos_caixa_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recibos_caixa_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recibos_caixa_usuarios_estornado_por_id",
                        column: x => x.estornado_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recibos_caixa_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "terminais",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    versao = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    ultimo_batimento = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    diferenca_relogio_seg = table.Column<int>(type: "integer", nullable: false),
                    pendentes_informadas = table.Column<int>(type: "integer", nullable: false),
                    pendentes_valor = table.Column<decimal>(type: "numeric", nullable: false),
                    preferencial = table.Column<bool>(type: "boolean", nullable: false),
                    caixa_id = table.Column<int>(type: "integer", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: true),
                    detalhes_json = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_terminais", x => x.id);
                    table.ForeignKey(
                        name: "fk_terminais_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_terminais_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "agendamentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    colaborador_id = table.Column<int>(type: "integer", nullable: true),
                    recurso_id = table.Column<int>(type: "integer", nullable: true),
                    inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    ordem_servico_id = table.Column<int>(type: "integer", nullable: true),
                    documento_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_agendamentos", x => x.id);
                    table.CheckConstraint("ck_agendamentos", "fim > inicio");
                    table.ForeignKey(
                        name: "fk_agendamentos_colaboradores_colaborador_id",
                        column: x => x.colaborador_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_agendamentos_recursos_agenda_recurso_id",
                        column: x => x.recurso_id,
                        principalTable: "recursos_agenda",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "metas_venda",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    mes = table.Column<DateOnly>(type: "date", nullable: false),
                    colaborador_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_metas_venda", x => x.id);
                    table.ForeignKey(
                        name: "fk_metas_venda_colaboradores_colaborador_id",
                        column: x => x.colaborador_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "viagens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    entregador_id = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_viagens", x => x.id);
                    table.ForeignKey(
                        name: "fk_viagens_colaboradores_entregador_id",
                        column: x => x.entregador_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "chamados_mesa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    mesa_id = table.Column<int>(type: "integer", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    concluido_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_chamados_mesa", x => x.id);
                    table.ForeignKey(
                        name: "fk_chamados_mesa_mesas_mesa_id",
                        column: x => x.mesa_id,
                        principalTable: "mesas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "lembretes_objeto",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    objeto_id = table.Column<int>(type: "integer", nullable: false),
                    ordem_servico_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_lembretes_objeto", x => x.id);
                    table.ForeignKey(
                        name: "fk_lembretes_objeto_objetos_cliente_objeto_id",
                        column: x => x.objeto_id,
                        principalTable: "objetos_cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ordens_servico",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    situacao_id = table.Column<int>(type: "integer", nullable: false),
                    objeto_id = table.Column<int>(type: "integer", nullable: true),
                    tecnico_id = table.Column<int>(type: "integer", nullable: true),
                    garantia_de_id = table.Column<int>(type: "integer", nullable: true),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    defeito = table.Column<string>(type: "text", nullable: true),
                    laudo = table.Column<string>(type: "text", nullable: true),
                    solucao = table.Column<string>(type: "text", nullable: true),
                    observacao_interna = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ordens_servico", x => x.id);
                    table.ForeignKey(
                        name: "fk_ordens_servico_colaboradores_tecnico_id",
                        column: x => x.tecnico_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_ordens_servico_objetos_cliente_objeto_id",
                        column: x => x.objeto_id,
                        principalTable: "objetos_cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_ordens_servico_ordens_servico_garantia_de_id",
                        column: x => x.garantia_de_id,
                        principalTable: "ordens_servico",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_ordens_servico_os_situacoes_situacao_id",
                        column: x => x.situacao_id,
                        principalTable: "os_situacoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "contagem_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    contagem_caixa_id = table.Column<int>(type: "integer", nullable: false),
                    denominacao = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade = table.Column<int>(type: "integer", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_contagem_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_contagem_itens_contagens_caixa_contagem_caixa_id",
                        column: x => x.contagem_caixa_id,
                        principalTable: "contagens_caixa",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "recibo_formas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    recibo_caixa_id = table.Column<int>(type: "integer", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    valor_recebido = table.Column<decimal>(type: "numeric", nullable: true),
                    troco = table.Column<decimal>(type: "numeric", nullable: false),
                    parcelas = table.Column<int>(type: "integer", nullable: false),
                    bandeira = table.Column<string>(type: "text", nullable: true),
                    autorizacao = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_recibo_formas", x => x.id);
                    table.CheckConstraint("ck_recibo_formas", "valor > 0 AND troco >= 0");
                    table.ForeignKey(
                        name: "fk_recibo_formas_recibos_caixa_recibo_caixa_id",
                        column: x => x.recibo_caixa_id,
                        principalTable: "recibos_caixa",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "contratos_crediario",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    cliente_id = table.Column<int>(type: "integer", nullable: false),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    plano_id = table.Column<int>(type: "integer", nullable: true),
                    valor_financiado = table.Column<decimal>(type: "numeric", nullable: false),
                    juros = table.Column<decimal>(type: "numeric", nullable: false),
                    entrada = table.Column<decimal>(type: "numeric", nullable: false),
                    parcelas = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    renegociacao_de_id = table.Column<int>(type: "integer", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    autorizado_por_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_contratos_crediario", x => x.id);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_contratos_crediario_renegociacao_de_id",
                        column: x => x.renegociacao_de_id,
                        principalTable: "contratos_crediario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_planos_crediario_plano_id",
                        column: x => x.plano_id,
                        principalTable: "planos_crediario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_usuarios_autorizado_por_id",
                        column: x => x.autorizado_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_contratos_crediario_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "entregas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    documento_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_entregas", x => x.id);
                    table.CheckConstraint("ck_entregas_origem", "(venda_id IS NULL) <> (documento_id IS NULL)");
                    table.ForeignKey(
                        name: "fk_entregas_documentos_venda_documento_id",
                        column: x => x.documento_id,
                        principalTable: "documentos_venda",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_entregas_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pedido_mesas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pedido_id = table.Column<int>(type: "integer", nullable: false),
                    mesa_id = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedido_mesas", x => x.id);
                    table.ForeignKey(
                        name: "fk_pedido_mesas_mesas_mesa_id",
                        column: x => x.mesa_id,
                        principalTable: "mesas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_mesas_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "pedido_pagamentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    pedido_id = table.Column<int>(type: "integer", nullable: false),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    valor_recebido = table.Column<decimal>(type: "numeric", nullable: true),
                    troco = table.Column<decimal>(type: "numeric", nullable: false),
                    parcelas = table.Column<int>(type: "integer", nullable: false),
                    bandeira = table.Column<string>(type: "text", nullable: true),
                    autorizacao = table.Column<string>(type: "text", nullable: true),
                    pessoa = table.Column<int>(type: "integer", nullable: true),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    valor_estornado = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedido_pagamentos", x => x.id);
                    table.CheckConstraint("ck_pedido_pagamentos", "valor > 0 AND valor_estornado >= 0 AND valor_estornado <= valor");
                    table.ForeignKey(
                        name: "fk_pedido_pagamentos_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamentos_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamentos_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamentos_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "solicitacoes_mesa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    mesa_id = table.Column<int>(type: "integer", nullable: false),
                    apelido = table.Column<string>(type: "text", nullable: true),
                    pedido_id = table.Column<int>(type: "integer", nullable: true),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    itens_json = table.Column<string>(type: "text", nullable: false),
                    respondida_por_id = table.Column<int>(type: "integer", nullable: true),
                    motivo = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_solicitacoes_mesa", x => x.id);
                    table.ForeignKey(
                        name: "fk_solicitacoes_mesa_mesas_mesa_id",
                        column: x => x.mesa_id,
                        principalTable: "mesas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_solicitacoes_mesa_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_solicitacoes_mesa_usuarios_respondida_por_id",
                        column: x => x.respondida_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "tickets_preparo",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pedido_id = table.Column<int>(type: "integer", nullable: true),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    estacao_id = table.Column<int>(type: "integer", nullable: true),
                    impressora = table.Column<string>(type: "text", nullable: true),
                    terminal = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    titulo = table.Column<string>(type: "text", nullable: false),
                    conteudo_json = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    tentativas = table.Column<int>(type: "integer", nullable: false),
                    erro = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    impresso_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tickets_preparo", x => x.id);
                    table.ForeignKey(
                        name: "fk_tickets_preparo_estacoes_preparo_estacao_id",
                        column: x => x.estacao_id,
                        principalTable: "estacoes_preparo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_tickets_preparo_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_tickets_preparo_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "venda_pedidos",
                columns: table => new
                {
                    venda_id = table.Column<int>(type: "integer", nullable: false),
                    pedido_id = table.Column<int>(type: "integer", nullable: false),
                    valor_itens = table.Column<decimal>(type: "numeric", nullable: false),
                    valor_servico = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venda_pedidos", x => new { x.venda_id, x.pedido_id });
                    table.ForeignKey(
                        name: "fk_venda_pedidos_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_pedidos_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "adiantamentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    cliente_id = table.Column<int>(type: "integer", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    saldo = table.Column<decimal>(type: "numeric", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    lancamento_caixa_id = table.Column<int>(type: "integer", nullable: false),
                    documento_id = table.Column<int>(type: "integer", nullable: true),
                    ordem_servico_id = table.Column<int>(type: "integer", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    chave = table.Column<Guid>(type: "uuid", nullable: false),
                    cancelado = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_adiantamentos", x => x.id);
                    table.CheckConstraint("ck_adiantamentos", "saldo >= 0 AND saldo <= valor");
                    table.ForeignKey(
                        name: "fk_adiantamentos_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_adiantamentos_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_adiantamentos_documentos_venda_documento_id",
                        column: x => x.documento_id,
                        principalTable: "documentos_venda",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_adiantamentos_ordens_servico_ordem_servico_id",
                        column: x => x.ordem_servico_id,
                        principalTable: "ordens_servico",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_adiantamentos_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "fidelidade_movimentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    cliente_id = table.Column<int>(type: "integer", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    saldo_lote = table.Column<decimal>(type: "numeric", nullable: false),
                    liberado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    expira_em = table.Column<DateOnly>(type: "date", nullable: true),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    devolucao_id = table.Column<int>(type: "integer", nullable: true),
                    motivo = table.Column<string>(type: "text", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_fidelidade_movimentos", x => x.id);
                    table.ForeignKey(
                        name: "fk_fidelidade_movimentos_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_fidelidade_movimentos_devolucoes_devolucao_id",
                        column: x => x.devolucao_id,
                        principalTable: "devolucoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_fidelidade_movimentos_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_fidelidade_movimentos_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "viagem_paradas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pedido_id = table.Column<int>(type: "integer", nullable: true),
                    entrega_id = table.Column<int>(type: "integer", nullable: true),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    resultado = table.Column<short>(type: "smallint", nullable: false),
                    chave_baixa = table.Column<Guid>(type: "uuid", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_viagem_paradas", x => x.id);
                    table.CheckConstraint("ck_viagem_paradas", "(pedido_id IS NULL) <> (entrega_id IS NULL)");
                    table.ForeignKey(
                        name: "fk_viagem_paradas_entregas_entrega_id",
                        column: x => x.entrega_id,
                        principalTable: "entregas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_viagem_paradas_pedidos_pedido_id",
                        column: x => x.pedido_id,
                        principalTable: "pedidos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pedido_pagamento_estornos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pedido_pagamento_id = table.Column<int>(type: "integer", nullable: false),
                    caixa_id = table.Column<int>(type: "integer", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    vale_troca_id = table.Column<int>(type: "integer", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    autorizado_por_id = table.Column<int>(type: "integer", nullable: true),
                    motivo = table.Column<string>(type: "text", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedido_pagamento_estornos", x => x.id);
                    table.CheckConstraint("ck_pedido_pagamento_estornos", "valor > 0");
                    table.ForeignKey(
                        name: "fk_pedido_pagamento_estornos_caixas_caixa_id",
                        column: x => x.caixa_id,
                        principalTable: "caixas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamento_estornos_pedido_pagamentos_pedido_pagament",
                        column: x => x.pedido_pagamento_id,
                        principalTable: "pedido_pagamentos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_pedido_pagamento_estornos_usuarios_autorizado_por_id",
                        column: x => x.autorizado_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamento_estornos_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_pagamento_estornos_vales_troca_vale_troca_id",
                        column: x => x.vale_troca_id,
                        principalTable: "vales_troca",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "devolucao_pagamentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    devolucao_id = table.Column<int>(type: "integer", nullable: false),
                    forma = table.Column<short>(type: "smallint", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    venda_pagamento_id = table.Column<int>(type: "integer", nullable: true),
                    contrato_id = table.Column<int>(type: "integer", nullable: true),
                    vale_troca_id = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_devolucao_pagamentos", x => x.id);
                    table.ForeignKey(
                        name: "fk_devolucao_pagamentos_contratos_crediario_contrato_id",
                        column: x => x.contrato_id,
                        principalTable: "contratos_crediario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_devolucao_pagamentos_devolucoes_devolucao_id",
                        column: x => x.devolucao_id,
                        principalTable: "devolucoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_devolucao_pagamentos_vales_troca_vale_troca_id",
                        column: x => x.vale_troca_id,
                        principalTable: "vales_troca",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_devolucao_pagamentos_venda_pagamentos_venda_pagamento_id",
                        column: x => x.venda_pagamento_id,
                        principalTable: "venda_pagamentos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "recebiveis_cartao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_pagamento_id = table.Column<int>(type: "integer", nullable: false),
                    taxa_cartao_id = table.Column<int>(type: "integer", nullable: true),
                    parcela = table.Column<int>(type: "integer", nullable: false),
                    parcelas = table.Column<int>(type: "integer", nullable: false),
                    bruto = table.Column<decimal>(type: "numeric", nullable: false),
                    taxa = table.Column<decimal>(type: "numeric", nullable: false),
                    liquido = table.Column<decimal>(type: "numeric", nullable: false),
                    previsto = table.Column<DateOnly>(type: "date", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    nsu = table.Column<string>(type: "text", nullable: true),
                    chave_arquivo = table.Column<string>(type: "text", nullable: true),
                    movimento_financeiro_id = table.Column<int>(type: "integer", nullable: true),
                    baixado_em = table.Column<DateOnly>(type: "date", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_recebiveis_cartao", x => x.id);
                    table.ForeignKey(
                        name: "fk_recebiveis_cartao_movimentos_financeiros_movimento_financei",
                        column: x => x.movimento_financeiro_id,
                        principalTable: "movimentos_financeiros",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recebiveis_cartao_taxas_cartao_taxa_cartao_id",
                        column: x => x.taxa_cartao_id,
                        principalTable: "taxas_cartao",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_recebiveis_cartao_venda_pagamentos_venda_pagamento_id",
                        column: x => x.venda_pagamento_id,
                        principalTable: "venda_pagamentos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "agendamento_servicos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    agendamento_id = table.Column<int>(type: "integer", nullable: false),
                    servico_id = table.Column<int>(type: "integer", nullable: false),
                    pacote_saldo_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_agendamento_servicos", x => x.id);
                    table.ForeignKey(
                        name: "fk_agendamento_servicos_agendamentos_agendamento_id",
                        column: x => x.agendamento_id,
                        principalTable: "agendamentos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_agendamento_servicos_pacote_saldos_pacote_saldo_id",
                        column: x => x.pacote_saldo_id,
                        principalTable: "pacote_saldos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "aplicacoes_veiculares",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    montadora = table.Column<string>(type: "text", nullable: false),
                    modelo = table.Column<string>(type: "text", nullable: false),
                    ano_inicial = table.Column<int>(type: "integer", nullable: true),
                    ano_final = table.Column<int>(type: "integer", nullable: true),
                    motor = table.Column<string>(type: "text", nullable: true),
                    observacao = table.Column<string>(type: "text", nullable: true),
                    confirmada = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_aplicacoes_veiculares", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "codigos_nao_encontrados",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    codigo = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    vezes = table.Column<int>(type: "integer", nullable: false),
                    ultimo_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    origem = table.Column<string>(type: "text", nullable: true),
                    preco_praticado = table.Column<decimal>(type: "numeric", nullable: true),
                    resolvido_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    produto_id = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_codigos_nao_encontrados", x => x.id);
                    table.ForeignKey(
                        name: "fk_codigos_nao_encontrados_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "couverts",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    nome = table.Column<string>(type: "text", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    valor = table.Column<decimal>(type: "numeric", nullable: false),
                    automatico = table.Column<bool>(type: "boolean", nullable: false),
                    dias_semana = table.Column<short>(type: "smallint", nullable: true),
                    hora_inicio = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    hora_fim = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    ambiente_id = table.Column<int>(type: "integer", nullable: true),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_couverts", x => x.id);
                    table.ForeignKey(
                        name: "fk_couverts_ambientes_ambiente_id",
                        column: x => x.ambiente_id,
                        principalTable: "ambientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_couverts_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "etiquetas_pendentes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    motivo = table.Column<short>(type: "smallint", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    impressa_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    impressa_por_id = table.Column<int>(type: "integer", nullable: true),
                    colocada_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    colocada_por_id = table.Column<int>(type: "integer", nullable: true),
                    cancelada = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_etiquetas_pendentes", x => x.id);
                    table.ForeignKey(
                        name: "fk_etiquetas_pendentes_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_etiquetas_pendentes_usuarios_colocada_por_id",
                        column: x => x.colocada_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_etiquetas_pendentes_usuarios_impressa_por_id",
                        column: x => x.impressa_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "faixas_quantidade",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    familia_id = table.Column<int>(type: "integer", nullable: true),
                    quantidade_minima = table.Column<decimal>(type: "numeric", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: true),
                    percentual = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_faixas_quantidade", x => x.id);
                    table.CheckConstraint("ck_faixas", "(produto_id IS NULL) <> (familia_id IS NULL) AND quantidade_minima > 0 AND (preco IS NULL) <> (percentual IS NULL)");
                    table.ForeignKey(
                        name: "fk_faixas_quantidade_familias_produto_familia_id",
                        column: x => x.familia_id,
                        principalTable: "familias_produto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_faixas_quantidade_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "interesses_produto",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    resolvido_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_interesses_produto", x => x.id);
                    table.ForeignKey(
                        name: "fk_interesses_produto_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "lote_preco_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    lote_preco_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    preco_anterior = table.Column<decimal>(type: "numeric", nullable: false),
                    preco_novo = table.Column<decimal>(type: "numeric", nullable: false),
                    custo_anterior = table.Column<decimal>(type: "numeric", nullable: true),
                    custo_novo = table.Column<decimal>(type: "numeric", nullable: true),
                    ignorado = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_lote_preco_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_lote_preco_itens_lotes_preco_lote_preco_id",
                        column: x => x.lote_preco_id,
                        principalTable: "lotes_preco",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_lote_preco_itens_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "modelo_transformacao_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    destino_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_modelo_transformacao_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_modelo_transformacao_itens_produtos_destino_id",
                        column: x => x.destino_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "modelos_transformacao",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    origem_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_modelos_transformacao", x => x.id);
                    table.ForeignKey(
                        name: "fk_modelos_transformacao_produtos_origem_id",
                        column: x => x.origem_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "opcoes_complemento",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    grupo_complemento_id = table.Column<int>(type: "integer", nullable: false),
                    nome = table.Column<string>(type: "text", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    quantidade_consumo = table.Column<decimal>(type: "numeric", nullable: false),
                    padrao = table.Column<bool>(type: "boolean", nullable: false),
                    esgotada = table.Column<bool>(type: "boolean", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_opcoes_complemento", x => x.id);
                    table.ForeignKey(
                        name: "fk_opcoes_complemento_grupos_complemento_grupo_complemento_id",
                        column: x => x.grupo_complemento_id,
                        principalTable: "grupos_complemento",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_opcoes_complemento_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pacote_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pacote_id = table.Column<int>(type: "integer", nullable: false),
                    servico_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pacote_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_pacote_itens_produtos_pacote_id",
                        column: x => x.pacote_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pacote_itens_produtos_servico_id",
                        column: x => x.servico_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_codigos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    codigo = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    fator = table.Column<decimal>(type: "numeric", nullable: false),
                    venda = table.Column<bool>(type: "boolean", nullable: false),
                    compra = table.Column<bool>(type: "boolean", nullable: false),
                    ativo = table.Column<bool>(type: "boolean", nullable: false),
                    sigla = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    preco = table.Column<decimal>(type: "numeric", nullable: true),
                    fornecedor_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_codigos", x => x.id);
                    table.CheckConstraint("ck_produto_codigos_fator", "fator > 0");
                    table.ForeignKey(
                        name: "fk_produto_codigos_fornecedores_fornecedor_id",
                        column: x => x.fornecedor_id,
                        principalTable: "fornecedores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_codigos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_componentes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    componente_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_componentes", x => x.id);
                    table.CheckConstraint("ck_produto_componentes", "quantidade > 0 AND produto_id <> componente_id");
                    table.ForeignKey(
                        name: "fk_produto_componentes_produtos_componente_id",
                        column: x => x.componente_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_componentes_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_fotos",
                columns: table => new
                {
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    dados = table.Column<byte[]>(type: "bytea", nullable: false),
                    content_type = table.Column<string>(type: "text", nullable: false),
                    atualizada_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_fotos", x => x.produto_id);
                    table.ForeignKey(
                        name: "fk_produto_fotos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "produto_grupos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    categoria_id = table.Column<int>(type: "integer", nullable: true),
                    grupo_complemento_id = table.Column<int>(type: "integer", nullable: false),
                    ordem = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_grupos", x => x.id);
                    table.CheckConstraint("ck_produto_grupos", "(produto_id IS NULL) <> (categoria_id IS NULL)");
                    table.ForeignKey(
                        name: "fk_produto_grupos_categorias_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categorias",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_grupos_grupos_complemento_grupo_complemento_id",
                        column: x => x.grupo_complemento_id,
                        principalTable: "grupos_complemento",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_grupos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_medicamentos",
                columns: table => new
                {
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    principio_ativo = table.Column<string>(type: "text", nullable: true),
                    concentracao = table.Column<string>(type: "text", nullable: true),
                    forma = table.Column<string>(type: "text", nullable: true),
                    classe = table.Column<short>(type: "smallint", nullable: false),
                    referencia_id = table.Column<int>(type: "integer", nullable: true),
                    registro_ms = table.Column<string>(type: "text", nullable: true),
                    preco_maximo = table.Column<decimal>(type: "numeric", nullable: true),
                    controlado = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_medicamentos", x => x.produto_id);
                    table.ForeignKey(
                        name: "fk_produto_medicamentos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_produto_medicamentos_produtos_referencia_id",
                        column: x => x.referencia_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_relacionados",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    relacionado_id = table.Column<int>(type: "integer", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_relacionados", x => x.id);
                    table.ForeignKey(
                        name: "fk_produto_relacionados_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_relacionados_produtos_relacionado_id",
                        column: x => x.relacionado_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "promocao_alvos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    promocao_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    categoria_id = table.Column<int>(type: "integer", nullable: true),
                    familia_id = table.Column<int>(type: "integer", nullable: true),
                    marca_id = table.Column<int>(type: "integer", nullable: true),
                    colecao_id = table.Column<int>(type: "integer", nullable: true),
                    papel = table.Column<short>(type: "smallint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_promocao_alvos", x => x.id);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_categorias_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categorias",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_colecoes_colecao_id",
                        column: x => x.colecao_id,
                        principalTable: "colecoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_familias_produto_familia_id",
                        column: x => x.familia_id,
                        principalTable: "familias_produto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_marcas_marca_id",
                        column: x => x.marca_id,
                        principalTable: "marcas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_promocao_alvos_promocoes_promocao_id",
                        column: x => x.promocao_id,
                        principalTable: "promocoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "receitas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    rendimento = table.Column<decimal>(type: "numeric", nullable: false),
                    perda_percentual = table.Column<decimal>(type: "numeric", nullable: false),
                    modo_preparo = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_receitas", x => x.id);
                    table.CheckConstraint("ck_receitas", "rendimento > 0");
                    table.ForeignKey(
                        name: "fk_receitas_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "resumo_venda_dia",
                columns: table => new
                {
                    data = table.Column<DateOnly>(type: "date", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_resumo_venda_dia", x => new { x.data, x.produto_id });
                    table.ForeignKey(
                        name: "fk_resumo_venda_dia_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "rodizio_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    categoria_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_rodizio_itens", x => x.id);
                    table.CheckConstraint("ck_rodizio_itens", "(produto_id IS NULL) <> (categoria_id IS NULL)");
                    table.ForeignKey(
                        name: "fk_rodizio_itens_categorias_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categorias",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_rodizio_itens_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "rodizio_regras",
                columns: table => new
                {
                    produto_id = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_rodizio_regras", x => x.produto_id);
                    table.ForeignKey(
                        name: "fk_rodizio_regras_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ruptura_periodos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    inicio = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    fim = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_ruptura_periodos", x => x.id);
                    table.ForeignKey(
                        name: "fk_ruptura_periodos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "servicos_colaborador",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    colaborador_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_servicos_colaborador", x => x.id);
                    table.ForeignKey(
                        name: "fk_servicos_colaborador_colaboradores_colaborador_id",
                        column: x => x.colaborador_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_servicos_colaborador_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "tabela_preco_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    tabela_preco_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tabela_preco_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_tabela_preco_itens_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_tabela_preco_itens_tabelas_preco_tabela_preco_id",
                        column: x => x.tabela_preco_id,
                        principalTable: "tabelas_preco",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "transformacao_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    destino_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_transformacao_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_transformacao_itens_produtos_destino_id",
                        column: x => x.destino_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "vasilhame_movimentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    cliente_id = table.Column<int>(type: "integer", nullable: true),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    observacao = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_vasilhame_movimentos", x => x.id);
                    table.ForeignKey(
                        name: "fk_vasilhame_movimentos_clientes_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "clientes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_vasilhame_movimentos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_vasilhame_movimentos_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_vasilhame_movimentos_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "etiquetas_rebaixa",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    lote_id = table.Column<int>(type: "integer", nullable: true),
                    preco = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade_usada = table.Column<decimal>(type: "numeric", nullable: false),
                    valida_ate = table.Column<DateOnly>(type: "date", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    autorizado_por_id = table.Column<int>(type: "integer", nullable: true),
                    codigo = table.Column<string>(type: "text", nullable: false),
                    ativa = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_etiquetas_rebaixa", x => x.id);
                    table.CheckConstraint("ck_etiquetas_rebaixa", "quantidade_usada >= 0 AND preco >= 0");
                    table.ForeignKey(
                        name: "fk_etiquetas_rebaixa_lotes_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lotes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_etiquetas_rebaixa_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_etiquetas_rebaixa_usuarios_autorizado_por_id",
                        column: x => x.autorizado_por_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_etiquetas_rebaixa_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "transformacoes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    origem_id = table.Column<int>(type: "integer", nullable: false),
                    modelo_id = table.Column<int>(type: "integer", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_transformacoes", x => x.id);
                    table.ForeignKey(
                        name: "fk_transformacoes_modelos_transformacao_modelo_id",
                        column: x => x.modelo_id,
                        principalTable: "modelos_transformacao",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_transformacoes_produtos_origem_id",
                        column: x => x.origem_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "receita_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    receita_id = table.Column<int>(type: "integer", nullable: false),
                    insumo_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    fator_correcao = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_receita_itens", x => x.id);
                    table.ForeignKey(
                        name: "fk_receita_itens_produtos_insumo_id",
                        column: x => x.insumo_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_receita_itens_receitas_receita_id",
                        column: x => x.receita_id,
                        principalTable: "receitas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pedido_item_complementos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    pedido_item_id = table.Column<int>(type: "integer", nullable: false),
                    grupo_id = table.Column<int>(type: "integer", nullable: true),
                    opcao_id = table.Column<int>(type: "integer", nullable: true),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    descricao = table.Column<string>(type: "text", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    fracao = table.Column<decimal>(type: "numeric", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: false),
                    quantidade_consumo = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pedido_item_complementos", x => x.id);
                    table.ForeignKey(
                        name: "fk_pedido_item_complementos_grupos_complemento_grupo_id",
                        column: x => x.grupo_id,
                        principalTable: "grupos_complemento",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_item_complementos_opcoes_complemento_opcao_id",
                        column: x => x.opcao_id,
                        principalTable: "opcoes_complemento",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pedido_item_complementos_pedido_itens_pedido_item_id",
                        column: x => x.pedido_item_id,
                        principalTable: "pedido_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_pedido_item_complementos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "comissao_lancamentos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    colaborador_id = table.Column<int>(type: "integer", nullable: false),
                    tipo = table.Column<short>(type: "smallint", nullable: false),
                    venda_id = table.Column<int>(type: "integer", nullable: true),
                    venda_item_id = table.Column<int>(type: "integer", nullable: true),
                    devolucao_id = table.Column<int>(type: "integer", nullable: true),
                    baixa_titulo_id = table.Column<int>(type: "integer", nullable: true),
                    fechamento_id = table.Column<int>(type: "integer", nullable: true),
                    disponivel = table.Column<bool>(type: "boolean", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_comissao_lancamentos", x => x.id);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_baixas_titulo_baixa_titulo_id",
                        column: x => x.baixa_titulo_id,
                        principalTable: "baixas_titulo",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_colaboradores_colaborador_id",
                        column: x => x.colaborador_id,
                        principalTable: "colaboradores",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_devolucoes_devolucao_id",
                        column: x => x.devolucao_id,
                        principalTable: "devolucoes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_fechamentos_comissao_fechamento_id",
                        column: x => x.fechamento_id,
                        principalTable: "fechamentos_comissao",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_comissao_lancamentos_vendas_venda_id",
                        column: x => x.venda_id,
                        principalTable: "vendas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "entrega_itens",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: true),
                    documento_item_id = table.Column<int>(type: "integer", nullable: true),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_entrega_itens", x => x.id);
                    table.CheckConstraint("ck_entrega_itens", "quantidade > 0 AND (venda_item_id IS NULL) <> (documento_item_id IS NULL)");
                    table.ForeignKey(
                        name: "fk_entrega_itens_documento_venda_itens_documento_item_id",
                        column: x => x.documento_item_id,
                        principalTable: "documento_venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_entrega_itens_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pacotes_cliente",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pacotes_cliente", x => x.id);
                    table.ForeignKey(
                        name: "fk_pacotes_cliente_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "produto_series",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    numero = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    venda_item_id = table.Column<int>(type: "integer", nullable: true),
                    nota_entrada_item_id = table.Column<int>(type: "integer", nullable: true),
                    documento_item_id = table.Column<int>(type: "integer", nullable: true),
                    garantia_ate = table.Column<DateOnly>(type: "date", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_produto_series", x => x.id);
                    table.ForeignKey(
                        name: "fk_produto_series_documento_venda_itens_documento_item_id",
                        column: x => x.documento_item_id,
                        principalTable: "documento_venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_series_nota_entrada_itens_nota_entrada_item_id",
                        column: x => x.nota_entrada_item_id,
                        principalTable: "nota_entrada_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_series_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_produto_series_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "receitas_controladas",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    numero = table.Column<string>(type: "text", nullable: false),
                    prescritor = table.Column<string>(type: "text", nullable: false),
                    conselho = table.Column<string>(type: "text", nullable: false),
                    conselho_numero = table.Column<string>(type: "text", nullable: false),
                    conselho_uf = table.Column<string>(type: "text", nullable: false),
                    emissao = table.Column<DateOnly>(type: "date", nullable: false),
                    paciente = table.Column<string>(type: "text", nullable: false),
                    paciente_documento = table.Column<string>(type: "text", nullable: true),
                    lote_id = table.Column<int>(type: "integer", nullable: true),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    usuario_id = table.Column<int>(type: "integer", nullable: false),
                    observacao = table.Column<string>(type: "text", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_receitas_controladas", x => x.id);
                    table.ForeignKey(
                        name: "fk_receitas_controladas_lotes_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lotes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_receitas_controladas_usuarios_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuarios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_receitas_controladas_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "reservas_estoque",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    origem = table.Column<short>(type: "smallint", nullable: false),
                    documento_item_id = table.Column<int>(type: "integer", nullable: true),
                    ordem_servico_item_id = table.Column<int>(type: "integer", nullable: true),
                    venda_item_id = table.Column<int>(type: "integer", nullable: true),
                    expira_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_reservas_estoque", x => x.id);
                    table.CheckConstraint("ck_reservas_estoque", "quantidade > 0");
                    table.ForeignKey(
                        name: "fk_reservas_estoque_documento_venda_itens_documento_item_id",
                        column: x => x.documento_item_id,
                        principalTable: "documento_venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_reservas_estoque_ordem_servico_itens_ordem_servico_item_id",
                        column: x => x.ordem_servico_item_id,
                        principalTable: "ordem_servico_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_reservas_estoque_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_reservas_estoque_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "tickets_troca",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    codigo = table.Column<string>(type: "text", nullable: false),
                    valido_ate = table.Column<DateOnly>(type: "date", nullable: false),
                    usado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    criado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    atualizado_em = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_tickets_troca", x => x.id);
                    table.ForeignKey(
                        name: "fk_tickets_troca_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "venda_item_complementos",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    opcao_id = table.Column<int>(type: "integer", nullable: true),
                    produto_id = table.Column<int>(type: "integer", nullable: true),
                    descricao = table.Column<string>(type: "text", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    preco = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venda_item_complementos", x => x.id);
                    table.ForeignKey(
                        name: "fk_venda_item_complementos_opcoes_complemento_opcao_id",
                        column: x => x.opcao_id,
                        principalTable: "opcoes_complemento",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_item_complementos_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_item_complementos_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "venda_item_componentes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    custo_unitario = table.Column<decimal>(type: "numeric", nullable: true),
                    valor_rateado = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venda_item_componentes", x => x.id);
                    table.ForeignKey(
                        name: "fk_venda_item_componentes_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_item_componentes_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "venda_item_lotes",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    venda_item_id = table.Column<int>(type: "integer", nullable: false),
                    produto_id = table.Column<int>(type: "integer", nullable: false),
                    lote_id = table.Column<int>(type: "integer", nullable: false),
                    quantidade = table.Column<decimal>(type: "numeric", nullable: false),
                    devolvida = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venda_item_lotes", x => x.id);
                    table.CheckConstraint("ck_venda_item_lotes", "quantidade > 0 AND devolvida >= 0 AND devolvida <= quantidade");
                    table.ForeignKey(
                        name: "fk_venda_item_lotes_lotes_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lotes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_item_lotes_produtos_produto_id",
                        column: x => x.produto_id,
                        principalTable: "produtos",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_venda_item_lotes_venda_itens_venda_item_id",
                        column: x => x.venda_item_id,
                        principalTable: "venda_itens",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.AddColumn<bool>(
                name: "vendavel",
                table: "depositos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "prazo_entrega_dias",
                table: "fornecedores",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "pedido_minimo",
                table: "fornecedores",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "dias_visita",
                table: "fornecedores",
                type: "smallint",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "condicao_pagamento",
                table: "fornecedores",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "email",
                table: "fornecedores",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "endereco",
                table: "fornecedores",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "troca_aceita",
                table: "fornecedores",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "observacao",
                table: "fornecedores",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "cego",
                table: "inventarios",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "rotativo",
                table: "inventarios",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "filtro_json",
                table: "inventarios",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "recontar_acima_valor",
                table: "inventarios",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "recontar_acima_percentual",
                table: "inventarios",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "tipo",
                table: "vales_troca",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<string>(
                name: "pin_hash",
                table: "vales_troca",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "de_para",
                table: "vales_troca",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "bloqueado_em",
                table: "vales_troca",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "pin_hash",
                table: "usuarios",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "valido_ate",
                table: "usuarios",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "perfil_acesso_id",
                table: "usuarios",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "liberacao_id",
                table: "autorizacoes_supervisor",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "tabela_preco_id",
                table: "clientes",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "limite_credito",
                table: "clientes",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "dias_atraso_max",
                table: "clientes",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "bloqueado",
                table: "clientes",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "motivo_bloqueio",
                table: "clientes",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "nascimento",
                table: "clientes",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "numero",
                table: "clientes",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "complemento",
                table: "clientes",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "cep",
                table: "clientes",
                type: "character varying(9)",
                maxLength: 9,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "cidade",
                table: "clientes",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "uf",
                table: "clientes",
                type: "character varying(2)",
                maxLength: 2,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "observacao",
                table: "clientes",
                type: "character varying(1000)",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "telefone_digitos",
                table: "clientes",
                type: "character varying(15)",
                maxLength: 15,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "clube_desde",
                table: "clientes",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "termo_clube_versao",
                table: "clientes",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "marketing_em",
                table: "clientes",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "marketing_revogado_em",
                table: "clientes",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "anonimizado_em",
                table: "clientes",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "tamanhos_json",
                table: "clientes",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "usuario_atual_id",
                table: "caixas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "troco_proximo",
                table: "caixas",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "suspenso_em",
                table: "caixas",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "compartilhado",
                table: "caixas",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "conferido_em",
                table: "caixas",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "conferido_por_id",
                table: "caixas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "justificativa_conferencia",
                table: "caixas",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "taxa_entrega",
                table: "vendas",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "valor_servico",
                table: "vendas",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<Guid>(
                name: "chave",
                table: "vendas",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<string>(
                name: "hash_conteudo",
                table: "vendas",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "modo",
                table: "vendas",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<DateTime>(
                name: "feita_no_terminal_em",
                table: "vendas",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "tardia",
                table: "vendas",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "numero_local",
                table: "vendas",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "observacao",
                table: "vendas",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "vendedor_id",
                table: "vendas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "tabela_preco_id",
                table: "vendas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "documento_id",
                table: "vendas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ordem_servico_id",
                table: "vendas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "agendamento_id",
                table: "vendas",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "chave",
                table: "pedidos",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "mesa_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "pessoas",
                table: "pedidos",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "liberado_cozinha",
                table: "pedidos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "pedido_pai_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "garcom_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "apelido",
                table: "pedidos",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "para_viagem",
                table: "pedidos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "pre_conta_em",
                table: "pedidos",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "pre_conta_vias",
                table: "pedidos",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<decimal>(
                name: "pre_conta_total",
                table: "pedidos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "conta_bloqueada",
                table: "pedidos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<decimal>(
                name: "taxa_servico_percentual",
                table: "pedidos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "motivo_taxa_removida",
                table: "pedidos",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "taxa_removida_por_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "servico_cobrado",
                table: "pedidos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<int>(
                name: "entregador_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "area_entrega_id",
                table: "pedidos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "repasse_entregador",
                table: "pedidos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<DateTime>(
                name: "agendado_para",
                table: "pedidos",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "localizador",
                table: "pedidos",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "cep",
                table: "pedidos",
                type: "character varying(9)",
                maxLength: 9,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "recibo_id",
                table: "recebimentos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "estornado",
                table: "recebimentos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "chave",
                table: "devolucoes",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "sem_cupom",
                table: "devolucoes",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "venda_troca_id",
                table: "devolucoes",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "grupo",
                table: "devolucoes",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "categoria",
                table: "lancamentos_caixa",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<short>(
                name: "forma",
                table: "lancamentos_caixa",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "autorizado_por_id",
                table: "lancamentos_caixa",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "chave",
                table: "lancamentos_caixa",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "viagem_id",
                table: "lancamentos_caixa",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "envelope",
                table: "lancamentos_caixa",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "recebido_em",
                table: "lancamentos_caixa",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "recebido_por_id",
                table: "lancamentos_caixa",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "valor_recebido_cofre",
                table: "lancamentos_caixa",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "contrato_id",
                table: "titulos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "renegociado_para_id",
                table: "titulos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "recorrencia_id",
                table: "titulos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "competencia",
                table: "titulos",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "vencimento_original",
                table: "titulos",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "multa_percentual",
                table: "titulos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "juros_mes_percentual",
                table: "titulos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<int>(
                name: "carencia_dias",
                table: "titulos",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "pedido_pagamento_id",
                table: "venda_pagamentos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "adiantamento_id",
                table: "venda_pagamentos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "contrato_id",
                table: "venda_pagamentos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "caixa_id",
                table: "baixas_titulo",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "recibo_id",
                table: "baixas_titulo",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "multa",
                table: "baixas_titulo",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "autorizacao",
                table: "baixas_titulo",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "margem_alvo",
                table: "categorias",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "margem_minima",
                table: "categorias",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "destino_preparo",
                table: "categorias",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "estacao_id",
                table: "categorias",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "curso_id",
                table: "categorias",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "embalagem_produto_id",
                table: "categorias",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ordem",
                table: "categorias",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "cor",
                table: "categorias",
                type: "character varying(9)",
                maxLength: 9,
                nullable: true);

            migrationBuilder.AddColumn<TimeOnly>(
                name: "hora_inicio",
                table: "categorias",
                type: "time without time zone",
                nullable: true);

            migrationBuilder.AddColumn<TimeOnly>(
                name: "hora_fim",
                table: "categorias",
                type: "time without time zone",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "dias_semana",
                table: "categorias",
                type: "smallint",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "estoque_reservado",
                table: "produtos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "estoque_indisponivel",
                table: "produtos",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "margem_alvo",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "margem_minima",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "tipo",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<short>(
                name: "politica_estoque",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<short>(
                name: "composicao",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<short>(
                name: "casas_quantidade",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "pai_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "eixo_linha_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "eixo_coluna_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "valor_linha_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "valor_coluna_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "preco_proprio",
                table: "produtos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "referencia",
                table: "produtos",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "marca_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "colecao_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "familia_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "fornecedor_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "localizacao",
                table: "produtos",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "conteudo_liquido",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unidade_conteudo",
                table: "produtos",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "rendimento_embalagem",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unidade_rendimento",
                table: "produtos",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "modo_medida",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<decimal>(
                name: "medida_minima",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "medida_multiplo",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "comissao_percentual",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "controla_serie",
                table: "produtos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "garantia_dias",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "validade_dias",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "exige_maioridade",
                table: "produtos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "sem_taxa_servico",
                table: "produtos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<short>(
                name: "destino_preparo",
                table: "produtos",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "estacao_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "curso_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "tempo_preparo_min",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "esgotado",
                table: "produtos",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "esgotado_ate",
                table: "produtos",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "porcoes_restantes",
                table: "produtos",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "descricao_cardapio",
                table: "produtos",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "alergenos",
                table: "produtos",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "duracao_min",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "vasilhame_id",
                table: "produtos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "usuario_id",
                table: "historico_precos",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "origem",
                table: "historico_precos",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "motivo",
                table: "historico_precos",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "segunda_contagem",
                table: "inventario_itens",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "recontado_por_id",
                table: "inventario_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "recontar",
                table: "inventario_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "lote_id",
                table: "devolucao_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "serie",
                table: "devolucao_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "defeito",
                table: "devolucao_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "envio_id",
                table: "pedido_itens",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "sequencia",
                table: "pedido_itens",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "pai_item_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "estacao_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "pessoa",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "motivo_cancelamento",
                table: "pedido_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "cancelado_por_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "curso_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "em_espera",
                table: "pedido_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "para_viagem",
                table: "pedido_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "incluso",
                table: "pedido_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "cortesia",
                table: "pedido_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<decimal>(
                name: "preco_tabela",
                table: "pedido_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "desconto_promocao",
                table: "pedido_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "acrescimo_complementos",
                table: "pedido_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<short>(
                name: "origem_preco",
                table: "pedido_itens",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "promocao_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "codigo_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "quantidade_paga",
                table: "pedido_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "valor_pago",
                table: "pedido_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<DateTime>(
                name: "liberado_em",
                table: "pedido_itens",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "iniciado_em",
                table: "pedido_itens",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "pronto_em",
                table: "pedido_itens",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "entregue_em",
                table: "pedido_itens",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "perda_no_cancelamento",
                table: "pedido_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "couvert_id",
                table: "pedido_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "medidas_json",
                table: "pedido_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "preco_tabela",
                table: "venda_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "desconto",
                table: "venda_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "desconto_promocao",
                table: "venda_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<short>(
                name: "origem_preco",
                table: "venda_itens",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<int>(
                name: "promocao_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "etiqueta_rebaixa_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "codigo_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "quantidade_vendida",
                table: "venda_itens",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "unidade_vendida",
                table: "venda_itens",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "vendedor_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "observacao",
                table: "venda_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "para_viagem",
                table: "venda_itens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "medidas_json",
                table: "venda_itens",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "pedido_item_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "documento_item_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ordem_servico_item_id",
                table: "venda_itens",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<short>(
                name: "entrega",
                table: "venda_itens",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);

            migrationBuilder.AddColumn<decimal>(
                name: "saldo_entregar",
                table: "venda_itens",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AlterColumn<string>(
                name: "chave",
                table: "configuracoes",
                type: "character varying(120)",
                maxLength: 120,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(60)",
                oldMaxLength: 60);

            migrationBuilder.AlterColumn<string>(
                name: "valor",
                table: "configuracoes",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(1000)",
                oldMaxLength: 1000,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "log_auditoria",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10);

            migrationBuilder.AlterColumn<string>(
                name: "metodo",
                table: "autorizacoes_supervisor",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10);

            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "pedidos",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10);

            migrationBuilder.AlterColumn<int>(
                name: "venda_id",
                table: "devolucoes",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 0);

            migrationBuilder.AlterColumn<int>(
                name: "conta_financeira_id",
                table: "baixas_titulo",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 0);

            migrationBuilder.AlterColumn<string>(
                name: "origem",
                table: "movimentos_estoque",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(10)",
                oldMaxLength: 10,
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "venda_item_id",
                table: "devolucao_itens",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 0);

            migrationBuilder.AlterColumn<string>(
                name: "unidade",
                table: "pedido_itens",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(6)",
                oldMaxLength: 6);

            migrationBuilder.AlterColumn<string>(
                name: "unidade",
                table: "venda_itens",
                type: "character varying(10)",
                maxLength: 10,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(6)",
                oldMaxLength: 6);

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_caixa_id",
                table: "adiantamentos",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_chave",
                table: "adiantamentos",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_cliente_id",
                table: "adiantamentos",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_documento_id",
                table: "adiantamentos",
                column: "documento_id");

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_ordem_servico_id",
                table: "adiantamentos",
                column: "ordem_servico_id");

            migrationBuilder.CreateIndex(
                name: "ix_adiantamentos_usuario_id",
                table: "adiantamentos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_agenda_recebimentos_previsto",
                table: "agenda_recebimentos",
                column: "previsto");

            migrationBuilder.CreateIndex(
                name: "ix_agendamento_servicos_agendamento_id",
                table: "agendamento_servicos",
                column: "agendamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_agendamento_servicos_pacote_saldo_id",
                table: "agendamento_servicos",
                column: "pacote_saldo_id");

            migrationBuilder.CreateIndex(
                name: "ix_agendamento_servicos_servico_id",
                table: "agendamento_servicos",
                column: "servico_id");

            migrationBuilder.CreateIndex(
                name: "ix_agendamentos_colaborador_id_inicio",
                table: "agendamentos",
                columns: new[] { "colaborador_id", "inicio" });

            migrationBuilder.CreateIndex(
                name: "ix_agendamentos_recurso_id_inicio",
                table: "agendamentos",
                columns: new[] { "recurso_id", "inicio" });

            migrationBuilder.CreateIndex(
                name: "ix_alertas_chave",
                table: "alertas",
                column: "chave",
                unique: true,
                filter: "resolvido_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_ambientes_nome",
                table: "ambientes",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_anexos_entidade_entidade_id",
                table: "anexos",
                columns: new[] { "entidade", "entidade_id" });

            migrationBuilder.CreateIndex(
                name: "ix_aplicacoes_veiculares_produto_id",
                table: "aplicacoes_veiculares",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_autorizacoes_supervisor_liberacao_id",
                table: "autorizacoes_supervisor",
                column: "liberacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_baixas_titulo_caixa_id",
                table: "baixas_titulo",
                column: "caixa_id",
                filter: "caixa_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_baixas_titulo_data",
                table: "baixas_titulo",
                column: "data");

            migrationBuilder.CreateIndex(
                name: "ix_baixas_titulo_recibo_id",
                table: "baixas_titulo",
                column: "recibo_id");

            migrationBuilder.CreateIndex(
                name: "ix_caixa_formas_caixa_id_forma",
                table: "caixa_formas",
                columns: new[] { "caixa_id", "forma" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_caixa_pausas_caixa_id",
                table: "caixa_pausas",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_caixa_pausas_usuario_id",
                table: "caixa_pausas",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_caixas_conferido_por_id",
                table: "caixas",
                column: "conferido_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_caixas_usuario_atual_id",
                table: "caixas",
                column: "usuario_atual_id");

            migrationBuilder.CreateIndex(
                name: "ux_caixas_terminal_aberto",
                table: "caixas",
                column: "terminal",
                unique: true,
                filter: "fechado_em IS NULL AND suspenso_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_categorias_curso_id",
                table: "categorias",
                column: "curso_id");

            migrationBuilder.CreateIndex(
                name: "ix_categorias_embalagem_produto_id",
                table: "categorias",
                column: "embalagem_produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_categorias_estacao_id",
                table: "categorias",
                column: "estacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_chamados_mesa_mesa_id_tipo",
                table: "chamados_mesa",
                columns: new[] { "mesa_id", "tipo" },
                unique: true,
                filter: "concluido_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_clientes_documento",
                table: "clientes",
                column: "documento");

            migrationBuilder.CreateIndex(
                name: "ix_clientes_nome_trgm",
                table: "clientes",
                column: "nome")
                .Annotation("Npgsql:IndexMethod", "gin")
                .Annotation("Npgsql:IndexOperators", new[] { "gin_trgm_ops" });

            migrationBuilder.CreateIndex(
                name: "ix_clientes_tabela_preco_id",
                table: "clientes",
                column: "tabela_preco_id");

            migrationBuilder.CreateIndex(
                name: "ix_clientes_telefone_digitos",
                table: "clientes",
                column: "telefone_digitos");

            migrationBuilder.CreateIndex(
                name: "ix_codigos_nao_encontrados_codigo",
                table: "codigos_nao_encontrados",
                column: "codigo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_codigos_nao_encontrados_produto_id",
                table: "codigos_nao_encontrados",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_colaboradores_codigo",
                table: "colaboradores",
                column: "codigo",
                unique: true,
                filter: "codigo IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_colaboradores_usuario_id",
                table: "colaboradores",
                column: "usuario_id",
                unique: true,
                filter: "usuario_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_colecoes_nome",
                table: "colecoes",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_comandas_cartao_numero",
                table: "comandas_cartao",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_comissao_lancamentos_baixa_titulo_id",
                table: "comissao_lancamentos",
                column: "baixa_titulo_id");

            migrationBuilder.CreateIndex(
                name: "ix_comissao_lancamentos_colaborador_id",
                table: "comissao_lancamentos",
                column: "colaborador_id");

            migrationBuilder.CreateIndex(
                name: "ix_comissao_lancamentos_devolucao_id",
                table: "comissao_lancamentos",
                column: "devolucao_id");

            migrationBuilder.CreateIndex(
                name: "ix_comissao_lancamentos_fechamento_id",
                table: "comissao_lancamentos",
                column: "fechamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_comissao_lancamentos_venda_id",
                table: "comissao_lancamentos",
                column: "venda_id");

            migrationBuilder.CreateIndex(
                name: "ux_comissao_item",
                table: "comissao_lancamentos",
                columns: new[] { "venda_item_id", "colaborador_id", "tipo", "devolucao_id", "baixa_titulo_id" },
                unique: true,
                filter: "venda_item_id IS NOT NULL")
                .Annotation("Npgsql:NullsDistinct", false);

            migrationBuilder.CreateIndex(
                name: "ix_conferencia_leituras_chave",
                table: "conferencia_leituras",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_conferencia_leituras_nota_entrada_id",
                table: "conferencia_leituras",
                column: "nota_entrada_id");

            migrationBuilder.CreateIndex(
                name: "ix_contagem_itens_contagem_caixa_id",
                table: "contagem_itens",
                column: "contagem_caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_contagens_caixa_caixa_id",
                table: "contagens_caixa",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_contagens_caixa_usuario_id",
                table: "contagens_caixa",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_contatos_cliente_cliente_id",
                table: "contatos_cliente",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_contatos_cliente_usuario_id",
                table: "contatos_cliente",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_autorizado_por_id",
                table: "contratos_crediario",
                column: "autorizado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_cliente_id",
                table: "contratos_crediario",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_plano_id",
                table: "contratos_crediario",
                column: "plano_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_renegociacao_de_id",
                table: "contratos_crediario",
                column: "renegociacao_de_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_usuario_id",
                table: "contratos_crediario",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_contratos_crediario_venda_id",
                table: "contratos_crediario",
                column: "venda_id",
                unique: true,
                filter: "venda_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_couverts_ambiente_id",
                table: "couverts",
                column: "ambiente_id");

            migrationBuilder.CreateIndex(
                name: "ix_couverts_produto_id",
                table: "couverts",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_cursos_nome",
                table: "cursos",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_devolucao_itens_lote_id",
                table: "devolucao_itens",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucao_pagamentos_contrato_id",
                table: "devolucao_pagamentos",
                column: "contrato_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucao_pagamentos_devolucao_id",
                table: "devolucao_pagamentos",
                column: "devolucao_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucao_pagamentos_vale_troca_id",
                table: "devolucao_pagamentos",
                column: "vale_troca_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucao_pagamentos_venda_pagamento_id",
                table: "devolucao_pagamentos",
                column: "venda_pagamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucoes_chave",
                table: "devolucoes",
                column: "chave",
                unique: true,
                filter: "chave IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_devolucoes_criado_em",
                table: "devolucoes",
                column: "criado_em");

            migrationBuilder.CreateIndex(
                name: "ix_devolucoes_venda_troca_id",
                table: "devolucoes",
                column: "venda_troca_id");

            migrationBuilder.CreateIndex(
                name: "ix_diferencas_caixa_caixa_id_forma",
                table: "diferencas_caixa",
                columns: new[] { "caixa_id", "forma" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_diferencas_caixa_tratado_por_id",
                table: "diferencas_caixa",
                column: "tratado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_diferencas_caixa_usuario_id",
                table: "diferencas_caixa",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_dispositivos_app_codigo_pareamento_hash",
                table: "dispositivos_app",
                column: "codigo_pareamento_hash",
                filter: "codigo_pareamento_hash IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_dispositivos_app_token_hash",
                table: "dispositivos_app",
                column: "token_hash",
                unique: true,
                filter: "token_hash IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_documentos_venda_chave",
                table: "documentos_venda",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_documentos_venda_origem_id",
                table: "documentos_venda",
                column: "origem_id");

            migrationBuilder.CreateIndex(
                name: "ix_documentos_venda_tipo_status_criado_em",
                table: "documentos_venda",
                columns: new[] { "tipo", "status", "criado_em" });

            migrationBuilder.CreateIndex(
                name: "ix_entrega_itens_documento_item_id",
                table: "entrega_itens",
                column: "documento_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_entrega_itens_venda_item_id",
                table: "entrega_itens",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_entregas_documento_id",
                table: "entregas",
                column: "documento_id");

            migrationBuilder.CreateIndex(
                name: "ix_entregas_venda_id",
                table: "entregas",
                column: "venda_id");

            migrationBuilder.CreateIndex(
                name: "ix_estacao_excecoes_ambiente_id_estacao_id",
                table: "estacao_excecoes",
                columns: new[] { "ambiente_id", "estacao_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_estacao_excecoes_estacao_id",
                table: "estacao_excecoes",
                column: "estacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_estacao_excecoes_substituta_id",
                table: "estacao_excecoes",
                column: "substituta_id");

            migrationBuilder.CreateIndex(
                name: "ix_estacoes_preparo_nome",
                table: "estacoes_preparo",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_estacoes_preparo_proxima_estacao_id",
                table: "estacoes_preparo",
                column: "proxima_estacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_pendentes_colocada_por_id",
                table: "etiquetas_pendentes",
                column: "colocada_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_pendentes_impressa_por_id",
                table: "etiquetas_pendentes",
                column: "impressa_por_id");

            migrationBuilder.CreateIndex(
                name: "ux_etiquetas_pendentes",
                table: "etiquetas_pendentes",
                column: "produto_id",
                unique: true,
                filter: "impressa_em IS NULL AND NOT cancelada");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_rebaixa_autorizado_por_id",
                table: "etiquetas_rebaixa",
                column: "autorizado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_rebaixa_codigo",
                table: "etiquetas_rebaixa",
                column: "codigo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_rebaixa_lote_id",
                table: "etiquetas_rebaixa",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_rebaixa_produto_id",
                table: "etiquetas_rebaixa",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_etiquetas_rebaixa_usuario_id",
                table: "etiquetas_rebaixa",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_faixas_quantidade_familia_id_quantidade_minima",
                table: "faixas_quantidade",
                columns: new[] { "familia_id", "quantidade_minima" },
                unique: true,
                filter: "familia_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_faixas_quantidade_produto_id_quantidade_minima",
                table: "faixas_quantidade",
                columns: new[] { "produto_id", "quantidade_minima" },
                unique: true,
                filter: "produto_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_familias_produto_nome",
                table: "familias_produto",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_fidelidade_movimentos_cliente_id_id",
                table: "fidelidade_movimentos",
                columns: new[] { "cliente_id", "id" });

            migrationBuilder.CreateIndex(
                name: "ix_fidelidade_movimentos_devolucao_id",
                table: "fidelidade_movimentos",
                column: "devolucao_id");

            migrationBuilder.CreateIndex(
                name: "ix_fidelidade_movimentos_usuario_id",
                table: "fidelidade_movimentos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ux_fidelidade_credito_venda",
                table: "fidelidade_movimentos",
                column: "venda_id",
                unique: true,
                filter: "tipo = 1 AND venda_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_grade_eixos_nome",
                table: "grade_eixos",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_grade_valores_grade_eixo_id_nome",
                table: "grade_valores",
                columns: new[] { "grade_eixo_id", "nome" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_historico_precos_criado_em",
                table: "historico_precos",
                column: "criado_em");

            migrationBuilder.CreateIndex(
                name: "ix_historico_precos_usuario_id",
                table: "historico_precos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_interesses_produto_produto_id",
                table: "interesses_produto",
                column: "produto_id",
                filter: "resolvido_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_inventario_itens_recontado_por_id",
                table: "inventario_itens",
                column: "recontado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_lancamentos_caixa_autorizado_por_id",
                table: "lancamentos_caixa",
                column: "autorizado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_lancamentos_caixa_chave",
                table: "lancamentos_caixa",
                column: "chave",
                unique: true,
                filter: "chave IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_lancamentos_caixa_recebido_por_id",
                table: "lancamentos_caixa",
                column: "recebido_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_lancamentos_caixa_viagem_id",
                table: "lancamentos_caixa",
                column: "viagem_id");

            migrationBuilder.CreateIndex(
                name: "ix_lembretes_objeto_objeto_id",
                table: "lembretes_objeto",
                column: "objeto_id");

            migrationBuilder.CreateIndex(
                name: "ix_log_auditoria_detalhes",
                table: "log_auditoria",
                column: "detalhes")
                .Annotation("Npgsql:IndexMethod", "gin")
                .Annotation("Npgsql:IndexOperators", new[] { "gin_trgm_ops" });

            migrationBuilder.CreateIndex(
                name: "ix_lote_preco_itens_lote_preco_id",
                table: "lote_preco_itens",
                column: "lote_preco_id");

            migrationBuilder.CreateIndex(
                name: "ix_lote_preco_itens_produto_id",
                table: "lote_preco_itens",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_lotes_preco_nota_entrada_id",
                table: "lotes_preco",
                column: "nota_entrada_id");

            migrationBuilder.CreateIndex(
                name: "ix_lotes_preco_usuario_id",
                table: "lotes_preco",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_marcas_nome",
                table: "marcas",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_mesas_ambiente_id",
                table: "mesas",
                column: "ambiente_id");

            migrationBuilder.CreateIndex(
                name: "ix_mesas_garcom_padrao_id",
                table: "mesas",
                column: "garcom_padrao_id");

            migrationBuilder.CreateIndex(
                name: "ix_mesas_numero",
                table: "mesas",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_mesas_token_qr",
                table: "mesas",
                column: "token_qr",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_metas_venda_colaborador_id",
                table: "metas_venda",
                column: "colaborador_id");

            migrationBuilder.CreateIndex(
                name: "ix_metas_venda_mes_colaborador_id",
                table: "metas_venda",
                columns: new[] { "mes", "colaborador_id" },
                unique: true)
                .Annotation("Npgsql:NullsDistinct", false);

            migrationBuilder.CreateIndex(
                name: "ix_modelo_transformacao_itens_destino_id",
                table: "modelo_transformacao_itens",
                column: "destino_id");

            migrationBuilder.CreateIndex(
                name: "ix_modelos_transformacao_origem_id",
                table: "modelos_transformacao",
                column: "origem_id");

            migrationBuilder.CreateIndex(
                name: "ix_movimentos_perdas",
                table: "movimentos_estoque",
                column: "criado_em",
                filter: "motivo BETWEEN 1 AND 5");

            migrationBuilder.CreateIndex(
                name: "ix_movimentos_financeiros_data",
                table: "movimentos_financeiros",
                column: "data");

            migrationBuilder.CreateIndex(
                name: "ix_notas_entrada_chave_nfe",
                table: "notas_entrada",
                column: "chave_nfe",
                unique: true,
                filter: "chave_nfe IS NOT NULL AND status <> 5");

            migrationBuilder.CreateIndex(
                name: "ux_notas_entrada_numero",
                table: "notas_entrada",
                columns: new[] { "fornecedor_id", "numero", "serie" },
                unique: true,
                filter: "numero IS NOT NULL AND fornecedor_id IS NOT NULL AND status <> 5")
                .Annotation("Npgsql:NullsDistinct", false);

            migrationBuilder.CreateIndex(
                name: "ix_objetos_cliente_cliente_id",
                table: "objetos_cliente",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_objetos_cliente_placa",
                table: "objetos_cliente",
                column: "placa");

            migrationBuilder.CreateIndex(
                name: "ix_opcoes_complemento_grupo_complemento_id",
                table: "opcoes_complemento",
                column: "grupo_complemento_id");

            migrationBuilder.CreateIndex(
                name: "ix_opcoes_complemento_produto_id",
                table: "opcoes_complemento",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_ordens_servico_garantia_de_id",
                table: "ordens_servico",
                column: "garantia_de_id");

            migrationBuilder.CreateIndex(
                name: "ix_ordens_servico_objeto_id",
                table: "ordens_servico",
                column: "objeto_id");

            migrationBuilder.CreateIndex(
                name: "ix_ordens_servico_situacao_id",
                table: "ordens_servico",
                column: "situacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_ordens_servico_tecnico_id",
                table: "ordens_servico",
                column: "tecnico_id");

            migrationBuilder.CreateIndex(
                name: "ix_os_situacoes_nome",
                table: "os_situacoes",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_pacote_itens_pacote_id",
                table: "pacote_itens",
                column: "pacote_id");

            migrationBuilder.CreateIndex(
                name: "ix_pacote_itens_servico_id",
                table: "pacote_itens",
                column: "servico_id");

            migrationBuilder.CreateIndex(
                name: "ix_pacotes_cliente_venda_item_id",
                table: "pacotes_cliente",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_item_complementos_grupo_id",
                table: "pedido_item_complementos",
                column: "grupo_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_item_complementos_opcao_id",
                table: "pedido_item_complementos",
                column: "opcao_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_item_complementos_pedido_item_id",
                table: "pedido_item_complementos",
                column: "pedido_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_item_complementos_produto_id",
                table: "pedido_item_complementos",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_cancelado_por_id",
                table: "pedido_itens",
                column: "cancelado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_codigo_id",
                table: "pedido_itens",
                column: "codigo_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_couvert_id",
                table: "pedido_itens",
                column: "couvert_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_curso_id",
                table: "pedido_itens",
                column: "curso_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_envio_id",
                table: "pedido_itens",
                column: "envio_id",
                filter: "envio_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_estacao_id_status",
                table: "pedido_itens",
                columns: new[] { "estacao_id", "status" },
                filter: "status IN (1, 2, 3)");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_pai_item_id",
                table: "pedido_itens",
                column: "pai_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_itens_promocao_id",
                table: "pedido_itens",
                column: "promocao_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_mesas_mesa_id",
                table: "pedido_mesas",
                column: "mesa_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_mesas_pedido_id_mesa_id",
                table: "pedido_mesas",
                columns: new[] { "pedido_id", "mesa_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamento_estornos_autorizado_por_id",
                table: "pedido_pagamento_estornos",
                column: "autorizado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamento_estornos_caixa_id",
                table: "pedido_pagamento_estornos",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamento_estornos_pedido_pagamento_id",
                table: "pedido_pagamento_estornos",
                column: "pedido_pagamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamento_estornos_usuario_id",
                table: "pedido_pagamento_estornos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamento_estornos_vale_troca_id",
                table: "pedido_pagamento_estornos",
                column: "vale_troca_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamentos_caixa_id",
                table: "pedido_pagamentos",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamentos_chave",
                table: "pedido_pagamentos",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamentos_pedido_id",
                table: "pedido_pagamentos",
                column: "pedido_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamentos_usuario_id",
                table: "pedido_pagamentos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedido_pagamentos_venda_id",
                table: "pedido_pagamentos",
                column: "venda_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_area_entrega_id",
                table: "pedidos",
                column: "area_entrega_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_chave",
                table: "pedidos",
                column: "chave",
                unique: true,
                filter: "chave IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_criado_em",
                table: "pedidos",
                column: "criado_em");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_entregador_id",
                table: "pedidos",
                column: "entregador_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_garcom_id",
                table: "pedidos",
                column: "garcom_id");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_mesa_id",
                table: "pedidos",
                column: "mesa_id",
                filter: "status NOT IN (6, 7)");

            migrationBuilder.CreateIndex(
                name: "ix_pedidos_taxa_removida_por_id",
                table: "pedidos",
                column: "taxa_removida_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_perfil_permissoes_perfil_acesso_id_chave",
                table: "perfil_permissoes",
                columns: new[] { "perfil_acesso_id", "chave" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_perfis_acesso_nome",
                table: "perfis_acesso",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_planos_crediario_nome",
                table: "planos_crediario",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_produto_codigos_produto_id",
                table: "produto_codigos",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_codigos_trgm",
                table: "produto_codigos",
                column: "codigo")
                .Annotation("Npgsql:IndexMethod", "gin")
                .Annotation("Npgsql:IndexOperators", new[] { "gin_trgm_ops" });

            migrationBuilder.CreateIndex(
                name: "ux_produto_codigos_fornecedor",
                table: "produto_codigos",
                columns: new[] { "fornecedor_id", "codigo" },
                unique: true,
                filter: "tipo = 6");

            migrationBuilder.CreateIndex(
                name: "ux_produto_codigos_venda",
                table: "produto_codigos",
                column: "codigo",
                unique: true,
                filter: "tipo IN (1, 2, 3) AND ativo");

            migrationBuilder.CreateIndex(
                name: "ix_produto_componentes_componente_id",
                table: "produto_componentes",
                column: "componente_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_componentes_produto_id_componente_id",
                table: "produto_componentes",
                columns: new[] { "produto_id", "componente_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_produto_grupos_categoria_id_grupo_complemento_id",
                table: "produto_grupos",
                columns: new[] { "categoria_id", "grupo_complemento_id" },
                unique: true,
                filter: "categoria_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_produto_grupos_grupo_complemento_id",
                table: "produto_grupos",
                column: "grupo_complemento_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_grupos_produto_id_grupo_complemento_id",
                table: "produto_grupos",
                columns: new[] { "produto_id", "grupo_complemento_id" },
                unique: true,
                filter: "produto_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_produto_medicamentos_referencia_id",
                table: "produto_medicamentos",
                column: "referencia_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_relacionados_produto_id_relacionado_id_tipo",
                table: "produto_relacionados",
                columns: new[] { "produto_id", "relacionado_id", "tipo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_produto_relacionados_relacionado_id",
                table: "produto_relacionados",
                column: "relacionado_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_series_documento_item_id",
                table: "produto_series",
                column: "documento_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_series_nota_entrada_item_id",
                table: "produto_series",
                column: "nota_entrada_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_produto_series_produto_id_numero",
                table: "produto_series",
                columns: new[] { "produto_id", "numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_produto_series_venda_item_id",
                table: "produto_series",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_colecao_id",
                table: "produtos",
                column: "colecao_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_curso_id",
                table: "produtos",
                column: "curso_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_eixo_coluna_id",
                table: "produtos",
                column: "eixo_coluna_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_eixo_linha_id",
                table: "produtos",
                column: "eixo_linha_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_estacao_id",
                table: "produtos",
                column: "estacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_familia_id",
                table: "produtos",
                column: "familia_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_fornecedor_id",
                table: "produtos",
                column: "fornecedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_marca_id",
                table: "produtos",
                column: "marca_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_nome_ordem",
                table: "produtos",
                column: "nome");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_pai_id",
                table: "produtos",
                column: "pai_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_valor_coluna_id",
                table: "produtos",
                column: "valor_coluna_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_valor_linha_id",
                table: "produtos",
                column: "valor_linha_id");

            migrationBuilder.CreateIndex(
                name: "ix_produtos_vasilhame_id",
                table: "produtos",
                column: "vasilhame_id");

            migrationBuilder.CreateIndex(
                name: "ux_produtos_variacao",
                table: "produtos",
                columns: new[] { "pai_id", "valor_linha_id", "valor_coluna_id" },
                unique: true,
                filter: "pai_id IS NOT NULL")
                .Annotation("Npgsql:NullsDistinct", false);

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_categoria_id",
                table: "promocao_alvos",
                column: "categoria_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_colecao_id",
                table: "promocao_alvos",
                column: "colecao_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_familia_id",
                table: "promocao_alvos",
                column: "familia_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_marca_id",
                table: "promocao_alvos",
                column: "marca_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_produto_id",
                table: "promocao_alvos",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocao_alvos_promocao_id",
                table: "promocao_alvos",
                column: "promocao_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocoes_ativa_inicio_fim",
                table: "promocoes",
                columns: new[] { "ativa", "inicio", "fim" });

            migrationBuilder.CreateIndex(
                name: "ix_promocoes_tabela_preco_id",
                table: "promocoes",
                column: "tabela_preco_id");

            migrationBuilder.CreateIndex(
                name: "ix_promocoes_usuario_id",
                table: "promocoes",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_recebimentos_criado_em",
                table: "recebimentos",
                column: "criado_em");

            migrationBuilder.CreateIndex(
                name: "ix_recebimentos_recibo_id",
                table: "recebimentos",
                column: "recibo_id");

            migrationBuilder.CreateIndex(
                name: "ix_recebiveis_cartao_chave_arquivo",
                table: "recebiveis_cartao",
                column: "chave_arquivo",
                unique: true,
                filter: "chave_arquivo IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_recebiveis_cartao_movimento_financeiro_id",
                table: "recebiveis_cartao",
                column: "movimento_financeiro_id");

            migrationBuilder.CreateIndex(
                name: "ix_recebiveis_cartao_status_previsto",
                table: "recebiveis_cartao",
                columns: new[] { "status", "previsto" });

            migrationBuilder.CreateIndex(
                name: "ix_recebiveis_cartao_taxa_cartao_id",
                table: "recebiveis_cartao",
                column: "taxa_cartao_id");

            migrationBuilder.CreateIndex(
                name: "ix_recebiveis_cartao_venda_pagamento_id_parcela",
                table: "recebiveis_cartao",
                columns: new[] { "venda_pagamento_id", "parcela" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_receita_itens_insumo_id",
                table: "receita_itens",
                column: "insumo_id");

            migrationBuilder.CreateIndex(
                name: "ix_receita_itens_receita_id_insumo_id",
                table: "receita_itens",
                columns: new[] { "receita_id", "insumo_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_receitas_produto_id",
                table: "receitas",
                column: "produto_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_receitas_controladas_lote_id",
                table: "receitas_controladas",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_receitas_controladas_usuario_id",
                table: "receitas_controladas",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_receitas_controladas_venda_item_id",
                table: "receitas_controladas",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibo_formas_recibo_caixa_id",
                table: "recibo_formas",
                column: "recibo_caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_caixa_estorno_id",
                table: "recibos_caixa",
                column: "caixa_estorno_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_caixa_id",
                table: "recibos_caixa",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_chave",
                table: "recibos_caixa",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_cliente_id",
                table: "recibos_caixa",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_estornado_por_id",
                table: "recibos_caixa",
                column: "estornado_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_recibos_caixa_usuario_id",
                table: "recibos_caixa",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_recorrencias_centro_custo_id",
                table: "recorrencias",
                column: "centro_custo_id");

            migrationBuilder.CreateIndex(
                name: "ix_recorrencias_cliente_id",
                table: "recorrencias",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_recorrencias_fornecedor_id",
                table: "recorrencias",
                column: "fornecedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_recorrencias_plano_conta_id",
                table: "recorrencias",
                column: "plano_conta_id");

            migrationBuilder.CreateIndex(
                name: "ix_recorrencias_usuario_id",
                table: "recorrencias",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_registros_validade_validade",
                table: "registros_validade",
                column: "validade",
                filter: "resolvido_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_ativas",
                table: "reservas_estoque",
                column: "produto_id",
                filter: "status = 1");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_estoque_documento_item_id",
                table: "reservas_estoque",
                column: "documento_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_estoque_expira_em",
                table: "reservas_estoque",
                column: "expira_em",
                filter: "status = 1");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_estoque_ordem_servico_item_id",
                table: "reservas_estoque",
                column: "ordem_servico_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_estoque_venda_item_id",
                table: "reservas_estoque",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_reservas_mesa_inicio",
                table: "reservas_mesa",
                column: "inicio");

            migrationBuilder.CreateIndex(
                name: "ix_resumo_venda_dia_produto_id_data",
                table: "resumo_venda_dia",
                columns: new[] { "produto_id", "data" });

            migrationBuilder.CreateIndex(
                name: "ix_rodizio_itens_categoria_id",
                table: "rodizio_itens",
                column: "categoria_id");

            migrationBuilder.CreateIndex(
                name: "ix_rodizio_itens_produto_id",
                table: "rodizio_itens",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_ruptura_periodos_produto_id_inicio",
                table: "ruptura_periodos",
                columns: new[] { "produto_id", "inicio" });

            migrationBuilder.CreateIndex(
                name: "ux_ruptura_aberta",
                table: "ruptura_periodos",
                column: "produto_id",
                unique: true,
                filter: "fim IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_servicos_colaborador_colaborador_id_produto_id",
                table: "servicos_colaborador",
                columns: new[] { "colaborador_id", "produto_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_servicos_colaborador_produto_id",
                table: "servicos_colaborador",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_sessoes_mobile_token_hash",
                table: "sessoes_mobile",
                column: "token_hash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sessoes_mobile_usuario_id",
                table: "sessoes_mobile",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_liberacao_status_expira_em",
                table: "solicitacoes_liberacao",
                columns: new[] { "status", "expira_em" });

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_mesa_chave",
                table: "solicitacoes_mesa",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_mesa_mesa_id",
                table: "solicitacoes_mesa",
                column: "mesa_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_mesa_pedido_id",
                table: "solicitacoes_mesa",
                column: "pedido_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_mesa_respondida_por_id",
                table: "solicitacoes_mesa",
                column: "respondida_por_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitacoes_mesa_status",
                table: "solicitacoes_mesa",
                column: "status");

            migrationBuilder.CreateIndex(
                name: "ix_tabela_preco_itens_produto_id",
                table: "tabela_preco_itens",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_tabela_preco_itens_tabela_preco_id_produto_id",
                table: "tabela_preco_itens",
                columns: new[] { "tabela_preco_id", "produto_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_tabelas_preco_ambiente_id",
                table: "tabelas_preco",
                column: "ambiente_id");

            migrationBuilder.CreateIndex(
                name: "ix_tabelas_preco_nome",
                table: "tabelas_preco",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_tarefas_loja_tipo",
                table: "tarefas_loja",
                column: "tipo",
                filter: "concluida_em IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_taxas_cartao_conta_financeira_id",
                table: "taxas_cartao",
                column: "conta_financeira_id");

            migrationBuilder.CreateIndex(
                name: "ix_terminais_caixa_id",
                table: "terminais",
                column: "caixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_terminais_nome",
                table: "terminais",
                column: "nome",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_terminais_usuario_id",
                table: "terminais",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_tickets_preparo_estacao_id",
                table: "tickets_preparo",
                column: "estacao_id");

            migrationBuilder.CreateIndex(
                name: "ix_tickets_preparo_pedido_id",
                table: "tickets_preparo",
                column: "pedido_id");

            migrationBuilder.CreateIndex(
                name: "ix_tickets_preparo_status_terminal",
                table: "tickets_preparo",
                columns: new[] { "status", "terminal" });

            migrationBuilder.CreateIndex(
                name: "ix_tickets_preparo_usuario_id",
                table: "tickets_preparo",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_tickets_troca_codigo",
                table: "tickets_troca",
                column: "codigo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_tickets_troca_venda_item_id",
                table: "tickets_troca",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_titulos_cliente_id_status_vencimento",
                table: "titulos",
                columns: new[] { "cliente_id", "status", "vencimento" });

            migrationBuilder.CreateIndex(
                name: "ix_titulos_contrato_id",
                table: "titulos",
                column: "contrato_id");

            migrationBuilder.CreateIndex(
                name: "ix_titulos_recorrencia_id_competencia",
                table: "titulos",
                columns: new[] { "recorrencia_id", "competencia" },
                unique: true,
                filter: "recorrencia_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_titulos_renegociado_para_id",
                table: "titulos",
                column: "renegociado_para_id");

            migrationBuilder.CreateIndex(
                name: "ix_transformacao_itens_destino_id",
                table: "transformacao_itens",
                column: "destino_id");

            migrationBuilder.CreateIndex(
                name: "ix_transformacoes_modelo_id",
                table: "transformacoes",
                column: "modelo_id");

            migrationBuilder.CreateIndex(
                name: "ix_transformacoes_origem_id",
                table: "transformacoes",
                column: "origem_id");

            migrationBuilder.CreateIndex(
                name: "ix_turnos_frentista_frentista_id",
                table: "turnos_frentista",
                column: "frentista_id",
                unique: true,
                filter: "fim IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_turnos_garcom_usuario_id",
                table: "turnos_garcom",
                column: "usuario_id",
                unique: true,
                filter: "fim IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_usuario_permissoes_usuario_id_chave",
                table: "usuario_permissoes",
                columns: new[] { "usuario_id", "chave" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_usuarios_perfil_acesso_id",
                table: "usuarios",
                column: "perfil_acesso_id");

            migrationBuilder.CreateIndex(
                name: "ix_vasilhame_movimentos_cliente_id",
                table: "vasilhame_movimentos",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_vasilhame_movimentos_produto_id",
                table: "vasilhame_movimentos",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_vasilhame_movimentos_usuario_id",
                table: "vasilhame_movimentos",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_vasilhame_movimentos_venda_id",
                table: "vasilhame_movimentos",
                column: "venda_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_complementos_opcao_id",
                table: "venda_item_complementos",
                column: "opcao_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_complementos_produto_id",
                table: "venda_item_complementos",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_complementos_venda_item_id",
                table: "venda_item_complementos",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_componentes_produto_id",
                table: "venda_item_componentes",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_componentes_venda_item_id",
                table: "venda_item_componentes",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_lotes_lote_id",
                table: "venda_item_lotes",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_lotes_produto_id",
                table: "venda_item_lotes",
                column: "produto_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_item_lotes_venda_item_id",
                table: "venda_item_lotes",
                column: "venda_item_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_codigo_id",
                table: "venda_itens",
                column: "codigo_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_documento_item_id",
                table: "venda_itens",
                column: "documento_item_id",
                filter: "documento_item_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_etiqueta_rebaixa_id",
                table: "venda_itens",
                column: "etiqueta_rebaixa_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_pedido_item_id",
                table: "venda_itens",
                column: "pedido_item_id",
                filter: "pedido_item_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_promocao_id",
                table: "venda_itens",
                column: "promocao_id",
                filter: "promocao_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_venda_itens_vendedor_id",
                table: "venda_itens",
                column: "vendedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_pagamentos_adiantamento_id",
                table: "venda_pagamentos",
                column: "adiantamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_pagamentos_contrato_id",
                table: "venda_pagamentos",
                column: "contrato_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_pagamentos_pedido_pagamento_id",
                table: "venda_pagamentos",
                column: "pedido_pagamento_id");

            migrationBuilder.CreateIndex(
                name: "ix_venda_pedidos_pedido_id",
                table: "venda_pedidos",
                column: "pedido_id");

            migrationBuilder.CreateIndex(
                name: "ix_vendas_chave",
                table: "vendas",
                column: "chave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_vendas_tabela_preco_id",
                table: "vendas",
                column: "tabela_preco_id");

            migrationBuilder.CreateIndex(
                name: "ix_vendas_vendedor_id",
                table: "vendas",
                column: "vendedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_viagem_paradas_chave_baixa",
                table: "viagem_paradas",
                column: "chave_baixa",
                unique: true,
                filter: "chave_baixa IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_viagem_paradas_entrega_id",
                table: "viagem_paradas",
                column: "entrega_id",
                unique: true,
                filter: "resultado = 0 AND entrega_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_viagem_paradas_pedido_id",
                table: "viagem_paradas",
                column: "pedido_id",
                unique: true,
                filter: "resultado = 0 AND pedido_id IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "ix_viagens_entregador_id_status",
                table: "viagens",
                columns: new[] { "entregador_id", "status" });

            migrationBuilder.CreateIndex(
                name: "ix_vinculos_fornecedor_fornecedor_id_codigo_fornecedor",
                table: "vinculos_fornecedor",
                columns: new[] { "fornecedor_id", "codigo_fornecedor" },
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "fk_usuarios_perfis_acesso_perfil_acesso_id",
                table: "usuarios",
                column: "perfil_acesso_id",
                principalTable: "perfis_acesso",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_autorizacoes_supervisor_solicitacoes_liberacao_liberacao_id",
                table: "autorizacoes_supervisor",
                column: "liberacao_id",
                principalTable: "solicitacoes_liberacao",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_clientes_tabelas_preco_tabela_preco_id",
                table: "clientes",
                column: "tabela_preco_id",
                principalTable: "tabelas_preco",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_caixas_usuarios_conferido_por_id",
                table: "caixas",
                column: "conferido_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_caixas_usuarios_usuario_atual_id",
                table: "caixas",
                column: "usuario_atual_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_vendas_colaboradores_vendedor_id",
                table: "vendas",
                column: "vendedor_id",
                principalTable: "colaboradores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_vendas_tabelas_preco_tabela_preco_id",
                table: "vendas",
                column: "tabela_preco_id",
                principalTable: "tabelas_preco",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedidos_areas_entrega_area_entrega_id",
                table: "pedidos",
                column: "area_entrega_id",
                principalTable: "areas_entrega",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedidos_colaboradores_entregador_id",
                table: "pedidos",
                column: "entregador_id",
                principalTable: "colaboradores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedidos_mesas_mesa_id",
                table: "pedidos",
                column: "mesa_id",
                principalTable: "mesas",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedidos_usuarios_garcom_id",
                table: "pedidos",
                column: "garcom_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedidos_usuarios_taxa_removida_por_id",
                table: "pedidos",
                column: "taxa_removida_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_recebimentos_recibos_caixa_recibo_id",
                table: "recebimentos",
                column: "recibo_id",
                principalTable: "recibos_caixa",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_devolucoes_vendas_venda_troca_id",
                table: "devolucoes",
                column: "venda_troca_id",
                principalTable: "vendas",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_lancamentos_caixa_usuarios_autorizado_por_id",
                table: "lancamentos_caixa",
                column: "autorizado_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_lancamentos_caixa_usuarios_recebido_por_id",
                table: "lancamentos_caixa",
                column: "recebido_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_lancamentos_caixa_viagens_viagem_id",
                table: "lancamentos_caixa",
                column: "viagem_id",
                principalTable: "viagens",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_titulos_contratos_crediario_contrato_id",
                table: "titulos",
                column: "contrato_id",
                principalTable: "contratos_crediario",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_titulos_contratos_crediario_renegociado_para_id",
                table: "titulos",
                column: "renegociado_para_id",
                principalTable: "contratos_crediario",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_titulos_recorrencias_recorrencia_id",
                table: "titulos",
                column: "recorrencia_id",
                principalTable: "recorrencias",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_pagamentos_adiantamentos_adiantamento_id",
                table: "venda_pagamentos",
                column: "adiantamento_id",
                principalTable: "adiantamentos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_pagamentos_contratos_crediario_contrato_id",
                table: "venda_pagamentos",
                column: "contrato_id",
                principalTable: "contratos_crediario",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_pagamentos_pedido_pagamentos_pedido_pagamento_id",
                table: "venda_pagamentos",
                column: "pedido_pagamento_id",
                principalTable: "pedido_pagamentos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_baixas_titulo_caixas_caixa_id",
                table: "baixas_titulo",
                column: "caixa_id",
                principalTable: "caixas",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_baixas_titulo_recibos_caixa_recibo_id",
                table: "baixas_titulo",
                column: "recibo_id",
                principalTable: "recibos_caixa",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_categorias_cursos_curso_id",
                table: "categorias",
                column: "curso_id",
                principalTable: "cursos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_categorias_estacoes_preparo_estacao_id",
                table: "categorias",
                column: "estacao_id",
                principalTable: "estacoes_preparo",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_colecoes_colecao_id",
                table: "produtos",
                column: "colecao_id",
                principalTable: "colecoes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_cursos_curso_id",
                table: "produtos",
                column: "curso_id",
                principalTable: "cursos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_estacoes_preparo_estacao_id",
                table: "produtos",
                column: "estacao_id",
                principalTable: "estacoes_preparo",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_familias_produto_familia_id",
                table: "produtos",
                column: "familia_id",
                principalTable: "familias_produto",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_fornecedores_fornecedor_id",
                table: "produtos",
                column: "fornecedor_id",
                principalTable: "fornecedores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_grade_eixos_eixo_coluna_id",
                table: "produtos",
                column: "eixo_coluna_id",
                principalTable: "grade_eixos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_grade_eixos_eixo_linha_id",
                table: "produtos",
                column: "eixo_linha_id",
                principalTable: "grade_eixos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_grade_valores_valor_coluna_id",
                table: "produtos",
                column: "valor_coluna_id",
                principalTable: "grade_valores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_grade_valores_valor_linha_id",
                table: "produtos",
                column: "valor_linha_id",
                principalTable: "grade_valores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_marcas_marca_id",
                table: "produtos",
                column: "marca_id",
                principalTable: "marcas",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_produtos_pai_id",
                table: "produtos",
                column: "pai_id",
                principalTable: "produtos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_produtos_produtos_vasilhame_id",
                table: "produtos",
                column: "vasilhame_id",
                principalTable: "produtos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_historico_precos_usuarios_usuario_id",
                table: "historico_precos",
                column: "usuario_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_inventario_itens_usuarios_recontado_por_id",
                table: "inventario_itens",
                column: "recontado_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_devolucao_itens_lotes_lote_id",
                table: "devolucao_itens",
                column: "lote_id",
                principalTable: "lotes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_couverts_couvert_id",
                table: "pedido_itens",
                column: "couvert_id",
                principalTable: "couverts",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_cursos_curso_id",
                table: "pedido_itens",
                column: "curso_id",
                principalTable: "cursos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_estacoes_preparo_estacao_id",
                table: "pedido_itens",
                column: "estacao_id",
                principalTable: "estacoes_preparo",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_pedido_itens_pai_item_id",
                table: "pedido_itens",
                column: "pai_item_id",
                principalTable: "pedido_itens",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_produto_codigos_codigo_id",
                table: "pedido_itens",
                column: "codigo_id",
                principalTable: "produto_codigos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_promocoes_promocao_id",
                table: "pedido_itens",
                column: "promocao_id",
                principalTable: "promocoes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_pedido_itens_usuarios_cancelado_por_id",
                table: "pedido_itens",
                column: "cancelado_por_id",
                principalTable: "usuarios",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_itens_colaboradores_vendedor_id",
                table: "venda_itens",
                column: "vendedor_id",
                principalTable: "colaboradores",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_itens_etiquetas_rebaixa_etiqueta_rebaixa_id",
                table: "venda_itens",
                column: "etiqueta_rebaixa_id",
                principalTable: "etiquetas_rebaixa",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_itens_produto_codigos_codigo_id",
                table: "venda_itens",
                column: "codigo_id",
                principalTable: "produto_codigos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_venda_itens_promocoes_promocao_id",
                table: "venda_itens",
                column: "promocao_id",
                principalTable: "promocoes",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_agendamento_servicos_produtos_servico_id",
                table: "agendamento_servicos",
                column: "servico_id",
                principalTable: "produtos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_aplicacoes_veiculares_produtos_produto_id",
                table: "aplicacoes_veiculares",
                column: "produto_id",
                principalTable: "produtos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_categorias_produtos_embalagem_produto_id",
                table: "categorias",
                column: "embalagem_produto_id",
                principalTable: "produtos",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddCheckConstraint(
                name: "ck_vendas_servico",
                table: "vendas",
                sql: "valor_servico >= 0 AND taxa_entrega >= 0");

            migrationBuilder.AddCheckConstraint(
                name: "ck_devolucoes_origem",
                table: "devolucoes",
                sql: "venda_id IS NOT NULL OR (sem_cupom AND autorizado_por_id IS NOT NULL)");

            migrationBuilder.AddCheckConstraint(
                name: "ck_baixas_destino",
                table: "baixas_titulo",
                sql: "conta_financeira_id IS NOT NULL OR caixa_id IS NOT NULL");

            migrationBuilder.AddCheckConstraint(
                name: "ck_baixas_multa",
                table: "baixas_titulo",
                sql: "multa >= 0");

            migrationBuilder.AddCheckConstraint(
                name: "ck_produtos_casas",
                table: "produtos",
                sql: "casas_quantidade BETWEEN 0 AND 4");

            migrationBuilder.AddCheckConstraint(
                name: "ck_produtos_reservado",
                table: "produtos",
                sql: "estoque_reservado >= 0 AND estoque_indisponivel >= 0");

            migrationBuilder.AddCheckConstraint(
                name: "ck_produtos_tipo",
                table: "produtos",
                sql: "(tipo <> 2 OR politica_estoque = 3) AND ((composicao <> 0) = (tipo = 6)) AND (tipo <> 5 OR pai_id IS NULL)");

            migrationBuilder.AddCheckConstraint(
                name: "ck_pedido_itens_pago",
                table: "pedido_itens",
                sql: "quantidade_paga >= 0 AND quantidade_paga <= quantidade AND valor_pago >= 0");

            migrationBuilder.AddCheckConstraint(
                name: "ck_venda_itens_entregar",
                table: "venda_itens",
                sql: "saldo_entregar >= 0 AND saldo_entregar <= quantidade");

            migrationBuilder.Sql(Fase2Sql.Dados);
            migrationBuilder.Sql(Fase2Sql.Trava);
        }
    }
}
