using System;
using System.Collections.Generic;
using System.Linq;

namespace PrireFen.Dados.Servicos;

public record LmcBico(
    int    BicoId,
    int    Bico,
    int?   Bomba,
    int    Tanque,
    decimal EncerranteAbertura,
    decimal EncerranteFechamento,
    decimal Bruto,
    decimal Afericao,
    decimal Vendas,
    int    Abastecimentos)
{
    /// <summary>Volume do dia pelos encerrantes do bico (fechamento − abertura).</summary>
    public decimal Calculado => EncerranteFechamento - EncerranteAbertura;

    /// <summary>Os encerrantes não batem com os litros registrados (cancelamento no meio
    /// da sequência ou encerrante ajustado).</summary>
    public bool Divergente => Calculado != Bruto;
}

public record LmcTanque(
    int     TanqueId,
    int     Numero,
    decimal Capacidade,
    decimal? Abertura,
    string  OrigemAbertura,
    decimal? Fechamento)
{
    /// <summary>Abertura para a conta estimada: tanque sem medição conta zero.</summary>
    public decimal MedicaoInicial => Abertura ?? 0m;

    /// <summary>A abertura não veio da medição de abertura do próprio dia.</summary>
    public bool AberturaEstimada => OrigemAbertura != "medição de abertura";

    public string Descricao => $"tanque {Numero}";
}

public record LmcEntrada(
    DateTime CriadoEm,
    string   Documento,
    string   Fornecedor,
    decimal  Volume);

public class LmcPagina
{
    public string Produto     { get; init; } = "";
    public int    ProdutoId   { get; init; }
    public string CodigoAnp   { get; init; }
    public string Unidade     { get; init; } = "L";
    public DateOnly Data      { get; init; }

    public List<LmcTanque>   Tanques  { get; init; } = new();
    public List<LmcEntrada>  Entradas { get; init; } = new();
    public List<LmcBico>     Bicos    { get; init; } = new();

    public decimal  EstoqueAbertura    { get; init; }
    public bool     AberturaCompleta   { get; init; }
    public decimal  VolumeRecebido     { get; init; }
    public decimal  VendasBruto        { get; init; }
    public decimal  Afericoes          { get; init; }
    public decimal  VolumeVendido      { get; init; }
    public decimal  EstoqueEscritural  { get; init; }
    public decimal? EstoqueFechamento  { get; init; }
    public decimal? PerdasSobras       { get; init; }
    public decimal? Percentual         { get; init; }
    public decimal  Tolerancia         { get; init; }
    public bool     ForaTolerancia     { get; init; }
    public bool     Fechado            { get; init; }
    public DateTime? FechadoEm         { get; init; }
    public string    FechadoPor        { get; init; }
    public string    Observacao        { get; init; }
    public List<string> Avisos         { get; init; } = new();

    /// <summary>
    /// A fixed culture keeps the output the same whatever the thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Needs a closing count and a complete opening; a page already closed can never be closed
    /// again.
    /// </summary>
    public bool PodeFechar => !Fechado && EstoqueFechamento.HasValue && AberturaCompleta;
    public string Situacao => Fechado ? "Fechada" : "Aberta";
    /// <summary>
    /// Negative differences are losses and positive ones gains; with no closing count there is no
    /// difference, so a dash is shown.
    /// </summary>
    public string PerdasTexto =>
        PerdasSobras is null ? "—" : PerdasSobras < 0 ? "Perda" : PerdasSobras > 0 ? "Sobra" : "Sem diferença";

    /// <summary>
    /// Só vale quando NENHUM tanque tem abertura — se tem algum preenchido mas a
    /// conta ainda assim não fecha, aí é outro problema, e o aviso continua sendo
    /// o que diz verdade.
    /// </summary>
    public bool AberturaPendente =>
        !Fechado && !AberturaCompleta
        && Tanques.All(t => t.Abertura is null);

    /// <summary>
    /// Shows "pendente" only when no tank has an opening figure; a partial opening still shows the
    /// number, flagged with " *".
    /// </summary>
    public string AberturaExibicao   => AberturaPendente ? "pendente" : Marcar(EstoqueAbertura);
    public string EscrituralExibicao => AberturaPendente ? "pendente" : Marcar(EstoqueEscritural);
    /// <summary>
    /// A pending opening never flags negative book stock, even if the stored value is below zero.
    /// </summary>
    public bool   EscrituralNegativo => !AberturaPendente && EstoqueEscritural < 0;

    /// <summary>
    /// Formats with pt-BR separators and three decimals, so 12345.5 becomes "12.345,500", or
    /// "12.345,500 *" while the opening stock is incomplete.
    /// </summary>
    private string Marcar(decimal v)
        => v.ToString("#,##0.000", PtBr) + (AberturaCompleta ? "" : " *");
}
