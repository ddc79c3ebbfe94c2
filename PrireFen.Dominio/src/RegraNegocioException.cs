namespace PrireFen.Dominio;

// Regra de negócio violada: a mensagem é mostrada ao usuário como está.
public class RegraNegocioException(string mensagem) : Exception(mensagem);

// O cadastro mudou no banco depois que a tela o leu.
public sealed class EdicaoSimultaneaException(Produto produto)
    : RegraNegocioException($"O produto \"{produto.Nome}\" foi alterado por outra pessoa enquanto você editava.");
