using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Configuração do assistente de IA: ligado, modelo, orçamento do mês (R$), perguntas por dia e cotação do dólar.</summary>
public record ConfiguracaoAssistente(bool Habilitado, string Modelo, decimal OrcamentoMensal, int LimiteDiarioUsuario, decimal CotacaoDolar);

/// <summary>
/// Lê e grava a <see cref="ConfiguracaoAssistente"/> nas configurações da loja (valem para todos os
/// computadores); a chave da API fica à parte, em <see cref="AssistenteSegredo"/>.
/// </summary>
public static class AssistenteConfiguracao
{
    public const string ChaveHabilitado = "assistente.habilitado";
    public const string ChaveModelo = "assistente.modelo";
    public const string ChaveOrcamento = "assistente.orcamento_mensal";
    public const string ChaveLimite = "assistente.limite_diario";
    public const string ChaveCotacao = "assistente.cotacao_dolar";

    /// <summary>Desligado até um administrador ligar; valores de partida modestos.</summary>
    public static readonly ConfiguracaoAssistente Padrao = new(false, AssistentePrecos.ModeloPadrao, 50m, 20, 5.50m);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A configuração gravada; o que falta ou não se lê fica no padrão.</summary>
    public static ConfiguracaoAssistente Ler()
    {
        var todas = new ConfiguracaoServico().Todas();
        string? valor(string chave) => todas.TryGetValue(chave, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        decimal dec(string chave, decimal padrao) =>
            decimal.TryParse(valor(chave), NumberStyles.Number, Inv, out var d) ? d : padrao;

        return new ConfiguracaoAssistente(
            valor(ChaveHabilitado) is { } h ? h == "1" || h.Equals("true", StringComparison.OrdinalIgnoreCase) : Padrao.Habilitado,
            AssistentePrecos.Obter(valor(ChaveModelo) ?? Padrao.Modelo).Id,
            dec(ChaveOrcamento, Padrao.OrcamentoMensal),
            int.TryParse(valor(ChaveLimite), NumberStyles.Integer, Inv, out var l) ? l : Padrao.LimiteDiarioUsuario,
            dec(ChaveCotacao, Padrao.CotacaoDolar));
    }

    /// <summary>Recusa valores fora do que o assistente aceita.</summary>
    public static void Validar(ConfiguracaoAssistente cfg)
    {
        if (!AssistentePrecos.Modelos.Any(m => m.Id == cfg.Modelo))
            throw new RegraNegocioException("Escolha um dos modelos da lista.");
        if (cfg.OrcamentoMensal < 0 || cfg.OrcamentoMensal > 100_000m)
            throw new RegraNegocioException("O orçamento mensal deve ficar entre R$ 0,00 e R$ 100.000,00.");
        if (cfg.LimiteDiarioUsuario < 1 || cfg.LimiteDiarioUsuario > 1000)
            throw new RegraNegocioException("O limite diário deve ficar entre 1 e 1000 perguntas por usuário.");
        if (cfg.CotacaoDolar <= 0 || cfg.CotacaoDolar > 100m)
            throw new RegraNegocioException("Informe a cotação do dólar em reais (ex.: 5,50).");
    }

    /// <summary>Grava a configuração (só administrador), com o registro de auditoria das configurações.</summary>
    public static void Salvar(ConfiguracaoAssistente cfg, int usuarioId)
    {
        Validar(cfg);
        using (var db = Banco.Criar())
        {
            var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId);
            if (u is null || !u.Ativo || !u.EhAdministrador)
                throw new RegraNegocioException("Somente administradores podem alterar as configurações do assistente.");
        }
        new ConfiguracaoServico().Salvar(new Dictionary<string, string?>
        {
            [ChaveHabilitado] = cfg.Habilitado ? "1" : "0",
            [ChaveModelo] = cfg.Modelo,
            [ChaveOrcamento] = cfg.OrcamentoMensal.ToString(Inv),
            [ChaveLimite] = cfg.LimiteDiarioUsuario.ToString(Inv),
            [ChaveCotacao] = cfg.CotacaoDolar.ToString(Inv),
        }, usuarioId);
    }
}
