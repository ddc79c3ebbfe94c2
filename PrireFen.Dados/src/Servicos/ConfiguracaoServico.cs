/*
 * Reads and writes key/value settings, opening a fresh context from Banco.Criar on every call and
 * disposing it when the call returns.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class ConfiguracaoServico
{
    public Dictionary<string, string> Todas()
    {
        using var db = Banco.Criar();
        return db.Configuracoes.AsNoTracking().ToDictionary(c => c.Chave, c => c.Valor);
    }

    public string? Obter(string chave)
    {
        using var db = Banco.Criar();
        return db.Configuracoes.AsNoTracking().FirstOrDefault(c => c.Chave == chave)?.Valor;
    }

    /// <summary>
    /// Blank values are stored as null and other values are trimmed; a key with no row gets a new
    /// one.
    /// </summary>
    public void Salvar(IDictionary<string, string?> valores, int? usuarioId = null)
    {
        // Runs before the database is opened, so a single "licenca." key of any case rejects the
        // whole batch.
        if (valores.Keys.Any(k => k.StartsWith("licenca.", StringComparison.OrdinalIgnoreCase)))
            throw new RegraNegocioException("A licença só pode ser alterada em Módulos, com a chave de licença.");
        using var db = Banco.Criar();
        var mudou = new List<string>();
        foreach (var (chave, valor) in valores)
        {
            var cfg = db.Configuracoes.Find(chave);
            var novo = string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
            // Logs each real change as "key: old → new", with "(vazio)" shown for null.
            if (cfg?.Valor != novo) mudou.Add($"{chave}: {cfg?.Valor ?? "(vazio)"} → {novo ?? "(vazio)"}");
            if (cfg is null)
                db.Configuracoes.Add(new Configuracao { Chave = chave, Valor = novo });
            else
                cfg.Valor = novo;
        }
        // The audit entry is added to the same context, so one SaveChanges writes it together with
        // the settings.
        if (mudou.Count > 0)
            Auditoria.Registrar(db, usuarioId, "Configurações alteradas",
                string.Join("; ", mudou), "Desktop");
        db.SaveChanges();
    }

    public const string EmpresaNome = "empresa.nome";
    public const string EmpresaCnpj = "empresa.cnpj";
    public const string EmpresaTelefone = "empresa.telefone";
    public const string EmpresaEndereco = "empresa.endereco";
    public const string MobileComputador = "mobile.computador";
    public const string MobilePorta = "mobile.porta";
    public const string AtualizacaoOrigem = "atualizacao.origem";

    public static int PortaPadrao => Edicao.Atual.PortaMobile;

    public int PortaMobile()
    {
        // Accepts only 1024–65535; "80", an empty value or "abc" fall back to the edition's
        // default port.
        return int.TryParse(Obter(MobilePorta), out var porta) && porta is >= 1024 and <= 65535
            ? porta
            : PortaPadrao;
    }
}
