/*
 * Catalog page for the table map that reports Pronta as false, points to PaginaEmConstrucaoView,
 * and loads nothing in CarregarAsync.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
namespace PrireFen.Desktop.ViewModels;

public class MapaMesasViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool     Pronta => false;
    public static Type     View   => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo    => "Mapa de mesas";
    public override string Descricao => "Ambientes e mesas do salão";

    public override Task CarregarAsync() => Task.CompletedTask;
}
