/*
 * An Entity Framework Core context that maps the domain entities, adds unique indexes and table
 * names the conventions would not give, and exposes one DbSet per entity. OnModelCreating sets the
 * fixed table names and unique keys, then hands the rest of the mapping to ConfigurarFase2. The
 * SaveChanges override runs before every synchronous save (the parameterless SaveChanges delegates
 * to it) and stamps AtualizadoEm on modified entities. Produto is the exception: a change touching
 * only its stock fields keeps its stored date.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using PrireFen.Dominio;

namespace PrireFen.Dados;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Options such as the provider and connection come from the caller, usually dependency
    /// injection.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base mapping runs first so the explicit settings below apply on top of it.
        base.OnModelCreating(modelBuilder);
        // Tabelas cujo nome não sai do nome do DbSet.
        modelBuilder.Entity<LogAuditoria>().ToTable("log_auditoria");
        modelBuilder.Entity<AutorizacaoSupervisor>().ToTable("autorizacoes_supervisor");
        modelBuilder.Entity<UsoAssistente>().ToTable("uso_assistente");
        // Chaves dos ON CONFLICT dos serviços: um saldo por depósito e produto, um lote por número, uma contagem por produto.
        modelBuilder.Entity<SaldoDeposito>().HasIndex(x => new { x.DepositoId, x.ProdutoId }).IsUnique();
        modelBuilder.Entity<Lote>().HasIndex(x => new { x.ProdutoId, x.Numero }).IsUnique();
        modelBuilder.Entity<InventarioItem>().HasIndex(x => new { x.InventarioId, x.ProdutoId }).IsUnique();
        // Nomes e códigos únicos que os cadastros do financeiro conferem e cuja violação eles traduzem.
        modelBuilder.Entity<PlanoConta>().HasIndex(x => x.Codigo).IsUnique();
        modelBuilder.Entity<ContaFinanceira>().HasIndex(x => x.Nome).IsUnique();
        modelBuilder.Entity<CentroCusto>().HasIndex(x => x.Nome).IsUnique();
        // This runs last, so any setting it repeats for the entities above replaces the earlier
        // one, because later fluent calls win.
        ConfigurarFase2(modelBuilder);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Only entries of types deriving from Entidade are stamped. Added and Deleted entries are
        // left untouched here.
        foreach (var entry in ChangeTracker.Entries<Entidade>())
        {
            if (entry.State != EntityState.Modified) continue;

            // Quando só o saldo de estoque/porções do produto mudou, a data da última
            // edição do produto é mantida: ela só deve refletir alteração de cadastro.
            if (entry.Entity is Produto && SoSaldo(entry))
            {
                // Putting back the original value and clearing IsModified removes the column from
                // the UPDATE. It also keeps the in-memory entity in step with the stored date.
                var atualizadoEm = entry.Property("AtualizadoEm");
                atualizadoEm.CurrentValue = atualizadoEm.OriginalValue;
                atualizadoEm.IsModified = false;
            }
            else
                entry.Entity.AtualizadoEm = DateTime.UtcNow;
        }
        // Stamping happens before the base call so the new dates are included in the same UPDATE
        // statements.
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// This is true when every modified property is a stock field or AtualizadoEm itself. For
    /// example, EstoqueAtual going from 10 to 8 gives true, and adding a Nome change gives false.
    /// AtualizadoEm is allowed so that a date set by the caller alongside a stock change still
    /// counts as a stock-only edit. An entry with no modified property also yields true.
    /// </summary>
    private static bool SoSaldo(EntityEntry entry) =>
        entry.Properties.All(p => !p.IsModified || p.Metadata.Name is
            nameof(Produto.EstoqueAtual) or nameof(Produto.EstoqueReservado) or
            nameof(Produto.EstoqueIndisponivel) or nameof(Produto.PorcoesRestantes) or
            nameof(Produto.AtualizadoEm));

    /// <summary>
    /// These are get-only properties that call Set&lt;T&gt;(), so EF Core has no setter to fill in
    /// when the context is created.
    /// </summary>
    public DbSet<Produto> Produtos => Set<Produto>();
    public DbSet<Categoria> Categorias => Set<Categoria>();
    public DbSet<Fornecedor> Fornecedores => Set<Fornecedor>();
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<Venda> Vendas => Set<Venda>();
    public DbSet<VendaItem> VendaItens => Set<VendaItem>();
    public DbSet<Caixa> Caixas => Set<Caixa>();
    public DbSet<LancamentoCaixa> LancamentosCaixa => Set<LancamentoCaixa>();
    public DbSet<MovimentoEstoque> MovimentosEstoque => Set<MovimentoEstoque>();
    public DbSet<HistoricoPreco> HistoricoPrecos => Set<HistoricoPreco>();
    public DbSet<Recebimento> Recebimentos => Set<Recebimento>();
    public DbSet<Configuracao> Configuracoes => Set<Configuracao>();
    public DbSet<LogAuditoria> Logs => Set<LogAuditoria>();
    public DbSet<PlanoConta> PlanoContas => Set<PlanoConta>();
    public DbSet<CentroCusto> CentrosCusto => Set<CentroCusto>();
    public DbSet<ContaFinanceira> ContasFinanceiras => Set<ContaFinanceira>();
    public DbSet<Titulo> Titulos => Set<Titulo>();
    public DbSet<BaixaTitulo> BaixasTitulo => Set<BaixaTitulo>();
    public DbSet<MovimentoFinanceiro> MovimentosFinanceiros => Set<MovimentoFinanceiro>();
    public DbSet<Lote> Lotes => Set<Lote>();
    public DbSet<Inventario> Inventarios => Set<Inventario>();
    public DbSet<InventarioItem> InventarioItens => Set<InventarioItem>();
    public DbSet<Deposito> Depositos => Set<Deposito>();
    public DbSet<SaldoDeposito> SaldosDeposito => Set<SaldoDeposito>();
    public DbSet<TransferenciaEstoque> TransferenciasEstoque => Set<TransferenciaEstoque>();
    public DbSet<VendaPagamento> VendaPagamentos => Set<VendaPagamento>();
    public DbSet<Devolucao> Devolucoes => Set<Devolucao>();
    public DbSet<DevolucaoItem> DevolucaoItens => Set<DevolucaoItem>();
    public DbSet<ValeTroca> ValesTroca => Set<ValeTroca>();
    public DbSet<AutorizacaoSupervisor> Autorizacoes => Set<AutorizacaoSupervisor>();
    public DbSet<Pedido> Pedidos => Set<Pedido>();
    public DbSet<PedidoItem> PedidoItens => Set<PedidoItem>();
    public DbSet<Tanque> Tanques => Set<Tanque>();
    public DbSet<Bico> Bicos => Set<Bico>();
    public DbSet<Abastecimento> Abastecimentos => Set<Abastecimento>();
    public DbSet<MedicaoTanque> MedicoesTanque => Set<MedicaoTanque>();
    public DbSet<LmcFechamento> LmcFechamentos => Set<LmcFechamento>();
    public DbSet<Dispositivo> Dispositivos => Set<Dispositivo>();
    public DbSet<EventoDispositivo> EventosDispositivo => Set<EventoDispositivo>();
    public DbSet<UsoAssistente> UsosAssistente => Set<UsoAssistente>();
}
