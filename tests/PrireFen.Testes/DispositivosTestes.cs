/*
 * Tests the device service: a sensor whose JSON parameters hold a rule that points a matching
 * event text at a relay, tokens that a sensor must present for its events to be accepted, the
 * event log, and rule cleanup when the target device is deleted. One static service instance is
 * shared by the tests, and all state lives in the test database. Each pair of devices gets a
 * unique name suffix.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class DispositivosTestes
{
    static readonly DispositivoServico Servico = new();

    /// <summary>
    /// Saves a relay, then a sensor whose single rule fires that relay when the event text contains
    /// "ocupado". The relay is saved first so that its id exists when the rule is written.
    /// </summary>
    static (Dispositivo Rele, Dispositivo Sensor) SensorComRegra()
    {
        var g = Guid.NewGuid().ToString("N")[..8];
        var rele = Servico.Salvar(new Dispositivo { Nome = "Relé " + g, Tipo = TipoDispositivo.Rele, Conexao = ConexaoDispositivo.TcpHttp, Endereco = "http://127.0.0.1:9/relay/0?turn=on" }, LojaDeTeste.Admin);
        var sensor = Servico.Salvar(new Dispositivo
        {
            Nome = "Sensor " + g, Tipo = TipoDispositivo.Sensor, Conexao = ConexaoDispositivo.Nenhuma,
            Parametros = $$"""{"regras":[{"contem":"ocupado","dispositivoId":{{rele.Id}}}]}""",
        }, LojaDeTeste.Admin);
        return (rele, sensor);
    }

    [Fact]
    public void Evento_com_token_valido_e_gravado_com_as_regras_e_token_invalido_e_recusado()
    {
        BancoDeTeste.Garantir();
        var (rele, sensor) = SensorComRegra();
        var token = Servico.GerarToken(sensor.Id, LojaDeTeste.Admin);

        // "Ocupado" matches the rule written as "ocupado", so the match ignores case, and the
        // event names the relay as its target.
        var ev = Servico.ReceberEvento(sensor.Id, token, "laco", "Ocupado", "127.0.0.1");
        Assert.Equal([rele.Id], ev!.Alvos.Select(a => a.Id));
        Assert.Empty(Servico.ReceberEvento(sensor.Id, token, "laco", "livre", null)!.Alvos);
        // A wrong token or no token gives null, and the event is not accepted.
        Assert.Null(Servico.ReceberEvento(sensor.Id, token + "x", "laco", "ocupado", null));
        Assert.Null(Servico.ReceberEvento(sensor.Id, null, "laco", "ocupado", null));

        var log = Servico.ListarEventos(DateTime.Today, DateTime.Today, sensor.Id, false, null, 10);
        // Newest first. The origin appears only when one was given, and a matched rule adds the
        // device it will fire.
        Assert.Equal(["laco: livre", $"laco: Ocupado (de 127.0.0.1) → acionar {rele.Nome}"], log.Select(e => e.Detalhes));
        Assert.Equal(log[0].Id, Servico.ListarComStatus().Single(d => d.Dispositivo.Id == sensor.Id).UltimoEvento!.Id);

        // After revocation, the previously valid token is refused.
        Servico.RevogarToken(sensor.Id, LojaDeTeste.Admin);
        Assert.Null(Servico.ReceberEvento(sensor.Id, token, "laco", "ocupado", null));
    }

    [Fact]
    public void Excluir_o_alvo_tira_a_regra_do_sensor_e_so_administrador_configura()
    {
        BancoDeTeste.Garantir();
        var (rele, sensor) = SensorComRegra();
        Servico.Excluir(rele.Id, LojaDeTeste.Admin);
        // The sensor's only rule pointed at the deleted relay, so its parameters end up null.
        Assert.Null(Servico.Obter(sensor.Id)!.Parametros);
        // A user id that is not an administrator cannot generate tokens.
        Assert.Throws<RegraNegocioException>(() => Servico.GerarToken(sensor.Id, -1));
    }
}
