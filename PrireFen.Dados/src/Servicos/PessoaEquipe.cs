namespace PrireFen.Dados.Servicos;

/// <summary>A pessoa da tela de equipe: a ficha + (opcionalmente) o acesso.</summary>
public sealed record PessoaEquipe(
    int? UsuarioId,             // null ⇒ nova
    int? ColaboradorId,         // null ⇒ nova
    string Nome,
    IReadOnlyList<string> Funcoes,
    bool UsaSistema,
    string? Login,
    string? Senha,
    string? Pin,
    decimal? ComissaoPercentual,
    string? CodigoVendedor);
