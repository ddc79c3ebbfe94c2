using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// Complemento do cardápio escolhido para um item da comanda.
public sealed record ComplementoEscolhido(int OpcaoId, decimal Quantidade = 1m, decimal Fracao = 1m);

/// Resultado da leitura de um código (barras, balança, etiqueta de rebaixa, série ou código interno).
public sealed record LeituraCodigo(
    TipoLeitura Tipo,
    Produto Produto,
    decimal Quantidade,
    ProdutoCodigo? Codigo = null,
    decimal? TotalFixo = null,
    EtiquetaRebaixa? Rebaixa = null,
    string? Serie = null,
    CodigoInterno? Interno = null);
