namespace PrireFen.Dados.Relatorios;

/// <summary>Catálogo dos relatórios mostrados na página de relatórios (a lista está em <see cref="RelatoriosLoja.Simples"/>).</summary>
public static class CatalogoRelatorios
{
    /// <summary>Uma opção do menu: o tipo, o nome, o que o relatório mostra e se pede o período.</summary>
    public record Info(TipoRelatorio Tipo, string Nome, string Descricao, bool UsaDatas = false);
}
