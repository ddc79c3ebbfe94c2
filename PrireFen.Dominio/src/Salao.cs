namespace PrireFen.Dominio;

// ---------- Chamados da mesa ----------

// No máximo um chamado aberto por mesa e tipo.
public class ChamadoMesa : Entidade
{
    public int MesaId { get; set; }
    public TipoChamado Tipo { get; set; }
    public DateTime? ConcluidoEm { get; set; }
}

public enum TipoChamado { }

// ---------- Reservas e fila ----------

public class ReservaMesa : Entidade
{
    public DateTime Inicio { get; set; }
}

public class ReservaMesaItem : Entidade
{
}

public class FilaEspera : Entidade
{
}

// ---------- Comandas de cartão e garçons ----------

public class ComandaCartao : Entidade
{
    public string Numero { get; set; } = "";
}

// Turno aberto enquanto Fim é nulo.
public class TurnoGarcom : Entidade
{
    public int UsuarioId { get; set; }
    public DateTime? Fim { get; set; }
}

// ---------- Pesagem e rodízio ----------

public class TipoPrato : Entidade
{
    public decimal Tara { get; set; }
}

// Regra do rodízio, 1:1 com o produto que o cobra.
public class RodizioRegra
{
    public int ProdutoId { get; set; }                    // PK e FK ao mesmo tempo (1:1)
}

// Produto ou categoria incluída no rodízio.
public class RodizioItem : Entidade
{
    public int? ProdutoId { get; set; }
    public int? CategoriaId { get; set; }
}
