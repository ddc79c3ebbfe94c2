using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O motor único de estoque. Toda alteração de saldo do sistema passa por aqui:
/// mesmo cálculo, mesmo histórico, mesmas travas.
/// </summary>
internal static class MotorEstoque
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static string Q(decimal v) => v.ToString("0.###", PtBr);
    /// <summary>Chave de <see cref="Configuracao"/> que deixa o estoque negativo.
    /// Vale para os produtos cuja <see cref="PoliticaEstoque"/> não decide por si.</summary>
    internal const string ChavePermitirNegativo = "estoque.permitir_negativo";

    /// <summary>Trava, em ordem estável, os produtos que serão tocados e devolve os
    /// rows frescos, não os que vieram da sessão.</summary>
    internal static Dictionary<int, Produto> Travar(AppDbContext db, IEnumerable<int> ids)
    {
        // Ids are de-duplicated and sorted so concurrent operations lock the same products in the
        // same order, which keeps two transactions from each waiting on a row the other holds. An
        // empty list returns without querying.
        var a = ids.Distinct().OrderBy(i => i).ToArray();
        if (a.Length == 0) return new();
        // FOR NO KEY UPDATE blocks other writers of these rows but still lets foreign-key inserts,
        // such as new movements, reference them.
        return OrdemTravas.Frescos(db, db.Produtos.FromSqlInterpolated(
                $"SELECT * FROM produtos WHERE id = ANY({a}) ORDER BY id FOR NO KEY UPDATE"))
            .ToDictionary(p => p.Id);
    }

    internal static bool Controla(Produto p) => p.ControlaEstoque;

    /// <summary>O produto pode ficar negativo? Quem não escolheu segue a loja.</summary>
    internal static bool AceitaNegativo(AppDbContext db, Produto p) => p.PoliticaEstoque switch
    {
        PoliticaEstoque.Travado => false,
        PoliticaEstoque.Livre or PoliticaEstoque.NaoControlar => true,
        _ => LojaPermiteNegativo(db)
    };

    private static bool LojaPermiteNegativo(AppDbContext db)
    {
        var v = db.Configuracoes.AsNoTracking()
            .Where(c => c.Chave == ChavePermitirNegativo)
            .Select(c => c.Valor).FirstOrDefault();
        // The key is off when absent. Only "sim", "true" or "1" turn it on, after trimming and
        // ignoring case.
        return v != null && v.Trim().ToLowerInvariant() is "sim" or "true" or "1";
    }

    /// <summary>Aplica uma lista de movimentos <em>já armada</em> contra produtos travados
    /// por <see cref="Travar"/>: custo médio, saldo, histórico de preço e lote (quando
    /// aplicável). Grava as <see cref="MovimentoEstoque"/> e um <see cref="ConsumoLote"/>
    /// para cada baixa de lote.
    /// Lança <see cref="RegraNegocioException"/> se negativo não é permitido.</summary>
    internal static ResultadoEstoque Aplicar(AppDbContext db,
        IReadOnlyDictionary<int, Produto> travados,
        IReadOnlyList<MovimentoLote> movs, int? usuarioId, string origem,
        bool forcarNegativo = false)
        => Aplicar(db, travados, movs, usuarioId, origem, forcarNegativo, true);

    /// <summary>Aplica os movimentos, com o detalhe por depósito.
    /// <paramref name="desfazendo"/> é para o estorno: ali também o produto que não
    /// controla estoque é movido.</summary>
    internal static ResultadoEstoque Aplicar(AppDbContext db,
        IReadOnlyDictionary<int, Produto> travados,
        IReadOnlyList<MovimentoLote> movs, int? usuarioId, string origem,
        bool forcarNegativo, bool moverLotes, bool desfazendo = false)
    {
        // Quem trabalha é quem controla estoque — ou, no estorno, o que foi baixado.
        var trabalho = new List<(Produto p, MovimentoLote m)>(movs.Count);
        foreach (var m in movs)
        {
            if (!travados.TryGetValue(m.ProdutoId, out var p))
                throw new RegraNegocioException("Produto não encontrado.");
            // An adjustment carries the target balance, so zero is valid there. Every other type
            // needs a positive quantity.
            if (m.Tipo != TipoMovimento.Ajuste && m.Quantidade <= 0)
                throw new RegraNegocioException("A quantidade deve ser maior que zero.");
            if (m.Tipo == TipoMovimento.Ajuste && m.Quantidade < 0)
                throw new RegraNegocioException("O saldo ajustado não pode ser negativo.");
            // A null cost passes. Only a negative cost is rejected.
            if (m.Custo is < 0) throw new RegraNegocioException("Custo unitário inválido.");
            // Products that do not control stock are skipped unless undoing. If every movement is
            // skipped, nothing is saved.
            if (desfazendo || Controla(p)) trabalho.Add((p, m));
        }
        if (trabalho.Count == 0)
            return new ResultadoEstoque(Array.Empty<MovimentoEstoque>(), Array.Empty<ConsumoLote>(), Array.Empty<string>());

        var depositos = EstoqueDepositos.Carregar(db);
        var linhasPorProduto = EstoqueDepositos.Saldos(
            db, trabalho.Select(t => t.p.Id).ToHashSet());
        var lotes = moverLotes ? TravarLotes(db, trabalho) : new List<Lote>();
        bool? loja = null;
        var movsGravados = new List<MovimentoEstoque>(trabalho.Count);
        var consumos = new List<ConsumoLote>();
        var agora = DateTime.UtcNow;

        // A configuração da loja é lida no máximo uma vez por operação.
        bool Aceita(Produto produto) => forcarNegativo || produto.PoliticaEstoque switch
        {
            PoliticaEstoque.Travado => false,
            PoliticaEstoque.Livre => true,
            _ => loja ??= LojaPermiteNegativo(db)
        };

        foreach (var (p, m) in trabalho)
        {
            var anterior = p.EstoqueAtual;
            // For example, a balance of 10 becomes 7 after an exit of 3, and 4 after an adjustment
            // to 4, a difference of -6.
            var novo = m.Tipo switch
            {
                TipoMovimento.Entrada => anterior + m.Quantidade,
                TipoMovimento.Saida => anterior - m.Quantidade,
                _ => m.Quantidade // ajuste direto para o saldo informado
            };

            var linhas = linhasPorProduto[p.Id];
            // This runs before EstoqueAtual changes, so the old balance is passed in. The negative
            // check is lazy, so the store setting is read only when a check needs it.
            MoverDeposito(db, p, m, novo - anterior, linhas, depositos, anterior,
                () => Aceita(p), agora);

            // custo médio ponderado — só entrada com custo informado altera o custo médio.
            if (m.Tipo == TipoMovimento.Entrada && m.Custo is decimal c)
            {
                // For example, 10 units at 5.00 plus 5 at 8.00 gives (50 + 40) / 15 = 6.0000. With
                // a zero or negative balance, the entry cost replaces the average.
                var novoCusto = anterior > 0
                    ? Math.Round((anterior * p.PrecoCusto + m.Quantidade * c) / novo, 4)
                    : c;
                // History is written only when the cost changes. The sale price goes in unchanged
                // on both sides.
                if (novoCusto != p.PrecoCusto)
                {
                    db.HistoricoPrecos.Add(new HistoricoPreco
                    {
                        Produto = p,
                        CustoAnterior = p.PrecoCusto, CustoNovo = novoCusto,
                        VendaAnterior = p.PrecoVenda, VendaNova = p.PrecoVenda
                    });
                    p.PrecoCusto = novoCusto;
                }
            }

            // This is set only after the cost is computed, because the weighted average needs the
            // old balance and the old cost.
            p.EstoqueAtual = novo;
            var mov = new MovimentoEstoque
            {
                Produto = p, Tipo = m.Tipo, Quantidade = m.Quantidade,
                SaldoAnterior = anterior, SaldoPosterior = novo,
                CustoUnitario = m.Custo, Documento = Limpo(m.Documento, 60),
                Observacao = Limpo(m.Observacao, 500), UsuarioId = usuarioId,
                Origem = origem, Motivo = m.Motivo, LoteId = m.LoteId, FornecedorId = m.FornecedorId
            };

            var tocados = EstoqueDepositos.Rebalancear(db, p, linhas, depositos);
            EstoqueDepositos.Anotar(mov, tocados);

            if (moverLotes)
            {
                // VendaItemId is null for movements that are not sale items, and the consumption
                // is recorded with that null.
                var baixas = MoverLote(p, m, novo - anterior, lotes, agora);
                consumos.AddRange(baixas.Select(u => new ConsumoLote(
                    m.VendaItemId, p.Id, u.LoteId, u.Qtd)));
                // Baixa em um único lote: o movimento fica vinculado a ele.
                if (mov.LoteId == null && baixas.Count == 1)
                    mov.LoteId = baixas[0].LoteId;
            }

            db.MovimentosEstoque.Add(mov);
            movsGravados.Add(mov);
        }

        // Avisos dos produtos que ficaram com saldo negativo.
        var negativos = trabalho.Select(t => t.p).Distinct()
            .Where(p => p.EstoqueAtual < 0)
            .Select(p => $"\"{p.Nome}\" ficou com saldo negativo ({Q(p.EstoqueAtual)} {p.Unidade}).")
            .ToList();

        // A single save covers every movement, deposit line and batch change of the operation.
        db.SaveChanges();
        return new ResultadoEstoque(movsGravados, consumos, negativos);
    }

    /// <summary>Detalhe por depósito de uma entrada/saída/ajuste. Coexiste com o
    /// total em <see cref="MovimentoEstoque"/>; ausência de depósito cai no padrão.</summary>
    private static void MoverDeposito(AppDbContext db, Produto p, MovimentoLote m,
        decimal diferenca, List<SaldoDeposito> linhas,
        IReadOnlyDictionary<int, DepositoMotor> depositos, decimal anterior,
        Func<bool> aceitaNegativo, DateTime agora)
    {
        // At least one deposit must be marked default, or First throws.
        var padraoId = depositos.Values.First(d => d.Padrao).Id;
        SaldoDeposito? linha = null;
        DepositoMotor? dep = null;
        // With no deposit, or the default one, dep stays null: the default deposit has no line of
        // its own.
        if (m.DepositoId is int did && did != padraoId)
        {
            if (!depositos.TryGetValue(did, out dep))
                throw new RegraNegocioException("Depósito não encontrado.");
            linha = linhas.FirstOrDefault(l => l.DepositoId == did);
        }
        // A zero difference, such as an adjustment to the current balance, touches no line.
        if (diferenca >= 0)
        {
            // Entrada no depósito padrão não tem linha própria; nos demais,
            // a linha nasce na primeira entrada.
            if (dep is null || diferenca == 0) return;
            if (linha == null)
            {
                linha = new SaldoDeposito { DepositoId = dep.Id, ProdutoId = p.Id };
                db.SaldosDeposito.Add(linha);
                linhas.Add(linha);
            }
            linha.Quantidade += diferenca;
            linha.AtualizadoEm = agora;
        }
        else
        {
            var menos = -diferenca;
            // A deposit that does not sell must cover the exit from its own line, whatever the
            // negative-stock policy.
            if (dep is not null && !dep.Vendavel)
            {
                var atual = linha?.Quantidade ?? 0m;
                if (menos > atual)
                    throw new RegraNegocioException(
                        $"Saldo insuficiente de \"{p.Nome}\" em {dep.Nome}: há {Q(atual)} {p.Unidade}.");
            }
            else
            {
                // O saldo total não pode cair abaixo do que está em depósitos
                // que não vendem, salvo quando o negativo é aceito.
                var indisponivel = EstoqueDepositos.Indisponivel(linhas, depositos);
                // For example, a balance of 10 with 4 held in non-selling deposits allows an exit
                // of 6. An exit of 7 leaves 3 < 4 and fails unless negative stock is accepted.
                if (anterior - menos < indisponivel && !aceitaNegativo())
                    throw new RegraNegocioException($"Estoque insuficiente de \"{p.Nome}\". Saldo atual: {anterior:0.###} {p.Unidade}" +
                        (indisponivel > 0 ? $", dos quais {indisponivel:0.###} em depósito que não vende." : "."));
            }
            if (linha != null)
            {
                // A line never goes below zero here: with 5 in the line and an exit of 8, only 5
                // are taken. A negative line is left as it is.
                linha.Quantidade -= Math.Min(Math.Max(0m, linha.Quantidade), menos);
                linha.AtualizadoEm = agora;
            }
        }
    }

    /// <summary>Trava os lotes dos produtos que baixam por FEFO e os escolhidos nos movimentos.</summary>
    private static List<Lote> TravarLotes(AppDbContext db,
        List<(Produto p, MovimentoLote m)> trabalho)
    {
        // FEFO candidates are products with batch control, no chosen batch and a movement that is
        // not an entry.
        var ids = trabalho.Where(t => t.p.ControlaLote && t.m.LoteId == null && t.m.Tipo != TipoMovimento.Entrada)
            .Select(t => t.p.Id).Distinct().ToArray();
        var loteIds = trabalho
            .Where(t => t.m.LoteId != null)
            .Select(t => t.m.LoteId!.Value).Distinct().ToArray();
        if (ids.Length == 0 && loteIds.Length == 0) return new List<Lote>();
        // Both sets are locked in one query, ordered by id. ANY over an empty array matches
        // nothing.
        return OrdemTravas.Frescos(db, db.Lotes.FromSqlInterpolated(
            $"SELECT * FROM lotes WHERE (produto_id = ANY({ids}) AND ativo AND quantidade > 0) OR id = ANY({loteIds})\r\n ORDER BY id FOR UPDATE"));
    }

    /// <summary>Move o lote escolhido ou, sem escolha, baixa por FEFO.</summary>
    private static List<(int LoteId, decimal Qtd)> MoverLote(Produto p, MovimentoLote m,
        decimal diferenca, List<Lote> lotes, DateTime agora)
    {
        var baixas = new List<(int, decimal)>();
        if (m.LoteId is int lid)
        {
            var l = lotes.FirstOrDefault(x => x.Id == lid)
                ?? throw new RegraNegocioException("Lote não encontrado.");
            if (l.ProdutoId != p.Id)
                throw new RegraNegocioException("O lote escolhido é de outro produto.");
            if (diferenca == 0) return baixas;
            // A chosen batch cannot go below zero, even when negative stock is accepted.
            if (diferenca < 0 && -diferenca > l.Quantidade)
                throw new RegraNegocioException($"O lote {l.Numero} tem só {Q(l.Quantidade)} {p.Unidade}.");
            l.Quantidade += diferenca;
            if (diferenca > 0) l.Ativo = true; // voltou devolução: reativa o lote
            l.AtualizadoEm = agora;
            // Only decreases count as consumption.
            if (diferenca < 0) baixas.Add((l.Id, -diferenca));
        }
        else if (p.ControlaLote && diferenca < 0)
        {
            // FEFO: sai primeiro o lote que vence antes. Os vencidos ficam por
            // último, exceto na avaria, em que saem primeiro.
            var hoje = DateOnly.FromDateTime(DateTime.Today);
            var maisVelhoPrimeiro = m.Motivo == MotivoMovimento.Quebra;
            var precisa = -diferenca;
            // Ordem: não vencidos primeiro, depois por validade, criação e id.
            foreach (var l in lotes
                .Where(l => l.ProdutoId == p.Id && l.Ativo && l.Quantidade > 0)
                .OrderBy(l => maisVelhoPrimeiro || !(l.Validade < hoje) ? 0 : 1)
                .ThenBy(l => l.Validade ?? DateOnly.MaxValue)
                .ThenBy(l => l.CriadoEm).ThenBy(l => l.Id))
            {
                // If the batches hold less than needed, the rest is not taken from any batch and
                // no error is raised.
                if (precisa <= 0) break;
                var d = Math.Min(precisa, l.Quantidade);
                l.Quantidade -= d;
                l.AtualizadoEm = agora;
                baixas.Add((l.Id, d));
                precisa -= d;
            }
        }
        return baixas;
    }

    /// <summary>Devolve a quantidade de um item de venda aos lotes de onde saiu, sem
    /// exceder o que saiu de cada um. Itens sem registro de
    /// <see cref="VendaItemLote"/> voltam pelo critério FEFO de devoluções.</summary>
    internal static void DevolverLotes(AppDbContext db, int vendaItemId, decimal quantidade)
    {
        var produtoId = db.VendaItens.AsNoTracking()
            .Where(i => i.Id == vendaItemId).Select(i => (int?)i.ProdutoId).FirstOrDefault()
            ?? throw new RegraNegocioException("Item da venda não encontrado.");
        DevolverLotes(db, vendaItemId, produtoId, quantidade);
    }

    /// <summary>Evita consulta extra quando o chamador já tem o produto do item.</summary>
    internal static void DevolverLotes(AppDbContext db, int vendaItemId, int produtoId, decimal quantidade)
    {
        // Zero or negative quantities return nothing.
        if (quantidade <= 0) return;
        // Newest records come first, so a return refills the most recently recorded batches first.
        // The query is tracked so that changes to Devolvida are saved.
        var registros = db.VendaItemLotes.Where(l =>
                l.VendaItemId == vendaItemId && l.ProdutoId == produtoId)
            .OrderByDescending(l => l.Id).ToList();
        if (registros.Count == 0)
        {
            LotesFefo.Devolver(db, produtoId, quantidade);
            return;
        }
        // Only batches with something left to return are locked, sorted by id for a stable lock
        // order.
        var loteIds = registros.Where(l => l.Quantidade > l.Devolvida)
            .Select(l => l.LoteId).Distinct().OrderBy(i => i).ToArray();
        if (loteIds.Length == 0) return; // tudo devolvido
        var lotes = OrdemTravas.Frescos(db, db.Lotes.FromSqlInterpolated(
            $"SELECT * FROM lotes WHERE id = ANY({loteIds}) ORDER BY id FOR UPDATE"))
            .ToDictionary(l => l.Id);
        var restante = quantidade;
        var agora = DateTime.UtcNow;
        foreach (var r in registros)
        {
            if (restante <= 0) break;
            // For example, a record of 5 sold with 2 already returned takes at most 3. A request
            // of 4 sends the last 1 to the next record. Quantity beyond all records is dropped.
            var d = Math.Min(restante, r.Quantidade - r.Devolvida);
            if (d <= 0 || !lotes.TryGetValue(r.LoteId, out var lote)) continue;
            r.Devolvida += d;
            lote.Quantidade += d;
            lote.Ativo = true; // voltou quantidade: reativa o lote
            lote.AtualizadoEm = agora;
            restante -= d;
        }
        db.SaveChanges();
    }

    private static string? Limpo(string? s, int max)
    {
        // A blank value is stored as null. Otherwise the value is trimmed and then cut to max
        // characters.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max];
    }
}
