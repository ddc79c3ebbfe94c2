using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class TotemServico
{
    // Limites do pedido feito pelo cliente.
    // O totem é exposto a quem passa na rua; nada de rabiscar o campo só de brincadeira.
    public const int MaxLinhas = 60;
    /// <summary>
    /// This value is also the cut of each audit list in DefinirExibicao. Changing it changes both.
    /// </summary>
    public const int MaxNomeCliente = 30;
    public const int MaxObservacaoItem = 140;
    public const int MaxObservacaoPedido = 200;
    public const decimal MaxQuantidadeLinha = 99m;
    // Geração da senha.
    // Soma um ao maior número gravado desde a meia-noite: a senha recomeça a cada dia.
    // O lock serializa a escolha quando mais de um terminal pede senha ao mesmo tempo;
    // sem ele, dois terminais leem o mesmo máximo e os pedidos saem com a mesma senha.
    public const long TravaSenha = 424242;

    // Configuração do totem: mensagem de boas-vindas e o que a tela ainda pergunta.
    public const string ChaveMensagem = "totem.mensagem";
    public const string ChavePedirNome = "totem.pedir_nome";
    public const string ChavePerguntarLocal = "totem.perguntar_local";

    /// <summary>
    /// Amounts are formatted with pt-BR rules: 1234.5 with "N2" becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // ==================== itens à venda no totem ====================

    /// <summary>Lanches, bebidas e porções que sairão na tela do cliente.</summary>
    public List<ItemCardapioTotem> Cardapio()
    {
        using var db = Banco.Criar();
        return Vendaveis(db)
            .Where(p => p.ExibirNoTotem)
            .OrderBy(p => p.CategoriaId == null)
            .ThenBy(p => p.Categoria!.Nome)
            .ThenBy(p => p.Nome)
            .Take(2_000)
            .Select(p => new ItemCardapioTotem(p.Id, p.Codigo, p.CodigoBarras, p.Nome, p.Unidade,
                                               p.PrecoVenda, p.CategoriaId,
                                               p.Categoria == null ? "Outros" : p.Categoria.Nome,
                                               p.Setor))
            .ToList();
    }

    /// <summary>Item lido por pistola de código de barras. Nulo se não for vendável no totem.</summary>
    public ItemCardapioTotem? BuscarPorCodigo(string codigo)
    {
        var c = (codigo ?? "").Trim();
        // Codes longer than 30 characters return null without touching the database.
        if (c.Length == 0 || c.Length > 30) return null;

        using var db = Banco.Criar();
        // A barcode match wins, and the lowest Id is used when several products share a barcode.
        // Only then is the internal code tried. Both lookups apply the Vendaveis filter.
        var p = Vendaveis(db).Where(x => x.CodigoBarras == c).OrderBy(x => x.Id).FirstOrDefault()
             ?? Vendaveis(db).FirstOrDefault(x => x.Codigo == c);

        return p is null ? null : new ItemCardapioTotem(p.Id, p.Codigo, p.CodigoBarras, p.Nome, p.Unidade,
                                                        p.PrecoVenda, p.CategoriaId,
                                                        p.Categoria?.Nome ?? "Outros", p.Setor);
    }

    /// <summary>
    /// O que pode entrar num pedido do cliente: ativo, vendido por unidade e com preço.
    /// O que é pesado sai na balança do caixa; o resto o painel nem mostra.
    /// </summary>
    static IQueryable<Produto> Vendaveis(AppDbContext db) =>
        db.Produtos.AsNoTracking().Include(p => p.Categoria)
          .Where(p => p.Ativo && !p.Pesavel && p.PrecoVenda > 0);

    /// <summary>
    /// Grava a comanda do totem.
    /// O preço nunca vem do cliente: o que o painel manda afeta o cupom, então cada
    /// produto é relido aqui e o preço vigente é o que fica.
    /// Se mudou, o usuário vê o valor novo e confirma de novo. Sem surpresa.
    /// </summary>
    public Pedido CriarPedido(IReadOnlyList<ItemPedidoTotem> itens, string? nomeCliente,
                              string? observacao, bool? paraViagem, int? usuarioId = null)
    {
        if (itens == null || itens.Count == 0)
            throw new RegraNegocioException("Adicione ao menos um produto ao pedido.");
        // This limit counts lines, not units. Each line can still hold up to MaxQuantidadeLinha.
        if (itens.Count > MaxLinhas)
            throw new RegraNegocioException($"O pedido pode ter no máximo {MaxLinhas} itens diferentes.");

        foreach (var i in itens)
        {
            if (i.Quantidade <= 0)
                throw new RegraNegocioException("A quantidade de cada item deve ser maior que zero.");
            // A quantity of 2.0 passes and 2.5 is rejected.
            if (i.Quantidade != decimal.Truncate(i.Quantidade))
                throw new RegraNegocioException("No totem a quantidade deve ser um número inteiro.");
            if (i.Quantidade > MaxQuantidadeLinha)
                throw new RegraNegocioException($"A quantidade máxima por item é {MaxQuantidadeLinha:0}.");
            var o = Limpo(i.Observacao);
            if (o != null && o.Length > MaxObservacaoItem)
                throw new RegraNegocioException($"A observação de cada item pode ter até {MaxObservacaoItem} caracteres.");
        }

        var nome = NormalizarNome(nomeCliente);

        var obs = Limpo(observacao);
        if (obs != null && obs.Length > MaxObservacaoPedido)
            throw new RegraNegocioException($"A observação do pedido pode ter até {MaxObservacaoPedido} caracteres.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        // Distinct makes a product that appears on several lines load only once. Each line still
        // becomes its own PedidoItem.
        var ids = itens.Select(i => i.ProdutoId).Distinct().ToList();
        var produtos = db.Produtos.AsNoTracking().Where(p => ids.Contains(p.Id))
                         .ToDictionary(p => p.Id);

        var pedido = new Pedido
        {
            Tipo = TipoPedido.Totem,
            Status = StatusPedido.Aberto,
            Origem = "Totem",
            ClienteNome = nome,
            Observacao = MontarObservacao(paraViagem, obs),
        };

        var trocaPreco = new Dictionary<int, decimal>();
        var aviso = new List<string>();

        foreach (var i in itens)
        {
            if (!produtos.TryGetValue(i.ProdutoId, out var p))
                throw new RegraNegocioException("Um dos produtos do pedido não existe mais. Remova-o e tente de novo.");
            if (!p.Ativo)
                throw new RegraNegocioException($"\"{p.Nome}\" não está mais disponível. Remova-o do pedido.");
            if (p.Pesavel)
                throw new RegraNegocioException($"\"{p.Nome}\" é vendido por peso e deve ser pesado no caixa.");
            if (p.PrecoVenda <= 0)
                throw new RegraNegocioException($"\"{p.Nome}\" está sem preço. Chame um atendente.");

            // A line with no PrecoExibido is not compared and simply takes the current price.
            if (i.PrecoExibido is { } visto && visto != p.PrecoVenda
                && trocaPreco.TryAdd(p.Id, p.PrecoVenda))
                aviso.Add($"O preço de \"{p.Nome}\" mudou para R$ {p.PrecoVenda.ToString("N2", PtBr)}.");

            pedido.Itens.Add(new PedidoItem
            {
                ProdutoId = p.Id,
                Descricao = p.Nome.Length > 120 ? p.Nome[..120] : p.Nome,
                Unidade = string.IsNullOrWhiteSpace(p.Unidade) ? "UN" : p.Unidade,
                Quantidade = i.Quantidade,
                PrecoUnitario = p.PrecoVenda,
                Total = Math.Round(i.Quantidade * p.PrecoVenda, 2, MidpointRounding.AwayFromZero),
                Observacao = Limpo(i.Observacao),
                Setor = p.Setor,                       // em que fila de preparo cai: cozinha, bar ou balcão
                Status = StatusInicialItem(p.Setor),
            });
        }

        // This throws only after every line is checked, so one exception carries all changed
        // prices. TryAdd keeps a single warning per product even when it appears on several lines.
        // It runs before ProximaSenha, so rejected orders never take a senha, and disposing the
        // open transaction discards it.
        if (trocaPreco.Count > 0)
            throw new PrecoAlteradoException(string.Join(" ", aviso) + " Revise seu pedido e confirme de novo.", trocaPreco);

        // The order of these steps matters. The senha is taken under the lock, the first
        // SaveChanges produces pedido.Id for the audit text, and only the commit releases the lock
        // for the next terminal.
        pedido.Senha = ProximaSenha(db);
        db.Pedidos.Add(pedido);
        db.SaveChanges();
        Auditoria.Registrar(db, usuarioId, "Pedido do totem",
            $"Pedido nº {pedido.Id} · senha {FormatarSenha(pedido.Senha)} · {pedido.Itens.Count} item(ns) · " +
            $"total R$ {pedido.Total.ToString("N2", PtBr)}" + (nome == null ? "" : " · " + nome), "Totem");
        db.SaveChanges();
        tx.Commit();
        return pedido;
    }

    /// <summary>
    /// Próximo número da senha: o maior gravado desde a meia-noite + 1.
    /// Zera na virada do dia.
    /// Precisa rodar dentro da transação que vai gravar o pedido; o lock é dela.
    /// </summary>
    public static int ProximaSenha(AppDbContext db)
    {
        // O zero é a marca de "sem senha": quem consome testa `senha > 0`.
        // Senha 0 teria pedido que nunca seria chamado, pedido fantasma no painel.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A senha do pedido precisa ser gerada dentro de uma transação.");

        // The transaction-scoped advisory lock is held until this transaction commits or rolls
        // back. A second terminal waits here until the first one's order is saved, so the maximum
        // read below already includes it. Any other code that locks the same key blocks this one
        // too.
        db.Database.ExecuteSqlRaw($"SELECT pg_advisory_xact_lock({TravaSenha})");

        var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today);

        // The range includes ini and excludes fim. Orders without a senha are ignored.
        var ultimo = db.Pedidos
            .Where(p => p.CriadoEm >= ini && p.CriadoEm < fim && p.Senha != null)
            .Max(p => (int?)p.Senha);

        // If there are no orders today the result is 1. If the highest senha today is 41, the
        // result is 42.
        return (ultimo ?? 0) + 1;
    }

    /// <summary>Item de cozinha nasce pendente; o de balcão já está pronto de cara.</summary>
    public static StatusItemPedido StatusInicialItem(SetorPreparo setor) =>
        setor == SetorPreparo.Balcao ? StatusItemPedido.PedidoPronto : StatusItemPedido.Pendente;

    /// <summary>1 vira "001". No painel é o nome da fila: senha 438 dá para ver de longe.</summary>
    public static string FormatarSenha(int? senha) => senha is null ? "—" : senha.Value.ToString("D3");

    /// <summary>Pedido com os itens; nulo se não existir.</summary>
    public Pedido? ObterPedido(int id)
    {
        using var db = Banco.Criar();
        return db.Pedidos.AsNoTracking().Include(p => p.Itens).FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Pedidos e receita do totem hoje.</summary>
    public ResumoTotemHoje ResumoHoje()
    {
        var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today);
        using var db = Banco.Criar();
        var hj = db.Pedidos.AsNoTracking()
                   .Where(p => p.Tipo == TipoPedido.Totem && p.CriadoEm >= ini && p.CriadoEm < fim);
        // Revenue leaves out cancelled orders and cancelled items. The senha maximum below does
        // include cancelled orders, and it is null when there are no orders today.
        var receita = db.PedidoItens.AsNoTracking()
                        .Where(i => i.Pedido.Tipo == TipoPedido.Totem && i.Pedido.CriadoEm >= ini
                                 && i.Pedido.CriadoEm < fim && i.Pedido.Status != StatusPedido.Cancelado
                                 && i.Status != StatusItemPedido.Cancelado)
                        .Sum(i => (decimal?)i.Total) ?? 0m;
        // This uses the same filter as Vendaveis plus ExibirNoTotem, so it matches what Cardapio
        // can list, apart from Cardapio's cap of 2,000 items.
        var oferta = db.Produtos.AsNoTracking()
                       .Count(p => p.Ativo && p.ExibirNoTotem && !p.Pesavel && p.PrecoVenda > 0);

        return new ResumoTotemHoje(hj.Count(p => p.Status != StatusPedido.Cancelado), receita, hj.Max(p => p.Senha), oferta);
    }

    /// <summary>
    /// Todos os produtos ativos, visíveis ou não, para a base de cadastro.
    /// <paramref name="somenteNoCardapio"/> filtra o que já está à venda no totem.
    /// O controle do que o cliente vê é feito aqui; o totem só lê o campo.
    /// </summary>
    public List<ProdutoCardapioTotem> ListarParaConfigurar(string? busca = null, int? categoriaId = null,
                                                           bool somenteNoCardapio = false, int limite = 500)
    {
        using var db = Banco.Criar();
        var query = db.Produtos.AsNoTracking().Include(p => p.Categoria).Where(p => p.Ativo);

        // A null or non-positive categoriaId means no category filter.
        if (categoriaId is > 0) query = query.Where(p => p.CategoriaId == categoriaId);
        if (somenteNoCardapio) query = query.Where(p => p.ExibirNoTotem);

        if (!string.IsNullOrWhiteSpace(busca))
        {
            var t = busca.Trim();
            // The backslash is escaped first so the escapes added for % and _ are not doubled. The
            // backslash is ILIKE's default escape character. For example, "50%" becomes "%50\%%".
            // The barcode is compared exactly against the trimmed text.
            var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            query = query.Where(p => EF.Functions.ILike(p.Nome, padrao)
                                  || EF.Functions.ILike(p.Codigo, padrao)
                                  || p.CodigoBarras == t);
        }

        return query
            .OrderBy(p => p.CategoriaId == null)
            .ThenBy(p => p.Categoria!.Nome)
            .ThenBy(p => p.Nome)
            .Take(limite)
            .Select(p => new ProdutoCardapioTotem(p.Id, p.Codigo, p.Nome,
                                                  p.Categoria == null ? "Sem categoria" : p.Categoria.Nome,
                                                  p.PrecoVenda, p.Pesavel, p.ExibirNoTotem))
            .ToList();
    }

    /// <summary>
    /// Liga ou remove vários produtos do cardápio de uma vez, num único lugar.
    /// Só administrador. Devolve quantos mudaram de fato; quem já estava no estado
    /// pedido não conta e não gera registro.
    /// </summary>
    public int DefinirExibicao(IReadOnlyDictionary<int, bool> alteracoes, int usuarioId)
    {
        if (alteracoes == null || alteracoes.Count == 0) return 0;

        using var db = Banco.Criar();
        ExigirAdministrador(db, usuarioId);

        using var tx = db.Database.BeginTransaction();
        var ids = alteracoes.Keys.ToList();
        var produtos = db.Produtos.Where(p => ids.Contains(p.Id)).ToList();

        // Dictionary keys are unique, so a difference here means some Id does not exist. Nothing
        // has been changed yet at this point.
        if (produtos.Count != ids.Count)
            throw new RegraNegocioException("Um dos produtos não foi encontrado. Atualize a lista.");

        var incluidos = new List<string>();
        var retirados = new List<string>();

        foreach (var p in produtos)
        {
            var quer = alteracoes[p.Id];
            if (p.ExibirNoTotem == quer) continue;

            p.ExibirNoTotem = quer;
            // Only products whose state actually changes get a new AtualizadoEm.
            p.AtualizadoEm = DateTime.UtcNow;
            (quer ? incluidos : retirados).Add(p.Codigo);
        }

        var mudados = incluidos.Count + retirados.Count;
        if (mudados > 0)
        {
            // Lista o que entrou e o que saiu: é isso que o gerente confere depois,
            // não a quantidade. Cada grupo corta no 30 e diz quantos ficaram de fora.
            static string Lista(List<string> l) =>
                l.Count <= MaxNomeCliente ? string.Join(", ", l)
                                          : string.Join(", ", l.Take(MaxNomeCliente)) + $" e mais {l.Count - MaxNomeCliente}";

            var partes = new List<string>();
            if (incluidos.Count > 0) partes.Add($"incluídos ({incluidos.Count}): {Lista(incluidos)}");
            if (retirados.Count > 0) partes.Add($"retirados ({retirados.Count}): {Lista(retirados)}");

            Auditoria.Registrar(db, usuarioId, "Cardápio do totem alterado", string.Join(" · ", partes), "Desktop");
        }

        db.SaveChanges();
        tx.Commit();
        return mudados;
    }

    // ==================== configuração ====================

    public ConfigTotem ObterConfig()
    {
        var cfg = new ConfiguracaoServico().Todas();
        return new ConfigTotem(
            cfg.GetValueOrDefault(ChaveMensagem),
            cfg.GetValueOrDefault(ChavePedirNome) is not "nao",
            cfg.GetValueOrDefault(ChavePerguntarLocal) is not "nao");
    }

    public void SalvarConfig(ConfigTotem config, int usuarioId)
    {
        // The permission is checked before the message is validated, so a non-admin never gets a
        // validation error.
        using (var db = Banco.Criar()) ExigirAdministrador(db, usuarioId);

        var msg = Limpo(config.MensagemBoasVindas);
        if (msg != null && msg.Length > 120)
            throw new RegraNegocioException("A mensagem de boas-vindas pode ter até 120 caracteres.");

        new ConfiguracaoServico().Salvar(new Dictionary<string, string>
        {
            [ChaveMensagem]      = msg,
            [ChavePedirNome]     = config.PedirNome ? "sim" : "nao",
            [ChavePerguntarLocal] = config.PerguntarLocal ? "sim" : "nao",
        }, usuarioId);
    }

    // ==================== apoio ====================

    public static string? NormalizarNome(string? nome)
    {
        var n = Limpo(nome);
        if (n is null) return null;

        // Capitaliza cada palavra ("maria silva" vira "Maria Silva") para o nome aparecer
        // bonito na senha e na etiqueta da cozinha em qualquer grafia que o cliente use.
        n = string.Join(' ', n.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                              .Select(w => char.ToUpper(w[0], PtBr) + w[1..]));

        // The length is measured after spaces are collapsed.
        if (n.Length > MaxNomeCliente)
            throw new RegraNegocioException($"O nome pode ter até {MaxNomeCliente} caracteres.");
        // A name such as "123" is rejected.
        if (!n.Any(char.IsLetter))
            throw new RegraNegocioException("Informe um nome válido (ou deixe em branco).");
        return n;
    }

    /// <summary>Local do consumo anda junto da observação: a cozinha e o garçom só olham um campo.</summary>
    static string? MontarObservacao(bool? paraViagem, string? obs)
    {
        var local = paraViagem is null ? null : (paraViagem.Value ? "PARA VIAGEM" : "COMER AQUI");
        if (local == null) return obs;
        return obs == null ? local : local + " — " + obs;
    }

    static string? Limpo(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Control characters are removed anywhere in the string, not just at the ends, so "a\nb"
        // becomes "ab". A string made only of non-whitespace control characters ends up empty and
        // returns null.
        var t = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();   // derruba quebra de linha colada
        return t.Length == 0 ? null : t;
    }

    static void ExigirAdministrador(AppDbContext db, int usuarioId)
    {
        var usuario = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId);
        // An administrator whose account is inactive is also refused.
        if (usuario is null || !usuario.Ativo || !usuario.EhAdministrador)
            throw new RegraNegocioException("Somente administradores podem configurar o totem.");
    }
}
