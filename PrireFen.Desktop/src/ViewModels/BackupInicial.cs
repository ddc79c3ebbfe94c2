/*
 * Reads the local config once; when automatic backup is on, it runs the backup on a thread-pool
 * task and reports the outcome only through Status.
 */
namespace PrireFen.Desktop.ViewModels;

using PrireFen.Dados;
using PrireFen.Dados.Servicos;

/// <summary>
/// Backup automático na abertura. Roda em background e atualiza o Status.
/// </summary>
public static class BackupInicial
{
    /// <summary>
    /// Null until Iniciar runs. The background task overwrites it, so readers see the in-progress
    /// text until the task finishes.
    /// </summary>
    public static string? Status { get; private set; }

    public static void Iniciar()
    {
        ConfigLocal cfg = Banco.Config;
        if (!cfg.BackupAutomatico) { Status = "Backup automático desligado neste computador."; return; }

        Status = "Fazendo backup automático...";
        // Not awaited, so Iniciar returns at once and any failure surfaces only as Status text.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                string dest = new BackupServico().Automatico(cfg);
                Status = $"Último backup automático: {DateTime.Now:dd/MM HH:mm} — {Path.GetFileName(dest)}";
            }
            catch (Exception ex) { Status = "Falha no backup automático: " + ex.GetBaseException().Message; }
        });
    }
}
