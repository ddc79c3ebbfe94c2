namespace PrireFen.Dominio;

// ---------- Estações de preparo ----------

public class EstacaoPreparo : Entidade
{
    public string Nome { get; set; } = "";
    public string Cor { get; set; } = "#15803D";
    public bool UsaKds { get; set; } = true;
    public bool Imprime { get; set; }
    public string? Impressora { get; set; }
    public string? ImpressoraReserva { get; set; }
    public string? Terminal { get; set; }
    /// <summary>
    /// Copies per ticket. The default is one.
    /// </summary>
    public int Vias { get; set; } = 1;
    /// <summary>
    /// A short holds at most 16 flags.
    /// </summary>
    public short Agrupar { get; set; }                    // bitmask Agrupar
    public int? ProximaEstacaoId { get; set; }
    public int Ordem { get; set; }
    public bool Ativa { get; set; } = true;
    public bool ImprimeCancelamento { get; set; } = true;

    // Ponte para venda.setor até essa tabela nascer; não é campo do SAI, então não vai ao protocolo.
    public SetorPreparo SetorLegado { get; set; }
}

// Ambiente novo sem produção fixa pode forçar uma estação por exceção.
public class EstacaoExcecao
{
    public int Id { get; set; }
    public int AmbienteId { get; set; }
    public int EstacaoId { get; set; }
    /// <summary>
    /// In AmbienteId, SubstitutaId takes the place of EstacaoId.
    /// </summary>
    public int SubstitutaId { get; set; }
}

// ---------- Cursos ----------

public class Curso : Entidade
{
    public string Nome { get; set; } = "";
    public int Ordem { get; set; }
    public bool Ativo { get; set; } = true;
    public bool SempreLibera { get; set; }
}

// Para onde o produto manda o preparo: pelo setor legado ou pela estação (1).
public enum DestinoPreparo { Setor, Estacao = 1 }
