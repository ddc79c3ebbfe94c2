namespace PrireFen.Dados.Servicos;

/// <summary>
/// O registro da instalação, como o lacre o grava e se confere a ele:
/// <c>versão|id|data de criação|a ou n|lacre</c>, onde <c>a</c> diz que a loja já existia.
/// </summary>
internal sealed record RegistroInstalacao(Guid Id, DateOnly CriadaEm, bool LojaJaExistia, bool Integra = true)
{
    // Sem id legível não há registro. Com id legível mas formato ou lacre que não
    // confere, o registro volta não íntegro.
    internal static RegistroInstalacao? Ler(string valor)
    {
        // A null value is read like an empty one, giving a single part and no record.
        var p = (valor ?? "").Split('|');
        // An empty Guid is rejected like an unreadable one.
        if (p.Length < 2 || !Guid.TryParseExact(p[1], "N", out var id) || id == Guid.Empty) return null;
        var integra = false;
        var data = default(DateOnly);
        // The seal covers version, id, date and flag as written. A wrong version, date or flag
        // leaves the record not intact without checking the seal.
        if (p.Length == 5 && p[0] == "1" && LacreLicenca.Data(p[2], out data) && p[3] is "n" or "a")
            integra = LacreLicenca.Confere("licenca.instalacao", id, string.Join('|', p[..4]), p[4]);
        // A record that is not intact keeps its id but carries MinValue and false, which leads the
        // evaluator to block immediately.
        return integra
            ? new(id, data, p[3] == "a")
            : new(id, DateOnly.MinValue, false, Integra: false);
    }

    internal string Texto()
    {
        // This body must match what Ler joins from the first four parts, including the version "1"
        // and the key name, or the seal will not match.
        var corpo = $"1|{Id:N}|{LacreLicenca.Data(CriadaEm)}|{(LojaJaExistia ? "a" : "n")}";
        return corpo + "|" + LacreLicenca.De("licenca.instalacao", Id, corpo);
    }
}
