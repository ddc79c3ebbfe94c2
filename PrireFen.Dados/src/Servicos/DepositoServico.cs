using System;

namespace PrireFen.Dados.Servicos;

/// <summary>Depósito do estoque.</summary>
public sealed record DepositoInfo(
    int Id, string Nome, bool Ativo, bool Padrao, int Produtos, decimal Quantidade, decimal ValorCusto)
{
    /// <summary>Situação exibida na grade.</summary>
    public string Situacao => Padrao ? "Padrão (vendas)" : Ativo ? "Ativo" : "Inativo";

    /// <summary>Nome do depósito (para combos).</summary>
    public override string ToString() => Nome;
}

/// <summary>Uma linha do conferir estoque: quanto um produto tem em cada depósito.</summary>
public sealed record SaldoDepositoInfo(
    int ProdutoId, string Codigo, string Produto, string Unidade,
    int DepositoId, string Deposito, bool Padrao,
    decimal Quantidade, decimal EstoqueTotal, decimal Custo)
{
    /// <summary>Valor em estoque deste depósito (custo × quantidade).</summary>
    public decimal ValorCusto => Math.Round(Quantidade * Custo, 2);
}

/// <summary>Transferência de estoque entre depósitos.</summary>
public sealed record TransferenciaInfo(
    int Id, DateTime Data, int ProdutoId, string Codigo, string Produto, string Unidade,
    string Origem, string Destino, decimal Quantidade, string Usuario, string Observacao)
{
    /// <summary>Número do documento exibido no relatório.</summary>
    public string Documento => TransferenciaServico.Documento(Id);
}
