using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Perifericos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// A frente de caixa (PDV). Monta a venda pelo código (com quantidade ou peso), pela comanda, pelos
/// abastecimentos e pelo item avulso; o total é o do servidor (VendaServico.Previa) e o fecho passa por
/// VendaServico.Finalizar com os itens e os pagamentos da tela.
/// </summary>
public partial class VendasViewModel : PaginaViewModel
{
    public override string Titulo => "Nova venda";
    public override string Descricao => "Venda no balcão: código, quantidade, peso, comanda e pagamento";

    /// <summary>Pede à tela o foco no campo do código.</summary>
    public event Action? FocoBusca;

    /// <summary>Leva o foco ao item avulso; a tela escolhe o campo (descrição ou valor).</summary>
    public Action? FocoAvulso { get; set; }

    private readonly PdvConsultaServico _consulta = new();

    /// <summary>Chave de idempotência da venda em andamento; só muda quando a venda termina ou é descartada.</summary>
    private Guid _chave = Guid.NewGuid();
    /// <summary>Supervisor que liberou o que a venda pediu (preço do item avulso, etiqueta fora do preço).</summary>
    private int? _autorizadoPorId;
    /// <summary>A comanda ou pedido cobrado junto (um só por venda).</summary>
    private int? _pedidoId;
    private string? _referenciaPedido;
    private decimal _taxaPedido;
    private decimal _descontoPedido;
    /// <summary>Subtotal dos itens digitados segundo a última prévia; <c>null</c> enquanto ela não volta.</summary>
    private decimal? _subtotalTipado = 0;
    private DateTime? _momentoPreco;
    /// <summary>Cada mudança do carrinho conta uma vez; a prévia atrasada de uma contagem antiga é descartada.</summary>
    private int _geracao;
    private bool _finalizando;
    private int? _avulsoId;
    private decimal _tetoAvulso;
    private Produto? _produtoAvulso;

    public ObservableCollection<ItemCarrinho> Itens { get; } = [];

    [ObservableProperty] private ItemCarrinho? _selecionado;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CaixaAberto), nameof(CaixaFechado), nameof(InfoCaixa))]
    private Caixa? _caixa;

    public bool CaixaAberto => Caixa is not null;
    public bool CaixaFechado => Caixa is null;

    public string InfoCaixa => Caixa is not { } c ? ""
        : $"Caixa nº {c.Id} · aberto em {DateTime.SpecifyKind(c.CriadoEm, DateTimeKind.Utc).ToLocalTime():dd/MM HH:mm}"
          + (c.UsuarioAbertura is { } u ? $" por {u.Nome}" : "") + $" · computador {TextoTela.SemQuebra(c.Terminal)}";

    [ObservableProperty] private string _trocoInicial = "";
    [ObservableProperty] private string _busca = "";
    [ObservableProperty] private string _comanda = "";
    [ObservableProperty] private bool _comandasAtivas;
    [ObservableProperty] private bool _postoAtivo;
    [ObservableProperty] private bool _totemAtivo;
    [ObservableProperty] private bool _temCancelas;
    [ObservableProperty] private bool _avulsoLigado;
    [ObservableProperty] private string _avulsoDescricao = "";
    [ObservableProperty] private string _avulsoValor = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarDinheiro), nameof(MostrarCartao), nameof(MostrarParcelas), nameof(MostrarPix),
        nameof(MostrarFiado), nameof(MostrarVale), nameof(TextoTroco))]
    private FormaPagamento _forma = FormaPagamento.Dinheiro;

    public bool MostrarDinheiro => Forma == FormaPagamento.Dinheiro;
    public bool MostrarCartao => Forma is FormaPagamento.Debito or FormaPagamento.Credito;
    public bool MostrarParcelas => Forma == FormaPagamento.Credito;
    public bool MostrarPix => Forma == FormaPagamento.Pix;
    public bool MostrarFiado => Forma == FormaPagamento.Fiado;
    public bool MostrarVale => Forma == FormaPagamento.ValeTroca;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoTroco))]
    private string _valorRecebido = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoCliente))]
    private Cliente? _cliente;

    [ObservableProperty] private string _bandeira = "";
    [ObservableProperty] private string _nsu = "";
    [ObservableProperty] private string _parcelas = "1";
    [ObservableProperty] private string _codigoVale = "";
    [ObservableProperty] private string _infoVale = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoTroco))]
    private decimal _total;

    [ObservableProperty] private string _textoItens = "";
    [ObservableProperty] private string _mensagem = "";
    [ObservableProperty] private string _aviso = "";
    [ObservableProperty] private Venda? _ultimaVenda;

    /// <summary>Troco do dinheiro digitado contra o total; sem valor recebido, zero.</summary>
    public string TextoTroco
        => MostrarDinheiro && !string.IsNullOrWhiteSpace(ValorRecebido) && Numero.TentarLer(ValorRecebido, out var recebido) && recebido > Total
            ? (recebido - Total).ToString("C2", PtBr)
            : 0m.ToString("C2", PtBr);

    public string TextoCliente => Cliente is { } c ? "Cliente: " + c.Nome : "";

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // Lido fora da thread de fundo: Sessao é estática.
        var terminal = Sessao.Terminal;
        var (caixa, pedidos, posto, cancelas, avulso, teto, totem) = await Task.Run(() =>
        {
            var aberto = new CaixaServico().ObterAberto(terminal);
            using var db = Banco.Criar();
            return (aberto, Modulos.Ativo("pedidos"), Modulos.Ativo("posto"), DispositivoAcionarWindow.Disponivel(),
                ItemAvulso.ProdutoId(db), ItemAvulso.Teto(db), Modulos.Ativo("totem"));
        });
        TotemAtivo = totem;
        Caixa = caixa;
        ComandasAtivas = pedidos;
        PostoAtivo = posto;
        TemCancelas = cancelas;
        if (_avulsoId != avulso) _produtoAvulso = null;
        _avulsoId = avulso;
        _tetoAvulso = teto;
        AvulsoLigado = avulso is not null;
        Recalcular();
        FocoBusca?.Invoke();
    });

    /// <summary>Abre as gavetas deste computador sem segurar a tela; sem gaveta, nada acontece.</summary>
    public static void AbrirGavetaSemEsperar() => _ = Hub.AbrirGavetaAsync();

    // ---------------------------------------------------------------- caixa

    [RelayCommand]
    private async Task AbrirCaixa()
    {
        if (CaixaAberto || Carregando) return;
        if (!Numero.TentarLer(TrocoInicial, out var valor) || valor < 0)
        {
            Aviso = "Troco inicial inválido.";
            return;
        }
        var terminal = Sessao.Terminal;
        var usuario = Sessao.UsuarioId;
        Carregando = true;
        try
        {
            // Relido depois de abrir, para vir com quem abriu.
            Caixa = await Task.Run(() =>
            {
                var servico = new CaixaServico();
                servico.Abrir(terminal, valor, usuario);
                return servico.ObterAberto(terminal);
            });
            TrocoInicial = "";
            Aviso = "";
            Mensagem = $"Caixa aberto com troco de {valor.ToString("C2", PtBr)}.";
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex, "O caixa não foi aberto.");
        }
        finally { Carregando = false; }
        CarrinhoMudou();
        FocoBusca?.Invoke();
    }

    // ---------------------------------------------------------------- itens

    /// <summary>Código + Enter: "código", "3*código" (quantidade) ou "0,350*código" (peso).</summary>
    [RelayCommand]
    private async Task Lancar()
    {
        var texto = (Busca ?? "").Trim();
        if (texto.Length == 0 || !CaixaAberto) return;
        Aviso = "";

        decimal? vezes = null;
        var codigo = texto;
        var estrela = texto.IndexOf('*');
        if (estrela >= 0)
        {
            if (!Numero.TentarLer(texto[..estrela], out var q) || q <= 0)
            {
                Aviso = "Quantidade inválida antes do *.";
                return;
            }
            vezes = q;
            codigo = texto[(estrela + 1)..].Trim();
            if (codigo.Length == 0)
            {
                Aviso = "Digite o código depois do *.";
                return;
            }
        }

        try
        {
            var leitura = await Task.Run(() => ResolvedorCodigo.Ler(codigo));
            if (leitura?.Produto is { } produto)
            {
                if (await AdicionarAsync(produto, vezes, leitura)) Busca = "";
            }
            else if (leitura?.Interno is { Tipo: TipoCodigoInterno.Comanda } interno)
            {
                // Cartão da comanda lido no campo do código: cobra a comanda.
                Busca = "";
                await BuscarPedidoAsync(interno.Id.ToString(CultureInfo.InvariantCulture));
            }
            else if (await ProcurarAsync(codigo) is { } achado)
            {
                if (await AdicionarAsync(achado, vezes, null)) Busca = "";
            }
            else
            {
                Aviso = $"Não achei o código {codigo}." + (AvulsoLigado ? " Para vender sem cadastro, use o item avulso." : "");
            }
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
        FocoBusca?.Invoke();
    }

    /// <summary>
    /// O que o código não achou: número é o código de balança de um produto pesável; texto é a busca pelo nome,
    /// com a lista para escolher quando acha mais de um.
    /// </summary>
    private async Task<Produto?> ProcurarAsync(string texto)
    {
        if (texto.All(char.IsAsciiDigit))
            return await Task.Run(() => _consulta.ProdutoPorCodigoBalanca(texto));

        var lista = await Task.Run(() => new ProdutoServico().Listar(texto, limite: 50));
        return lista.Count switch
        {
            0 => null,
            1 => lista[0],
            _ => SelecionarProdutoWindow.Escolher(lista),
        };
    }

    private static bool Pesavel(Produto p) => p.Pesavel || p.Unidade is "KG" or "G";

    /// <summary>Põe o produto na venda conforme a leitura: etiqueta de balança, embalagem, rebaixa ou unidade.</summary>
    private async Task<bool> AdicionarAsync(Produto p, decimal? vezes, LeituraCodigo? leitura)
    {
        if (p.Tipo == TipoProduto.GradePai)
        {
            Aviso = $"Escolha a cor ou o tamanho de \"{p.Nome}\".";
            return false;
        }

        ItemCarrinho linha;
        if (leitura?.TotalFixo is { } valor)
        {
            // Etiqueta de balança com preço: pesável paga o valor da etiqueta; unidade sai com o valor impresso em cada uma.
            linha = Pesavel(p)
                ? new ItemCarrinho { Produto = p, Quantidade = leitura.Quantidade, PrecoUnitario = p.PrecoVenda, TotalFixo = valor }
                : new ItemCarrinho { Produto = p, Quantidade = Math.Max(1, Math.Truncate(vezes ?? 1)), PrecoUnitario = valor, ValorImpresso = valor };
        }
        else if (leitura?.Tipo == TipoLeitura.BalancaPeso)
        {
            linha = new ItemCarrinho { Produto = p, Quantidade = leitura.Quantidade, PrecoUnitario = p.PrecoVenda, Pesado = true };
        }
        else if (vezes is null && Pesavel(p))
        {
            // Pesável sem peso digitado: a balança deste computador pesa; sem ela, o operador digita.
            if (await PesarAsync(p) is not { } peso) return false;
            linha = new ItemCarrinho { Produto = p, Quantidade = peso.Quantidade, PrecoUnitario = p.PrecoVenda, Pesado = peso.DaBalanca };
        }
        else
        {
            var embalagem = leitura?.Codigo;
            var quantidade = (leitura?.Quantidade is decimal lida and > 0 ? lida : 1m) * (vezes ?? 1m);
            var rebaixa = leitura?.Rebaixa?.Id;
            // O mesmo produto na mesma embalagem soma na linha que já está na venda.
            var igual = rebaixa is null
                ? Itens.FirstOrDefault(i => !i.Avulso && !i.QuantidadeTravada && i.ValorImpresso is null && i.EtiquetaRebaixaId is null
                                            && i.Produto.Id == p.Id && i.Embalagem?.Id == embalagem?.Id)
                : null;
            if (igual is not null)
            {
                igual.Quantidade += quantidade;
                Selecionado = igual;
                Mensagem = $"{Numero.Qtd(igual.Quantidade)} {p.Unidade} × {igual.Descricao}";
                CarrinhoMudou();
                return true;
            }
            linha = new ItemCarrinho
            {
                Produto = p, Embalagem = embalagem, Quantidade = quantidade, PrecoUnitario = p.PrecoVenda, EtiquetaRebaixaId = rebaixa,
            };
        }

        Itens.Add(linha);
        Selecionado = linha;
        Mensagem = $"{Numero.Qtd(linha.Quantidade)} {p.Unidade} × {linha.Descricao}";
        CarrinhoMudou();
        return true;
    }

    private static async Task<(decimal Quantidade, bool DaBalanca)?> PesarAsync(Produto p)
    {
        var temBalanca = await Task.Run(() => Hub.Possui(TipoDispositivo.Balanca));
        if (temBalanca)
        {
            var lido = await Hub.LerPesoAsync();
            // Leitura nula, zerada ou instável cai no peso digitado.
            if (lido is > 0) return (Math.Round(lido.Value, 3), true);
        }
        var digitado = PromptWindow.Pedir("Peso — " + p.Nome,
            temBalanca
                ? "A balança não respondeu ou o peso está zerado/instável. Digite o peso."
                : "Produto vendido por peso e nenhuma balança configurada neste computador (Dispositivos). Digite o peso ou use 0,350*código.",
            "PESO (" + (p.Unidade is "KG" or "G" ? "KG" : p.Unidade) + ")");
        if (digitado?.Valor is not { } q) return null;
        if (q <= 0) throw new RegraNegocioException("O peso deve ser maior que zero.");
        return (Math.Round(q, 3), false);
    }

    [RelayCommand]
    private async Task LancarAvulso()
    {
        if (!CaixaAberto) return;
        Aviso = "";
        if (_avulsoId is not { } id)
        {
            Aviso = "O item avulso está desligado nesta loja. Cadastre o produto para vender.";
            return;
        }
        if (!Numero.TentarLer(AvulsoValor, out var valor) || valor <= 0)
        {
            Aviso = "Informe o valor do item avulso.";
            FocoAvulso?.Invoke();
            return;
        }
        valor = Math.Round(valor, 2);
        var descricao = ItemAvulso.Descricao(AvulsoDescricao);
        try
        {
            _produtoAvulso ??= await Task.Run(() => new ProdutoServico().Obter(id))
                ?? throw new RegraNegocioException("O produto do item avulso não foi encontrado. Confira as opções do caixa.");
            // Acima do teto, o valor livre precisa da liberação de quem pode alterar preço.
            if (_tetoAvulso > 0 && valor > _tetoAvulso && _autorizadoPorId is null
                && Autorizacao.Nivel(new PermissaoChave(Perm.VendaPreco)) != NivelPermissao.LIBERAR)
            {
                var supervisor = Autorizacao.SolicitarPermissao(new PermissaoChave(Perm.VendaPreco), "Item avulso acima do limite",
                    $"{descricao} · {valor.ToString("C2", PtBr)} (limite {_tetoAvulso.ToString("C2", PtBr)})");
                if (supervisor is null) return;
                _autorizadoPorId = supervisor;
            }
            var linha = new ItemCarrinho
            {
                Produto = _produtoAvulso, Avulso = true, DescricaoAvulsa = descricao, DescricaoFixa = descricao,
                Quantidade = 1, PrecoUnitario = valor,
            };
            Itens.Add(linha);
            Selecionado = linha;
            AvulsoDescricao = "";
            AvulsoValor = "";
            Mensagem = $"Item avulso: {descricao} · {valor.ToString("C2", PtBr)}";
            CarrinhoMudou();
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
        FocoBusca?.Invoke();
    }

    /// <summary>Del: tira a linha da venda. Item digitado pode pedir supervisor; comanda e abastecimento só saem desta venda.</summary>
    [RelayCommand]
    private void Remover()
    {
        if (Selecionado is not { } linha) return;
        if (linha.PedidoItemId is not null)
        {
            if (!Dialogo.Confirmar($"Tirar {_referenciaPedido} desta venda? Todos os itens dela saem juntos; a comanda continua em aberto."))
                return;
            TirarPedido();
        }
        else
        {
            if (linha.AbastecimentoId is null
                && !LiberarCancelamento($"{Numero.Qtd(linha.Quantidade)} × {linha.Descricao} ({linha.Total.ToString("C2", PtBr)})"))
                return;
            Itens.Remove(linha);
        }
        Selecionado = Itens.LastOrDefault();
        Mensagem = $"Cancelado: {linha.Descricao}";
        CarrinhoMudou();
        FocoBusca?.Invoke();
    }

    [RelayCommand]
    private void Mais()
    {
        if (Selecionado is not { } linha || Travada(linha)) return;
        linha.Quantidade += linha.Passo;
        CarrinhoMudou();
    }

    [RelayCommand]
    private void Menos()
    {
        if (Selecionado is not { } linha || Travada(linha)) return;
        // Abaixo de um passo a linha sai, com a mesma liberação do Del.
        if (linha.Quantidade - linha.Passo <= 0)
        {
            Remover();
            return;
        }
        linha.Quantidade -= linha.Passo;
        CarrinhoMudou();
    }

    /// <summary>A quantidade da linha não se muda no + e −: avisa o operador.</summary>
    private bool Travada(ItemCarrinho linha)
    {
        if (linha.QuantidadeTravada)
            Aviso = "A quantidade desta linha vem da comanda, da bomba, da etiqueta ou da balança. Para mudar, cancele a linha (Del).";
        return linha.QuantidadeTravada;
    }

    /// <summary>Cancelar item: passa direto ou pede o supervisor, conforme a permissão e a regra do PDV.</summary>
    private static bool LiberarCancelamento(string detalhe)
    {
        try
        {
            var chave = new PermissaoChave(Perm.VendaCancelarItem);
            if (Autorizacao.Nivel(chave) == NivelPermissao.LIBERAR) return true;
            return Autorizacao.SolicitarPermissao(chave, "Cancelar item da venda", detalhe) is not null;
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
            return false;
        }
    }

    [RelayCommand]
    private void Descartar()
    {
        if (Itens.Count > 0)
        {
            if (!Dialogo.Confirmar("Descartar a venda em andamento? Comanda e abastecimentos continuam em aberto."))
                return;
            if (Itens.Any(i => !i.DaOrigem) && !LiberarCancelamento($"Venda descartada · {Total.ToString("C2", PtBr)}"))
                return;
        }
        NovaVenda();
        Mensagem = "Venda descartada.";
        FocoBusca?.Invoke();
    }

    // ---------------------------------------------------------------- comanda e abastecimentos

    /// <summary>F3: o número da comanda, a senha do dia ou o nº do pedido.</summary>
    [RelayCommand]
    private async Task BuscarComanda()
    {
        var termo = (Comanda ?? "").Trim();
        if (termo.Length == 0 || !ComandasAtivas || !CaixaAberto) return;
        Aviso = "";
        await BuscarPedidoAsync(termo);
    }

    private async Task BuscarPedidoAsync(string termo)
    {
        try
        {
            var achados = await Task.Run(() => _consulta.BuscarPedidos(termo));
            if (achados.Count == 0)
            {
                Aviso = $"Nenhuma comanda ou pedido em aberto com \"{termo}\".";
                return;
            }
            var pedido = achados.Count == 1
                ? achados[0]
                : PdvEscolhaWindow.Escolher("Escolha o pedido", $"Mais de um pedido em aberto com \"{termo}\".", achados,
                    p => PdvConsultaServico.ReferenciaPedido(p) + (string.IsNullOrWhiteSpace(p.ClienteNome) ? "" : " · " + p.ClienteNome),
                    p => p.Total.ToString("C2", PtBr));
            if (pedido is null) return;
            await CarregarPedidoAsync(pedido.Id);
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
    }

    /// <summary>Traz a comanda ou o pedido para a venda (Pedidos › Cobrar chega aqui).</summary>
    public async Task CarregarPedidoAsync(int pedidoId)
    {
        try
        {
            var pedido = await Task.Run(() => _consulta.ObterPedido(pedidoId));
            if (pedido is null)
            {
                Aviso = $"Pedido nº {pedidoId} não encontrado.";
                return;
            }
            var referencia = PdvConsultaServico.ReferenciaPedido(pedido);
            if (!pedido.EmAberto)
            {
                Aviso = pedido.Status == StatusPedido.Cancelado ? $"{referencia} foi cancelado." : $"{referencia} já foi pago.";
                return;
            }
            if (_pedidoId is { } atual && atual != pedido.Id
                && !Dialogo.Confirmar($"Esta venda já cobra {_referenciaPedido}. Trocar por {referencia}?"))
                return;

            TirarPedido();
            foreach (var i in pedido.Itens.Where(i => i.Status != StatusItemPedido.Cancelado && i.Produto is not null).OrderBy(i => i.Id))
                Itens.Add(new ItemCarrinho
                {
                    Produto = i.Produto!, Quantidade = i.Quantidade, PrecoUnitario = i.PrecoUnitario, TotalFixo = i.Total,
                    DescricaoFixa = i.Descricao, PedidoItemId = i.Id,
                });
            _pedidoId = pedido.Id;
            _referenciaPedido = referencia;
            _taxaPedido = pedido.TaxaEntrega;
            _descontoPedido = pedido.Desconto;
            Comanda = "";
            Aviso = "";
            Mensagem = $"{referencia} na venda: {pedido.Total.ToString("C2", PtBr)}.";
            CarrinhoMudou();
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
        FocoBusca?.Invoke();
    }

    /// <summary>Tira da venda as linhas da comanda (a comanda continua em aberto).</summary>
    private void TirarPedido()
    {
        foreach (var l in Itens.Where(i => i.PedidoItemId is not null).ToList()) Itens.Remove(l);
        _pedidoId = null;
        _referenciaPedido = null;
        _taxaPedido = 0;
        _descontoPedido = 0;
    }

    /// <summary>F5: os abastecimentos pendentes da pista.</summary>
    [RelayCommand]
    private async Task Abastecimentos()
    {
        if (!PostoAtivo || !CaixaAberto) return;
        try
        {
            var pendentes = (await Task.Run(() => _consulta.AbastecimentosPendentes()))
                .Where(a => !Itens.Any(i => i.AbastecimentoId == a.Id)).ToList();
            if (pendentes.Count == 0)
            {
                Mensagem = "Nenhum abastecimento pendente.";
                return;
            }
            if (PdvAbastecimentosWindow.Escolher(pendentes) is { Count: > 0 } ids)
                await CarregarAbastecimentosAsync(ids);
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
        FocoBusca?.Invoke();
    }

    /// <summary>Traz os abastecimentos para a venda (o Posto › Cobrar chega aqui).</summary>
    public async Task CarregarAbastecimentosAsync(IReadOnlyList<int> ids)
    {
        var novos = ids.Where(id => !Itens.Any(i => i.AbastecimentoId == id)).Distinct().ToList();
        if (novos.Count == 0) return;
        try
        {
            var lista = await Task.Run(() => _consulta.ObterAbastecimentos(novos));
            foreach (var a in lista)
                Itens.Add(new ItemCarrinho
                {
                    Produto = a.Produto, Quantidade = a.Litros, PrecoUnitario = a.PrecoLitro, TotalFixo = a.Total,
                    DescricaoFixa = $"{a.Produto.Nome} · bico {a.Bico}", AbastecimentoId = a.Id,
                });
            Aviso = lista.Count < novos.Count ? "Algum abastecimento já foi cobrado ou cancelado e ficou de fora." : "";
            Mensagem = $"{lista.Count} abastecimento(s) na venda: {lista.Sum(a => a.Total).ToString("C2", PtBr)}.";
            CarrinhoMudou();
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
        FocoBusca?.Invoke();
    }

    // ---------------------------------------------------------------- pagamento

    /// <summary>F4, F6, F7, F8, F9 e F11: a forma de pagamento (nome do membro de FormaPagamento).</summary>
    [RelayCommand]
    private void EscolherForma(string? nome)
    {
        if (!Enum.TryParse<FormaPagamento>(nome, out var forma)) return;
        Forma = forma;
    }

    partial void OnFormaChanged(FormaPagamento value)
    {
        Aviso = "";
        if (value == FormaPagamento.Fiado) _ = ConferirFiadoAsync();
    }

    partial void OnClienteChanged(Cliente? value)
    {
        // O preço pode ser do cliente (promoção de um cliente só).
        CarrinhoMudou();
        if (Forma == FormaPagamento.Fiado) _ = ConferirFiadoAsync();
    }

    /// <summary>O limite do fiado do cliente escolhido, avisado antes do F10.</summary>
    private async Task ConferirFiadoAsync()
    {
        if (Cliente is not { } cliente || Total <= 0) return;
        var valor = Total;
        var usuario = Sessao.UsuarioId;
        try
        {
            await Task.Run(() =>
            {
                using var db = Banco.Criar();
                Creditos.Atual.ValidarLimite(db, cliente, valor, usuario, null);
            });
        }
        catch (RegraNegocioException ex)
        {
            Aviso = ex.Message;
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
    }

    /// <summary>F11: confere o vale-troca digitado ou lido.</summary>
    [RelayCommand]
    private async Task ConsultarVale()
    {
        var codigo = ValeTrocaServico.Normalizar(CodigoVale);
        if (codigo is null)
        {
            InfoVale = "Escaneie ou digite o código do vale-troca.";
            return;
        }
        try
        {
            var vale = await Task.Run(() => new ValeTrocaServico().ConsultarParaUso(codigo));
            CodigoVale = vale.Codigo;
            InfoVale = $"Saldo {vale.Saldo.ToString("C2", PtBr)}"
                + (vale.ValidoAte is { } ate ? $" · válido até {ate:dd/MM/yyyy}" : "")
                + (vale.Saldo < Total ? $" · faltam {(Total - vale.Saldo).ToString("C2", PtBr)}: use várias formas (F12)" : "");
        }
        catch (RegraNegocioException ex)
        {
            InfoVale = ex.Message;
        }
        catch (Exception ex)
        {
            ErroPdv.Mostrar(ex);
        }
    }

    /// <summary>F10 (ou Enter no valor recebido): fecha a venda na forma escolhida.</summary>
    [RelayCommand]
    private Task Finalizar() => FecharAsync(null, null);

    /// <summary>F12: várias formas na tela de pagamento; confirmada, a venda fecha com elas.</summary>
    [RelayCommand]
    private async Task VariasFormas()
    {
        if (!CaixaAberto || Itens.Count == 0 || _finalizando) return;
        if (!await AtualizarPreviaAsync()) return;
        var resultado = PdvPagamentoWindow.Abrir(Total, Cliente, Forma);
        if (resultado is null)
        {
            FocoBusca?.Invoke();
            return;
        }
        await FecharAsync(resultado.Pagamentos, resultado.ClienteFiado);
    }

    private async Task FecharAsync(IReadOnlyList<PagamentoNovo>? pagamentos, Cliente? clienteFiado)
    {
        if (_finalizando) return;
        if (!CaixaAberto)
        {
            Aviso = "Abra o caixa para vender.";
            return;
        }
        if (Itens.Count == 0)
        {
            Aviso = "Lance ao menos um item.";
            return;
        }
        _finalizando = true;
        Aviso = "";
        try
        {
            // O total cobrado é o que o servidor calcula agora, e é esse que vai como total visto.
            if (!await AtualizarPreviaAsync()) return;
            var total = Total;
            pagamentos ??= PagamentoUnico(total);
            if (pagamentos is null) return;

            // O limite do fiado o servidor confere ao finalizar.
            var cliente = clienteFiado ?? Cliente;
            if (cliente is null && pagamentos.Any(p => p.Forma == FormaPagamento.Fiado))
            {
                Aviso = "Na venda fiado, escolha o cliente (F9).";
                return;
            }

            if (await EnviarAsync(pagamentos, cliente, total) is { } venda)
                Concluir(venda, pagamentos);
        }
        catch (Exception ex)
        {
            // A chave continua a mesma: repetir o F10 devolve a venda se ela chegou a ser gravada.
            ErroPdv.Mostrar(ex, "Se a venda não aparecer no caixa, finalize de novo (F10): a mesma venda não é gravada duas vezes.");
        }
        finally
        {
            _finalizando = false;
            FocoBusca?.Invoke();
        }
    }

    /// <summary>O pagamento único pelo total, na forma escolhida; <c>null</c> com o aviso quando falta algo.</summary>
    private List<PagamentoNovo>? PagamentoUnico(decimal total)
    {
        switch (Forma)
        {
            case FormaPagamento.Dinheiro:
                var recebido = total;
                if (!string.IsNullOrWhiteSpace(ValorRecebido))
                {
                    if (!Numero.TentarLer(ValorRecebido, out recebido) || recebido < 0)
                    {
                        Aviso = "Valor recebido inválido.";
                        return null;
                    }
                    recebido = Math.Round(recebido, 2);
                }
                if (recebido < total)
                {
                    Aviso = $"O valor recebido ({recebido.ToString("C2", PtBr)}) é menor que o total ({total.ToString("C2", PtBr)}).";
                    return null;
                }
                // O que passa do total volta como troco (VendaServico tira do dinheiro).
                return [new PagamentoNovo(FormaPagamento.Dinheiro, recebido, recebido)];

            case FormaPagamento.Debito:
            case FormaPagamento.Credito:
                var parcelas = 1;
                if (Forma == FormaPagamento.Credito
                    && (!int.TryParse((Parcelas ?? "").Trim(), out parcelas) || parcelas < 1 || parcelas > 24))
                {
                    Aviso = "Parcelas: de 1 a 24.";
                    return null;
                }
                return [new PagamentoNovo(Forma, total, null, Limpo(Bandeira), Limpo(Nsu), parcelas)];

            case FormaPagamento.ValeTroca:
                var codigo = ValeTrocaServico.Normalizar(CodigoVale);
                if (codigo is null)
                {
                    Aviso = "Escaneie ou digite o código do vale-troca (F11).";
                    return null;
                }
                return [new PagamentoNovo(FormaPagamento.ValeTroca, total, CodigoVale: codigo)];

            default:
                return [new PagamentoNovo(Forma, total)];
        }
    }

    private static string? Limpo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Manda a venda ao servidor. Preço mudado pergunta se cobra o total mostrado; liberação de supervisor pedida
    /// pelo servidor abre a autorização e tenta de novo com ela.
    /// </summary>
    private async Task<Venda?> EnviarAsync(IReadOnlyList<PagamentoNovo> pagamentos, Cliente? cliente, decimal total)
    {
        var aceitarMostrado = false;
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            var requisicao = Requisicao(pagamentos, cliente, total, aceitarMostrado);
            try
            {
                return await Task.Run(() => new VendaServico().Finalizar(requisicao));
            }
            catch (PrecoMudouException ex) when (!aceitarMostrado)
            {
                var escolha = Dialogo.Pergunta(ex.Message
                    + $"\n\nSim: cobrar o total que estava na tela ({total.ToString("C2", PtBr)})."
                    + $"\nNão: atualizar a venda com o preço de agora ({ex.TotalNovo.ToString("C2", PtBr)}).");
                if (escolha == true)
                {
                    aceitarMostrado = true;
                    continue;
                }
                if (escolha == false) await AtualizarOrigemAsync(ex.Message);
                return null;
            }
            catch (PrecoMudouException ex)
            {
                await AtualizarOrigemAsync(ex.Message);
                return null;
            }
            catch (RegraNegocioException ex) when (_autorizadoPorId is null
                && ex.Message.Contains("supervisor", StringComparison.OrdinalIgnoreCase))
            {
                var supervisor = Autorizacao.SolicitarPermissao(new PermissaoChave(Perm.VendaPreco), "Liberar a venda", ex.Message);
                if (supervisor is null) return null;
                _autorizadoPorId = supervisor;
            }
        }
        return null;
    }

    /// <summary>O preço mudou: relê a comanda e os abastecimentos e recalcula a prévia, para o operador conferir.</summary>
    private async Task AtualizarOrigemAsync(string motivo)
    {
        var abastecimentos = Itens.Where(i => i.AbastecimentoId is not null).Select(i => i.AbastecimentoId!.Value).ToList();
        if (_pedidoId is { } pedido) await CarregarPedidoAsync(pedido);
        if (abastecimentos.Count > 0)
        {
            foreach (var l in Itens.Where(i => i.AbastecimentoId is not null).ToList()) Itens.Remove(l);
            await CarregarAbastecimentosAsync(abastecimentos);
        }
        await AtualizarPreviaAsync();
        Aviso = motivo + " A venda foi atualizada: confira o total e finalize de novo (F10).";
    }

    private VendaRequisicao Requisicao(IReadOnlyList<PagamentoNovo> pagamentos, Cliente? cliente, decimal total, bool aceitarMostrado) => new()
    {
        Chave = _chave,
        CaixaId = Caixa!.Id,
        UsuarioId = Sessao.UsuarioId,
        Itens = ItensDigitados().Select(x => x.Item).ToList(),
        Pagamentos = pagamentos,
        ClienteId = cliente?.Id,
        Pedidos = _pedidoId is { } pedido ? [new CobrancaPedido(pedido)] : [],
        AbastecimentoIds = Itens.Where(i => i.AbastecimentoId is not null).Select(i => i.AbastecimentoId!.Value).ToList(),
        AutorizadoPorId = _autorizadoPorId,
        TotalEsperado = total,
        MomentoPreco = _momentoPreco,
        AceitarTotalMostrado = aceitarMostrado,
    };

    /// <summary>Venda gravada: gaveta, saída controlada, cupom e uma venda nova na tela.</summary>
    private void Concluir(Venda venda, IReadOnlyList<PagamentoNovo> pagamentos)
    {
        NovaVenda();
        Mensagem = $"Venda nº {venda.Id} concluída · {venda.Total.ToString("C2", PtBr)}"
            + (venda.Troco > 0 ? $" · TROCO {venda.Troco.ToString("C2", PtBr)}" : "");
        if (pagamentos.Any(p => p.Forma == FormaPagamento.Dinheiro)) AbrirGavetaSemEsperar();
        Hub.LiberarSaidaAoPagarSemEsperar(venda.Id, Sessao.Usuario?.Id, texto => Mensagem += " · " + texto);
        if (Banco.Config.ImprimirCupom && Cupom.Imprimir(venda.Id) is { } erro)
            Aviso = "Cupom não impresso: " + erro;
        UltimaVenda = venda;
    }

    /// <summary>Tela limpa para a próxima venda, com chave nova.</summary>
    private void NovaVenda()
    {
        Itens.Clear();
        Selecionado = null;
        TirarPedido();
        _chave = Guid.NewGuid();
        _autorizadoPorId = null;
        _momentoPreco = null;
        Forma = FormaPagamento.Dinheiro;
        Cliente = null;
        ValorRecebido = "";
        Bandeira = "";
        Nsu = "";
        Parcelas = "1";
        CodigoVale = "";
        InfoVale = "";
        CarrinhoMudou();
    }

    // ---------------------------------------------------------------- total

    /// <summary>Os itens digitados (nem comanda nem bomba), cada um com a linha da tela de onde saiu.</summary>
    private List<(ItemCarrinho Linha, ItemVenda Item)> ItensDigitados()
        => Itens.Where(i => !i.DaOrigem).SelectMany(l => l.ParaVenda().Select(i => (l, i))).ToList();

    private void CarrinhoMudou()
    {
        _subtotalTipado = null;
        Recalcular();
        _ = AtualizarPreviaAsync();
    }

    /// <summary>Total da tela: itens digitados pela prévia (ou pela conta local enquanto ela não volta) + comanda + bomba.</summary>
    private void Recalcular()
    {
        var tipados = _subtotalTipado ?? Itens.Where(i => !i.DaOrigem).Sum(i => i.Total);
        var origem = Itens.Where(i => i.DaOrigem).Sum(i => i.Total);
        Total = Math.Max(0, tipados + origem + _taxaPedido - _descontoPedido);
        var qtd = Itens.Count;
        TextoItens = (qtd == 1 ? "1 item" : $"{qtd} itens")
            + (_referenciaPedido is null ? "" : " · " + _referenciaPedido)
            + (_taxaPedido > 0 ? $" · entrega {_taxaPedido.ToString("C2", PtBr)}" : "")
            + (_descontoPedido > 0 ? $" · desconto {_descontoPedido.ToString("C2", PtBr)}" : "");
    }

    /// <summary>
    /// O preço dos itens digitados calculado pelo servidor (promoção, tabela, embalagem). <c>false</c> quando falhou
    /// ou quando o carrinho mudou no meio.
    /// </summary>
    private async Task<bool> AtualizarPreviaAsync()
    {
        var vez = ++_geracao;
        var pares = ItensDigitados();
        if (pares.Count == 0 || Caixa is null)
        {
            _subtotalTipado = pares.Count == 0 ? 0 : null;
            _momentoPreco = null;
            Recalcular();
            return pares.Count == 0;
        }
        var requisicao = new VendaRequisicao
        {
            Chave = _chave, CaixaId = Caixa.Id, UsuarioId = Sessao.UsuarioId,
            Itens = pares.Select(p => p.Item).ToList(), ClienteId = Cliente?.Id,
        };
        try
        {
            var previa = await Task.Run(() => new VendaServico().Previa(requisicao));
            if (vez != _geracao) return false;
            foreach (var grupo in pares.Select((p, n) => (p.Linha, Indice: n)).GroupBy(x => x.Linha))
            {
                var linha = grupo.Key;
                var precificada = previa.Linhas.FirstOrDefault(l => grupo.Any(x => x.Indice == l.Indice));
                // Valor fixo (etiqueta, avulso) não muda; o resto assume o preço unitário calculado.
                if (precificada is not null && !linha.Avulso && linha.TotalFixo is null && linha.ValorImpresso is null)
                    linha.PrecoUnitario = precificada.PrecoUnitario;
            }
            _subtotalTipado = previa.Subtotal;
            _momentoPreco = previa.MomentoUtc;
            Recalcular();
            return true;
        }
        catch (Exception ex)
        {
            if (vez != _geracao) return false;
            Aviso = ex is RegraNegocioException ? ex.Message
                : FalhaBanco.SemConexao(ex) ? "Sem conexão com o servidor de banco de dados: o total não foi conferido."
                : "Não foi possível calcular o total: " + ex.GetBaseException().Message;
            return false;
        }
    }

    // ---------------------------------------------------------------- atalhos

    /// <summary>Ctrl+T: devolução ou troca.</summary>
    [RelayCommand]
    private void Devolucao()
    {
        PdvDevolucaoWindow.Abrir(null);
        FocoBusca?.Invoke();
    }

    /// <summary>Ctrl+L: cancelas e relés deste computador.</summary>
    [RelayCommand]
    private void Cancelas()
    {
        if (!TemCancelas) return;
        DispositivoAcionarWindow.Abrir();
        FocoBusca?.Invoke();
    }

    /// <summary>Autoatendimento: configura e abre o totem neste computador.</summary>
    [RelayCommand]
    private void Totem()
    {
        if (!TotemAtivo) return;
        TotemWindow.Iniciar(System.Windows.Application.Current?.MainWindow);
    }
}
