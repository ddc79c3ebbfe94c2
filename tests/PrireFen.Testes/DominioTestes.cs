/*
 * Tests domain pieces that need no database. The license reader must report why a text is
 * rejected. The installation code must be repeatable, carry a check character and read back
 * tolerantly when dictated. The edition must be chosen from its stored value and be the same
 * across the program's assemblies.
 */
using System.Security.Cryptography;
using PrireFen.Dominio;
using PrireFen.Dominio.Licenciamento;
using Xunit;

namespace PrireFen.Testes;

public class LicencaCodecTestes
{
    /// <summary>
    /// Runs the reader on a text it must reject and returns the reason carried by the exception.
    /// </summary>
    private static MotivoLicenca Motivo(string texto, params ECDsa[] chaves) =>
        Assert.Throws<LicencaInvalidaException>(() => LicencaCodec.Ler(texto, chaves)).Motivo;

    [Fact]
    public void Recusa_texto_vazio_estranho_cortado_ou_adulterado()
    {
        // A new key that signed none of these texts, so each one must fail on its shape or on its
        // signature.
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Whitespace and comment lines alone count as empty.
        Assert.Equal(MotivoLicenca.Vazia, Motivo("  \n# só comentário\n", chave));
        Assert.Equal(MotivoLicenca.FormatoDesconhecido, Motivo("isto não é uma chave", chave));
        // Without the dot-separated second part the text is incomplete.
        Assert.Equal(MotivoLicenca.Incompleta, Motivo("WC1-eyJhIjoxfQ", chave));
        // The unknown version prefix is reported as newer before any signature check.
        Assert.Equal(MotivoLicenca.VersaoMaisNova, Motivo("WC2-eyJhIjoxfQ." + new string('A', 86), chave));
        // A well-formed text whose signature does not verify is reported as tampered.
        Assert.Equal(MotivoLicenca.Adulterada, Motivo("WC1-eyJpZCI6IkxJQy0xIn0." + new string('B', 85) + "A", chave));
    }
}

public class CodigoInstalacaoTestes
{
    [Fact]
    public void Codigo_ditado_de_qualquer_jeito_volta_ao_mesmo()
    {
        // The same Guid always yields the same code, of fixed length Tamanho.
        var codigo = CodigoInstalacao.De(Guid.Parse("6f1c2a9e-3b7d-4c21-9e55-0a8f4b2d7c10"));
        Assert.Equal(CodigoInstalacao.Tamanho, codigo.Length);
        Assert.Equal(codigo, CodigoInstalacao.De(Guid.Parse("6f1c2a9e-3b7d-4c21-9e55-0a8f4b2d7c10")));

        // Simulates a dictated code: lower case, O for zero, L for one, and surrounding spaces.
        // Normalization must undo all of this.
        var ditado = " " + CodigoInstalacao.Formatar(codigo).ToLowerInvariant().Replace('0', 'o').Replace('1', 'l') + " ";
        Assert.True(CodigoInstalacao.TentarNormalizar(ditado, out var lido));
        Assert.Equal(codigo, lido);
    }

    [Fact]
    public void Um_caractere_trocado_e_recusado_pelo_verificador()
    {
        var codigo = CodigoInstalacao.De(Guid.NewGuid());
        // Changing only the first character must break the check, and on failure the out value is
        // empty.
        var trocado = (codigo[0] == 'A' ? 'B' : 'A') + codigo[1..];
        Assert.False(CodigoInstalacao.TentarNormalizar(trocado, out var lido));
        Assert.Equal("", lido);
        // A code one character short is also rejected.
        Assert.False(CodigoInstalacao.TentarNormalizar(codigo[..^1], out _));
    }

    [Fact]
    public void Codigo_do_servidor_aceita_o_prefixo()
    {
        // A trailing newline in the server name does not change the derived code.
        var srv = CodigoInstalacao.DeServidor("servidor-da-loja\n");
        Assert.Equal(srv, CodigoInstalacao.DeServidor("servidor-da-loja"));
        // The "srv1-" prefix is accepted and stripped.
        Assert.True(CodigoInstalacao.TentarNormalizarServidor("srv1-" + srv, out var lido));
        Assert.Equal(srv, lido);
    }
}

public class EdicaoTestes
{
    [Fact]
    public void Valor_gravado_escolhe_a_edicao_e_seus_limites()
    {
        // No stored value means the complete edition, and the value is matched after trimming.
        Assert.Same(Edicao.Completa, Edicao.PorValor(null));
        Assert.Same(Edicao.Free, Edicao.PorValor(" free "));
        // The complete edition has no limits, while Free allows one open register and ends its
        // mobile port range at 5099.
        Assert.Null(Edicao.Completa.Limites);
        Assert.Equal(1, Edicao.Free.Limites!.CaixasAbertos);
        Assert.Equal(5099, Edicao.Free.PortaMobileFinal);
        // An unknown value throws instead of falling back to an edition.
        Assert.Throws<EdicaoInvalidaException>(() => Edicao.PorValor("pirata"));
    }

    [Fact]
    public void Arquivos_do_programa_sao_da_mesma_edicao()
    {
        // Dominio e Dados saem do mesmo build, com a mesma edição.
        Edicao.ConferirConjunto(typeof(PrireFen.Dados.Banco).Assembly, null);
        Assert.Same(Edicao.Completa, Edicao.Atual);
    }
}
