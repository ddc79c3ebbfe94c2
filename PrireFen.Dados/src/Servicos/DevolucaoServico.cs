using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Devolução de itens de uma venda já fechada (o que o cliente trouxe de volta), com motivo e
/// autorização de supervisor, e com três resultados: devolução em dinheiro, vale-troca ou abatimento
/// no fiado. Há ainda o estorno no cartão.
///
/// O que já foi devolvido de um item não pode passar do que foi vendido nem do valor pago na venda.
/// Por isso <see cref="Registrar"/> trava a venda, monta de novo a foto do que ainda é devolvível
/// e grava a devolução e o resultado do reembolso na mesma transação.
///
/// No cartão não há estorno automático: a devolução fica registrada e o operador estorna na
/// maquininha. Vale-troca gera um vale com validade opcional (<c>ValidadeValeDias</c> da
/// parametrização; zero = sem validade). O estoque volta conforme a escolha feita para cada item
/// (<see cref="ItemDevolucaoNovo.VoltaEstoque"/>); o item avariado entra e sai como perda.
/// </summary>
public class DevolucaoServico
{
    // ---------- o que sobrou de cada item (testável) ----------

    /// <summary>Fator que transforma o valor de tabela do item no valor pago na venda (total sobre
    /// subtotal, entre 0 e 1).</summary>
    internal static decimal Fator(Venda v)
        => v.Subtotal <= 0 ? 0 : Math.Clamp(v.Total / v.Subtotal, 0, 1);

    /// <summary>Valor de uma devolução de <paramref name="quantidade"/> de um item: a fração do líquido do
    /// item (<c>líquido × qtd / vendido</c>, arredondada), limitada ao que ainda não foi devolvido desse
    /// item. Sem <see cref="ItemDevolvivel.Liquido"/>, o líquido é o total do item vezes o
    /// <paramref name="fator"/>. A devolução do que resta do item devolve todo o saldo dele.
    /// <c>0</c> para quantidade ou item sem quantidade.</summary>
    public static decimal CalcularValor(ItemDevolvivel item, decimal quantidade, decimal fator)
    {
        if (quantidade <= 0 || item.Quantidade <= 0) return 0;
        // Without a repartitioned líquido, the item value is recomputed from the factor. Example:
        // Total 50.00 and factor 0.9 give 45.00.
        var liquido = item.Liquido ?? Math.Round(item.Total * fator, 2);
        var saldo = Math.Max(0, liquido - item.ValorJaDevolvido);
        // Returning everything still available refunds the whole remaining balance instead of a
        // rounded share, so no cents are left over. Example: líquido 10.00 and 3 units returned
        // one at a time gives 3.33, 3.33 and then 3.34.
        return quantidade >= item.Disponivel
            ? saldo
            : Math.Min(saldo, Math.Round(liquido * quantidade / item.Quantidade, 2));
    }

    // ---------- a tela ----------

    /// <summary>A venda aberta para a tela de devolução: cada item com o quanto ainda pode voltar, o
    /// valor pago no cartão e o já estornado, e o quanto ainda pode ser abatido no fiado, se a venda
    /// foi no fiado. <see cref="VendaParaDevolucao"/> é um instantâneo: <see cref="Registrar"/>
    /// confere tudo outra vez no banco, sob trava.
    /// Venda não encontrada e venda cancelada são recusadas.</summary>
    public VendaParaDevolucao ObterVenda(int vendaId)
    {
        using var db = Banco.Criar();
        var v = db.Vendas.AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Itens)
            .Include(x => x.Pagamentos)
            .Include(x => x.Usuario)
            .FirstOrDefault(x => x.Id == vendaId)
            ?? throw new RegraNegocioException($"Venda nº {vendaId} não encontrada.");
        if (v.Status == StatusVenda.Cancelada) throw new RegraNegocioException($"A venda nº {vendaId} está cancelada.");
        return Montar(db, v);
    }

    /// <summary>Foto da venda para a devolução: o que já voltou de cada item (quantidade e valor),
    /// o líquido de cada item com os centavos repartidos, o total já devolvido por forma de reembolso,
    /// o valor pago no cartão e, se a venda foi no fiado, o quanto ainda pode ser abatido na conta
    /// do cliente.</summary>
    private static VendaParaDevolucao Montar(AppDbContext db, Venda v)
    {
        // Return lines without VendaItemId are left out of the per-item totals.
        var ja = db.DevolucaoItens.AsNoTracking()
            .Where(d => d.Devolucao!.VendaId == v.Id && d.VendaItemId != null)
            .GroupBy(d => d.VendaItemId!.Value)
            .Select(g => new { Key = g.Key, Qtd = g.Sum(d => d.Quantidade), Valor = g.Sum(d => d.Valor) })
            .ToDictionary(x => x.Key); // Qtd = o que já voltou; Valor = o total que esse voltar custou (líquido)
        var itens = v.Itens.OrderBy(i => i.Id)
            .Select(i => new ItemDevolvivel(i.Id, i.ProdutoId, i.Descricao, i.Unidade, i.Quantidade, i.PrecoUnitario, i.Total,
                ja.TryGetValue(i.Id, out var a) ? a.Qtd : 0, ja.TryGetValue(i.Id, out var b) ? b.Valor : 0))
            .ToList();
        itens = Repartir(v, itens);

        var reembolsos = db.Devolucoes.AsNoTracking().Where(d => d.VendaId == v.Id)
            .GroupBy(d => d.Reembolso)
            .Select(g => new { Key = g.Key, Total = g.Sum(d => d.Valor) })
            .ToList();
        // This sums every kind of refund, including abatimentos.
        var jaDevolvido = reembolsos.Sum(a => a.Total);
        var estornadoCartao = reembolsos.Where(a => a.Key == ReembolsoDevolucao.Cartao).Sum(a => a.Total);
        bool fiado = v.ClienteId != null && (v.FormaPagamento == FormaPagamento.Fiado
                                             || v.Pagamentos.Any(p => p.Forma == FormaPagamento.Fiado));
        // With split payments only the card lines count. With none recorded, the whole total
        // counts when the single form was a card.
        var valorCartao = v.Pagamentos.Count > 0
            ? v.Pagamentos.Where(p => p.Forma is FormaPagamento.Debito or FormaPagamento.Credito).Sum(p => p.Valor)
            : (v.FormaPagamento is FormaPagamento.Debito or FormaPagamento.Credito ? v.Total : 0);
        // With split payments only the account part counts; otherwise the whole total does.
        var pago = v.Pagamentos.Count > 0 ? v.Pagamentos.Where(p => p.Forma == FormaPagamento.Fiado).Sum(p => p.Valor) : v.Total;
        var abatido = reembolsos.Where(a => a.Key == ReembolsoDevolucao.AbatimentoFiado).Sum(a => a.Total);
        // Zero when the sale was not on the account. Otherwise it is capped by both the customer's
        // current balance and the part put on the account minus what was already abated, and never
        // negative.
        var disponivel = !fiado ? 0 : Math.Max(0, Math.Min(ClienteServico.Saldo(db, v.ClienteId!.Value, false), pago - abatido));
        return new VendaParaDevolucao(v, itens, jaDevolvido, fiado, valorCartao, estornadoCartao, disponivel);
    }

    /// <summary>Reparte o centavo de arredondamento entre os itens que ainda podem voltar, sem deixar
    /// o líquido de um item abaixo do que já foi devolvido dele nem acima do total do item. Um item
    /// já todo devolvido fica com o valor que já voltou.</summary>
    private static List<ItemDevolvivel> Repartir(Venda v, List<ItemDevolvivel> itens)
    {
        // The factor is Total over Subtotal, clamped to 0..1. Example: Subtotal 100 and Total 90
        // give 0.9, and a Subtotal of zero or less gives 0.
        var fator = Fator(v);
        // A fully returned item keeps the value actually refunded, so rounding never reopens it.
        var liquido = itens.Select(i => i.Disponivel <= 0 && i.JaDevolvido > 0 ? i.ValorJaDevolvido : Math.Round(i.Total * fator, 2)).ToArray();
        var sobra = Math.Round(itens.Sum(i => i.Total) * fator, 2) - liquido.Sum();
        var passo = sobra > 0 ? 0.01m : -0.01m;
        // A leftover is spread only when it is at most one cent per item; a larger gap is left as
        // it is. Example: three items of 1.00 and a sale total of 2.00 round to 0.67 each (2.01),
        // so sobra is -0.01 and one item drops to 0.66.
        if (sobra != 0 && Math.Abs(sobra) <= 0.01m * itens.Count)
            foreach (var n in Enumerable.Range(0, itens.Count).Where(n => itens[n].Disponivel > 0)
                         .OrderByDescending(n => (itens[n].Total * fator - liquido[n]) * Math.Sign(passo))
                         .ThenByDescending(n => itens[n].Total)
                         .ThenBy(n => n)
                         .Concat(Enumerable.Range(0, itens.Count).Where(n => itens[n].Disponivel > 0))
                         .ToList())
            {
                if (sobra == 0) break;
                // The líquido must never fall below what was already refunded for the item, or the
                // item's remaining balance would turn negative.
                if (liquido[n] + passo < itens[n].ValorJaDevolvido) continue;
                if (liquido[n] + passo > Math.Max(itens[n].Total, 0)) continue;
                liquido[n] += passo;
                sobra -= passo;
            }
        return itens.Select((i, n) => i with { Liquido = liquido[n] }).ToList();
    }

    // ---------- registrar a devolução ----------

    /// <summary>Registra a devolução; um conflito de concorrência no banco repete a operação inteira,
    /// com nova trava da venda e nova conferência do que já foi devolvido.</summary>
    public ResultadoDevolucao Registrar(DevolucaoNova d) => FalhaBanco.RepetirSeConcorrente(() => RegistrarUmaVez(d));

    /// <summary>O documento de estoque que liga os movimentos à venda e à devolução. Com
    /// <paramref name="reembolsoId"/>, junta o abatimento e o reembolso lançados na mesma operação.</summary>
    internal static string DocumentoEstoque(int vendaId, int devolucaoId, int? reembolsoId = null)
        => reembolsoId is { } x
            ? $"Devoluções {devolucaoId.ToString(CultureInfo.InvariantCulture)}+{x.ToString(CultureInfo.InvariantCulture)} (venda {vendaId.ToString(CultureInfo.InvariantCulture)})"
            : $"Devolução {devolucaoId.ToString(CultureInfo.InvariantCulture)} (venda {vendaId.ToString(CultureInfo.InvariantCulture)})";

    private ResultadoDevolucao RegistrarUmaVez(DevolucaoNova d)
    {
        // A null reason counts as empty and is refused.
        var motivo = (d.Motivo ?? "").Trim();
        if (motivo.Length == 0) throw new RegraNegocioException("Informe o motivo da devolução.");
        // Longer reasons are cut to 300 characters without error.
        if (motivo.Length > 300) motivo = motivo[..300];

        // Zero-quantity lines are dropped, not rejected, and negative ones are refused below.
        var itens = (d.Itens ?? []).Where(i => i.Quantidade != 0).ToList();
        if (itens.Count == 0) throw new RegraNegocioException("Informe a quantidade a devolver de ao menos um item.");
        if (itens.Any(i => i.Quantidade < 0)) throw new RegraNegocioException("Quantidade a devolver inválida.");
        // Each sale item may appear once, because each line is checked alone against the same
        // snapshot.
        if (itens.GroupBy(i => i.VendaItemId).Any(g => g.Count() > 1)) throw new RegraNegocioException("Item repetido na devolução.");
        if (d.Reembolso is not (ReembolsoDevolucao.Dinheiro or ReembolsoDevolucao.ValeTroca or ReembolsoDevolucao.AbatimentoFiado or ReembolsoDevolucao.Cartao))
            throw new RegraNegocioException("Escolha a forma de reembolso.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        var supervisor = Supervisor.Exigir(db, d.AutorizadoPorId, "A devolução exige a autorização de um supervisor.");

        Caixa? caixa = null;
        if (d.CaixaId is { } caixaId) caixa = CaixaServico.Travar(db, caixaId);

        // FOR UPDATE holds the sale row until commit, which makes concurrent returns of the same
        // sale run one after the other.
        var venda = db.Vendas
            .FromSqlInterpolated($"SELECT * FROM vendas WHERE id = {d.VendaId} FOR UPDATE")
            .AsSplitQuery().Include(v => v.Itens).Include(v => v.Pagamentos)
            .SingleOrDefault()
            ?? throw new RegraNegocioException($"Venda nº {d.VendaId} não encontrada.");
        if (venda.Status == StatusVenda.Cancelada) throw new RegraNegocioException($"A venda nº {venda.Id} está cancelada.");
        if (caixa != null) CaixaServico.ExigirAberto(caixa);

        var pedidosIds = itens.Select(p => p.VendaItemId).ToHashSet();
        var comps = VendaServico.Componentes(db, venda);
        // Only the products of the requested items and their components are locked.
        var produtos = MotorEstoque.Travar(db, venda.Itens.Where(i => pedidosIds.Contains(i.Id)).Select(i => i.ProdutoId)
            .Concat(comps.Where(c => pedidosIds.Contains(c.VendaItemId)).Select(c => c.ProdutoId)));
        var baixados = VendaServico.Baixados(db, venda, produtos.Keys);
        var comLote = VendaServico.ComLote(db, venda);

        Cliente? cliente = null;
        if (venda.ClienteId != null && (venda.FormaPagamento == FormaPagamento.Fiado
            || venda.Pagamentos.Any(p => p.Forma == FormaPagamento.Fiado)))
            cliente = OrdemTravas.Cliente(db, venda.ClienteId.Value) ?? throw new RegraNegocioException("Cliente da venda não encontrado.");

        // The snapshot is rebuilt after the sale row is locked, so it counts every return already
        // committed and not what the screen showed.
        var foto = Montar(db, venda);
        var fator = foto.Fator;

        // Valida cada item contra o que ainda pode voltar, fixando o valor sobre a foto.
        var lancar = new List<(ItemDevolvivel I, decimal Q, decimal Valor, bool Volta)>();
        foreach (var p in itens)
        {
            var i = foto.Itens.FirstOrDefault(x => x.VendaItemId == p.VendaItemId)
                ?? throw new RegraNegocioException("Item não pertence a esta venda.");
            // Quantities are rounded to three decimals before validation. A value that rounds to
            // zero is rejected on the next line.
            var q = Math.Round(p.Quantidade, 3);
            if (q <= 0) throw new RegraNegocioException($"Quantidade inválida para \"{i.Descricao}\".");
            if (q > i.Disponivel)
                throw new RegraNegocioException(i.Disponivel <= 0
                    ? $"\"{i.Descricao}\" já foi totalmente devolvido."
                    : $"Só é possível devolver {i.Disponivel:0.###} {i.Unidade} de \"{i.Descricao}\".");
            lancar.Add((i, q, CalcularValor(i, q, fator), p.VoltaEstoque));
        }
        var valor = lancar.Sum(l => l.Valor);
        // The sum of every return of the sale can never exceed its total.
        if (foto.ValorJaDevolvido + valor > venda.Total) throw new RegraNegocioException("O valor devolvido passaria do total pago na venda.");
        var (abatido, resto) = foto.Dividir(valor);

        // Revalida sob a trava: a tela pode ter ficado aberta enquanto outro operador lançava devoluções.
        switch (d.Reembolso)
        {
            // The when-guards make each case apply only in its situation. ValeTroca, and Dinheiro
            // with nothing for the drawer, need no check here.
            case ReembolsoDevolucao.AbatimentoFiado when !foto.EhFiado || cliente == null:
                throw new RegraNegocioException("Abatimento no fiado só é possível em venda feita no fiado.");
            case ReembolsoDevolucao.AbatimentoFiado when resto > 0:
                throw new RegraNegocioException(abatido > 0
                    ? $"{cliente.Nome} deve só {abatido:C2}: esse valor é abatido do fiado. Escolha dinheiro ou vale-troca "
                      + $"para os {resto:C2} restantes (o abatimento é feito junto, na mesma devolução)."
                    : $"{cliente.Nome} não deve nada no fiado. Devolva em dinheiro ou vale-troca.");
            case ReembolsoDevolucao.Dinheiro when resto > 0:
                if (caixa == null) throw new RegraNegocioException("Abra o caixa deste computador para devolver em dinheiro.");
                var faltando = resto - CaixaServico.DinheiroEsperado(db, caixa);
                if (faltando > 0)
                    throw new RegraNegocioException($"Não há dinheiro suficiente no caixa para o reembolso de {resto:C2} (na gaveta: {(resto - faltando):C2}).");
                break;
            case ReembolsoDevolucao.Cartao:
                if (!foto.PagaComCartao) throw new RegraNegocioException("Esta venda não foi paga com cartão.");
                // O reembolso do cartão estornado na maquininha vai até o que foi
                // pago nessa forma, e o que já foi estornado antes não entra de novo.
                if (resto > foto.CartaoDisponivel)
                    throw new RegraNegocioException(foto.CartaoDisponivel <= 0
                        ? $"O valor pago no cartão desta venda ({foto.ValorCartao:C2}) já foi todo estornado. Devolva em dinheiro ou vale-troca."
                        : $"Só {foto.CartaoDisponivel:C2} desta venda pode voltar para o cartão (pago no cartão: {foto.ValorCartao:C2}"
                          + (foto.EstornadoCartao > 0 ? $", já estornado: {foto.EstornadoCartao:C2}" : "")
                          + "). Devolva o restante em dinheiro ou vale-troca em outra devolução.");
                break;
        }

        // Monta os itens da devolução: o valor que é abatido do fiado e o que vai pela forma
        // escolhida (dinheiro, vale-troca ou cartão), item a item.
        var itensFiado = new List<DevolucaoItem>();
        var itensReembolso = new List<DevolucaoItem>();
        var restanteFiado = abatido;
        foreach (var l in lancar)
        {
            DevolucaoItem Item(decimal q, decimal v) => new() { VendaItemId = l.I.VendaItemId, ProdutoId = l.I.ProdutoId, Quantidade = q, Valor = v, VoltaEstoque = l.Volta };
            if (abatido > 0 && resto <= 0) { itensFiado.Add(Item(l.Q, l.Valor)); continue; }   // quitação num passo
            // The amount owed on the account (restanteFiado) is used up item by item. The item that
            // crosses it is split into a fiado line and a cash line, and every later item goes
            // entirely to the chosen form.
            if (restanteFiado > 0 && restanteFiado >= l.Valor) { itensFiado.Add(Item(l.Q, l.Valor)); restanteFiado -= l.Valor; continue; }
            if (restanteFiado > 0)
            {
                // The quantity is split in proportion to value. Example: Q 2, Valor 8.00 and
                // restanteFiado 5.00 give 1.250 units for 5.00 on the fiado line and 0.750 units for
                // 3.00 on the other.
                var parte = l.Valor > 0 ? Math.Round(l.Q * restanteFiado / l.Valor, 3) : 0;
                // The clamps keep at least 0.001 on each side, so neither line ends up with zero
                // quantity when Q exceeds 0.001.
                if (parte <= 0 && l.Q > 0.001m) parte = 0.001m;
                if (parte >= l.Q && l.Q > 0.001m) parte = l.Q - 0.001m;
                itensFiado.Add(Item(parte, restanteFiado));
                itensReembolso.Add(Item(l.Q - parte, l.Valor - restanteFiado));
                restanteFiado = 0;
            }
            else itensReembolso.Add(Item(l.Q, l.Valor));
        }
        var abatimento = itensFiado.Count > 0 ? new Devolucao
        {
            VendaId = venda.Id, UsuarioId = d.UsuarioId, AutorizadoPorId = supervisor.Id, Reembolso = ReembolsoDevolucao.AbatimentoFiado,
            Motivo = motivo, CaixaId = caixa?.Id, Itens = itensFiado, Valor = itensFiado.Sum(i => i.Valor),
        } : null;
        var reembolso = itensReembolso.Count > 0 ? new Devolucao
        {
            VendaId = venda.Id, UsuarioId = d.UsuarioId, AutorizadoPorId = supervisor.Id, Reembolso = d.Reembolso,
            Motivo = motivo, CaixaId = caixa?.Id, Itens = itensReembolso, Valor = itensReembolso.Sum(i => i.Valor),
        } : null;

        // At least one part always exists, because every item lands in itensFiado or itensReembolso. The
        // refund is the main record when there is one.
        var principal = reembolso ?? abatimento;

        ValeTroca? vale = null;
        if (reembolso?.Reembolso == ReembolsoDevolucao.ValeTroca)
        {
            if (reembolso.Valor <= 0) throw new RegraNegocioException("Valor do vale-troca inválido.");
            var dias = PdvRegras.Ler(db).ValidadeValeDias;
            vale = new ValeTroca { Codigo = ValeTrocaServico.GerarCodigo(db), Valor = reembolso.Valor, Saldo = reembolso.Valor,
                ClienteId = venda.ClienteId, ValidoAte = dias > 0 ? DateOnly.FromDateTime(DateTime.Today.AddDays(dias)) : null };
            db.ValesTroca.Add(vale);
            // The vale is saved first so its generated Id can go into ValeTrocaId. It is still
            // inside the transaction.
            db.SaveChanges();
            reembolso.ValeTrocaId = vale.Id;
        }
        if (abatimento != null) db.Devolucoes.Add(abatimento);
        if (reembolso != null) db.Devolucoes.Add(reembolso);
        // The Ids generated by this save are needed to build the stock document below.
        db.SaveChanges();

        // Both parts of a split return share one stock document, with the abatimento id first and
        // the refund id second. ParteDaMesmaOperacao rebuilds this exact string, in the same
        // order, to pair the two parts on reprint, so changing the format stops older pairs from
        // being found.
        var doc = abatimento != null && reembolso != null
            ? DocumentoEstoque(venda.Id, abatimento.Id, reembolso.Id) : DocumentoEstoque(venda.Id, principal!.Id);

        var movimentos = new List<MovimentoLote>();
        var lotes = new List<(int ItemId, int ProdutoId, decimal Q)>();
        foreach (var l in lancar)
        {
            var item = venda.Itens.First(i => i.Id == l.I.VendaItemId);
            foreach (var (produtoId, qtd) in VendaServico.Retorno(comps, item, l.I.JaDevolvido, l.Q))
            {
                if (!produtos.TryGetValue(produtoId, out var p)) throw new RegraNegocioException("Produto da devolução não encontrado.");
                // Products outside baixados get no stock movement.
                if (!baixados.Contains(produtoId)) continue;
                movimentos.Add(new(p.Id, TipoMovimento.Entrada, qtd) { Documento = doc, Motivo = MotivoMovimento.Devolucao, Observacao = l.Volta ? "Devolução de cliente" : "Devolução de cliente (avariado)" });
                // A damaged item enters stock and leaves again as a loss. The history shows both
                // movements, and the net change is zero.
                if (!l.Volta)
                    movimentos.Add(new(p.Id, TipoMovimento.Saida, qtd) { Documento = doc, Motivo = MotivoMovimento.Ajuste, Observacao = "Perda: produto devolvido avariado" });
                else if (p.ControlaLote || comLote.Contains((item.Id, p.Id))) lotes.Add((item.Id, p.Id, qtd));
            }
        }
        MotorEstoque.Aplicar(db, produtos, movimentos, d.UsuarioId, "Devolução", forcarNegativo: true, moverLotes: false, desfazendo: true);
        foreach (var (itemId, produtoId, qtd) in lotes) MotorEstoque.DevolverLotes(db, itemId, produtoId, qtd);
        PrecificacaoServico.EstornarUso(db, venda, lancar.ToDictionary(l => l.I.VendaItemId, l => l.Q));
        GanchosVenda.Comissao.Estornar(db, venda, principal);
        Fidelidade.Atual.Estornar(db, venda, principal);
        // Throwing here leaves the transaction uncommitted, and disposing it rolls back everything
        // written above, including the vale and the returns.
        if (Creditos.Atual.AbaterDevolucao(db, venda, valor, d.UsuarioId) > 0)
            throw RecursoIndisponivel.Erro("Devolução de venda no crediário");

        // Abatimento no fiado: um recebimento que baixa esse valor do saldo do cliente.
        if (abatimento != null && cliente != null)
            db.Recebimentos.Add(new Recebimento { ClienteId = cliente.Id, Valor = abatimento.Valor, Forma = FormaPagamento.Devolucao,
                CaixaId = null, UsuarioId = d.UsuarioId, Observacao = AbatimentoDevolucao.Observacao(venda.Id, abatimento.Id), DevolucaoId = abatimento.Id });
        var resumo = string.Join(" + ", new[] { abatimento, reembolso }.OfType<Devolucao>().Select(x =>
            $"{x.Valor:N2} {x.Reembolso switch { ReembolsoDevolucao.Dinheiro => "dinheiro", ReembolsoDevolucao.ValeTroca => "vale-troca " + vale!.Codigo, ReembolsoDevolucao.AbatimentoFiado => "abatimento no fiado", _ => "estorno no cartão (feito na maquininha)" }}"
            + (abatimento != null && reembolso != null ? $" (nº {x.Id})" : "")));
        Auditoria.Registrar(db, d.UsuarioId, "Devolução de venda",
            $"Devolução {principal!.Id} · venda {venda.Id} · {valor:N2} · {resumo} · {lancar.Count} item(ns)"
            + (abatimento != null && reembolso != null ? " · escolhido: " + ReembolsoTexto(d.Reembolso).ToLowerInvariant() : "")
            + " · motivo: " + motivo + " · liberado por " + supervisor.Nome, "Desktop");
        db.SaveChanges();
        tx.Commit();
        // The third value is filled only when the operation was split. When there is only an
        // abatimento, it is already the first value.
        return new(principal, vale, reembolso != null ? abatimento : null);
    }

    /// <summary>Devoluções lançadas em um caixa, da mais recente para a mais antiga.</summary>
    public List<Devolucao> ListarDoCaixa(int caixaId)
    {
        using var db = Banco.Criar();
        return db.Devolucoes.AsNoTracking().Include(d => d.Itens)
            .Where(d => d.CaixaId == caixaId).OrderByDescending(d => d.Id).Take(500).ToList();
    }

    /// <summary>As devoluções já feitas de uma venda, da primeira para a última.</summary>
    public List<Devolucao> ListarDaVenda(int vendaId)
    {
        using var db = Banco.Criar();
        return db.Devolucoes.AsNoTracking().Include(d => d.Itens)
            .Where(d => d.VendaId == vendaId).OrderBy(d => d.Id).ToList();
    }

    /// <summary>O necessário para imprimir o comprovante de uma devolução: os itens devolvidos com o
    /// valor pago, o vale-troca gerado e os nomes de quem lançou e de quem autorizou. Com
    /// <paramref name="abatimentoId"/>, junta o abatimento no fiado da mesma operação; sem ele, procura
    /// a outra parte da mesma operação, se houver.</summary>
    public ComprovanteDevolucao? ObterComprovante(int devolucaoId, int? abatimentoId = null)
    {
        using var db = Banco.Criar();
        var d = db.Devolucoes.AsNoTracking().Include(x => x.Itens).FirstOrDefault(x => x.Id == devolucaoId);
        // Returns null when the return does not exist or has no sale.
        if (d?.VendaId is not { } vendaId) return null;
        Devolucao? c = null;
        // An explicit abatimentoId is used only if it belongs to the same sale and is an
        // abatimento; otherwise no complement is printed.
        if (abatimentoId is { } aid && aid != devolucaoId)
            c = db.Devolucoes.AsNoTracking().Include(x => x.Itens).FirstOrDefault(x => x.Id == aid && x.VendaId == d.VendaId && x.Reembolso == ReembolsoDevolucao.AbatimentoFiado);
        else if (abatimentoId == null
                 && ParteDaMesmaOperacao(db, d) is { } par)
        {
            // Na reimpressão, as duas partes da mesma operação saem no mesmo comprovante, com o
            // reembolso como principal e o abatimento como complemento.
            if (d.Reembolso == ReembolsoDevolucao.AbatimentoFiado) (d, c) = (par, d);
            else c = par;
        }
        // First throws if the sale no longer exists.
        var v = db.Vendas.AsNoTracking().Include(x => x.Itens).First(x => x.Id == vendaId);
        var valeId = d.ValeTrocaId;
        var vale = valeId == null ? null : db.ValesTroca.AsNoTracking().FirstOrDefault(x => x.Id == valeId);
        var nomes = db.Usuarios.AsNoTracking().Where(u => u.Id == d.UsuarioId || u.Id == d.AutorizadoPorId)
            .ToDictionary(u => u.Id, u => u.Nome);
        // Linhas com o mesmo item, o mesmo produto e a mesma escolha do estoque caem numa só.
        var devItens = d.Itens.Concat(c?.Itens ?? [])
            .GroupBy(i => new { i.VendaItemId, i.ProdutoId, i.VoltaEstoque })
            .OrderBy(g => g.Min(i => i.VendaItemId))
            .Select(g =>
            {
                var it = v.Itens.FirstOrDefault(x => x.Id == g.Key.VendaItemId);
                // An item missing from the sale prints under the product id with unit UN.
                return (Nome: it?.Descricao ?? $"Produto {g.Key.ProdutoId}", Unidade: it?.Unidade ?? "UN",
                    Q: g.Sum(i => i.Quantidade), Valor: g.Sum(i => i.Valor), Volta: g.Key.VoltaEstoque);
            }).ToList();
        return new ComprovanteDevolucao(d, v, vale, nomes.GetValueOrDefault(d.UsuarioId),
            d.AutorizadoPorId is { } a ? nomes.GetValueOrDefault(a) : null, devItens, c);
    }

    /// <summary>A outra parte de uma devolução repartida em abatimento no fiado e reembolso: procura,
    /// na mesma venda, com o mesmo operador, o mesmo supervisor e o mesmo caixa, a devolução do outro
    /// tipo cujo documento de estoque conjunto (<see cref="DocumentoEstoque"/>) aparece nos movimentos
    /// dos produtos devolvidos, a partir de dez minutos antes da devolução.</summary>
    private static Devolucao? ParteDaMesmaOperacao(AppDbContext db, Devolucao d)
    {
        var abat = d.Reembolso == ReembolsoDevolucao.AbatimentoFiado;
        var irmas = db.Devolucoes.AsNoTracking().Include(x => x.Itens)
            .Where(x => x.VendaId == d.VendaId && x.Id != d.Id && x.UsuarioId == d.UsuarioId && x.AutorizadoPorId == d.AutorizadoPorId
                        && x.CaixaId == d.CaixaId && (abat ? x.Reembolso != ReembolsoDevolucao.AbatimentoFiado : x.Reembolso == ReembolsoDevolucao.AbatimentoFiado))
            .ToList();
        // Returns null when there is no other-kind return with the same operator, supervisor and
        // cash register.
        if (irmas.Count == 0 || d.VendaId is not { } vendaId) return null;
        var porDoc = irmas.ToDictionary(x => abat ? DocumentoEstoque(vendaId, d.Id, x.Id) : DocumentoEstoque(vendaId, x.Id, d.Id));
        var chaves = porDoc.Keys.ToList();
        var produtos = d.Itens.Select(i => i.ProdutoId).Distinct().ToList();
        // The match looks at stock movements from ten minutes before the return's creation onward.
        var desde = d.CriadoEm.AddMinutes(-10);
        var doc = db.MovimentosEstoque.AsNoTracking()
            .Where(m => produtos.Contains(m.ProdutoId) && m.CriadoEm >= desde && m.Documento != null && chaves.Contains(m.Documento!))
            .Select(m => m.Documento!).FirstOrDefault();
        return doc != null ? porDoc[doc] : null;
    }

    /// <summary>Texto amigável de cada forma de reembolso, para o comprovante e os relatórios.</summary>
    public static string ReembolsoTexto(ReembolsoDevolucao r) => r switch
    {
        ReembolsoDevolucao.Dinheiro => "Dinheiro",
        ReembolsoDevolucao.ValeTroca => "Vale-troca",
        ReembolsoDevolucao.AbatimentoFiado => "Abatimento no fiado",
        ReembolsoDevolucao.AbatimentoCrediario => "Abatimento no crediário",
        ReembolsoDevolucao.Pix => "Pix",
        ReembolsoDevolucao.Fidelidade => "Fidelidade",
        ReembolsoDevolucao.Sinal => "Sinal",
        ReembolsoDevolucao.Troca => "Troca",
        ReembolsoDevolucao.Multipla => "Mais de uma forma",
        _ => "Estorno no cartão",
    };
}
