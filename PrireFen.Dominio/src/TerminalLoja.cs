namespace PrireFen.Dominio;

// Computador da loja: anuncia o relógio, a versão e o caixa aberto nele.
public class TerminalLoja : Entidade
{
    public string Nome { get; set; } = "";
    public string? Versao { get; set; }
    public DateTime UltimoBatimento { get; set; }
    public int DiferencaRelogioSeg { get; set; }      // relógio local menos o do banco, em segundos
    public int PendentesInformadas { get; set; }
    public decimal PendentesValor { get; set; }
    public bool Preferencial { get; set; }
    public int? CaixaId { get; set; }                 // caixa aberto neste computador
    public int? UsuarioId { get; set; }               // último usuário que deu sinal
    public string? DetalhesJson { get; set; }         // máquina e outros dados livres
}
