using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class PainelLoja
{
    public static ResumoLoja Ler(JanelaLoja janela, int usuarioId) =>
        Ler(janela, usuarioId, DateTime.Now);

    /// <summary>
    /// O painel do dono no instante <paramref name="agora"/> (hora local). Hoje, semana (de segunda) e mês
    /// comparam com o mesmo trecho do período anterior, até a mesma hora. Formas, mais vendidos, lucro e
    /// maiores fiados são da janela escolhida; caixa, o que acaba e o fiado a receber não dependem dela.
    /// O lucro só sai para quem vê custo, e o dinheiro do caixa para quem vê o esperado.
    /// </summary>
    public static ResumoLoja Ler(JanelaLoja janela, int usuarioId, DateTime agora) =>
        LeituraLimitada.Executar(LeituraLimitada.PainelSegundos, db => Ler(db, janela, usuarioId, agora));

    static ResumoLoja Ler(AppDbContext db, JanelaLoja janela, int usuarioId, DateTime agora)
    {
        var usuario = db.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == usuarioId)
            ?? throw new RegraNegocioException("Usuário não encontrado.");
        bool pode(string chave) => Permissao.Nivel(db, usuario, chave) == NivelPermissao.LIBERAR;

        var hoje = agora.Date;
        var iniSemana = hoje.AddDays(-(((int)hoje.DayOfWeek + 6) % 7));     // segunda-feira
        var iniMes = new DateTime(hoje.Year, hoje.Month, 1);

        // Cada período contra o mesmo pedaço do anterior: ontem até esta hora, a semana passada e o
        // mês passado até o mesmo ponto (sem passar do fim do mês passado, que pode ser mais curto).
        PeriodoLoja periodo(DateTime ini, DateTime iniAntes)
        {
            var (vendido, vendas) = Vendido(db, ini, agora);
            var (antes, vendasAntes) = Vendido(db, iniAntes, Menor(iniAntes + (agora - ini), ini));
            return new PeriodoLoja(vendido, vendas, antes, vendasAntes);
        }
        var pHoje = periodo(hoje, hoje.AddDays(-1));
        var pSemana = periodo(iniSemana, iniSemana.AddDays(-7));
        var pMes = periodo(iniMes, iniMes.AddMonths(-1));

        var iniJanela = janela switch { JanelaLoja.Semana => iniSemana, JanelaLoja.Mes => iniMes, _ => hoje };
        var (iu, fu) = (Utc(iniJanela), Utc(hoje.AddDays(1)));
        var concluidas = db.Vendas.AsNoTracking()
            .Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= iu && v.CriadoEm < fu);

        // Formas: pelas partes do pagamento; a venda sem partes entra pela forma gravada nela.
        var porParte = db.VendaPagamentos.AsNoTracking().Where(p => concluidas.Any(v => v.Id == p.VendaId))
            .GroupBy(p => p.Forma)
            .Select(g => new { Forma = g.Key, Total = g.Sum(p => p.Valor), Vendas = g.Select(p => p.VendaId).Distinct().Count() })
            .ToList();
        var semParte = concluidas.Where(v => !v.Pagamentos.Any())
            .GroupBy(v => v.FormaPagamento)
            .Select(g => new { Forma = g.Key, Total = g.Sum(v => v.Total), Vendas = g.Count() })
            .ToList();
        var formas = porParte.Concat(semParte).GroupBy(x => x.Forma)
            .Select(g => (Forma: g.Key, Total: g.Sum(x => x.Total), Quantidade: g.Sum(x => x.Vendas)))
            .Where(x => x.Total != 0).OrderByDescending(x => x.Total).ToList();

        var itens = db.VendaItens.AsNoTracking().Where(i => concluidas.Any(v => v.Id == i.VendaId));
        var top = itens.GroupBy(i => i.ProdutoId)
            .Select(g => new { ProdutoId = g.Key, Total = g.Sum(i => i.Total), Nome = g.Max(i => i.Descricao) })
            .OrderByDescending(x => x.Total).ThenBy(x => x.ProdutoId).Take(5).ToList();
        var ids = top.Select(x => x.ProdutoId).ToList();
        var nomes = db.Produtos.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Nome);
        var maisVendidos = top.Select(x => new PontoGrafico(nomes.GetValueOrDefault(x.ProdutoId, x.Nome), x.Total)).ToList();

        // Lucro só das vendas com custo conhecido; as sem custo ficam fora da conta.
        LucroEstimado? lucro = null;
        if (pode(Perm.ProdutoCusto))
        {
            var l = itens.GroupBy(_ => 1).Select(g => new
            {
                ComCusto = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)i.Total) ?? 0,
                Custo = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)(i.Quantidade * i.CustoUnitario)) ?? 0,
                SemCusto = g.Where(i => i.CustoUnitario == null).Sum(i => (decimal?)i.Total) ?? 0,
            }).FirstOrDefault();
            lucro = new LucroEstimado(Math.Round((l?.ComCusto ?? 0) - (l?.Custo ?? 0), 2), l?.ComCusto ?? 0, l?.SemCusto ?? 0);
        }

        // O que acaba: a mesma regra da lista de compras, maior falta primeiro.
        var repor = ProdutoRegras.ParaRepor(db);
        var acabando = repor.OrderBy(p => p.EstoqueAtual - p.EstoqueMinimo).ThenBy(p => p.Nome).Take(5).ToList();
        var acabandoTotal = repor.Count();

        var (devendo, aReceber) = ClienteServico.ResumoDevedores(db);

        // Maiores fiados da janela: o que cada cliente levou no fiado no período.
        var fiadoParte = db.VendaPagamentos.AsNoTracking()
            .Where(p => p.Forma == FormaPagamento.Fiado && concluidas.Any(v => v.Id == p.VendaId))
            .Select(p => new { p.Venda!.ClienteId, p.Valor }).ToList();
        var fiadoSemParte = concluidas.Where(v => v.FormaPagamento == FormaPagamento.Fiado && !v.Pagamentos.Any())
            .Select(v => new { v.ClienteId, Valor = v.Total }).ToList();
        var porCliente = fiadoParte.Concat(fiadoSemParte).Where(x => x.ClienteId != null)
            .GroupBy(x => x.ClienteId!.Value).Select(g => (Id: g.Key, Total: g.Sum(x => x.Valor)))
            .Where(x => x.Total > 0).OrderByDescending(x => x.Total).Take(5).ToList();
        var idsClientes = porCliente.Select(x => x.Id).ToList();
        var nomesClientes = db.Clientes.AsNoTracking().Where(c => idsClientes.Contains(c.Id)).ToDictionary(c => c.Id, c => c.Nome);
        var maioresFiados = porCliente.Select(x => (nomesClientes.GetValueOrDefault(x.Id, $"Cliente {x.Id}"), x.Total)).ToList();

        // Caixa: qualquer caixa aberto na loja; o dinheiro esperado é a soma das gavetas abertas.
        var abertos = db.Caixas.AsNoTracking().Where(c => c.FechadoEm == null).ToList();
        decimal? dinheiro = abertos.Count > 0 && pode(Perm.CaixaVerEsperado)
            ? abertos.Sum(c => CaixaServico.DinheiroEsperado(db, c))
            : null;

        var semVendas = pHoje.Vendas == 0 && pHoje.VendasAntes == 0 && pSemana.Vendas == 0 && pSemana.VendasAntes == 0
                        && pMes.Vendas == 0 && pMes.VendasAntes == 0;

        return new ResumoLoja(pHoje, pSemana, pMes, formas, maisVendidos, lucro, acabando, acabandoTotal,
            aReceber, devendo, maioresFiados, abertos.Count > 0, dinheiro, Ultimos14Dias(db, hoje), semVendas);
    }

    static DateTime Menor(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Always treats the input as local time, even if its Kind is Utc, before converting to UTC.
    /// </summary>
    static DateTime Utc(DateTime local) =>
        DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    /// <summary>Vendas concluídas no intervalo, descontadas as devoluções feitas no mesmo
    /// intervalo.</summary>
    internal static (decimal Total, int Qtd) Vendido(AppDbContext db, DateTime ini, DateTime fim)
    {
        var (iu, fu) = (Utc(ini), Utc(fim));
        // GroupBy(_ => 1) gets the sum and count in one query. With no rows it returns null.
        var bruto = db.Vendas.AsNoTracking()
            .Where(x => x.Status == StatusVenda.Concluida && x.CriadoEm >= iu && x.CriadoEm < fu)
            .GroupBy(_ => 1).Select(g => new { Total = g.Sum(x => x.Total), Qtd = g.Count() })
            .FirstOrDefault();
        // The cast to decimal? makes an empty sum return null instead of throwing, so it becomes
        // 0.
        var devolvido = db.Devolucoes.AsNoTracking()
            .Where(d => d.CriadoEm >= iu && d.CriadoEm < fu)
            .Sum(d => (decimal?)d.Valor) ?? 0m;
        // The total can be negative when returns in the window exceed sales.
        return ((bruto?.Total ?? 0) - devolvido, bruto?.Qtd ?? 0);
    }

    internal static List<PontoGrafico> Ultimos14Dias(AppDbContext db, DateTime hoje)
    {
        // The window runs from 13 days before hoje up to the start of tomorrow, which gives 14
        // local days.
        var ini = Utc(hoje.AddDays(-13));
        var fim = Utc(hoje.AddDays(1));
        var bruto = db.Vendas.AsNoTracking()
            .Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= ini && v.CriadoEm < fim)
            .GroupBy(v => new { v.CriadoEm.Date, v.CriadoEm.Hour })
            .Select(g => new { g.Key.Date, g.Key.Hour, Total = g.Sum(v => v.Total) })
            .ToList();
        // O banco agrupa por hora em UTC; a passagem para o dia LOCAL é feita em memória,
        // senão uma venda da noite cai no dia seguinte do gráfico.
        var totais = bruto
            .GroupBy(x => DateTime.SpecifyKind(x.Date.AddHours(x.Hour), DateTimeKind.Utc).ToLocalTime().Date)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Total));
        // hoje must be at midnight, because the keys in totais are local dates and a time of day
        // would miss every lookup.
        return Enumerable.Range(0, 14)
            .Select(i => hoje.AddDays(-13 + i))
            .Select(d => new PontoGrafico(d.ToString("dd/MM"), totais.GetValueOrDefault(d))).ToList();
    }

    /// <summary>Até 100 vendas do dia feitas pelo usuário, mais recentes primeiro. Só
    /// leitura.</summary>
    public static IReadOnlyList<Venda> VendasDeHoje(int usuarioId, DateTime? agora = null)
    {
        var dia = (agora ?? DateTime.Now).Date;
        var (iu, fu) = (Utc(dia), Utc(dia.AddDays(1)));
        using var db = Banco.Criar();
        return db.Vendas.AsNoTracking()
            .Where(v => v.UsuarioId == usuarioId && v.CriadoEm >= iu && v.CriadoEm < fu)
            .OrderByDescending(v => v.Id).Take(100).ToList();
    }
}
