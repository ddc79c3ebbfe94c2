namespace PrireFen.Dominio;

// ---------- Receita (ficha técnica) ----------

// Uma por produto. Rende Rendimento unidades, com PerdaPercentual de perda no preparo.
public class Receita : Entidade
{
    public int ProdutoId { get; set; }
    public decimal Rendimento { get; set; } = 1m;
    public decimal PerdaPercentual { get; set; }
    public string? ModoPreparo { get; set; }
}

public class ReceitaItem : Entidade
{
    public int ReceitaId { get; set; }
    public int InsumoId { get; set; }
    public decimal Quantidade { get; set; }
    public decimal FatorCorrecao { get; set; } = 1m;   // multiplica a quantidade (casca, osso...)
}

// ---------- Ordem de produção ----------

public class OrdemProducao : Entidade
{
}

public class OrdemProducaoItem : Entidade
{
}

// ---------- Transformação (um produto de origem vira outros) ----------

public class ModeloTransformacao : Entidade
{
    public int OrigemId { get; set; }
}

public class ModeloTransformacaoItem : Entidade
{
    public int DestinoId { get; set; }
}

public class Transformacao : Entidade
{
    public int OrigemId { get; set; }
    public int? ModeloId { get; set; }
}

public class TransformacaoItem : Entidade
{
    public int DestinoId { get; set; }
}
