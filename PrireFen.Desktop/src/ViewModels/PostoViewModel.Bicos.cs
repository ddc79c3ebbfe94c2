/*
 * Holds the station view model's commands for saving, deleting and adjusting the encerrante of
 * bico records, plus small file and text helpers. Each command runs inside ExecutarAsync and first
 * checks the session's permission. It then validates the form fields and calls the service on a
 * background thread with Task.Run. Afterwards it reloads the registries and the bico and client
 * lists. The edit id and user id are copied into locals before Task.Run, so the background call
 * does not read view-model properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class PostoViewModel : PaginaViewModel
{
    // ---- Bicos ----
    [RelayCommand]
    private Task SalvarBico() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        if (!int.TryParse(BicoNumero.Trim(), out var numero) || numero <= 0)
            throw new RegraNegocioException("Número do bico inválido.");
        // Bomba is optional: a blank field leaves it null, and any other text must be a positive
        // integer.
        int? bomba = null;
        if (!string.IsNullOrWhiteSpace(BicoBomba))
        {
            if (!int.TryParse(BicoBomba.Trim(), out var nb) || nb <= 0)
                throw new RegraNegocioException("Número da bomba inválido.");
            bomba = nb;
        }
        var tanque = BicoTanque ?? throw new RegraNegocioException("Escolha o tanque do bico.");
        // The initial encerrante is required only when creating, that is when BicoEdicaoId is 0.
        // An edit sends 0 instead.
        decimal encerrante = 0;
        if (BicoEdicaoId == 0)
        {
            if (string.IsNullOrWhiteSpace(BicoEncerrante))
                throw new RegraNegocioException("Informe o encerrante inicial (totalizador da bomba).");
            encerrante = Numero.Ler(BicoEncerrante, "Encerrante inicial");
        }

        var dados = new Bico
        {
            Id = BicoEdicaoId, Numero = numero, Bomba = bomba, TanqueId = tanque.Id,
            EncerranteAtual = encerrante, Ativo = BicoAtivo
        };
        var uid = Sessao.UsuarioId;
        var bico = await Task.Run(() => _s.SalvarBico(dados, uid));
        await CarregarCadastrosAsync();
        // Finds the saved bico in the reloaded BicosCad by the id the service returned.
        BicoCadSelecionado = BicosCad.FirstOrDefault(x => x.Id == bico.Id);
        await CarregarBicosEClientesAsync(false);
    });

    [RelayCommand]
    private Task ExcluirBico() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        if (BicoEdicaoId == 0) throw new RegraNegocioException("Selecione o bico.");
        // Declining the confirmation just returns, without raising an error.
        if (!Dialogo.Confirmar($"Excluir o bico {BicoNumero}?")) return;
        var id = BicoEdicaoId;
        var uid = Sessao.UsuarioId;
        await Task.Run(() => _s.ExcluirBico(id, uid));
        // Zeroing the edit id puts the form back into create mode, which SalvarBico detects.
        BicoEdicaoId = 0;
        await CarregarCadastrosAsync();
        await CarregarBicosEClientesAsync(false);
    });

    [RelayCommand]
    private Task AjustarEncerrante() => ExecutarAsync(async () =>
    {
        // This command checks ExigirAdministrador, not ExigirGestao.
        Sessao.ExigirAdministrador();
        if (BicoEdicaoId == 0) throw new RegraNegocioException("Selecione o bico.");
        var r = Views.PromptWindow.Pedir($"Ajustar encerrante",
                $"Bico {BicoNumero} · encerrante atual {BicoEncerrante}. Use após troca ou manutenção do totalizador da bomba.",
                "NOVO ENCERRANTE", "MOTIVO");
        // Returns quietly when the prompt gives no value. A value with a blank motivo throws.
        if (r is not { Valor: { } novo }) return;
        if (string.IsNullOrWhiteSpace(r.Value.Texto)) throw new RegraNegocioException("Informe o motivo do ajuste.");
        var id = BicoEdicaoId; var uid = Sessao.UsuarioId; var motivo = r.Value.Texto!;
        await Task.Run(() => _s.AjustarEncerrante(id, novo, motivo, uid));
        await CarregarCadastrosAsync();
        BicoCadSelecionado = BicosCad.FirstOrDefault(x => x.Id == id);
        await CarregarBicosEClientesAsync(false);
    });

    // ---- helpers ----
    private static void Recarregar<T>(ObservableCollection<T> destino, IEnumerable<T> itens)
    { destino.Clear(); foreach (var i in itens) destino.Add(i); }

    private static string Arquivo(string nome)
    {
        Directory.CreateDirectory(RelatoriosViewModel.PastaRelatorios);
        return Path.Combine(RelatoriosViewModel.PastaRelatorios, nome);
    }

    private static void Abrir(string arq)
    {
        // Opens the file with the shell's associated application. If that fails, it only shows the
        // saved path.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arq) { UseShellExecute = true }); }
        catch { Dialogo.Info($"Arquivo salvo em:\n{arq}"); }
    }

    /// <summary>
    /// FormD splits accented letters into base letter plus combining mark, and the marks are
    /// dropped. For example, "Posto São João" becomes "posto-sao-joao".
    /// </summary>
    private static string Slug(string s)
        => new string(s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim().Replace(' ', '-');
}
