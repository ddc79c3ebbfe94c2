using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace PrireFen.Dados;

/// <summary>Quem usa, e de onde, o banco antigo. Preciso para saber se a virada pode ser agora.</summary>
/// <param name="De">De onde os dados estão vindo.</param>
/// <param name="Para">Para onde eles vão.</param>
/// <param name="OutrasConexoes">Outras máquinas conectadas ao hospedeiro.</param>
/// <param name="CaixasAbertos">Caixas de serviço aberto.</param>
public sealed record SituacaoMigracao(
    string De,
    string Para,
    IReadOnlyList<string> OutrasConexoes,
    IReadOnlyList<string> CaixasAbertos)
{
    /// <summary>Pasta dos backups.</summary>
    public string PastaBackup { get; init; } = "";

    /// <summary>Se existe um operador chamado ADMINISTRADOR no cadastro.</summary>
    public bool TemAdministrador { get; init; } = true;

    /// <summary>Operador que autorizou a virada.</summary>
    public int? AutorizadoPorId { get; set; } = null;
}
