/*
 * Builds the fuel ledger page (LMC) for one product on one day. It loads the product's tanks and
 * their readings, works out the opening stock, the measured closing stock, the volume received and
 * the per-nozzle sales from meter readings, then derives book stock and the loss or gain. If a
 * closed record exists for that day, its stored totals replace the computed ones, and a warning is
 * added when the live figures differ. Warnings collect in avisos throughout, so the order of steps
 * decides which messages survive and which come first.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class PostoServico
{
    /// <summary>
    /// When dispose is true the method owns db and disposes it in the finally, even when it throws.
    /// tolerancia is only passed to the tolerance check and copied onto the page.
    /// </summary>
    private static LmcPagina CalcularLmc(AppDbContext db, int produtoId, DateOnly data, decimal tolerancia, bool dispose = false)
    {
        try
        {
        var produto = db.Produtos.AsNoTracking()
                                 .FirstOrDefault(p => p.Id == produtoId)
                      ?? throw new RegraNegocioException("Combustível não encontrado.");
        // ini and fim bound the day as a half-open range: the fill query keeps CriadoEm >= ini and
        // < fim, and the receipts use the same pair.
        var (ini, fim) = Dia(data);

        var avisos = new List<string>();   // o que precisa da atenção do posto

        // Tanques deste combustível
        var tanquesDb = db.Tanques.AsNoTracking()
                             .Where(t => t.ProdutoId == produtoId)
                             .OrderBy(t => t.Numero)
                             .ToList();
        // tIds limits both the readings and the nozzles to this product's tanks. With no tanks, no
        // readings or nozzles are loaded.
        var tIds = tanquesDb.Select(t => t.Id).ToList();
        var ontem = data.AddDays(-1);

        // Loads today's and yesterday's readings in one query. Readings taken at the Avulsa moment
        // never count as an opening or a closing.
        var medicoes = db.MedicoesTanque.AsNoTracking()
            .Where(m => tIds.Contains(m.TanqueId)
                     && (m.Data == data || m.Data == ontem)
                     && m.Momento != MomentoMedicao.Avulsa).ToList();

        var tanques = new List<LmcTanque>();
        foreach (var t in tanquesDb)
        {
            // The list is unordered, so if a tank has several readings for the same day and
            // moment, whichever comes first is used.
            var abertura = medicoes.FirstOrDefault(m => m.TanqueId == t.Id && m.Data == data && m.Momento == MomentoMedicao.Abertura);
            var fechOntem = medicoes.FirstOrDefault(m => m.TanqueId == t.Id && m.Data == ontem && m.Momento == MomentoMedicao.Fechamento);
            var fechHoje = medicoes.FirstOrDefault(m => m.TanqueId == t.Id && m.Data == data && m.Momento == MomentoMedicao.Fechamento);
            // An inactive tank still appears if it has any of the three readings.
            if (!t.Ativo && abertura is null && fechOntem is null && fechHoje is null) continue; // tanque desativado e sem medição: fora da página

            tanques.Add(new LmcTanque(
                t.Id, t.Numero, t.Capacidade,
                abertura?.Volume ?? fechOntem?.Volume,                 // sem abertura, vale o fechamento do dia anterior
                abertura is not null ? "medição de abertura"
                : fechOntem is not null ? "fechamento do dia anterior"
                : "sem medição",
                fechHoje?.Volume));                                    // pode ser nulo
        }

        // This is true only when every listed tank has its own opening reading. A tank opened from
        // yesterday's closing makes it false, and so does an empty tank list.
        var aberturaCompleta = tanques.Count > 0 && tanques.All(t => t.OrigemAbertura == "medição de abertura");
        decimal estoqueAbertura;

        if (aberturaCompleta)
        {
            // Every tank has an opening reading on this branch, so Abertura is set.
            estoqueAbertura = tanques.Sum(t => t.Abertura!.Value);
        }
        else
        {
            // Tanque sem medição de abertura: o estoque de abertura do dia é igual ao
            // fechamento da página do dia anterior.
            var anterior = db.LmcFechamentos.AsNoTracking()
                             .FirstOrDefault(l => l.ProdutoId == produtoId && l.Data == ontem);
            // Yesterday's stored page closing replaces the tank sum and counts as a complete
            // opening.
            if (anterior is not null)
            {
                estoqueAbertura = anterior.EstoqueFechamento;
                aberturaCompleta = true;
                avisos.Add("Estoque de abertura = fechamento da página do dia anterior (falta a medição de abertura de algum tanque).");
            }
            else
            {
                // This runs only with no stored page for yesterday. The tank sum is used as is,
                // and the warning lists the tanks flagged AberturaEstimada.
                estoqueAbertura = tanques.Sum(t => t.MedicaoInicial);     // estimado
                if (tanques.Count > 0)
                    avisos.Add($"Falta a medição de abertura de: {string.Join(", ", tanques.Where(t => t.AberturaEstimada).Select(t => t.Descricao))}.");
            }
        }

        // The closing sum needs a reading on every tank. For example, tanks at 1000 and null give
        // null, and the next warning names the second tank.
        decimal? somaFim = tanques.Count == 0 || !tanques.All(t => t.Fechamento is not null)
            ? null
            : tanques.Sum(t => t.Fechamento!.Value);
        if (somaFim is null && tanques.Count > 0)
            avisos.Add($"Falta a medição de fechamento de: {string.Join(", ", tanques.Where(t => t.Fechamento is null).Select(t => t.Descricao))}.");

        // Entradas de combustível
        var entradas = EntradasLmc(db, produtoId, ini, fim)
            .Include(m => m.Fornecedor)
            .OrderBy(m => m.Id)
            .ToList()
            .Select(m => new LmcEntrada(m.CriadoEm, m.Documento, m.Fornecedor?.Nome, m.Quantidade))
            .ToList();
        var volumeRecebido = entradas.Sum(e => e.Volume);

        // Vendas por bico (encerrantes)
        var bicos = db.Bicos.AsNoTracking().Include(b => b.Tanque)
                      .Where(b => tIds.Contains(b.TanqueId))
                      .OrderBy(b => b.Numero)
                      .ToList();
        var bIds = bicos.Select(b => b.Id).ToList();
        // Cancelled fills are excluded here and in both fallback queries below. The projection
        // loads only the five columns used.
        var abastecimentos = db.Abastecimentos.AsNoTracking()
            .Where(a => bIds.Contains(a.BicoId) && a.CriadoEm >= ini && a.CriadoEm < fim
                     && a.Status != StatusAbastecimento.Cancelado)
            .OrderBy(a => a.Id)
            .Select(a => new
            {
                a.BicoId,
                a.Status,
                a.Litros,
                a.EncerranteInicial,
                a.EncerranteFinal
            })
            .ToList();

        var linhas = new List<LmcBico>();
        foreach (var bico in bicos)
        {
            var ds = abastecimentos.Where(a => a.BicoId == bico.Id).ToList();

            decimal inicio, fim2;
            // With sales, the nozzle runs from the lowest initial meter to the highest final meter
            // of the day's fills. For example, fills 100→150 and 150→180 give 100 to 180.
            if (ds.Count > 0)
            {
                inicio = ds.Min(a => a.EncerranteInicial);
                fim2 = ds.Max(a => a.EncerranteFinal);
            }
            else
            {
                // An inactive nozzle with no sales that day is left off the page.
                if (!bico.Ativo) continue; // bico desativado e sem movimento: fora da página
                // sem venda no dia: o encerrante não anda
                var ultimo = db.Abastecimentos.AsNoTracking()
                               .Where(a => a.BicoId == bico.Id && a.CriadoEm < ini && a.Status != StatusAbastecimento.Cancelado)
                               .OrderByDescending(a => a.Id)
                               .Select(a => (decimal?)a.EncerranteFinal)
                               .FirstOrDefault();
                // The day's start meter is the last final meter before the day. Only if none
                // exists is the first initial meter after the day looked up, and failing both the
                // nozzle's current meter is used.
                decimal? proximo = ultimo is null
                    ? db.Abastecimentos
                        .Where(a => a.BicoId == bico.Id && a.CriadoEm >= fim && a.Status != StatusAbastecimento.Cancelado)
                        .OrderBy(a => a.Id)
                        .Select(a => (decimal?)a.EncerranteInicial)
                        .FirstOrDefault()
                    : null;
                inicio = ultimo ?? proximo ?? bico.EncerranteAtual;
                // Start equals end, so a nozzle with no sales shows no meter movement.
                fim2 = inicio;
            }

            var tot = ds.Sum(a => a.Litros);
            // Litres from fills with status Afericao are split out, and tot - afer is passed as
            // the remaining volume.
            var afer = ds.Where(a => a.Status == StatusAbastecimento.Afericao).Sum(a => a.Litros);
            linhas.Add(new LmcBico(bico.Id, bico.Numero, bico.Bomba, bico.Tanque.Numero, inicio, fim2, tot, afer, tot - afer, ds.Count));
        }

        var vendasBruto = linhas.Sum(l => l.Calculado);
        var afericoes   = linhas.Sum(l => l.Afericao);
        // Calibration litres are taken off the gross total, so they do not count as sales in the
        // balance.
        var vendido = vendasBruto - afericoes;

        if (linhas.Any(l => l.Divergente))
            avisos.Add("Há diferença entre encerrantes e abastecimentos registrados em algum bico (abastecimento cancelado no meio da sequência ou encerrante ajustado).");

        // ----- Balanço -----
        var estoqueEscritural = estoqueAbertura + volumeRecebido - vendido;
        // This is true only when the opening is incomplete and no tank has any opening figure,
        // either its own or yesterday's closing.
        var semAbertura = !aberturaCompleta && tanques.All(t => t.Abertura is null);

        // Measured minus book stock: a measured 11950 against 12000 gives −50, shown as a loss
        // below. It stays null without a full closing sum or without any opening.
        var perdasSobras = somaFim is { } medido && !semAbertura ? (decimal?)(medido - estoqueEscritural) : null;
        var fechado = db.LmcFechamentos.AsNoTracking().FirstOrDefault(l => l.ProdutoId == produtoId && l.Data == data);
        string? fechadoPor = null;

        if (fechado is not null && fechado.Fechado)
        {
          fechadoPor = db.Usuarios.Where(u => u.Id == fechado.UsuarioId).Select(u => u.Nome).FirstOrDefault();

            // The computed values are kept so they can be compared with the stored ones after the
            // overwrite.
            var (ea, rec, ven, es) = (estoqueAbertura, volumeRecebido, vendido, somaFim);

            estoqueAbertura  = fechado.EstoqueAbertura;
            volumeRecebido   = fechado.VolumeRecebido;
            vendido          = fechado.VolumeVendido;
            estoqueEscritural = fechado.EstoqueEscritural;
            somaFim          = fechado.EstoqueFechamento;
            perdasSobras     = fechado.PerdasSobras;
            aberturaCompleta = fechado.AberturaCompleta;

            // Earlier warnings describe live data, so they are dropped once the stored totals take
            // over. vendasBruto, afericoes and the nozzle rows keep their computed values.
            avisos.Clear();
            if (!aberturaCompleta)
                avisos.Add("Estoque de abertura incompleto no fechamento: faltava a medição de abertura de algum tanque (nem havia fechamento do dia anterior).");
            // The closing sum is compared as a nullable, so a live null against a stored value
            // also counts as a change.
            if (ea != estoqueAbertura || rec != volumeRecebido || ven != vendido || es != somaFim)
                avisos.Add(
                    $"Os lançamentos deste dia mudaram depois do fechamento (agora: abertura {ea.ToString("N3", PtBr)} · recebido {rec.ToString("N3", PtBr)} · vendido {ven.ToString("N3", PtBr)} · fechamento {es?.ToString("N3", PtBr) ?? "—"}). " +
                    "Valem os totais gravados no fechamento; um administrador pode reabrir e fechar de novo a página.");
        }

        // This is computed after the possible overwrite, so a closed page uses the stored opening
        // and receipts.
        var estoqueDisponivel = estoqueAbertura + volumeRecebido;

        var percentual = PercentualLmc(perdasSobras, vendido);
        var foraDaTolerancia = ForaDaTolerancia(perdasSobras, vendido, estoqueDisponivel, tolerancia);

        // With a non-zero difference and no sales there is nothing to take a percentage of, so it
        // is shown against available stock instead. For example, −50 against 10000 gives 0.50%.
        // Insert(0) puts this warning first.
        if (perdasSobras is { } pv && pv != 0 && vendido <= 0)
        {
            var sentido = pv < 0 ? "Perda" : "Sobra";
            avisos.Insert(0, estoqueDisponivel > 0
                ? $"{sentido} de {Math.Abs(pv).ToString("N3", PtBr)} {produto.Unidade} sem vendas no dia ({Math.Abs(Math.Round(pv / estoqueDisponivel * 100, 3)).ToString("N2", PtBr)}% do estoque disponível)"
                  + (foraDaTolerancia ? $" — acima da tolerância de {tolerancia.ToString("N2", PtBr)}%. Investigue (vazamento, medição, nota não lançada)." : ".")
                : $"{sentido} de {Math.Abs(pv).ToString("N3", PtBr)} {produto.Unidade} sem vendas nem estoque no dia. Investigue (vazamento, medição, nota não lançada).");
        }
        else if (foraDaTolerancia && percentual is not null)
        {
            // A negative perdasSobras is reported as a loss and anything else as a gain.
            avisos.Insert(0, $"{(perdasSobras < 0 ? "Perda" : "Sobra")} de {Math.Abs(percentual.Value).ToString("N2", PtBr)}% sobre as vendas — acima da tolerância de {tolerancia.ToString("N2", PtBr)}%. Investigue (vazamento, aferição da bomba, medição, nota não lançada).");
        }

        // FechadoEm falls back to CriadoEm when AtualizadoEm is null, and is set only for a closed
        // page.
        return new LmcPagina
        {
            ProdutoId = produtoId,
            Produto = produto.Nome,
            Unidade = produto.Unidade,
            CodigoAnp = produto.CodigoAnp,
            Data = data,
            Tanques = tanques,
            Entradas = entradas,
            Bicos = linhas,
            EstoqueAbertura = estoqueAbertura,
            AberturaCompleta = aberturaCompleta,
            VolumeRecebido = volumeRecebido,
            VendasBruto = vendasBruto,
            Afericoes = afericoes,
            VolumeVendido = vendido,
            EstoqueEscritural = estoqueEscritural,
            EstoqueFechamento = somaFim,
            PerdasSobras = perdasSobras,
            Percentual = percentual,
            Tolerancia = tolerancia,
            ForaTolerancia = foraDaTolerancia,
            Fechado = fechado?.Fechado == true,
            FechadoEm = fechado?.Fechado == true ? (fechado.AtualizadoEm ?? fechado.CriadoEm) : null,
            FechadoPor = fechadoPor,
            Observacao = fechado?.Observacao,
            Avisos = avisos
        };
        }
        finally
        {
            // db is disposed only when the caller passed dispose = true.
            if (dispose) db.Dispose();
        }
    }
}
