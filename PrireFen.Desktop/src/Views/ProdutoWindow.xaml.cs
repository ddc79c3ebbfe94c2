using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public partial class ProdutoWindow : Window
{
    private readonly ProdutoServico _servico = new();
    private readonly int _id;
    private bool _calculando;      // evita o cálculo disparado pelo cálculo (loop infinito)
    private Produto? _produto;     // cópia inteira lida do banco (campos que a tela não mostra)
    private Dictionary<string, string> _inicial = new();   // o que veio do banco (base do plano)
    private List<Categoria> _categorias = [];

    // Abre a tela. `id` 0 é o cadastro novo. `digitado` é o que o caixa estava digitando na venda
    // (um código de barras para cadastrar, um nome ...).
    public static bool Abrir(int? id) =>
        new ProdutoWindow(id ?? 0) { Owner = Application.Current.MainWindow }.ShowDialog() == true;

    // Abre para cadastrar a partir da venda e devolve o produto cadastrado (null se desistiu).
    public static int? Abrir(int? id, string digitado)
    {
        var janela = new ProdutoWindow(id ?? 0) { Owner = Application.Current.MainWindow };
        janela.Preencher(digitado);
        return janela.ShowDialog() == true ? janela.SalvoId : null;
    }

    internal int? SalvoId { get; private set; }   // null quando fechou sem salvar

    // A venda chama isto com o que o caixa estava digitando.
    internal void Preencher(string digitado)
    {
        digitado = digitado.Trim();
        // Número (e longo o bastante para ser um código) é código de barras; o resto é a descrição.
        if (digitado.Length >= 8 && digitado.All(char.IsDigit)) CodigoBarras.Text = digitado;
        else Nome.Text = digitado;
    }

    internal ProdutoWindow(int id)
    {
        InitializeComponent();
        _id = id;
        // Ctrl+S runs the same path as the Save button, so it gets the same confirmations and
        // concurrent-edit handling.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (_, _) => Close()));
        InputBindings.Add(new KeyBinding(new RelayAcao(() => Salvar_Click(this, new RoutedEventArgs())),
            Key.S, ModifierKeys.Control));

        _categorias = new CategoriaServico().Listar(false);
        // Id 0 is the placeholder. It is also the fallback whenever a stored category id is not in
        // the list.
        _categorias.Insert(0, new Categoria { Id = 0, Nome = "(sem categoria)" });
        Categoria.ItemsSource = _categorias;
        Categoria.SelectedIndex = 0;
        Setor.SelectedIndex = 0;
        PainelSetor.Visibility = Modulos.Ativo("pedidos") || Modulos.Ativo("totem") ? Visibility.Visible : Visibility.Collapsed;
        ControlaLote.Visibility = Modulos.Ativo("estoque_avancado") ? Visibility.Visible : Visibility.Collapsed;

        if (id == 0)
        {
            Title = "Novo produto";
            Codigo.Text = _servico.SugerirProximoCodigo();
            Loaded += (_, _) => { Nome.Focus(); };
        }
        else
        {
            Title = TituloJanela.Text = "Editar produto";
            Carregar();
            PainelEstoqueInicial.Visibility = Visibility.Collapsed;   // produto existente: saldo só por estoque
            PainelSaldo.Visibility = Visibility.Visible;
            PainelHistorico.Visibility = Visibility.Visible;
            var historico = _servico.HistoricoPrecos(id);
            Historico.ItemsSource = historico;
            HistoricoVazio.Visibility = historico.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // O caixa busca o produto pelo carrinho e já quer corrigir o nome.
            Loaded += (_, _) => { Nome.Focus(); Nome.SelectAll(); };
        }
    }

    private void Carregar()
    {
        // _produto is set only here, so a new product leaves it null and Gravar builds a fresh
        // Produto.
        var p = _produto = _servico.Obter(_id) ?? throw new RegraNegocioException("Produto não encontrado.");
        Codigo.Text = p.Codigo;
        Nome.Text = p.Nome;
        Unidade.Text = p.Unidade;
        CodigoBarras.Text = p.CodigoBarras;
        Ncm.Text = p.Ncm;
        Categoria.SelectedItem = _categorias.FirstOrDefault(c => c.Id == p.CategoriaId) ?? _categorias[0];
        // This turns the cost, margin and price handlers off while filling. Otherwise, on a
        // reload, setting Custo would recompute Venda from the margin still on screen before the
        // stored price is written.
        _calculando = true;
        Custo.Text = Numero.Moeda(p.PrecoCusto);
        Venda.Text = Numero.Moeda(p.PrecoVenda);
        // The margin is left blank at zero cost, where a percentage has no base.
        Margem.Text = p.PrecoCusto > 0 ? p.MargemPercentual.ToString("0.##") : "";
        _calculando = false;
        EstoqueMinimo.Text = Numero.Qtd(p.EstoqueMinimo);
        Saldo.Text = $"{Numero.Qtd(p.EstoqueAtual)} {p.Unidade}";
        Ativo.IsChecked = p.Ativo;
        Setor.SelectedValue = p.Setor.ToString();
        Pesavel.IsChecked = p.Pesavel;
        ControlaLote.IsChecked = p.ControlaLote;
        if (p.ControlaLote) ControlaLote.Visibility = Visibility.Visible;   // produto já com lote não some
        if (p.Setor != SetorPreparo.Nenhum) PainelSetor.Visibility = Visibility.Visible;
        Cest.Text = p.Cest;
        Cfop.Text = p.Cfop;
        CstCsosn.Text = p.CstCsosn;
        // Stored values outside 0–8 show as index 0.
        Origem.SelectedIndex = p.OrigemMercadoria is >= 0 and <= 8 ? p.OrigemMercadoria : 0;
        // This must stay the last step so the base matches exactly what the fields show, including
        // Numero formatting. Otherwise untouched fields would count as changed.
        _inicial = Tela();   // o que a tela mostra agora vira a base do plano
    }

    /// <summary>
    /// These keys must match the cases in Escrever and are used to index _inicial. Values are
    /// trimmed, so surrounding spaces alone never count as a change.
    /// </summary>
    private Dictionary<string, string> Tela() => new()
    {
        ["Codigo"] = Codigo.Text.Trim(), ["Nome"] = Nome.Text.Trim(), ["Unidade"] = Unidade.Text.Trim(),
        ["CodigoBarras"] = CodigoBarras.Text.Trim(), ["Ncm"] = Ncm.Text.Trim(),
        ["CategoriaId"] = (Categoria.SelectedItem as Categoria)?.Id.ToString() ?? "0",
        ["PrecoCusto"] = Custo.Text.Trim(), ["PrecoVenda"] = Venda.Text.Trim(),
        ["EstoqueMinimo"] = EstoqueMinimo.Text.Trim(), ["Ativo"] = (Ativo.IsChecked == true).ToString(),
        ["Setor"] = Setor.SelectedValue as string ?? "", ["Pesavel"] = (Pesavel.IsChecked == true).ToString(),
        ["ControlaLote"] = (ControlaLote.IsChecked == true).ToString(),
        ["Cest"] = Cest.Text.Trim(), ["Cfop"] = Cfop.Text.Trim(), ["CstCsosn"] = CstCsosn.Text.Trim(),
        ["OrigemMercadoria"] = Origem.SelectedIndex.ToString(),
    };

    /// <summary>
    /// This is the inverse of Tela and expects its strings: "True"/"False" for check boxes and a
    /// numeric index for Origem.
    /// </summary>
    private void Escrever(string campo, string valor)
    {
        switch (campo)
        {
            case "Codigo": Codigo.Text = valor; break;
            case "Nome": Nome.Text = valor; break;
            case "Unidade": Unidade.Text = valor; break;
            case "CodigoBarras": CodigoBarras.Text = valor; break;
            case "Ncm": Ncm.Text = valor; break;
            case "CategoriaId": Categoria.SelectedItem = _categorias.FirstOrDefault(c => c.Id.ToString() == valor) ?? _categorias[0]; break;
            case "PrecoCusto": EscreverPreco(Custo, valor); break;
            case "PrecoVenda": EscreverPreco(Venda, valor); break;
            case "EstoqueMinimo": EstoqueMinimo.Text = valor; break;
            case "Ativo": Ativo.IsChecked = bool.Parse(valor); break;
            case "Setor": Setor.SelectedValue = valor; break;
            case "Pesavel": Pesavel.IsChecked = bool.Parse(valor); break;
            case "ControlaLote": ControlaLote.IsChecked = bool.Parse(valor); break;
            case "Cest": Cest.Text = valor; break;
            case "Cfop": Cfop.Text = valor; break;
            case "CstCsosn": CstCsosn.Text = valor; break;
            case "OrigemMercadoria": Origem.SelectedIndex = int.Parse(valor); break;
        }
    }

    private void EscreverPreco(TextBox campo, string valor)
    {
        _calculando = true;     // atualizar a margem mudaria o preço pelo outro lado
        campo.Text = valor;
        // Example: cost 10.00 and price 12.50 give (12.50 − 10) / 10 × 100 = 25.
        Margem.Text = Numero.TentarLer(Custo.Text, out var c) && Numero.TentarLer(Venda.Text, out var v) && c > 0
            ? (Math.Round((v - c) / c * 100, 2)).ToString("0.##")
            : "";
        _calculando = false;
    }

    // Preço de custo + margem % = preço de venda (e o inverso: mudar o preço de venda recalcula a margem).
    private void Custo_TextChanged(object sender, TextChangedEventArgs e) => RecalcularVenda();
    private void Margem_TextChanged(object sender, TextChangedEventArgs e) => RecalcularVenda();

    private void RecalcularVenda()
    {
        // Venda can still be null if this fires during InitializeComponent, before that field is
        // connected.
        if (_calculando || Venda == null) return;
        if (!Numero.TentarLer(Custo.Text, out var c) || !Numero.TentarLer(Margem.Text, out var m)) return;
        // A blank margin keeps the typed price, and a cost of zero or less derives nothing.
        // Example: cost 10 and margin 25 give 10 × 1.25 = 12.50.
        if (c <= 0 || string.IsNullOrWhiteSpace(Margem.Text)) return;
        _calculando = true;
        Venda.Text = Numero.Moeda(Math.Round(c * (1 + m / 100), 2));
        _calculando = false;
    }

    private void Venda_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_calculando || Margem == null) return;
        if (!Numero.TentarLer(Custo.Text, out var c) || !Numero.TentarLer(Venda.Text, out var v)) return;
        _calculando = true;
        // This is the reverse direction: cost 10 and price 12.50 give margin 25.
        Margem.Text = c > 0 ? Math.Round((v - c) / c * 100, 2).ToString("0.##") : "";
        _calculando = false;
    }

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        var fechar = false;
        Dialogo.Tentar(() =>
        {
            // Only the concurrent-edit case is handled here. Other exceptions go to Dialogo.Tentar
            // and leave fechar false.
            try { fechar = Gravar(Dialogo.Confirmar); }
            catch (EdicaoSimultaneaException ex)
            {
                if (Dialogo.Confirmar(ex.Message + "\n\nAtualizar esta janela com os dados atuais? " +
                    "O que você mudou aqui continua na tela: confira e salve de novo."))
                    Reconciliar();
            }
        });
        // Setting DialogResult closes the dialog. A declined confirmation or any error keeps it
        // open with the edits intact.
        if (fechar) DialogResult = true;
    }

    // Grava a tela. `confirmar` dá ao chamador o "tem certeza?" (a janela usa Dialogo.Confirmar).
    internal bool Gravar(Func<string, bool> confirmar)
    {
        var preco = Numero.Ler(Venda.Text, "Preço de venda");
        // _id == 0 is tested first because _inicial is empty for a new product. An existing
        // product whose zero price was left untouched can still be saved.
        if (preco <= 0 && (_id == 0 || _inicial["PrecoVenda"] != Venda.Text.Trim()))
            throw new RegraNegocioException("Informe o preço de venda.");

        // Reusing the loaded object keeps the fields this screen does not show.
        var p = _produto ?? new Produto();
        p.Codigo = Codigo.Text; p.Nome = Nome.Text; p.Unidade = Unidade.Text;
        p.CodigoBarras = CodigoBarras.Text; p.Ncm = Ncm.Text;
        p.CategoriaId = (Categoria.SelectedItem as Categoria)?.Id;
        p.PrecoCusto = Numero.Ler(Custo.Text, "Preço de custo");
        p.PrecoVenda = preco;   // se tocou no preço, vai o que está na tela: quem mudou foi este cadastro
        p.EstoqueMinimo = Numero.Ler(EstoqueMinimo.Text, "Estoque mínimo");
        p.Ativo = Ativo.IsChecked == true;
        // A missing or unknown sector is stored as Nenhum.
        p.Setor = Enum.TryParse<SetorPreparo>(Setor.SelectedValue as string, out var setor) ? setor : SetorPreparo.Nenhum;
        p.Pesavel = Pesavel.IsChecked == true;
        p.ControlaLote = ControlaLote.IsChecked == true;
        p.Cest = Cest.Text; p.Cfop = Cfop.Text; p.CstCsosn = CstCsosn.Text;
        // SelectedIndex is -1 when nothing is selected.
        p.OrigemMercadoria = (short)Math.Max(0, Origem.SelectedIndex);

        // This asks only when an existing product had lots on and this edit turns them off.
        // Declining returns false without saving.
        if (_id != 0 && _inicial["ControlaLote"] == bool.TrueString && !p.ControlaLote &&
            !confirmar("Desligar o controle de lote e validade deste produto?\n\n" +
                "As vendas deixam de baixar os lotes pelo vencimento e os saldos dos lotes já cadastrados ficam parados."))
            return false;

        // No cadastro novo a tela aceita o estoque inicial. Na edição o saldo continua só por estoque.
        var estoque = _id == 0 ? Numero.Ler(EstoqueInicial.Text, "Estoque inicial") : 0;
        if (estoque < 0) throw new RegraNegocioException("Estoque inicial não pode ser negativo.");

        // O que de fato mudou em relação ao que o banco tinha ao abrir esta janela (no cadastro
        // novo, tudo). A reconciliação tenta de novo só isto por cima do que o banco tem agora.
        var mexidos = Tela().Where(c => _id == 0 || _inicial[c.Key] != c.Value).Select(c => c.Key).ToHashSet();
        // O cadastro novo volta como outro objeto: o Id gravado vem do retorno. Abrir(id, digitado)
        // só o devolve quando a janela fecha com true.
        SalvoId = _servico.Salvar(p, mexidos, estoque, Sessao.UsuarioId, "Desktop").Id;
        return true;
    }

    // Outro usuário gravou enquanto esta janela estava aberta: traz o cadastro dele e põe por cima
    // o que esta tela mudou (só os campos mexidos); o resto continua nos valores ajustados agora.
    internal void Reconciliar()
    {
        // Changed fields must be captured before Carregar overwrites both the fields and _inicial.
        // The base then becomes the other user's data, so the reapplied fields count as changed on
        // the next save.
        var meus = Tela().Where(c => _inicial[c.Key] != c.Value).ToList();
        Carregar();
        foreach (var (campo, valor) in meus) Escrever(campo, valor);
    }
}

public class RelayAcao(Action acao) : ICommand
{
    /// <summary>
    /// Nothing affects CanExecute, so the event is never raised and subscriptions are simply
    /// dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => acao();
}
