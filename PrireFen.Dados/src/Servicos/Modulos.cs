using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Modulos opcionais do produto.
/// </summary>
public static class Modulos
{
    public const string Financeiro = "financeiro";
    public const string EstoqueAvancado = "estoque_avancado";
    public const string Pedidos = "pedidos";
    public const string Totem = "totem";
    public const string Posto = "posto";
    public const string Dispositivos = "dispositivos";
    public const string Assistente = "assistente";

    // Chaves de configuracao usadas por este servico.
    public const string ChaveAtivos = "modulos.ativos";
    public const string ChaveSegmento = "empresa.segmento";

    /// <summary>O que vale para o operador: os ligados, recortados pelo que a licenca inclui. Cai no
    /// nucleo se a chave nao puder ser lida e nada tiver sido lido antes.</summary>
    public static IReadOnlySet<string> Ativos => Ler().Efetivos;

    /// <summary>
    /// Any call may trigger a licence read once the cache is older than Validade.
    /// </summary>
    public static bool Ativo(string modulo) => Ativos.Contains(modulo);

    /// <summary>Ligado na configuracao, sem olhar a licenca — para a tela que o operador usa para ligar.</summary>
    public static IReadOnlySet<string> Ligados => Ler().Ligados;

    public static bool Ligado(string modulo) => Ligados.Contains(modulo);

    /// <summary>Situacao da licenca na ultima leitura.</summary>
    public static SituacaoLicenca Licenca => Ler().Situacao;

    /// <summary>Se a licenca inclui o modulo, esteja ele ligado ou nao.</summary>
    public static bool Incluido(string modulo) => Licenca.Inclui(modulo);

    /// <summary>
    /// Ligado, mas fora do que a licença inclui.
    /// </summary>
    public static bool PodeEncerrar(string modulo) => Ligado(modulo) && !Ativo(modulo);

    /// <summary>
    /// A mensagem para um módulo que não está ativo: desligado ou fora da licença.
    /// </summary>
    public static string MensagemIndisponivel(string modulo)
    {
        var nome = Todos.FirstOrDefault(t => t.Chave == modulo)?.Nome ?? modulo;
        // A module that is off, or a key outside the catalogue, gets the "switched off" message.
        // Only a module that is on but not licensed gets the licence message.
        return PodeEncerrar(modulo)
            ? $"O módulo \"{nome}\" não está incluído na licença desta loja. Fale com o administrador."
            : $"O módulo \"{nome}\" está desligado.";
    }

    // Um snapshot por leitura: ligados, efetivos e situação vêm do mesmo instante. O lock evita
    // que várias threads leiam a licença ao mesmo tempo.
    private static long _falhouEm = long.MinValue;
    /// <summary>
    /// long.MinValue means there has been no recent failure.
    /// </summary>
    private static readonly object _trava = new();
    private static Cache? _cache;

    /// <summary>Junta uma carga dos módulos com o instante em que foi lida.</summary>
    private sealed record Cache(HashSet<string> Ligados, HashSet<string> Efetivos, SituacaoLicenca Situacao, DateTime LidoEm);

    private static readonly TimeSpan Validade = TimeSpan.FromSeconds(30);
    private const int EsperaDepoisDeFalhaMs = 5000;

    private static Cache Ler()
    {
        // Lock-free fast path. The Volatile read pairs with the Volatile.Write below, so a fully
        // built record is seen.
        var atual = Volatile.Read(ref _cache);
        if (atual is not null && DateTime.UtcNow - atual.LidoEm < Validade) return atual;
        lock (_trava)
        {
            atual = _cache;
            // Checks again under the lock, because another thread may have refreshed the cache
            // while this one waited.
            if (atual is not null && DateTime.UtcNow - atual.LidoEm < Validade) return atual;
            // Depois de uma falha a pergunta só volta cinco segundos depois; o que já foi lido
            // atravessa o intervalo.
            var marcaFalha = Interlocked.Read(ref _falhouEm);
            // The failure window uses TickCount64, so wall-clock changes do not stretch or cut it
            // short. With no earlier read there is no throttling, and every call tries again.
            if (atual is not null && marcaFalha != long.MinValue
                && Environment.TickCount64 - marcaFalha < EsperaDepoisDeFalhaMs) return atual;
            try
            {
                // A licença recorta os efetivos sem reescrever os ligados: a decisão do cliente
                // volta quando a licença passa a incluir o módulo de novo.
                var licenca = Licencas.Carregar();
                // Effective means on, in the catalogue and included by the licence, all three at
                // once.
                var efetivos = licenca.Ligados.Where(m => Entregues.Contains(m) && licenca.Situacao.Inclui(m)).ToHashSet();
                var nova = new Cache(licenca.Ligados, efetivos, licenca.Situacao, DateTime.UtcNow);
                // A success clears the failure mark even when the result is not cached.
                Interlocked.Exchange(ref _falhouEm, long.MinValue);
                // Situação indisponível não vira cache: a próxima leitura pergunta de novo.
                if (licenca.Situacao.Disponivel) Volatile.Write(ref _cache, nova);
                return nova;
            }
            catch
            {
                // Antes do primeiro acerto nao existe "o ultimo conhecido" — cai no nucleo.
                // Depois dele, devolve o ultimo lido.
                Interlocked.Exchange(ref _falhouEm, Environment.TickCount64);
                if (atual is not null) return atual;
                // The fallback is not cached. Financeiro and EstoqueAvancado count as both on and
                // effective.
                var nucleo = new HashSet<string> { Financeiro, EstoqueAvancado };
                return new(nucleo, nucleo, Licencas.Indisponivel, DateTime.UtcNow);
            }
        }
    }

    /// <summary>Descarta o cache deste processo.</summary>
    public static void Recarregar()
    {
        // Also clears the failure mark, so the next read goes straight to the licence instead of
        // waiting out the five seconds.
        Interlocked.Exchange(ref _falhouEm, long.MinValue);
        Volatile.Write(ref _cache, null);
    }

    /// <summary>Marca o cache como vencido sem descartá-lo: a próxima leitura pergunta de novo, e numa
    /// falha o que já foi lido continua valendo.</summary>
    internal static void EnvelhecerCache()
    {
        var atual = Volatile.Read(ref _cache);
        // LidoEm set to MinValue makes the record stale but keeps it non-null, so a failed reload
        // still returns it.
        if (atual is not null) Volatile.Write(ref _cache, atual with { LidoEm = DateTime.MinValue });
        Interlocked.Exchange(ref _falhouEm, long.MinValue);
    }

    /// <summary>Grava a lista de módulos ligados e o segmento da empresa. So administrador.</summary>
    public static void Salvar(IEnumerable<string> ativos, string segmento, int usuarioId)
    {
        // The permission check uses its own context, which is disposed before the settings are
        // written.
        using (var db = Banco.Criar())
        {
            var usuario = db.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == usuarioId);
            // An unknown id, an inactive user or any non-administrator profile is rejected.
            if (usuario is null || !usuario.Ativo || usuario.Perfil != PerfilUsuario.Administrador)
                throw new RegraNegocioException("Somente administradores podem alterar os módulos.");
        }

        // Só chaves do catálogo, sem repetição e em ordem.
        var validos = ativos
            .Where(a => Todos.Any(t => t.Chave == a))
            .Distinct()
            .OrderBy(a => a)
            .ToList();
        // With no valid keys the value "nenhum" is stored. Otherwise the sorted keys are joined
        // with commas, for example "estoque_avancado,financeiro".
        new ConfiguracaoServico().Salvar(new Dictionary<string, string>
        {
            [ChaveAtivos] = validos.Count == 0 ? "nenhum" : string.Join(",", validos),
            [ChaveSegmento] = segmento,
        }, usuarioId);
        // Only this process sees the change at once. Other processes keep their cache for up to 30
        // seconds.
        Recarregar();
    }

    public record Info(string Chave, string Nome, string Descricao);

    public record Segmento(string Chave, string Nome, string[] Modulos);

    public static readonly IReadOnlyList<Info> Todos =
    [
        new(Financeiro, "Financeiro", "Contas a pagar e a receber, fluxo de caixa, DRE, conciliação bancária."),
        new(EstoqueAvancado, "Estoque avançado", "Lotes e validade, perdas com motivo, inventário por contagem, depósitos e transferências."),
        new(Pedidos, "Comandas, mesas e delivery", "Comandas por cartão, mesas, balcão, delivery e tela da cozinha."),
        new(Totem, "Totem de autoatendimento", "Tela cheia para o cliente montar o pedido e pagar no caixa."),
        new(Posto, "Posto de combustível", "Tanques, bicos, abastecimentos, medições e LMC."),
        new(Dispositivos, "Dispositivos", "Cancelas, relés, sensores, balança e gaveta de dinheiro."),
        new(Assistente, "Assistente de IA", "Perguntas sobre vendas, estoque e financeiro em linguagem natural."),
    ];

    /// <summary>
    /// A key that is on but missing from this set never becomes effective, whatever the licence
    /// says.
    /// </summary>
    private static readonly HashSet<string> Entregues = Todos.Select(t => t.Chave).ToHashSet();

    /// <summary>Ponto de partida na primeira instalação — não é trava: qualquer módulo pode ser ligado depois.</summary>
    public static readonly IReadOnlyList<Segmento> Segmentos =
    [
        new("mercado", "Supermercado / mercearia", [Financeiro, EstoqueAvancado, Dispositivos, Totem]),
        new("padaria", "Padaria / confeitaria", [Financeiro, EstoqueAvancado, Pedidos, Totem, Dispositivos]),
        new("restaurante", "Restaurante / lanchonete / bar", [Financeiro, EstoqueAvancado, Pedidos, Totem, Dispositivos]),
        new("posto", "Posto de combustível", [Financeiro, EstoqueAvancado, Posto, Dispositivos]),
        new("farmacia", "Farmácia", [Financeiro, EstoqueAvancado, Dispositivos]),
        new("roupas", "Loja de roupas / calçados", [Financeiro]),
        new("construcao", "Material de construção", [Financeiro, EstoqueAvancado]),
        new("servicos", "Prestação de serviços", [Financeiro]),
        new("outro", "Outro varejo", [Financeiro]),
    ];
}
