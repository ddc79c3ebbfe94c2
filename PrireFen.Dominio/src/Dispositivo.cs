namespace PrireFen.Dominio;

// Dispositivos e hardware do ponto de venda.
public enum TipoDispositivo
{
    Impressora, LeitorSerial, Balanca, Gaveta, Pinpad,
    // Automação: acionáveis, os que só enviam eventos e os que esperam retorno.
    Cancela, Rele, Catraca, Sensor, Leitor, Cam, Tef, CartaoPoscomp, VisorCliente, Outro,
}
public enum ConexaoDispositivo
{
    UsbRaw, Rs232, Rede, JavaPos, Bluetooth,
    Nenhuma,        // o dispositivo só envia eventos ao sistema
    TcpHttp,        // URL http(s)
    Tcp,            // host:porta, bytes crus
    Serial,         // porta COM
    Impressora,     // fila de impressão do Windows, em modo RAW
}

public class Dispositivo : Entidade
{
    public string Nome { get; set; } = "";
    public TipoDispositivo Tipo { get; set; }
    public ConexaoDispositivo Conexao { get; set; }
    public string? Endereco { get; set; }          // ip:porta | porta serial | URL
    public string? Parametros { get; set; }        // JSON livre por transporte/driver
    public bool Ativo { get; set; } = true;
    public string? Terminal { get; set; }          // null = compartilhado

    /// <summary>
    /// Only a hash of the device token is stored here.
    /// </summary>
    public string? TokenHash { get; set; }

    public override string ToString() => Nome;
}

// Auditoria de eventos dos dispositivos.
public class EventoDispositivo
{
    /// <summary>
    /// A long key, unlike the int keys elsewhere, leaving room for a high volume of event rows.
    /// </summary>
    public long Id { get; set; }
    public int DispositivoId { get; set; }
    public string Tipo { get; set; } = "";
    public string? Detalhes { get; set; }
    public bool Sucesso { get; set; }
    public int? UsuarioId { get; set; }
    /// <summary>
    /// Defaults to UTC at construction, not local time.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
}
