/*
 * Immutable input for one new cash-box entry; category and payment form default to Outros and
 * Dinheiro, and the authorizer and trip ids may be left null.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed record LancamentoCaixaNovo(
    Guid Chave,
    int CaixaId,
    TipoLancamentoCaixa Tipo,
    decimal Valor,
    string Descricao,
    int UsuarioId,
    CategoriaLancamentoCaixa Categoria = CategoriaLancamentoCaixa.Outros,
    FormaPagamento Forma = FormaPagamento.Dinheiro,
    int? AutorizadoPorId = null,
    int? ViagemId = null);
