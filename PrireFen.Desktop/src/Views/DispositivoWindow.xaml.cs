/*
 * Backs a modal WPF dialog that creates or edits one external device record and its driver
 * parameters. The user can fill it from a ready-made template and send a real test command before
 * saving. The constructor loads the record through DispositivoServico, decodes its Parametros JSON
 * and mirrors both onto the controls with Preencher. Montar does the reverse: it validates the
 * fields, builds a Dispositivo and serializes its parameters back to JSON. The _carregando flag
 * silences selection handlers while code fills the controls; afterwards AtualizarSecoes shows only
 * the sections that fit the chosen type and connection. Automation rules are edited in an
 * observable list, and Salvar_Click closes the dialog with a true result only after the save
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Perifericos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Cadastro de dispositivos externos (periféricos).
///
/// O cliente do supermercado escolhe um MODELO pronto (balança, gaveta pela
/// impressora, cancela por relé...), confere os campos já preenchidos e toca
/// em "Testar agora": o sistema manda o comando de verdade para o equipamento
/// e mostra o resultado ali mesmo — sem nenhum programador. Para equipamentos
/// diferentes dos modelos, é só escolher o formato do comando e os campos
/// correspondentes aparecem na tela.
/// </summary>
public partial class DispositivoWindow : Window
{
    /// <summary>Velocidades seriais oferecidas (balanças e relés de porta serial).</summary>
    static readonly int[] Bauds = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    /// <summary>
    /// Zero marks a new record; any other value is the id loaded in the constructor and written
    /// back by Montar, so saving updates that same record.
    /// </summary>
    readonly int _id;
    /// <summary>
    /// Protected HTTP password read from the stored parameters; Montar reuses it whenever the
    /// password box is left empty, so editing other fields does not wipe an existing password.
    /// </summary>
    readonly string? _senhaAtual;
    /// <summary>
    /// Devices that rules may trigger, loaded once in the constructor; new rule rows share this
    /// list, and when it is empty no rule can be added.
    /// </summary>
    readonly List<Dispositivo> _alvos;
    /// <summary>
    /// Rule rows bound to ListaRegras; every add, remove or clear reruns AtualizarRegras through
    /// CollectionChanged.
    /// </summary>
    readonly ObservableCollection<RegraEdicao> _regras = [];
    /// <summary>
    /// True while code is filling controls; selection handlers and AtualizarSecoes return early so
    /// half-filled state does not reset fields or apply a template.
    /// </summary>
    bool _carregando;
    /// <summary>
    /// Set for the duration of an async test so neither a second test nor a save can start until
    /// the device answers.
    /// </summary>
    bool _testando;
    /// <summary>Conexão escolhida na ÚLTIMA exibição das seções: se mudar, o endereço
    /// antigo (ex.: URL do relé IP após escolher impressora) sai de cena.</summary>
    ConexaoDispositivo? _conexaoAnterior;

    /// <summary>Abre o cadastro; <c>true</c> quando algo foi salvo.</summary>
    public static bool Abrir(int? id)
    {
        // A null id becomes 0, the new-record marker; owning the main window makes the dialog
        // modal to it.
        var w = new DispositivoWindow(id ?? 0) { Owner = Application.Current.MainWindow };
        // ShowDialog yields true only when Salvar_Click sets DialogResult; closing the window any
        // other way gives false.
        return w.ShowDialog() == true;
    }

    /// <summary>
    /// Pairs a stored value with its display name so combos show text while the code reads Valor
    /// back.
    /// </summary>
    public record Opcao<T>(T Valor, string Nome);
    /// <summary>
    /// Template entry whose factories build fresh objects on each use, so applying a template twice
    /// never shares instances; the placeholder entry has both factories null and applies nothing.
    /// </summary>
    public record ModeloDispositivo(string Nome, string Descricao, Func<Dispositivo>? Dispositivo, Func<ParametrosDispositivo>? Parametros);

    /// <summary>Regra em edição (uma linha na lista "ao detectar... aciona").</summary>
    public class RegraEdicao
    {
        /// <summary>
        /// Text that the incoming event must contain; Montar trims it before storing.
        /// </summary>
        public string? Contem { get; set; }
        /// <summary>
        /// Target device id; 0 means no target chosen yet, which Montar refuses to save.
        /// </summary>
        public int DispositivoId { get; set; }
        /// <summary>
        /// Becomes CondicaoRegra.ComandaPaga when true and no condition at all when false.
        /// </summary>
        public bool SoComandaPaga { get; set; }
        /// <summary>Equipamentos disponíveis para escolha (atualizada ao adicionar a linha).</summary>
        public IReadOnlyList<Dispositivo> Alvos { get; init; } = [];
    }

    /// <summary>
    /// Private: the dialog is opened only through Abrir.
    /// </summary>
    DispositivoWindow(int id)
    {
        // InitializeComponent must run first because every later line touches named XAML controls.
        // The height clamp below keeps MaxHeight between 480 and 900: a 1040-pixel work area gives
        // min(900, 1000) = 900, a 500-pixel one gives max(480, 460) = 480.
        InitializeComponent();
        // Nunca sai da tela: o rodapé com Salvar/Fechar é o que importa, e o conteúdo rola.
        MaxHeight = Math.Min(900, Math.Max(480, SystemParameters.WorkArea.Height - 40));
        // Rechecks the position on every size change, such as sections collapsing or expanding, so
        // the footer stays inside the work area.
        SizeChanged += (_, _) => ManterNaTela();
        // Read later by Modelo_SelectionChanged, which asks before overwriting an existing record,
        // and by Montar as the saved Id.
        _id = id;

        // Ctrl+S and F9 call the same handlers as the buttons, so the guards inside those handlers
        // (an active test, a hidden test button) apply to the shortcuts too.
        InputBindings.Add(new KeyBinding(new RelayAcao(() => Salvar_Click(this, new RoutedEventArgs())), Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayAcao(() => Testar_Click(this, new RoutedEventArgs())), Key.F9, ModifierKeys.None));

        // Until Preencher finishes, the selection events raised by the ItemsSource and
        // SelectedItem assignments below are ignored.
        _carregando = true;
        // One option per enum member; Preencher casts ItemsSource back to this List type, so it
        // must stay a List.
        Tipo.ItemsSource = Enum.GetValues<TipoDispositivo>().Select(t => new Opcao<TipoDispositivo>(t, TiposDispositivo.Nome(t))).ToList();
        Baud.ItemsSource = Bauds;
        Modelo.ItemsSource = Modelos();
        // Index 0 is the placeholder template; with _carregando set, its selection only shows the
        // description.
        Modelo.SelectedIndex = 0;
        ListaRegras.ItemsSource = _regras;
        // Collection changes only refresh the empty-list and no-target hints; they do not rebuild
        // the sections.
        _regras.CollectionChanged += (_, _) => AtualizarRegras();

        var r = new DispositivoServico();
        // Alvos possíveis de uma regra: relés, catracas, cancelas (exceto este próprio dispositivo).
        _alvos = r.Listar(false).Where(d => d.Id != id && TiposDispositivo.PodeSerAlvo(d.Tipo)).ToList();
        Dispositivo d;
        // A new record starts as an active barrier over HTTP, so the HTTP section is the one shown
        // on first display.
        if (id == 0)
        {
            Title = "Novo dispositivo";
            d = new Dispositivo { Tipo = TipoDispositivo.Cancela, Conexao = ConexaoDispositivo.TcpHttp, Ativo = true };
        }
        else
        {
            // A missing record throws here, before the dialog is shown, and the exception leaves
            // Abrir to its caller.
            d = r.Obter(id) ?? throw new RegraNegocioException("Dispositivo não encontrado (pode ter sido excluído).");
            // The chained assignment sets both the window title and the header text.
            Title = TituloJanela.Text = "Editar dispositivo";
        }
        // ParametrosDispositivo.Ler turns the stored JSON into typed values; its ...Efetivo
        // members supply the defaults that Preencher shows for absent fields.
        var p = ParametrosDispositivo.Ler(d.Parametros);
        _senhaAtual = p.SenhaProtegida;             // a senha NUNCA é exibida: continua se em branco
        Preencher(d, p);
        // The flag is cleared only after every control is filled, and the sections are then
        // computed once from the final type and connection.
        _carregando = false;
        AtualizarSecoes();

        // Ao abrir: reposiciona dentro da área útil e foca o primeiro campo.
        Loaded += (_, _) =>
        {
            // Runs on Loaded because before that the window is not loaded and its position and
            // size are not final; ManterNaTela returns at once in that state.
            ManterNaTela();
            Nome.Focus();
            Nome.SelectAll();
        };
    }

    /// <summary>Mantém a janela inteira dentro da área útil do monitor (nunca some atrás da barra de tarefas).</summary>
    void ManterNaTela()
    {
        // Before layout Top or Left can be NaN, so the window is left where it is.
        if (!IsLoaded || double.IsNaN(Top) || double.IsNaN(Left)) return;
        // WorkArea is the primary monitor's usable area; the next check skips windows whose
        // horizontal center lies outside it, such as a window on another monitor.
        var area = SystemParameters.WorkArea;
        if (Left + ActualWidth / 2 < area.Left || Left + ActualWidth / 2 > area.Right) return; // múltiplos monitores
        // Bottom is corrected before top, so a window taller than the area ends up aligned to the
        // top edge. Example: area 0–1040, window 900 tall at Top 300 → 1200 > 1040, Top becomes
        // 140.
        if (Top + ActualHeight > area.Bottom) Top = area.Bottom - ActualHeight;
        if (Top < area.Top) Top = area.Top;
    }

    // ---------------------------------------------------------------- modelos prontos

    static List<ModeloDispositivo> Modelos() =>
    [
        new("— escolha um modelo —", "Escolha um modelo para preencher a configuração típica (gaveta pela impressora térmica, cancela por relé IP, balança Toledo...).",
            null, null),

        new("Gaveta via impressora térmica (ESC/POS)",
            "A gaveta fica ligada no conector RJ-11 da impressora térmica. O sistema manda o comando ESC/POS de abertura (1B 70 00 19 FA) direto para a fila da impressora.",
            () => new Dispositivo { Nome = "Gaveta do caixa", Tipo = TipoDispositivo.Gaveta, Conexao = ConexaoDispositivo.Impressora, Terminal = Sessao.Terminal },
            () => new ParametrosDispositivo { Comando = "1B 70 00 19 FA", Formato = FormatoCarga.Bytes }),

        new("Gaveta via impressora térmica de rede (TCP 9100)",
            "Impressora térmica ligada na rede (porta RAW 9100) com a gaveta no conector DK. O comando ESC/POS vai direto para o IP da impressora. Informe o computador do caixa dessa gaveta: só ele a abre ao finalizar uma venda.",
            () => new Dispositivo { Nome = "Gaveta do caixa", Tipo = TipoDispositivo.Gaveta, Conexao = ConexaoDispositivo.Tcp, Endereco = "192.168.0.100:9100", Terminal = Sessao.Terminal },
            () => new ParametrosDispositivo { Comando = "1B 70 00 19 FA", Formato = FormatoCarga.Bytes, TimeoutMs = 3000 }),

        new("Cancela via relé IP (HTTP)",
            "Placa de relé com API HTTP ligada ao botão/contato seco da cancela. Exemplo no padrão Shelly (liga 1 s e desliga sozinha); troque pela URL do manual da sua placa.",
            () => new Dispositivo { Nome = "Cancela de saída", Tipo = TipoDispositivo.Cancela, Conexao = ConexaoDispositivo.TcpHttp, Endereco = "http://192.168.0.50/relay/0?turn=on&timer=1" },
            () => new ParametrosDispositivo { Metodo = "GET", TimeoutMs = 3000 }),

        new("Relé de rede por TCP (comando em texto)",
            "Módulos de relé Ethernet que aceitam comandos simples por TCP (ex.: porta 6722, \"11\" liga e \"21\" desliga o relé 1). Confira os comandos no manual.",
            () => new Dispositivo { Nome = "Relé 1", Tipo = TipoDispositivo.Rele, Conexao = ConexaoDispositivo.Tcp, Endereco = "192.168.0.60:6722" },
            () => new ParametrosDispositivo { Comando = "11", Formato = FormatoCarga.Texto, Pulso = true, PulsoMs = 1000, Comando2 = "21", TimeoutMs = 3000 }),

        new("Relé USB/serial (módulo LCUS)",
            "Módulo de relé USB que aparece como porta COM. Protocolo LCUS: A0 01 01 A2 liga, A0 01 00 A1 desliga o relé 1.",
            () => new Dispositivo { Nome = "Relé USB", Tipo = TipoDispositivo.Rele, Conexao = ConexaoDispositivo.Serial, Endereco = "COM3", Terminal = Sessao.Terminal },
            () => new ParametrosDispositivo { Comando = "A0 01 01 A2", Formato = FormatoCarga.Bytes, Pulso = true, PulsoMs = 1000, Comando2 = "A0 01 00 A1", Baud = 9600, TimeoutMs = 2000 }),

        new("Balança Toledo / Prix (serial)",
            "Balança de checkout no protocolo Toledo P03 (Prix III, 9094...): o sistema envia ENQ (05) e recebe o peso com 3 casas. O padrão de fábrica é 2400 bps 8N1; se a balança estiver em outra velocidade, ajuste aqui igual a ela.",
            () => new Dispositivo { Nome = "Balança do caixa", Tipo = TipoDispositivo.Balanca, Conexao = ConexaoDispositivo.Serial, Endereco = "COM1", Terminal = Sessao.Terminal },
            () => new ParametrosDispositivo { Protocolo = "Toledo", Solicitacao = "05", CasasDecimais = 3, Tentativas = 3, Baud = 2400, Paridade = "Nenhuma", BitsDados = 8, BitsParada = "1", DtrRts = true, TimeoutMs = 1500 }),

        new("Balança Filizola (serial)",
            "Balança Filizola com pedido ENQ (05). Alguns modelos usam 2400 ou 4800 baud — confira no menu da balança.",
            () => new Dispositivo { Nome = "Balança Filizola", Tipo = TipoDispositivo.Balanca, Conexao = ConexaoDispositivo.Serial, Endereco = "COM1", Terminal = Sessao.Terminal },
            () => new ParametrosDispositivo { Protocolo = "Filizola", Solicitacao = "05", CasasDecimais = 3, Tentativas = 3, Baud = 9600, DtrRts = true, TimeoutMs = 1500 }),

        new("Catraca / controlador de acesso (HTTP)",
            "Controladores de acesso com API HTTP (Control iD, Intelbras, Hikvision...) podem ser acionados pelo driver HTTP. O corpo abaixo é um exemplo: use o endpoint e o JSON do manual do fabricante.",
            () => new Dispositivo { Nome = "Catraca da entrada", Tipo = TipoDispositivo.Catraca, Conexao = ConexaoDispositivo.TcpHttp, Endereco = "http://192.168.0.80/api/liberar" },
            () => new ParametrosDispositivo { Metodo = "POST", TipoConteudo = "application/json", Corpo = "{\"motivo\": \"{motivo}\", \"operador\": \"{usuario}\"}", TimeoutMs = 4000 }),

        new("Cancela de saída liberada pelo caixa (relé IP)",
            "Cancela (ou catraca) que abre sozinha quando o caixa recebe uma comanda, mesa, pedido ou abastecimento. Deixe o computador vazio para todos os caixas abrirem; troque a URL pela do manual da sua placa de relé.",
            () => new Dispositivo { Nome = "Cancela de saída", Tipo = TipoDispositivo.Cancela, Conexao = ConexaoDispositivo.TcpHttp, Endereco = "http://192.168.0.50/relay/0?turn=on&timer=1" },
            () => new ParametrosDispositivo { Metodo = "GET", TimeoutMs = 3000, LiberarAoPagar = LiberacaoPagamento.Qualquer }),

        new("Leitor de comanda na saída (catraca/cancela)",
            "Leitor de código de barras/QR na saída, ligado a uma placa ou controlador que envia POST /api/dispositivos/{id}/evento com o token e {\"tipo\":\"comanda\",\"valor\":\"<número lido>\"}. A regra \"só se a comanda estiver paga\" abre a catraca/cancela só para comanda paga no caixa, uma vez por pagamento.",
            () => new Dispositivo { Nome = "Leitor da saída", Tipo = TipoDispositivo.Leitor, Conexao = ConexaoDispositivo.Nenhuma },
            () => new ParametrosDispositivo { SaidaMinutos = 30 }),

        new("Sensor de laço / presença (envia eventos)",
            "O sensor (ou a placa onde ele está ligado) envia POST /api/dispositivos/{id}/evento com o token. Use as regras abaixo para abrir a cancela ou ligar um relé automaticamente.",
            () => new Dispositivo { Nome = "Laço da saída", Tipo = TipoDispositivo.Sensor, Conexao = ConexaoDispositivo.Nenhuma },
            () => new ParametrosDispositivo()),
    ];

    /// <summary>
    /// The description updates on every selection, including programmatic ones during loading.
    /// </summary>
    void Modelo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Modelo.SelectedItem is not ModeloDispositivo m) return;
        ModeloDescricao.Text = m.Descricao;
        // The placeholder and selections made while loading stop here, so only a user's choice of
        // a real template changes the form.
        if (_carregando || m.Dispositivo is null || m.Parametros is null) return;

        // A new record takes the template without asking; an existing one asks first because
        // Preencher overwrites every driver field.
        if (_id != 0 && !Dialogo.Confirmar($"Aplicar o modelo \"{m.Nome}\"? A configuração atual do driver será substituída (o nome é mantido)."))
            return;

        var d = m.Dispositivo();
        var nome = Nome.Text.Trim();
        // A name already typed is kept; an empty box keeps the template's default name.
        if (nome.Length > 0) d.Nome = nome;
        // The active flag stays as the user left it, not as the template sets it.
        d.Ativo = Ativo.IsChecked == true;
        // A terminal set by the template wins; the typed terminal is used only when the template
        // leaves it empty.
        if (string.IsNullOrWhiteSpace(d.Terminal) && Terminal.Text.Trim().Length > 0) d.Terminal = Terminal.Text.Trim();
        // Impressora (gaveta/cupom) sem endereço: sugere a primeira térmica da lista do Windows.
        if (d.Conexao == ConexaoDispositivo.Impressora && string.IsNullOrWhiteSpace(d.Endereco))
            d.Endereco = Cupom.Impressoras().FirstOrDefault(n => n.Contains("POS", StringComparison.OrdinalIgnoreCase) || n.Contains("Térmica", StringComparison.OrdinalIgnoreCase)
                || n.Contains("Epson", StringComparison.OrdinalIgnoreCase) || n.Contains("Bematech", StringComparison.OrdinalIgnoreCase) || n.Contains("Elgin", StringComparison.OrdinalIgnoreCase));
        // Above, if no Windows printer name contains one of the listed words, the address stays
        // null and Preencher shows it as empty.
        var p = m.Parametros();
        // A senha de serviço do cliente nunca vem do modelo: o cliente do supermercado cola a dele depois.
        p.SenhaProtegida = null;

        // The old device's rules are dropped and the form refilled under the loading flag, then
        // AtualizarSecoes runs once for the new type and connection.
        _carregando = true;
        _regras.Clear();
        Preencher(d, p);
        _carregando = false;
        AtualizarSecoes();
        // Leitor de comanda sem regra pronta fica mudo: já cria a regra (só comanda paga → primeira catraca).
        if (d.Tipo == TipoDispositivo.Leitor && _regras.Count == 0 && _alvos.Count > 0)
            AdicionarRegra_Click(this, new RoutedEventArgs());
        // A test result from the previous configuration no longer applies, so it is hidden.
        EsconderResultado();
    }

    /// <summary>Espelha um Dispositivo+Parametros na tela.</summary>
    void Preencher(Dispositivo d, ParametrosDispositivo p)
    {
        // Fills controls in the same groups Montar reads them: general, HTTP, raw command, serial,
        // scale, pulse and rules.
        Nome.Text = d.Nome;
        // Matches by enum value in the List built by the constructor; First throws if the value
        // has no entry.
        Tipo.SelectedItem = ((List<Opcao<TipoDispositivo>>)Tipo.ItemsSource).First(o => o.Valor == d.Tipo);
        // Rebuilds the connections allowed for this type; a stored connection that is not allowed
        // is replaced by the first allowed one.
        PreencherConexoes(d.Tipo, d.Conexao);
        // Recorded before AtualizarSecoes runs, so it sees no connection change and does not clear
        // the address set just below.
        _conexaoAnterior = d.Conexao;
        PreencherSugestoesEndereco(d.Conexao);
        // Set after the suggestions because PreencherSugestoesEndereco restores whatever text was
        // there before the list changed.
        Endereco.Text = d.Endereco ?? "";
        Terminal.Text = d.Terminal ?? "";
        Ativo.IsChecked = d.Ativo;

        // One timeout value fills all three timeout boxes; Montar reads back only the box that
        // matches the connection and type.
        TimeoutHttp.Text = TimeoutBytes.Text = TimeoutBalanca.Text = p.TimeoutMs?.ToString() ?? "";
        Selecionar(Metodo, p.MetodoEfetivo);
        TipoConteudo.Text = p.TipoConteudo ?? "application/json";
        Cabecalhos.Text = p.Cabecalhos ?? "";
        Corpo.Text = p.Corpo ?? "";
        // The authentication kind is derived, not stored as a tag: no user gives "", otherwise
        // "digest" or "basic" from DigestEfetivo; First throws if the XAML has no item with that
        // tag.
        var aut = string.IsNullOrWhiteSpace(p.Usuario) ? "" : p.DigestEfetivo ? "digest" : "basic";
        Autenticacao.SelectedItem = Autenticacao.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == aut);
        UsuarioHttp.Text = p.Usuario ?? "";
        SenhaHttp.Password = "";                    // cria/edita: sempre vazia (a antiga fica guardada)
        // When a password exists, the hint names the computer that SegredoLocal.MaquinaDe reports
        // for it.
        DicaSenha.Text = string.IsNullOrEmpty(p.SenhaProtegida)
            ? "Guardada criptografada (Windows/DPAPI), só legível neste computador."
            : $"Senha guardada (criptografada no computador {SegredoLocal.MaquinaDe(p.SenhaProtegida)}). Deixe em branco para manter.";
        Comando.Text = p.Comando ?? "";
        // Items are matched by tag against the enum name of the effective format.
        Formato.SelectedItem = Formato.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == p.FormatoEfetivo.ToString());
        LerResposta.IsChecked = p.LerResposta ?? false;

        // A baud rate outside Bauds shows as 9600, e.g. a stored 14400 is displayed as 9600 and
        // would be saved that way.
        Baud.SelectedItem = Bauds.Contains(p.BaudEfetivo) ? p.BaudEfetivo : 9600;
        // An unknown parity tag falls back to the first item rather than leaving the combo empty;
        // protocol and release mode below do the same.
        Paridade.SelectedItem = Paridade.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == p.ParidadeEfetiva) ?? Paridade.Items[0];
        Selecionar(BitsDados, p.BitsDadosEfetivo.ToString());
        Selecionar(BitsParada, p.BitsParadaEfetivo);
        DtrRts.IsChecked = p.DtrRtsEfetivo;

        Protocolo.SelectedItem = Protocolo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == p.ProtocoloEfetivo) ?? Protocolo.Items[0];
        Solicitacao.Text = p.SolicitacaoEfetiva;
        Selecionar(Casas, p.CasasEfetivas.ToString());
        Tentativas.Text = p.TentativasEfetivas.ToString();

        Pulso.IsChecked = p.Pulso ?? false;
        PulsoMs.Text = p.PulsoMsEfetivo.ToString();
        Comando2.Text = p.Comando2 ?? "";
        Url2.Text = p.Url2 ?? "";
        Corpo2.Text = p.Corpo2 ?? "";

        // Tags hold LiberacaoPagamento names, which is what Montar parses back with Enum.TryParse.
        var liberar = p.LiberarAoPagarEfetivo.ToString();
        LiberarAoPagar.SelectedItem = LiberarAoPagar.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == liberar) ?? LiberarAoPagar.Items[0];
        SaidaMinutos.Text = p.SaidaMinutosEfetivo.ToString();
        // Rules are rebuilt from the parameters; each row gets AlvosCom so a target that is no
        // longer listed still shows by id instead of a blank selection.
        _regras.Clear();
        foreach (var r in p.RegrasEfetivas)
            _regras.Add(new RegraEdicao
            {
                Contem = r.Contem, DispositivoId = r.DispositivoId,
                SoComandaPaga = r.Condicao.GetValueOrDefault() == CondicaoRegra.ComandaPaga,
                Alvos = AlvosCom(r.DispositivoId),
            });
    }

    /// <summary>Alvos possíveis, garantindo que o dispositivo de uma regra não sumiu (foi excluído).</summary>
    IReadOnlyList<Dispositivo> AlvosCom(int id)
    {
        // Returns the shared list when the id is already listed or is 0 (nothing chosen);
        // otherwise returns a copy plus an entry holding only that id and a name built from it,
        // e.g. id 42 adds "(dispositivo #42)", so saving keeps the rule's target. The shared list
        // is not modified.
        if (_alvos.Any(a => a.Id == id) || id == 0) return _alvos;
        var lista = _alvos.ToList();
        lista.Add(new Dispositivo { Id = id, Nome = $"(dispositivo #{id})" });
        return lista;
    }

    /// <summary>Seleciona o item cujo texto combina (sem diferenciar maiúsculas); o primeiro, sem combinar.</summary>
    static void Selecionar(ComboBox c, string texto) =>
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), texto, StringComparison.OrdinalIgnoreCase)) ?? c.Items[0];

    /// <summary>Texto visível da opção escolhida (a lista é editável: o operador pode digitar outra porta).</summary>
    static string TextoCombo(ComboBox c)
        => (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? c.Text;

    /// <summary>
    /// Empty string when nothing is selected or the item has no tag; callers treat empty as "none",
    /// for example no HTTP authentication.
    /// </summary>
    static string TagCombo(ComboBox c)
        => (c.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// Falls back to Outro when no type is selected.
    /// </summary>
    TipoDispositivo TipoAtual
        => (Tipo.SelectedItem as Opcao<TipoDispositivo>)?.Valor ?? TipoDispositivo.Outro;

    /// <summary>
    /// Falls back to Nenhuma when no connection is selected, which hides the address and the test
    /// button.
    /// </summary>
    ConexaoDispositivo ConexaoAtual
        => (Conexao.SelectedItem as Opcao<ConexaoDispositivo>)?.Valor ?? ConexaoDispositivo.Nenhuma;

    /// <summary>
    /// Conexões aceitas para o tipo, nas regras do cadastro (DispositivoServico): só sensor, leitor e outro
    /// ficam sem conexão; balança só por serial ou TCP; sensor não usa a fila de impressão.
    /// </summary>
    static IEnumerable<ConexaoDispositivo> ConexoesPara(TipoDispositivo tipo) => tipo switch
    {
        TipoDispositivo.Balanca => [ConexaoDispositivo.Serial, ConexaoDispositivo.Tcp],
        TipoDispositivo.Sensor => [ConexaoDispositivo.Nenhuma, ConexaoDispositivo.TcpHttp, ConexaoDispositivo.Tcp, ConexaoDispositivo.Serial],
        TipoDispositivo.Leitor or TipoDispositivo.Outro =>
            [ConexaoDispositivo.Nenhuma, ConexaoDispositivo.TcpHttp, ConexaoDispositivo.Tcp, ConexaoDispositivo.Serial, ConexaoDispositivo.Impressora],
        _ => [ConexaoDispositivo.TcpHttp, ConexaoDispositivo.Tcp, ConexaoDispositivo.Serial, ConexaoDispositivo.Impressora],
    };

    /// <summary>Conexões que fazem sentido em cada tipo; mantém a desejada se ela estiver entre elas.</summary>
    void PreencherConexoes(TipoDispositivo tipo, ConexaoDispositivo desejada)
    {
        // A new option list is built on each call, so the previous choice is restored by value;
        // e.g. type Balanca with desired TcpHttp selects Serial, the first allowed option.
        var opcoes = ConexoesPara(tipo).Select(c => new Opcao<ConexaoDispositivo>(c, TiposDispositivo.Nome(c))).ToList();
        Conexao.ItemsSource = opcoes;
        Conexao.SelectedItem = opcoes.FirstOrDefault(o => o.Valor == desejada) ?? opcoes[0];
    }

    /// <summary>Combo do endereço: portas COM deste computador ou impressoras da lista do Windows.</summary>
    void PreencherSugestoesEndereco(ConexaoDispositivo c)
    {
        // The text is saved because replacing ItemsSource on the editable combo can reset what the
        // user typed.
        var texto = Endereco.Text;
        // Only serial and printer connections get suggestions; every other connection gets an
        // empty list.
        Endereco.ItemsSource = c switch
        {
            ConexaoDispositivo.Serial => Hub.PortasSeriais(),
            ConexaoDispositivo.Impressora => Cupom.Impressoras(),
            _ => (IEnumerable<string>)[],
        };
        Endereco.Text = texto;       // trocar a lista não pode apagar o que o operador digitou
    }

    /// <summary>Lê a tela e devolve o dispositivo pronto para salvar (a senha nunca vai em branco à toa).</summary>
    Dispositivo Montar()
    {
        // Type and connection are read once; each block below copies only the fields that apply to
        // them, and Limpar receives the same pair at the end.
        var tipo = TipoAtual;
        var conexao = ConexaoAtual;
        // The timeout comes from the box shown for this setup: the HTTP box for HTTP, the scale
        // box for a scale, otherwise the raw-command box. Empty gives null and a value outside
        // 100–60000 throws.
        var p = new ParametrosDispositivo
        {
            TimeoutMs = Inteiro(conexao == ConexaoDispositivo.TcpHttp ? TimeoutHttp.Text : (tipo == TipoDispositivo.Balanca ? TimeoutBalanca.Text : TimeoutBytes.Text),
                "Tempo limite", 100, 60_000),
        };

        if (conexao == ConexaoDispositivo.TcpHttp)
        {
            p.Metodo = TextoCombo(Metodo);
            p.TipoConteudo = TipoConteudo.Text.Trim();
            // Carriage returns are removed so header lines are stored with bare line feeds.
            p.Cabecalhos = Cabecalhos.Text.Replace("\r", "");
            p.Corpo = Corpo.Text;
            // An empty tag means no authentication, so user and password stay unset in the
            // parameters.
            var aut = TagCombo(Autenticacao);
            if (aut.Length > 0)
            {
                // The tag value is stored as chosen; a missing user aborts the whole save or test
                // with a message.
                p.Autenticacao = aut;
                p.Usuario = UsuarioHttp.Text.Trim();
                if (p.Usuario.Length == 0) throw new RegraNegocioException("Informe o usuário da autenticação HTTP (ou escolha \"Nenhuma\").");
                p.SenhaProtegida = SenhaHttp.Password.Length > 0 ? SegredoLocal.Proteger(SenhaHttp.Password) : _senhaAtual;   // em branco mantém a antiga
            }
            // The pulse's second URL and body are copied whenever HTTP is used; the pulse block
            // below decides whether they are required.
            p.Url2 = Url2.Text.Trim();
            p.Corpo2 = Corpo2.Text;
        }
        // Raw commands apply to TCP, serial and printer connections, except for scales, which use
        // the protocol fields instead.
        if (conexao is ConexaoDispositivo.Tcp or ConexaoDispositivo.Serial or ConexaoDispositivo.Impressora
            && tipo != TipoDispositivo.Balanca)
        {
            p.Comando = Comando.Text.Trim();
            p.Formato = TagCombo(Formato) == "Texto" ? FormatoCarga.Texto : FormatoCarga.Bytes;
            // Forced false for printer connections, matching the checkbox that AtualizarSecoes
            // hides for them.
            p.LerResposta = conexao != ConexaoDispositivo.Impressora && LerResposta.IsChecked == true;
            p.Comando2 = Comando2.Text.Trim();
        }
        if (conexao == ConexaoDispositivo.Serial)
        {
            // SelectedItem is a boxed int from Bauds; 9600 when nothing is selected.
            p.Baud = (Baud.SelectedItem as int?) ?? 9600;
            p.Paridade = TagCombo(Paridade);
            // Parsed from the combo's text, so the items are expected to be plain numbers.
            p.BitsDados = int.Parse(TextoCombo(BitsDados));
            p.BitsParada = TextoCombo(BitsParada);
            p.DtrRts = DtrRts.IsChecked == true;
        }
        // Scale fields are read for any connection the scale uses.
        if (tipo == TipoDispositivo.Balanca)
        {
            p.Protocolo = TagCombo(Protocolo);
            p.Solicitacao = Solicitacao.Text.Trim();
            p.CasasDecimais = int.Parse(TextoCombo(Casas));
            // 1 to 10 attempts; empty leaves the value null.
            p.Tentativas = Inteiro(Tentativas.Text, "Tentativas", 1, 10);
        }

        // Pulse settings count only while the pulse section is visible, so a box left checked
        // before switching to a scale, sensor or reader is ignored.
        if (SecaoPulso.Visibility == Visibility.Visible && Pulso.IsChecked == true)
        {
            p.Pulso = true;
            // The pulse length must be 50–60000 ms; an empty box gives 1000.
            p.PulsoMs = Inteiro(PulsoMs.Text, "Intervalo do pulso", 50, 60_000) ?? 1000;
            // A pulse needs a second command: Comando2 for raw connections, Url2 or Corpo2 for
            // HTTP.
            if (conexao != ConexaoDispositivo.TcpHttp && string.IsNullOrWhiteSpace(p.Comando2))
                throw new RegraNegocioException("Informe o segundo comando do pulso (ou desmarque o pulso).");
            if (conexao == ConexaoDispositivo.TcpHttp && string.IsNullOrWhiteSpace(p.Url2) && string.IsNullOrWhiteSpace(p.Corpo2))
                throw new RegraNegocioException("Informe a URL ou o corpo do segundo comando do pulso (ou desmarque o pulso).");
        }

        // Rules are stored only for types that have them; for other types any leftover rows are
        // discarded.
        if (TiposDispositivo.TemRegras(tipo))
        {
            // Every row must name a target; one row still at 0 blocks the save.
            if (_regras.Any(r => r.DispositivoId == 0))
                throw new RegraNegocioException("Escolha o dispositivo a acionar em todas as regras (ou remova a regra).");
            p.Regras = _regras.Select(r => new RegraAutomacao
            {
                Contem = r.Contem?.Trim(),
                DispositivoId = r.DispositivoId,
                Condicao = r.SoComandaPaga ? CondicaoRegra.ComandaPaga : null,
            }).ToList();
            // The payment validity (1–1440 minutes) is read only if some rule requires a paid
            // order; otherwise it stays unset.
            if (_regras.Any(r => r.SoComandaPaga))
                p.SaidaMinutos = Inteiro(SaidaMinutos.Text, "Validade do pagamento para a saída (minutos)", 1, 1440);
        }

        // Matches the condition under which AtualizarSecoes shows SecaoSaida; if the tag does not
        // parse, the value stays unset.
        if (TiposDispositivo.Acionavel(tipo) && conexao != ConexaoDispositivo.Nenhuma
            && Enum.TryParse(TagCombo(LiberarAoPagar), out LiberacaoPagamento liberar))
            p.LiberarAoPagar = liberar;

        // Limpar gets the final type and connection before serialization; an empty JSON object is
        // then stored as null Parametros.
        p.Limpar(tipo, conexao);
        var json = p.ParaJson();

        return new Dispositivo
        {
            Id = _id,
            Nome = Nome.Text.Trim(),
            Tipo = tipo,
            Conexao = conexao,
            Endereco = conexao == ConexaoDispositivo.Nenhuma ? null : Endereco.Text.Trim(),
            Terminal = Terminal.Text.Trim(),
            Parametros = json == "{}" ? null : json,
            Ativo = Ativo.IsChecked == true,
        };
    }

    /// <summary>
    /// Dots are removed before parsing, so "1.500" reads as 1500. Empty or whitespace returns null
    /// so callers can apply their own default; a non-number or a value outside min–max throws a
    /// RegraNegocioException naming the field and the limits.
    /// </summary>
    static int? Inteiro(string? texto, string campo, int min, int max)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Example: "60.001" for the timeout becomes 60001, which is above 60000, so it throws.
        if (!int.TryParse(texto.Trim().Replace(".", ""), out var v) || v < min || v > max)
            throw new RegraNegocioException($"{campo}: informe um número inteiro entre {min} e {max}.");
        return v;
    }

    // ---------------------------------------------------------------- visibilidade das seções

    void TipoConexao_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made while loading, including the rebuild below, do nothing here.
        if (_carregando) return;
        // A new type rebuilds the connection list under the loading flag, keeping the current
        // connection if it is still allowed, so the rebuild's own selection event does not run
        // AtualizarSecoes a second time.
        if (sender == Tipo)           // mudou o TIPO: as conexões possíveis mudam junto
        {
            _carregando = true;
            PreencherConexoes(TipoAtual, ConexaoAtual);
            _carregando = false;
        }
        AtualizarSecoes();
    }

    void AtualizarSecoes()
    {
        // Collapsed, not Hidden, so hidden sections take no space and the window can shrink.
        static Visibility V(bool visivel) => visivel ? Visibility.Visible : Visibility.Collapsed;

        // While loading, the sections wait until the constructor or template code calls this
        // method after filling.
        if (_carregando) return;
        var tipo = TipoAtual;
        var c = ConexaoAtual;
        // Only a real connection change touches the address: the suggestions are rebuilt and the
        // text is cleared, unless no connection was recorded yet.
        if (_conexaoAnterior != c)
        {
            if (_conexaoAnterior != null) Endereco.Text = "";   // não sobra URL de relé num "endereço de impressora"
            PreencherSugestoesEndereco(c);
            _conexaoAnterior = c;
        }
        // Connections that carry a raw command (TCP, serial, printer), as opposed to HTTP or none.
        var cru = c is ConexaoDispositivo.Tcp or ConexaoDispositivo.Serial or ConexaoDispositivo.Impressora;
        var balanca = tipo == TipoDispositivo.Balanca;

        // The address row is hidden only for Nenhuma; the label and hint below follow the
        // connection.
        LinhaEndereco.Visibility = V(c != ConexaoDispositivo.Nenhuma);
        (RotuloEndereco.Text, DicaEndereco.Text) = c switch
        {
            ConexaoDispositivo.TcpHttp => ("URL *", "Endereço completo do comando, ex.: http://192.168.0.50/relay/0?turn=on"),
            ConexaoDispositivo.Tcp => ("HOST:PORTA *", "IP e porta do equipamento ou do conversor serial-rede, ex.: 192.168.0.60:6722"),
            ConexaoDispositivo.Serial => ("PORTA SERIAL *", Hub.PortasSeriais() is { Length: > 0 } pcom ? "Portas neste computador: " + string.Join(", ", pcom) + "." : "Nenhuma porta COM encontrada neste computador (confira o driver do cabo USB-serial)."),
            ConexaoDispositivo.Impressora => ("IMPRESSORA DO WINDOWS *", "Fila de impressão onde a gaveta está ligada (o comando vai em modo RAW)."),
            _ => ("ENDEREÇO", ""),
        };
        // Types that require a terminal get a required label; for other types the hint depends on
        // whether the connection is bound to one computer.
        var exigeTerminal = TiposDispositivo.ExigeTerminal(tipo);
        RotuloTerminal.Text = exigeTerminal ? "COMPUTADOR DO CAIXA *" : "COMPUTADOR";
        DicaTerminal.Text = exigeTerminal
            // Gaveta/balança não têm como circular: cada caixa diz qual deve receber o evento.
            ? $"Obrigatório: só o caixa informado usa {(balanca ? "esta balança" : "esta gaveta")}, mesmo em rede (este é {TextoTela.SemQuebra(Sessao.Terminal)})."
            : TiposDispositivo.ConexaoLocal(c)
                ? $"Porta COM e impressora ficam presas a um computador: informe qual (este é {TextoTela.SemQuebra(Sessao.Terminal)})."
                : "Vazio = qualquer computador (equipamentos de rede).";

        // Each visibility below mirrors a block in Montar, so a hidden section's fields are not
        // read into the saved parameters.
        SecaoHttp.Visibility = V(c == ConexaoDispositivo.TcpHttp);
        SecaoBytes.Visibility = V(cru && !balanca);
        TituloBytes.Text = c == ConexaoDispositivo.Impressora ? "Comando ESC/POS" : "Comando";
        LerResposta.Visibility = V(c != ConexaoDispositivo.Impressora);
        SecaoSerial.Visibility = V(c == ConexaoDispositivo.Serial);
        SecaoBalanca.Visibility = V(balanca);
        // The pulse is offered only on connected devices that are not scales, sensors or readers.
        SecaoPulso.Visibility = V(c != ConexaoDispositivo.Nenhuma && !balanca && tipo is not (TipoDispositivo.Balanca or TipoDispositivo.Sensor or TipoDispositivo.Leitor));
        // The pulse's second command is raw text for raw connections and a URL plus body for HTTP.
        PainelComando2.Visibility = V(c != ConexaoDispositivo.TcpHttp);
        PainelUrl2.Visibility = V(c == ConexaoDispositivo.TcpHttp);
        // The rules section and its hint follow the type; the reader hint adds the paid-order
        // rule.
        SecaoSensor.Visibility = V(TiposDispositivo.TemRegras(tipo));
        DicaRegras.Text = tipo == TipoDispositivo.Leitor
            ? "Quando este leitor enviar um evento cujo tipo ou valor contenha o texto (vazio = qualquer leitura), o sistema aciona o dispositivo escolhido e registra na auditoria. Na saída, marque \"só se a comanda estiver paga\": o valor do evento é o número da comanda lida, e a catraca/cancela só abre se ela foi paga no caixa."
            : "Quando este sensor enviar um evento cujo tipo ou valor contenha o texto (vazio = qualquer evento), o sistema aciona o dispositivo escolhido e registra na auditoria. Ex.: laço magnético ocupado → abrir a cancela de saída.";
        // Same condition Montar uses before reading LiberarAoPagar.
        SecaoSaida.Visibility = V(TiposDispositivo.Acionavel(tipo) && c != ConexaoDispositivo.Nenhuma);
        // With no connection there is nothing to test; Testar_Click checks this visibility too.
        BotaoTestar.Visibility = V(c != ConexaoDispositivo.Nenhuma);
        // The handlers are called directly with null arguments to resync dependent panels; neither
        // of them reads its event arguments.
        Autenticacao_SelectionChanged(this, null);
        Pulso_Changed(this, null);
        AtualizarRegras();
    }

    void Autenticacao_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null while InitializeComponent is still creating controls and the combo fires early; the
        // same guard protects the other handlers.
        if (PainelUsuario is null) return;
        var auth = TagCombo(Autenticacao);
        // Hidden rather than Collapsed, so the user and password fields keep their space and the
        // layout does not jump.
        PainelUsuario.Visibility = PainelSenha.Visibility = auth.Length > 0 ? Visibility.Visible : Visibility.Hidden;
    }

    void Pulso_Changed(object sender, RoutedEventArgs e)
    {
        if (PainelSegundo is null) return;
        // O SEGUNDO COMANDO do pulso (desligar) segue a marcação; além do intervalo.
        PainelSegundo.IsEnabled = PulsoMs.IsEnabled = Pulso.IsChecked == true;
        // The second command is dimmed and disabled rather than hidden while the pulse is off.
        PainelSegundo.Opacity = Pulso.IsChecked == true ? 1 : 0.5;
    }

    void Protocolo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while loading so stored values are not overwritten.
        if (_carregando || Solicitacao is null) return;
        // Contínuo não pede nada: campo vazio. Os demais mantêm o padrão ENQ, se estiver vazio.
        if (TagCombo(Protocolo) == "Continuo") Solicitacao.Text = "";
        else if (string.IsNullOrWhiteSpace(Solicitacao.Text)) Solicitacao.Text = "05";
    }

    void AtualizarRegras()
    {
        // Null during InitializeComponent; SemAlvos shows when no device can be targeted at all.
        if (RegrasVazio is null) return;
        RegrasVazio.Visibility = _regras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SemAlvos.Visibility = _alvos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void AdicionarRegra_Click(object sender, RoutedEventArgs e)
    {
        // Without any target a rule could never be saved, so the user is told to register one
        // first.
        if (_alvos.Count == 0)
        {
            Dialogo.Info("Cadastre primeiro a cancela, o relé ou a catraca que este equipamento deve acionar.");
            return;
        }
        // At most 20 rows per device.
        if (_regras.Count >= 20) { Dialogo.Info($"No máximo {20} regras por dispositivo."); return; }
        // Default target: for a reader the first turnstile, otherwise the first relay, otherwise
        // the first listed device. Example: targets [Cancela, Rele] give the relay for a sensor,
        // and also for a reader because there is no Catraca.
        var tipo = TipoAtual;
        _regras.Add(new RegraEdicao
        {
            DispositivoId = ((tipo == TipoDispositivo.Leitor ? _alvos.FirstOrDefault(a => a.Tipo == TipoDispositivo.Catraca) : null)
                ?? _alvos.FirstOrDefault(a => a.Tipo == TipoDispositivo.Rele) ?? _alvos[0]).Id,
            SoComandaPaga = tipo == TipoDispositivo.Leitor,       // leitor de saída: já começa exigindo comanda paga
            Alvos = _alvos,
        });
    }

    void RemoverRegra_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag holds its row; any other sender is ignored.
        if (sender is FrameworkElement { Tag: RegraEdicao r }) _regras.Remove(r);
    }

    /// <summary>
    /// Fills the terminal with this computer's session name.
    /// </summary>
    void EsteComputador_Click(object sender, RoutedEventArgs e) => Terminal.Text = Sessao.Terminal;

    // ---------------------------------------------------------------- testar / salvar

    async void Testar_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a press while a test runs, and F9 while the button is hidden because there is no
        // connection.
        if (_testando || BotaoTestar.Visibility != Visibility.Visible) return;
        Dispositivo d;
        // The test uses the unsaved form state, so validation errors appear before anything is
        // sent.
        try { d = Montar(); }
        catch (Exception ex) { Dialogo.Erro(ex); return; }
        // Atuador pode abrir algo (ou disparar alarme) na hora: avisa antes de ligar o equipamento de verdade.
        if (TiposDispositivo.Acionavel(d.Tipo) || d.Tipo == TipoDispositivo.Gaveta)
        {
            if (!Dialogo.Confirmar($"O teste envia o comando de verdade: {(d.Tipo == TipoDispositivo.Gaveta ? "a gaveta vai abrir" : "o equipamento será acionado")}. Continuar?"))
                return;
        }

        // Both buttons stay disabled during the await so a save or another test cannot overlap;
        // the finally block re-enables them even when TestarAsync throws.
        _testando = true;
        BotaoTestar.IsEnabled = BotaoSalvar.IsEnabled = false;
        MostrarResultado(null, "Testando… aguarde a resposta do dispositivo.");
        try
        {
            // The user id may be null when there is no signed-in user.
            var r = await Hub.TestarAsync(d, Sessao.Usuario?.Id);
            MostrarResultado(r.Sucesso, r.Mensagem);
        }
        catch (Exception ex) { MostrarResultado(false, ex.GetBaseException().Message); }
        finally
        {
            _testando = false;
            BotaoTestar.IsEnabled = BotaoSalvar.IsEnabled = true;
        }
    }

    /// <summary><c>null</c> = em andamento; senão mostra ok/falha com o texto.</summary>
    void MostrarResultado(bool? ok, string texto)
    {
        ResultadoTeste.Visibility = Visibility.Visible;
        // Picks resource keys for background, border, text and icon by state: null for in
        // progress, true for success, false for failure.
        var (fundo, borda, texto2, icone) = ok switch
        {
            true => ("PrimariaSuave", "Primaria", "PrimariaEscura", "\uE73E"),
            false => ("PerigoSuave", "Perigo", "Perigo", "\uE783"),
            null => ("InfoSuave", "Info", "Info", "\uE916"),
        };
        // FindResource throws if any of these keys is missing from the resources.
        ResultadoTeste.Background = (Brush)FindResource(fundo);
        ResultadoTeste.BorderBrush = (Brush)FindResource(borda);
        ResultadoTexto.Foreground = ResultadoIcone.Foreground = (Brush)FindResource(texto2);
        ResultadoIcone.Text = icone;
        ResultadoTexto.Text = texto;
        // Scrolls the content so the result panel is visible even when it is below the fold.
        ResultadoTeste.BringIntoView();
    }

    void EsconderResultado() => ResultadoTeste.Visibility = Visibility.Collapsed;

    void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // Saving is blocked during a test, which also covers the Ctrl+S shortcut.
        if (_testando) return;
        // Dialogo.Tentar runs Montar and the service save; only when it reports success does the
        // dialog close, otherwise the form stays open with its data intact.
        if (Dialogo.Tentar(() =>
        {
            new DispositivoServico().Salvar(Montar(), Sessao.UsuarioId);
        }))
        {
            // The hub's cache is invalidated after a successful save, before the dialog closes
            // with a true result.
            Hub.InvalidarCache();
            DialogResult = true;
        }
    }
}
