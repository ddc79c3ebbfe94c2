using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Relatorios;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Contagem de inventário e lotes/validade — controle de estoque.</summary>
public partial class ControleEstoqueServico
{
    private const long TravaAberturaInventario = 424250L;

    /// <summary>Regra de ajuste do inventário, em português claro, para exibição.</summary>
    public const string RegraAjusteTexto =
        "Ao finalizar, o novo saldo de cada item contado é: contado + (saldo atual − saldo do sistema no "
        + "momento da contagem). Assim as vendas e entradas feitas durante a contagem são preservadas, sem "
        + "contar nenhuma duas vezes. Ao somar leituras, vale o saldo da primeira leitura do item. Se o "
        + "resultado for negativo, o saldo fica zero.";

    /// <summary>
    /// Numbers, money and dates are formatted in pt-BR whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // ============================================================ Inventário

    public InventarioResumo ObterInventario(int inventarioId)
        => ListarInventariosPorId(inventarioId)
            ?? throw new RegraNegocioException("Inventário não encontrado.");

    /// <summary>O resumo de um inventário, ou null quando ele não existe.</summary>
    public InventarioResumo? ListarInventariosPorId(int inventarioId)
    {
        using var db = Banco.Criar();
        return Resumos(db, db.Inventarios.AsNoTracking().Where(i => i.Id == inventarioId)).FirstOrDefault();
    }

    /// <summary>Inventários para a lista: os em contagem primeiro e depois os mais recentes. Sem
    /// <paramref name="incluirEncerrados"/>, só os em contagem.</summary>
    public List<InventarioResumo> ListarInventarios(bool incluirEncerrados = false, int limite = 200)
    {
        using var db = Banco.Criar();
        var q = db.Inventarios.AsNoTracking().Where(i => incluirEncerrados || i.Status == StatusInventario.EmContagem);
        return Resumos(db, q.OrderBy(i => i.Status != StatusInventario.EmContagem)
            .ThenByDescending(i => i.CriadoEm).ThenByDescending(i => i.Id).Take(limite));
    }

    /// <summary>Cabeçalhos da consulta, na ordem dela, com os totais dos itens (<see cref="Stats"/>) somados no
    /// banco: sobra e falta valem (contado − sistema na contagem) × custo atual do produto.</summary>
    private static List<InventarioResumo> Resumos(AppDbContext db, IQueryable<Inventario> q)
    {
        var cabecalhos = q.Select(i => new
        {
            i.Id, i.Descricao, i.Status, i.CategoriaId,
            Categoria = db.Categorias.Where(c => c.Id == i.CategoriaId).Select(c => c.Nome).FirstOrDefault(),
            i.CriadoEm, i.FinalizadoEm,
            Usuario = db.Usuarios.Where(u => u.Id == i.UsuarioId).Select(u => u.Nome).FirstOrDefault(),
            i.Observacao
        }).ToList();
        var ids = cabecalhos.Select(c => c.Id).ToList();
        var stats = (from it in db.InventarioItens.AsNoTracking()
                     join p in db.Produtos.AsNoTracking() on it.ProdutoId equals p.Id
                     where ids.Contains(it.InventarioId)
                     group new { it.Contado, it.SaldoSistema, p.PrecoCusto } by it.InventarioId into g
                     select new
                     {
                         Id = g.Key,
                         Total = g.Count(),
                         Contados = g.Sum(x => x.Contado != null ? 1 : 0),
                         Divergentes = g.Sum(x => x.Contado != null && x.Contado != x.SaldoSistema ? 1 : 0),
                         Sobras = g.Sum(x => x.Contado > x.SaldoSistema ? (x.Contado!.Value - x.SaldoSistema) * x.PrecoCusto : 0m),
                         Faltas = g.Sum(x => x.Contado < x.SaldoSistema ? (x.SaldoSistema - x.Contado!.Value) * x.PrecoCusto : 0m),
                     })
            .ToDictionary(x => x.Id, x => new Stats(x.Total, x.Contados, x.Divergentes, x.Sobras, x.Faltas));
        return cabecalhos.Select(c =>
        {
            var s = stats.GetValueOrDefault(c.Id);
            return new InventarioResumo(c.Id, c.Descricao, c.Status, c.CategoriaId, c.Categoria, c.CriadoEm, c.FinalizadoEm,
                c.Usuario, c.Observacao, s.Total, s.Contados, s.Divergentes, Math.Round(s.Sobras, 2), Math.Round(s.Faltas, 2));
        }).ToList();
    }

    /// <summary>Abre uma contagem, geral ou de uma categoria: lista os produtos ativos do escopo que controlam
    /// estoque, cada um com o saldo de agora (a primeira contagem do item grava o saldo daquele momento).
    /// Um escopo só tem um inventário em contagem por vez.</summary>
    public InventarioResumo NovoInventario(string? descricao, int? categoriaId, string? observacao, int usuarioId,
        string origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // Duas aberturas ao mesmo tempo esperam uma pela outra: a segunda já enxerga a primeira.
        db.Database.ExecuteSqlInterpolated($"SELECT pg_advisory_xact_lock({TravaAberturaInventario})");
        string? categoria = null;
        if (categoriaId is int cid)
            categoria = db.Categorias.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Nome).FirstOrDefault()
                ?? throw new RegraNegocioException("Categoria não encontrada.");
        if (db.Inventarios.Any(i => i.Status == StatusInventario.EmContagem && i.CategoriaId == categoriaId))
            throw new RegraNegocioException(categoria == null
                ? "Já há um inventário geral em contagem. Finalize ou cancele esse antes de abrir outro."
                : $"Já há um inventário da categoria {categoria} em contagem. Finalize ou cancele esse antes de abrir outro.");

        var inv = new Inventario
        {
            Descricao = Limpo(descricao, 100)
                ?? (categoria == null ? "Inventário geral" : "Inventário — " + categoria) + $" {DateTime.Now:dd/MM/yyyy}",
            CategoriaId = categoriaId, UsuarioId = usuarioId, Observacao = Limpo(observacao, 500),
            Status = StatusInventario.EmContagem
        };
        var produtos = ProdutoRegras.QueControlam(db.Produtos.AsNoTracking().Where(p => p.Ativo));
        if (categoriaId is int cat) produtos = produtos.Where(p => p.CategoriaId == cat);
        inv.Itens.AddRange(produtos.OrderBy(p => p.Id).Select(p => new { p.Id, p.EstoqueAtual }).ToList()
            .Select(p => new InventarioItem { ProdutoId = p.Id, SaldoSistema = p.EstoqueAtual }));
        db.Inventarios.Add(inv);
        // Grava antes da auditoria: o número do inventário vai no texto.
        db.SaveChanges();
        Auditoria.Registrar(db, usuarioId, "Inventário aberto",
            $"#{inv.Id} {inv.Descricao} · {(categoria == null ? "geral" : "categoria " + categoria)} · {inv.Itens.Count} item(ns)", origem);
        db.SaveChanges();
        tx.Commit();
        return ListarInventariosPorId(inv.Id)!;
    }

    /// <summary>Itens de um inventário, sem rastreamento.</summary>
    static IQueryable<InventarioItem> Itens(AppDbContext db, int inventarioId)
        => db.InventarioItens.AsNoTracking().Where(i => i.InventarioId == inventarioId);

    /// <summary>Projeção padrão dos itens para exibição — um lugar só, para o operador, o PDF e a busca
    /// enxergarem o mesmo produto.</summary>
    static IQueryable<ItemInventarioInfo> Projetar(AppDbContext db, IQueryable<InventarioItem> q) => q
        .Select(i => new ItemInventarioInfo(
            i.Id, i.InventarioId, i.ProdutoId,
            i.Produto.Codigo, i.Produto.CodigoBarras, i.Produto.Nome, i.Produto.Unidade,
            i.Produto.PrecoCusto, i.SaldoSistema, i.Contado, i.ContadoEm,
            db.Usuarios.Where(u => u.Id == i.UsuarioId).Select(u => u.Nome).FirstOrDefault(),
            i.Produto.EstoqueAtual));

    /// <summary>Filtra pelo código ou código de barras exatos, ou pelo nome/código que contém o termo.</summary>
    static IQueryable<InventarioItem> FiltrarBusca(IQueryable<InventarioItem> q, string termo)
    {
        var t = termo.Trim();
        // O curinga do LIKE também precisa ficar de fora: um "%" digitado sozinho casaria o catálogo
        // inteiro. O mesmo cuidado que o catálogo já tem na busca por nome.
        var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The exact comparisons use the trimmed term without escapes; only the ILIKE branches use
        // the pattern.
        return q.Where(i => i.Produto.Codigo == t || i.Produto.CodigoBarras == t
            || EF.Functions.ILike(i.Produto.Nome, padrao) || EF.Functions.ILike(i.Produto.Codigo, padrao));
    }

    public List<ItemInventarioInfo> ListarItens(int inventarioId,
        FiltroItensInventario filtro = FiltroItensInventario.Todos, string? busca = null, int limite = 100_000)
    {
        using var db = Banco.Criar();
        var q = Itens(db, inventarioId);
        q = filtro switch
        {
            FiltroItensInventario.Pendentes => q.Where(i => i.Contado == null),
            FiltroItensInventario.Contados => q.Where(i => i.Contado != null),
            // Mesma regra de Divergencia: sem contagem gravada não há divergência a apontar — item
            // pendente aparecia como divergente em relatório e finalização.
            FiltroItensInventario.Divergentes => q.Where(i => i.Contado != null && i.Contado != i.SaldoSistema),
            _ => q
        };
        if (!string.IsNullOrWhiteSpace(busca))
            q = FiltrarBusca(q, busca);
        // ProdutoId breaks ties between equal names, so a limited page is always cut at the same
        // point.
        return Projetar(db, q.OrderBy(i => i.Produto.Nome).ThenBy(i => i.ProdutoId).Take(limite)).ToList();
    }

    /// <summary>O item do produto dentro do inventário.</summary>
    public ItemInventarioInfo? ObterItem(int inventarioId, int produtoId)
    {
        using var db = Banco.Criar();
        return Projetar(db, Itens(db, inventarioId).Where(i => i.ProdutoId == produtoId)).FirstOrDefault();
    }

    /// <summary>Últimos itens contados, mais recentes primeiro — o operador vê o que acabou de bipar.</summary>
    public List<ItemInventarioInfo> UltimasContagens(int inventarioId, int limite = 15)
    {
        using var db = Banco.Criar();
        // Id breaks ties between counts recorded at the same instant.
        return Projetar(db, Itens(db, inventarioId).Where(i => i.ContadoEm != null)
            .OrderByDescending(i => i.ContadoEm).ThenByDescending(i => i.Id).Take(limite)).ToList();
    }

    /// <summary>Localiza no inventário o que o operador leu: código de barras, código, ou busca por nome.
    /// Código que não está no catálogo devolve vazio — o operador precisa cadastrar o produto antes.</summary>
    public List<ItemInventarioInfo> LocalizarParaContagem(int inventarioId, string termo, int limite = 30)
    {
        termo = (termo ?? "").Trim();
        if (termo.Length == 0)
            return [];
        using var db = Banco.Criar();
        // Contar um item de OUTRA categoria geraria divergência absurda na finalização (saldo "do
        // sistema" igual a zero). O escopo é o do cabeçalho, dono único da regra.
        var inv = db.Inventarios.AsNoTracking().FirstOrDefault(i => i.Id == inventarioId)
            ?? throw new RegraNegocioException("Inventário não encontrado.");
        // O que já está no inventário volta PRIMEIRO: o operador recontando um item escolhe a linha da
        // grade em vez de o sistema criar outra igual.
        var deInventario = Projetar(db, Itens(db, inventarioId)
            .Where(i => i.Produto.CodigoBarras == termo || i.Produto.Codigo == termo)
            .OrderBy(i => i.Produto.Nome)
            .Take(limite)).ToList();
        // If the exact code is already in the inventory, that line is returned and the parent-code
        // reading and name search are never tried.
        if (deInventario.Count > 0)
            return deInventario;
        // Código de um produto pai: devolve os itens filhos dele no inventário.
        var leitura = ResolvedorCodigo.Ler(db, termo);
        if (leitura?.Tipo == TipoLeitura.Pai && leitura.Produto != null)
        {
            return Projetar(db, Itens(db, inventarioId)
                .Where(i => i.Produto.PaiId == leitura.Produto.Id)
                .OrderBy(i => i.Produto.Nome)
                .Take(limite)).ToList();
        }
        var prod = leitura.Produto
            ?? db.Produtos.AsNoTracking().FirstOrDefault(p => p.CodigoBarras == termo || p.Codigo == termo);
        if (prod != null)
        {
            // Item já no inventário volta para ser conferido/contado.
            var existente = Projetar(db, Itens(db, inventarioId).Where(i => i.ProdutoId == prod.Id)).ToList();
            if (existente.Count > 0)
                return existente;
            // Item que ainda não está no inventário: respeita o escopo e entra na grade sem contagem.
            if (inv.CategoriaId != null && prod.CategoriaId != inv.CategoriaId)
                throw new RegraNegocioException($"\"{prod.Nome}\" não pertence à categoria deste inventário.");
            // Id 0 marks a line that is not stored yet. It is created on the first Contar, and the
            // stock shown doubles as the system balance.
            return [new ItemInventarioInfo(0, inventarioId, prod.Id, prod.Codigo, prod.CodigoBarras,
                prod.Nome, prod.Unidade, prod.PrecoCusto, prod.EstoqueAtual, null, null, null, prod.EstoqueAtual)];
        }
        // A one-character term is not searched by name, which would match most of the catalogue.
        if (termo.Length < 2)
            return [];
        // FiltrarBusca: o mesmo tratamento de "%" e "_" da busca do catálogo.
        return Projetar(db, FiltrarBusca(Itens(db, inventarioId), termo).OrderBy(i => i.Produto.Nome)
            .Take(limite)).ToList();
    }

    /// <summary>Registra a contagem de um item — o coletor envia uma a uma conforme o operador bipa.
    /// Sem <paramref name="somar"/> substitui o valor (correção); com, acumula (bipou duas vezes).</summary>
    public ItemInventarioInfo Contar(int inventarioId, int produtoId, decimal quantidade, bool somar,
        int usuarioId, string origem = "Desktop")
    {
        // Rounding happens before the checks, so a sum that rounds to 0 (for example 0.0004) is
        // rejected as empty.
        quantidade = Math.Round(quantidade, 3);
        if (quantidade < 0)
            throw new RegraNegocioException("A quantidade contada não pode ser negativa.");
        if (somar && quantidade == 0)
            throw new RegraNegocioException("Informe a quantidade a somar.");
        // The same ceiling applies to lot quantities in ValidarLote.
        if (quantidade > 99_999_999)
            throw new RegraNegocioException("Quantidade muito alta. Confira o valor digitado.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // FOR SHARE holds the inventory row until commit. A finalization or cancellation, which
        // takes FOR UPDATE, waits for this count to finish instead of closing the inventory under
        // it. ToList runs the locking SELECT unchanged, without FirstOrDefault composed on top of
        // it.
        var inv = db.Inventarios.FromSqlInterpolated($"SELECT * FROM inventarios WHERE id = {inventarioId} FOR SHARE")
            .AsNoTracking().ToList().FirstOrDefault()
            ?? throw new RegraNegocioException("Inventário não encontrado.");
        ExigirAberto(inv);
        // O SALDO DO SISTEMA: gravar o que o sistema tinha no momento da contagem (na primeira contagem
        // do item) — a finalização compara depois com o saldo ATUAL, então movimentos feitos durante a
        // contagem são preservados. Somando leituras no item, o saldo antigo fica intacto.
        // UPDATE sem linha afetada: o item ainda não está no inventário e entra na grade.
        var produto = db.Produtos.FromSqlInterpolated($"SELECT * FROM produtos WHERE id = {produtoId} FOR SHARE")
            .AsNoTracking().ToList().FirstOrDefault()
            ?? throw new RegraNegocioException("Produto não encontrado.");
        var saldoSistema = produto.EstoqueAtual;
        var agora = DateTime.UtcNow;
        // The UPDATE runs first; zero rows affected means the product has no line in this
        // inventory yet. When summing onto a line that already has a count, saldo_sistema keeps
        // the value from the first reading; otherwise it takes the stock read now. Example: first
        // reading 10 with stock 12 stores 12. A later summed reading of 3 makes contado 13 and
        // saldo_sistema stays 12.
        if (db.Database.ExecuteSqlInterpolated($@"UPDATE inventario_itens
   SET contado = CASE WHEN {somar} THEN COALESCE(contado, 0) + {quantidade} ELSE {quantidade} END,
       saldo_sistema = CASE WHEN {somar} AND contado IS NOT NULL THEN saldo_sistema ELSE {saldoSistema} END,
       contado_em = {agora}, usuario_id = {usuarioId}
 WHERE inventario_id = {inventarioId} AND produto_id = {produtoId}") == 0)
        {
            // O item novo precisa respeitar o MESMO escopo do inventário: contar um item fora da
            // categoria criaria um item que zera, quando finalizado, o saldo de um produto fora do escopo.
            if (inv.CategoriaId is int invCat && produto.CategoriaId != invCat)
                throw new RegraNegocioException($"\"{produto.Nome}\" não pertence à categoria deste inventário.");
            // Upsert pelo UNIQUE (inventario_id, produto_id): se outra contagem inseriu o item no meio
            // tempo, a correção é atômica no banco, com a mesma regra do UPDATE acima.
            db.Database.ExecuteSqlInterpolated($@"INSERT INTO inventario_itens (inventario_id, produto_id, saldo_sistema, contado, contado_em, usuario_id)
VALUES ({inventarioId}, {produtoId}, {produto.EstoqueAtual}, {quantidade}, {agora}, {usuarioId})
ON CONFLICT (inventario_id, produto_id) DO UPDATE
   SET contado = CASE WHEN {somar} THEN COALESCE(inventario_itens.contado, 0) + EXCLUDED.contado ELSE EXCLUDED.contado END,
       saldo_sistema = CASE WHEN {somar} AND inventario_itens.contado IS NOT NULL
                            THEN inventario_itens.saldo_sistema ELSE EXCLUDED.saldo_sistema END,
       contado_em = EXCLUDED.contado_em, usuario_id = EXCLUDED.usuario_id");
        }
        tx.Commit();
        // The line is read back after the commit so the caller gets the stored values, including a
        // sum made by another device.
        return Projetar(db, Itens(db, inventarioId).Where(i => i.ProdutoId == produtoId)).First();
    }

    /// <summary>Zera a contagem de um item (bipou errado, recontagem). Volta a ficar pendente; devolve a linha
    /// como ficou (null se o produto não está no inventário).</summary>
    public ItemInventarioInfo? LimparContagem(int inventarioId, int produtoId, int usuarioId)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirAberto(db.Inventarios.FromSqlInterpolated($"SELECT * FROM inventarios WHERE id = {inventarioId} FOR SHARE")
            .AsNoTracking().ToList().FirstOrDefault()
            ?? throw new RegraNegocioException("Inventário não encontrado."));
        // saldo_sistema is left as it was. Because contado becomes NULL, the next count, summed or
        // not, overwrites it with the stock at that time.
        db.Database.ExecuteSqlInterpolated($@"UPDATE inventario_itens SET contado = NULL, contado_em = NULL, usuario_id = {usuarioId} WHERE inventario_id = {inventarioId} AND produto_id = {produtoId}");
        tx.Commit();
        return Projetar(db, Itens(db, inventarioId).Where(i => i.ProdutoId == produtoId)).FirstOrDefault();
    }

    private static void ExigirAberto(Inventario inv)
    {
        if (inv.Status == StatusInventario.Finalizado)
            throw new RegraNegocioException("Este inventário já foi finalizado. A contagem não pode mais ser alterada.");
        if (inv.Status == StatusInventario.Cancelado)
            throw new RegraNegocioException("Este inventário foi cancelado.");
    }

    /// <summary>Encerra o inventário e AJUSTA o estoque dos itens contados para o saldo encontrado.
    /// O ajuste gera um movimento por item (tipo Inventario), e o que não foi contado é zerado só se o
    /// usuário pedir — inventário parcial (só um corredor) não deve zerar o resto do catálogo.</summary>
    public ResultadoInventario FinalizarInventario(int inventarioId, bool zerarNaoContados, int usuarioId,
        string origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // Trava a linha do inventário (FOR UPDATE): duas finalizações simultâneas não ajustam o estoque
        // duas vezes.
        var inv = db.Inventarios.FromSqlInterpolated($"SELECT * FROM inventarios WHERE id = {inventarioId} FOR UPDATE")
            .SingleOrDefault()
            ?? throw new RegraNegocioException("Inventário não encontrado.");
        ExigirAberto(inv);
        var itens = db.InventarioItens.Where(i => i.InventarioId == inventarioId).ToList();
        // When uncounted items are being zeroed, an inventory with nothing counted is still
        // accepted, because every item gets zeroed.
        if (!zerarNaoContados && itens.All(i => i.Contado == null))
            throw new RegraNegocioException("Nenhum item foi contado. Conte ao menos um produto ou cancele o inventário.");

        var agora = DateTime.UtcNow;
        var naoContados = 0;
        var idsZerados = new HashSet<int>();   // itens zerados por não terem sido contados
        if (zerarNaoContados)
            foreach (var i in itens.Where(i => i.Contado == null))
            {
                i.Contado = 0;
                i.ContadoEm = agora;
                i.UsuarioId = usuarioId;
                idsZerados.Add(i.Id);
                naoContados++;
            }

        // Ajuste real de cada item contado que divergiu do saldo atual — movimento rastreável por item.
        // O que vale é o delta do próprio operador (contado − sistema da contagem) somado ao estoque
        // ATUAL — as vendas ocorridas durante a contagem ficam preservadas.
        var ordenados = itens.Where(i => i.Contado != null).OrderBy(i => i.ProdutoId).ToList();
        // Products are locked once each, in ascending id order. Every finalization then takes its
        // locks in the same order, so two concurrent ones wait on each other instead of
        // deadlocking.
        var prods = MotorEstoque.Travar(db, ordenados.Select(i => i.ProdutoId).Distinct().OrderBy(i => i).ToArray()); // ordem única contra deadlock
        var ajustados = 0;
        var abaixoDeZero = 0;
        decimal sobras = 0, faltas = 0;
        var doc = $"INV {inv.Id}";
        foreach (var i in ordenados)
        {
            // Products missing from the lock result or not stock-controlled get no adjustment, but
            // they still count toward ordenados.Count in the summary.
            if (!prods.TryGetValue(i.ProdutoId, out var p) || !MotorEstoque.Controla(p))
                continue;
            // Item zerado por não ter sido contado: a referência é o estoque atual, e o novo saldo fica zero.
            if (idsZerados.Contains(i.Id))
                i.SaldoSistema = p.EstoqueAtual;
            // Regra relativa: contado + (estoque atual − sistema na contagem).
            var novo = i.Contado!.Value + (p.EstoqueAtual - i.SaldoSistema);
            // The clamp happens when sales after the count exceeded what was counted. Example:
            // counted 2, reference 12, stock now 5 gives −5, and the new balance is 0. The
            // occurrence is reported in abaixoDeZero and in the movement note.
            var limitado = novo < 0;
            if (limitado) { abaixoDeZero++; novo = 0; }
            // Rounding after the clamp means the equality test below skips products whose
            // difference is only below four decimal places.
            novo = Math.Round(novo, 4);
            if (novo == p.EstoqueAtual)
                continue;
            var diferenca = novo - p.EstoqueAtual;
            if (diferenca > 0) sobras += diferenca * p.PrecoCusto;
            else faltas += -diferenca * p.PrecoCusto;
            // Lots are consumed only when stock goes down. An increase leaves the extra units
            // outside any lot.
            if (diferenca < 0 && p.ControlaLote)
                LotesFefo.Consumir(db, p.Id, -diferenca);
            // Quantidade holds the new absolute balance, not the difference; the difference is
            // SaldoPosterior − SaldoAnterior.
            var mov = new MovimentoEstoque
            {
                Produto = p, Tipo = TipoMovimento.Inventario, Quantidade = novo,
                SaldoAnterior = p.EstoqueAtual, SaldoPosterior = novo, CustoUnitario = p.PrecoCusto,
                Documento = doc, Motivo = MotivoMovimento.Inventario, UsuarioId = usuarioId, Origem = origem,
                Observacao = $"Inventário #{inv.Id}: contado {Q(i.Contado.Value)}, sistema na contagem {Q(i.SaldoSistema)}"
                             + (limitado ? " (vendas depois da contagem superaram o contado: saldo limitado a zero)" : "")
            };
            db.MovimentosEstoque.Add(mov);
            p.EstoqueAtual = novo;
            p.AtualizadoEm = agora;
            // O acerto do inventário também move o saldo dos depósitos — o mesmo espelho do estoque:
            // contou o que tem, o depósito reflete.
            EstoqueDepositos.Anotar(mov, EstoqueDepositos.Sincronizar(db, p));
            ajustados++;
        }

        inv.Status = StatusInventario.Finalizado;
        inv.FinalizadoEm = agora;
        inv.AtualizadoEm = agora;
        var resumo = $"{ordenados.Count} item(ns) contado(s), {ajustados} ajuste(s)"
                     + (naoContados > 0 ? $", {naoContados} não contado(s) zerado(s)" : "")
                     + $" · sobras {M(Math.Round(sobras, 2))} · faltas {M(Math.Round(faltas, 2))}";
        // The summary is appended to any existing note, and the whole text is cut to 500
        // characters.
        inv.Observacao = Limpo(string.IsNullOrWhiteSpace(inv.Observacao) ? resumo : $"{inv.Observacao} | {resumo}", 500);

        Auditoria.Registrar(db, usuarioId, "Inventário finalizado",
            $"#{inv.Id} {inv.Descricao} · {resumo}", origem);
        Gravar(db);
        tx.Commit();
        return new ResultadoInventario(ajustados, naoContados, Math.Round(sobras, 2), Math.Round(faltas, 2), abaixoDeZero);
    }

    /// <summary>Cancela um inventário aberto sem mexer no estoque (engano no escopo, abriu errado).</summary>
    public void CancelarInventario(int inventarioId, string? motivo, int usuarioId, string origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // Trava o cabeçalho contra uma finalização simultânea.
        var inv = db.Inventarios.FromSqlInterpolated($"SELECT * FROM inventarios WHERE id = {inventarioId} FOR UPDATE")
            .SingleOrDefault()
            ?? throw new RegraNegocioException("Inventário não encontrado.");
        ExigirAberto(inv);
        inv.Status = StatusInventario.Cancelado;
        // Cancelling also stamps FinalizadoEm, so an inventory that was closed either way has a
        // closing time.
        inv.FinalizadoEm = DateTime.UtcNow; // data do encerramento (cancelado); AtualizadoEm recebe o mesmo instante
        inv.AtualizadoEm = inv.FinalizadoEm;
        var m = Limpo(motivo, 300);
        // The cancellation text goes before any earlier note, and the whole text is cut to 500
        // characters.
        inv.Observacao = Limpo("Cancelado" + (m == null ? "" : ": " + m)
                               + (string.IsNullOrWhiteSpace(inv.Observacao) ? "" : " | " + inv.Observacao), 500);
        Auditoria.Registrar(db, usuarioId, "Inventário cancelado", $"#{inv.Id} {inv.Descricao}" + (m == null ? "" : " · " + m), origem);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Relatório dos itens de um inventário (só divergências por padrão — é o que interessa
    /// depois de contar). Colunas + linhas + resumo → PDF/Excel/CSV pelo motor existente.</summary>
    public PrireFen.Dados.Relatorios.Relatorio RelatorioInventario(int inventarioId, bool somenteDivergencias = true)
    {
        var inv = ObterInventario(inventarioId);
        // The lines follow the filter, but the summary figures come from the inventory header and
        // cover all of its items.
        var itens = ListarItens(inventarioId, somenteDivergencias ? FiltroItensInventario.Divergentes : FiltroItensInventario.Todos);
        var r = new PrireFen.Dados.Relatorios.Relatorio
        {
            Titulo = (somenteDivergencias ? "Divergências do inventário #" : "Inventário #") + inv.Id,
            Periodo = $"{inv.Descricao} · {inv.Escopo} · {inv.StatusTexto} · aberto em "
                      + $"{inv.CriadoEm.ToLocalTime():dd/MM/yyyy HH:mm}"
                      + (inv.FinalizadoEm is { } f ? $" · encerrado em {f.ToLocalTime():dd/MM/yyyy HH:mm}" : "")
        };
        r.Colunas.AddRange(new[]
        {
            new Coluna("Código", Formato.Texto, 0.9), new Coluna("Produto", Formato.Texto, 2.8), new Coluna("Un", Formato.Texto, 0.5),
            new Coluna("Sistema (na contagem)", Formato.Quantidade, 1), new Coluna("Contado", Formato.Quantidade, 0.8),
            new Coluna("Diferença", Formato.Quantidade, 0.8), new Coluna("Custo un.", Formato.Moeda, 0.8),
            new Coluna("Valor dif.", Formato.Moeda, 0.9), new Coluna("Contado por", Formato.Texto, 1.1), new Coluna("Em", Formato.DataHora, 1.1)
        });
        foreach (var it in itens)
            r.Linhas.Add([it.Codigo, it.Produto, it.Unidade, it.SaldoSistema, it.Contado,
                          it.Diferenca, it.Custo, it.ValorDiferenca, it.Usuario, it.ContadoEm]);
        r.Resumo.Add(("Itens", inv.Total.ToString("N0", PtBr)));
        r.Resumo.Add(("Contados", inv.ProgressoTexto));
        r.Resumo.Add(("Com divergência", inv.Divergentes.ToString("N0", PtBr)));
        r.Resumo.Add(("Sobras (custo)", M(inv.ValorSobras)));
        r.Resumo.Add(("Faltas (custo)", M(inv.ValorFaltas)));
        r.Resumo.Add(("Saldo líquido", M(inv.ValorLiquido)));
        r.Resumo.Add(("Regra", "novo saldo = contado + (saldo atual − saldo na contagem)"));
        r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
        return r;
    }

    /// <summary>Totais de um inventário contra o catálogo — o mesmo cálculo dos itens contados na lista
    /// de inventários, agrupado.</summary>
    private readonly record struct Stats(int Total, int Contados, int Divergentes, decimal Sobras, decimal Faltas);

    // ============================================================ Lotes, validade e perdas

    /// <summary>Rótulo de exibição do motivo — para que a UI escreva "Quebra" e o movimento siga gravando
    /// o texto livre que os relatórios de CMV/histórico já conhecem.</summary>
    public static string NomeMotivo(MotivoMovimento m) => m switch
    {
        MotivoMovimento.Perda => "Perda",
        MotivoMovimento.Quebra => "Quebra / avaria",
        MotivoMovimento.Vencimento => "Vencimento",
        MotivoMovimento.Furto => "Furto / roubo",
        MotivoMovimento.Consumo => "Uso interno",
        MotivoMovimento.Devolucao => "Devolução",
        MotivoMovimento.Transferencia => "Transferência",
        MotivoMovimento.Inventario => "Inventário",
        MotivoMovimento.Producao => "Produção",
        MotivoMovimento.Calibracao => "Aferição",
        MotivoMovimento.Fracionamento => "Dividir ou cortar produto",
        MotivoMovimento.DevolucaoFornecedor => "Devolução ao fornecedor",
        MotivoMovimento.SaldoInicial => "Saldo inicial",
        MotivoMovimento.Cortesia => "Cortesia",
        _ => "—"
    };

    /// <summary>Motivos que fazem sentido numa PERDA de saldo. Transferência fica de fora: é movimento
    /// entre depósitos, não perda.</summary>
    public static readonly IReadOnlyList<MotivoMovimento> MotivosPerda =
    [
        MotivoMovimento.Quebra, MotivoMovimento.Vencimento, MotivoMovimento.Perda,
        MotivoMovimento.Furto, MotivoMovimento.Consumo, MotivoMovimento.DevolucaoFornecedor,
        MotivoMovimento.Fracionamento, MotivoMovimento.Cortesia
    ];

    private static readonly MotivoMovimento[] MotivosPerdaArr = [.. MotivosPerda];

    /// <summary>
    /// Shows up to three decimals with no trailing zeros, for example 2.5 prints as "2,5".
    /// </summary>
    private static string Q(decimal v) => v.ToString("0.###", PtBr);
    private static string M(decimal v) => v.ToString("C2", PtBr);
    private static string D(DateOnly d) => d.ToString("dd/MM/yyyy", PtBr);
    /// <summary>
    /// Today's date comes from the local clock, while the stored timestamps are UTC.
    /// </summary>
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Returns null for null or blank input. Otherwise the text is trimmed first and then cut to
    /// max characters.
    /// </summary>
    private static string? Limpo(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Trava o produto (SELECT ... FOR UPDATE) para conferir o saldo e gravar o movimento com
    /// segurança contra outra venda em paralelo.</summary>
    private static Produto TravarProduto(AppDbContext db, int produtoId) =>
        MotorEstoque.Travar(db, [produtoId]).GetValueOrDefault(produtoId)
        ?? throw new RegraNegocioException("Produto não encontrado.");

    /// <summary>SaveChanges que traduz violação de constraint em mensagem de operação (CHECK de lote e
    /// UNIQUE (produto_id, numero)).</summary>
    private static void Gravar(AppDbContext db)
    {
        // Confere o saldo antes de gravar.
        EstoqueServico.ExigirSaldoValido(db);
        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23514" } pg)
        {
            var msg = pg.ConstraintName == "ck_lotes_quantidade_nao_negativa"
                ? "O saldo do lote não pode ficar negativo."
                : "Operação recusada pelas regras do banco de dados: " + pg.ConstraintName;
            throw new RegraNegocioException(msg);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException("Já existe um lote com este número para o produto.");
        }
    }

    /// <summary>Liga ou desliga o controle de lote e validade de um produto. Ligando no meio da operação:
    /// o saldo atual fica como "sem lote" até que se identifique cada lote pela entrada de lote.</summary>
    public void DefinirControleLote(int produtoId, bool controla, int usuarioId, string origem = "Desktop")
    {
        using var db = Banco.Criar();
        var p = db.Produtos.Find(produtoId) ?? throw new RegraNegocioException("Produto não encontrado.");
        // Setting the same state again does nothing and writes no audit entry.
        if (p.ControlaLote == controla) return;
        p.ControlaLote = controla;
        p.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, controla ? "Controle de lote ativado" : "Controle de lote desativado",
            $"{p.Codigo} {p.Nome}", origem);
        db.SaveChanges();
    }

    // ---------------------------------------------------------------- Entrada de lote

    /// <summary>Registra a entrada de um lote de mercadoria: aumenta o lote (ou cria, se o número ainda não
    /// existir para o produto) e aumenta o estoque. <paramref name="somenteIdentificar"/> só classifica
    /// saldo que já estava na prateleira, sem movimento nem custo médio.</summary>
    public Lote EntradaLote(int produtoId, string numero, DateOnly? fabricacao, DateOnly? validade,
        decimal quantidade, decimal? custoUnitario, string? documento, string? observacao, int usuarioId,
        string origem = "Desktop", bool somenteIdentificar = false)
    {
        numero = ValidarLote(numero, fabricacao, validade, ref quantidade, somenteIdentificar);
        if (custoUnitario is < 0)
            throw new RegraNegocioException("Custo unitário inválido.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = TravarProduto(db, produtoId);
        if (!p.ControlaLote)
            throw new RegraNegocioException($"O produto \"{p.Nome}\" não controla lote. Ative o controle de lote antes.");
        // Entrada de lote é recebimento: em posto de combustível exige o LMC aberto.
        if (!somenteIdentificar)
            PostoServico.ExigirLmcAbertoParaEntrada(db, [p]);
        if (somenteIdentificar)
        {
            // Classificar saldo que já estava na prateleira — some só o que ainda não está identificado.
            var jaIdentificado = db.Lotes.Where(l => l.ProdutoId == produtoId && l.Ativo).Sum(l => (decimal?)l.Quantidade) ?? 0;
            // Only the balance not yet assigned to active lots can be identified. Example: stock
            // 50 with 30 already in lots allows at most 20.
            var aIdentificar = p.EstoqueAtual - jaIdentificado;
            if (quantidade > aIdentificar)
                throw new RegraNegocioException(aIdentificar <= 0
                    ? $"Todo o saldo de \"{p.Nome}\" ({Q(p.EstoqueAtual)} {p.Unidade}) já está identificado em lotes."
                    : $"Só há {Q(aIdentificar)} {p.Unidade} de \"{p.Nome}\" sem lote identificado.");
        }
        // SomarAoLote saves inside this transaction, so lote.Id already exists when the stock
        // movement below is linked to it.
        var lote = SomarAoLote(db, produtoId, numero, fabricacao, validade, quantidade); // trava a linha do lote
        var obs = Limpo(observacao, 450);
        if (!somenteIdentificar)
            EstoqueServico.Aplicar(db, p, TipoMovimento.Entrada, quantidade, custoUnitario,
                Limpo(documento, 60), TextoLote(lote) + (obs == null ? "" : " — " + obs), usuarioId, origem).LoteId = lote.Id;
        Auditoria.Registrar(db, usuarioId, somenteIdentificar ? "Lote identificado (saldo existente)" : "Entrada de lote",
            $"{p.Codigo} {p.Nome} · lote {numero} · {Q(quantidade)} {p.Unidade}" + (lote.Validade is { } v ? " · validade " + D(v) : ""), origem);
        Gravar(db);
        tx.Commit();
        return lote;
    }

    /// <summary>Validação dos dados do lote (compartilhada entre a entrada e o ajuste de lote).</summary>
    internal static string ValidarLote(string? numero, DateOnly? fabricacao, DateOnly? validade, ref decimal quantidade,
        bool somenteIdentificar = false)
    {
        // Lot numbers are stored in upper case, so "ab1" and "AB1" refer to the same lot.
        var n = (numero ?? "").Trim().ToUpperInvariant();
        quantidade = Math.Round(quantidade, 3);
        if (n.Length == 0) throw new RegraNegocioException("Informe o número do lote.");
        if (n.Length > 40) throw new RegraNegocioException("O número do lote pode ter no máximo 40 caracteres.");
        if (quantidade <= 0) throw new RegraNegocioException("A quantidade deve ser maior que zero.");
        if (quantidade > 99_999_999)
            throw new RegraNegocioException("Quantidade muito alta. Confira o valor digitado.");
        if (fabricacao is { } fab && fab > Hoje)
            throw new RegraNegocioException("A data de fabricação não pode ser no futuro.");
        if (fabricacao is { } fab2 && validade is { } val && val < fab2)
            throw new RegraNegocioException("A validade não pode ser anterior à fabricação.");
        // Data do calendário. Mercadoria vencida não entra; só a identificação de saldo já existente
        // admite lote vencido.
        if (validade is { } val2 && val2 < Hoje && !somenteIdentificar)
            throw new RegraNegocioException($"A validade informada ({D(val2)}) já passou. Mercadoria vencida não deve entrar no estoque.");
        return n;
    }

    /// <summary>Soma em um lote pelo número (ou cria): datas só são preenchidas quando o lote existente
    /// ainda não as tem; validade diferente do lote existente é recusada.</summary>
    internal static Lote SomarAoLote(AppDbContext db, int produtoId, string numero, DateOnly? fabricacao,
        DateOnly? validade, decimal quantidade)
    {
        // The FOR UPDATE finds nothing when the lot does not exist yet. Two concurrent creations
        // of the same number then meet at the UNIQUE (produto_id, numero), which Gravar turns into
        // the "lote já existe" message.
        var lote = OrdemTravas.Frescos(db, db.Lotes.FromSqlInterpolated(
                $"SELECT * FROM lotes WHERE produto_id = {produtoId} AND numero = {numero} FOR UPDATE"))
            .SingleOrDefault();
        if (lote == null)
        {
            lote = new Lote { ProdutoId = produtoId, Numero = numero, Fabricacao = fabricacao, Validade = validade, Quantidade = quantidade };
            db.Lotes.Add(lote);
        }
        else
        {
            // A differing expiry date is refused only when both dates are filled in. A missing
            // date on the existing lot is taken from this entry, and filled dates are never
            // overwritten.
            if (lote.Validade is { } v && validade is { } nv && v != nv)
                throw new RegraNegocioException($"O lote {numero} deste produto já está cadastrado com validade {D(v)}. Confira o número do lote ou a validade.");
            lote.Validade ??= validade;
            lote.Fabricacao ??= fabricacao;
            lote.Quantidade += quantidade;
            // An inactive lot with the same number is reactivated and accumulates on top of its
            // previous quantity.
            lote.Ativo = true;
            lote.AtualizadoEm = DateTime.UtcNow;
        }
        Gravar(db);
        return lote;
    }

    internal static string TextoLote(Lote lote) => $"Lote {lote.Numero}" + (lote.Validade is { } v ? " · validade " + D(v) : "");

    /// <summary>Ajuste do saldo de um lote (conferência do que está na prateleira): corrige a quantidade do
    /// lote sem mexer no estoque do produto. O saldo do lote nunca fica negativo, e ao aumentar o lote a
    /// soma dos lotes não pode passar do estoque — para isso tem entrada de lote.</summary>
    public void AjustarLote(int loteId, decimal novaQuantidade, string? motivo, int usuarioId, string origem = "Desktop")
    {
        novaQuantidade = Math.Round(novaQuantidade, 3);
        if (novaQuantidade < 0)
            throw new RegraNegocioException("O saldo do lote não pode ser negativo.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // Lê o lote só para achar o produto; trava o produto e depois o lote.
        var loteAtual = db.Lotes.AsNoTracking().FirstOrDefault(l => l.Id == loteId)
            ?? throw new RegraNegocioException("Lote não encontrado.");
        // The product is locked before the lot, the same order used by entry and loss, so these
        // paths do not deadlock each other.
        var p = TravarProduto(db, loteAtual.ProdutoId);
        var lote = db.Lotes.FromSqlInterpolated($"SELECT * FROM lotes WHERE id = {loteId} FOR UPDATE").Single();
        // Aumentando o lote: a soma dos lotes ativos nunca pode passar do estoque.
        if (novaQuantidade > lote.Quantidade)
        {
            // Inactive lots are left out of the sum, as in SaldoSemLote and SituacaoLote.
            var outros = db.Lotes.Where(l => l.ProdutoId == p.Id && l.Ativo && l.Id != loteId).Sum(l => (decimal?)l.Quantidade) ?? 0;
            if (outros + novaQuantidade > p.EstoqueAtual)
                throw new RegraNegocioException(
                    $"A soma dos lotes ficaria maior que o estoque do produto ({Q(p.EstoqueAtual)} {p.Unidade}). "
                  + "Para colocar mercadoria no estoque use “Entrada de lote”.");
        }
        var antes = lote.Quantidade;
        lote.Quantidade = novaQuantidade;
        lote.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, "Saldo de lote corrigido",
            $"{p.Codigo} {p.Nome} · lote {lote.Numero}: {Q(antes)} → {Q(novaQuantidade)}" + (string.IsNullOrWhiteSpace(motivo) ? "" : " · " + motivo.Trim()), origem);
        Gravar(db);
        tx.Commit();
    }

    // ---------------------------------------------------------------- Consultas

    /// <summary>Lotes para a tela (todos ou filtrados por produto/validade), já com produto resumido.
    /// <paramref name="venceEmDias"/>: lotes com validade até hoje + N dias (os vencidos entram junto);
    /// o filtro de busca acumula por cima.</summary>
    public List<LoteInfo> ListarLotes(int? produtoId = null, string? busca = null, int? venceEmDias = null,
        bool somenteVencidos = false, bool incluirZerados = false, int limite = 2000)
    {
        using var db = Banco.Criar();
        var q = db.Lotes.AsNoTracking().Join(db.Produtos.AsNoTracking(), l => l.ProdutoId, p => p.Id, (l, p) => new { l, p });
        if (produtoId != null)
            q = q.Where(x => x.l.ProdutoId == produtoId);
        if (!incluirZerados)
            q = q.Where(x => x.l.Ativo && x.l.Quantidade > 0);
        var hoje = Hoje;
        if (somenteVencidos)
            q = q.Where(x => x.l.Validade != null && x.l.Validade < hoje);
        else if (venceEmDias is { } dias)
        {
            // A negative number of days is treated as 0. Because the filter is "up to the limit",
            // expired lots are included too.
            var limiteData = hoje.AddDays(Math.Max(0, dias));
            q = q.Where(x => x.l.Validade != null && x.l.Validade <= limiteData);
        }
        if (!string.IsNullOrWhiteSpace(busca))
        {
            var t = busca.Trim();
            // ILIKE com os curingas LIKE ("%" e "_") escapados no próprio termo.
            var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            q = q.Where(x => x.p.CodigoBarras == t || x.p.Codigo == t
                          || EF.Functions.ILike(x.p.Nome, padrao)
                          || EF.Functions.ILike(x.l.Numero, padrao));
        }
        // Validade == null sorts false before true, so lots with an expiry date come first,
        // earliest first, and lots without one come last. Id breaks ties for a stable order.
        return q.OrderBy(x => x.l.Validade == null).ThenBy(x => x.l.Validade).ThenBy(x => x.p.Nome).ThenBy(x => x.l.Id).Take(limite)
            .Select(x => new LoteInfo(x.l.Id, x.l.ProdutoId, x.p.Codigo, x.p.Nome, x.p.Unidade, x.l.Numero,
                x.l.Fabricacao, x.l.Validade, x.l.Quantidade, x.p.PrecoCusto, x.l.Ativo, x.l.CriadoEm))
            .ToList();
    }

    /// <summary>Saldo do produto que NÃO está em lote nenhum (vem do estoque anterior ao controle).</summary>
    public decimal SaldoSemLote(int produtoId)
    {
        using var db = Banco.Criar();
        var est = db.Produtos.Where(p => p.Id == produtoId).Select(p => (decimal?)p.EstoqueAtual).FirstOrDefault() ?? 0;
        var comLote = db.Lotes.Where(l => l.ProdutoId == produtoId && l.Ativo).Sum(l => (decimal?)l.Quantidade) ?? 0;
        // The result is clamped at 0, so active lots adding up to more than the stock show as 0
        // rather than negative. A missing product also gives 0.
        return Math.Max(0, est - comLote);
    }

    /// <summary>Situação do controle de lote do produto: controla lote? Quanto do saldo já está em lote
    /// e quanto resta sem identificar.</summary>
    public ControleLoteProduto SituacaoLote(int produtoId)
    {
        using var db = Banco.Criar();
        var prod = db.Produtos.AsNoTracking().Where(x => x.Id == produtoId)
            .Select(x => new { x.Id, x.ControlaLote, x.EstoqueAtual, x.Unidade })
            .FirstOrDefault() ?? throw new RegraNegocioException("Produto não encontrado.");
        var emLote = db.Lotes.Where(l => l.ProdutoId == produtoId && l.Ativo).Sum(l => (decimal?)l.Quantidade) ?? 0;
        return new ControleLoteProduto(prod.Id, prod.ControlaLote, prod.Unidade, prod.EstoqueAtual, emLote,
            Math.Max(0, prod.EstoqueAtual - emLote));
    }

    /// <summary>Resumo para o topo dos lotes: quantos vencem nos próximos <paramref name="dias"/> dias
    /// e quantos já estão vencidos, com o valor financeiro de cada grupo (custo).</summary>
    public ResumoValidade ResumoValidade(int dias = 30)
    {
        using var db = Banco.Criar();
        var hoje = Hoje;
        var limiteData = hoje.AddDays(Math.Max(0, dias));
        // Projeta do lado do banco só a validade e o valor de cada lote.
        var todos = db.Lotes.AsNoTracking().Join(db.Produtos.AsNoTracking(), l => l.ProdutoId, p => p.Id, (l, p) => new { l, p })
            .Where(x => x.l.Ativo && x.l.Quantidade > 0 && x.l.Validade != null)
            .Select(x => new { x.l.Validade, Valor = x.l.Quantidade * x.p.PrecoCusto })
            .ToList();
        // The two groups do not overlap: expired is before today, and due runs from today through
        // today + dias inclusive.
        var vencidos = todos.Where(x => x.Validade < hoje).ToList();
        var aVencer = todos.Where(x => x.Validade >= hoje && x.Validade <= limiteData).ToList();
        return new ResumoValidade(dias, vencidos.Count, Math.Round(vencidos.Sum(x => x.Valor), 2),
            aVencer.Count, Math.Round(aVencer.Sum(x => x.Valor), 2));
    }

    /// <summary>Cartões do topo da página: lotes com saldo que vencem de hoje a 7 dias, lotes já vencidos com saldo,
    /// valor ao custo das perdas do mês e inventários em contagem.</summary>
    public ResumoControleEstoque ResumoPainel()
    {
        using var db = Banco.Criar();
        var hoje = Hoje;
        var em7 = hoje.AddDays(7);
        var lotes = db.Lotes.AsNoTracking().Where(l => l.Ativo && l.Quantidade > 0 && l.Validade != null);
        var inicioMes = DateTime.SpecifyKind(new DateTime(hoje.Year, hoje.Month, 1), DateTimeKind.Local).ToUniversalTime();
        var perdasMes = db.MovimentosEstoque.AsNoTracking()
            .Where(m => m.Tipo == TipoMovimento.Saida && MotivosPerdaArr.Contains(m.Motivo) && m.CriadoEm >= inicioMes)
            .Sum(m => (decimal?)(m.Quantidade * (m.CustoUnitario ?? 0))) ?? 0;
        return new ResumoControleEstoque(
            lotes.Count(l => l.Validade >= hoje && l.Validade <= em7),
            lotes.Count(l => l.Validade < hoje),
            Math.Round(perdasMes, 2),
            db.Inventarios.Count(i => i.Status == StatusInventario.EmContagem));
    }

    // ---------------------------------------------------------------- Perdas e quebras

    /// <summary>Baixa por vencimento de um lote — por inteiro quando a quantidade não é informada.</summary>
    public MovimentoEstoque BaixarVencimento(int loteId, decimal? quantidade, string? observacao, int usuarioId,
        string origem = "Desktop")
    {
        // O "tudo" (null) vale o saldo GRAVADO do lote, lido sem trava; a perda trava o lote de novo.
        Lote lote;
        using (var db = Banco.Criar())
            lote = db.Lotes.AsNoTracking().FirstOrDefault(l => l.Id == loteId)
                ?? throw new RegraNegocioException("Lote não encontrado.");
        // This value is read without a lock. RegistrarPerda locks the lot again and refuses the
        // write if the lot now holds less than this amount.
        var qtd = quantidade ?? lote.Quantidade;
        if (qtd <= 0)
            throw new RegraNegocioException($"O lote {lote.Numero} não tem saldo para dar baixa.");
        return RegistrarPerda(lote.ProdutoId, MotivoMovimento.Vencimento, qtd, loteId, observacao,
            usuarioId, origem);
    }

    /// <summary>Registra a retirada de mercadoria que NÃO foi vendida (perda, quebra, vencimento,
    /// furto, consumo interno). Baixa o estoque, desconta do lote escolhido (ou pela validade) e deixa
    /// rastro no Kardex e na auditoria.</summary>
    public MovimentoEstoque RegistrarPerda(int produtoId, MotivoMovimento motivo, decimal quantidade, int? loteId,
        string? observacao, int usuarioId, string origem = "Desktop")
    {
        // Only the listed reasons are accepted; Transferencia, Inventario and others go through
        // their own flows.
        if (!MotivosPerda.Contains(motivo))
            throw new RegraNegocioException("Escolha o motivo da perda.");
        quantidade = Math.Round(quantidade, 3);
        if (quantidade <= 0)
            throw new RegraNegocioException("A quantidade deve ser maior que zero.");
        var obs = Limpo(observacao, 400);
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var produto = TravarProduto(db, produtoId);
        // The product balance is checked before any lot, so a loss never takes stock below zero,
        // even when the chosen lot would have enough.
        if (quantidade > produto.EstoqueAtual)
            throw new RegraNegocioException($"Estoque insuficiente de \"{produto.Nome}\". Saldo atual: "
                + $"{Q(produto.EstoqueAtual)} {produto.Unidade}. O estoque não pode ficar negativo.");

        // A perda sai dos lotes antes do movimento, para o movimento registrar o lote usado.
        int? loteUsado = null;
        string? loteMsgNum = null;
        if (loteId is { } lid)
        {
            var lote = db.Lotes.FromSqlInterpolated($"SELECT * FROM lotes WHERE id = {lid} FOR UPDATE") // trava
                .SingleOrDefault() ?? throw new RegraNegocioException("Lote não encontrado.");
            if (lote.ProdutoId != produtoId)
                throw new RegraNegocioException("O lote escolhido é de outro produto.");
            if (quantidade > lote.Quantidade)
                throw new RegraNegocioException($"O lote {lote.Numero} tem só {Q(lote.Quantidade)} {produto.Unidade}.");
            lote.Quantidade -= quantidade;
            lote.AtualizadoEm = DateTime.UtcNow;
            loteUsado = lote.Id;
            loteMsgNum = lote.Numero;
        }
        else if (produto.ControlaLote)
        {
            // Sem lote escolhido, consome pelos lotes em ordem de validade (FEFO); o movimento e a
            // auditoria dizem QUAL lote saiu.
            var consumo = LotesFefo.ConsumirDetalhado(db, produtoId, quantidade,
                motivo == MotivoMovimento.Vencimento);
            // With one lot consumed, the movement is linked to it. With several, the movement has
            // no LoteId and only the text lists the lot numbers.
            if (consumo.Count == 1)
            {
                loteUsado = consumo[0].Item1;
                loteMsgNum = db.Lotes.AsNoTracking().Where(l => l.Id == loteUsado).Select(l => l.Numero).FirstOrDefault();
            }
            else if (consumo.Count > 1)
                loteMsgNum = string.Join(", ", db.Lotes.AsNoTracking().Where(l => consumo.Select(c => c.Item1).Contains(l.Id))
                    .Select(l => l.Numero).ToList());
        }

        var motivoTxt = NomeMotivo(motivo) + (loteMsgNum == null ? "" : " · lote " + loteMsgNum) + (obs == null ? "" : " — " + obs);
        var mov = EstoqueServico.Aplicar(db, produto, TipoMovimento.Saida, quantidade, produto.PrecoCusto,
            Limpo(NomeMotivo(motivo).ToUpperInvariant(), 60), Limpo(motivoTxt, 500), usuarioId, origem);
        // Aplicar does not receive the reason or the lot, so both are set on the returned movement
        // before Gravar.
        mov.Motivo = motivo;
        mov.LoteId = loteUsado;
        Auditoria.Registrar(db, usuarioId, "Perda registrada",
            $"{NomeMotivo(motivo)} · {produto.Codigo} {produto.Nome} · {Q(quantidade)} {produto.Unidade} · {M(Math.Round(quantidade * produto.PrecoCusto, 2))} ao custo"
            + (loteMsgNum == null ? "" : " · lote " + loteMsgNum) + (obs == null ? "" : " · " + obs), origem);
        Gravar(db);
        tx.Commit();
        return mov;
    }

    /// <summary>Agrupa perdas por motivo com totais — para os cartões do topo da tela. Estático: as
    /// telas já têm a lista na mão e não precisam abrir outra conexão só para totalizar.</summary>
    public static List<PerdaAgrupada> AgruparPorMotivo(IEnumerable<PerdaInfo> perdas) =>
        perdas.GroupBy(p => p.Motivo)
            .Select(g => new PerdaAgrupada(NomeMotivo(g.Key), g.Count(), g.Sum(x => x.Quantidade), g.Sum(x => x.Valor)))
            .OrderByDescending(g => g.Valor).ToList();

    public static List<PerdaAgrupada> AgruparPorProduto(IEnumerable<PerdaInfo> perdas) =>
        perdas.GroupBy(p => (p.ProdutoId, p.Codigo, p.Produto))
            .Select(g => new PerdaAgrupada(g.Key.Codigo + " " + g.Key.Produto, g.Count(), g.Sum(x => x.Quantidade), g.Sum(x => x.Valor)))
            .OrderByDescending(g => g.Valor).ToList();

    /// <summary>Perdas do período (dias locais, os dois inclusive): as saídas com motivo de perda, mais recentes
    /// primeiro, com o lote e quem registrou. Busca pelo código ou código de barras exatos, ou pelo pedaço do
    /// nome ou do código.</summary>
    public List<PerdaInfo> ListarPerdas(DateTime de, DateTime ate, MotivoMovimento? motivo = null, int? produtoId = null,
        string? busca = null, int limite = 5000)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        var q = db.MovimentosEstoque.AsNoTracking()
            .Where(m => m.Tipo == TipoMovimento.Saida && MotivosPerdaArr.Contains(m.Motivo) && m.CriadoEm >= ini && m.CriadoEm < fim);
        if (motivo is { } mt)
            q = q.Where(m => m.Motivo == mt);
        if (produtoId is { } pid)
            q = q.Where(m => m.ProdutoId == pid);
        if (!string.IsNullOrWhiteSpace(busca))
        {
            var t = busca.Trim();
            // Os curingas do LIKE digitados valem como texto, como na busca do catálogo.
            var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            q = q.Where(m => m.Produto.Codigo == t || m.Produto.CodigoBarras == t
                || EF.Functions.ILike(m.Produto.Nome, padrao) || EF.Functions.ILike(m.Produto.Codigo, padrao));
        }
        return q.OrderByDescending(m => m.CriadoEm).ThenByDescending(m => m.Id).Take(limite)
            .Select(m => new PerdaInfo(m.Id, m.CriadoEm, m.ProdutoId, m.Produto.Codigo, m.Produto.Nome, m.Produto.Unidade,
                m.Motivo, m.Quantidade, m.CustoUnitario ?? 0,
                db.Lotes.Where(l => l.Id == m.LoteId).Select(l => l.Numero).FirstOrDefault(),
                m.Usuario != null ? m.Usuario.Nome : null, m.Origem, m.Observacao))
            .ToList();
    }

    /// <summary>Relatório de perdas do período — para o gestor e para a contabilidade: o que saiu e por
    /// qual motivo, e quanto isso custou ao custo de compra. Mesmo visual dos demais relatórios.</summary>
    public Relatorios.Relatorio RelatorioPerdas(DateTime de, DateTime ate, MotivoMovimento? motivo = null,
        string? busca = null, bool agruparPorProduto = false)
    {
        // At most 50,000 losses go into the report, and the summary totals cover only those.
        var perdas = ListarPerdas(de, ate, motivo, null, busca, 50_000);
        var periodo = de.Date == ate.Date ? $"Dia {de:dd/MM/yyyy}" : $"Período de {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}";
        if (motivo is { } m) periodo += $" · motivo: {NomeMotivo(m)}";
        if (!string.IsNullOrWhiteSpace(busca)) periodo += $" · filtro: {busca.Trim()}";

        var r = new PrireFen.Dados.Relatorios.Relatorio
        {
            Titulo = agruparPorProduto ? "Perdas por produto" : "Perdas e quebras",
            Periodo = periodo
        };
        if (agruparPorProduto)
        {
            r.Colunas.AddRange(new[] { new Coluna("Produto", Formato.Texto, 4), new Coluna("Registros", Formato.Inteiro, 1), new Coluna("Quantidade", Formato.Quantidade, 1), new Coluna("Valor ao custo", Formato.Moeda, 1.3) });
            foreach (var g in AgruparPorProduto(perdas))
                r.Linhas.Add(new object[] { g.Nome, g.Registros, g.Quantidade, g.Valor });
        }
        else
        {
            r.Colunas.AddRange(new[]
            {
                new Coluna("Data", Formato.DataHora, 1.3), new Coluna("Código", Formato.Texto, 0.9), new Coluna("Produto", Formato.Texto, 2.6),
                new Coluna("Motivo", Formato.Texto, 1.1), new Coluna("Qtd", Formato.Quantidade, 0.7), new Coluna("Custo un.", Formato.Moeda, 0.9),
                new Coluna("Valor", Formato.Moeda, 0.9), new Coluna("Lote", Formato.Texto, 0.9), new Coluna("Usuário", Formato.Texto, 1.1),
                new Coluna("Observação", Formato.Texto, 2)
            });
            foreach (var p in perdas)
                r.Linhas.Add(new object[] { p.Data, p.Codigo, p.Produto, p.MotivoTexto, p.Quantidade, p.CustoUnitario, p.Valor, p.Lote, p.Usuario, p.Observacao });
        }

        r.Resumo.Add(("Registros", perdas.Count.ToString("N0", PtBr)));
        r.Resumo.Add(("Total ao custo", M(perdas.Sum(p => p.Valor))));
        foreach (var g in AgruparPorMotivo(perdas))
            r.Resumo.Add(("  " + g.Nome, $"{M(g.Valor)} ({g.Registros})"));
        r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
        return r;
    }

    /// <summary>Relatório do controle de lotes e validade. Colunas + linhas + resumo → PDF/Excel/CSV pelo
    /// motor existente.</summary>
    public PrireFen.Dados.Relatorios.Relatorio RelatorioLotes(IReadOnlyList<LoteInfo> lotes, string filtro)
    {
        var r = new PrireFen.Dados.Relatorios.Relatorio { Titulo = "Lotes e validade", Periodo = filtro };
        r.Colunas.AddRange(new[]
        {
            new Coluna("Validade", Formato.Texto, 0.9), new Coluna("Situação", Formato.Texto, 1.2), new Coluna("Código", Formato.Texto, 0.9), new Coluna("Produto", Formato.Texto, 2.6),
            new Coluna("Lote", Formato.Texto, 1), new Coluna("Fabricação", Formato.Texto, 0.9), new Coluna("Qtd", Formato.Quantidade, 0.7),
            new Coluna("Un", Formato.Texto, 0.5), new Coluna("Custo un.", Formato.Moeda, 0.9), new Coluna("Valor ao custo", Formato.Moeda, 1)
        });
        foreach (var l in lotes)
            r.Linhas.Add([l.Validade is { } v ? D(v) : "—", l.Situacao, l.Codigo, l.Produto, l.Numero, l.Fabricacao is { } f ? D(f) : "",
                l.Quantidade, l.Unidade, l.CustoUnitario, l.ValorCusto]);
        r.Resumo.Add(("Lotes", lotes.Count.ToString("N0", PtBr)));
        r.Resumo.Add(("Vencidos", $"{lotes.Count(l => l.Vencido)} · {M(lotes.Where(l => l.Vencido).Sum(l => l.ValorCusto))}"));
        r.Resumo.Add(("Valor total ao custo", M(lotes.Sum(l => l.ValorCusto))));
        r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
        return r;
    }
}
