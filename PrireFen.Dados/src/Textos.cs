using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrireFen.Dados;

/// <summary>Palavras do jeito que o cliente entende.</summary>
public static class Textos
{
    /// <summary>Antes: Transformação.</summary>
    public const string Transformacao = "Dividir ou cortar produto";

    /// <summary>Antes: Implantação.</summary>
    public const string Implantacao = "Saldo inicial";

    /// <summary>Antes: Rebaixa.</summary>
    public const string Rebaixa = "Desconto por validade";

    /// <summary>FEFO: o que vence primeiro é o que sai.</summary>
    public const string Fefo = "vence primeiro, sai primeiro";

    /// <summary>Antes: Suprimento.</summary>
    public const string Suprimento = "Colocar dinheiro";

    /// <summary>Antes: Sangria.</summary>
    public const string Sangria = "Retirar dinheiro";

    /// <summary>Antes: Suprimentos.</summary>
    public const string Suprimentos = "Dinheiro colocado";

    /// <summary>Antes: Sangrias.</summary>
    public const string Sangrias = "Dinheiro retirado";

    /// <summary>Antes: Liberação.</summary>
    public const string Liberacao = "Pedir autorização";

    /// <summary>Antes: Autorização.</summary>
    public const string Autorizacao = "Autorização do supervisor";

    /// <summary>Antes: Terminal.</summary>
    public const string Terminal = "Este computador";

    public const string Computador = "Computador";

    /// <summary>Antes: Contingência.</summary>
    public const string Contingencia = "Servidor fora do ar";

    /// <summary>
    /// The licence words have no entry in Proibidos, so Encontrar never flags them. As public
    /// const, their values are copied into every assembly that uses them, and changing one means
    /// rebuilding those assemblies.
    /// </summary>
    public const string ChaveDeLicenca = "Chave de licença";

    public const string CodigoDaInstalacao = "Código da instalação";

    public const string ComputadorPrincipal = "Computador principal";

    public const string InserirChaveDeLicenca = "Inserir chave de licença";

    public const string FalarComAObveria = "Falar com a Obveria";

    /// <summary>Módulo que veio na chave.</summary>
    public const string IncluidoNaLicenca = "Incluído na sua licença";

    /// <summary>Módulo que a chave não cobre.</summary>
    public const string NaoIncluidoNaLicenca = "Não incluído";

    public const string DisponivelNaAvaliacao = "Disponível na avaliação";

    public const string PeriodoDeAvaliacao = "Período de avaliação";

    public const string AtivacaoDaLicenca = "Ativação da licença";

    public const string CopiaDeDemonstracao = "Cópia de demonstração";

    /// <summary>Antes: Romaneio.</summary>
    public const string Romaneio = "Lista de entrega";

    /// <summary>Antes: Ticket de preparo.</summary>
    public const string TicketPreparo = "Pedido da cozinha";

    // Estados de área nova: palavra única e curta.
    public const string Carregando = "Carregando…";
    /// <summary>
    /// No text here may match a Proibidos pattern, or Encontrar would flag the system's own
    /// wording.
    /// </summary>
    public const string ListaVazia = "Nada por aqui ainda";
    public const string FiltroSemResultado = "Nada encontrado";
    public const string FiltroDica = "Mude a busca ou o filtro.";
    public const string ErroAoCarregar = "Não foi possível carregar";
    public const string TentarDeNovo = "Tentar de novo";
    public const string LimparFiltro = "Limpar a busca";
    public const string SemPermissao = "Seu usuário não tem acesso";
    public const string SemPermissaoDica = "Peça a quem administra o sistema.";

    /// <summary>
    /// Quais palavras apareceram, com a sugestão de troca.
    /// </summary>
    public static IEnumerable<TermoProibido> Encontrar(string texto) => Proibidos.Where(p => p.Em(texto));

    /// <summary>Cada palavra com os jeitos de escrever que contam, e o que ela significa no lugar.</summary>
    public static IReadOnlyList<TermoProibido> Proibidos { get; } =
    [
        new("Transformação", @"\btransforma(ç|c)(ão|ao|ões|oes)\b", Transformacao),
        new("Implantação",   @"\bimplanta(ç|c)(ão|ao|ões|oes)\b",   Implantacao),
        new("Rebaixa",       @"\brebaixas?\b",                      Rebaixa),
        new("Liberação",     @"\blibera(ç|c)(ão|ao|ões|oes)\b",     Liberacao),
        new("Terminal",      @"\btermina(l|is)\b",                  Terminal),
        new("Contingência",  @"\bconting(ê|e)ncias?\b",             Contingencia),
        new("Romaneio",      @"\bromaneios?\b",                     Romaneio),
        new("FEFO",          @"\bfefo\b",                           Fefo),
        new("Ticket de preparo", @"\bti(ck|qu)ets?\s+de\s+(preparo|cozinha)\b", TicketPreparo),
        new("Suprimento",    @"\bsuprimentos?\b",                   Suprimento),
        new("Sangria",       @"\bsangrias?\b",                      Sangria),
    ];

    /// <summary>Um termo: o que ele é e no lugar de que entra.</summary>
    public sealed record TermoProibido(string Nome, string Padrao, string UsarNoLugar)
    {
        /// <summary>
        /// The regex is built on the first Em call and reused after that. Two threads calling Em at
        /// once may each build one, but both use the same pattern and options, so the result is the
        /// same. Case is ignored, so "Fazer SANGRIAS" matches Sangria. "terminar" does not match
        /// Terminal, because the pattern needs l or is before the word boundary. A null text makes
        /// IsMatch throw. Encontrar is lazy, so it runs every pattern again on each enumeration.
        /// </summary>
        Regex _regex;

        /// <summary>Se a palavra está neste texto.</summary>
        public bool Em(string texto) => (_regex ??= new Regex(Padrao, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).IsMatch(texto);
    }
}
