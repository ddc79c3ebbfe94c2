namespace PrireFen.Dominio;

// Importação de cadastro em lote.
public class ImportacaoLote : Entidade
{
}
