/*
 * Keeps one static list of every page in the desktop app and derives lookup, side-menu grouping
 * and view templates from it. Each entry is built by Atual, which has a view type and marks the
 * page Pronta, or by Nova, which has only a view model type. When the type initializes, Todas is
 * built first and then indexed by key into PorChave. Obter looks a ready page up by key, DoHub and
 * HubsVisiveis group ready pages by hub in the order of Hubs, and RegistrarTemplates turns each
 * ready page into an implicit DataTemplate in a resource dictionary.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using PrireFen.Desktop.ViewModels;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop
{
    /// <summary>
    /// Catálogo declarativo de todas as páginas do sistema: cada página aparece aqui UMA vez.
    /// Para portar uma página, declare PaginaInfo.Atual(...); o template
    /// (ViewModel -> View) é registrado sozinho e o item aparece no menu nos hubs declarados.
    /// </summary>
    public static class CatalogoPaginas
    {
        /// <summary>Ordem dos hubs no menu lateral.</summary>
        public static IReadOnlyList<string> Hubs { get; } = new[]
        {
            "Início", "Vender", "Caixa", "Mesas e pedidos", "Vendas e documentos", "Ordens de serviço", "Agenda", "Entregas", "Posto",
            "Produtos", "Estoque", "Compras", "Preços e ofertas", "Clientes", "Financeiro", "Relatórios", "Equipe", "Ajustes"
        };

        /// <summary>Grupos, em ordem de exibição.</summary>
        public static IReadOnlyList<string> Grupos { get; } = new[] { "COMERCIAL", "FINANCEIRO", "ESTOQUE", "SISTEMA" };

        /// <summary>
        /// Arguments to Atual and Nova are, in order: key, title, group, icon string, required
        /// modules, permission, access level, hub, order inside the hub, and an optional hint.
        /// Every key must be unique, because PorChave is built with ToDictionary, and a repeated
        /// key would throw during type initialization. The hub string must match an entry of Hubs
        /// exactly, or the page never reaches HubsVisiveis. Most entries pass an empty array for
        /// modules. Mod("os", "agenda") passes two module names. Hints are mostly shortcuts such as
        /// "Ctrl+1", but one entry passes plain text.
        /// </summary>
        public static IReadOnlyList<PaginaInfo> Todas { get; } = new[]
        {
            Atual<PainelViewModel, PainelView>("Painel", "Painel", "COMERCIAL", "\uE80F", new string[] { }, "alerta.ver", AcessoPagina.Gestao, "Início", 1, "Ctrl+1"),
            Atual<VendasViewModel, VendasView>("Vendas", "Nova venda", "COMERCIAL", "\uE7BF", new string[] { }, "venda.usar", AcessoPagina.Todos, "Vender", 1, "Ctrl+2"),
            Atual<CaixaViewModel, CaixaView>("Caixa", "Caixa", "COMERCIAL", "\uE8C7", new string[] { }, "venda.usar", AcessoPagina.Todos, "Caixa", 1, "Ctrl+3"),
            Atual<ClientesViewModel, ClientesView>("Clientes", "Clientes e fiado", "COMERCIAL", "\uE716", new string[] { }, "cliente.editar", AcessoPagina.Todos, "Clientes", 1),
            Atual<PedidosViewModel, PedidosView>("Pedidos", "Comandas e pedidos", "COMERCIAL", "\uE719", Mod("pedidos"), "pedido.lancar", AcessoPagina.Todos, "Mesas e pedidos", 2),
            Atual<PostoViewModel, PostoView>("Posto", "Posto", "COMERCIAL", "\uE804", Mod("posto"), "venda.usar", AcessoPagina.Todos, "Posto", 1),
            Atual<FinanceiroViewModel, FinanceiroView>("Financeiro", "Financeiro", "FINANCEIRO", "\uE825", Mod("financeiro"), "financeiro.ver", AcessoPagina.Gestao, "Financeiro", 1),
            Atual<ProdutosViewModel, ProdutosView>("Produtos", "Produtos", "ESTOQUE", "\uE719", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Produtos", 1, "Ctrl+4"),
            Atual<EstoqueViewModel, EstoqueView>("Estoque", "Movimentação", "ESTOQUE", "\uE8F1", new string[] { }, "estoque.movimentar", AcessoPagina.Gestao, "Estoque", 1, "Ctrl+5"),
            Atual<CategoriasViewModel, CategoriasView>("Categorias", "Categorias", "ESTOQUE", "\uE8FD", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Produtos", 2, "Ctrl+6"),
            Atual<FornecedoresViewModel, FornecedoresView>("Fornecedores", "Fornecedores", "ESTOQUE", "\uE806", new string[] { }, "compra.editar", AcessoPagina.Gestao, "Compras", 5),
            Atual<ControleEstoqueViewModel, ControleEstoqueView>("ControleEstoque", "Lotes e inventário", "ESTOQUE", "\uE9D5", Mod("estoque_avancado"), "estoque.inventario", AcessoPagina.Gestao, "Estoque", 3),
            Atual<AssistenteViewModel, AssistenteView>("Assistente", "Assistente de IA", "SISTEMA", "\uE99A", Mod("assistente"), "produto.ver_custo", AcessoPagina.Gestao, "Relatórios", 3),
            Atual<DispositivosViewModel, DispositivosView>("Dispositivos", "Dispositivos", "SISTEMA", "\uE772", Mod("dispositivos"), "config.editar", AcessoPagina.Administrador, "Ajustes", 4),
            Atual<AcessoMobileViewModel, AcessoMobileView>("AcessoMobile", "Acesso mobile", "SISTEMA", "\uE8EA", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Ajustes", 5),
            Atual<UsuariosViewModel, UsuariosView>("Usuarios", "Usuários", "SISTEMA", "\uE716", new string[] { }, "usuario.gerir", AcessoPagina.Administrador, "Equipe", 1),
            Atual<RelatoriosViewModel, RelatoriosView>("Relatorios", "Relatórios", "SISTEMA", "\uE9F9", new string[] { }, "relatorio.ver", AcessoPagina.Administrador, "Relatórios", 1, "Relatórios e backup"),
            Atual<ModulosViewModel, ModulosView>("Modulos", "Módulos", "SISTEMA", "\uE74C", new string[] { }, "config.editar", AcessoPagina.Administrador, "Ajustes", 2),
            Atual<ConfiguracoesViewModel, ConfiguracoesView>("Configuracoes", "Configurações", "SISTEMA", "\uE713", new string[] { }, "venda.usar", AcessoPagina.Todos, "Ajustes", 1),
            Nova<HojeViewModel>("Hoje", "O que precisa de você hoje", "COMERCIAL", "\uE7BA", new string[] { }, "alerta.ver", AcessoPagina.Gestao, "Início", 2),
            Nova<ComeceAquiViewModel>("ComeceAqui", "Comece aqui", "COMERCIAL", "\uE7BE", new string[] { }, "config.editar", AcessoPagina.Administrador, "Início", 3),
            Nova<AlertasViewModel>("Alertas", "Alertas", "COMERCIAL", "\uE814", new string[] { }, "alerta.ver", AcessoPagina.Gestao, "Início", 4),
            Nova<TesourariaViewModel>("Tesouraria", "Tesouraria", "COMERCIAL", "\uE825", Mod("tesouraria"), "caixa.conferir", AcessoPagina.Gestao, "Caixa", 2),
            Nova<CaixaConferenciaViewModel>("CaixaConferencia", "Conferência de caixa", "COMERCIAL", "\uE73E", Mod("tesouraria"), "caixa.conferir", AcessoPagina.Gestao, "Caixa", 3),
            Nova<MapaMesasViewModel>("MapaMesas", "Mapa de mesas", "COMERCIAL", "\uE81E", Mod("pedidos"), "pedido.lancar", AcessoPagina.Todos, "Mesas e pedidos", 1),
            Nova<CardapioViewModel>("Cardapio", "Cardápio e complementos", "COMERCIAL", "\uE8FD", Mod("pedidos"), "produto.editar", AcessoPagina.Gestao, "Mesas e pedidos", 3),
            Nova<ReservasMesaViewModel>("ReservasMesa", "Reservas e fila", "COMERCIAL", "\uE787", Mod("pedidos.reservas"), "pedido.lancar", AcessoPagina.Todos, "Mesas e pedidos", 4),
            Nova<EstacoesViewModel>("Estacoes", "Estações e impressão", "COMERCIAL", "\uE749", Mod("pedidos"), "config.editar", AcessoPagina.Administrador, "Mesas e pedidos", 5),
            Nova<QrMesaViewModel>("QrMesa", "Pedido pelo QR da mesa", "COMERCIAL", "\uED14", Mod("pedidos.qr"), "pedido.aprovar_qr", AcessoPagina.Todos, "Mesas e pedidos", 6),
            Nova<VendasFeitasViewModel>("VendasFeitas", "Vendas", "COMERCIAL", "\uE7BF", new string[] { }, "venda.usar", AcessoPagina.Todos, "Vendas e documentos", 1),
            Nova<OrcamentosViewModel>("Orcamentos", "Orçamentos", "COMERCIAL", "\uE8A5", Mod("orcamentos"), "orcamento.editar", AcessoPagina.Todos, "Vendas e documentos", 2),
            Nova<CondicionaisViewModel>("Condicionais", "Condicionais", "COMERCIAL", "\uE7B8", Mod("orcamentos"), "orcamento.editar", AcessoPagina.Todos, "Vendas e documentos", 3),
            Nova<EncomendasViewModel>("Encomendas", "Encomendas", "COMERCIAL", "\uE8F1", Mod("orcamentos"), "orcamento.editar", AcessoPagina.Todos, "Vendas e documentos", 4),
            Nova<DevolucoesViewModel>("Devolucoes", "Devoluções", "COMERCIAL", "\uE7A7", new string[] { }, "venda.devolver", AcessoPagina.Todos, "Vendas e documentos", 5),
            Nova<OrdensServicoViewModel>("OrdensServico", "Ordens de serviço", "COMERCIAL", "\uE90F", Mod("os"), "os.editar", AcessoPagina.Todos, "Ordens de serviço", 1),
            Nova<ObjetosClienteViewModel>("ObjetosCliente", "Objetos do cliente", "COMERCIAL", "\uE804", Mod("os", "agenda"), "os.editar", AcessoPagina.Todos, "Ordens de serviço", 2),
            Nova<LembretesViewModel>("Lembretes", "Lembretes", "COMERCIAL", "\uE787", Mod("os", "agenda"), "os.editar", AcessoPagina.Todos, "Ordens de serviço", 3),
            Nova<AgendaViewModel>("Agenda", "Agenda", "COMERCIAL", "\uE787", Mod("agenda"), "agenda.editar", AcessoPagina.Todos, "Agenda", 1),
            Nova<PacotesViewModel>("Pacotes", "Pacotes", "COMERCIAL", "\uE7B8", Mod("agenda"), "agenda.editar", AcessoPagina.Todos, "Agenda", 2),
            Nova<EntregasViewModel>("Entregas", "A entregar", "COMERCIAL", "\uE7EC", Mod("entregas"), "entrega.usar", AcessoPagina.Todos, "Entregas", 1),
            Nova<ViagensViewModel>("Viagens", "Viagens", "COMERCIAL", "\uE806", Mod("entregas"), "entrega.usar", AcessoPagina.Todos, "Entregas", 2),
            Nova<AreasEntregaViewModel>("AreasEntrega", "Áreas de entrega", "COMERCIAL", "\uE707", Mod("entregas"), "config.editar", AcessoPagina.Administrador, "Entregas", 3),
            Nova<PostoTurnosViewModel>("PostoTurnos", "Turnos da pista", "COMERCIAL", "\uE823", Mod("posto"), "caixa.conferir", AcessoPagina.Gestao, "Posto", 2),
            Nova<GradeViewModel>("Grade", "Grade", "ESTOQUE", "\uE80A", Mod("grade"), "produto.editar", AcessoPagina.Gestao, "Produtos", 3),
            Nova<MarcasViewModel>("Marcas", "Marcas e coleções", "ESTOQUE", "\uE8EC", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Produtos", 4),
            Nova<EtiquetasViewModel>("Etiquetas", "Etiquetas", "ESTOQUE", "\uE8EC", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Produtos", 5),
            Nova<BalancaViewModel>("Balanca", "Balança", "ESTOQUE", "\uE9D9", new string[] { }, "produto.editar", AcessoPagina.Gestao, "Produtos", 6),
            Nova<ChegouMercadoriaViewModel>("ChegouMercadoria", "Chegou mercadoria", "ESTOQUE", "\uE7B8", new string[] { }, "estoque.movimentar", AcessoPagina.Gestao, "Estoque", 2),
            Nova<ValidadeViewModel>("Validade", "Validade", "ESTOQUE", "\uE823", Mod("estoque_avancado"), "estoque.inventario", AcessoPagina.Gestao, "Estoque", 4),
            Nova<ProducaoViewModel>("Producao", "Produção", "ESTOQUE", "\uE9F5", Mod("producao"), "estoque.movimentar", AcessoPagina.Gestao, "Estoque", 5),
            Nova<DepositosViewModel>("Depositos", "Depósitos", "ESTOQUE", "\uE8F1", Mod("estoque_avancado"), "estoque.movimentar", AcessoPagina.Gestao, "Estoque", 6),
            Nova<TarefasLojaViewModel>("TarefasLoja", "Tarefas", "ESTOQUE", "\uE762", Mod("estoque_avancado"), "estoque.movimentar", AcessoPagina.Gestao, "Estoque", 7),
            Nova<ComprasViewModel>("Compras", "Pedidos de compra", "ESTOQUE", "\uE719", Mod("compras"), "compra.editar", AcessoPagina.Gestao, "Compras", 1),
            Nova<ComprasNotasViewModel>("ComprasNotas", "Notas de entrada", "ESTOQUE", "\uE8A5", Mod("compras"), "compra.receber", AcessoPagina.Gestao, "Compras", 2),
            Nova<ComprasConferenciaViewModel>("ComprasConferencia", "Conferência de recebimento", "ESTOQUE", "\uE73E", Mod("compras"), "compra.receber", AcessoPagina.Gestao, "Compras", 3),
            Nova<ComprasSugestaoViewModel>("ComprasSugestao", "Sugestão de compra", "ESTOQUE", "\uE9D9", Mod("compras"), "compra.editar", AcessoPagina.Gestao, "Compras", 4),
            Nova<AgendaRecebimentoViewModel>("AgendaRecebimento", "Agenda de recebimento", "ESTOQUE", "\uE787", Mod("compras"), "compra.receber", AcessoPagina.Gestao, "Compras", 6),
            Nova<PromocoesViewModel>("Promocoes", "Ofertas", "ESTOQUE", "\uE8EC", new string[] { }, "promocao.editar", AcessoPagina.Gestao, "Preços e ofertas", 1),
            Nova<TabelasPrecoViewModel>("TabelasPreco", "Tabelas de preço", "ESTOQUE", "\uE8FD", new string[] { }, "preco.alterar", AcessoPagina.Gestao, "Preços e ofertas", 2),
            Nova<PrecosRevisarViewModel>("PrecosRevisar", "Preços a revisar", "ESTOQUE", "\uE7BA", new string[] { }, "preco.alterar", AcessoPagina.Gestao, "Preços e ofertas", 3),
            Nova<PrecosAgendadosViewModel>("PrecosAgendados", "Preços agendados", "ESTOQUE", "\uE787", new string[] { }, "preco.alterar", AcessoPagina.Gestao, "Preços e ofertas", 4),
            Nova<EtiquetasPendentesViewModel>("EtiquetasPendentes", "Etiquetas pendentes", "ESTOQUE", "\uE8EC", Mod("etiquetas"), "produto.editar", AcessoPagina.Gestao, "Preços e ofertas", 5),
            Nova<CrediarioViewModel>("Crediario", "Crediário", "COMERCIAL", "\uE825", Mod("crediario"), "credito.receber", AcessoPagina.Todos, "Clientes", 2),
            Nova<CobrancaViewModel>("Cobranca", "Cobrança", "COMERCIAL", "\uE717", Mod("crediario"), "credito.renegociar", AcessoPagina.Gestao, "Clientes", 3),
            Nova<FidelidadeViewModel>("Clube", "Clube", "COMERCIAL", "\uE734", Mod("clube"), "promocao.editar", AcessoPagina.Gestao, "Clientes", 4),
            Nova<RelacionamentoViewModel>("Relacionamento", "Relacionamento", "COMERCIAL", "\uE8BD", new string[] { }, "cliente.editar", AcessoPagina.Todos, "Clientes", 5),
            Nova<FinanceiroCartoesViewModel>("FinanceiroCartoes", "Cartões a receber", "FINANCEIRO", "\uE8C7", Mod("cartao.recebiveis"), "financeiro.ver", AcessoPagina.Gestao, "Financeiro", 2),
            Nova<FinanceiroRecorrentesViewModel>("FinanceiroRecorrentes", "Contas recorrentes", "FINANCEIRO", "\uE895", Mod("financeiro"), "financeiro.editar", AcessoPagina.Gestao, "Financeiro", 3),
            Nova<RelatoriosTodosViewModel>("RelatoriosTodos", "Todos os relatórios", "SISTEMA", "\uE9F9", new string[] { }, "relatorio.ver", AcessoPagina.Administrador, "Relatórios", 2),
            Nova<EquipeViewModel>("Equipe", "Equipe", "SISTEMA", "\uE716", new string[] { }, "usuario.gerir", AcessoPagina.Administrador, "Equipe", 2),
            Nova<ComissoesViewModel>("Comissoes", "Comissões", "SISTEMA", "\uE8EF", Mod("equipe"), "comissao.ver_todos", AcessoPagina.Gestao, "Equipe", 3),
            Nova<MetasViewModel>("Metas", "Metas", "SISTEMA", "\uE9D9", Mod("equipe"), "comissao.ver_todos", AcessoPagina.Gestao, "Equipe", 4),
            Nova<OpcoesViewModel>("Opcoes", "Opções", "SISTEMA", "\uE713", new string[] { }, "config.editar", AcessoPagina.Administrador, "Ajustes", 3),
            Nova<ImportacaoViewModel>("Importacao", "Importação", "SISTEMA", "\uE8B5", new string[] { }, "config.editar", AcessoPagina.Administrador, "Ajustes", 6),
            Nova<TerminaisViewModel>("Terminais", "Computadores", "SISTEMA", "\uE7F8", new string[] { }, "config.editar", AcessoPagina.Administrador, "Ajustes", 7),
            Nova<BackupViewModel>("Backup", "Backup", "SISTEMA", "\uE8DA", new string[] { }, "backup.gerir", AcessoPagina.Administrador, "Ajustes", 8),
            Nova<AtualizacaoViewModel>("Atualizacao", "Atualização", "SISTEMA", "\uE895", new string[] { }, "config.editar", AcessoPagina.Administrador, "Ajustes", 9),
        };

        /// <summary>
        /// This field must stay below Todas. Static field initializers run in source order, so
        /// moving it above would make ToDictionary read a null Todas. The dictionary also holds
        /// pages that are not ready. Obter filters those at lookup time instead of when the
        /// dictionary is built.
        /// </summary>
        private static readonly Dictionary<string, PaginaInfo> PorChave = Todas.ToDictionary(p => p.Chave);

        /// <summary>Página pronta com a chave de navegação informada, ou null.</summary>
        public static PaginaInfo Obter(string chave)
            => chave != null && PorChave.TryGetValue(chave, out var p) && p.Pronta ? p : null;

        /// <summary>
        /// Uses an ordinal, case-sensitive string comparison on Hub, keeps only ready pages, and
        /// sorts by Ordem. OrderBy is stable, so pages with equal Ordem keep their declaration
        /// order. For example, among the Atual entries, "Ajustes" yields Configuracoes (1), Modulos
        /// (2), Dispositivos (4) and AcessoMobile (5), and a Nova page such as Opcoes (3) is left
        /// out. It rescans all of Todas on each call.
        /// </summary>
        public static IReadOnlyList<PaginaInfo> DoHub(string hub)
            => Todas.Where(p => p.Pronta && p.Hub == hub).OrderBy(p => p.Ordem).ToList();

        /// <summary>
        /// Walks Hubs in its declared order, keeps only pages whose Visivel is true, and drops hubs
        /// left with no items. The menu therefore never shows an empty hub. The cast to
        /// IReadOnlyList is needed because the elements of a value tuple are not covariant. Without
        /// it, the element type would be (string, List&lt;PaginaInfo&gt;), which does not convert
        /// to the declared return type. Each call runs DoHub once per hub, so the result reflects
        /// Visivel at the time of the call.
        /// </summary>
        public static IReadOnlyList<(string Hub, IReadOnlyList<PaginaInfo> Itens)> HubsVisiveis()
            => Hubs.Select(h => (Hub: h, Itens: (IReadOnlyList<PaginaInfo>)DoHub(h).Where(p => p.Visivel).ToList()))
                   .Where(x => x.Itens.Count > 0).ToList();

        /// <summary>
        /// Gera e registra o DataTemplate (ViewModel -> View, rolável) de cada página pronta.
        /// </summary>
        public static void RegistrarTemplates(ResourceDictionary recursos)
        {
            // Pages built by Nova carry no view type, so only pages marked Pronta get a template.
            // Atual is the only place that sets Pronta to true.
            foreach (var pagina in Todas.Where(p => p.Pronta))
            {
                // A DataTemplateKey built from the view model type is the key WPF uses for
                // implicit templates. Any ContentControl whose content is that view model type
                // then picks up this template without an x:Key reference.
                var chave = new DataTemplateKey(pagina.ViewModel);
                // If a template for this view model type is already in the dictionary, it wins and
                // is left alone. The same applies to one declared in XAML or added by an earlier
                // call. This makes repeated calls harmless. It also means that if two ready pages
                // shared a view model type, only the first would be registered.
                if (recursos.Contains(chave)) continue;
                // Every page is wrapped in RolagemPagina, so the page view becomes the single
                // child of that element in the generated visual tree.
                var rolagem = new FrameworkElementFactory(typeof(RolagemPagina));
                // For pages built by Atual, pagina.View is the typeof(TView) passed there, so the
                // factory creates that UserControl each time the template is applied.
                rolagem.AppendChild(new FrameworkElementFactory(pagina.View));
                // The DataType set through the constructor matches the key above. The key decides
                // the lookup, and DataType records which type the template is meant for.
                var tpl = new DataTemplate(pagina.ViewModel)
                {
                    VisualTree = rolagem,
                };
                // Sealing makes the template read-only before it is shared through the resource
                // dictionary. Any later attempt to change its VisualTree or other properties
                // throws an InvalidOperationException.
                tpl.Seal();
                // Add would throw on an existing key, which is why the Contains check above runs
                // first.
                recursos.Add(chave, tpl);
            }
        }

        // ---------------- declaração de páginas ----------------

        private static string[] Mod(params string[] modulos) => modulos;

        /// <summary>Página ainda sem View: fica fora do menu e da navegação.</summary>
        private static PaginaInfo Nova<TVm>(
            string chave, string titulo, string grupo, string icone, string[] modulos,
            string permissao, AcessoPagina acesso, string hub, int ordem,
            string dica = null)
            where TVm : PaginaViewModel, IPaginaCatalogo, new()
            => new PaginaInfo(chave, titulo, grupo, icone, modulos, permissao, () => new TVm(), null)
            {
                // Nova passes null as the view type and does not set Pronta, so Pronta keeps the
                // default of PaginaInfo. The factory lambda creates a new TVm on every call
                // instead of sharing one instance. Only Nova requires TVm to implement
                // IPaginaCatalogo.
                Hub = hub, Ordem = ordem, Acesso = acesso, ViewModel = typeof(TVm), Dica = dica,
            };

        /// <summary>
        /// Atual constrains the view to UserControl and hands typeof(TView) to PaginaInfo. That
        /// type later becomes the child of RolagemPagina in RegistrarTemplates.
        /// </summary>
        private static PaginaInfo Atual<TVm, TView>(
            string chave, string titulo, string grupo, string icone, string[] modulos,
            string permissao, AcessoPagina acesso, string hub, int ordem,
            string dica = null)
            where TVm : PaginaViewModel, new()
            where TView : UserControl
            => new PaginaInfo(chave, titulo, grupo, icone, modulos, permissao, () => new TVm(), typeof(TView))
            {
                // Setting Pronta here is what lets a page through Obter, DoHub, HubsVisiveis and
                // RegistrarTemplates. Each of these filters on Pronta before doing anything else.
                Hub = hub, Pronta = true, Ordem = ordem, Acesso = acesso, ViewModel = typeof(TVm), Dica = dica,
            };
    }
}
