using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Autorização para o que o caixa sozinho não faz.
/// </summary>
public static class Supervisor
{
    /// <summary>
    /// Usuário ativo, que pode autorizar ou é administrador, e cuja permissão não está vencida.
    /// </summary>
    public static bool Pode(Usuario? u)
        => u is { Ativo: true } && (u.PodeAutorizar || u.EhAdministrador) && !Permissao.Vencido(u);

    /// <summary>
    /// A null id returns false without querying.
    /// </summary>
    internal static bool EhSupervisor(AppDbContext db, int? usuarioId)
        => usuarioId is int id
           && Pode(db.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == id));

    /// <summary>Devolve o supervisor que pode autorizar; senão lança a mensagem.</summary>
    internal static Usuario? Exigir(AppDbContext db, int? supervisorId, string mensagem)
    {
        // A null id, an unknown user or one who cannot authorise all throw. A returned value is
        // never null.
        var s = supervisorId is int id
            ? db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == id)
            : null;
        return Pode(s) ? s : throw new RegraNegocioException(mensagem);
    }
}
