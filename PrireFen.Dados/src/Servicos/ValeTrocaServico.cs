using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Vale-troca: crédito do cliente que se usa para comprar qualquer item.
//
// O código é aleatório e único.

public class ValeTrocaServico
{
    // Código como o cliente o leu: o operador pode digitar com espaço ou em minúsculo e a busca tem
    // de achar do mesmo jeito.
    public static string? Normalizar(string? codigo)
    {
        // Removes all whitespace, including inside the code: " vt 1234 5678" becomes "VT12345678".
        var c = new string((codigo ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        // Blank input gives null, so Consultar returns without querying.
        return c.Length == 0 ? null : c;
    }

    // Regra única de uso: inativo, vencido e saldo zero barram aqui.
    public static void ValidarUso(ValeTroca v)
    {
        if (!v.Ativo) throw new RegraNegocioException($"O vale-troca {v.Codigo} está inativo.");
        // No date means the voucher never expires. It stays valid through the whole ValidoAte day,
        // by local date.
        if (v.ValidoAte is { } ate && ate < DateOnly.FromDateTime(DateTime.Today))
            throw new RegraNegocioException($"O vale-troca {v.Codigo} venceu em {ate:dd/MM/yyyy}.");
        // Checked in order, so an inactive voucher reports inactive even if it has also expired.
        if (v.Saldo <= 0) throw new RegraNegocioException($"O vale-troca {v.Codigo} já foi totalmente utilizado.");
    }

    public ValeTroca? Consultar(string? codigo)
    {
        var c = Normalizar(codigo);
        if (c == null) return null;
        using var db = Banco.Criar();
        return db.ValesTroca.AsNoTracking().FirstOrDefault(v => v.Codigo == c);
    }

    public ValeTroca ConsultarParaUso(string? codigo)
    {
        var v = Consultar(codigo) ?? throw new RegraNegocioException($"Vale-troca {Normalizar(codigo)} não encontrado.");
        ValidarUso(v);
        return v;
    }

    public List<ValeTroca> Listar(bool somenteComSaldo = true)
    {
        using var db = Banco.Criar();
        return db.ValesTroca.AsNoTracking()
            .Where(v => !somenteComSaldo || (v.Ativo && v.Saldo > 0))
            .OrderByDescending(v => v.Id).Take(1000).ToList();
    }

    // Código dos vales-troca: VT + 8 dígitos aleatórios, curto para o operador ditar quando o
    // cliente perdeu o papel.
    internal static string GerarCodigo(AppDbContext db)
    {
        // Up to 50 draws from 100,000,000 codes. A draw of 7 gives "VT00000007", already in
        // Normalizar's uppercase form.
        for (var t = 0; t < 50; t++)
        {
            var codigo = "VT" + RandomNumberGenerator.GetInt32(0, 100000000).ToString("D8");
            if (!db.ValesTroca.Any(v => v.Codigo == codigo))
                return codigo;
        }
        throw new InvalidOperationException("Não foi possível gerar um código de vale único.");
    }
}
