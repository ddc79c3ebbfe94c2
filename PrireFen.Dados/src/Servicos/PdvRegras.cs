using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Regras do PDV (Rotina 25.4): os limites e modos que viram PARÂMETRO, lidos no momento da
/// operação. Ligadas na tela "Regras do PDV" do painel.
///
/// Mesmo padrão da <see cref="EmissorConfig"/>: as chaves moram na tabela Configuracao. A
/// regra <b>bloqueia</b> — desconto acima do limite pede o supervisor.
/// </summary>
public static partial class PdvRegras
{
    public const string DescontoMaxPercentualChave = "pdv.desconto_max_percentual";
    public const string ExigirSupervisorCancelarItemChave = "pdv.exigir_supervisor_cancelar_item";
    public const string SangriaMaxSemSupervisorChave = "pdv.sangria_max_sem_supervisor";
    public const string EtiquetaBalancaModoChave = "pdv.etiqueta_balanca_modo";
    public const string ValidadeValeDiasChave = "pdv.vale_validade_dias";

    /// <summary>Limite padrão de desconto do caixa, em %.</summary>
    public const decimal DescontoMaxPadrao = 10m;
    public const decimal SangriaMaxPadrao = 500m;

    /// <summary>Validade padrão do vale-troca, em dias.</summary>
    public const int ValidadeValePadrao = 90;

    /// <summary>As regras do PDV numa leitura só (chamador de início de operação, em
    /// background, que a tela aplica na thread certa).</summary>
    public static Regras Ler()
    {
        using var db = Banco.Criar();
        return Ler(db);
    }

    /// <summary>As regras do PDV no contexto de quem já está operando (uma consulta só).</summary>
    public static Regras Ler(AppDbContext db)
    {
        var chaves = new[]
        {
            DescontoMaxPercentualChave, ExigirSupervisorCancelarItemChave, SangriaMaxSemSupervisorChave,
            EtiquetaBalancaModoChave, ValidadeValeDiasChave,
        };
        var valores = db.Configuracoes.AsNoTracking().Where(c => chaves.Contains(c.Chave))
            .ToDictionary(c => c.Chave, c => c.Valor);
        string? Valor(string chave) => valores.GetValueOrDefault(chave)?.Trim();

        // Chave ausente ou ilegível fica no padrão; a tela de regras grava "true"/"false" e "peso"/"preco".
        return new Regras(
            LerDecimal(Valor(DescontoMaxPercentualChave)) ?? DescontoMaxPadrao,
            string.Equals(Valor(ExigirSupervisorCancelarItemChave), "true", StringComparison.OrdinalIgnoreCase),
            LerDecimal(Valor(SangriaMaxSemSupervisorChave)) ?? SangriaMaxPadrao,
            string.Equals(Valor(EtiquetaBalancaModoChave), "peso", StringComparison.OrdinalIgnoreCase)
                ? ModoEtiquetaBalanca.Peso : ModoEtiquetaBalanca.Preco,
            int.TryParse(Valor(ValidadeValeDiasChave), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dias) && dias >= 0
                ? dias : ValidadeValePadrao);
    }

    /// <summary>Lê o número canonicamente (ponto), aceitando o "10,5" legado da digitação
    /// em pt-BR — e recusando o ambíguo "1,000": vírgula de milhar nenhuma mercearia usa,
    /// e chutar viraria 1000x.</summary>
    public static decimal? LerDecimal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // "1000" é número de verdade (canônico); "1,000" é o ambíguo que viraria 1000x.
        if (decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var limpo)
            && !s.Contains(','))
            return limpo;
        // Under pt-BR rules "1.000,5" reads as 1000.5. Text that parses under neither culture
        // gives null.
        return decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"),
            out var v) ? v : null;
    }

    /// <summary>Grava no formato canônico do banco (ponto como separador), lido com
    /// InvariantCulture.</summary>
    public static string Gravar(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Limites do PDV: uma leitura das chaves numa operação só. A venda e o cancelamento
    /// passam por aqui a cada cupom — varrer a configuração inteira por um número é o N+1 caro.
    /// </summary>
    public record Regras(decimal DescontoMaxPercentual,
        bool ExigirSupervisorCancelarItem,
        decimal SangriaMaxSemSupervisor,
        ModoEtiquetaBalanca ModoEtiqueta,
        int ValidadeValeDias)
    {
        /// <summary>
        /// O desconto passa pelo supervisor? O desconto se mede em percentual contra o valor
        /// base. Sem valor base (zero ou negativo), qualquer desconto pede o supervisor, senão
        /// o limite viraria painel aberto.
        /// </summary>
        public bool DescontoExigeSupervisor(decimal desconto, decimal baseValor)
            => desconto > 0 && (baseValor <= 0
                || Math.Round(desconto / baseValor * 100m, 4) > DescontoMaxPercentual);

        /// <summary>
        /// Sangria passa pelo supervisor acima do limite (ou sempre, se o limite for zero):
        /// sem o supervisor visto, o dinheiro saía pela porta sem segunda assinatura.
        /// </summary>
        public bool SangriaExigeSupervisor(decimal valor)
            => SangriaMaxSemSupervisor <= 0 || valor > SangriaMaxSemSupervisor;
    }
}
