namespace PrireFen.Desktop.ViewModels;

/// <summary>Um computador na página de terminais.</summary>
public sealed record ComputadorLinha(string Nome, bool Este, string Situacao, bool Ligado, string Caixa, string Versao);

/// <summary>Uma tarefa do agendador na página de terminais.</summary>
public sealed record TarefaLinha(string Nome, string UltimaVez, string Problema);
