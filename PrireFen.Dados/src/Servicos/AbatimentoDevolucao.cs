using System.Linq.Expressions;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O recebimento que a devolução de uma venda fiada grava para abater a dívida do cliente: forma
/// <see cref="FormaPagamento.Devolucao"/>, sem caixa e com a observação no formato que a migração
/// RecebimentoDevolucao reconhece ("Devolução venda 120 (devolução nº 45)").
/// </summary>
public static class AbatimentoDevolucao
{
    /// <summary>Início reservado da observação; o Receber do fiado recusa quem o digita à mão.</summary>
    public const string Prefixo = "Devolução venda ";

    /// <summary>A observação do abatimento da devolução <paramref name="devolucaoId"/> da venda <paramref name="vendaId"/>.</summary>
    public static string Observacao(int vendaId, int devolucaoId) => $"{Prefixo}{vendaId} (devolução nº {devolucaoId})";

    /// <summary>
    /// É abatimento de devolução: ligado à devolução ou, nos registros antigos sem a ligação, forma Devolução
    /// sem caixa e com a observação reservada.
    /// </summary>
    public static readonly Expression<Func<Recebimento, bool>> Eh = r =>
        r.DevolucaoId != null
        || (r.Forma == FormaPagamento.Devolucao && r.CaixaId == null && r.Observacao != null && r.Observacao.StartsWith(Prefixo));

    /// <summary>O contrário de <see cref="Eh"/>: o pagamento de verdade do cliente.</summary>
    public static readonly Expression<Func<Recebimento, bool>> NaoEh = r =>
        r.DevolucaoId == null
        && !(r.Forma == FormaPagamento.Devolucao && r.CaixaId == null && r.Observacao != null && r.Observacao.StartsWith(Prefixo));
}
