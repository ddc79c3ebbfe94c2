using PrireFen.Dominio;

namespace PrireFen.Dados;

/// <summary>
/// Uma regra só para o caixa e o diário — que juntos reconstituem cada centavo que entrou
/// na boca do caixa. Decidir por texto era o jeito antigo e saiu do controle: o mesmo
/// sistema grava "Dinheiro" e "Dinheiro (C)", e "Cheque pré-datado" não contém a palavra
/// "cheque". Certo é perguntar se o dinheiro ENTROU ou SAIU, não se o pagamento é em editorial.
/// </summary>
public static class FormaPagamentoRegras
{
    /// <summary>Para montar tela: quem de fato recebe dinheiro na boca do caixa.</summary>
    public static readonly FormaPagamento[] QueEntram = Enum.GetValues<FormaPagamento>()
        .Where(EntraDinheiro).ToArray();

    /// <summary>
    /// Only these five take money at the till. ChequePreDatado is not among them, so it stays out
    /// of QueEntram although the PDV offers it.
    /// </summary>
    public static bool EntraDinheiro(FormaPagamento f) =>
        f is FormaPagamento.Dinheiro or FormaPagamento.Credito or FormaPagamento.Debito
          or FormaPagamento.ChequeVista or FormaPagamento.Pix;

    /// <summary>Não entra dinheiro na boca do caixa: gera recebível (aparece nas telas de
    /// receber no prazo, nunca no caixa aberto).</summary>
    public static bool EhPrazo(FormaPagamento f) => f is FormaPagamento.Fiado or FormaPagamento.Crediario or FormaPagamento.Boleto;

    /// <summary>Se pode cobrir um recebimento em baixa. Hoje coincide com QueEntram, mas
    /// é outra norma: loja que não for recibo-livre pode deixar de aceitar dinheiro à vista
    /// no Receber — e aceitar cheque que nunca entrou é o bug a evitar.</summary>
    public static bool AceitaEmBaixa(FormaPagamento f) => EntraDinheiro(f);

    /// <summary>
    /// Every term method needs a customer, plus Convenio and ValeCliente.
    /// </summary>
    public static bool ExigeCliente(FormaPagamento f) => EhPrazo(f) || f is FormaPagamento.Convenio or FormaPagamento.ValeCliente;

    /// <summary>
    /// The PDV offers the money-in methods plus fiado, the store voucher, the generic card (phone
    /// sale), Crediario and ChequePreDatado; Boleto, although a term method, is not offered there.
    /// </summary>
    public static bool DisponivelNoPdv(FormaPagamento f) => EntraDinheiro(f) || f is FormaPagamento.Fiado or FormaPagamento.ValeTroca
        or FormaPagamento.Cartao or FormaPagamento.Crediario or FormaPagamento.ChequePreDatado;
}
