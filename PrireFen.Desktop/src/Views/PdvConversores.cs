/*
 * Three one-way WPF value converters for bindings; each ConvertBack throws NotSupportedException.
 * One tests whether a positive double is below a threshold given as the converter parameter. The
 * other two turn a Venda into its payment-method text and a ReembolsoDevolucao into a one-line
 * text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public sealed class PdvMenorQueConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double d && d > 0 && d < double.Parse((string)parameter!, CultureInfo.InvariantCulture);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A forma de pagamento da venda; venda quitada com mais de uma vira "Dinheiro + PIX" e por aí vai.</summary>
public sealed class PagamentosTextoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Dominio.Venda v) return "";
        // When a sale has no payment list, the text falls back to its single FormaPagamento.
        if (v.Pagamentos.Count == 0) return FormaPagamentoTexto.Nome(v.FormaPagamento);
        // Distinct keeps each form once. For example, two cash payments plus one PIX give two
        // names joined by " + ".
        var nomes = v.Pagamentos.Select(p => p.Forma).Distinct().Select(FormaPagamentoTexto.Nome).ToList();
        return string.Join(" + ", nomes);
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>O reembolso de uma devolução numa linha só.</summary>
public sealed class ReembolsoTextoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not ReembolsoDevolucao r ? "" : PrireFen.Dados.Servicos.DevolucaoServico.ReembolsoTexto(r);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
