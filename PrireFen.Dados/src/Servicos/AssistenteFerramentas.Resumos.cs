/*
 * Builds read-only summaries for the assistant: the financial position, lots close to expiry, open
 * orders, and a day of fuel dispensing with tank levels. Each method queries through
 * ConsultasMetricas or the DbContext with AsNoTracking and shapes the result into anonymous
 * objects with snake_case member names. Money is rounded with R2 and quantities with Q3. Longer
 * lists go through Cortar with the caller's n and a shared cortou flag that feeds lista_truncada.
 * Flags and notes are left null rather than false or empty, so they appear only when there is
 * something to report.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// A caixa de ferramentas do Assistente: cada ferramenta é uma consulta somente leitura que devolve um resumo
/// pronto para ser serializado e entregue ao modelo.
/// </summary>
public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Situação financeira: títulos a pagar e a receber em aberto, o que vence no período, o realizado no período,
    /// o movimento e os saldos das contas e o fiado dos clientes no PDV.
    /// </summary>
    public static object SituacaoConta(ContextoFerramenta ctx, ConsultasMetricas consultas, AppDbContext db, int excluirComandaId, int n)
    {
        // The window is the 30 days ending today. For example, if today is day 40 of the year, de
        // is day 10. The queries below take the day after today as their end bound so that today's
        // movements can fall inside the window.
        var de = consultas.Hoje.AddDays(-30);
        var ate = consultas.Hoje;
        // Only the Count of these totals is used, as part of the condition for the empty-module
        // note.
        var totais = consultas.BreakdownCaixa(de, consultas.Hoje.AddDays(1)).Totais;
        // When a title has no due date, its issue date is used instead. A missing supplier or
        // client is shown as a placeholder name rather than null.
        var pagar = consultas.ContasPagarAbertas().Select(c => new { numero = c.Numero, fornecedor = c.Fornecedor?.Nome ?? "(sem fornecedor)", vencimento = Iso(c.DataVencimento ?? c.DataEmissao), valor = DinheiroDiario.N3(c.Valor), pago = Q3(c.ValorQuitado), saldo = DinheiroDiario.N3(c.ValorSaldo), situacao = c.Status.ToString() })
            .ToList();
        var receber = consultas.ContasReceberAbertas().Select(c => new { numero = c.Numero, cliente = c.Cliente?.Nome ?? "(sem cliente)", vencimento = Iso(c.DataVencimento ?? c.DataEmissao), valor = DinheiroDiario.N3(c.Valor), saldo = DinheiroDiario.N3(c.ValorSaldo), recebido = Q3(c.ValorRecebido), situacao = c.Status.ToString() })
            .ToList();
        var hoje = consultas.Hoje;
        // The note appears only when BreakdownCaixa returned no totals and no financial account
        // exists.
        var aviso = totais.Count == 0 && consultas.Contas.Count == 0 ? "Nenhum título em aberto nem conta financeira cadastrada (o módulo Financeiro pode não estar em uso)." : null;
        var periodoTot = consultas.RelatorioRecebimentoPeriodo(de, consultas.Hoje.AddDays(1));
        var baixas = consultas.RecebimentosPorTipoNoPeriodo(de, consultas.Hoje.AddDays(1));
        var creditos = consultas.RecebimentosRealizados(de, consultas.Hoje.AddDays(1));
        var debitos = consultas.PagamentosRealizados(de, consultas.Hoje.AddDays(1));
        var contas = consultas.Contas;
        var fiado = consultas.FiadoComandasPendentes(excluirComandaId);
        var listaPagar = consultas.ListaDiaria(TipoTitulo.Pagar);
        var listaReceber = consultas.ListaDiaria(TipoTitulo.Receber);
        // The single flag is passed by reference to both Cortar calls, so a cut in either list
        // marks the whole answer as truncated.
        bool cortou = false;
        var contasPagar = Cortar(pagar, n, ref cortou);
        var contasReceber = Cortar(receber, n, ref cortou);
        // Em aberto de cada tipo, com a parte vencida antes de hoje.
        var totaisAbertos = db.Titulos.AsNoTracking()
            .Where(t => (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial) && t.Valor > t.ValorPago)
            .GroupBy(t => new { t.Tipo, Vencido = t.Vencimento < hoje })
            .Select(g => new TotalTitulos(g.Key.Tipo, g.Key.Vencido, g.Count(), g.Sum(t => t.Valor - t.ValorPago)))
            .ToList();
        // Both a_pagar and a_receber come from the one grouped query above, split by type in
        // TotaisDoTipo, so the database is queried once for both.
        object ResumoAbertos(TipoTitulo tipo) => TotaisDoTipo(totaisAbertos, tipo);
        // Each FirstOrDefault lookup falls back to 0 when there is no row for that type, so a type
        // with no movement shows zeros instead of disappearing. In movimento_contas_no_periodo,
        // saldo is entries minus exits: 1500 in and 900 out give 600. lista_truncada is true when
        // Cortar cut a list or when either daily list reached MaxLimite; otherwise it is null.
        return new
        {
            hoje = Iso(hoje),
            periodo = new { de = Iso(de), ate = Iso(ate) },
            aviso,
            a_pagar = ResumoAbertos(TipoTitulo.Pagar),
            a_receber = ResumoAbertos(TipoTitulo.Receber),
            vencendo_no_periodo = new
            {
                a_pagar = R2(periodoTot.FirstOrDefault(x => x.Key == TipoTitulo.Pagar)?.Saldo ?? 0m),
                titulos_a_pagar = periodoTot.FirstOrDefault(x => x.Key == TipoTitulo.Pagar)?.Qtd ?? 0,
                a_receber = R2(periodoTot.FirstOrDefault(x => x.Key == TipoTitulo.Receber)?.Saldo ?? 0m),
                titulos_a_receber = periodoTot.FirstOrDefault(x => x.Key == TipoTitulo.Receber)?.Qtd ?? 0
            },
            contas_a_pagar_ate_o_fim_do_periodo = contasPagar,
            contas_a_receber_ate_o_fim_do_periodo = contasReceber,
            realizado_no_periodo = new
            {
                pago = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Pagar)?.Valor ?? 0m),
                pagamentos = baixas.FirstOrDefault(b => b.Key == TipoTitulo.Pagar)?.Qtd ?? 0,
                recebido = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Receber)?.Valor ?? 0m),
                recebimentos = baixas.FirstOrDefault(b => b.Key == TipoTitulo.Receber)?.Qtd ?? 0,
                juros_pagos = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Pagar)?.Juros ?? 0m),
                juros_recebidos = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Receber)?.Juros ?? 0m),
                descontos_obtidos = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Pagar)?.Desconto ?? 0m),
                descontos_concedidos = R2(baixas.FirstOrDefault(b => b.Key == TipoTitulo.Receber)?.Desconto ?? 0m)
            },
            movimento_contas_no_periodo = new { entradas = R2(creditos), saidas = R2(debitos), saldo = R2(creditos - debitos) },
            saldos_das_contas = contas.Select(c => new { conta = c.Conta.Nome, tipo = c.Conta.Tipo.ToString(), saldo_atual = R2(c.Saldo) }),
            fiado_clientes_pdv = new { em_aberto = R2(fiado.Total), clientes_devendo = fiado.Qtd },
            lista_truncada = cortou || listaPagar.Count >= MaxLimite || listaReceber.Count >= MaxLimite ? true : (bool?)null,
            observacao = totais.Count == 0 && contas.Count == 0 ? "Nenhum título em aberto nem conta financeira cadastrada (o módulo Financeiro pode não estar em uso)." : null
        };
    }

    /// <summary>
    /// Lotes com saldo que vencem até o fim da janela, inclusive os já vencidos. O valor a custo só sai para
    /// quem pode ver custos.
    /// </summary>
    public static object LotesProximosVencer(ContextoFerramenta ctx, ConsultasMetricas consultas, int dias, int n)
    {
        // The window has no lower bound, so lots already past their date are included. With dias
        // set to 7, every lot whose Validade is on or before today plus 7 is selected.
        var hoje = consultas.Hoje;
        var limiteData = hoje.AddDays(dias);
        // Lots without a Validade and lots whose quantity is not above the rounded zero are
        // excluded.
        var q = consultas.Materiais.Lotes.Where(l => l.Ativo && l.Quantidade > DinheiroDiario.Quantidade.Arredondar(0m) && l.Validade != null && l.Validade.Value <= limiteData);
        // total counts every matching lot before Take(MaxLimite) runs, so it can be larger than
        // the loaded list.
        int total = q.Count();
        // Only the first MaxLimite rows, ordered by date and then by product, are read.
        // AsEnumerable moves the projection into memory.
        var lista = q.OrderBy(l => l.Validade).ThenBy(l => l.Material!.Descricao)
            .Take(MaxLimite).AsEnumerable()
            .Select(l => new { Produto = l.Material!.Descricao, l.Validade, Quantidade = Q3(l.Quantidade), Unidade = l.Material!.Unidade?.Sigla ?? "UN", l.Numero, l.Preco, l.Custo }).ToList();
        // This count runs against the full query, not the loaded page. It uses a strict less-than,
        // so a lot that expires today is not counted as expired.
        int vencidos = q.Count(l => l.Validade < hoje);
        // The cost sum covers only the loaded rows, using the already rounded quantity. It is null
        // for users who cannot see costs.
        decimal? valorCusto = ctx.PodeVerCustos ? R2(lista.Sum(l => l.Quantidade * l.Custo)) : null;
        // dias_restantes is the DayNumber difference, so it is negative for expired lots. A lot
        // that expired two days ago gives -2, and a lot expiring today gives 0 with the label
        // "vence hoje".
        var itens = lista.Select(l => new
        {
            produto = l.Produto,
            lote = l.Numero,
            validade = Iso(l.Validade!.Value),
            dias_restantes = l.Validade!.Value.DayNumber - hoje.DayNumber,
            situacao = l.Validade!.Value < hoje ? "vencido" : l.Validade.Value == hoje ? "vence hoje" : "a vencer",
            quantidade = Q3(l.Quantidade),
            unidade = l.Unidade,
            valor_venda = R2(l.Quantidade * l.Preco),
            valor_custo = ctx.PodeVerCustos ? R2(l.Quantidade * l.Custo) : (decimal?)null
        }).ToList();
        // The flag starts true when the database had more lots than were loaded, and Cortar can
        // also set it.
        bool cortou = total > lista.Count;
        var itensCortados = Cortar(itens, n, ref cortou);
        return new
        {
            hoje = Iso(hoje),
            janela_ate = Iso(limiteData),
            lotes = total,
            lotes_vencidos = vencidos,
            valor_total_a_custo = valorCusto.HasValue ? R2(valorCusto.Value) : (decimal?)null,
            itens = itensCortados,
            lista_truncada = cortou ? true : (bool?)null,
            observacao = total == 0 ? "Nenhum lote com saldo vencendo nessa janela (ou o controle de lotes não está em uso)." : null
        };
    }

    /// <summary>
    /// Pedidos, comandas e mesas em aberto agora, agrupados por situação e por tipo.
    /// </summary>
    public static object PedidosAbertos(ContextoFerramenta ctx, AppDbContext db, int n)
    {
        // CriadoEm is read as UTC through SpecifyKind. The age is clamped at 0, and the int cast
        // truncates, so 90.8 minutes becomes 90.
        var agora = DateTime.UtcNow;
        int MinutosAbertos(Pedido p) => (int)Math.Max(0, (agora - DateTime.SpecifyKind(p.CriadoEm, DateTimeKind.Utc)).TotalMinutes);
        // Every order that is neither finalized nor cancelled is loaded with its items, newest
        // first, with no row limit.
        var abertos = db.Pedidos.AsNoTracking()
            .Include(p => p.Itens)
            .Where(p => p.Status != StatusPedido.Finalizado && p.Status != StatusPedido.Cancelado)
            .OrderByDescending(p => p.CriadoEm)
            .ToList();
        // itens counts the items that are not cancelled. itens_pendentes_preparo counts the items
        // that are EmPreparo or PedidoPronto.
        var lista = abertos.Select(p => new
        {
            tipo = TipoTexto.GetValueOrDefault(p.Tipo, p.Tipo.ToString()),
            identificador = p.Identificador,
            senha = p.Senha,
            situacao = StatusTexto.GetValueOrDefault(p.Status, p.Status.ToString()),
            aberto_ha_minutos = MinutosAbertos(p),
            itens = p.Itens.Count(i => i.Status != StatusItemPedido.Cancelado),
            itens_pendentes_preparo = p.Itens.Count(i => i.Status == StatusItemPedido.EmPreparo || i.Status == StatusItemPedido.PedidoPronto),
            total = R2(p.Total),
            origem = p.Origem
        }).ToList();
        // lista is a one-to-one projection of abertos, so the flag starts false and only Cortar
        // can set it.
        bool cortou = abertos.Count > lista.Count;
        var pedidos = Cortar(lista, n, ref cortou);
        // The counts, totals, groupings and oldest age use all open orders, not the cut list.
        // agora is formatted from local time, while the ages are computed from UtcNow.
        // mais_antigo_minutos is null when there are no open orders.
        return new
        {
            agora = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            pedidos_em_aberto = abertos.Count,
            valor_total = R2(abertos.Sum(p => p.Total)),
            por_situacao = abertos.GroupBy(p => p.Status).OrderBy(g => g.Key)
                .Select(g => new { situacao = StatusTexto.GetValueOrDefault(g.Key, g.Key.ToString()), pedidos = g.Count(), total = R2(g.Sum(p => p.Total)) }),
            por_tipo = abertos.GroupBy(p => p.Tipo).OrderBy(g => g.Key)
                .Select(g => new { tipo = TipoTexto.GetValueOrDefault(g.Key, g.Key.ToString()), pedidos = g.Count(), total = R2(g.Sum(p => p.Total)) }),
            mais_antigo_minutos = abertos.Count == 0 ? null : (int?)abertos.Max(MinutosAbertos),
            pedidos,
            lista_truncada = cortou ? true : (bool?)null,
            observacao = abertos.Count == 0 ? "Nenhum pedido, comanda ou mesa em aberto agora." : null
        };
    }

    /// <summary>
    /// Abastecimentos do dia por situação e por combustível, os pendentes de cobrança e o nível atual dos tanques.
    /// </summary>
    public static object AbastecimentoDia(ContextoFerramenta ctx, AppDbContext db, string data, int n)
    {
        // When LerData yields null, the method uses today's local date, derived from the current
        // UTC time.
        var dia = LerData(data) ?? DiaLocal(DateTime.UtcNow);
        // The day runs from local midnight to the next local midnight, taken to UTC, half-open, so a
        // dispensing at the next midnight belongs to the next day.
        var (ini, fim) = Utc(dia, dia);
        // Deleted records are skipped. The nozzle, tank and product chain is included so that fuel
        // and tank number can be read, and the results are ordered by tank, then nozzle, then
        // time.
        var todos = db.Abastecimentos.AsNoTracking().Include(a => a.Bico!.Tanque!.Produto)
            .Where(a => !a.Excluido && a.CriadoEm >= ini && a.CriadoEm < fim)
            .OrderBy(a => a.Bico!.Tanque!.Numero).ThenBy(a => a.Bico!.Numero).ThenBy(a => a.CriadoEm)
            .ToList();
        // Every active tank gets a last reading, whether or not it shows up in the day's
        // dispensing.
        var idsTanques = db.Tanques.AsNoTracking().Where(t => !t.Excluido && t.Ativo).Select(t => t.Id).ToList();
        // For each active tank, this takes the latest reading strictly before the day, breaking
        // ties on Data by the highest Id. Readings taken on the day itself are not used.
        var medicoesAntes = db.MedicoesTanque.AsNoTracking()
            .Where(m => idsTanques.Contains(m.TanqueId) && m.Data < dia)
            .GroupBy(m => m.TanqueId).Select(g => g.OrderByDescending(x => x.Data).ThenByDescending(x => x.Id).First()).ToList();
        // GroupBy leaves one reading per tank, so ToDictionary never meets a duplicate key.
        var medicoes = medicoesAntes.ToDictionary(m => m.TanqueId, m => new { m.TanqueId, Data = m.Data, m.Volume });
        var doDia = todos.Select(a => new { a.Status, a.Litros, a.Total, Combustivel = a.Bico!.Tanque!.Produto?.Nome ?? "?", Tanque = a.Bico!.Tanque!.Numero }).ToList();
        object ResumoStatus(StatusAbastecimento s)
        {
            // The day's records with the given status are counted and summed, whatever their
            // status is.
            var doStatus = doDia.Where(a => a.Status == s).ToList();
            return new { abastecimentos = doStatus.Count, litros = Q3(doStatus.Sum(a => a.Litros)), total = R2(doStatus.Sum(a => a.Total)) };
        }
        // Only finalized dispensing counts as sold. The per-fuel breakdown and the day's litres
        // and value use only this list.
        var vendidos = doDia.Where(a => a.Status == StatusAbastecimento.Finalizado).ToList();
        // preco_medio is the rounded total divided by the rounded litres, to three decimals, and
        // is 0 when the litres round to zero. For example, 250.00 over 40.000 L gives 6.250.
        var porCombustivel = vendidos.GroupBy(a => a.Combustivel).OrderBy(g => g.Key)
            .Select(g => new { combustivel = g.Key, abastecimentos = g.Count(), litros = Q3(g.Sum(x => x.Litros)), total = R2(g.Sum(x => x.Total)), preco_medio = R2(g.Sum(x => x.Litros)) == 0 ? 0 : decimal.Round(R2(g.Sum(x => x.Total)) / Q3(g.Sum(x => x.Litros)), 3) })
            .ToList();
        // Pending charges are counted across all days, not only the selected one. Grouping on a
        // constant aggregates them in one query, and FirstOrDefault returns null when none exist,
        // which the output turns into 0 and null.
        var pendentesGeral = db.Abastecimentos.AsNoTracking()
            .Where(a => !a.Excluido && a.Status == StatusAbastecimento.Pendente)
            .GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Total = g.Sum(x => x.Total), Mais = g.Min(x => x.CriadoEm) }).FirstOrDefault();
        // Each active tank is paired with its last volume from the dictionary, or null if it has
        // none. Volume, Percentual, Baixo, Estimado and Origem come from NivelTanque.
        var niveis = db.Tanques.AsNoTracking().Include(t => t.Produto)
            .Where(t => !t.Excluido && t.Ativo).OrderBy(t => t.Numero).ToList()
            .Select(t => new NivelTanque(t, medicoes.GetValueOrDefault(t.Id)?.Volume)).ToList();
        // ocupacao_pct is null when the capacity is not positive. ultima_medicao is null for a
        // tank with no earlier reading.
        var tq = niveis.Select(nivel => {
            var m = medicoes.GetValueOrDefault(nivel.Tanque.Id);
            return new
            {
                tanque = nivel.Tanque.Numero,
                combustivel = nivel.Tanque.Produto?.Nome ?? "?",
                capacidade_litros = Q3(nivel.Tanque.Capacidade),
                volume_estimado_litros = Q3(nivel.Volume),
                ocupacao_pct = nivel.Tanque.Capacidade > 0 ? nivel.Percentual : (decimal?)null,
                nivel_baixo = nivel.Baixo ? true : (bool?)null,
                estimado = nivel.Estimado,
                origem = nivel.Origem,
                ultima_medicao = m == null ? null : new { data = Iso(m.Data), volume_litros = Q3(m.Volume) }
            };
        }).ToList();
        // Volume and capacity are summed per fuel across all active tanks, not only the tanks that
        // dispensed on the day.
        var estoquePorCombustivel = niveis.GroupBy(nivel => nivel.Tanque.Produto?.Nome ?? "?").OrderBy(g => g.Key)
            .Select(g => new { combustivel = g.Key, tanques = g.Count(), volume_litros = Q3(g.Sum(x => x.Volume)), capacidade_litros = Q3(g.Sum(x => x.Tanque.Capacidade)) }).ToList();
        bool cortou = false;
        // The per-fuel lists receive at least 1 even when n is zero or negative, while the tank
        // list receives n as given. All three calls share the one flag.
        var porCombustivelCortado = Cortar(porCombustivel, Math.Max(n, 1), ref cortou);
        var tanquesCortados = Cortar(tq, n, ref cortou);
        var estoqueCortado = Cortar(estoquePorCombustivel, Math.Max(n, 1), ref cortou);
        // mais_antigo is the local date of the earliest pending CriadoEm. The note appears only
        // when the day had no dispensing and there is no active tank.
        return new
        {
            data = Iso(dia),
            abastecimentos_no_dia = doDia.Count,
            litros_no_dia = Q3(vendidos.Sum(a => a.Litros)),
            valor_no_dia = R2(vendidos.Sum(a => a.Total)),
            por_combustivel = porCombustivelCortado,
            vendidos = ResumoStatus(StatusAbastecimento.Finalizado),
            pendentes_de_cobranca_no_dia = ResumoStatus(StatusAbastecimento.Pendente),
            afericoes = ResumoStatus(StatusAbastecimento.Afericao),
            cancelados = ResumoStatus(StatusAbastecimento.Cancelado),
            pendentes_de_cobranca_total = new
            {
                abastecimentos = pendentesGeral?.Qtd ?? 0,
                total = R2(pendentesGeral?.Total ?? 0m),
                mais_antigo = pendentesGeral == null ? null : DiaLocal(pendentesGeral.Mais).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            },
            tanques = tanquesCortados,
            estoque_por_combustivel = estoqueCortado,
            lista_truncada = cortou ? true : (bool?)null,
            observacao = doDia.Count == 0 && niveis.Count == 0 ? "Sem tanques cadastrados nem abastecimentos (o módulo Posto pode não estar em uso)." : null
        };
    }
}
