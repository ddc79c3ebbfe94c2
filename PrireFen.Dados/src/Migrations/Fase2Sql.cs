/*
 * Holds the SQL text for the live schema migration as string constants that callers execute. Trava
 * installs a function and a statement-level trigger on a fixed list of tables, and the trigger
 * refuses inserts, updates and deletes while the session setting obveria.versao is below 2.
 * RemoverTrava finds those triggers and drops them together with the function. Dados begins with
 * set_config('obveria.versao', '2', true), which lasts only for the current transaction, so its
 * own writes to guarded tables such as vendas, produtos, pedidos and clientes pass the trigger
 * while other sessions keep their own value.
 */
namespace PrireFen.Dados.Migrations;
/// <summary>SQL usados pela migration ao vivo.</summary>
public static class Fase2Sql
{
    /// <summary>
    /// Runs before the backup and the migration, and again at the end, so it must stay rerunnable.
    /// Each trigger is dropped before it is recreated. The check runs once per statement, before
    /// any insert, update or delete on the listed tables. With a missing or empty obveria.versao
    /// it counts as 0 and raises WC001. A non-numeric value fails the ::int cast instead. RETURN
    /// NULL is fine because the trigger is statement-level.
    /// </summary>
    public const string Trava =
        @"-- 5.1 Trava de versão (Banco.InstalarTravaVersao): idempotente; roda ANTES do backup e da migração, e de novo no fim da migration.
CREATE OR REPLACE FUNCTION obveria_exigir_versao() RETURNS trigger LANGUAGE plpgsql AS $f$
BEGIN
  IF coalesce(nullif(current_setting('obveria.versao', true), ''), '0')::int < 2 THEN
    RAISE EXCEPTION 'Atualize o programa deste computador: o banco da loja já está na versão nova.' USING ERRCODE = 'WC001';
  END IF;
  RETURN NULL;
END $f$;
DO $d$
DECLARE t text;
BEGIN
  FOREACH t IN ARRAY ARRAY['caixas', 'produtos', 'vendas', 'movimentos_estoque', 'lancamentos_caixa', 'recebimentos', 'pedidos', 'pedido_itens', 'titulos', 'baixas_titulo', 'devolucoes',
    'clientes', 'depositos', 'saldos_deposito', 'transferencias_estoque', 'lotes', 'inventarios', 'inventario_itens', 'contas_financeiras', 'movimentos_financeiros',
    'vales_troca', 'tanques', 'bicos', 'abastecimentos', 'medicoes_tanque', 'lmc_fechamentos']
  LOOP
    EXECUTE format('DROP TRIGGER IF EXISTS tg_exigir_versao ON %I', t);
    EXECUTE format('CREATE TRIGGER tg_exigir_versao BEFORE INSERT OR UPDATE OR DELETE ON %I FOR EACH STATEMENT EXECUTE FUNCTION obveria_exigir_versao()', t);
  END LOOP;
END $d$;";

    /// <summary>
    /// Finds the tables through pg_trigger, pg_class and pg_namespace instead of Trava's fixed
    /// list, so any table in the current schema that carries a trigger named tg_exigir_versao loses
    /// it, while triggers in other schemas are left alone. The triggers are dropped before the
    /// function because DROP FUNCTION without CASCADE fails while a trigger still depends on it.
    /// With no such trigger the loop does nothing, and IF EXISTS on both drops lets the script run
    /// again without error.
    /// </summary>
    public const string RemoverTrava =
        @"DO $d$
DECLARE t text;
BEGIN
  FOR t IN SELECT c.relname FROM pg_trigger g JOIN pg_class c ON c.oid = g.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE g.tgname = 'tg_exigir_versao' AND n.nspname = current_schema()
  LOOP
    EXECUTE format('DROP TRIGGER IF EXISTS tg_exigir_versao ON %I', t);
  END LOOP;
END $d$;
DROP FUNCTION IF EXISTS obveria_exigir_versao();";

    /// <summary>
    /// A sale tied to a pedido, with subtotal 50 and items summing 45, gets taxa_entrega 5 and a
    /// venda_pedidos row with valor_itens 45; a sale with no items, or whose items sum to 50 or
    /// more, keeps its taxa_entrega. Products and pedido items with setor 1, 2 or 3 point to
    /// Cozinha, Bar or Padaria. Each distinct identificador of type-2 pedidos whose status is not 6
    /// or 7 becomes a mesa in Salão. Phones keep their last 15 digits, so '(11) 9876-5432' gives
    /// '1198765432', and no digits gives NULL. Existing configuracoes keys are kept, except
    /// schema.versao_minima_cliente.
    /// </summary>
    public const string Dados =
        @"-- 5.2 Dados (migrationBuilder.Sql, depois de todas as colunas/tabelas/índices do Up)
SELECT set_config('obveria.versao', '2', true);
ALTER TABLE vendas ALTER COLUMN chave DROP DEFAULT;
ALTER TABLE produtos SET (fillfactor = 85);

-- taxa de entrega exata de cada venda de pedido (é a diferença já impressa no cupom)
UPDATE vendas v SET taxa_entrega = v.subtotal - s.soma
  FROM (SELECT venda_id, sum(total) AS soma FROM venda_itens GROUP BY venda_id) s
 WHERE s.venda_id = v.id AND v.pedido_id IS NOT NULL AND v.subtotal > s.soma;
INSERT INTO venda_pedidos (venda_id, pedido_id, valor_itens, valor_servico)
SELECT id, pedido_id, subtotal - taxa_entrega, 0 FROM vendas WHERE pedido_id IS NOT NULL;

-- estações a partir dos 3 setores
INSERT INTO estacoes_preparo (nome, cor, setor_legado, usa_kds, imprime, vias, agrupar, ordem, ativa, imprime_cancelamento, criado_em) VALUES
 ('Cozinha', '#B45309', 1, true, false, 1, 0, 1, true, true, now()),
 ('Bar',     '#0369A1', 2, true, false, 1, 0, 2, true, true, now()),
 ('Padaria', '#A16207', 3, true, false, 1, 0, 3, true, true, now());
UPDATE produtos p SET estacao_id = e.id, destino_preparo = 1 FROM estacoes_preparo e WHERE e.setor_legado = p.setor AND p.setor <> 0;
UPDATE pedido_itens i SET estacao_id = e.id FROM estacoes_preparo e WHERE e.setor_legado = i.setor AND i.setor <> 0;
UPDATE pedido_itens SET preco_tabela = preco_unitario;
INSERT INTO cursos (nome, ordem, sempre_libera, ativo, criado_em) VALUES
 ('Bebidas', 0, true, true, now()), ('Entrada', 1, false, true, now()), ('Principal', 2, false, true, now()), ('Sobremesa', 3, false, true, now());

-- salão: ambiente padrão e mesas que já estão abertas
INSERT INTO ambientes (nome, ordem, ativo, criado_em) VALUES ('Salão', 1, true, now());
INSERT INTO mesas (ambiente_id, numero, lugares, forma, x, y, ativa, bloqueada, token_qr, criado_em)
SELECT a.id, p.identificador, 4, 1, 0, 0, true, false, replace(gen_random_uuid()::text, '-', ''), now()
  FROM (SELECT DISTINCT identificador FROM pedidos WHERE tipo = 2 AND status NOT IN (6, 7) AND identificador IS NOT NULL) p
 CROSS JOIN (SELECT id FROM ambientes WHERE nome = 'Salão') a;
UPDATE pedidos p SET mesa_id = m.id FROM mesas m WHERE p.tipo = 2 AND p.status NOT IN (6, 7) AND m.numero = p.identificador;

INSERT INTO os_situacoes (nome, cor, ordem, inicial, reserva_pecas, bloqueia_edicao, pronta, entregue, cancelada, ativa, criado_em) VALUES
 ('Recebida', '#64748B', 1, true, false, false, false, false, false, true, now()),
 ('Em diagnóstico', '#0369A1', 2, false, false, false, false, false, false, true, now()),
 ('Aguardando aprovação', '#B45309', 3, false, false, false, false, false, false, true, now()),
 ('Aguardando peça', '#A16207', 4, false, true, false, false, false, false, true, now()),
 ('Em execução', '#7C3AED', 5, false, true, false, false, false, false, true, now()),
 ('Pronta', '#15803D', 6, false, true, false, true, false, false, true, now()),
 ('Entregue', '#166534', 7, false, false, true, false, true, false, true, now()),
 ('Cancelada', '#B91C1C', 8, false, false, true, false, false, true, true, now());
INSERT INTO perfis_acesso (nome, base, sistema, desconto_item_max, desconto_venda_max, sangria_max, devolucao_max, criado_em)
SELECT n, b, true, 0, 0, 0, 0, now() FROM (VALUES ('Dono', 1), ('Gerente', 2), ('Caixa', 3), ('Vendedor', 3), ('Garçom', 3), ('Cozinha', 3),
 ('Estoque', 2), ('Financeiro', 2), ('Entregador', 3), ('Profissional', 3)) AS x(n, b);

UPDATE clientes SET telefone_digitos = nullif(right(regexp_replace(coalesce(telefone, ''), '[^0-9]', '', 'g'), 15), '');
UPDATE titulos SET vencimento_original = vencimento;

-- quem atualiza continua como está: menu completo e estoque bloqueando (instalação nova não tem usuário ainda)
INSERT INTO configuracoes (chave, valor)
SELECT k, v FROM (VALUES ('ui.modo', 'completo'), ('estoque.permitir_negativo', 'nao')) AS x(k, v)
 WHERE EXISTS (SELECT 1 FROM usuarios) ON CONFLICT (chave) DO NOTHING;
INSERT INTO configuracoes (chave, valor) VALUES ('schema.versao_minima_cliente', '0.8.0') ON CONFLICT (chave) DO UPDATE SET valor = EXCLUDED.valor;";
}
