using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

/// <summary>Linha de um dispositivo na tela Automação (cadastro + estado).</summary>
public record DispositivoResumo(Dispositivo Dispositivo, EventoDispositivo? UltimoEvento);

/// <summary>Evento de dispositivo para a grade do log.</summary>
public record EventoLinha(long Id, DateTime CriadoEm, int DispositivoId, string Dispositivo,
    string Tipo, string Detalhes, bool Sucesso, string Usuario)
{
    /// <summary>
    /// Grid text derived from Sucesso and computed on every read, so it always agrees with Sucesso.
    /// "OK" for success, "Falha" otherwise.
    /// </summary>
    public string Situacao => Sucesso ? "OK" : "Falha";
}

/// <summary>
/// Leitura de sensor aceita: o sensor, o tipo e o valor lidos e os
/// dispositivos que receberam a leitura.
/// </summary>
public record EventoSensorAceito(Dispositivo Sensor, string Tipo, string Valor,
    List<Dispositivo> Alvos,
    string? Contexto = null, string? Aviso = null);

/// <summary>
/// Saída da comanda: se foi liberada, o texto exibido e o pedido, se houver.
/// </summary>
public record SaidaComanda(bool Liberada, string Texto, int? PedidoId = null);
