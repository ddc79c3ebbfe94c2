using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Hash de senhas, crachás e tokens: PBKDF2-SHA256 com sal aleatório, guardado num texto que
/// diz como foi feito (<c>pbkdf2-sha256$iterações$sal$hash</c>, sal e hash em Base64).
/// </summary>
public static class Senha
{
    /// <summary>Tamanho mínimo da senha de um usuário.</summary>
    public const int TamanhoMinimo = 6;

    private const string Algoritmo = "pbkdf2-sha256";
    private const int Iteracoes = 100_000;
    private const int TamanhoSal = 16;
    private const int TamanhoHash = 32;

    /// <summary>O hash com sal novo; o mesmo valor gera um texto diferente a cada vez.</summary>
    public static string GerarHash(string valor)
    {
        ArgumentNullException.ThrowIfNull(valor);
        var sal = RandomNumberGenerator.GetBytes(TamanhoSal);
        var hash = Derivar(valor, sal, Iteracoes, TamanhoHash);
        return string.Join('$', Algoritmo, Iteracoes.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(sal), Convert.ToBase64String(hash));
    }

    /// <summary>
    /// Confere o valor contra o hash guardado. Hash vazio não confere; hash fora do formato lança
    /// <see cref="FormatException"/>.
    /// </summary>
    public static bool Verificar(string valor, string? hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        var p = hash.Split('$');
        if (p.Length != 4 || p[0] != Algoritmo
            || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iteracoes) || iteracoes <= 0)
            throw new FormatException("Hash de senha em formato desconhecido.");
        // Convert lança FormatException para Base64 inválido.
        var sal = Convert.FromBase64String(p[2]);
        var esperado = Convert.FromBase64String(p[3]);
        if (sal.Length == 0 || esperado.Length == 0)
            throw new FormatException("Hash de senha em formato desconhecido.");
        var calculado = Derivar(valor ?? "", sal, iteracoes, esperado.Length);
        return CryptographicOperations.FixedTimeEquals(calculado, esperado);
    }

    /// <summary>Recusa a senha fraca: vazia ou com menos de <see cref="TamanhoMinimo"/> caracteres.</summary>
    public static void ValidarForca(string? senha)
    {
        if (string.IsNullOrEmpty(senha))
            throw new RegraNegocioException("Informe a senha.");
        if (senha.Length < TamanhoMinimo)
            throw new RegraNegocioException($"A senha deve ter pelo menos {TamanhoMinimo} caracteres.");
        if (string.IsNullOrWhiteSpace(senha))
            throw new RegraNegocioException("A senha não pode ser só de espaços.");
    }

    private static byte[] Derivar(string valor, byte[] sal, int iteracoes, int tamanho) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(valor), sal, iteracoes, HashAlgorithmName.SHA256, tamanho);
}
