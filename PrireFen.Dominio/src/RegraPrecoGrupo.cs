namespace PrireFen.Dominio;

// Como o grupo de complementos forma o preço das opções escolhidas.
public enum RegraPrecoGrupo { Soma }
