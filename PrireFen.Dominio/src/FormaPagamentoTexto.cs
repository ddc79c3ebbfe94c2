/*
 * Maps each FormaPagamento value to the Portuguese label shown to users, as an extension method so
 * callers write forma.Nome(). A value without its own arm falls back to the enum's own text.
 */
namespace PrireFen.Dominio;

// Nome de cada forma de pagamento para telas, cupons e relatórios.
public static class FormaPagamentoTexto
{
    /// <summary>
    /// The discard arm means the method never throws: a value outside the listed ones, such as an
    /// undefined integer cast to the enum, returns its ToString text, which for an undefined value
    /// is the number itself.
    /// </summary>
    public static string Nome(this FormaPagamento f) => f switch
    {
        FormaPagamento.Dinheiro => "Dinheiro",
        FormaPagamento.Debito => "Débito",
        FormaPagamento.Credito => "Crédito",
        FormaPagamento.Pix => "Pix",
        FormaPagamento.ValeTroca => "Vale-troca",
        FormaPagamento.PagamentoCliente => "Pagamento do cliente",
        FormaPagamento.CreditoCliente => "Crédito do cliente",
        FormaPagamento.Fiado => "Fiado",
        FormaPagamento.Crediario => "Crediário",
        FormaPagamento.Devolucao => "Devolução",
        FormaPagamento.Cartao => "Cartão",
        FormaPagamento.Cheque => "Cheque",
        FormaPagamento.ChequeVista => "Cheque à vista",
        FormaPagamento.ChequePreDatado => "Cheque pré-datado",
        FormaPagamento.Boleto => "Boleto",
        FormaPagamento.Convenio => "Convênio",
        FormaPagamento.ValeCliente => "Vale do cliente",
        FormaPagamento.Link => "Link de pagamento",
        FormaPagamento.Sinal => "Sinal",
        FormaPagamento.Misto => "Misto",
        FormaPagamento.Outro => "Outro",
        _ => f.ToString(),
    };
}
