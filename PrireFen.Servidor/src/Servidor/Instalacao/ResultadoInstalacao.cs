using System.Collections.Generic;

namespace PrireFen.Servidor.Instalacao;

/// <summary>Para o Painel e para a janela do Instalador contarem o mesmo:
/// o que está no ar, onde, e os dados que faltaram trazer.</summary>
public record ResultadoInstalacao(
    EstadoServidor Estado,
    List<string> Ips,
    string? SenhaApp,
    List<string> Avisos);
