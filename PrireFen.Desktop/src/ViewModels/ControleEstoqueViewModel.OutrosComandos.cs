/*
 * Adds the stock-control page's write commands and report helpers. Each service call runs on a
 * background task through _s or _ts with the session user and the "Desktop" origin. After each
 * write, the page reloads its validity or inventory data and clears the matching loaded flag.
 * Reports are built off the UI thread, stamped with the user's name, saved as PDF or CSV, audited
 * and optionally opened.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

public partial class ControleEstoqueViewModel : PaginaViewModel
{
    // ------------------------------------------------------------------ validade

    private async Task BaixarVencimentoAsync(LoteInfo l, decimal quantidade, string motivo)
    {
        // Runs the write-off off the UI thread, then reloads lot data so the new balances show.
        await Task.Run(() =>
            _s.BaixarVencimento(l.Id, quantidade, motivo, Sessao.UsuarioId, "Desktop"));
        await CarregarValidadeCoreAsync();
        // Cleared only after a write-off; AjustarLoteAsync leaves this flag as it is.
        _perdasCarregadas = false;
    }

    private async Task AjustarLoteAsync(LoteInfo l, decimal quantidade, string motivo)
    {
        await Task.Run(() =>
            _s.AjustarLote(l.Id, quantidade, motivo, Sessao.UsuarioId, "Desktop"));
        await CarregarValidadeCoreAsync();
    }

    // ------------------------------------------------------------------ depósitos

    private Task<List<SaldoDepositoInfo>> BuscarSaldosDepositoAsync(DepositoInfo dep, string busca) =>
        Task.Run(() => _ts.SaldosDoDeposito(dep.Id, busca, 2000));

    private Task<List<TransferenciaInfo>> BuscarTransferenciasAsync(DateTime de, DateTime ate, int? depId) =>
        Task.Run(() => _ts.ListarTransferencias(de, ate, null, depId, 1000));

    // ------------------------------------------------------------------ comandos

    [RelayCommand(CanExecute = nameof(PodeFinalizarInventario))]
    private async Task FinalizarInventarioAsync()
    {
        if (InventarioAberto is null)
        {
            return;
        }
        // Runs before the snapshot and the service call, so whatever it takes from the grid is
        // part of the finalization.
        CapturarDoGrid();

        // Copies the inventory and the zero-uncounted option into locals, so the background task
        // uses the values from the moment of the click even if the properties change while it
        // runs.
        var atual = InventarioAberto;
        var zerar = ZerarNaoContados;
        var resultado = await Task.Run(() =>
            _s.FinalizarInventario(atual.Id, zerar, Sessao.UsuarioId, "Desktop"));

        // Turns the option off so the next finalization starts unchecked, then reloads inventories
        // and marks validity data as not loaded.
        ZerarNaoContados = false;
        await CarregarInventariosCoreAsync();
        _validadeCarregada = false;

        // Optional segments appear only when their counts are positive. For example, Zerados = 0
        // and LimitadosAZero = 3 shows only the line about 3 products capped at zero. Numbers and
        // currency use the current culture.
        Dialogo.Info(
            $"Inventário finalizado.\n\n" +
            $"{resultado.Ajustados:N0} produto(s) ajustado(s)" +
            (resultado.Zerados > 0 ? $", {resultado.Zerados:N0} não contado(s) zerado(s)" : "") +
            $".\nSobras: {resultado.ValorSobras:C2} · Faltas: {resultado.ValorFaltas:C2}" +
            (resultado.LimitadosAZero > 0
                ? $"\n{resultado.LimitadosAZero} produto(s) venderam mais que o contado e ficaram com saldo zero."
                : "") +
            "\n\nUse “Divergências (PDF)” para imprimir o relatório.");
    }

    [RelayCommand(CanExecute = nameof(PodeCancelarInventario))]
    private async Task CancelarInventarioAsync()
    {
        var inv = InventarioAberto;
        // The dialog yields null when the user backs out, and this pattern then returns before the
        // service is called.
        if (ControleEstoqueDialogos.CancelarInventario(inv) is not { } res)
        {
            return;
        }

        await Task.Run(() =>
            _s.CancelarInventario(inv.Id, res.Motivo, Sessao.UsuarioId, "Desktop"));
        await CarregarInventariosCoreAsync();
    }

    // ------------------------------------------------------------------ relatórios

    private static async Task<Relatorio> GerarRelatorioAsync(Func<Relatorio> gerar)
    {
        // The generator runs on the thread pool; GeradoPor is filled in after the await.
        var rel = await Task.Run(gerar);
        rel.GeradoPor = Sessao.Atual.Nome;
        return rel;
    }

    private static async Task SalvarRelatorioAsync(Relatorio r, string formato, string caminho)
    {
        await Task.Run(() =>
        {
            // Only the exact lowercase "pdf" picks PDF; any other string, "PDF" included, falls
            // through to CSV.
            if (formato == "pdf")
            {
                ExportadorPdf.Salvar(r, caminho);
                return;
            }
            ExportadorCsv.Salvar(r, caminho);
        });

        // Reached only if saving did not throw, so a failed export leaves no audit entry.
        Auditoria.Registrar(Sessao.UsuarioId, "Relatório exportado",
            $"{r.Titulo} ({formato.ToUpperInvariant()}) · {r.Periodo}", "Desktop");

        if (Dialogo.Confirmar("Relatório salvo em:\n" + caminho + "\n\nAbrir agora?"))
        {
            // With UseShellExecute, the file opens in whatever application the system associates
            // with its extension.
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
    }
}
