using System;
using System.IO;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Servidor.Instalacao;

/// <summary>
/// O que o Instalador precisa saber para colocar o servidor (banco + Servidor de Venda
/// / App, e opcionalmente o programa em Rede) no computador.
/// </summary>
/// <param name="PastaProgramas">Onde fica o Servidor de Venda/App e o Sync.</param>
/// <param name="PastaDados">Onde fica o banco.</param>
/// <param name="Porta">Porta do banco (a mesma da edição).</param>
/// <param name="ComoServico">Registra o banco como serviço do Windows, para
/// arrancar sozinho com o computador e continuar a funcionar após o logoff.</param>
/// <param name="LiberarFirewall">Abre a porta do banco para os outros computadores
/// (computadores de venda, Sync).</param>
/// <param name="PortaMobile">Porta do servidor de venda (API) — mesma da edição.</param>
/// <param name="ConfigurarEsteComputador">Configura também <i>este</i> computador
/// para usar o servidor instalado.</param>
/// <param name="ReaproveitarDados">A pasta do banco guarda o de outra edição. Se
/// <c>true</c>, os dados existentes são aproveitados; se <c>false</c>,
/// a pasta tem de estar vazia.</param>
/// <param name="ArquivoEstado">Onde o Instalador anota o que já fez, para a
/// execução seguinte poder recomeçar pelo passo em falta.</param>
/// <param name="ConfirmarAtualizacao">Pergunta, <i>antes</i> de mexer em qualquer
/// coisa, se a atualização deve seguir diante da situação da migração:
/// <c>false</c> pára a atualização.</param>
public record OpcoesInstalacao
{
    /// <summary>
    /// Defaults follow Edicao.Atual; for another edition use Para, which resets folders, ports and
    /// firewall from it but keeps the other defaults.
    /// </summary>
    public string PastaProgramas { get; init; } = PastaProgramasDe(Edicao.Atual);
    public string PastaDados { get; init; } = PastaDadosDe(Edicao.Atual);
    public int Porta { get; init; } = Edicao.Atual.PortaBanco;
    public bool ComoServico { get; init; } = true;
    /// <summary>
    /// The firewall is opened by default only when the edition's database is on the network.
    /// </summary>
    public bool LiberarFirewall { get; init; } = Edicao.Atual.BancoNaRede;
    public int? PortaMobile { get; init; } = Edicao.Atual.PortaMobile;
    public bool ConfigurarEsteComputador { get; init; } = true;
    /// <summary>
    /// Defaults to false, so an existing data folder must be empty unless reuse is requested.
    /// </summary>
    public bool ReaproveitarDados { get; init; }
    public string? ArquivoEstado { get; init; }
    /// <summary>
    /// Asked before anything changes; returning false stops the update.
    /// </summary>
    public Func<SituacaoMigracao, bool>? ConfirmarAtualizacao { get; init; }

    /// <summary>As opções padrão para instalar a edição indicada.</summary>
    public static OpcoesInstalacao Para(Edicao edicao) => new()
    {
        PastaProgramas = PastaProgramasDe(edicao),
        PastaDados = PastaDadosDe(edicao),
        Porta = edicao.PortaBanco,
        PortaMobile = edicao.PortaMobile,
        LiberarFirewall = edicao.BancoNaRede,
    };

    /// <summary>Para onde vai o programa desta edição, dentro dos Arquivos de
    /// Programas.</summary>
    public static string PastaProgramasDe(Edicao edicao) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), edicao.PastaProgramas);

    /// <summary>
    /// Under the machine-wide application data folder, so the database does not depend on who is
    /// logged in; uses edicao.Pasta, not edicao.PastaProgramas.
    /// </summary>
    public static string PastaDadosDe(Edicao edicao) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        edicao.Pasta, "banco");

    /// <summary>O pacote a instalar.</summary>
    public string? Pacote { get; init; }
}
