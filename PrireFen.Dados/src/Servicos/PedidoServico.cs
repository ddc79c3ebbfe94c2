using System.Text;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Pedidos: comanda, mesa, entrega e balcão. Centraliza o fluxo de preparo (tela da cozinha),
/// o cancelamento com motivo/supervisor e a leitura de etiquetas de balança.
/// </summary>
public partial class PedidoServico
{
    /// <summary>
    /// Shared cap for item quantity, label kilograms and delivery fee.
    /// </summary>
    public const int LimiteQuantidade = 9999;

    // ---------- recursos ainda indisponíveis ----------

    /// <summary>Recebimento na mesa (indisponível).</summary>
    public ResultadoRecebimento Receber(RecebimentoPedido r) =>
        throw RecursoIndisponivel.Erro("Recebimento na mesa");

    /// <summary>Estorno de um pagamento do pedido (indisponível).</summary>
    public void EstornarPagamento(Guid chave, int pagamentoId, decimal valor, int caixaId,
        bool emVale, string motivo, int usuarioId, int autorizadoPorId) =>
        throw RecursoIndisponivel.Erro("Estorno de pagamento do pedido");

    /// <summary>Envio do pedido à cozinha (indisponível).</summary>
    public ResultadoEnvio Enviar(EnvioPedido e) =>
        throw RecursoIndisponivel.Erro("Envio do pedido");

    /// <summary>Liberar por pessoa ou curso (indisponível).</summary>
    public void Liberar(int pedidoId, int? cursoId, int? usuarioId) =>
        throw RecursoIndisponivel.Erro("Liberar para a cozinha");

    /// <summary>Abrir mesa pelo mapa de mesas (indisponível).</summary>
    public Pedido AbrirMesa(int mesaId, int pessoas, string? apelido, int? usuarioId, string? origem,
        IReadOnlyList<int>? mesasExtras = null) =>
        throw RecursoIndisponivel.Erro("Abrir mesa pelo mapa");

    /// <summary>Transferir o pedido de mesa (indisponível).</summary>
    public void Transferir(int pedidoId, int mesaDestinoId, int? usuarioId, int? autorizadoPorId, string? origem) =>
        throw RecursoIndisponivel.Erro("Transferir mesa");

    /// <summary>Transferir quantidades de itens entre pedidos (indisponível). NÃO confundir com transferir mesa.</summary>
    public void TransferirQuantidades(int origemId, IReadOnlyList<(int pedidoItemId, decimal quantidade)> itens,
        int destinoId, int? usuarioId, string? origem) =>
        throw RecursoIndisponivel.Erro("Transferir quantidades");

    /// <summary>Pré-conta da mesa (indisponível).</summary>
    public int ImprimirPreConta(int pedidoId, int? usuarioId, string? origem) =>
        throw RecursoIndisponivel.Erro("Pré-conta");

    // ---------------- consultas ----------------

    public Pedido? Obter(int id)
    {
        using var db = Banco.Criar();
        var p = db.Pedidos.AsNoTracking().FirstOrDefault(x => x.Id == id);
        if (p == null) return null;
        // Items are loaded separately, ordered by Id, and untracked like the order.
        p.Itens = db.PedidoItens.AsNoTracking().Include(i => i.Produto)
            .Where(i => i.PedidoId == id)
            .OrderBy(i => i.Id)
            .ToList();
        return p;
    }

    /// <summary>Pedido de comanda/mesa aberto com esse identificador, ou null.</summary>
    public Pedido? ObterAberto(TipoPedido tipo, string? identificador)
    {
        var ident = NormalizarIdentificador(identificador);
        using var db = Banco.Criar();
        var id = db.Pedidos.AsNoTracking()
            .Where(p => p.Tipo == tipo && p.Identificador == ident
                        && p.Status != StatusPedido.Cancelado && p.Status != StatusPedido.Finalizado)
            .Select(p => p.Id)
            .FirstOrDefault();
        // FirstOrDefault on an int yields 0 when no open order exists.
        return id > 0 ? Obter(id) : null;
    }

    /// <summary>
    /// Comandas e mesas abertas, com os itens, em ordem de número (ou só as abertas do
    /// <paramref name="tipo"/> informado). <paramref name="usuarioId"/>: só as que ele abriu.
    /// </summary>
    public List<Pedido> ListarAbertos(TipoPedido? tipo = null, int? usuarioId = null)
    {
        using var db = Banco.Criar();
        var q = db.Pedidos.AsNoTracking().Include(p => p.Itens.OrderBy(i => i.Id))
            .Where(p => p.Status != StatusPedido.Cancelado && p.Status != StatusPedido.Finalizado);
        q = tipo is { } t
            ? q.Where(p => p.Tipo == t)
            : q.Where(p => p.Tipo == TipoPedido.Comanda || p.Tipo == TipoPedido.Mesa);
        if (usuarioId is { } u) q = q.Where(p => p.UsuarioId == u);
        // Ordenação em memória: o número como texto poria "10" antes de "9".
        return q.AsSplitQuery().ToList()
            .OrderBy(p => p.Tipo).ThenBy(p => ChaveOrdem(p.Identificador)).ThenBy(p => p.Id).ToList();
    }

    /// <summary>
    /// Pedidos do filtro, com os itens, mais novos primeiro. Sem tipos, vêm os da aba de pedidos
    /// (balcão, retirada, delivery, totem…): comandas e mesas têm a lista delas.
    /// Com <see cref="FiltroPedidos.IncluirPagosEmAndamento"/>, o pedido já pago entra enquanto a
    /// etapa dos itens (<see cref="EtapaPago(Pedido)"/>) for um dos status pedidos.
    /// </summary>
    public List<Pedido> Listar(FiltroPedidos f)
    {
        var tipos = (f.Tipos ?? Enum.GetValues<TipoPedido>()
            .Where(t => t is not (TipoPedido.Mesa or TipoPedido.Comanda)).ToArray()).ToList();
        var status = f.Status?.ToList();
        var pagos = f.IncluirPagosEmAndamento && status != null && !status.Contains(StatusPedido.Finalizado);
        // o pago sai do andamento como o item sai da tela da cozinha: depois de 16 horas
        var desdePago = DateTime.UtcNow.AddHours(-16);
        using var db = Banco.Criar();
        var q = db.Pedidos.AsNoTracking().Where(p => tipos.Contains(p.Tipo));
        if (status != null)
            q = q.Where(p => status.Contains(p.Status)
                             || (pagos && p.Status == StatusPedido.Finalizado && p.CriadoEm >= desdePago));
        if (f.De != null || f.Ate != null)
        {
            var (de, ate) = Periodo.EmUtc(f.De ?? f.Ate!.Value, f.Ate ?? f.De!.Value);
            q = q.Where(p => p.CriadoEm >= de && p.CriadoEm < ate);
        }
        var t = f.Busca?.Trim() ?? "";
        if (t.Length > 0)
        {
            // nome, telefone ou endereço contendo o texto; número exato do pedido, da senha ou da comanda
            var padrao = "%" + Escapar(t) + "%";
            int? numero = t.All(char.IsDigit) && int.TryParse(t, out var n) ? n : null;
            q = q.Where(p => EF.Functions.ILike(p.ClienteNome!, padrao) || EF.Functions.ILike(p.Telefone!, padrao)
                             || EF.Functions.ILike(p.Endereco!, padrao) || p.Identificador == t
                             || (numero != null && (p.Id == numero || p.Senha == numero)));
        }
        var lista = q.Include(p => p.Itens.OrderBy(i => i.Id))
            .OrderByDescending(p => p.CriadoEm).ThenByDescending(p => p.Id)
            .Take(Math.Clamp(f.Limite, 1, 5000))
            .AsSplitQuery().ToList();
        if (!pagos) return lista;
        // Pago só fica enquanto os itens estão numa etapa pedida (ex.: "prontos" = pago e pronto).
        return lista.Where(p => p.Status != StatusPedido.Finalizado
                                || (EtapaPago(p) is { } etapa && status!.Contains(etapa))).ToList();
    }

    /// <summary>Etapa de um pedido já pago no caixa, conforme os itens. <c>null</c> quando não se aplica.</summary>
    public static StatusPedido? EtapaPago(Pedido p) => EtapaPago(p.Tipo, p.Status, p.Itens);

    private static StatusPedido? EtapaPago(TipoPedido tipo, StatusPedido status, IEnumerable<PedidoItem> itens)
    {
        // Only paid orders that are not mesa/comanda get an item-based stage.
        if (status != StatusPedido.Finalizado || tipo is TipoPedido.Mesa or TipoPedido.Comanda)
            return null;   // mesa/comanda seguem o fluxo pelo Status
        var ativos = itens.Where(i => i.Status != StatusItemPedido.Cancelado
                                      && i.Setor != SetorPreparo.Nenhum)
            .Select(i => i.Status).ToList();
        // Null when nothing goes to a prep sector or everything was delivered.
        if (ativos.Count == 0 || ativos.All(s => s == StatusItemPedido.Entregue))
            return null;
        if (ativos.All(s => s >= StatusItemPedido.PedidoPronto)) return StatusPedido.Pronto;
        return ativos.Any(s => s >= StatusItemPedido.EmPreparo)
            ? StatusPedido.EmPreparo : StatusPedido.Aberto;
    }

    /// <summary>Itens visíveis na cozinha: ainda não prontos, dos pedidos não cancelados.</summary>
    public List<PedidoItem> Cozinha(SetorPreparo? setor = null)
    {
        // UtcNow is used to match CriadoEm; older items drop off the kitchen screen.
        var desde = DateTime.UtcNow.AddHours(-16);   // itens de mais de 16 horas saem da tela
        using var db = Banco.Criar();
        var q = db.PedidoItens.AsNoTracking().Include(i => i.Pedido)
            .Where(i => i.Setor != SetorPreparo.Nenhum
                        && (i.Status == StatusItemPedido.Pendente || i.Status == StatusItemPedido.EmPreparo)
                        && i.Pedido.Status != StatusPedido.Cancelado
                        && i.CriadoEm >= desde);
        // Null or Nenhum means every sector.
        if (setor is not (null or SetorPreparo.Nenhum)) q = q.Where(i => i.Setor == setor);
        // Oldest first, capped at 500 rows.
        return q.OrderBy(i => i.CriadoEm).ThenBy(i => i.Id).Take(500).ToList();
    }

    /// <summary>Pedidos não cancelados e não finalizados, com as contagens do painel.</summary>
    public ResumoPedidos ResumoPainel()
    {
        using var db = Banco.Criar();
        var abertos = db.Pedidos.AsNoTracking()
            .Where(p => p.Status != StatusPedido.Finalizado && p.Status != StatusPedido.Cancelado)
            .Select(p => new { p.Tipo, p.Status, p.TaxaEntrega, p.Desconto,
                Itens = p.Itens.Where(i => i.Status != StatusItemPedido.Cancelado)
                              .Sum(i => (decimal?)i.Total) ?? 0 })
            .ToList();
        return new ResumoPedidos(
            abertos.Count(p => p.Tipo is TipoPedido.Mesa or TipoPedido.Comanda),
            abertos.Count(p => p.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda)
                               && (p.Status == StatusPedido.Aberto || p.Status == StatusPedido.EmPreparo)),
            abertos.Count(p => p.Tipo == TipoPedido.Delivery && p.Status == StatusPedido.SaiuParaEntrega),
            abertos.Sum(p => Math.Max(0, p.Itens + p.TaxaEntrega - p.Desconto)));
    }

    // ---------------- telefone/endereço para entrega ----------------

    /// <summary>Clientes cujo telefone bate com os últimos dígitos informados (preenche nome e endereço).</summary>
    public List<Cliente> BuscarClientesPorTelefone(string? telefone)
    {
        var t = TelefoneChave(telefone);
        // Fewer than 4 digits returns nothing, to avoid matching half the client base.
        if (t.Length < 4) return new();
        using var db = Banco.Criar();
        if (t.Length >= 10)
            // Mesmo telefone às vezes vem com e às vezes sem DDD: compara pelo fim.
            return ClientesComTelefone(db, t).OrderBy(c => c.Nome).Take(20).ToList();
        // For 4 to 9 digits, any client whose phone ends with them matches. The value is passed as
        // a parameter by FromSqlInterpolated.
        return db.Clientes.FromSqlInterpolated(
                $"SELECT * FROM clientes WHERE ativo AND regexp_replace(coalesce(telefone, ''), '[^0-9]', '', 'g') LIKE {"%" + t}")
            .AsNoTracking().OrderBy(c => c.Nome).Take(20).ToList();
    }

    // ---------------- produtos (leitor + busca por texto) ----------------

    /// <summary>
    /// Produtos para o atendimento. Texto com 8+ dígitos é tratado como código de barras ou código
    /// interno exato; fora isso, busca por nome ou código (e filtro de categoria, quando informada).
    /// </summary>
    public List<Produto> Cardapio(string? busca = null, int? categoriaId = null, int limite = 300)
    {
        using var db = Banco.Criar();
        var q = db.Produtos.AsNoTracking().Include(p => p.Categoria).Where(p => p.Ativo);
        var t = busca?.Trim() ?? "";
        // 8+ digits is treated as a code lookup only; the category filter is ignored.
        if (t.Length >= 8 && t.All(char.IsDigit))
            q = q.Where(p => p.CodigoBarras == t || p.Codigo == t);
        else
        {
            if (categoriaId is > 0) q = q.Where(p => p.CategoriaId == categoriaId);
            if (t.Length > 0)
            {
                // Escapar makes % and _ typed by the user literal; backslash is PostgreSQL's
                // default LIKE escape.
                var padrao = "%" + Escapar(t) + "%";
                q = q.Where(p => EF.Functions.ILike(p.Nome, padrao) || EF.Functions.ILike(p.Codigo, padrao)
                                 || p.CodigoBarras == t);
            }
        }
        // Exact code matches come first; limite is clamped to 1..1000.
        return q.OrderBy(p => t.Length > 0 && (p.Codigo == t || p.CodigoBarras == t) ? 0 : 1)
            .ThenBy(p => p.Nome).Take(Math.Clamp(limite, 1, 1000)).ToList();
    }

    /// <summary>Categorias que têm produto ativo (para o seletor do atendimento).</summary>
    public List<Categoria> CategoriasCardapio()
    {
        using var db = Banco.Criar();
        return db.Categorias.AsNoTracking()
            .Where(c => db.Produtos.Any(p => p.Ativo && p.CategoriaId == c.Id))
            .OrderBy(c => c.Nome).ToList();
    }

    /// <summary>Produto ativo cujo código de barras ou código interno é exatamente o texto informado.</summary>
    public Produto? ProdutoExato(string? texto)
    {
        var t = texto?.Trim() ?? "";
        if (t.Length == 0) return null;
        using var db = Banco.Criar();
        return db.Produtos.AsNoTracking().Include(p => p.Categoria)
            .Where(p => p.Ativo && (p.CodigoBarras == t || p.Codigo == t))
            .OrderBy(p => p.CodigoBarras == t ? 0 : 1).ThenBy(p => p.Id).FirstOrDefault();
    }

    /// <summary>
    /// Lê uma etiqueta de balança (peso ou preço, conforme a configuração do PDV).
    /// <c>null</c> quando o texto não é etiqueta de balança.
    /// </summary>
    public EtiquetaPedido? LerEtiqueta(string texto)
    {
        // The cheap format check runs before a database context is opened.
        if (!EtiquetaBalanca.TentarLer(texto, out _, out _)) return null;
        using var db = Banco.Criar();
        return LerEtiqueta(db, texto);
    }

    // ---------------- leitura única da etiqueta (balança) ----------------
    private static EtiquetaPedido? LerEtiqueta(AppDbContext db, string texto)
    {
        if (!EtiquetaBalanca.TentarLer(texto, out var sku, out var valor)) return null;
        var p = new PdvConsultaServico().ProdutoPorCodigoBalanca(sku)
            ?? throw new RegraNegocioException(
                $"Etiqueta de balança: nenhum produto ativo com o código {sku}.");
        var preco = Math.Round(p.PrecoVenda, 2);
        if (PdvRegras.Ler(db).ModoEtiqueta == ModoEtiquetaBalanca.Peso)
        {
            // Peso mode: the label carries grams, e.g. 1250 gives 1.250 kg, and at 40.00/kg the
            // total is 50.00.
            var kg = Math.Round(valor / 1000m, 3);
            if (kg <= 0)
                throw new RegraNegocioException("Etiqueta de balança com peso zero.");
            if (kg > LimiteQuantidade)
                throw new RegraNegocioException("Etiqueta de balança com peso inválido.");
            return new EtiquetaPedido(p, kg, preco, Math.Round(kg * preco, 2));
        }
        // Price mode: the label carries cents, e.g. 2450 gives 24.50.
        var rs = Math.Round(valor / 100m, 2);
        if (rs <= 0)
            throw new RegraNegocioException("Etiqueta de balança com valor zero.");
        // A product counts as weighable if flagged or if its unit is KG or G.
        var pesavel = p.Pesavel || p.Unidade is "KG" or "G";
        if (pesavel)
        {
            if (preco <= 0)
                throw new RegraNegocioException($"\"{p.Nome}\" está sem preço de venda por quilo.");
            // Quantity is derived from value ÷ price per kg, e.g. 24.50 / 49.00 = 0.500 kg. The
            // 0.001 floor keeps it positive when a tiny value meets a high price.
            var qtd = Math.Max(0.001m, Math.Round(rs / preco, 3));
            if (qtd > LimiteQuantidade)
                throw new RegraNegocioException("Etiqueta de balança com valor inválido.");
            return new EtiquetaPedido(p, qtd, preco, rs);
        }
        // Non-weighable product: one unit priced at the label value.
        return new EtiquetaPedido(p, 1, rs, rs);
    }

    // ---------------- atendimento (PDV dos pedidos) ----------------

    /// <summary>Comanda/mesa novas. Entrega e balcão vêm do formulário (<see cref="Criar"/>).</summary>
    public Pedido Abrir(TipoPedido tipo, string? identificador, int? usuarioId, string? origem = "Desktop",
        DadosPedido? dados = null)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = AbrirCore(db, tipo, identificador, usuarioId, origem, dados);
        tx.Commit();
        // Fresh orders have no items; the list spares callers a null check.
        p.Itens = new List<PedidoItem>();   // novo pedido: é garantido que não tem itens
        return p;
    }

    private static Pedido AbrirCore(AppDbContext db, TipoPedido tipo, string? identificador, int? usuarioId,
        string? origem, DadosPedido? dados)
    {
        // Rejects integer values cast to TipoPedido that are not declared members.
        if (!Enum.IsDefined(tipo)) throw new RegraNegocioException("Tipo de pedido inválido.");
        if (tipo == TipoPedido.Delivery && dados == null)
            throw new RegraNegocioException("Informe os dados da entrega.");
        if (tipo == TipoPedido.Retirada && dados == null)
            throw new RegraNegocioException("Informe o nome de quem vai retirar.");
        string? ident = null;
        if (tipo is TipoPedido.Mesa or TipoPedido.Comanda)
        {
            ident = NormalizarIdentificador(identificador);
            if (ident.Length == 0)
                throw new RegraNegocioException(tipo == TipoPedido.Mesa
                    ? "Informe o número da mesa." : "Informe o número da comanda (ou passe o cartão no leitor).");
            if (db.Pedidos.Any(x => x.Tipo == tipo && x.Identificador == ident
                                    && x.Status != StatusPedido.Cancelado && x.Status != StatusPedido.Finalizado))
                throw new RegraNegocioException(
                    $"A {(tipo == TipoPedido.Mesa ? "mesa" : "comanda")} {ident} já está aberta. Use \"continuar\" para lançar nela.");
        }
        var p = new Pedido
        {
            Tipo = tipo, Identificador = ident, UsuarioId = usuarioId, Origem = Origem(origem),
            Status = StatusPedido.Aberto
        };
        if (dados != null) AplicarDados(db, p, dados, usuarioId, origem);
        // Only types outside Mesa, Comanda and Entrega get a daily senha.
        if (tipo is not (TipoPedido.Mesa or TipoPedido.Comanda or TipoPedido.Delivery))
            p.Senha = ProximaSenha(db);
        db.Pedidos.Add(p);
        // SQLSTATE 23505 is PostgreSQL unique_violation, raised when another terminal opened the
        // same number between the check above and this insert.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException(
                $"A {(tipo == TipoPedido.Mesa ? "mesa" : "comanda")} {ident} acabou de ser aberta em outro computador. Use \"continuar\".");
        }
        // The audit is written after the first save because p.Id only exists once the row is
        // inserted.
        Auditoria.Registrar(db, usuarioId, "Pedido aberto", $"{PedidoTexto.Rotulo(p)} (nº {p.Id})", Origem(origem));
        db.SaveChanges();
        return p;
    }

    /// <summary>
    /// Abre comanda/mesa OU traz a aberta com o mesmo número — sem corrida entre dois operadores.
    /// </summary>
    public Pedido AbrirOuContinuar(TipoPedido tipo, string? identificador, int? usuarioId, string? origem = "Desktop")
    {
        if (tipo is not (TipoPedido.Mesa or TipoPedido.Comanda))
            throw new RegraNegocioException("\"Abrir ou continuar\" vale só para comandas e mesas.");
        var ident = NormalizarIdentificador(identificador);
        if (ident.Length == 0)
            throw new RegraNegocioException(tipo == TipoPedido.Mesa
                ? "Informe o número da mesa." : "Informe o número da comanda (ou passe o cartão no leitor).");
        // At most three rounds. A rule error on the first two (typically a parallel opening)
        // retries by re-reading the open order. The third error propagates.
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            var aberto = ObterAberto(tipo, ident);
            if (aberto != null) return aberto;
            try { return Abrir(tipo, ident, usuarioId, origem); }
            catch (RegraNegocioException) when (tentativa < 2) { /* outro operador abriu: vai continuar */ }
        }
        // Last read after the loop in case the final attempt was the one that lost the race.
        return ObterAberto(tipo, ident)
               ?? throw new RegraNegocioException("Não foi possível abrir a comanda. Tente novamente.");
    }

    /// <summary>Pedido de entrega/balcão completo de uma vez: cliente + itens (todos pendentes).</summary>
    public Pedido Criar(TipoPedido tipo, DadosPedido dados, IReadOnlyList<ItemPedidoNovo> itens,
        int? usuarioId, string? origem = "Desktop")
    {
        if (tipo is TipoPedido.Mesa or TipoPedido.Comanda)
            throw new RegraNegocioException("Use \"abrir comanda/mesa\" para comandas e mesas.");
        // Checked before opening a transaction.
        if (itens.Count == 0) throw new RegraNegocioException("Adicione ao menos um item ao pedido.");
        ValidarItens(itens);
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = AbrirCore(db, tipo, null, usuarioId, origem, dados);
        AdicionarCore(db, p, itens, usuarioId, origem);
        // Runs after the items are added, since the total comes from them.
        ValidarTroco(db, p);
        tx.Commit();
        return Obter(p.Id)!;
    }

    /// <summary>Muda cliente/endereço/taxa/entregador de um pedido editável.</summary>
    public Pedido AtualizarDados(int pedidoId, DadosPedido dados, int? usuarioId, string? origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        ExigirEditavel(p);
        // Snapshot taken for the audit diff.
        var antes = (p.ClienteNome, p.Telefone, p.Endereco, p.TaxaEntrega, p.TrocoPara, p.Entregador);
        AplicarDados(db, p, dados, usuarioId, origem);
        ValidarTroco(db, p);
        p.AtualizadoEm = DateTime.UtcNow;
        var mudancas = Auditoria.Mudancas(
            ("Cliente", antes.ClienteNome, p.ClienteNome), ("Telefone", antes.Telefone, p.Telefone),
            ("Endereço", antes.Endereco, p.Endereco), ("Taxa", antes.TaxaEntrega, p.TaxaEntrega),
            ("Troco para", antes.TrocoPara, p.TrocoPara), ("Entregador", antes.Entregador, p.Entregador));
        Auditoria.Registrar(db, usuarioId, "Pedido alterado", PedidoTexto.Rotulo(p) + (mudancas.Length > 0 ? " — " + mudancas : ""), Origem(origem));
        db.SaveChanges();
        tx.Commit();
        return Obter(pedidoId)!;
    }

    /// <summary>Renumera uma comanda/mesa aberta (erro de digitação). Recusa o número de outra ativa.</summary>
    public void AlterarIdentificador(int pedidoId, string? novo, int? usuarioId, string? origem = "Desktop")
    {
        var ident = NormalizarIdentificador(novo);
        if (ident.Length == 0) throw new RegraNegocioException("Informe o novo número.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        ExigirEditavel(p);
        if (p.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda))
            throw new RegraNegocioException("Só comandas e mesas têm número.");
        // Same number: nothing changed, so the transaction is rolled back on dispose.
        if (p.Identificador == ident) return;
        if (db.Pedidos.Any(x => x.Id != p.Id && x.Tipo == p.Tipo && x.Identificador == ident
                                && x.Status != StatusPedido.Cancelado && x.Status != StatusPedido.Finalizado))
            throw new RegraNegocioException(
                $"A {(p.Tipo == TipoPedido.Mesa ? "mesa" : "comanda")} {ident} já está aberta. Para juntar as duas, use \"Juntar\".");
        var antes = p.Identificador;
        p.Identificador = ident;
        p.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, "Comanda renumerada",
            $"{PedidoTexto.Tipo(p.Tipo)} {antes} → {ident} (nº {p.Id})", Origem(origem));
        // A parallel opening of the same number can still hit the unique constraint here.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException($"O número {ident} acabou de ser aberto em outro computador.");
        }
        tx.Commit();
    }

    /// <summary>Lança itens em comanda/mesa (todos pendentes).</summary>
    public ResultadoItens AdicionarItens(int pedidoId, IReadOnlyList<ItemPedidoNovo> itens,
        int? usuarioId, string? origem = "Desktop")
    {
        if (itens.Count == 0) throw new RegraNegocioException("Nenhum item para lançar.");
        ValidarItens(itens);
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        var r = AdicionarCore(db, p, itens, usuarioId, origem);
        tx.Commit();
        return r;
    }

    private static void ValidarItens(IReadOnlyList<ItemPedidoNovo> itens)
    {
        // Complemento, pessoa e curso ainda não estão disponíveis.
        if (itens.Any(i => i.UsaPedidoMesa))
            throw RecursoIndisponivel.Erro("Complementos, pessoa e curso no pedido");
        // Caps a single launch at 200 items.
        if (itens.Count > 200) throw new RegraNegocioException("Lance no máximo 200 itens por vez.");
        foreach (var i in itens)
        {
            if (i.Quantidade <= 0) throw new RegraNegocioException("A quantidade deve ser maior que zero.");
            if (i.Quantidade > LimiteQuantidade)
                throw new RegraNegocioException($"Quantidade muito alta (máximo {LimiteQuantidade}).");
            // Example: 1.2345 is rejected, 1.234 is accepted.
            if (decimal.Round(i.Quantidade, 3) != i.Quantidade)
                throw new RegraNegocioException("Use no máximo 3 casas decimais na quantidade.");
            if (i.Observacao is { Length: > 200 })
                throw new RegraNegocioException("A observação do item pode ter no máximo 200 caracteres.");
            // balança: a etiqueta tem de ser válida
            if (i.Etiqueta != null && !EtiquetaBalanca.TentarLer(i.Etiqueta, out _, out _))
                throw new RegraNegocioException("Etiqueta de balança inválida. Leia a etiqueta de novo.");
        }
    }

    /// <summary>
    /// Cancela um item de pedido (antes de ser cobrado). O motivo é obrigatório e fica na auditoria;
    /// o item segue visível como "Cancelado" e sai do total. Quem digita precisa ser supervisor
    /// (gerente/dono); um operador pode informar a autorização do supervisor.
    /// </summary>
    public void CancelarItem(int itemId, string motivo, int? usuarioId, int? autorizadoPorId,
        string? origem = "Desktop")
    {
        motivo = Limpo(motivo) ?? "";
        if (motivo.Length < 3) throw new RegraNegocioException("Informe o motivo do cancelamento do item.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var pedidoId = db.PedidoItens.Where(i => i.Id == itemId).Select(i => i.PedidoId).FirstOrDefault();
        if (pedidoId == 0) throw new RegraNegocioException("Item não encontrado.");
        // The first lookup is unlocked. Once the order is locked, the item is re-read with the
        // same pedidoId to detect a move by Juntar in between.
        var p = Travar(db, pedidoId);                    // trava o pedido primeiro (ordem: pedido → item)
        ExigirEditavel(p);
        var it = db.PedidoItens.FirstOrDefault(i => i.Id == itemId && i.PedidoId == pedidoId)
                 ?? throw new RegraNegocioException("O item foi movido para outro pedido. Atualize a tela.");
        if (it.Status == StatusItemPedido.Cancelado) throw new RegraNegocioException("Este item já está cancelado.");
        var sup = ExigirSupervisor(db, usuarioId, autorizadoPorId,
            "Cancelar item de pedido exige a autorização do supervisor.");
        it.Status = StatusItemPedido.Cancelado;
        it.AtualizadoEm = DateTime.UtcNow;
        p.AtualizadoEm = DateTime.UtcNow;
        // Saved first so that SincronizarStatus, which queries the database, no longer counts this
        // item.
        db.SaveChanges();
        SincronizarStatus(db, p);
        // The authorizer is shown only when it is someone other than the operator.
        var autorizacao = sup != null && sup.Id != usuarioId ? $" · liberado por {sup.Nome}" : "";
        Auditoria.Registrar(db, usuarioId, "Item de pedido cancelado",
            $"{PedidoTexto.Rotulo(p)}: {it.Quantidade:0.###} x {it.Descricao} ({it.Total:N2}) · motivo: {motivo}{autorizacao}",
            Origem(origem));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Avança o status de um item do pedido (Pendente → Em preparo → Pronto → Entregue).</summary>
    public PedidoItem AvancarItem(int itemId, int? usuarioId, string? origem = "Desktop") =>
        MudarItem(itemId, usuarioId, origem, s => s switch
        {
            StatusItemPedido.Pendente => StatusItemPedido.EmPreparo,
            StatusItemPedido.EmPreparo => StatusItemPedido.PedidoPronto,
            StatusItemPedido.PedidoPronto => StatusItemPedido.Entregue,
            StatusItemPedido.Entregue => throw new RegraNegocioException("O item já foi entregue."),
            _ => throw new RegraNegocioException("Item cancelado não muda de status.")
        });

    /// <summary>Volta o status de um item do pedido (Entregue → Pronto → Em preparo → Pendente).</summary>
    public PedidoItem VoltarItem(int itemId, int? usuarioId, string? origem = "Desktop") =>
        MudarItem(itemId, usuarioId, origem, s => s switch
        {
            StatusItemPedido.EmPreparo => StatusItemPedido.Pendente,
            StatusItemPedido.PedidoPronto => StatusItemPedido.EmPreparo,
            StatusItemPedido.Entregue => StatusItemPedido.PedidoPronto,
            StatusItemPedido.Pendente => throw new RegraNegocioException("O item ainda está pendente."),
            _ => throw new RegraNegocioException("Item cancelado não muda de status.")
        });

    /// <summary>Marca o item com um status escolhido (só para frente).</summary>
    public PedidoItem AlterarStatusItem(int itemId, StatusItemPedido novo, int? usuarioId, string? origem = "Desktop")
    {
        if (novo == StatusItemPedido.Cancelado)
            throw new RegraNegocioException("Para cancelar o item use \"Cancelar item\".");
        if (!Enum.IsDefined(novo)) throw new RegraNegocioException("Status inválido.");
        // Relies on StatusItemPedido being ordered Pendente < EmPreparo < PedidoPronto < Entregue,
        // since only higher values are accepted.
        return MudarItem(itemId, usuarioId, origem, s =>
            s == StatusItemPedido.Cancelado
                ? throw new RegraNegocioException("Item cancelado não muda de status.")
                : novo <= s
                    ? throw new RegraNegocioException($"O item já está \"{PedidoTexto.StatusItem(s).ToLowerInvariant()}\".")
                    : novo);
    }

    /// <summary>
    /// Marca como pronto o que está pendente/em preparo do pedido — só da estação de preparo
    /// informada, quando houver. Retorna quantos itens.
    /// </summary>
    public int MarcarProntos(int pedidoId, SetorPreparo? setor, int? usuarioId, string? origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        // Unlike ExigirEditavel, this rejects only cancelled orders, so paid orders can still be
        // marked ready by the kitchen.
        if (p.Status == StatusPedido.Cancelado)
            throw new RegraNegocioException("Este pedido foi cancelado.");
        var itens = db.PedidoItens.Where(i => i.PedidoId == pedidoId && i.Setor != SetorPreparo.Nenhum
            && (i.Status == StatusItemPedido.Pendente || i.Status == StatusItemPedido.EmPreparo)).ToList();
        if (setor is not (null or SetorPreparo.Nenhum)) itens = itens.Where(i => i.Setor == setor).ToList();
        // Returning without commit is harmless: nothing was changed.
        if (itens.Count == 0) return 0;
        var agora = DateTime.UtcNow;
        foreach (var i in itens) { i.Status = StatusItemPedido.PedidoPronto; i.AtualizadoEm = agora; }
        p.AtualizadoEm = agora;
        // Flushed before SincronizarStatus, which reads item statuses back from the database.
        db.SaveChanges();
        SincronizarStatus(db, p);
        Auditoria.Registrar(db, usuarioId, "Pedido pronto na cozinha",
            $"{PedidoTexto.Rotulo(p)}: {itens.Count} item(ns)", Origem(origem));
        db.SaveChanges();
        tx.Commit();
        return itens.Count;
    }

    /// <summary>
    /// Junta a comanda/mesa de origem na de destino: os itens passam ao destino e a origem é cancelada,
    /// para não somar duas vezes na mesma cobrança. Os descontos são somados. Só comandas e mesas.
    /// </summary>
    public void Juntar(int origemId, int destinoId, int? usuarioId, string? origem = "Desktop")
    {
        if (origemId == destinoId) throw new RegraNegocioException("Escolha outra comanda/mesa para juntar.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // trava nos dois (ordem por id, para não deadlockar se duas telas juntarem ao contrário)
        var (o, d) = TravarPar(db, origemId, destinoId);
        ExigirEditavel(o);
        ExigirEditavel(d);
        if (o.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda)
            || d.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda))
            throw new RegraNegocioException("Só é possível juntar comandas e mesas.");
        // Cancelled items stay on the origin order.
        var itens = db.PedidoItens.Where(i => i.PedidoId == origemId && i.Status != StatusItemPedido.Cancelado).ToList();
        var agora = DateTime.UtcNow;
        foreach (var i in itens) { i.PedidoId = destinoId; i.AtualizadoEm = agora; }
        // The origin's discount is zeroed after moving it, so it is never counted twice.
        d.Desconto = Math.Round(d.Desconto + o.Desconto, 2);
        o.Desconto = 0;
        // The destination keeps its own client name unless it has none.
        if (string.IsNullOrWhiteSpace(d.ClienteNome)) d.ClienteNome = o.ClienteNome;
        d.AtualizadoEm = agora;
        o.Status = StatusPedido.Cancelado;
        o.CanceladoEm = agora;
        o.MotivoCancelamento = "Unida a " + PedidoTexto.Rotulo(d);
        o.AtualizadoEm = agora;
        Auditoria.Registrar(db, usuarioId, "Comandas unidas",
            $"{PedidoTexto.Rotulo(o)} (nº {o.Id}) → {PedidoTexto.Rotulo(d)} (nº {d.Id}) · {itens.Count} item(ns) · {itens.Sum(i => i.Total):N2}",
            Origem(origem));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Passa itens inteiros de uma comanda/mesa para outra aberta. A origem continua aberta com o
    /// que sobrou; item cancelado não se transfere. Só comandas e mesas.
    /// </summary>
    public void TransferirItens(int origemId, IReadOnlyList<int> itemIds, int destinoId, int? usuarioId,
        string? origem = "Desktop")
    {
        if (origemId == destinoId) throw new RegraNegocioException("Escolha outra comanda/mesa como destino.");
        var ids = itemIds.Distinct().ToList();
        if (ids.Count == 0) throw new RegraNegocioException("Selecione os itens a transferir.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // trava nos dois, em ordem de id, como no Juntar
        var (o, d) = TravarPar(db, origemId, destinoId);
        ExigirEditavel(o);
        ExigirEditavel(d);
        if (o.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda)
            || d.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda))
            throw new RegraNegocioException("Só é possível transferir itens entre comandas e mesas.");
        var itens = db.PedidoItens.Where(i => i.PedidoId == origemId && ids.Contains(i.Id)).ToList();
        if (itens.Count != ids.Count)
            throw new RegraNegocioException("Um dos itens não está mais nesta comanda/mesa. Atualize a tela.");
        if (itens.Any(i => i.Status == StatusItemPedido.Cancelado))
            throw new RegraNegocioException("Item cancelado não pode ser transferido.");
        var agora = DateTime.UtcNow;
        foreach (var i in itens) { i.PedidoId = destinoId; i.AtualizadoEm = agora; }
        o.AtualizadoEm = agora;
        d.AtualizadoEm = agora;
        Auditoria.Registrar(db, usuarioId, "Itens transferidos",
            $"{PedidoTexto.Rotulo(o)} (nº {o.Id}) → {PedidoTexto.Rotulo(d)} (nº {d.Id}) · {itens.Count} item(ns) · {itens.Sum(i => i.Total):N2}",
            Origem(origem));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Etapas do pedido pelo tipo, em ordem. Comanda e mesa têm uma só: ficam abertas até a cobrança.</summary>
    public static IReadOnlyList<StatusPedido> Fluxo(TipoPedido tipo) => tipo switch
    {
        TipoPedido.Mesa or TipoPedido.Comanda => FluxoComanda,
        TipoPedido.Delivery => FluxoDelivery,
        _ => FluxoBalcao
    };

    private static readonly StatusPedido[] FluxoComanda = [StatusPedido.Aberto];
    private static readonly StatusPedido[] FluxoDelivery =
        [StatusPedido.Aberto, StatusPedido.EmPreparo, StatusPedido.Pronto, StatusPedido.SaiuParaEntrega, StatusPedido.Entregue];
    // balcão, retirada, totem, web e aplicativo: o cliente busca o pedido pronto
    private static readonly StatusPedido[] FluxoBalcao =
        [StatusPedido.Aberto, StatusPedido.EmPreparo, StatusPedido.Pronto, StatusPedido.Entregue];

    /// <summary>
    /// Próximo status no fluxo do pedido; para pedido já pago, a próxima etapa conforme os itens.
    /// <c>null</c> quando não há próxima etapa.
    /// </summary>
    public static StatusPedido? ProximoStatus(Pedido p)
    {
        // For a paid order the next stage follows the item stage; Pronto leads to Entregue.
        if (EtapaPago(p) is { } pago)
            return pago switch
            {
                StatusPedido.Aberto => StatusPedido.EmPreparo,
                StatusPedido.EmPreparo => StatusPedido.Pronto,
                _ => StatusPedido.Entregue
            };
        var etapas = Fluxo(p.Tipo);
        var posicao = etapas.ToList().IndexOf(p.Status);
        // Null when the status is not in the type's flow or is already its last stage.
        if (posicao < 0 || posicao >= etapas.Count - 1) return null;
        return etapas[posicao + 1];
    }

    /// <summary>
    /// Muda o status respeitando o fluxo (para frente livremente; para trás uma etapa por vez). Ao passar
    /// para "Saiu para entrega" exige o entregador e o grava. Não mexe em estoque (ainda não houve venda).
    /// Pedido já pago no caixa anda pelas etapas dos itens.
    /// </summary>
    public Pedido AlterarStatus(int pedidoId, StatusPedido novo, int? usuarioId, string? entregador = null,
        string? origem = "Desktop")
    {
        if (novo == StatusPedido.Finalizado)
            throw new RegraNegocioException("O pedido é fechado ao ser cobrado no caixa.");
        if (novo == StatusPedido.Cancelado) throw new RegraNegocioException("Para cancelar use \"Cancelar pedido\".");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        // Paid non-table orders are routed here before ExigirEditavel, which would reject
        // Finalizado.
        if (p.Status == StatusPedido.Finalizado && p.Tipo is not (TipoPedido.Mesa or TipoPedido.Comanda))
        {
            AvancarPagoCore(db, p, novo, usuarioId, origem);
            tx.Commit();
            return Obter(pedidoId)!;
        }
        ExigirEditavel(p);
        var etapas = Fluxo(p.Tipo).ToList();
        // A one-stage flow has nowhere to move.
        if (etapas.Count == 1) throw new RegraNegocioException("Comandas e mesas ficam abertas até a cobrança no caixa.");
        var posicao = etapas.IndexOf(p.Status);
        var alvo = etapas.IndexOf(novo);
        if (alvo < 0)
            throw new RegraNegocioException($"\"{PedidoTexto.Status(novo)}\" não se aplica a pedidos de {PedidoTexto.Tipo(p.Tipo).ToLowerInvariant()}.");
        if (alvo == posicao)
            throw new RegraNegocioException("O pedido já está \"" + PedidoTexto.Status(novo).ToLowerInvariant() + "\".");
        // Moving forward may skip stages, e.g. Novo→Entregue. Moving back allows only one stage,
        // so Pronto→Novo is rejected.
        if (alvo < posicao - 1)
            throw new RegraNegocioException("Só é possível voltar uma etapa por vez.");
        entregador = Limpo(entregador);
        if (entregador is { Length: > 60 }) throw new RegraNegocioException("Nome do entregador muito longo (máx. 60).");
        // The courier is stored for any target stage, not only SaiuParaEntrega.
        if (entregador != null) p.Entregador = entregador;
        if (novo == StatusPedido.SaiuParaEntrega && string.IsNullOrWhiteSpace(p.Entregador))
            throw new RegraNegocioException("Informe o entregador para marcar \"saiu para entrega\".");

        // avançar exige pelo menos um item pedido; voltar, não
        if (alvo > posicao && !db.PedidoItens.Any(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado))
            throw new RegraNegocioException("O pedido não tem itens.");

        var antes = p.Status;
        p.Status = novo;
        p.AtualizadoEm = DateTime.UtcNow;

        // ao marcar pronto / saiu / entregue, os itens abertos acompanham o pedido
        if (alvo > posicao && novo is StatusPedido.Pronto or StatusPedido.SaiuParaEntrega or StatusPedido.Entregue)
        {
            var alvoItem = novo == StatusPedido.Entregue ? StatusItemPedido.Entregue : StatusItemPedido.PedidoPronto;
            // Items already at or beyond the target stay put; items are never moved backward here.
            foreach (var item in db.PedidoItens.Where(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado && i.Status < alvoItem).ToList())
            { item.Status = alvoItem; item.AtualizadoEm = p.AtualizadoEm; }
        }

        Auditoria.Registrar(db, usuarioId, "Status do pedido",
            $"{PedidoTexto.Rotulo(p)}: {PedidoTexto.Status(antes)} → {PedidoTexto.Status(novo)}"
            + (novo == StatusPedido.SaiuParaEntrega ? $" · entregador {p.Entregador}" : ""), Origem(origem));
        db.SaveChanges();
        tx.Commit();
        return Obter(pedidoId)!;
    }

    /// <summary>
    /// Pedido já pago no caixa: a etapa vem dos itens. Itens avançam junto ao pedido, sem nunca
    /// recuar um item que a cozinha já marcou.
    /// </summary>
    private static void AvancarPagoCore(AppDbContext db, Pedido p, StatusPedido novo, int? usuarioId, string? origem)
    {
        var itens = db.PedidoItens.Where(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado).ToList();
        var etapa = EtapaPago(p.Tipo, p.Status, itens)
                    ?? throw new RegraNegocioException($"{PedidoTexto.Rotulo(p)} já foi paga e entregue.");
        if (novo is not (StatusPedido.EmPreparo or StatusPedido.Pronto or StatusPedido.Entregue))
            throw new RegraNegocioException("Pedido já pago: use \"Em preparo\", \"Pronto\" ou \"Entregue\".");
        // Paid orders only move forward; backward moves happen per item in the kitchen.
        if (novo <= etapa)
            throw new RegraNegocioException(
                $"O pedido já está \"{PedidoTexto.Status(etapa).ToLowerInvariant()}\". Para desfazer, volte o item na cozinha.");
        var agora = DateTime.UtcNow;
        var movidos = 0;
        foreach (var i in itens)
        {
            // EmPreparo and Pronto only move items with a prep sector. Entregue moves every active
            // item.
            var meta = novo switch
            {
                StatusPedido.EmPreparo when i.Setor != SetorPreparo.Nenhum && i.Status == StatusItemPedido.Pendente
                    => StatusItemPedido.EmPreparo,
                StatusPedido.Pronto when i.Setor != SetorPreparo.Nenhum && i.Status < StatusItemPedido.PedidoPronto
                    => StatusItemPedido.PedidoPronto,
                StatusPedido.Entregue when i.Status < StatusItemPedido.Entregue => StatusItemPedido.Entregue,
                _ => i.Status
            };
            if (meta == i.Status) continue;
            i.Status = meta;
            i.AtualizadoEm = agora;
            movidos++;
        }
        p.AtualizadoEm = agora;
        Auditoria.Registrar(db, usuarioId, "Status do pedido",
            $"{PedidoTexto.Rotulo(p)} (pago): {PedidoTexto.Status(etapa)} → {PedidoTexto.Status(novo)} · {movidos} item(ns)", Origem(origem));
        db.SaveChanges();
    }

    /// <summary>Avança uma etapa pelo fluxo (Novo→Em preparo→Pronto→…). A UI usa para "marcar pronto / saiu / entregar".</summary>
    public Pedido Avancar(int pedidoId, int? usuarioId, string? entregador = null, string? origem = "Desktop")
    {
        // This read is unlocked. AlterarStatus locks the row and re-validates the move against the
        // current state.
        var p = Obter(pedidoId) ?? throw new RegraNegocioException("Pedido não encontrado.");
        var nxt = ProximoStatus(p)
                  ?? (p.Tipo is TipoPedido.Mesa or TipoPedido.Comanda
                      ? throw new RegraNegocioException("Comandas e mesas ficam abertas até a cobrança no caixa.")
                      : throw new RegraNegocioException(p.EmAberto ? "O pedido já está na última etapa: cobre no caixa."
                          : "O pedido está \"" + PedidoTexto.Status(p.Status).ToLowerInvariant() + "\"."));
        return AlterarStatus(pedidoId, nxt, usuarioId, entregador, origem);
    }

    /// <summary>Troca o entregador de um pedido de entrega editável.</summary>
    public void DefinirEntregador(int pedidoId, string? entregador, int? usuarioId, string? origem = "Desktop")
    {
        entregador = Limpo(entregador);
        if (entregador is { Length: > 60 }) throw new RegraNegocioException("Nome do entregador muito longo (máx. 60).");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        ExigirEditavel(p);
        if (p.Tipo != TipoPedido.Delivery)
            throw new RegraNegocioException("Entregador vale só para delivery.");
        var antes = p.Entregador; p.Entregador = entregador; p.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, "Entregador do pedido",
            $"{PedidoTexto.Rotulo(p)}: {antes ?? "(nenhum)"} → {entregador ?? "(nenhum)"}", Origem(origem));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Cancela o pedido (só antes de ser cobrado no caixa). Obrigatório informar o motivo e, quando já
    /// há itens lançados, a autorização do supervisor. Vai para a auditoria.
    /// </summary>
    public void Cancelar(int pedidoId, string motivo, int? usuarioId, int? autorizadoPorId,
        string? origem = "Desktop")
    {
        motivo = Limpo(motivo) ?? "";
        if (motivo.Length < 3) throw new RegraNegocioException("Informe o motivo do cancelamento.");
        // The reason is truncated to 300 characters rather than rejected.
        if (motivo.Length > 300) motivo = motivo[..300];
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var p = Travar(db, pedidoId);
        if (p.Status == StatusPedido.Finalizado)
            throw new RegraNegocioException("Este pedido já foi pago no caixa. Para desfazer, cancele a venda.");
        if (p.Status == StatusPedido.Cancelado)
            throw new RegraNegocioException("Este pedido já está cancelado.");
        var itens = db.PedidoItens.Where(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado)
            .Select(i => i.Total).ToList();
        var total = itens.Sum();
        // A supervisor is required only when active items exist.
        var sup = itens.Count > 0
            ? ExigirSupervisor(db, usuarioId, autorizadoPorId, "Cancelar pedido com itens lançados exige a autorização do supervisor.")
            : null;
        p.Status = StatusPedido.Cancelado;
        p.CanceladoEm = DateTime.UtcNow;
        p.MotivoCancelamento = motivo;
        p.AtualizadoEm = p.CanceladoEm;
        var autorizacao = sup != null && sup.Id != usuarioId ? $" · liberado por {sup.Nome}" : "";
        Auditoria.Registrar(db, usuarioId, "Pedido cancelado",
            $"{PedidoTexto.Rotulo(p)} (nº {p.Id}) · itens {total:N2} · motivo: {motivo}{autorizacao}", Origem(origem));
        db.SaveChanges();
        tx.Commit();
    }

    // ---------------- núcleo ----------------

    /// <summary>
    /// Identificador de comanda/mesa: o leitor de cartão pode mandar caracteres de controle e zeros à
    /// esquerda. Sem normalizar, "007" (cartão) e "7" (digitado) viram duas comandas abertas da
    /// mesma conta. Zeros à esquerda saem; letras maiúsculas; espaços e controles saem.
    /// </summary>
    public static string NormalizarIdentificador(string? s)
    {
        // Example: " 007\r" gives "7", "000" gives "0" and "a12" gives "A12". Only all-digit
        // identifiers lose leading zeros.
        var limpo = new string((s ?? "").Trim().ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        if (limpo.Length > 0 && limpo.All(char.IsDigit))
        {
            limpo = limpo.TrimStart('0');
            if (limpo.Length == 0) limpo = "0";
        }
        // The 30-character limit applies after cleanup.
        if (limpo.Length > 30) throw new RegraNegocioException("Número da comanda/mesa muito longo (máx. 30 caracteres).");
        return limpo;
    }

    /// <summary>
    /// Próxima senha do dia (1, 2, 3…). <c>pg_advisory_xact_lock</c> serializa as transações que leem
    /// o máximo do dia; o dia vem de <see cref="Periodo.EmUtc"/>.
    /// </summary>
    internal static int ProximaSenha(AppDbContext db)
    {
        // pg_advisory_xact_lock holds the lock until the surrounding transaction commits or rolls
        // back. Two orders opened at once therefore cannot read the same daily maximum. Callers
        // must already be inside a transaction, as Abrir and Criar are; otherwise the lock is
        // released as soon as this statement ends.
        db.Database.ExecuteSqlRaw("SELECT pg_advisory_xact_lock(424242)");
        var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today);
        var ultima = db.Pedidos.Where(p => p.CriadoEm >= ini && p.CriadoEm < fim
                           && p.Senha != null)
            .Max(p => (int?)p.Senha);
        return (ultima ?? 0) + 1;
    }

    /// <summary>
    /// FOR UPDATE keeps the order row locked until commit. Every mutating method calls this before
    /// reading or changing the order's items.
    /// </summary>
    private static Pedido Travar(AppDbContext db, int pedidoId) =>
        db.Pedidos.FromSqlInterpolated($"SELECT * FROM pedidos WHERE id = {pedidoId} FOR UPDATE")
            .SingleOrDefault() ?? throw new RegraNegocioException("Pedido não encontrado.");

    private static (Pedido origem, Pedido destino) TravarPar(AppDbContext db, int a, int b)
    {
        // ordem por id
        var ids = new[] { a, b }.OrderBy(i => i).ToArray();
        // Rows are locked in ascending id in both the array and ORDER BY. Two merges of the same
        // pair in opposite directions then wait on each other instead of deadlocking. Roles are
        // matched back by id, so the sort does not swap origin and destination.
        var lidos = db.Pedidos.FromSqlInterpolated($"SELECT * FROM pedidos WHERE id = ANY({ids}) ORDER BY id FOR UPDATE").ToList();
        var origem = lidos.FirstOrDefault(p => p.Id == a) ?? throw new RegraNegocioException("Pedido de origem não encontrado.");
        var destino = lidos.FirstOrDefault(p => p.Id == b) ?? throw new RegraNegocioException("Pedido de destino não encontrado.");
        return (origem, destino);
    }

    private static Usuario? ExigirSupervisor(AppDbContext db, int? usuarioId, int? autorizadoPorId, string mensagem)
    {
        var op = usuarioId is int u ? db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == u) : null;
        // The operator acts alone only when no other authorizer is named, i.e. autorizadoPorId
        // equals usuarioId.
        if (Supervisor.Pode(op) && autorizadoPorId == usuarioId) return op;          // supervisor age sozinho
        var aut = autorizadoPorId is int a ? db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == a) : null;
        // A named supervisor wins over the operator. The returned user is the one callers name in
        // the audit when it differs from usuarioId.
        if (Supervisor.Pode(aut)) return aut;
        // Covers a supervisor operator who named a non-supervisor as authorizer.
        if (Supervisor.Pode(op)) return op;
        throw new LiberacaoSupervisorException(mensagem);
    }

    private static void ExigirEditavel(Pedido p)
    {
        if (p.Status == StatusPedido.Finalizado)
            throw new RegraNegocioException(PedidoTexto.Rotulo(p) + " já foi paga no caixa e não pode ser alterada.");
        if (p.Status == StatusPedido.Cancelado)
            throw new RegraNegocioException(PedidoTexto.Rotulo(p) + " foi cancelada e não pode ser alterada.");
    }

    private PedidoItem MudarItem(int itemId, int? usuarioId, string? origem, Func<StatusItemPedido, StatusItemPedido> regra)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var pedidoId = db.PedidoItens.Where(i => i.Id == itemId).Select(i => i.PedidoId).FirstOrDefault();
        if (pedidoId == 0) throw new RegraNegocioException("Item não encontrado.");
        // The order is locked before its item, the same order CancelarItem uses. The item is then
        // re-read filtered by pedidoId, because Juntar can move it to another order between the
        // first lookup and the lock.
        var p = Travar(db, pedidoId);                    // trava o pedido primeiro (ordem: pedido → item)
        if (p.Status == StatusPedido.Cancelado) throw new RegraNegocioException("Este pedido foi cancelado.");
        var it = db.PedidoItens.FirstOrDefault(i => i.Id == itemId && i.PedidoId == pedidoId)
                 ?? throw new RegraNegocioException("O item foi movido para outro pedido. Atualize a tela.");
        var antes = it.Status;
        it.Status = regra(it.Status);
        it.AtualizadoEm = DateTime.UtcNow;
        p.AtualizadoEm = it.AtualizadoEm;
        // Items are saved before SincronizarStatus because that method re-queries item statuses
        // from the database and would otherwise see the old value.
        db.SaveChanges();
        SincronizarStatus(db, p);
        // Only ready/delivered transitions and backward moves are audited; Pendente→EmPreparo is
        // not.
        if (it.Status is StatusItemPedido.PedidoPronto or StatusItemPedido.Entregue || it.Status < antes)
            Auditoria.Registrar(db, usuarioId, "Status de item do pedido",
                $"{PedidoTexto.Rotulo(p)}: {it.Descricao} {PedidoTexto.StatusItem(antes)} → {PedidoTexto.StatusItem(it.Status)}", Origem(origem));
        db.SaveChanges();
        tx.Commit();
        return it;
    }

    /// <summary>
    /// O status do pedido (fora mesa/comanda) segue os itens enquanto Novo, Em preparo ou Pronto.
    /// Com itens em mais de uma estação, o pedido fica Em preparo até a última estação marcar o último item.
    /// </summary>
    private static void SincronizarStatus(AppDbContext db, Pedido p)
    {
        if (p.Tipo is TipoPedido.Mesa or TipoPedido.Comanda) return;
        // Stages after Pronto, such as saiu/entregue, are never pulled back by item changes.
        if (p.Status is not (StatusPedido.Aberto or StatusPedido.EmPreparo or StatusPedido.Pronto)) return;
        var itens = db.PedidoItens.Where(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado
                                              && i.Setor != SetorPreparo.Nenhum).Select(i => i.Status).ToList();
        if (itens.Count == 0) return;
        // Only items with a prep sector count. For example, [Pronto, Pendente] gives EmPreparo.
        // All Pendente keeps Novo, but drops a Pronto order back to EmPreparo when an item is
        // moved back. All ready gives Pronto.
        var novo = itens.All(s => s >= StatusItemPedido.PedidoPronto) ? StatusPedido.Pronto
            : itens.Any(s => s >= StatusItemPedido.EmPreparo) ? StatusPedido.EmPreparo
            : p.Status == StatusPedido.Pronto ? StatusPedido.EmPreparo : p.Status;
        if (novo != p.Status) { p.Status = novo; p.AtualizadoEm = DateTime.UtcNow; db.SaveChanges(); }
    }

    /// <summary>
    /// Lança os itens no pedido já travado: preço vigente do cadastro (ou o da etiqueta de balança),
    /// setor de preparo do produto e uma rodada nova. Estoque que não cobre a quantidade vira aviso,
    /// sem impedir: a baixa só acontece na venda.
    /// </summary>
    private static ResultadoItens AdicionarCore(AppDbContext db, Pedido p, IReadOnlyList<ItemPedidoNovo> itens,
        int? usuarioId, string? origem)
    {
        ExigirEditavel(p);
        var ids = itens.Select(i => i.ProdutoId).Distinct().ToList();
        var produtos = db.Produtos.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
        var agora = DateTime.UtcNow;
        var envio = Guid.NewGuid();
        var rodada = (db.PedidoItens.Where(i => i.PedidoId == p.Id).Max(i => (int?)i.Sequencia) ?? 0) + 1;
        var novos = new List<PedidoItem>();
        foreach (var n in itens)
        {
            if (!produtos.TryGetValue(n.ProdutoId, out var prod) || !prod.Ativo)
                throw new RegraNegocioException("Produto não encontrado ou inativo. Atualize a lista de produtos.");
            decimal qtd, preco, total;
            if (n.Etiqueta != null)
            {
                // a etiqueta manda na quantidade e no valor
                var et = LerEtiqueta(db, n.Etiqueta)
                         ?? throw new RegraNegocioException("Etiqueta de balança inválida. Leia a etiqueta de novo.");
                if (et.Produto.Id != prod.Id)
                    throw new RegraNegocioException($"A etiqueta lida é de \"{et.Produto.Nome}\", não de \"{prod.Nome}\".");
                (qtd, preco, total) = (et.Quantidade, et.PrecoUnitario, et.Total);
            }
            else
            {
                qtd = n.Quantidade;
                preco = Math.Round(prod.PrecoVenda, 2);
                total = Math.Round(qtd * preco, 2, MidpointRounding.AwayFromZero);
            }
            novos.Add(new PedidoItem
            {
                PedidoId = p.Id,
                ProdutoId = prod.Id,
                Descricao = prod.Nome.Length > 120 ? prod.Nome[..120] : prod.Nome,
                Unidade = string.IsNullOrWhiteSpace(prod.Unidade) ? "UN" : prod.Unidade,
                Quantidade = qtd,
                PrecoUnitario = preco,
                PrecoTabela = preco,
                Total = total,
                Observacao = Limpo(n.Observacao),
                Setor = prod.Setor,
                // sem setor de preparo (ou do balcão) não passa pela cozinha: já nasce pronto
                Status = prod.Setor is SetorPreparo.Nenhum or SetorPreparo.Balcao
                    ? StatusItemPedido.PedidoPronto : StatusItemPedido.Pendente,
                CriadoEm = agora,
                UsuarioId = usuarioId,
                EnvioId = envio,
                Sequencia = rodada,
            });
        }
        var avisos = new List<string>();
        foreach (var g in novos.GroupBy(i => i.ProdutoId))
        {
            var prod = produtos[g.Key];
            var qtd = g.Sum(i => i.Quantidade);
            if (prod.ControlaEstoque && prod.Disponivel < qtd)
                avisos.Add($"Estoque de \"{prod.Nome}\": {Math.Max(0, prod.Disponivel):0.###} {prod.Unidade} disponível(is) para {qtd:0.###} lançado(s).");
        }
        db.PedidoItens.AddRange(novos);
        p.AtualizadoEm = agora;
        // Gravado antes de SincronizarStatus, que relê os itens do banco: item novo pendente
        // devolve ao preparo um pedido que estava pronto.
        db.SaveChanges();
        SincronizarStatus(db, p);
        return new ResultadoItens(novos, avisos);
    }

    /// <summary>
    /// Troco "até R$ X" tem de cobrir o total do pedido. Pedido sem itens não é conferido: o total
    /// ainda vai crescer.
    /// </summary>
    private static void ValidarTroco(AppDbContext db, Pedido p)
    {
        if (p.TrocoPara is not { } ok) return;
        var itens = db.PedidoItens.Where(i => i.PedidoId == p.Id && i.Status != StatusItemPedido.Cancelado).Sum(i => (decimal?)i.Total) ?? 0m;
        // Checked only once items exist, because the total is still growing.
        if (itens <= 0) return;
        var total = Math.Max(0, itens + p.TaxaEntrega - p.Desconto);
        // Example: items 50.00 + fee 8.00 − discount 3.00 = 55.00, so "troco para" 50.00 is
        // rejected.
        if (ok < total)
            throw new RegraNegocioException(
                $"\"Troco para\" (R$ {ok:N2}) é menor que o total do pedido (R$ {total:N2}). Confira o valor com o cliente.");
    }

    private static void AplicarDados(AppDbContext db, Pedido p, DadosPedido d, int? usuarioId, string? origem)
    {
        var nome = Limpo(d.ClienteNome);
        var tel = Limpo(d.Telefone);
        var end = Limpo(d.Endereco);
        var bairro = Limpo(d.Bairro);
        var referencia = Limpo(d.Referencia);
        var observacao = Limpo(d.Observacao);
        Max(nome, 100, "nome do cliente"); Max(tel, 20, "telefone"); Max(end, 200, "endereço");
        Max(bairro, 80, "bairro"); Max(referencia, 150, "referência"); Max(observacao, 500, "observação");
        Max(Limpo(d.Entregador), 60, "entregador");
        // The fee reuses LimiteQuantidade as its upper bound.
        if (d.TaxaEntrega < 0 || d.TaxaEntrega > LimiteQuantidade) throw new RegraNegocioException("Taxa de entrega inválida.");
        if (d.TrocoPara is < 0 or > 99999)
            throw new RegraNegocioException("Valor de \"troco para\" inválido.");
        if (d.PrevisaoMinutos is < 0 or > 1440)
            throw new RegraNegocioException("Previsão inválida (0 a 1440 minutos).");
        if (d.FormaPrevista is { } prevista && !FormaPagamentoRegras.DisponivelNoPdv(prevista))
            throw new RegraNegocioException("Forma de pagamento inválida.");
        // At least 8 digits are required once a phone is given at all.
        if (tel != null && SoDigitos(tel).Length < 8)
            throw new RegraNegocioException("Telefone inválido: informe DDD e número.");
        if (p.Tipo == TipoPedido.Delivery)
        {
            if (nome == null) throw new RegraNegocioException("Informe o nome do cliente.");
            if (tel == null) throw new RegraNegocioException("Informe o telefone do cliente.");
            if (end == null) throw new RegraNegocioException("Informe o endereço de entrega.");
        }
        if (p.Tipo == TipoPedido.Retirada && nome == null)
            throw new RegraNegocioException("Informe o nome de quem vai retirar.");
        p.ClienteNome = nome;
        p.Telefone = tel;
        p.Endereco = end;
        p.Bairro = bairro;
        p.Referencia = referencia;
        p.Observacao = observacao;
        // The fee is forced to zero outside delivery.
        p.TaxaEntrega = p.Tipo == TipoPedido.Delivery ? Math.Round(d.TaxaEntrega, 2) : 0;   // taxa é de delivery
        p.FormaPagamentoPrevista = d.FormaPrevista;
        // Change is kept only for cash or an unset payment method, and only when positive;
        // otherwise it is cleared.
        p.TrocoPara = d.FormaPrevista is not (null or FormaPagamento.Dinheiro) || d.TrocoPara is not > 0
            ? null : Math.Round(d.TrocoPara.Value, 2);
        if (d.Entregador != null) p.Entregador = Limpo(d.Entregador);
        // Zero minutes clears the forecast; null leaves it unchanged.
        if (d.PrevisaoMinutos is { } prev) p.PrevisaoEm = prev > 0 ? DateTime.UtcNow.AddMinutes(prev) : null;

        Cliente? cliente = null;
        if (d.ClienteId is { } cid)
            cliente = db.Clientes.FirstOrDefault(x => x.Id == cid)
                      ?? throw new RegraNegocioException("Cliente não encontrado.");
        // segurança: id de cliente com telefone diferente é tratado como cliente avulso
        if (cliente != null && tel != null && !string.IsNullOrWhiteSpace(cliente.Telefone)
            && !TelefoneCompativel(cliente.Telefone, tel)) cliente = null;
        if (cliente != null)
        {
            p.ClienteId = cliente.Id;
            if (p.Tipo == TipoPedido.Delivery && d.SalvarCliente) AtualizarCliente(db, cliente, tel, end, bairro, usuarioId, origem);
        }
        else if (p.Tipo == TipoPedido.Delivery && d.SalvarCliente && tel != null)
        {
            // um único cliente com o mesmo telefone e o mesmo nome é reaproveitado
            var dono = ClientesComTelefone(db, tel).Where(x => MesmoNome(x.Nome, nome)).OrderBy(x => x.Id).Take(2).ToList();
            var c = dono is [var unico] ? unico : null;
            if (c == null)
            {
                // nome is non-null here: Entrega was required to have a name earlier in this
                // method.
                c = new Cliente { Nome = nome!, Telefone = tel, TelefoneDigitos = ClienteServico.Digitos(tel), Endereco = end, Bairro = bairro };
                db.Clientes.Add(c);
                // Saved immediately so c.Id is generated before it is assigned to p.ClienteId.
                db.SaveChanges();
                Auditoria.Registrar(db, usuarioId, "Cliente criado", c.Nome + " · " + tel + " (pedido de delivery)", Origem(origem));
            }
            else AtualizarCliente(db, c, tel, end, bairro, usuarioId, origem);
            p.ClienteId = c.Id;
        }
    }

    /// <summary>
    /// Dígitos do telefone sem o código do país: a chave em que todo mundo compara. O mesmo número
    /// escrito com DDI, com parênteses, pontos ou traços vira os mesmos dígitos.
    /// </summary>
    internal static string TelefoneChave(string? tel)
    {
        // Example: "+55 (11) 98765-4321" gives 5511987654321, and dropping the 55 leaves
        // 11987654321.
        var d = SoDigitos(tel);
        if (d.Length >= 12 && d.StartsWith("55")) d = d[2..];   // DDI do Brasil
        // Example: 011987654321 (12 digits, operator prefix 0) gives 11987654321.
        if (d.Length is 11 or 12 && d[0] == '0') d = d[1..];    // prefixo de operadora
        return d;
    }

    /// <summary>Dois telefones de qualquer jeito em que alguém digita são o mesmo número?</summary>
    private static bool MesmoTelefone(string a, string b)
    {
        var x = TelefoneChave(a);
        var y = TelefoneChave(b);
        if (x.Length < 8 || y.Length < 8) return false;
        if (x == y) return true;
        // um deles sem DDD
        var xs = x.Length >= 10 ? x[2..] : x;
        var ys = y.Length >= 10 ? y[2..] : y;
        return (x.Length < 10 || y.Length < 10) && xs == ys;
    }

    private static bool TelefoneCompativel(string a, string b)
    {
        var x = TelefoneChave(a);
        var y = TelefoneChave(b);
        if (x.Length < 8 || y.Length < 8) return false;
        // o que coincide é o fim: quem digita pode ter omitido o DDD.
        return x.Length < y.Length ? y.EndsWith(x, StringComparison.Ordinal) : x.EndsWith(y, StringComparison.Ordinal);
    }

    /// <summary>
    /// Todo cliente cujo telefone é esse, com ou sem DDD. A consulta é por LIKE '%8 dígitos' e a
    /// comparação final é feita em memória.
    /// </summary>
    private static List<Cliente> ClientesComTelefone(AppDbContext db, string tel)
    {
        var t = TelefoneChave(tel);
        if (t.Length < 8) return new List<Cliente>();
        // The last 8 digits only narrow candidates in SQL, capped at 50 by id. MesmoTelefone makes
        // the final decision in memory.
        var fim = t[^8..];
        return db.Clientes
            .FromSqlInterpolated($"SELECT * FROM clientes WHERE ativo AND regexp_replace(coalesce(telefone, ''), '[^0-9]', '', 'g') LIKE {"%" + fim} ORDER BY id LIMIT 50")
            .ToList().Where(c => MesmoTelefone(c.Telefone!, tel)).ToList();
    }

    /// <summary>Mesmo nome, sem contar acento, caixa e espaços repetidos.</summary>
    private static bool MesmoNome(string? a, string? b)
    {
        var x = NomeChave(a);
        // Empty names never match, so a client without a name is never reused by name.
        return x is { Length: > 0 } && x == NomeChave(b);
    }

    private static string NomeChave(string? s)
    {
        // FormD splits accented letters into base letter plus mark, so "  José   da Silva "
        // becomes "jose da silva".
        var d = (s ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        var espaco = false;
        foreach (var ch in d)
        {
            if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;   // acento
            if (char.IsWhiteSpace(ch)) { if (!espaco && sb.Length > 0) sb.Append(' '); espaco = true; continue; }
            espaco = false;
            sb.Append(ch);
        }
        return sb.ToString().TrimEnd();
    }

    private static void AtualizarCliente(AppDbContext db, Cliente c, string? tel, string? end, string? bairro, int? usuarioId, string? origem)
    {
        var antes = (c.Telefone, c.Endereco, c.Bairro);
        // An existing phone is never overwritten, only filled when empty; address and bairro are
        // replaced when given.
        if (string.IsNullOrWhiteSpace(c.Telefone) && tel != null)
        {
            c.Telefone = tel;
            c.TelefoneDigitos = ClienteServico.Digitos(tel);
        }
        if (end != null) c.Endereco = end;
        if (bairro != null) c.Bairro = bairro;
        var mudancas = Auditoria.Mudancas(("Telefone", antes.Telefone, c.Telefone), ("Endereço", antes.Endereco, c.Endereco), ("Bairro", antes.Bairro, c.Bairro));
        // With no real change, neither AtualizadoEm nor the audit is touched.
        if (mudancas.Length == 0) return;
        c.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, "Cliente atualizado", $"{c.Nome} (nº {c.Id}) pelo pedido de delivery — {mudancas}", Origem(origem));
    }

    private static void Max(string? v, int max, string campo)
    {
        if (v != null && v.Length > max)
            throw new RegraNegocioException($"O campo {campo} pode ter no máximo {max} caracteres.");
    }

    /// <summary>
    /// Origin defaults to "Desktop" and is cut to 10 characters.
    /// </summary>
    private static string Origem(string? o) => string.IsNullOrWhiteSpace(o) ? "Desktop" : o.Length > 10 ? o[..10] : o;
    internal static string? Limpo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    internal static string SoDigitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    private static string Escapar(string t) => t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    // números ordenados como texto ficariam fora de ordem sem isto ("10" antes de "9")
    private static string ChaveOrdem(string? ident) =>
        ident is { } s && s.All(char.IsDigit) ? s.PadLeft(30, '0') : "~" + ident;
}
