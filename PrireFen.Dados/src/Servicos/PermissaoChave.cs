namespace PrireFen.Dados.Servicos;

/// <summary>
/// A chave de uma ação protegida, e <b>só</b> a chave.
/// Chave única e em minúsculas por convenção (<c>caixa.fechar</c>, <c>venda.desconto</c>).
/// </summary>
public readonly record struct PermissaoChave(string Valor);
