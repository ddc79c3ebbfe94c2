namespace PrireFen.Desktop.Servidor;

using PrireFen.Dominio;

/// <summary>Um "app" do portal, que vira um botão na tela inicial.</summary>
internal sealed record AppMobile(string Nome, string Titulo, string Descricao, string Icone,
    Func<Usuario, bool> Permitido)
{
    /// <summary>Verdadeiro quando o app só faz sentido com a venda pelo celular ligada.</summary>
    public bool SoComVendaPeloCelular { get; init; }
}
