using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Etiqueta que a rotina quer marcar (vira um item pendente, com expiração).</summary>
internal sealed record EtiquetaAMarcar(int ProdutoId, MotivoEtiqueta Motivo, decimal Preco);

/// <summary>Alerta que a rotina quer gerar (deduplicado pela <c>Chave</c> + reapresentação).</summary>
internal sealed record AlertaNovo(string Chave, string Tipo, GravidadeAlerta Gravidade,
    string Titulo, string? Detalhe = null, string? Pagina = null, string? Permissao = null);
