namespace PrireFen.Dominio.Licenciamento;

/// <summary>Por que uma chave de licença não foi aceita (o texto de cada um está em <see cref="LicencaInvalidaException.Mensagem"/>).</summary>
public enum MotivoLicenca
{
    Vazia,
    FormatoDesconhecido,
    VersaoMaisNova,
    Incompleta,
    Adulterada,
    DadosInvalidos,
    InstalacaoNaoConfere,       // emitida para outra loja
    DataDoServidorDivergente,   // data do computador principal anterior à emissão
    VencidaComRelogioVoltado,   // vencida além da carência
    EmissaoMaisAntiga,          // já há uma chave mais nova instalada
    SemChaveDeProducao,
    LicencaCancelada,
}
