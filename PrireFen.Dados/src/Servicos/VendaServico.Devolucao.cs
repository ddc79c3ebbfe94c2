using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class VendaServico
{
    /// <summary>Todo o estorno junto: estorno das linhas, reforço dos saldos dos produtos e o registro.</summary>
    public void Cancelar(int vendaId, string motivo, int usuarioId, int? autorizadoPorId = null)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new RegraNegocioException("Informe o motivo do cancelamento.");
        motivo = CaixaServico.Limitar(motivo.Trim(), 300);

        using var db = Banco.Criar();
        using var transacao = db.Database.BeginTransaction();
        var operador = db.Usuarios.Find(usuarioId);
        if (operador is null || !operador.Ativo) throw new RegraNegocioException("Usuário inválido.");
        // Administrador ou supervisor cancela direto; os demais precisam da autorização do supervisor.
        Usuario? supervisor = null;
        if (!operador.EhAdministrador && !Supervisor.Pode(operador))
            supervisor = Supervisor.Exigir(db, autorizadoPorId, "Cancelar venda exige um administrador ou a autorização do supervisor.");

        // O caixa é travado antes da venda; o caixa da venda sai de uma leitura sem trava.
        var caixaId = db.Vendas.AsNoTracking().Where(v => v.Id == vendaId).Select(v => (int?)v.CaixaId).FirstOrDefault()
            ?? throw new RegraNegocioException("Venda não encontrada.");
        var caixa = CaixaServico.Travar(db, caixaId);
        // The sale row is locked and read again, so two cancellations cannot both pass the status
        // check.
        var venda = db.Vendas.FromSqlInterpolated($@"SELECT * FROM vendas WHERE id = {vendaId} FOR UPDATE")
            .Include(v => v.Itens).Include(v => v.Pagamentos).SingleOrDefault()
            ?? throw new RegraNegocioException("Venda não encontrada.");
        if (venda.Status == StatusVenda.Cancelada) throw new RegraNegocioException("Esta venda já está cancelada.");
        // A sale with a return is never cancelled; only the return process deals with what is
        // left.
        if (db.Devolucoes.Any(d => d.VendaId == vendaId))
            throw new RegraNegocioException("Esta venda tem devolução registrada e não pode ser cancelada. Use a devolução para os itens restantes.");
        CaixaServico.ExigirAberto(caixa); // caixa fechado é leitura: não move estoque nem saldo de cliente

        // O pedido pago por esta venda volta a cobrável, a menos que outra comanda ainda aberta já use o mesmo
        // identificador: identificador não pode duplicar entre comandas abertas.
        var aviso = "";
        // Orders come from the link table as well as the sale's own order. Only those still paid
        // by this very sale reopen.
        var idsPedido = db.VendaPedidos.AsNoTracking().Where(x => x.VendaId == vendaId).Select(x => x.PedidoId).ToList();
        if (venda.PedidoId is { } pid) idsPedido.Add(pid);
        foreach (var pedido in OrdemTravas.Pedidos(db, idsPedido).Where(p => p.Status == StatusPedido.Finalizado && p.VendaId == venda.Id))
        {
            if (pedido.Identificador is not null
                && db.Pedidos.Any(p => p.Id != pedido.Id && p.Tipo == pedido.Tipo && p.Identificador == pedido.Identificador
                    && p.Status != StatusPedido.Finalizado && p.Status != StatusPedido.Cancelado))
            { aviso += $" · pedido {pedido.Id} não reaberto (identificador já em uso por outra comanda)"; continue; }

            // Table and tab orders go back to open; the other kinds return to ready for delivery.
            pedido.Status = pedido.Tipo is TipoPedido.Mesa or TipoPedido.Comanda ? StatusPedido.Aberto : StatusPedido.Pronto;
            pedido.VendaId = null; pedido.FechadoEm = null; pedido.AtualizadoEm = DateTime.UtcNow;
            aviso += $" · pedido {pedido.Id} reaberto para cobrança";
        }

        // Abastecimento de volta a pendente: a bomba ainda acusa o que bombou e a cobrança cancelada não pode sumir.
        var reopen = OrdemTravas.Frescos<Abastecimento>(db, db.Abastecimentos.FromSqlInterpolated(
            $@"SELECT * FROM abastecimentos WHERE venda_id = {vendaId} ORDER BY id FOR UPDATE"));
        foreach (var a in reopen) { a.Status = StatusAbastecimento.Pendente; a.VendaId = null; a.AtualizadoEm = DateTime.UtcNow; }
        if (reopen.Count > 0) aviso += $" · {reopen.Count} abastecimento(s) voltaram a pendentes";

        var componentes = Componentes(db, venda);
        var produtos = MotorEstoque.Travar(db, venda.Itens.Select(i => i.ProdutoId).Concat(componentes.Select(c => c.ProdutoId)));
        var baixados = Baixados(db, venda, produtos.Keys);
        var comLote = ComLote(db, venda);
        // Puts back the whole quantity with nothing returned before. Products this sale never
        // actually deducted are skipped.
        var linhas = venda.Itens.SelectMany(i => Retorno(componentes, i, 0, i.Quantidade).Select(x => (item: i, x.ProdutoId, x.Quantidade)))
            .Where(x => baixados.Contains(x.ProdutoId)).ToList();
        // One entry per product, in product order, marked with the same document as the sale.
        MotorEstoque.Aplicar(db, produtos, linhas.GroupBy(x => x.ProdutoId).OrderBy(g => g.Key)
            .Select(g => new MovimentoLote(g.Key, TipoMovimento.Entrada, g.Sum(x => x.Quantidade))
            {
                Documento = $"Venda {venda.Id}", Observacao = "Cancelamento de venda"
            }).ToList(), usuarioId, origem: "Venda", forcarNegativo: false, moverLotes: false, desfazendo: true);
        // Lots go back per item, for products that control lots or that had lots recorded at sale
        // time.
        foreach (var x in linhas.Where(x => produtos[x.ProdutoId].ControlaLote || comLote.Contains((x.item.Id, x.ProdutoId))))
            MotorEstoque.DevolverLotes(db, x.item.Id, x.ProdutoId, x.Quantidade);

        // Saldo do vale-troca de volta, sem passar do valor do vale.
        var devolvidos = venda.Pagamentos.Where(p => p.ValeTrocaId is not null)
            .GroupBy(p => p.ValeTrocaId!.Value).ToDictionary(g => g.Key, g => g.Sum(p => p.Valor));
        if (devolvidos.Count > 0)
            foreach (var vale in OrdemTravas.Vales(db, devolvidos.Keys))
            {
                // Capped at the voucher's face value. Example: value 50, balance 40, used 20 gives
                // 50, not 60.
                vale.Saldo = Math.Min(vale.Valor, vale.Saldo + devolvidos[vale.Id]);
                vale.AtualizadoEm = DateTime.UtcNow;
            }

        PrecificacaoServico.EstornarUso(db, venda, venda.Itens.ToDictionary(i => i.Id, i => i.Quantidade));
        EntregaVenda.CancelarDaVenda(db, venda);
        VasilhameVenda.Estornar(db, venda);
        Creditos.Atual.CancelarDaVenda(db, venda, usuarioId);
        DocumentoVendaServico.EstornarVenda(db, venda);
        OsVenda.EstornarVenda(db, venda);
        GanchosVenda.Pacote.Estornar(db, venda);
        // Cancelamento estorna a venda inteira: não há devolução a informar.
        GanchosVenda.Comissao.Estornar(db, venda, null!);
        Fidelidade.Atual.Estornar(db, venda, null!);
        venda.Status = StatusVenda.Cancelada;
        venda.CanceladaEm = DateTime.UtcNow;
        venda.UsuarioCancelamentoId = usuarioId;
        venda.MotivoCancelamento = motivo;
        Auditoria.Registrar(db, usuarioId, "Venda cancelada",
            $"Venda {venda.Id} · {venda.Total:N2} · motivo: {motivo}"
            + (supervisor is null ? "" : $" · liberado por {supervisor.Nome}") + aviso);
        // Published inside the transaction before the save, so the event goes with the commit.
        Eventos.Publicar(db, "caixa", new { tipo = "cancelada", id = venda.Id, caixaId = venda.CaixaId });
        db.SaveChanges();
        transacao.Commit();
    }

    /// <summary>As vendas de um período para a tela de Vendas, itens e pagamentos inclusos.</summary>
    public List<Venda> Listar(DateTime de, DateTime ate)
    {
        // The end is exclusive. At most 2000 sales, most recent first.
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        return db.Vendas.AsNoTracking().Include(v => v.Usuario).Include(v => v.Itens).Include(v => v.Pagamentos)
            .Where(v => v.CriadoEm >= ini && v.CriadoEm < fim).OrderByDescending(v => v.Id).Take(2000).AsSplitQuery().ToList();
    }

    /// <summary>Vendas de um caixa, as mais recentes primeiro.</summary>
    public List<Venda> ListarDoCaixa(int caixaId)
    {
        using var db = Banco.Criar();
        return db.Vendas.AsNoTracking().Include(v => v.Usuario).Include(v => v.Itens).Include(v => v.Pagamentos)
            .Where(v => v.CaixaId == caixaId).OrderByDescending(v => v.Id).Take(3000).AsSplitQuery().ToList();
    }

    /// <summary>Uma venda com tudo o que ela tem.</summary>
    public Venda? Obter(int id)
    { using var db = Banco.Criar(); return db.Vendas.AsNoTracking().Include(v => v.Usuario).Include(v => v.Itens).Include(v => v.Pagamentos).AsSplitQuery().FirstOrDefault(v => v.Id == id); }

    /// <summary>A venda que gravou esta chave — o identificador com que o balcão viu o retorno do "Finalizar".</summary>
    public Venda? ObterPorChave(Guid chave)
    { using var db = Banco.Criar(); return db.Vendas.AsNoTracking().Include(v => v.Itens).Include(v => v.Pagamentos).AsSplitQuery().FirstOrDefault(v => v.Chave == chave); }

    /// <summary>Tudo o que o cupom precisa: a venda, os códigos dos vales, a referência do pedido ou dos bicos e a taxa de entrega.</summary>
    public CupomVenda? ObterParaCupom(int id)
    {
        using var db = Banco.Criar();
        var venda = db.Vendas.AsNoTracking().Include(x => x.Usuario).Include(x => x.Itens).Include(x => x.Pagamentos).AsSplitQuery()
            .FirstOrDefault(x => x.Id == id);
        if (venda is null) return null;

        var idsVale = venda.Pagamentos.Where(p => p.ValeTrocaId is not null).Select(p => p.ValeTrocaId!.Value).Distinct().ToList();
        var vales = db.ValesTroca.AsNoTracking().Where(x => idsVale.Contains(x.Id)).ToDictionary(x => x.Id, x => x.Codigo);

        string? referencia = null;
        decimal taxa = 0;
        if (venda.PedidoId is { } pid && db.Pedidos.AsNoTracking().FirstOrDefault(p => p.Id == pid) is { } pedido)
        {
            referencia = PdvConsultaServico.ReferenciaPedido(pedido);
            taxa = pedido.TaxaEntrega;
        }

        var abastecidos = db.Abastecimentos.AsNoTracking().Where(a => a.VendaId == id).Select(a => a.Bico.Numero).ToList();
        if (abastecidos.Count > 0)
            referencia = (referencia is null ? "" : referencia + " · ")
                + (abastecidos.Count == 1 ? $"Abastecimento bico {abastecidos[0]}" : $"Abastecimentos bicos {string.Join(", ", abastecidos)}");

        return new CupomVenda(venda, referencia, vales, taxa);
    }
}
