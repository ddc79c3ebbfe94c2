namespace PrireFen.Dominio;

// ---------- Recursos, escalas e bloqueios ----------

public class RecursoAgenda : Entidade
{
}

public class EscalaColaborador : Entidade
{
}

public class BloqueioAgenda : Entidade
{
}

// Serviço que o colaborador atende.
public class ServicoColaborador : Entidade
{
    public int ColaboradorId { get; set; }
    public int ProdutoId { get; set; }
}

// ---------- Agendamentos ----------

// Fim sempre depois do início.
public class Agendamento : Entidade
{
    public int? ColaboradorId { get; set; }
    public int? RecursoId { get; set; }
    public DateTime Inicio { get; set; }
    public DateTime Fim { get; set; }

    // Origens sem FK.
    public int? VendaId { get; set; }
    public int? OrdemServicoId { get; set; }
    public int? DocumentoId { get; set; }
}

public class AgendamentoServico : Entidade
{
    public int AgendamentoId { get; set; }
    public int ServicoId { get; set; }
    public int? PacoteSaldoId { get; set; }               // sessão paga com saldo de pacote
}
