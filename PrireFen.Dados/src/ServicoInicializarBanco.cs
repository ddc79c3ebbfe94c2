using System;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace PrireFen.Dados;

/// <summary>O que <c>InicializarAsync</c> fez na base do cliente.</summary>
/// <param name="Migrou">Se foi necessário migrar.</param>
/// <param name="Backup">Backup de custódia da virada, quando houve uma.</param>
public sealed record ResultadoInicializar(bool Migrou, string Backup);

/// <summary>Falha ao atualizar o banco, com o motivo e o backup feito antes.</summary>
public sealed class AtualizacaoBancoException : Exception
{
    /// <summary>Abre com o motivo já identificado.</summary>
    public AtualizacaoBancoException(MotivoAtualizacaoBanco motivo, string mensagem, Exception causa = null) : base(mensagem, causa)
    {
        // Motivo is fixed here. Backup is set afterwards through an object initializer and stays
        // null when no dump was made, so readers must allow for null.
        Motivo = motivo;
    }

    /// <summary>O que impediu a atualização.</summary>
    public MotivoAtualizacaoBanco Motivo { get; }

    /// <summary>Caminho do dump feito antes de mexer na base, quando chegou a sair.</summary>
    public string Backup { get; init; }

    /// <summary>Diz se vale mandar tentar de novo como está, sem o cliente mexer em nada.</summary>
    public bool PodeRepetir => Motivo is not MotivoAtualizacaoBanco.ComandoFaltando
        and not MotivoAtualizacaoBanco.BancoInacessivel
        and not MotivoAtualizacaoBanco.ProgramaAntigo and not MotivoAtualizacaoBanco.BancoMaisNovo;
}

/// <summary>Prazos e destino do backup usados na manutenção do banco.</summary>
internal sealed class OpcoesManutencao
{
    /// <summary>Pasta onde o dump fica guardado como custódia.</summary>
    public string PastaBackup { get; init; }

    /// <summary>
    /// This has no default, so it stays null unless the caller sets it. Check for null before
    /// invoking it.
    /// </summary>
    public Action<string> Exportar { get; init; }

    /// <summary>Quanto esperar a trava entrar.</summary>
    public TimeSpan EsperaTrava { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan EsperaUso { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Intervalo entre as tentativas de pegar a trava.</summary>
    public TimeSpan Pausa { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The default is 10. Like every option here it is init-only, so the values cannot change after
    /// the object is built.
    /// </summary>
    public int Tentativas { get; init; } = 10;

    public TimeSpan EsperaTabela { get; init; } = TimeSpan.FromSeconds(3);

    public TimeSpan EsperaVolta { get; init; } = TimeSpan.FromSeconds(90);
}
