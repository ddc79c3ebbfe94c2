/*
 * Backs the screen where an administrator picks a business segment and switches modules on or off
 * against the store's license. CarregarAsync reads the active modules, the stored segment and the
 * license off the UI thread. AplicarLicenca then marks which items the license includes, and
 * Aplicar sets the checkboxes. Each later toggle runs AtualizarEstado, which compares the screen
 * with _salvos and _segmentoSalvo to set Alterado, the summary and the notice. _montando silences
 * the per-item handler during bulk changes, so the recalculation runs once at the end. Salvar
 * confirms turn-offs, persists, and raises the static ModulosAlterados event.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

public partial class ModulosViewModel : PaginaViewModel
{
    /// <summary>Avisa os outros módulos que o conjunto foi salvo.</summary>
    public static event Action? ModulosAlterados;

    /// <summary>
    /// The event is static, so every subscriber hears it whichever instance raises it: after a
    /// save, after a license change, and when a reload finds the active set changed elsewhere.
    /// </summary>
    public static void NotificarAlteracao() => ModulosAlterados?.Invoke();

    public override string Titulo => "Módulos e segmento";
    public override string Descricao => "Licença da loja, tipo de negócio e módulos ativos";

    /// <summary>
    /// Read from the session on each access rather than stored.
    /// </summary>
    public bool EhAdministrador => Sessao.EhAdministrador;

    public ObservableCollection<SegmentoOpcao> Segmentos { get; } = [];
    public ObservableCollection<ModuloOpcao> Itens { get; } = [];

    /// <summary>
    /// Set only inside Aplicar; it stays null when the stored segment key matches no option.
    /// </summary>
    [ObservableProperty] private SegmentoOpcao? _segmentoSelecionado;
    /// <summary>
    /// Drives the CanExecute of Salvar and Descartar, so both stay disabled while the screen
    /// matches what was saved.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SalvarCommand), nameof(DescartarCommand))]
    private bool _alterado;
    [ObservableProperty] private bool _carregado;
    [ObservableProperty] private string _aviso = "";
    [ObservableProperty] private string _resumo = "";

    /// <summary>
    /// Keys as last loaded or saved. This is the baseline for Alterado, the target of Descartar,
    /// and the value that modules outside the license fall back to in Aplicar.
    /// </summary>
    private HashSet<string> _salvos = [];
    private string? _segmentoSalvo;
    /// <summary>
    /// While true, Ativo changes skip AtualizarEstado, so a bulk update recalculates once instead
    /// of once per item.
    /// </summary>
    private bool _montando;

    // ---------- Licença ----------

    private LicencaPainelViewModel? _licenca;
    /// <summary>
    /// Cached for FalarSobreModulo; both remain null until the first load applies a license.
    /// </summary>
    private SituacaoLicenca? _situacao;
    private string? _loja;

    /// <summary>Painel da licença, criado no primeiro acesso.</summary>
    public LicencaPainelViewModel Licenca => _licenca ??= CriarPainel();

    /// <summary>
    /// License key entry is blocked while there are unsaved changes. A license change reloads
    /// through CarregarAsync, and Aplicar would then overwrite the pending checkboxes with the
    /// saved state.
    /// </summary>
    private LicencaPainelViewModel CriarPainel()
    {
        var painel = new LicencaPainelViewModel();
        painel.LicencaAlterada += AposAlterarLicencaAsync;
        painel.AntesDeInserir = () =>
        {
            if (!Alterado) return true;
            Dialogo.Info("Salve ou descarte as alterações dos módulos antes de inserir a chave de licença.");
            return false;
        };
        return painel;
    }

    /// <summary>O que a licença lê do banco, de uma vez.</summary>
    private sealed record LeituraLicenca(SituacaoLicenca Situacao, string? Loja, BitmapImage Qr);

    /// <summary>
    /// Runs inside the Task.Run of CarregarAsync. If reading the store name throws, the error is
    /// swallowed and loja stays null, but the QR image is still generated.
    /// </summary>
    private static LeituraLicenca LerLicenca()
    {
        var situacao = Modulos.Licenca;
        string? loja = null;
        try { loja = new ConfiguracaoServico().Obter("empresa.nome"); } catch { }
        return new LeituraLicenca(situacao, loja, LicencaPainelViewModel.GerarQr(situacao, loja));
    }

    /// <summary>Os módulos recomendados pelo segmento que a licença não inclui.</summary>
    private string RecomendadosForaDaLicenca(SegmentoOpcao segmento)
    {
        // Returns an empty string when every recommended module is included, so nothing is
        // appended to the notice. With one excluded module named A, it appends the singular
        // sentence naming A; with two, it joins them as "A, B" and uses the plural verb.
        var fora = Itens.Where(m => !m.Incluido && segmento.Modulos.Contains(m.Chave)).Select(m => m.Nome).ToList();
        return fora.Count == 0
            ? ""
            : $" O tipo \"{segmento.Nome}\" recomenda também {string.Join(", ", fora)}, " +
              $"que {(fora.Count == 1 ? "não está incluído" : "não estão incluídos")} na sua licença.";
    }

    /// <summary>Resumo com os módulos que ficaram ligados fora da licença (o resumo base vem de AtualizarEstado).</summary>
    private string ResumoForaDaLicenca()
    {
        // Counts modules still switched on although the license excludes them: 0 gives "", 1 gives
        // " · 1 fora da licença", 3 gives " · 3 fora da licença".
        var fora = Itens.Count(m => m.LigadoSemLicenca);
        return fora switch { 0 => "", 1 => " · 1 fora da licença", _ => $" · {fora} fora da licença" };
    }

    /// <summary>Só as chaves conhecidas do catálogo entram como ligadas da loja.</summary>
    private static HashSet<string> LigadosDaLoja() =>
        Modulos.Ligados.Where(l => Modulos.Todos.Any(t => t.Chave == l)).ToHashSet();

    /// <summary>Atualiza o painel e, em cada módulo, se está incluído e o selo pelo que a licença faz valer.</summary>
    private void AplicarLicenca(LeituraLicenca l)
    {
        // Cached before the items change so FalarSobreModulo uses the same license that the items
        // show.
        _situacao = l.Situacao;
        _loja = l.Loja;
        Licenca.Atualizar(l.Situacao, l.Loja, l.Qr);
        _montando = true;
        try
        {
            // Only Incluido and Selo change here; Ativo is left for Aplicar, which reads Incluido
            // and so must run after this.
            foreach (var item in Itens)
            {
                // Sem licença disponível, nenhum módulo fica de fora.
                item.Incluido = !l.Situacao.Disponivel || l.Situacao.Inclui(item.Chave);
                // When no license is available, every item counts as included and shows no badge.
                item.Selo = l.Situacao.Disponivel ? LicencaTextos.Selo(l.Situacao, item.Incluido) : "";
            }
        }
        finally { _montando = false; }
    }

    /// <summary>
    /// Reloads first so the items reflect the new license. The notice is set last because
    /// CarregarAsync clears Aviso.
    /// </summary>
    private async Task AposAlterarLicencaAsync()
    {
        await CarregarAsync();
        NotificarAlteracao();
        Aviso = "Licença atualizada. O menu deste computador já mudou; nos outros computadores e no acesso pelo celular, a mudança aparece em até 2 minutos.";
    }

    /// <summary>
    /// Builds the segment and module options once from the catalog. In a segment's module line, a
    /// key missing from the catalog is shown as the raw key.
    /// </summary>
    public ModulosViewModel()
    {
        foreach (var segmento in Modulos.Segmentos)
            Segmentos.Add(new SegmentoOpcao(segmento.Chave, segmento.Nome, IconeSegmento(segmento.Chave),
                DescricaoSegmento(segmento.Chave),
                string.Join(" · ", segmento.Modulos.Select(m => Modulos.Todos.FirstOrDefault(t => t.Chave == m)?.Nome ?? m)),
                segmento.Modulos));

        foreach (var modulo in Modulos.Todos)
        {
            var item = new ModuloOpcao(modulo.Chave, modulo.Nome, modulo.Descricao,
                IconeModulo(modulo.Chave), Recursos(modulo.Chave), PublicoModulo(modulo.Chave),
                ObservacaoModulo(modulo.Chave));
            // Recalculates only for Ativo changes made outside a bulk update; changes to Incluido,
            // Selo or Recomendado are ignored.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ModuloOpcao.Ativo) || _montando) return;
                AtualizarEstado();
            };
            Itens.Add(item);
        }
    }

    /// <summary>
    /// The database work runs in Task.Run, and the results are applied to the collections after the
    /// await.
    /// </summary>
    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        try
        {
            var (ligados, segmento, alterou, licenca) = await Task.Run(() =>
            {
                // Comparing the active set before and after Recarregar detects changes saved from
                // another computer since the last read.
                var antes = Modulos.Ativos.ToHashSet();
                Modulos.Recarregar();
                var depois = Modulos.Ativos.ToHashSet();
                var segmentoNoBanco = new ConfiguracaoServico().Obter("empresa.segmento");
                // Tudo do banco junto: módulos ligados da loja, segmento e licença.
                return (LigadosDaLoja(), segmentoNoBanco, !depois.SetEquals(antes), LerLicenca());
            });

            // Must precede Aplicar, which decides each checkbox from the fresh Incluido value.
            AplicarLicenca(licenca);
            // Assigned before Aplicar because Aplicar reads _salvos for modules outside the
            // license.
            _salvos = ligados;
            _segmentoSalvo = segmento;
            Aviso = "";
            Aplicar(ligados, segmento, recomendados: false);

            if (alterou)
            {
                NotificarAlteracao();
                Aviso = "Os módulos foram alterados em outro computador; o menu já foi atualizado.";
            }
        }
        finally
        {
            // Set even when the load throws, so the screen leaves its loading state either way.
            Carregado = true;
        }
    });

    [RelayCommand]
    private void EscolherSegmento(SegmentoOpcao? segmento)
    {
        // A null parameter, such as a click that carries no segment, is ignored.
        if (segmento is null) return;
        if (!Sessao.EhAdministrador)
        {
            Dialogo.Info("Somente administradores podem alterar os módulos.");
            return;
        }

        // With recomendados true, modules outside the license keep their current state instead of
        // following the segment.
        Aplicar(segmento.Modulos.ToHashSet(), segmento.Chave, recomendados: true);
        // Set after Aplicar, because Aplicar clears Aviso whenever recomendados is true.
        Aviso = "Módulos recomendados para \"" + segmento.Nome + "\" marcados. Ajuste se quiser e clique em Salvar." +
                RecomendadosForaDaLicenca(segmento);
    }

    [RelayCommand]
    private void MarcarTodos(string? valor)
    {
        if (!Sessao.EhAdministrador) return;

        // "1" marks; any other value, null included, unmarks.
        var marcar = valor == "1";
        // Suppresses the per-item handler so AtualizarEstado runs once after the loop.
        _montando = true;
        try
        {
            // Só entra na marcação quem a licença inclui: "Marcar todos" nunca liga módulo fora da licença.
            foreach (var item in Itens.Where(i => i.Incluido))
                item.Ativo = marcar;
        }
        finally
        {
            _montando = false;
        }
        AtualizarEstado();
    }

    [RelayCommand(CanExecute = nameof(Alterado))]
    private void Descartar()
    {
        // Restores the saved modules and segment; modules outside the license also return to their
        // saved state through _salvos.
        Aplicar(_salvos, _segmentoSalvo, recomendados: false);
        Aviso = "Alterações descartadas.";
    }

    [RelayCommand(CanExecute = nameof(Alterado))]
    private async Task Salvar()
    {
        // Stops here when the administrator requirement fails.
        if (!Dialogo.Tentar(Sessao.ExigirAdministrador)) return;

        // Includes modules that are on but outside the license, so they stay saved until someone
        // turns them off.
        var ativos = Itens.Where(m => m.Ativo).Select(m => m.Chave).ToList();
        var segmento = SegmentoSelecionado?.Chave;

        // Only modules that were saved as on and are now off need the confirmation; newly added
        // ones do not.
        var desligando = Itens.Where(m => !m.Ativo && _salvos.Contains(m.Chave)).Select(m => m.Nome).ToList();
        if (desligando.Count > 0 && !Dialogo.Confirmar(
                $"Desligar: {string.Join(", ", desligando)}?\n\n" +
                "As telas desses módulos saem do menu (nos outros computadores e no acesso pelo celular, em até 2 minutos). " +
                "Nenhum dado é apagado: ao ligar de novo, tudo volta como estava."))
            return;

        // Totem sem comandas/pedidos: pede confirmação antes de salvar.
        if (ativos.Contains("totem") && !ativos.Contains("pedidos") &&
            !Dialogo.Confirmar("O totem gera pedidos que são acompanhados e cobrados pela tela \"Comandas e pedidos\", que está desligada.\n\nSalvar mesmo assim?"))
            return;

        await ExecutarAsync(async () =>
        {
            // Read on the UI thread before entering Task.Run.
            var usuario = Sessao.UsuarioId;
            await Task.Run(() =>
            {
                Modulos.Salvar(ativos, segmento, usuario);
                _ = Modulos.Ativos;
            });
            // The baseline changes only after Modulos.Salvar returns. AtualizarEstado then finds
            // no difference, so Alterado turns false and both commands disable.
            _salvos = ativos.ToHashSet();
            _segmentoSalvo = segmento;
            NotificarAlteracao();
            AtualizarEstado();
            Aviso = "Módulos salvos. O menu deste computador já foi atualizado; nos outros computadores e no acesso pelo celular, a mudança aparece em até 2 minutos.";
        });
    }

    [RelayCommand]
    private Task Atualizar() => CarregarAsync();

    /// <summary>
    /// For each item: if included, it is on exactly when its key is in ativos. If excluded, it
    /// keeps its current value when recomendados is true, and otherwise returns to its value in
    /// _salvos.
    /// </summary>
    private void Aplicar(IReadOnlySet<string> ativos, string? segmento, bool recomendados)
    {
        _montando = true;
        try
        {
            var escolhido = Segmentos.FirstOrDefault(s => s.Chave == segmento);
            // Exactly one segment is marked when the key matches; a null or unknown key leaves
            // none marked.
            foreach (var s in Segmentos) s.Selecionado = ReferenceEquals(s, escolhido);
            SegmentoSelecionado = escolhido;

            foreach (var item in Itens)
            {
                // Módulo fora da licença não muda pela marcação por segmento; nos demais casos volta ao que estava salvo.
                item.Ativo = item.Incluido ? ativos.Contains(item.Chave) : recomendados ? item.Ativo : _salvos.Contains(item.Chave);
                // Recommendation flags always follow the chosen segment, whatever the license
                // allows.
                item.Recomendado = escolhido is not null && escolhido.Modulos.Contains(item.Chave);
            }
        }
        finally
        {
            _montando = false;
        }
        // Called outside the guard so the recalculation sees the finished state.
        AtualizarEstado();
        // Clears the notice so EscolherSegmento can write its own message after this returns.
        if (recomendados) Aviso = "";
    }

    private void AtualizarEstado()
    {
        // A difference in either the module set or the segment key counts as a change.
        var atuais = Itens.Where(m => m.Ativo).Select(m => m.Chave).ToHashSet();
        Alterado = !atuais.SetEquals(_salvos) || SegmentoSelecionado?.Chave != _segmentoSalvo;

        // Only included modules count here. For example, 3 on with 1 excluded gives "2 módulos
        // ligados · 1 fora da licença" followed by the segment part.
        var quantos = Itens.Count(m => m.Ativo && m.Incluido);
        Resumo = (quantos switch { 0 => "Nenhum módulo ligado — o sistema fica só com vendas, caixa, estoque e cadastros.",
                                    1 => "1 módulo ligado",
                                    _ => $"{quantos} módulos ligados" }) +
                 ResumoForaDaLicenca() +
                 (SegmentoSelecionado is { } s ? " · segmento: " + s.Nome : " · segmento não definido");

        // The unsaved-changes notice is added only when no other message is showing.
        if (Alterado && Aviso.Length == 0) Aviso = "Há alterações não salvas.";
        // It is removed only when it is exactly that notice, so other messages survive a return to
        // the saved state.
        if (!Alterado && Aviso == "Há alterações não salvas.") Aviso = "";
    }

    /// <summary>
    /// Keys not listed get the default glyph.
    /// </summary>
    private static string IconeSegmento(string chave) => chave switch
    {
        "mercado" => "\uE7BF",
        "padaria" => "\uEC32",
        "restaurante" => "\uED56",
        "posto" => "\uE804",
        "farmacia" => "\uE95E",
        "roupas" => "\uE719",
        "construcao" => "\uE822",
        "servicos" => "\uEC7A",
        _ => "\uEC06",
    };

    /// <summary>
    /// Unknown segment keys get the generic text.
    /// </summary>
    private static string DescricaoSegmento(string chave) => chave switch
    {
        "mercado" => "Muitos itens, código de barras, balança, validade e reposição.",
        "padaria" => "Balcão com senha, comandas, itens pesáveis e validade curta.",
        "restaurante" => "Comandas, mesas, delivery e tela da cozinha.",
        "posto" => "Bicos, abastecimentos, medições de tanque e LMC, com loja de conveniência.",
        "farmacia" => "Lotes e validade, controle de perdas e balcão.",
        "roupas" => "Trocas com vale-troca, venda fiado e contas a receber.",
        "construcao" => "Itens fracionados, depósitos, fiado e contas a receber.",
        "servicos" => "Vendas no caixa, contas a receber e fluxo de caixa.",
        _ => "Qualquer outro comércio: comece com o financeiro e ligue o resto quando precisar.",
    };

    /// <summary>
    /// Keys not listed get the default glyph.
    /// </summary>
    private static string IconeModulo(string chave) => chave switch
    {
        "financeiro" => "\uE825",
        "estoque_avancado" => "\uE9D5",
        "pedidos" => "\uE719",
        "totem" => "\uE7F4",
        "posto" => "\uE804",
        "dispositivos" => "\uE772",
        "assistente" => "\uE99A",
        _ => "\uE74C",
    };

    /// <summary>
    /// Unknown keys get an empty feature list.
    /// </summary>
    private static string[] Recursos(string chave) => chave switch
    {
        "financeiro" =>
        [
            "Menu Financeiro: contas a pagar e a receber, com parcelas e baixas parciais (juros e desconto)",
            "Fluxo de caixa realizado e previsto por conta (caixa, banco, cartão)",
            "DRE pelo plano de contas e centros de custo",
            "Conciliação bancária por arquivo OFX do banco",
            "Painel: contas vencidas e vencendo hoje",
        ],
        "estoque_avancado" =>
        [
            "Menu Lotes e inventário: lotes com validade (vence primeiro, sai primeiro)",
            "Perdas com motivo: quebra, vencimento, furto, uso interno",
            "Inventário por contagem, com ajuste automático das diferenças",
            "Depósitos (loja, fundos, câmara fria...) e transferências entre eles; a soma dos depósitos é o estoque",
            "Painel: lotes vencendo em 7 dias e perdas do mês",
        ],
        "pedidos" =>
        [
            "Menu Comandas e pedidos: comandas por cartão/código, mesas, balcão com senha, delivery e retirada",
            "Tela da cozinha/bar por setor de preparo",
            "Celular/tablet: /app/atendimento (garçom), /app/delivery e /app/cozinha (tela de preparo)",
            "Cobrança no caixa com o pedido já carregado",
            "Painel: pedidos em aberto, prontos e aguardando pagamento",
        ],
        "totem" =>
        [
            "Menu Abrir modo totem: tela cheia de autoatendimento",
            "O cliente monta o pedido, recebe uma senha e paga no caixa",
            "Mostra os produtos marcados \"Exibir no totem\" no cadastro",
        ],
        "posto" =>
        [
            "Menu Posto: tanques, bicos e encerrantes",
            "Abastecimentos lançados pelo frentista (/app/posto) e cobrados no caixa",
            "Medições de tanque (régua) e LMC diário com perdas/sobras",
            "Automação de bombas não está incluída: exige concentrador homologado",
            "Painel: abastecimentos pendentes de cobrança",
        ],
        "dispositivos" =>
        [
            "Menu Dispositivos: cancelas, relés, sensores, catracas e leitores",
            "Drivers genéricos: HTTP, TCP, porta serial e impressora (ESC/POS)",
            "Balança no PDV para produtos pesáveis e abertura da gaveta de dinheiro",
            "Cancela/catraca que abre sozinha ao concluir a venda no caixa e botão \"Cancelas\" (Ctrl+L) no caixa",
            "Celular: /app/dispositivos (acionar cancela, catraca ou relé; somente administrador)",
            "Histórico de acionamentos e testes",
        ],
        "assistente" =>
        [
            "Menu Assistente de IA: perguntas sobre vendas, estoque e financeiro em linguagem natural",
            "Requer chave de API de um provedor de IA (cobrança por uso, com controle de custo)",
            "Não guarda a conversa nem o texto das perguntas; só quem usou, quando, tokens e custo (LGPD)",
        ],
        _ => [],
    };

    /// <summary>
    /// Any other key gets the default audience text.
    /// </summary>
    private static string PublicoModulo(string chave) => chave switch
    {
        "pedidos" => "Administrador, Operador e também o perfil Caixa",
        "posto" => "Administrador, Operador e também o perfil Caixa",
        "dispositivos" => "Somente administrador",
        _ => "Administrador e Operador",
    };

    /// <summary>
    /// Null means the module has no extra note.
    /// </summary>
    private static string? ObservacaoModulo(string chave) => chave switch
    {
        "totem" => "Funciona melhor junto com \"Comandas, mesas e delivery\".",
        "dispositivos" => "Equipamentos que exigem programa próprio do fabricante (SDK) não são controlados.",
        _ => null,
    };

    [RelayCommand]
    private void FalarSobreModulo(ModuloOpcao? modulo)
    {
        // Does nothing before the first load, since _situacao is still null until then.
        if (modulo is null || _situacao is null) return;
        Conversa.Abrir(Licencas.MensagemModulo(_loja, modulo.Nome, _situacao));
    }

    [RelayCommand]
    private void DesligarForaDaLicenca(ModuloOpcao? modulo)
    {
        // Acts only on a module that is on and outside the license.
        if (modulo is null || modulo.Incluido || !modulo.Ativo) return;
        if (!Sessao.EhAdministrador)
        {
            Dialogo.Info("Somente administradores podem alterar os módulos.");
            return;
        }
        // This fires the item handler, which runs AtualizarEstado; the notice set next replaces
        // whatever that wrote.
        modulo.Ativo = false;
        Aviso = $"\"{modulo.Nome}\" será desligado ao salvar. Para ligar de novo, a licença precisa incluir este módulo.";
    }
}
