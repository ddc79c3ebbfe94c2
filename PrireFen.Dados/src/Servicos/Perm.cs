/*
 * Declares every permission key as a string constant, and these are the values compared by
 * Permissao and PermissaoLegado. Todas collects them by reflection over the class's literal
 * fields, so a new const joins it with no other edit. The legacy fallback denies any key missing
 * from Todas, and releases keys outside its special sets, such as venda.suspender, to every
 * profile.
 */
namespace PrireFen.Dados.Servicos;

/// <summary>
/// As CHAVES DE PERMISSÃO do sistema — a fonte ÚNICA: a tela de perfis de acesso,
/// os controllers e o domínio leem DAQUI. Chave nova = uma linha aqui.
/// </summary>
public static class Perm
{
    // Vendas / PDV
    public const string VendaUsar = "venda.usar";
    /// <summary>
    /// Both discount keys are in Permissao.ComLimite, so only a supervisor may authorize them.
    /// </summary>
    public const string VendaDescontoItem = "venda.desconto_item";
    public const string VendaDesconto = "venda.desconto";
    /// <summary>
    /// In the legacy fallback, this key and the sale cancel, return, no-balance and credit-exceeded
    /// keys are supervised. Users who can authorize get LIBERAR on them, and all others get
    /// AUTORIZAR.
    /// </summary>
    public const string VendaPreco = "venda.alterar_preco";
    /// <summary>
    /// The legacy level is AUTORIZAR only when the user cannot authorize and the PDV rules require
    /// a supervisor for item cancellation; otherwise it is LIBERAR.
    /// </summary>
    public const string VendaCancelarItem = "venda.cancelar_item";
    public const string VendaCancelar = "venda.cancelar";
    public const string VendaDevolver = "venda.devolver";
    public const string VendaSemSaldo = "venda.sem_saldo";
    public const string VendaCredito = "venda.credito_excedido";
    public const string VendaSuspender = "venda.suspender";

    // Caixa
    public const string CaixaSangria = "caixa.sangria";
    public const string CaixaVerEsperado = "caixa.ver_esperado";
    /// <summary>
    /// This key is in the legacy Gestao set, so the Caixa profile is denied it while other
    /// non-admin profiles are released.
    /// </summary>
    public const string CaixaConferir = "caixa.conferir";
    public const string CaixaGaveta = "caixa.gaveta";

    // Crediário
    public const string CreditoReceber = "credito.receber";
    public const string CreditoRenegociar = "credito.renegociar";

    // Cadastros
    public const string ProdutoEditar = "produto.editar";
    public const string ProdutoCusto = "produto.ver_custo";
    public const string PrecoAlterar = "preco.alterar";
    public const string PromocaoEditar = "promocao.editar";
    public const string EstoqueMovimentar = "estoque.movimentar";
    public const string EstoqueInventario = "estoque.inventario";
    public const string CompraEditar = "compra.editar";
    public const string CompraAprovar = "compra.aprovar";
    public const string CompraReceber = "compra.receber";
    public const string ClienteEditar = "cliente.editar";
    public const string FinanceiroVer = "financeiro.ver";
    public const string FinanceiroEditar = "financeiro.editar";

    // Pedidos (QR / garçom)
    public const string PedidoLancar = "pedido.lancar";
    public const string PedidoTodos = "pedido.ver_todos";
    public const string PedidoTransferir = "pedido.transferir";
    public const string PedidoCancelarEnviado = "pedido.cancelar_enviado";
    public const string PedidoTaxa = "pedido.remover_taxa";
    public const string PedidoReceber = "pedido.receber";
    public const string PedidoEstornar = "pedido.estornar_pagamento";
    public const string PedidoReabrir = "pedido.reabrir_conta";
    public const string PedidoQr = "pedido.aprovar_qr";
    public const string CozinhaUsar = "cozinha.usar";
    public const string EntregaUsar = "entrega.usar";

    // Operação / gestão
    public const string OrcamentoEditar = "orcamento.editar";
    public const string OsEditar = "os.editar";
    public const string AgendaEditar = "agenda.editar";
    public const string ComissaoTodos = "comissao.ver_todos";
    /// <summary>
    /// Legacy profiles other than Administrador are always denied this key, usuario.gerir,
    /// config.editar and backup.gerir.
    /// </summary>
    public const string RelatorioVer = "relatorio.ver";
    public const string AlertaVer = "alerta.ver";
    /// <summary>
    /// Under legacy profiles, only users flagged as able to authorize get this key.
    /// </summary>
    public const string LiberacaoAprovar = "liberacao.aprovar";
    public const string UsuarioGerir = "usuario.gerir";
    public const string ConfigEditar = "config.editar";
    public const string BackupGerir = "backup.gerir";
    public const string DispositivoAcionar = "dispositivo.acionar";

    // Posto de combustível — aferição e cancelamento de abastecimento.
    public const string PostoAfericao = "posto.afericao";
    public const string PostoCancelar = "posto.cancelar_abastecimento";

    /// <summary>Todas as chaves declaradas acima.</summary>
    public static IReadOnlyList<string> Todas { get; } = typeof(Perm).GetFields()
        .Where(f => f.IsLiteral)
        .Select(f => (string)f.GetRawConstantValue()!)
        .ToList();
}
