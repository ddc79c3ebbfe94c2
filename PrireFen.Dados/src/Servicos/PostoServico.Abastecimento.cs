using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Módulo POSTO (postos de combustível): registro de abastecimentos, cancelamento e conversão em aferição.
/// A conta do abastecimento (litros × preço) é pura — vive em <see cref="Calcular"/>, sem banco.
/// </summary>
public partial class PostoServico
{
    /// <summary>
    /// Exclui o bico (só se não tiver abastecimentos — os dados de venda ficam preservados).
    /// </summary>
    public void ExcluirBico(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        var bico = db.Bicos.Find(id) ?? throw new RegraNegocioException("Bico não encontrado.");
        // A dispensing in any status, including cancelled, blocks deletion.
        if (db.Abastecimentos.Any(a => a.BicoId == id))
            throw new RegraNegocioException("Este bico tem abastecimentos e não pode ser excluído. Inative-o em vez disso.");
        db.Bicos.Remove(bico);
        // The audit entry is added before SaveChanges, so the removal and its audit record are
        // written together.
        Auditoria.Registrar(db, usuarioId, "Bico excluído", "Bico " + bico.Numero, "Desktop");
        db.SaveChanges();
    }

    /// <summary>
    /// Calcula o abastecimento a partir do que o frentista informou.
    /// Em <see cref="ModoAbastecimento.Valor"/> os litros são derivados do total (±0,002 L) para que
    /// litros × preço bata com o total arredondado. Em Litros/Encerrante o preço × litros dá o total.
    /// </summary>
    public static CalculoAbastecimento Calcular(ModoAbastecimento modo, decimal quantia,
        decimal precoLitro, decimal encerranteInicial)
    {
        if (precoLitro <= 0)
            throw new RegraNegocioException("Este combustível está sem preço por litro. Defina o preço no cadastro do posto.");

        decimal litros;
        switch (modo)
        {
            case ModoAbastecimento.Valor:
                if (quantia <= 0) throw new RegraNegocioException("Informe o valor do abastecimento (R$).");
                var total = Math.Round(quantia, 2);
                // Math.Round on decimal rounds half to even by default. Example: price 5.79 and
                // total 50.00 give 50 / 5.79 = 8.63557…, which rounds to 8.636 L. Then 8.636 ×
                // 5.79 = 50.00244, which rounds back to 50.00.
                litros = Math.Round(total / precoLitro, 3);
                // Ajusta o arredondamento para o litro cujo (litros × preço) cai no MESMO valor já arredondado do total.
                foreach (var ajuste in new[] { 0m, -0.001m, 0.001m, -0.002m, 0.002m })
                {
                    var candidato = litros + ajuste;
                    // Candidates are tried in order, and the first litre value whose rounded line
                    // total equals the typed total wins. The > 0 guard stops a negative adjustment
                    // on a tiny amount from producing zero or negative litres. If no candidate
                    // matches, the rounded value stays and the total is recomputed below, so it
                    // may differ from the typed amount.
                    if (candidato > 0 && Math.Round(candidato * precoLitro, 2) == total) { litros = candidato; break; }
                }
                break;
            case ModoAbastecimento.Litros:
                litros = Math.Round(quantia, 3);
                // Rounding happens before the check, so 0.0004 becomes 0 and is rejected.
                if (litros <= 0) throw new RegraNegocioException("Informe a quantidade de litros.");
                break;
            case ModoAbastecimento.Encerrante:
                var final = Math.Round(quantia, 3);
                if (final < encerranteInicial)
                    throw new RegraNegocioException(
                        $"O encerrante final ({final.ToString("N3", PtBr)}) não pode ser menor que o inicial ({encerranteInicial.ToString("N3", PtBr)}).");
                // Example: initial reading 1000.500 and final 1040.250 give 39.750 L. A final
                // reading equal to the initial passes the check above and is rejected on the next
                // line.
                litros = final - encerranteInicial;
                if (litros <= 0) throw new RegraNegocioException("O encerrante final deve ser maior que o inicial.");
                break;
            default:
                throw new RegraNegocioException("Escolha como informar o abastecimento (valor, litros ou encerrante).");
        }

        // Proteção extra: não pode sair zero litros.
        if (litros <= 0) throw new RegraNegocioException("Quantidade de litros inválida.");

        // Litres are rounded to 3 places and the total to 2.
        var totalLinha = Math.Round(litros * precoLitro, 2);
        // Quantia muito pequena arredonda o total a zero — melhor avisar.
        if (totalLinha <= 0) throw new RegraNegocioException("O valor do abastecimento ficou zerado. Confira a quantidade.");

        // The final meter reading is always the initial reading plus litres. In Encerrante mode it
        // equals the typed final reading.
        return new CalculoAbastecimento(litros, precoLitro, totalLinha, encerranteInicial, encerranteInicial + litros);
    }

    /// <summary>Placa normalizada (só letras e números, maiúscula). Null/vazio = sem placa. Inválida = exceção.</summary>
    public static string? NormalizarPlaca(string? placa)
    {
        if (string.IsNullOrWhiteSpace(placa)) return null;
        // Separators are dropped and letters uppercased, so "abc-1d23" becomes "ABC1D23". The
        // fifth character may be a letter or a digit, which accepts both plate formats.
        var p = new string(placa.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Mercosul (LLLNLNN) e antiga (LLLNNNN) — aceita as duas.
        if (!Regex.IsMatch(p, @"^[A-Z]{3}[0-9][A-Z0-9][0-9]{2}$"))
            throw new RegraNegocioException("Placa inválida. Use o formato ABC1234 ou ABC1D23.");
        return p;
    }

    /// <summary>
    /// Registra um abastecimento direto (frentista na bomba). Trava a linha do bico
    /// (Postgres) no instante do registro para o encerrante não pular em abastecimentos
    /// simultâneos. Status Pendente (ou Aferição); o encerrante do bico avança já aqui.
    /// </summary>
    public Abastecimento Registrar(NovoAbastecimento req, int usuarioId, string origem = "Desktop", int? autorizadoPorId = null)
    {
        var placa = NormalizarPlaca(req.Placa);
        // A null Km matches neither pattern and is accepted. A given value must be within 0 to
        // 9,999,999.
        if (req.Km is < 0 or > 9_999_999) throw new RegraNegocioException("Quilometragem inválida.");
        using var db = Banco.Criar();
        // The FOR UPDATE lock below is held until this transaction ends. Any exception before
        // Commit disposes the transaction uncommitted, which rolls back both the meter advance and
        // the audit entry.
        using var tx = db.Database.BeginTransaction();

        // SELECT ... FOR UPDATE no bico: serializa o registro por bico — o segundo lê o
        // encerrante final do primeiro como inicial.
        var bico = db.Bicos.FromSqlInterpolated(
                $"SELECT * FROM bicos WHERE id = {req.BicoId} FOR UPDATE").SingleOrDefault()
            ?? throw new RegraNegocioException("Escolha o bico.");
        if (!bico.Ativo) throw new RegraNegocioException($"O bico {bico.Numero} está inativo.");

        var tanque = db.Tanques.Include(t => t.Produto).First(t => t.Id == bico.TanqueId);
        if (!tanque.Ativo) throw new RegraNegocioException($"O tanque {tanque.Numero} está inativo.");
        var produto = tanque.Produto;
        if (!produto.Ativo) throw new RegraNegocioException($"O combustível \"{produto.Nome}\" está inativo.");

        // Página do LMC do dia já fechada? Só um administrador reabre.
        var hoje = DateOnly.FromDateTime(DateTime.Now);
        // The closed-page check uses the machine's local date for today.
        if (TravarPaginaFechada(db, produto.Id, hoje))
            throw new RegraNegocioException($"A página do LMC de hoje de {produto.Nome} já foi fechada. Peça a um administrador para reabri-la.");

        // Aferição exige a autorização de um supervisor.
        var autorizacaoAfericao = req.Afericao
            ? " · autorizado por " + ExigirSupervisor(db, usuarioId, autorizadoPorId,
                "Registrar aferição exige a autorização de um supervisor.").Nome
            : "";

        // The starting meter reading comes from the nozzle row read under lock. A concurrent
        // registration on the same nozzle therefore starts from this one's final reading.
        var calc = Calcular(req.Modo, req.Quantia, produto.PrecoVenda, bico.EncerranteAtual);

        // Barreira contra valor digitado errado: mais litros do que cabe no tanque.
        if (calc.Litros > tanque.Capacidade)
            throw new RegraNegocioException(
                $"{calc.Litros.ToString("N3", PtBr)} {produto.Unidade} é mais do que cabe no tanque {tanque.Numero} ({tanque.Capacidade.ToString("N0", PtBr)}). Confira o valor digitado.");

        // Cliente do posto (anotação da venda).
        if (req.ClienteId is { } cid && !db.Clientes.Any(c => c.Id == cid && c.Ativo))
            throw new RegraNegocioException("Cliente não encontrado.");

        var a = new Abastecimento
        {
            BicoId = bico.Id,
            Litros = calc.Litros,
            PrecoLitro = calc.PrecoLitro,
            Total = calc.Total,
            EncerranteInicial = calc.EncerranteInicial,
            EncerranteFinal = calc.EncerranteFinal,
            FrentistaId = usuarioId,
            Status = req.Afericao ? StatusAbastecimento.Afericao : StatusAbastecimento.Pendente,
            Origem = "Manual",
            Placa = placa,
            Km = req.Km,
            ClienteId = req.ClienteId
        };
        db.Abastecimentos.Add(a);
        // The nozzle's meter advances in the same transaction as the insert, so both persist
        // together or not at all.
        bico.EncerranteAtual = calc.EncerranteFinal;

        Auditoria.Registrar(db, usuarioId,
            req.Afericao ? "Aferição registrada" : "Abastecimento registrado",
            $"Bico {bico.Numero} · {produto.Nome} · {calc.Litros.ToString("N3", PtBr)} {produto.Unidade} × {calc.PrecoLitro.ToString("N3", PtBr)} = {calc.Total.ToString("N2", PtBr)} · encerrante {calc.EncerranteInicial.ToString("N3", PtBr)} → {calc.EncerranteFinal.ToString("N3", PtBr)}" + (placa == null ? "" : " · placa " + placa) + autorizacaoAfericao, origem);
        db.SaveChanges(); // depois da auditoria, que grava na mesma transação
        tx.Commit();
        return a;
    }

    /// <summary>
    /// Cancela um abastecimento não cobrado: o encerrante do bico volta ao início só se ninguém
    /// abasteceu depois. Exige a autorização de um supervisor.
    /// Retorna se o encerrante foi revertido.
    /// </summary>
    public bool Cancelar(int abastecimentoId, string motivo, int usuarioId, int? autorizadoPorId = null, string origem = "Desktop")
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new RegraNegocioException("Informe o motivo do cancelamento.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var (a, bico, produto) = TravarAbastecimento(db, abastecimentoId);
        // Billed dispensings are undone through their sale, not here.
        if (a.Status == StatusAbastecimento.Finalizado)
            throw new RegraNegocioException($"O abastecimento {a.Id} já foi cobrado (venda {a.VendaId}). Para desfazer, cancele a venda.");
        if (a.Status == StatusAbastecimento.Cancelado) throw new RegraNegocioException("Este abastecimento já está cancelado.");
        // Página já fechada? O cancelamento não reabre sozinho.
        var dia = DiaLocal(a.CriadoEm);
        // The page checked is the local day of the original dispensing, not today.
        if (TravarPaginaFechada(db, produto.Id, dia))
            throw new RegraNegocioException($"A página do LMC de {dia:dd/MM/yyyy} de {produto.Nome} está fechada. Um administrador precisa reabri-la.");
        var sup = ExigirSupervisor(db, usuarioId, autorizadoPorId, "Cancelar abastecimento exige a autorização de um supervisor.");
        // The meter only rolls back when its current reading is still this dispensing's final
        // reading, meaning nothing was registered on the nozzle afterwards. Both rows are locked,
        // so this comparison cannot race with a new registration.
        var reverteu = bico.EncerranteAtual == a.EncerranteFinal;
        if (reverteu) bico.EncerranteAtual = a.EncerranteInicial;
        a.Status = StatusAbastecimento.Cancelado;
        Auditoria.Registrar(db, usuarioId, "Abastecimento cancelado",
            $"Nº {a.Id} · bico {bico.Numero} · {produto.Nome} · {a.Litros.ToString("N3", PtBr)} {produto.Unidade} · {a.Total.ToString("N2", PtBr)}"
            + (reverteu ? " · encerrante revertido" : " · encerrante mantido (há abastecimentos posteriores)")
            + " · autorizado por " + sup.Nome + " · motivo: " + motivo.Trim(), origem);
        db.SaveChanges();
        tx.Commit();
        return reverteu;
    }

    /// <summary>
    /// Converte um PENDENTE em aferição. Só muda o status — o encerrante fica intacto.
    /// Exige a autorização de um supervisor.
    /// </summary>
    public void ConverterEmAfericao(int abastecimentoId, int usuarioId, int? autorizadoPorId = null, string origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var (a, bico, produto) = TravarAbastecimento(db, abastecimentoId);
        // Only Pending can be converted, so cancelled, billed or already-calibration records are
        // refused.
        if (a.Status != StatusAbastecimento.Pendente)
            throw new RegraNegocioException("Só abastecimentos pendentes podem virar aferição.");
        var dia = DiaLocal(a.CriadoEm);
        if (TravarPaginaFechada(db, produto.Id, dia))
            throw new RegraNegocioException($"A página do LMC de {dia:dd/MM/yyyy} de {produto.Nome} está fechada.");
        var sup = ExigirSupervisor(db, usuarioId, autorizadoPorId, "Converter abastecimento em aferição exige a autorização de um supervisor.");
        a.Status = StatusAbastecimento.Afericao;
        Auditoria.Registrar(db, usuarioId, "Abastecimento convertido em aferição",
            $"Nº {a.Id} · bico {bico.Numero} · {a.Litros.ToString("N3", PtBr)} {produto.Unidade} · autorizado por {sup.Nome}", origem);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Marca um abastecimento PENDENTE como vendido (cobrado fora da fila do caixa). Só muda o
    /// status — litros e encerrante ficam como estão, e o LMC não se altera.
    /// </summary>
    public void Conferir(int abastecimentoId)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var (a, bico, produto) = TravarAbastecimento(db, abastecimentoId);
        if (a.Status != StatusAbastecimento.Pendente)
            throw new RegraNegocioException($"O abastecimento {a.Id} não está mais pendente ({StatusTexto(a.Status).ToLowerInvariant()}).");
        a.Status = StatusAbastecimento.Finalizado;
        a.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, null, "Abastecimento marcado como vendido",
            $"Nº {a.Id} · bico {bico.Numero} · {produto.Nome} · {a.Litros.ToString("N3", PtBr)} {produto.Unidade} · {a.Total.ToString("N2", PtBr)}");
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Trava as linhas do bico e do abastecimento (SELECT ... FOR UPDATE, com tracking) e lê o
    /// combustível do tanque do bico.
    /// </summary>
    private static (Abastecimento abastecimento, Bico bico, Produto produto) TravarAbastecimento(AppDbContext db, int id)
    {
        // The nozzle id is read without a lock so the nozzle row can be locked before the
        // dispensing row. Cancelar and ConverterEmAfericao both take their locks in this same
        // order.
        var bicoId = db.Abastecimentos.AsNoTracking().Where(a => a.Id == id).Select(a => (int?)a.BicoId).FirstOrDefault()
            ?? throw new RegraNegocioException("Abastecimento não encontrado.");
        var bico = db.Bicos.FromSqlInterpolated($"SELECT * FROM bicos WHERE id = {bicoId} FOR UPDATE").Single();
        // The dispensing is re-read under lock and with tracking, so the status checks see the
        // latest committed value and the status change is saved.
        var abast = db.Abastecimentos.FromSqlInterpolated($"SELECT * FROM abastecimentos WHERE id = {id} FOR UPDATE").Single();
        var produto = db.Tanques.Where(t => t.Id == bico.TanqueId).Select(t => t.Produto).Single();
        return (abast, bico, produto);
    }

    /// <summary>Abastecimentos PENDENTES: mais antigos primeiro, até <b>1000</b>.
    /// Opcionalmente só os de um frentista e/ou só os de hoje.</summary>
    public List<AbastecimentoInfo> ListarPendentes(int? frentistaId = null, bool somenteHoje = false)
    {
        using var db = Banco.Criar();
        var q = db.Abastecimentos.AsNoTracking().Where(a => a.Status == StatusAbastecimento.Pendente);
        if (frentistaId is { } fid) q = q.Where(a => a.FrentistaId == fid);
        // The range is half-open: it includes ini and excludes fim.
        if (somenteHoje) { var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today); q = q.Where(a => a.CriadoEm >= ini && a.CriadoEm < fim); }
        // Ordering by Id before Take returns the oldest 1000. Anything beyond that is left out.
        return Montar(db, q.OrderBy(a => a.Id).Take(1000));
    }

    /// <summary>Todos os abastecimentos do período (qualquer status), mais recentes primeiro — para conferência/cancelamento pelo admin.</summary>
    public List<AbastecimentoInfo> Listar(DateTime de, DateTime ate, StatusAbastecimento? status = null, int? bicoId = null, int limite = 3000)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        var q = db.Abastecimentos.AsNoTracking().Where(a => a.CriadoEm >= ini && a.CriadoEm < fim);
        if (status is { } s) q = q.Where(a => a.Status == s);
        if (bicoId is { } bid) q = q.Where(a => a.BicoId == bid);
        // Newest first, capped at limite rows.
        return Montar(db, q.OrderByDescending(a => a.Id).Take(limite));
    }

    /// <summary>
    /// Lê os abastecimentos marcados para cobrança, com bico, tanque e combustível, sem tracking —
    /// para a tela do PDV montar o carrinho. Falha se algum id não existe ou se algum já não está
    /// pendente (cobrado/cancelado/aferição).
    /// </summary>
    public List<Abastecimento> ParaCobranca(IReadOnlyList<int> ids)
    {
        // An empty selection is rejected before opening the database.
        if (ids.Count == 0) throw new RegraNegocioException("Selecione ao menos um abastecimento.");
        using var db = Banco.Criar();
        var achados = db.Abastecimentos.AsNoTracking()
            .Include(a => a.Bico).ThenInclude(b => b!.Tanque).ThenInclude(t => t!.Produto)
            .Where(a => ids.Contains(a.Id))
            .OrderBy(a => a.Id)
            .ToList();
        // Duplicate ids in the request come back as a single row, so the count is compared with
        // the distinct ids.
        if (achados.Count != ids.Distinct().Count()) throw new RegraNegocioException("Abastecimento não encontrado.");
        var fora = achados.FirstOrDefault(a => a.Status != StatusAbastecimento.Pendente);
        if (fora != null) throw new RegraNegocioException($"O abastecimento {fora.Id} não está mais pendente ({StatusTexto(fora.Status).ToLowerInvariant()}).");
        return achados;
    }
}
