/*
 * Catalog page for backups and restores; flagged not ready, it maps to the under-construction view
 * and its load completes immediately.
 */
using PrireFen.Dados;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

public class BackupViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo => "Backup";
    public override string Descricao => "Cópias de segurança e restauração";
    public override Task CarregarAsync() => Task.CompletedTask;
}
