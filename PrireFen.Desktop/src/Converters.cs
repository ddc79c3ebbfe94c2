using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>Horários vêm do banco já combinados em UTC; na tela aparecem no fuso do computador.</summary>
public class UtcParaLocalConverter : IValueConverter
{
    /// <summary>
    /// Kind is forced to Utc however the value arrived, so the clock time is always read as UTC.
    /// Non-DateTime values pass through unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DateTime data ? DateTime.SpecifyKind(data, DateTimeKind.Utc).ToLocalTime() : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class InverterBoolConverter : IValueConverter
{
    /// <summary>
    /// Null or any non-bool value becomes true. ConvertBack applies the same rule.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}

/// <summary>Controle oculto quando o valor é nulo, vazio, zero ou falso — ou o contrário com o parâmetro "inverter".</summary>
public class NuloParaVisibilidadeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int zero and the exact empty string count as empty. A decimal or long zero, or a
        // whitespace string, stays visible.
        bool vazio = value is null or ""
                     || (value is int i && i == 0) || (value is bool b && !b);
        // The "inverter" match is case-sensitive.
        if (parameter is string modo && modo == "inverter") vazio = !vazio;
        return vazio ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Bytes brutos ficam difíceis de ler na tela.</summary>
public class TamanhoArquivoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only long values are formatted; an int byte count shows nothing.
        if (value is not long bytes) return "";
        // Below 1048576 bytes the size is shown in whole KB, with a minimum of 1: 500 bytes gives
        // "1 KB" and 1536 gives "1 KB". At 1572864 bytes it shows 1.5 MB in the current culture.
        return bytes < 1048576L ? $"{Math.Max(1, bytes / 1024L):N0} KB" : $"{bytes / 1024d / 1024d:N1} MB";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class FormaPagamentoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is FormaPagamento f ? FormaPagamentoTexto.Nome(f) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class AtivoTextoConverter : IValueConverter
{
    /// <summary>
    /// Null or any non-bool value shows "Inativo".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? "Ativo" : "Inativo";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public static class TipoMovimentoTexto
{
    /// <summary>
    /// Every value other than Entrada and Saida, including undefined numbers, shows as "Ajuste".
    /// </summary>
    public static string Nome(TipoMovimento t) => t switch
    {
        TipoMovimento.Entrada => "Entrada",
        TipoMovimento.Saida => "Saída",
        _ => "Ajuste",
    };
}

/// <summary>Marca o RadioButton do valor de enum igual ao parâmetro; marcado, devolve esse valor.</summary>
public class EnumIgualConverter : IValueConverter
{
    /// <summary>
    /// The parameter is the member's name, compared with the value's name.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Enum e && parameter is string nome && e.ToString() == nome;

    /// <summary>
    /// Only a checked button writes back; unchecking leaves the value as it is.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var tipo = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value is true && parameter is string nome && tipo.IsEnum
            ? Enum.Parse(tipo, nome)
            : Binding.DoNothing;
    }
}

/// <summary>Verdadeiro quando o número é zero.</summary>
public class IgualZeroConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a number (null, text) gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ComoNumero(value) == 0m;

    /// <summary>O valor como decimal, quando é um número.</summary>
    internal static decimal? ComoNumero(object value) => value switch
    {
        decimal d => d,
        int or long or short or byte or double or float => System.Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        _ => null,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Verdadeiro quando o número é negativo.</summary>
public class MenorQueZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => IgualZeroConverter.ComoNumero(value) < 0m;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
