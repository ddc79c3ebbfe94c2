using System.Reflection;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class TarefasTestes
{
    /// <summary>Tarefa pronta que só conta as vezes que rodou (ou falha, se pedido).</summary>
    sealed class TarefaContada(bool falhar = false) : ITarefaPeriodica
    {
        public string Nome { get; } = "teste_" + Guid.NewGuid().ToString("N")[..8];
        public TimeSpan Intervalo => TimeSpan.FromHours(1);
        public int Vezes;
        public void Executar(AppDbContext db, CancellationToken ct)
        {
            Vezes++;
            if (falhar) throw new RegraNegocioException("falhou de propósito");
        }
    }

    [Fact]
    public void Agendador_roda_a_tarefa_vencida_grava_a_execucao_e_nao_repete_antes_do_intervalo()
    {
        BancoDeTeste.Garantir();
        var t = new TarefaContada();
        Agendador.Rodar(t, CancellationToken.None);
        Agendador.Rodar(t, CancellationToken.None);

        Assert.Equal(1, t.Vezes);
        var s = Agendador.Situacao().Single(x => x.Nome == t.Nome);
        Assert.Equal((Banco.Terminal, (string?)null), (s.Terminal, s.Erro));
        Assert.InRange(s.UltimoSucesso!.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));

        var ruim = new TarefaContada(falhar: true);
        Agendador.Rodar(ruim, CancellationToken.None);
        Agendador.Rodar(ruim, CancellationToken.None);
        Assert.Equal(2, ruim.Vezes);   // sem sucesso gravado, a próxima volta tenta de novo
        var erro = Agendador.Situacao().Single(x => x.Nome == ruim.Nome);
        Assert.Equal(("falhou de propósito", (DateTime?)null), (erro.Erro, erro.UltimoSucesso));
    }

    [Fact]
    public async Task Laco_do_agendador_pula_as_tarefas_que_nao_estao_prontas_e_para_no_cancelamento()
    {
        BancoDeTeste.Garantir();
        using var cts = new CancellationTokenSource();
        var laco = (Task)typeof(Agendador).GetMethod("LacoAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [cts.Token])!;
        await Task.Delay(500);
        Assert.False(laco.IsCompleted);
        cts.Cancel();
        await laco.WaitAsync(TimeSpan.FromSeconds(5));

        var rodadas = Agendador.Situacao().Select(x => x.Nome).ToHashSet();
        Assert.All(Agendador.Tarefas, t => Assert.False(t.Pronta || rodadas.Contains(t.Nome)));
    }
}
