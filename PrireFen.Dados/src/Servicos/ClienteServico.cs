using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class ClienteServico
{
    /// <summary>
    /// One signed ledger entry: a positive Valor raises the customer's debt and a negative one
    /// lowers it.
    /// </summary>
    private sealed class MovimentoDivida
    {
        public int ClienteId { get; init; }
        public decimal Valor { get; init; }
    }

    /// <summary>
    /// Net balance of one customer, the sum of that customer's MovimentoDivida values.
    /// </summary>
    private sealed class Divida
    {
        public int ClienteId { get; init; }
        public decimal Saldo { get; init; }
    }

    /// <summary>
    /// Razão unificado dos fiados. Entram os pagamentos fiado das vendas finalizadas, as vendas
    /// fiadas do modelo antigo (sem pagamentos) e, com sinal negativo, os recebimentos não estornados.
    /// </summary>
    private static IQueryable<MovimentoDivida> Movimentos(
        AppDbContext db, int? clienteId = null)
    {
        var pagamentosFiado = db.VendaPagamentos
            .Where(p => p.Forma == FormaPagamento.Fiado
                     && p.Venda.Status == StatusVenda.Concluida);
        // A legacy sale counts only while it has no payment rows, so a sale is never counted both
        // through its Total and through its fiado payments.
        var vendasLegadas = db.Vendas
            .Where(v => v.FormaPagamento == FormaPagamento.Fiado
                     && v.Status == StatusVenda.Concluida
                     && !v.Pagamentos.Any()); // vendas antes da reforma, ainda no modelo antigo
        var recebimentos = db.Recebimentos.Where(r => !r.Estornado);

        if (clienteId is int id)
        {
            pagamentosFiado = pagamentosFiado.Where(p => p.Venda.ClienteId == id);
            vendasLegadas = vendasLegadas.Where(v => v.ClienteId == id);
            recebimentos = recebimentos.Where(r => r.ClienteId == id);
        }
        else
        {
            // Without a customer filter, sales with no customer are dropped here because the
            // projection below reads ClienteId!.Value.
            pagamentosFiado = pagamentosFiado.Where(p => p.Venda.ClienteId != null);
            vendasLegadas = vendasLegadas.Where(v => v.ClienteId != null);
        }

        return pagamentosFiado
            .Select(p => new MovimentoDivida { ClienteId = p.Venda.ClienteId!.Value, Valor = p.Valor })
            .Concat(vendasLegadas
                .Select(v => new MovimentoDivida { ClienteId = v.ClienteId!.Value, Valor = v.Total }))
            .Concat(recebimentos
                .Select(r => new MovimentoDivida { ClienteId = r.ClienteId, Valor = -r.Valor }));
    }

    /// <summary>Saldo devedor por cliente, calculado uma vez para todos. Positivo = nos deve.</summary>
    private static IQueryable<Divida> Dividas(AppDbContext db)
        => Movimentos(db)
            .GroupBy(m => m.ClienteId)
            .Select(g => new Divida { ClienteId = g.Key, Saldo = g.Sum(m => m.Valor) });

    private static IQueryable<Cliente> Filtrar(IQueryable<Cliente> q, string? texto)
    {
        var t = texto?.Trim() ?? "";
        if (t.Length == 0) return q;

        // Com 3 dígitos ou mais o texto é tratado como busca por telefone ou documento.
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        // The digit branch is taken only when the text holds nothing but digits and these
        // separators. For example "(11) 9876" searches for "119876", while "Rua 123" falls through
        // to the name search.
        if (digits.Length >= 3 && t.All(c => char.IsAsciiDigit(c) || " ()-+./".Contains(c)))
        {
            // Only digits go into this pattern, so it needs no LIKE escaping.
            var d = "%" + digits + "%";
            return q.Where(c =>
                EF.Functions.Like(c.TelefoneDigitos!, d) ||
                EF.Functions.Like(c.Nome, d) ||
                (c.TelefoneDigitos == null && EF.Functions.Like(
                    c.Telefone.Replace("(", "").Replace(")", "").Replace("-", "")
                     .Replace(".", "").Replace(" ", ""), d)) ||
                EF.Functions.Like(
                    c.Documento.Replace(".", "").Replace("-", "").Replace("/", "")
                     .Replace(" ", ""), d));
        }

        // Busca por nome, sem diferenciar maiúsculas. Cada palavra tem que aparecer no nome.
        var palavras = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first six words become filters, and any further words are ignored.
        foreach (var pal in palavras.Take(6))
        {
            var like = "%" + Escapar(pal) + "%";
            q = q.Where(c => EF.Functions.ILike(c.Nome, like));
        }

        return q;
    }

    /// <summary>
    /// Backslash is the default LIKE escape character in PostgreSQL, so escaping it first keeps
    /// user input from acting as a wildcard.
    /// </summary>
    private static string Escapar(string s)
        => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    public List<ClienteSaldo> Listar(string? busca = null, bool somenteDevedores = false,
        int limite = int.MaxValue)
    {
        using var db = Banco.Criar();
        return somenteDevedores ? Devedores(db, busca, limite) : Ativos(db, busca, limite);
    }

    /// <summary>Quem está cadastrado como inativo não aparece aqui — para voltar a usar, é reativado.</summary>
    private static List<ClienteSaldo> Ativos(AppDbContext db, string? busca, int limite)
    {
        var q = Filtrar(db.Clientes.AsNoTracking().Where(c => c.Ativo), busca)
            .OrderBy(c => c.Nome)
            .ThenBy(c => c.Id)
            .AsQueryable();
        if (limite < int.MaxValue) q = q.Take(limite);
        return ComSaldo(db, q.ToList());
    }

    /// <summary>
    /// Devedores = clientes com saldo maior que zero. Como o saldo é calculado (não fica numa
    /// coluna), isso é feito no servidor: já traz só os endividados.
    /// </summary>
    private static List<ClienteSaldo> Devedores(AppDbContext db, string? busca, int limite)
    {
        // This does not filter on Ativo, so inactive customers who owe still appear. The inner
        // join drops customers with no ledger entries.
        var q = Filtrar(db.Clientes.AsNoTracking(), busca)
            .Join(Dividas(db), c => c.Id, d => d.ClienteId, (c, d) => new { c, d })
            .Where(x => x.d.Saldo > 0)
            .OrderBy(x => x.c.Nome).ThenBy(x => x.c.Id)
            .Select(x => new { x.c, x.d.Saldo });
        if (limite < int.MaxValue) q = q.Take(limite);
        return q.ToList().Select(x => new ClienteSaldo(x.c, x.Saldo)).ToList();
    }

    /// <summary>
    /// Monta a lista com saldo a partir de uma única consulta agregada, independente de
    /// quantos clientes.
    ///
    /// Quando a lista é pequena, o cálculo agregado vai limitado aos ids da lista. Com muitos
    /// clientes, uma consulta aberta é mais eficiente que uma lista enorme de parâmetros.
    /// </summary>
    private static List<ClienteSaldo> ComSaldo(AppDbContext db, List<Cliente> clientes)
    {
        var saldos = Dividas(db);
        // The balance query is limited to these ids only up to 1000 customers. Above that it
        // computes balances for everyone, and the extra rows are never used.
        if (clientes.Count <= 1000)
        {
            var ids = clientes.Select(c => c.Id).ToList();
            saldos = saldos.Where(d => ids.Contains(d.ClienteId));
        }

        // An empty list skips the query. Customers with no entries get a balance of 0 from
        // GetValueOrDefault.
        var porCliente = clientes.Count == 0
            ? new Dictionary<int, decimal>()
            : saldos.ToDictionary(d => d.ClienteId, d => d.Saldo);
        return clientes.Select(c => new ClienteSaldo(c, porCliente.GetValueOrDefault(c.Id))).ToList();
    }

    /// <summary>
    /// Busca para o PDV/celular. Cada palavra digitada precisa aparecer no nome, em qualquer
    /// ordem; com 3 dígitos ou mais, a busca é por telefone ou documento. Ordena primeiro os
    /// que começam pelo que foi digitado e corta no limite (entre 1 e 1000).
    /// </summary>
    public List<ClienteSaldo> Buscar(string? texto, bool somenteDevedores = false, int limite = 50)
    {
        // Values outside the range are clamped instead of rejected, so 0 becomes 1 and 5000
        // becomes 1000.
        limite = Math.Clamp(limite, 1, 1000);
        using var db = Banco.Criar();
        if (somenteDevedores) return Devedores(db, texto, limite);
        // The whole trimmed text is used as a prefix to rank names that start with it first. When
        // the text is empty the pattern is "%", which matches every name.
        var inicio = Escapar(texto?.Trim() ?? "") + "%";
        var lista = Filtrar(db.Clientes.AsNoTracking().Where(c => c.Ativo), texto)
            .OrderBy(c => EF.Functions.ILike(c.Nome, inicio) ? 0 : 1)
            .ThenBy(c => c.Nome)
            .ThenBy(c => c.Id)
            .Take(limite)
            .ToList();
        return ComSaldo(db, lista);
    }

    public Cliente? ObterAtivo(int id)
    {
        using var db = Banco.Criar();
        return db.Clientes.AsNoTracking().FirstOrDefault(c => c.Id == id && c.Ativo);
    }

    /// <summary>Quantos clientes devem e o total — feito no servidor, sem trazer a lista.</summary>
    public (int Qtd, decimal Valor) ResumoDevedores()
    {
        using var db = Banco.Criar();
        return ResumoDevedores(db);
    }

    internal static (int Qtd, decimal Valor) ResumoDevedores(AppDbContext db)
    {
        // Grouping on a constant gets the count and the sum in one query. When there are no
        // debtors FirstOrDefault returns null, and the method returns (0, 0).
        var total = Dividas(db).Where(d => d.Saldo > 0)
            .GroupBy(_ => 1)
            .Select(g => new { Qtd = g.Count(), Valor = g.Sum(d => d.Saldo) })
            .FirstOrDefault();
        return (total?.Qtd ?? 0, total?.Valor ?? 0);
    }

    /// <summary>Os que mais devem, já do banco e limitados.</summary>
    internal static List<ClienteSaldo> MaioresDevedores(AppDbContext db, int limite)
        => db.Clientes.AsNoTracking()
            .Join(Dividas(db), c => c.Id, d => d.ClienteId, (c, d) => new { c, d })
            .Where(x => x.d.Saldo > 0)
            .OrderByDescending(x => x.d.Saldo)
            .ThenBy(x => x.c.Nome).ThenBy(x => x.c.Id)
            .Select(x => new { x.c, x.d.Saldo })
            .Take(limite)
            .ToList().Select(x => new ClienteSaldo(x.c, x.Saldo)).ToList();

    /// <summary>
    /// Opens its own context and also runs the count query.
    /// </summary>
    public decimal TotalDevedor()
        => ResumoDevedores().Valor;

    /// <summary>Saldo devedor. Positivo = cliente nos deve. Negativo = ficou com crédito.</summary>
    public decimal Saldo(int clienteId)
        => Saldo(Banco.Criar(), clienteId, dispose: true);

    /// <summary>
    /// The public overload passes dispose: true, so it owns the context. Receber passes its own
    /// context so the balance is read inside its transaction.
    /// </summary>
    internal static decimal Saldo(AppDbContext db, int clienteId, bool dispose = false)
    {
        try
        {
            // The cast to decimal? makes an empty ledger return null and then 0, where a
            // non-nullable Sum would throw.
            return Movimentos(db, clienteId).Sum(m => (decimal?)m.Valor) ?? 0;
        }
        finally
        {
            if (dispose) db.Dispose();
        }
    }

    /// <summary>Posição de crédito não está disponível.</summary>
    public PosicaoCredito Posicao(int clienteId)
        => throw RecursoIndisponivel.Erro("Posição de crédito");

    public Cliente Salvar(Cliente dados, int? usuarioId)
    {
        if (string.IsNullOrWhiteSpace(dados.Nome))
            throw new RegraNegocioException("Informe o nome do cliente.");
        if (dados.LimiteFiado < 0)
            throw new RegraNegocioException("Limite inválido.");

        using var db = Banco.Criar();
        // Id 0 means a new customer. Otherwise Find loads a tracked row that gets updated.
        var c = dados.Id == 0
            ? new Cliente()
            : db.Clientes.Find(dados.Id) ?? throw new RegraNegocioException("Cliente não encontrado.");

        c.Nome = dados.Nome.Trim();
        c.Telefone = FornecedorServico.Limpo(dados.Telefone);
        c.TelefoneDigitos = Digitos(c.Telefone);
        c.Documento = FornecedorServico.Limpo(dados.Documento);
        c.LimiteFiado = dados.LimiteFiado;
        c.Ativo = dados.Ativo;
        if (dados.Id == 0) db.Clientes.Add(c);

        // The audit record is added before SaveChanges so that it is saved together with the
        // customer.
        Auditoria.Registrar(db, usuarioId, dados.Id == 0 ? "Cliente criado" : "Cliente alterado", c.Nome, "Desktop");
        db.SaveChanges();
        return c;
    }

    /// <summary>
    /// Só os dígitos do telefone (no máximo os 15 últimos), ou null se não houver nenhum.
    /// Quando a coluna é null, a busca por telefone usa o campo Telefone.
    /// </summary>
    internal static string? Digitos(string? telefone)
    {
        var d = new string((telefone ?? "").Where(char.IsAsciiDigit).ToArray());
        // Keeps the last 15 digits at most. For example, "+55 (11) 98765-4321" becomes
        // "5511987654321", which has 13 digits and is kept whole.
        return d.Length == 0 ? null : d[^Math.Min(15, d.Length)..];
    }

    public void Receber(int clienteId, decimal valor, FormaPagamento forma, int? caixaId, int usuarioId, string? obs)
    {
        // Arredonda aqui para o registro, o abatimento e o comprovante nunca divergirem nos centavos.
        valor = Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        // The check runs after rounding, so 0.004 becomes 0 and is rejected.
        if (valor <= 0) throw new RegraNegocioException("Informe o valor recebido.");
        if (forma == FormaPagamento.Fiado) throw new RegraNegocioException("Escolha como o cliente pagou.");
        if (!FormaPagamentoRegras.AceitaEmBaixa(forma))
            throw new RegraNegocioException("Forma de pagamento inválida para receber fiado.");
        if (caixaId == null && forma == FormaPagamento.Dinheiro)
            throw new RegraNegocioException("Abra o caixa para receber em dinheiro.");
        // "Devolução venda" é reservado para o que o PDV registra ao devolver uma venda fiada.
        if (forma == FormaPagamento.Devolucao && caixaId == null
            && obs?.Trim().StartsWith("Devolução venda ".Trim(), StringComparison.OrdinalIgnoreCase) == true)
            throw new RegraNegocioException(
                "Essa observação é reservada às devoluções do PDV. Escreva outra observação.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        // Trava o caixa antes do cliente, para não criar travas cruzadas.
        if (caixaId is int cxId) CaixaServico.TravarAberto(db, cxId);

        // Trava a linha do cliente: sem isso, dois recebimentos simultâneos leriam o mesmo saldo
        // e o fiado ficaria negativo.
        var cliente = db.Clientes.FromSqlInterpolated($"SELECT * FROM clientes WHERE id = {clienteId} FOR UPDATE")
            .SingleOrDefault();
        if (cliente == null) throw new RegraNegocioException("Cliente não encontrado.");
        // Sem checar `Ativo`: o fiado é recebido de qualquer cliente.

        var saldo = Saldo(db, clienteId);
        // A value equal to the balance is allowed and brings the debt to 0. When the balance is
        // zero or negative, every value is rejected.
        if (valor > saldo)
            throw new RegraNegocioException($"O valor é maior que a dívida do cliente ({saldo:C2}).");

        db.Recebimentos.Add(new Recebimento
        {
            ClienteId = clienteId, Valor = valor, Forma = forma,
            CaixaId = caixaId, UsuarioId = usuarioId, Observacao = FornecedorServico.Limpo(obs)
        });
        Auditoria.Registrar(db, usuarioId, "Recebimento de fiado",
            $"Cliente {clienteId} · {valor:N2} · {forma.Nome()}", "Desktop");
        db.SaveChanges();
        tx.Commit();
    }

    public List<LancamentoExtrato> Extrato(int clienteId)
    {
        using var db = Banco.Criar();
        // For sales with payment rows, only the fiado part is counted. For legacy sales, the whole
        // Total is counted.
        var vendas = db.Vendas.AsNoTracking()
            .Where(v => v.ClienteId == clienteId && v.Status == StatusVenda.Concluida
                     && (v.Pagamentos.Any(p => p.Forma == FormaPagamento.Fiado)
                      || (v.FormaPagamento == FormaPagamento.Fiado && !v.Pagamentos.Any())))
            .OrderByDescending(v => v.CriadoEm).Take(500)
            .Select(v => new
            {
                v.CriadoEm,
                Id = v.Id,
                Valor = v.Pagamentos.Any() ? v.Pagamentos.Where(p => p.Forma == FormaPagamento.Fiado).Sum(p => p.Valor) : v.Total
            })
            .ToList();

        var recebimentosDevolvidos = db.Recebimentos.AsNoTracking()
            .Where(r => r.ClienteId == clienteId && !r.Estornado)
            .Where(AbatimentoDevolucao.Eh)
            .OrderByDescending(r => r.CriadoEm).Take(500)
            .Select(r => new LancamentoExtrato(r.CriadoEm, "Devolução", 0, r.Valor))
            .ToList();

        var recebimentosNaoDevolvidos = db.Recebimentos.AsNoTracking()
            .Where(r => r.ClienteId == clienteId && !r.Estornado)
            .Where(AbatimentoDevolucao.NaoEh)
            .OrderByDescending(r => r.CriadoEm).Take(500)
            .Select(r => new LancamentoExtrato(r.CriadoEm, "Pagamento", 0, r.Valor))
            .ToList();

        recebimentosNaoDevolvidos.AddRange(recebimentosDevolvidos);

        // Each source is capped at its newest 500 rows. That is enough for the merged list to be
        // the newest 500 entries overall. Purchases put their amount in the first value column and
        // receipts in the second.
        return [.. vendas
            .Select(v => new LancamentoExtrato(v.CriadoEm, $"Compra nº {v.Id}", v.Valor, 0))
            .Concat(recebimentosNaoDevolvidos)
            .OrderByDescending(l => l.Data)
            .Take(500)];
    }
}
