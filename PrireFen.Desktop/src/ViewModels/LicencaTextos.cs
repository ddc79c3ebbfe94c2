using System.Globalization;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio.Licenciamento;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Textos do aviso de licença.
///
/// Ficam aqui, e não na janela nem na página, para a orientação de cada tela sair
/// do mesmo saber comprovado e não ser respondida de maneiras diferentes em cada uma.
///
/// O tom vale mais que a gravidade. O letreiro "Licença expirada" assustava quem
/// tinha simplesmente deixado de pagar; a mensagem correta é outra: o que estava
/// funcionando continua funcionando, sem limite nenhum, e o que parou é uma função
/// paga. O texto diz o que está parado e o que não está.
///
/// O que muda a orientação fica aqui, onde as páginas e a janela o leem.
/// </summary>
public static class LicencaTextos
{
    /// <summary>
    /// The culture is fixed so dates and ToLower come out the same whatever the machine's regional
    /// settings are.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Tones are plain strings kept as constants, so every caller uses the same spelling.
    /// </summary>
    public const string TomNeutro = "neutro";
    public const string TomBom = "bom";
    public const string TomAtencao = "atencao";
    public const string TomGrave = "grave";

    /// <summary>O núcleo em duas palavras: são as partes do programa que estão vendidas de fato.</summary>
    private const string NucleoContinua =
        "Vendas, caixa, produtos, estoque, clientes, relatórios e backup continuam funcionando. " +
        "Nenhum dado foi apagado.";

    public static string Data(DateOnly d) => d.ToString("dd/MM/yyyy", Br);
    /// <summary>
    /// A missing date becomes "", so the sentence keeps its wording with an empty gap.
    /// </summary>
    private static string Data(DateOnly? d) => d is { } v ? Data(v) : "";

    /// <summary>
    /// Zero and negative counts both read "Termina hoje". For example, 3 gives "Faltam 3 dias" and
    /// 1 gives "Falta 1 dia".
    /// </summary>
    private static string Faltam(int dias) => dias switch
    {
        > 1 => $"Faltam {dias} dias",
        1 => "Falta 1 dia",
        _ => "Termina hoje"
    };

    private static string EmDias(int dias) => dias switch
    {
        > 1 => $"em {dias} dias",
        1 => "amanhã",
        _ => "hoje"
    };

    /// <summary>
    /// The mask is chosen by length only, with no digit check. For example, "12345678000190"
    /// becomes "CNPJ 12.345.678/0001-90". Other lengths come back unchanged, and null becomes "".
    /// </summary>
    public static string Documento(string? doc) => doc switch
    {
        { Length: 14 } d => $"CNPJ {d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}",
        { Length: 11 } d => $"CPF {d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}",
        _ => doc ?? ""
    };

    /// <summary>
    /// Zero or negative is read as no limit on open cash registers.
    /// </summary>
    public static string Caixas(int max) => max switch
    {
        > 1 => $"até {max} abertos ao mesmo tempo",
        1 => "1 aberto por vez",
        _ => "sem limite"
    };

    public static string Validade(DateOnly? validaAte, int? diasRestantes)
    {
        if (validaAte is not { } ate) return "Sem vencimento";
        // Only a positive day count adds the countdown. Zero or null shows the date alone, so
        // "termina hoje" never appears in this line.
        return diasRestantes is { } dias and > 0
            ? $"até {Data(ate)} ({Faltam(dias).ToLower(Br)})"
            : $"até {Data(ate)}";
    }

    /// <summary>
    /// Os módulos da chave, pelo nome que o administrador vê: "Todos os módulos",
    /// ou o nome dos que estão incluídos. Mostrar a <i>Chave</i> ("nfe", "estoque")
    /// seria expor o vocabulário interno do licenciamento.
    /// </summary>
    public static string ModulosDaChave(LicencaDados d) => d.TodosOsModulos
        ? "Todos os módulos"
        : string.Join(", ", Modulos.Todos.Where(m => d.Inclui(m.Chave)).Select(m => m.Nome)) is { Length: > 0 } nomes
            ? nomes
            : "Nenhum módulo opcional";

    private static List<DetalheLicenca> Detalhes(SituacaoLicenca s)
    {
        // Without licence data, as in a trial or a pending activation, the panel shows no detail
        // rows.
        if (s.Licenca is not { } d) return [];

        // Os quatro que a licença garante: o cliente, o plano, a validade e os caixas.
        return
        [
            new DetalheLicenca("Cliente", d.Documento is null ? d.Cliente : d.Cliente + " (" + Documento(d.Documento) + ")"),
            new DetalheLicenca("Plano", s.Plano.Length > 0 ? s.Plano : PlanosLicenca.NomeDe(d.Plano)),
            new DetalheLicenca("Validade", Validade(s.ValidaAte, s.DiasRestantes)),
            new DetalheLicenca("Caixas", Caixas(s.MaxCaixas))
        ];
    }

    /// <summary>
    /// A grace end equal to the due date is not named twice; that case falls through to the bare
    /// due-date sentence. For any other motive, LojaJaExistia picks activation or trial wording,
    /// and a missing PrazoEncerradoEm drops the date.
    /// </summary>
    private static string MotivoDoPrazo(SituacaoLicenca s) => s.Motivo switch
    {
        MotivoBloqueio.LicencaVencida when s.CarenciaAte is { } carencia && carencia != s.ValidaAte =>
            $"A licença venceu em {Data(s.ValidaAte)} e o prazo extra terminou em {Data(carencia)}.",
        MotivoBloqueio.LicencaVencida => "A licença venceu em " + Data(s.ValidaAte) + ".",
        _ => s.PrazoEncerradoEm is { } p
            ? (s.LojaJaExistia
                ? "O prazo para ativar a licença terminou em " + Data(p) + "."
                : "O período de avaliação terminou em " + Data(p) + ".")
            : (s.LojaJaExistia ? "O prazo para ativar a licença terminou." : "O período de avaliação terminou.")
    };

    /// <summary>
    /// O aviso largo na página Licenciamento: título, texto, tom, os detalhes da licença,
    /// os avisos e a linha para o suporte.
    /// </summary>
    public static Painel Montar(SituacaoLicenca s)
    {
        string titulo, texto, tom;
        var botaoObveria = "Falar com a Obveria";

        // Bloqueada is checked before BloqueioPendente, so a blocked store never gets the pending
        // wording even if both flags are set.
        if (s.Bloqueada)
        {
            texto = MotivoDoPrazo(s) + " " + NucleoContinua;
            tom = TomGrave;
            titulo = "Módulos bloqueados";
        }
        else if (s.BloqueioPendente)
        {
            titulo = "Prazo encerrado";
            // BloqueiaAte shows only day/month and hour:minute. Without it, the sentence simply
            // ends with a period.
            var de = s.BloqueiaAte is { } b
                ? $" (no máximo até {b.ToString("dd/MM", Br)} às {b.ToString("HH:mm", Br)})."
                : ".";
            texto = MotivoDoPrazo(s) +
                    " Os módulos opcionais serão bloqueados quando os caixas abertos forem fechados" +
                    de + " As vendas e o caixa não param.";
            tom = TomGrave;
        }
        else
        {
            (titulo, texto, tom) = s.Estado switch
            {
                EstadoLicenca.Licenciada => ("Licença ativa", "Tudo certo com a licença desta loja.", TomBom),

                EstadoLicenca.AVencer => ("Licença ativa",
                    $"Sua licença vence {EmDias(s.DiasRestantes.GetValueOrDefault())} ({Data(s.ValidaAte)}). Peça a renovação à Obveria para nada parar.", TomAtencao),

                EstadoLicenca.EmCarencia => ("Licença vencida",
                    $"Sua licença venceu em {Data(s.ValidaAte)}. " +
                    $"{(s.DiasDeCarencia is { } dc and > 0 ? $"Os módulos continuam funcionando por mais {(dc == 1 ? "1 dia" : $"{dc} dias")} (até {Data(s.CarenciaAte)})." : "Os módulos continuam funcionando só até hoje.")}", TomAtencao),

                _ when s.LojaJaExistia => ("Ativação da licença",
                    "Sua loja continua com tudo o que já usava. Envie o código da instalação à Obveria e insira a chave de licença " +
                    (s.DiasRestantes is { } d and > 0 ? $"em até {(d == 1 ? "1 dia" : $"{d} dias")} (até {Data(s.ValidaAte)})." : "ainda hoje (" + Data(s.ValidaAte) + ")."), TomAtencao),

                _ => ("Período de avaliação",
                    Faltam(s.DiasRestantes.GetValueOrDefault()) + " (até " + Data(s.ValidaAte) + "). Todos os módulos estão disponíveis para você testar.",
                    s.DiasRestantes is <= 7 ? TomAtencao : TomNeutro)
            };
        }

        if (s is not null && s.Estado == EstadoLicenca.Avaliacao && s.LojaJaExistia && !s.Bloqueada)
            botaoObveria = "Enviar código à Obveria";

        var avisos = new List<string>();
        // The date compared is the last recorded one (Hoje) against the principal computer's date.
        if (s.RelogioAtrasado)
            avisos.Add(
                $"A última data registrada ({Data(s.Hoje)}) está à frente da data do computador principal ({Data(s.DataDoComputadorPrincipal)}). " +
                "Se a data do Windows está certa, peça uma chave nova à Obveria.");
        if (s.ProblemaDaChave is { } problema)
            avisos.Add(
                "A chave de licença guardada nesta loja não está valendo. " +
                LicencaInvalidaException.Mensagem(problema));
        if (s.SemChaveDeProducao)
            avisos.Add(
                "Cópia de demonstração: este programa não aceita chave de licença. Peça à Obveria a versão para a sua loja.");

        var idPrograma = Licencas.IdDaChaveDoPrograma;
        var icones = new List<string>();
        if (idPrograma is { Length: > 0 }) icones.Add("programa " + idPrograma);
        if (s.CodigoServidor.Length > 0) icones.Add("computador principal " + s.CodigoServidor);
        if (s.ServidorDiferente) icones.Add("o computador principal não é o mesmo de quando a chave foi emitida");

        // With no identifiers to show, the support line stays empty rather than showing a bare
        // label.
        var suporte = icones.Count == 0 ? "" : "Para o suporte: " + string.Join(" · ", icones) + ".";

        // Contact is requested for every state other than Licenciada, and also when blocked, when the
        // clock is behind or when the key has a problem.
        return new Painel(titulo, texto, tom, Detalhes(s), avisos, suporte, botaoObveria,
            PedirContato: s.Estado != EstadoLicenca.Licenciada || s.Bloqueada
                          || s.RelogioAtrasado || s.ProblemaDaChave is not null);
    }
    /// <summary>
    /// A faixa amarela da janela principal: o mesmo diagnóstico, na mensagem curta que cabe nela.
    /// </summary>
    public static string? Faixa(SituacaoLicenca s)
    {
        // Null means no banner at all. The AvisarAdministrador gate comes before every other
        // check.
        if (!s.AvisarAdministrador) return null;

        if (s.Bloqueada)
            return "Os módulos opcionais desta loja estão bloqueados. Vendas e caixa continuam funcionando.";

        if (s.BloqueioPendente)
            return (s.Motivo == MotivoBloqueio.LicencaVencida
                       ? "O prazo da licença terminou."
                       : s.LojaJaExistia
                           ? "O prazo para ativar a licença terminou."
                           : "O período de avaliação terminou.") +
                   " Os módulos opcionais serão bloqueados quando os caixas forem fechados.";

        // States not listed here, such as Licenciada or a trial with more than 7 days left, give null
        // and show no banner.
        var texto = s.Estado switch
        {
            EstadoLicenca.AVencer => $"Sua licença vence {EmDias(s.DiasRestantes.GetValueOrDefault())} ({Data(s.ValidaAte)}).",
            EstadoLicenca.EmCarencia => $"Sua licença venceu em {Data(s.ValidaAte)}. Os módulos continuam funcionando até {Data(s.CarenciaAte)}.",
            EstadoLicenca.Avaliacao when s.LojaJaExistia =>
                $"Ative a licença desta loja até {Data(s.ValidaAte)} ({Faltam(s.DiasRestantes.GetValueOrDefault()).ToLower(Br)}).",
            EstadoLicenca.Avaliacao when s.DiasRestantes is <= 7 =>
                $"O período de avaliação termina {EmDias(s.DiasRestantes.GetValueOrDefault())} ({Data(s.ValidaAte)}).",
            _ => null
        };

        // The clock notice is only a fallback. Any state message takes the banner's single line
        // first.
        if (texto is null && s.RelogioAtrasado)
            return "A data do computador principal parece atrasada. Confira em Módulos.";

        return texto;
    }

    /// <summary>
    /// De quantos em quantos dias a faixa amarela pode reaparecer na tela de entrada:
    /// um dia enquanto os módulos funcionam, sete dias com eles bloqueados.
    /// </summary>
    public static int DiasDeSilencio(SituacaoLicenca s) => s.Bloqueada ? 7 : 1;

    /// <summary>"Incluído na sua licença", "Não incluído" ou "Disponível até ativar a licença".</summary>
    public static string Selo(SituacaoLicenca s, bool incluido) => !incluido
        ? "Não incluído"
        : s.Licenca is null
            ? (s.LojaJaExistia ? "Disponível até ativar a licença" : "Disponível na avaliação")
            : "Incluído na sua licença";

    /// <summary>
    /// O resumo de uma chave de licença: cliente, plano, módulos, validade e caixas,
    /// cada linha com o rótulo que a página usa e o valor.
    /// </summary>
    public static List<DetalheLicenca> Resumo(LicencaDados d)
    {
        var nome = PlanosLicenca.Descrever(d.Plano,
            d.Modulos,
            m => Modulos.Todos.FirstOrDefault(t => t.Chave == m)?.Nome);
        return
        [
            new DetalheLicenca("Cliente", d.Documento is null ? d.Cliente : $"{d.Cliente} ({Documento(d.Documento)})"),
            new DetalheLicenca("Plano", nome),
            new DetalheLicenca("Módulos", ModulosDaChave(d)),
            new DetalheLicenca("Validade", d.ValidaAte is { } v ? $"até {Data(v)}" : "Sem vencimento"),
            new DetalheLicenca("Caixas", Caixas(d.MaxCaixas))
        ];
    }

    /// <summary>Os textos da licença na página Licenciamento, de uma vez.</summary>
    public sealed record Painel(
        string Titulo, string Texto, string Tom,
        IReadOnlyList<DetalheLicenca> Detalhes, IReadOnlyList<string> Avisos,
        string Suporte, string BotaoObveria, bool PedirContato);
}
