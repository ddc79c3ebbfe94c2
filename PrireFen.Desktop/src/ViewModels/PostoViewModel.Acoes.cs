using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>Envia para a cobrança todos os abastecimentos pendentes do bico.</summary>
    public async Task CobrarPendentesDoBicoAsync(BicoPainel? card)
    {
        if (card is null) return;
        // Every pending fueling is listed and then filtered by this nozzle, so an empty result
        // raises a business error instead of opening the charge screen with nothing.
        var ids = await Task.Run(() => _s.ListarPendentes(null, false)
            .Where(a => a.BicoId == card.Bico.Id)
            .Select(a => a.Id)
            .ToList());
        if (ids.Count == 0)
            throw new RegraNegocioException($"Não há abastecimentos pendentes no bico {card.Bico.Numero}.");
        await Navegacao.CobrarAbastecimentosAsync(ids);
    }

    /// <summary>Cancela a linha informada ou, sem ela, o pendente selecionado.</summary>
    public async Task CancelarPendenteAsync(LinhaAbastecimento? l)
    {
        // The given line takes precedence over the selection; with neither, it stops here.
        var abastecimento = (l ?? PendenteSelecionado)?.Dados
            ?? throw new RegraNegocioException("Selecione o abastecimento.");
        await CancelarAbastecimentoAsync(abastecimento);
    }

    /// <summary>Converte o abastecimento em aferição: o volume volta ao tanque e não é cobrado.
    /// Exige confirmação e autorização de supervisor.</summary>
    public async Task ConverterEmAfericaoAsync(LinhaAbastecimento? l)
    {
        var abastecimento = (l ?? PendenteSelecionado)?.Dados
            ?? throw new RegraNegocioException("Selecione o abastecimento.");
        // The same text goes to the confirmation and to the supervisor request, so both show the
        // same fueling.
        var descricao = $"Nº {abastecimento.Id} · bico {abastecimento.BicoNumero} · {abastecimento.Litros:N3} L";
        if (!Dialogo.Confirmar("Transformar o abastecimento " + descricao + " em aferição?\n\nO volume volta ao tanque e não será cobrado."))
            return;

        // A null result means no authorization; nothing has been changed yet at this point.
        var sup = Autorizacao.SolicitarPermissao(new PermissaoChave("posto.afericao"), "Converter abastecimento em aferição", descricao);
        if (sup is null)
        {
            Dialogo.Info("Operação não autorizada.");
            return;
        }

        var uid = Sessao.UsuarioId;
        await Task.Run(() => _s.ConverterEmAfericao(abastecimento.Id, uid, sup, "Desktop"));
        await CarregarAbastecimentosAsync();
    }

    /// <summary>Últimas 30 alterações efetivas de preço de venda do produto; só aplica se o
    /// combustível selecionado ainda for o mesmo. Falhas são ignoradas.</summary>
    private async Task CarregarHistoricoPrecosAsync(int produtoId)
    {
        try
        {
            // Entries whose old and new sale price are equal are dropped before Take, so the 30
            // kept are all real changes rather than the first 30 records.
            var historico = await Task.Run(() => new ProdutoServico().HistoricoPrecos(produtoId)
                .Where(x => x.VendaAnterior != x.VendaNova)
                .Take(30)
                .ToList());
            // The load runs in the background, so the user may pick another fuel before it ends;
            // without this check an older product's history would replace the one now shown.
            if (CombustivelSelecionado?.Id == produtoId)
                Recarregar(HistoricoPrecos, historico);
        }
        catch
        {
        }
    }

    /// <summary>Avisa o usuário do resultado de uma ação.</summary>
    private static void Notificar(string mensagem) => Dialogo.Info(mensagem);
}

public class PrecosAgendadosViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Não pronta — nao entra na lista; a View nao chega a ser referenciada.</summary>
    public static bool Pronta => false;

    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Preços agendados";
    public override string Descricao => "Alterações de preço com data";

    public override Task CarregarAsync()
    {
        return Task.CompletedTask;
    }
}

public class PrecosRevisarViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Não pronta — nao entra na lista; a View nao chega a ser referenciada.</summary>
    public static bool Pronta => false;

    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Preços a revisar";
    public override string Descricao => "Custo que mudou e margem fora do alvo";

    public override Task CarregarAsync()
    {
        return Task.CompletedTask;
    }
}

public class ProducaoViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Não pronta — não entra no catálogo de páginas.</summary>
    public static bool Pronta => false;

    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Produção";
    public override string Descricao => "Receitas, produção e dividir ou cortar produto";

    public override Task CarregarAsync()
    {
        return Task.CompletedTask;
    }
}
