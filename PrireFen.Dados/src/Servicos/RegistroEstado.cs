/*
 * Turns a license state record into pipe-separated text sealed for one installation, and parses it
 * back. Text with a wrong field count, version field, value or seal is rejected. Texto and Ler
 * must keep the same field order and the "licenca.estado" purpose.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace PrireFen.Dados.Servicos;

internal sealed record RegistroEstado(DateOnly Piso, DateOnly Bruto, long Emissao, int Estado, DateOnly? Bloqueio, int Caixas)
{
	internal static RegistroEstado? Ler(string? valor, Guid instalacao, out bool adulterado)
	{
		adulterado = false;
		if (string.IsNullOrWhiteSpace(valor)) return null;
		// From here every early return reports tampering. Only blank input counts as simply
		// absent.
		adulterado = true;
		var p = valor.Split('|');
		// There are eight fields: version "1", six values, then a seal over the first seven
		// rejoined with '|'.
		if (p.Length != 8 || p[0] != "1" || !LacreLicenca.Confere("licenca.estado", instalacao, string.Join('|', p[..^1]), p[^1])) return null;
		DateOnly? bloqueio = null;
		if (!LacreLicenca.Data(p[1], out var piso) || !LacreLicenca.Data(p[2], out var bruto) || !long.TryParse(p[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var emissao) || !int.TryParse(p[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var estado) || estado is < 0 or > 4 || !int.TryParse(p[6], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var caixas)) return null;
		// A dash means there is no block date.
		if (p[5] != "-")
		{
			if (!LacreLicenca.Data(p[5], out var dataBloqueio)) return null;
			bloqueio = dataBloqueio;
		}
		adulterado = false;
		return new(piso, bruto, emissao, estado, bloqueio, caixas);
	}
	internal string Texto(Guid instalacao)
	{
		var c = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"1|{LacreLicenca.Data(Piso)}|{LacreLicenca.Data(Bruto)}|{Emissao}|{Estado}|{(Bloqueio is { } b ? LacreLicenca.Data(b) : "-")}|{Caixas}");
		// The seal covers exactly the text that Ler rejoins, so reading needs the same
		// installation.
		return c + "|" + LacreLicenca.De("licenca.estado", instalacao, c);
	}
}
