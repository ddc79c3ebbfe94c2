namespace PrireFen.Dominio;

// Nível de uma permissão. O zero nega: linha gravada sem nível não libera nada.
public enum NivelPermissao
{
    NEGAR,
    AUTORIZAR,      // pede a autorização de um supervisor
    LIBERAR,
}

// Grupo de permissões (perfil de acesso). A chave que o grupo não cadastrou segue o perfil-base.
public class PerfilAcesso : Entidade
{
    public string Nome { get; set; } = "";
    public PerfilUsuario Base { get; set; }
    public bool Sistema { get; set; }                 // criado pelo programa
    // Limites do grupo: 0 ou null segue a loja.
    public decimal? DescontoItemMax { get; set; }
    public decimal? DescontoVendaMax { get; set; }
    public decimal? SangriaMax { get; set; }
    public decimal? DevolucaoMax { get; set; }

    public List<PerfilPermissao> Permissoes { get; set; } = [];
}

// Nível do grupo em uma chave de permissão.
public class PerfilPermissao : Entidade
{
    public int PerfilAcessoId { get; set; }
    public string Chave { get; set; } = "";
    public NivelPermissao Nivel { get; set; }
}

// Exceção pessoal: vale antes do grupo e do perfil legado.
public class UsuarioPermissao : Entidade
{
    public int UsuarioId { get; set; }
    public string Chave { get; set; } = "";
    public NivelPermissao Nivel { get; set; }
}
