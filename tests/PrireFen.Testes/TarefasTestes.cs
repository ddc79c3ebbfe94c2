/*
 * Runs the scheduler loop on its own against the test database, lets it run half a second, then
 * cancels it. It checks that cancelling ends the loop and that no task was ready, so none shows up
 * as having run.
 */
using System.Reflection;
using PrireFen.Dados.Servicos;
using Xunit;

namespace PrireFen.Testes;

public class TarefasTestes
{
    [Fact]
    public async Task Laco_do_agendador_pula_as_tarefas_que_nao_estao_prontas_e_para_no_cancelamento()
    {
        BancoDeTeste.Garantir();
        using var cts = new CancellationTokenSource();
        // LacoAsync is private and static, so it is found by reflection and invoked with a null
        // target; the returned Task is the running loop itself.
        var laco = (Task)typeof(Agendador).GetMethod("LacoAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [cts.Token])!;
        await Task.Delay(500);
        Assert.False(laco.IsCompleted);
        cts.Cancel();
        await laco.WaitAsync(TimeSpan.FromSeconds(5));

        var rodadas = Agendador.Situacao().Select(x => x.Nome).ToHashSet();
        Assert.All(Agendador.Tarefas, t => Assert.False(t.Pronta || rodadas.Contains(t.Nome)));
    }
}
