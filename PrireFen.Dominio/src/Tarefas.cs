namespace PrireFen.Dominio;

// Última execução de cada tarefa periódica (uma linha por nome).
public class TarefaExecucao
{
    public string Nome { get; set; } = "";
    public string? Terminal { get; set; }             // computador que rodou
    public string? Erro { get; set; }                 // null = deu certo
    public DateTime? UltimoSucesso { get; set; }      // UTC; null = nunca deu certo
}

// Tarefa da loja: repor, conferir, etiquetar.
public class TarefaLoja : Entidade
{
    public string Tipo { get; set; } = "";
    public DateTime? ConcluidaEm { get; set; }
}
