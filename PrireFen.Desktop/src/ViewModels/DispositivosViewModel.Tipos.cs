/*
 * Turns a device record and its latest event into read-only display properties for the devices
 * grid, and declares an id and name pair used as a filter option. Every property is computed on
 * each read from the wrapped device, the event and the session's terminal, so nothing is cached.
 * The rules text and the on-payment text parse the device parameters again on every read. Situacao
 * feeds SituacaoTexto, and SemCaixa takes precedence over DesteComputador in TerminalTexto.
 */
using System.Globalization;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public record FiltroDispositivo(int? Id, string Nome);

/// <summary>Linha do grid de dispositivos — o registro mais seu último evento.</summary>
public class DispositivoLinha(Dispositivo d, EventoDispositivo? ultimo)
{
    /// <summary>
    /// A fixed pt-BR culture keeps the date and time separators of the event timestamp the same on
    /// any machine culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    public Dispositivo Dispositivo { get; } = d;
    public EventoDispositivo? UltimoEvento { get; } = ultimo;

    public int Id => Dispositivo.Id;
    public string Nome => Dispositivo.Nome;
    public bool Ativo => Dispositivo.Ativo;
    public string TipoTexto => TiposDispositivo.Nome(Dispositivo.Tipo);
    public string ConexaoTexto => TiposDispositivo.Nome(Dispositivo.Conexao);
    public string EnderecoTexto => string.IsNullOrWhiteSpace(Dispositivo.Endereco) ? "—" : Dispositivo.Endereco;
    /// <summary>
    /// Only types that require a terminal are flagged when it is blank; for other types a blank
    /// terminal means any computer.
    /// </summary>
    public bool SemCaixa => TiposDispositivo.ExigeTerminal(Dispositivo.Tipo) && string.IsNullOrWhiteSpace(Dispositivo.Terminal);
    public bool DesteComputador => !SemCaixa && DispositivoServico.AtendeTerminal(Dispositivo, Sessao.Terminal);
    /// <summary>
    /// Three cases: a required terminal missing, a blank terminal for any computer, or the terminal
    /// name with " (este)" when it serves this session.
    /// </summary>
    public string TerminalTexto => SemCaixa ? "Nenhum — defina o computador do caixa"
        : string.IsNullOrWhiteSpace(Dispositivo.Terminal) ? "Qualquer computador"
        : TextoTela.SemQuebra(Dispositivo.Terminal) + (DesteComputador ? " (este)" : "");
    public bool EhSensor => TiposDispositivo.TemRegras(Dispositivo.Tipo);
    public bool EhBalanca => Dispositivo.Tipo == TipoDispositivo.Balanca;
    public bool TemToken => !string.IsNullOrEmpty(Dispositivo.TokenHash);

    public bool TemConexao => Dispositivo.Conexao != ConexaoDispositivo.Nenhuma;

    /// <summary>Tem um comando de saída (cancela, catraca, gaveta) que pode ser acionado agora.</summary>
    public bool Acionavel => TemConexao && (TiposDispositivo.Acionavel(Dispositivo.Tipo)
        || Dispositivo.Tipo == TipoDispositivo.Gaveta);

    /// <summary>
    /// Order matters: an inactive device reads "inativo" even if its last event succeeded.
    /// </summary>
    public string Situacao => !Ativo ? "inativo" : UltimoEvento is null ? "nenhum" : UltimoEvento.Sucesso ? "ok" : "erro";

    /// <summary>
    /// Any code other than the three listed, "erro" included, shows as "Falha".
    /// </summary>
    public string SituacaoTexto => Situacao switch
    {
        "inativo" => "Inativo",
        "nenhum" => "Sem eventos",
        "ok" => "OK",
        _ => "Falha",
    };

    /// <summary>
    /// CriadoEm is marked as UTC whatever its stored Kind and then shown in local time, so 15:00
    /// UTC appears as 12:00 in a UTC−3 zone.
    /// </summary>
    public string UltimoEventoTexto => UltimoEvento is null
        ? "Nenhum evento registrado ainda."
        : UltimoEvento.Tipo + " em " + TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(UltimoEvento.CriadoEm, DateTimeKind.Utc), TimeZoneInfo.Local).ToString("dd/MM/yyyy HH:mm:ss", PtBr)
          + (string.IsNullOrWhiteSpace(UltimoEvento.Detalhes) ? "" : " — " + UltimoEvento.Detalhes);

    public string RegrasTexto
    {
        get
        {
            var p = ParametrosDispositivo.Ler(Dispositivo.Parametros);
            var n = p.RegrasEfetivas.Count;
            var texto = n switch { 1 => "1 regra de automação.", 0 => "Nenhuma regra de automação.", _ => $"{n} regras de automação." };
            // Rules that wait for a paid comanda add a sentence with the exit validity in minutes.
            var porComanda = p.RegrasEfetivas.Count(r => r.Condicao == CondicaoRegra.ComandaTemValoresPagos);
            return porComanda > 0
                ? $"{texto} {porComanda} só com comanda paga (validade de {p.SaidaMinutosEfetivo} min após o pagamento)."
                : texto;
        }
    }
    /// <summary>
    /// Unlike Acionavel, a drawer counts here only if TiposDispositivo.Acionavel accepts its type.
    /// </summary>
    public bool TemSaidaNoCaixa => TiposDispositivo.Acionavel(Dispositivo.Tipo) && TemConexao;
    /// <summary>
    /// Any release mode other than Comanda or Sempre falls to the manual-only text.
    /// </summary>
    public string SaidaNoCaixaTexto => ParametrosDispositivo.Ler(Dispositivo.Parametros).LiberarAoPagarEfetivo switch
    {
        LiberacaoPagamento.Comanda => "Abre sozinho quando o caixa recebe uma comanda, mesa, pedido ou abastecimento.",
        LiberacaoPagamento.Sempre => "Abre sozinho em toda venda concluída no caixa.",
        _ => "Não abre sozinho ao pagar (só manualmente, por sensor ou leitor de comanda).",
    };
    public string AcaoTexto => Dispositivo.Tipo switch
    {
        TipoDispositivo.Cancela => "Abrir cancela",
        TipoDispositivo.Catraca => "Liberar catraca",
        TipoDispositivo.Gaveta => "Abrir gaveta",
        _ => "Acionar",
    };

    public string Icone => Dispositivo.Tipo switch
    {
        TipoDispositivo.Cancela => "\uE804",
        TipoDispositivo.Balanca => "\uE8EF",
        TipoDispositivo.Leitor => "\uE701",
        TipoDispositivo.Sensor => "\uE945",
        TipoDispositivo.Gaveta => "\uE8C7",
        TipoDispositivo.Catraca => "\uE716",
        TipoDispositivo.Impressora => "\uE8EC",
        TipoDispositivo.VisorCliente => "\uE749",
        _ => "\uE772",
    };
}
