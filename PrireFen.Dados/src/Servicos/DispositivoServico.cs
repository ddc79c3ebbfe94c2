using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Operações de configuração de dispositivos (cancela, relé, outros).
public class DispositivoServico
{
    // Teto de regras de automação de um sensor. Validar aqui reporta o erro certo na interface.
    public const int MaxRegras = 20;

    // ------------------------------------------------------------------ catálogo

    public List<Dispositivo> Listar(bool somenteAtivos = false)
    {
        using var db = Banco.Criar();
        IQueryable<Dispositivo> q = db.Dispositivos.AsNoTracking();
        if (somenteAtivos) q = q.Where(d => d.Ativo);
        return q.OrderBy(d => d.Nome).ToList();
    }

    // Dispositivos com o resumo do último evento registrado — alimenta as abas de configuração. O último evento vem de
    // uma subconsulta correlacionada, e não de carregar todo o histórico: a tabela de eventos cresce sem teto.
    public List<DispositivoResumo> ListarComStatus()
    {
        using var db = Banco.Criar();
        // The last event comes from a subquery per device. The record is built only after ToList,
        // in memory.
        return db.Dispositivos.AsNoTracking().OrderBy(d => d.Nome)
            .Select(d => new
            {
                d,
                Ultimo = db.EventosDispositivo.Where(e => e.DispositivoId == d.Id).OrderByDescending(e => e.Id).FirstOrDefault()
            }).ToList()
            .Select(x => new DispositivoResumo(x.d, x.Ultimo)).ToList();
    }

    public Dispositivo? Obter(int id)
    {
        using var db = Banco.Criar();
        return db.Dispositivos.AsNoTracking().FirstOrDefault(d => d.Id == id);
    }

    // ------------------------------------------------------------------ terminal

    // O nome de computador (terminal) que as telas usam para filtrar quais dispositivos aparecem: vazio vale em qualquer
    // caixa, enquanto um valor exige o caixa exato.
    public static bool AtendeTerminal(Dispositivo d, string terminal) =>
        string.IsNullOrWhiteSpace(d.Terminal) ||
        string.Equals(d.Terminal.Trim(), terminal, StringComparison.OrdinalIgnoreCase);

    // O caixa está declarado no Terminal do aparelho, e não apenas herdado por ele estar vazio.
    public static bool DoTerminalExplicito(Dispositivo d, string terminal) =>
        !string.IsNullOrWhiteSpace(d.Terminal) &&
        string.Equals(d.Terminal.Trim(), terminal.Trim(), StringComparison.OrdinalIgnoreCase);

    // Os dispositivos de um terminal: os genéricos (terminal vazio) mais os daquele caixa, ativos.
    public List<Dispositivo> DoTerminal(string terminal)
    {
        using var db = Banco.Criar();
        // The filter compares in upper case to ignore case. Null or empty Terminal means a generic
        // device that appears on every terminal.
        var t = terminal.Trim().ToUpper();
        return db.Dispositivos.AsNoTracking().Where(d => d.Ativo && (d.Terminal == null || d.Terminal == "" || d.Terminal.ToUpper() == t))
            .OrderBy(d => d.Nome).ToList();
    }

    // Só administradores ativos alteram a configuração de dispositivos.
    private static void ExigirAdmin(AppDbContext db, int usuarioId)
    {
        var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId);
        if (u is null || !u.Ativo || !u.EhAdministrador)
            throw new RegraNegocioException("Somente administradores podem configurar dispositivos.");
    }


    // ------------------------------------------------------------------ gravar

    public Dispositivo Salvar(Dispositivo dados, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirAdmin(db, usuarioId);

        var nome = (dados.Nome ?? "").Trim();
        if (nome.Length == 0) throw new RegraNegocioException("Informe o nome do dispositivo.");
        if (nome.Length > 80) throw new RegraNegocioException("O nome do dispositivo pode ter no máximo 80 caracteres.");
        if (!Enum.IsDefined(dados.Tipo)) throw new RegraNegocioException("Escolha o tipo do dispositivo.");
        if (!Enum.IsDefined(dados.Conexao)) throw new RegraNegocioException("Escolha a conexão do dispositivo.");

        // O endereço só tem sentido para a conexão escolhida.
        var endereco = ValidarEndereco(dados.Tipo, dados.Conexao, dados.Endereco);

        // Terminal: o caixa exato que usa o aparelho, ou vazio para valer em qualquer caixa.
        var terminal = string.IsNullOrWhiteSpace(dados.Terminal) ? null : dados.Terminal.Trim();
        if (terminal != null && terminal.Length > 60)
            throw new RegraNegocioException("O nome do computador pode ter no máximo 60 caracteres.");

        // Tipos que exigem terminal precisam do caixa declarado, mesmo em equipamentos de rede.
        if (terminal == null && TiposDispositivo.ExigeTerminal(dados.Tipo))
            throw new RegraNegocioException($"Informe o computador do caixa onde {Artigo(dados.Tipo)} fica (campo Computador; o botão \"Este\" usa o nome deste). Só esse caixa vai usá-la — mesmo em equipamentos de rede.");

        // Os parâmetros são lidos no modo estrito e limpos para o tipo e a conexão escolhidos antes de validar.
        var p = ParametrosDispositivo.LerEstrito(dados.Parametros).Limpar(dados.Tipo, dados.Conexao);
        // This must run before ParaJson because it normalizes rule text inside p, and the
        // normalized text is what gets persisted.
        ValidarParametros(db, dados.Id, dados.Tipo, dados.Conexao, p);
        var parametros = p.ParaJson();
        // An empty parameter object is stored as null, so "no parameters" has a single
        // representation for the jsonMudou comparison.
        if (parametros == "{}") parametros = null;
        if (parametros != null && parametros.Length > 2000)
            throw new RegraNegocioException("A configuração ficou grande demais (máx. 2000 caracteres). Encurte o corpo, os cabeçalhos ou as regras.");

        // The device's own id is excluded, so keeping or re-casing its own name passes. The
        // comparison ignores case.
        var nomeMin = nome.ToLower();
        if (db.Dispositivos.Any(d => d.Id != dados.Id && d.Nome.ToLower() == nomeMin))
            throw new RegraNegocioException($"Já existe um dispositivo chamado \"{nome}\".");

        using var tx = db.Database.BeginTransaction();

        Dispositivo d;
        if (dados.Id == 0)
        {
            d = new Dispositivo();
            db.Dispositivos.Add(d);
        }
        else
        {
            // FOR UPDATE holds the row until commit, so concurrent saves of the same device are
            // serialized.
            d = db.Dispositivos.FromSqlInterpolated($"SELECT * FROM dispositivos WHERE id = {dados.Id} FOR UPDATE").FirstOrDefault()
                ?? throw new RegraNegocioException("Dispositivo não encontrado (pode ter sido excluído).");
        }

        // This is computed before the fields are overwritten, so old values are captured. A new
        // device has no old values (null).
        var mudancas = Auditoria.Mudancas(
            ("Nome", d.Nome, nome),
            ("Tipo", d.Id == 0 ? null : TiposDispositivo.Nome(d.Tipo), TiposDispositivo.Nome(dados.Tipo)),
            ("Conexão", d.Id == 0 ? null : TiposDispositivo.Nome(d.Conexao), TiposDispositivo.Nome(dados.Conexao)),
            ("Endereço", d.Endereco, endereco),
            ("Terminal", d.Terminal, terminal),
            ("Ativo", d.Id == 0 ? null : (object)d.Ativo, (object)dados.Ativo));
        var jsonMudou = d.Parametros != parametros;

        var novo = d.Id == 0;
        d.Nome = nome;
        d.Tipo = dados.Tipo;
        d.Conexao = dados.Conexao;
        d.Endereco = endereco;
        d.Terminal = terminal;
        d.Parametros = parametros;
        d.Ativo = dados.Ativo;
        d.AtualizadoEm = DateTime.UtcNow;

        // The first SaveChanges assigns d.Id for a new device, and the audit text needs it.
        db.SaveChanges();
        var alt = $"#{d.Id} {d.Nome}" + (mudancas.Length > 0 ? " — " + mudancas : "") +
                  (jsonMudou && !novo ? " — parâmetros do driver alterados" : "");
        Auditoria.Registrar(db, usuarioId, novo ? "Dispositivo cadastrado" : "Dispositivo alterado", alt, "Desktop");
        db.SaveChanges();
        tx.Commit();
        // The entry is removed only after commit. Removing it earlier could let a concurrent
        // validation repopulate the cache from the old row.
        CacheTokens.TryRemove(d.Id, out _); // alterar conexão/endereço não deve ser confundível com cache velho
        return d;
    }

    private static string? ValidarEndereco(TipoDispositivo tipo, ConexaoDispositivo conexao, string? endereco)
    {
        var e = (endereco ?? "").Trim();
        // The length limit applies to every connection before the per-connection checks.
        if (e.Length > 300) throw new RegraNegocioException("O endereço pode ter no máximo 300 caracteres.");

        switch (conexao)
        {
            case ConexaoDispositivo.Nenhuma:
                // Sem conexão: só aparelhos passivos, que apenas enviam leituras ao sistema.
                var aceita = tipo == TipoDispositivo.Sensor || tipo == TipoDispositivo.Leitor || tipo == TipoDispositivo.Outro;
                if (!aceita) throw new RegraNegocioException($"Escolha como o sistema se comunica com {Artigo(tipo)} (HTTP, TCP, serial ou impressora).");
                // Passive devices may keep an optional address. Blank is stored as null.
                return e.Length == 0 ? null : e;

            case ConexaoDispositivo.TcpHttp:
                if (!Uri.TryCreate(e, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    throw new RegraNegocioException("Informe a URL completa, ex.: http://192.168.0.50/relay/0?turn=on");
                return e;

            case ConexaoDispositivo.Tcp:
                ValidarHostPorta(e);
                return e;

            case ConexaoDispositivo.Serial:
                // This accepts COM1 through COM999 in any case.
                if (!Regex.IsMatch(e, @"^COM\d{1,3}$", RegexOptions.IgnoreCase))
                    throw new RegraNegocioException("Informe a porta serial, ex.: COM3 (veja no Gerenciador de Dispositivos do Windows).");
                // Normalized so that "com3" is stored as "COM3".
                return e.ToUpperInvariant();

            case ConexaoDispositivo.Impressora:
                if (tipo is TipoDispositivo.Sensor or TipoDispositivo.Balanca)
                    throw new RegraNegocioException($"{TiposDispositivo.Nome(tipo)} não funciona pela fila de impressão. Use serial ou TCP.");
                if (e.Length == 0) throw new RegraNegocioException("Escolha a impressora do Windows.");
                return e;

            default:
                return e;
        }
    }

    // TCP e protocolos de rede: host ou IP seguido de :porta. Público para que outros pontos validem endereços de rede
    // pelo mesmo critério.
    public static (string Host, int Porta) ValidarHostPorta(string? endereco)
    {
        var e = (endereco ?? "").Trim();
        var i = e.LastIndexOf(':');
        if (i <= 0 || i == e.Length - 1 || !int.TryParse(e[(i + 1)..], out var porta) || porta is < 1 or > 65535)
            throw new RegraNegocioException("Informe o endereço no formato host:porta, ex.: 192.168.0.60:6722");

        // The brackets of an IPv6 literal are removed. "[::1]" becomes "::1".
        var host = e[..i].Trim('[', ']');
        if (host.Length == 0 || host.Contains(' ') || host.Contains('/'))
            throw new RegraNegocioException("Endereço de rede inválido. Use host:porta, ex.: 192.168.0.60:6722");

        return (host, porta);
    }

    private static void ValidarParametros(AppDbContext db, int id, TipoDispositivo tipo, ConexaoDispositivo conexao, ParametrosDispositivo p)
    {
        // A null timeout skips the range check.
        if (p.TimeoutMs is { } to && (to < 100 || to > 60000))
            throw new RegraNegocioException("O tempo limite deve ficar entre 100 e 60000 ms.");

        if (conexao == ConexaoDispositivo.TcpHttp)
        {
            if (p.MetodoEfetivo is not ("GET" or "POST" or "PUT")) throw new RegraNegocioException("Método HTTP inválido. Use GET, POST ou PUT.");

            p.ListarCabecalhos(); // também valida o formato "Nome: valor"

            if (p.Autenticacao is { } a && a is not ("basic" or "digest")) throw new RegraNegocioException("Tipo de autenticação HTTP inválido.");

            if (p.Url2 is { } u2 && (!Uri.TryCreate(u2, UriKind.Absolute, out var uri2) || uri2.Scheme is not ("http" or "https")))
                throw new RegraNegocioException("A URL do segundo comando (pulso) é inválida.");
        }

        // Conexões que enviam bytes: os comandos precisam estar no formato escolhido, e o principal só pode ficar
        // vazio para aparelhos que não recebem comando.
        if (conexao is ConexaoDispositivo.Serial or ConexaoDispositivo.Tcp or ConexaoDispositivo.Impressora && tipo != TipoDispositivo.Balanca)
        {
            // Scales skip this block on every connection. Comando2 is parsed only to validate its
            // format, and the result is discarded.
            var comando = Carga.Ler(p.Comando, p.FormatoEfetivo);
            Carga.Ler(p.Comando2, p.FormatoEfetivo);
            // Sensors, cash drawers and readers may have no main command.
            if (comando.Length == 0 && tipo is not (TipoDispositivo.Sensor or TipoDispositivo.Gaveta or TipoDispositivo.Leitor))
                throw new RegraNegocioException("Informe o comando que será enviado ao dispositivo.");
        }

        if (conexao == ConexaoDispositivo.Serial)
        {
            if (!Bauds.Contains(p.BaudEfetivo)) throw new RegraNegocioException("Velocidade (baud) inválida.");
            if (p.BitsDados is { } bits && (bits < 5 || bits > 8)) throw new RegraNegocioException("Bits de dados deve ser 5, 6, 7 ou 8.");
            if (p.ParidadeEfetiva is not ("Nenhuma" or "Par" or "Impar" or "Marca" or "Espaco")) throw new RegraNegocioException("Paridade inválida.");
            if (p.BitsParadaEfetivo is not ("1" or "1.5" or "2")) throw new RegraNegocioException("Bits de parada deve ser 1, 1.5 ou 2.");
        }

        if (tipo == TipoDispositivo.Balanca)
        {
            if (conexao is not (ConexaoDispositivo.Serial or ConexaoDispositivo.Tcp)) throw new RegraNegocioException("A balança precisa de conexão serial (COM) ou TCP (conversor serial-rede).");
            if (p.ProtocoloEfetivo is not ("Toledo" or "Filizola" or "Continuo")) throw new RegraNegocioException("Protocolo de balança inválido.");
            Carga.Hex(p.SolicitacaoEfetiva);
            if (p.CasasDecimais is { } c && (c < 0 || c > 4)) throw new RegraNegocioException("Casas decimais da balança: de 0 a 4.");
            if (p.Tentativas is { } t && (t < 1 || t > 10)) throw new RegraNegocioException("Tentativas da balança: de 1 a 10.");
        }

        // ---------------------------------- operação (saída)
        if (p.Pulso == true && p.PulsoMs is { } pm && (pm < 50 || pm > 60000)) throw new RegraNegocioException("O intervalo do pulso deve ficar entre 50 e 60000 ms.");
        // This field limits how long a paid tab still opens the exit, from 1 minute up to one day.
        if (p.SaidaMinutos is { } m && (m < 1 || m > 1440)) throw new RegraNegocioException("A validade do pagamento para a saída deve ficar entre 1 e 1440 minutos.");
        if (p.LiberarAoPagar is { } l && !Enum.IsDefined(l)) throw new RegraNegocioException("Opção de liberação ao pagar inválida.");
        if (p.RegrasEfetivas.Count > MaxRegras) throw new RegraNegocioException($"No máximo {MaxRegras} regras por sensor.");

        foreach (var r in p.RegrasEfetivas)
        {
            // This mutates the rule in place. Trimmed text, or null for blank text, is what gets
            // saved.
            r.Contem = string.IsNullOrWhiteSpace(r.Contem) ? null : r.Contem.Trim();
            if (r.Contem is { } c && c.Length > 60) throw new RegraNegocioException("O texto da regra pode ter no máximo 60 caracteres.");
            // Id 0 means a device not yet saved, which cannot be a target yet.
            if (r.DispositivoId == id && id != 0) throw new RegraNegocioException("Uma regra não pode acionar o próprio sensor.");
            if (r.Condicao is { } cond && !Enum.IsDefined(cond))
                throw new RegraNegocioException("Condição de regra inválida.");
            // There is one lookup per rule, at most MaxRegras.
            var alvo = db.Dispositivos.AsNoTracking().FirstOrDefault(d => d.Id == r.DispositivoId)
                ?? throw new RegraNegocioException("Uma das regras aponta para um dispositivo que não existe mais.");
            if (!TiposDispositivo.PodeSerAlvo(alvo.Tipo))
                throw new RegraNegocioException($"\"{alvo.Nome}\" ({TiposDispositivo.Nome(alvo.Tipo)}) não pode ser acionado por regra. Use cancela, relé, catraca, gaveta ou outro.");
        }
    }

    private static string Artigo(TipoDispositivo t) => t switch
    {
        TipoDispositivo.Cancela => "a cancela",
        TipoDispositivo.Rele => "o relé",
        TipoDispositivo.Balanca => "a balança",
        TipoDispositivo.Gaveta => "a gaveta",
        TipoDispositivo.Impressora => "a impressora",
        TipoDispositivo.Catraca => "a catraca",
        _ => "o dispositivo"
    };

    public void Excluir(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirAdmin(db, usuarioId);

        using var tx = db.Database.BeginTransaction();
        var d = db.Dispositivos.FromSqlInterpolated($"SELECT * FROM dispositivos WHERE id = {id} FOR UPDATE").FirstOrDefault()
            ?? throw new RegraNegocioException("Dispositivo não encontrado (pode ter sido excluído).");

        // Regras que miram este aparelho viram referência solta (sem cascade no Parametros JSONB) — tirar das origens.
        var origens = db.Dispositivos.FromSqlInterpolated(
                $"SELECT * FROM dispositivos WHERE id <> {id} AND tipo IN ({(short)TipoDispositivo.Sensor}, {(short)TipoDispositivo.Leitor}) ORDER BY id FOR UPDATE")
            .ToList();
        // Sensor and reader rows are locked in id order before editing their rules, so concurrent
        // deletions take locks in the same sequence.
        var removidas = new List<string>();
        foreach (var origem in origens)
        {
            var par = ParametrosDispositivo.Ler(origem.Parametros);
            if (par.Regras is null) continue;
            // A source with no rule pointing at this device is left untouched and not listed in
            // the audit.
            if (par.Regras.RemoveAll(r => r.DispositivoId == id) == 0) continue;
            // An empty list becomes null so the JSON omits it, and a fully empty object is stored
            // as null below.
            if (par.Regras.Count == 0) par.Regras = null;
            var j = par.ParaJson();
            origem.Parametros = j == "{}" ? null : j;
            origem.AtualizadoEm = DateTime.UtcNow;
            removidas.Add(origem.Nome);
        }

        // The count is taken before the removal so the audit can report how many events go along
        // with the device.
        var eventos = db.EventosDispositivo.Count(e => e.DispositivoId == id);
        db.Dispositivos.Remove(d);

        Auditoria.Registrar(db, usuarioId, "Dispositivo excluído",
            $"#{d.Id} {d.Nome} ({TiposDispositivo.Nome(d.Tipo)}) — {eventos} evento(s) apagado(s)" +
            (removidas.Count > 0 ? " — regras removidas de: " + string.Join(", ", removidas) : ""), "Desktop");
        db.SaveChanges();
        tx.Commit();
        // This runs after commit, like the other token paths.
        CacheTokens.TryRemove(id, out _);
    }

    // Gera (ou troca) o token de um dispositivo. Deixa armazenado só o hash — o código puro aparece uma única vez na
    // resposta, exatamente como a senha de um usuário.
    public string GerarToken(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirAdmin(db, usuarioId);
        using var tx = db.Database.BeginTransaction();
        var d = db.Dispositivos.FromSqlInterpolated($"SELECT * FROM dispositivos WHERE id = {id} FOR UPDATE").FirstOrDefault()
            ?? throw new RegraNegocioException("Dispositivo não encontrado.");
        // 32 random bytes become 44 base64 characters ending in one '='. Trimming leaves 43
        // characters, and '+' and '/' are swapped so the token fits in a URL.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var trocado = !string.IsNullOrEmpty(d.TokenHash);
        // Only the hash is persisted. The plain token exists only in the return value.
        d.TokenHash = Senha.GerarHash(token);
        d.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, trocado ? "Token de dispositivo renovado" : "Token de dispositivo gerado",
            $"#{d.Id} {d.Nome}", "Desktop");
        db.SaveChanges();
        tx.Commit();
        CacheTokens.TryRemove(id, out _);
        return token;
    }

    // Remove o token: todas as chamadas do dispositivo passam a ser rejeitadas até gerar um novo.
    public void RevogarToken(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirAdmin(db, usuarioId);
        var d = db.Dispositivos.FirstOrDefault(x => x.Id == id) ?? throw new RegraNegocioException("Dispositivo não encontrado.");
        // Revoking a device that has no token is reported as an error rather than ignored.
        if (string.IsNullOrEmpty(d.TokenHash)) throw new RegraNegocioException("Este dispositivo não tem token.");
        d.TokenHash = null;
        d.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, "Token de dispositivo revogado", $"#{d.Id} {d.Nome}", "Desktop");
        db.SaveChanges();
        CacheTokens.TryRemove(id, out _);
    }

    // Cache processo-local da verificação de token: o hash lento (Senha.Verificar) roda uma vez; depois basta comparar
    // em tempo constante o SHA-256 do token, enquanto o hash gravado do dispositivo não mudar.
    private static readonly ConcurrentDictionary<int, (string Hash, byte[] HashToken)> CacheTokens = new();

    public Dispositivo? ValidarToken(int id, string? token)
    {
        // The length limit applies before trimming. A null, empty or whitespace-only token is
        // rejected without touching the database.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 200) return null;
        token = token.Trim();
        using var db = Banco.Criar();
        var d = db.Dispositivos.AsNoTracking().FirstOrDefault(x => x.Id == id);
        // An inactive device is rejected even when its token is correct.
        if (d is null || !d.Ativo || string.IsNullOrEmpty(d.TokenHash)) return null;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        // A cache hit requires the cached hash to equal the device's current TokenHash, so
        // renewing or revoking the token invalidates the entry even in a process that never ran
        // TryRemove.
        if (CacheTokens.TryGetValue(id, out var hit) && hit.Hash == d.TokenHash &&
            CryptographicOperations.FixedTimeEquals(hit.HashToken, hash))
            return d;

        bool ok;
        try { ok = Senha.Verificar(token, d.TokenHash); }
        catch (FormatException) { ok = false; } // hash em formato inesperado: rejeita, não estoura
        if (!ok) return null;

        // Reached only after the slow check has succeeded. Later calls with the same token and the
        // same stored hash skip Senha.Verificar.
        CacheTokens[id] = (d.TokenHash, hash);
        return d;
    }

    public EventoSensorAceito? ReceberEvento(int id, string? token, string? tipo, string? valor, string? origem)
    {
        var d = ValidarToken(id, token);
        if (d is null) return null;

        tipo = Limitar(string.IsNullOrWhiteSpace(tipo) ? "evento" : tipo.Trim(), 60);
        valor = string.IsNullOrWhiteSpace(valor) ? null : Limitar(valor.Trim(), 300);

        // As regras do sensor decidem o que cada leitura aciona. As sem condição valem sempre; as condicionadas à
        // comanda paga só acionam quando a leitura libera a saída dessa comanda.
        var par = ParametrosDispositivo.Ler(d.Parametros);
        var casadas = par.RegrasEfetivas.Where(r => r.Corresponde(tipo, valor)).ToList();
        var livres = casadas.Where(r => r.Condicao is null).Select(r => r.DispositivoId).ToHashSet();
        var condicionadas = casadas.Where(r => r.Condicao == CondicaoRegra.ComandaPaga).Select(r => r.DispositivoId).ToHashSet();
        // Com regra condicionada, a verificação da comanda e o registro do evento ficam na mesma transação.
        var idsAlvo = livres.Union(condicionadas).ToList();
        using var db = Banco.Criar();
        // The transaction opens only when a paid-tab rule matched. The tab row locked in
        // VerificarSaidaComanda stays locked until the event carrying the mark is committed, so
        // two simultaneous readings of the same tab cannot both pass the "already released" check.
        using var tx = condicionadas.Count > 0 ? db.Database.BeginTransaction() : null;
        // Targets exclude inactive devices and the sensor itself, even if a rule points at it.
        var alvos = idsAlvo.Count == 0 ? new List<Dispositivo>()
            : db.Dispositivos.AsNoTracking().Where(x => idsAlvo.Contains(x.Id) && x.Ativo && x.Id != d.Id).OrderBy(x => x.Id).ToList();
        // A device whose type can no longer be a target is dropped here, even though the rule was
        // accepted when it was saved.
        alvos = alvos.Where(a => TiposDispositivo.PodeSerAlvo(a.Tipo)).ToList();
        string? saida = null, negada = null, marca = null;
        // When payment is confirmed but no conditional target survived, no mark is written. That
        // payment can still release an exit on a later reading.
        if (condicionadas.Count > 0)
        {
            var saidaComanda = VerificarSaidaComanda(db, valor, par.SaidaMinutosEfetivo);
            if (!saidaComanda.Liberada)
            {
                // Saída negada: só as regras sem condição continuam valendo.
                negada = saidaComanda.Texto;
                // Only targets listed in paid-tab rules are dropped. A target that also appears in
                // an unconditional rule still fires.
                alvos = alvos.Where(a => livres.Contains(a.Id)).ToList();
            }
            else if (!alvos.Any(a => condicionadas.Contains(a.Id)))
            {
                // Pago, mas nenhum alvo ativo da regra condicionada: a saída não é marcada como liberada.
                negada = "Saída não liberada: a regra de comanda paga não tem cancela/catraca ativa.";
            }
            else
            {
                saida = saidaComanda.Texto;
                // This mark goes into Detalhes. VerificarSaidaComanda searches for it to refuse a
                // second exit for the same order.
                marca = MarcaSaida(saidaComanda.PedidoId!.Value);
            }
        }
        var detalhes = tipo + (valor == null ? "" : ": " + valor) + (origem == null ? "" : " (de " + origem + ")") +
                       (marca == null ? "" : $" {marca} saída liberada: {saida}") + (negada == null ? "" : " — " + negada) +
                       (alvos.Count > 0 ? " → acionar " + string.Join(", ", alvos.Select(a => a.Nome)) : "");
        db.EventosDispositivo.Add(new EventoDispositivo { DispositivoId = d.Id, Tipo = "Sensor", Detalhes = Limitar(detalhes, 1000), Sucesso = true });
        db.SaveChanges();
        tx?.Commit();
        return new EventoSensorAceito(d, tipo, valor, alvos, saida, negada);
    }

    // Marca gravada no evento que liberou a saída de uma comanda; impede que o mesmo pagamento libere duas saídas.
    public static string MarcaSaida(int pedidoId) => $"[saída pedido #{pedidoId}]";

    // Decide a liberação da saída pela comanda informada na leitura.
    private static SaidaComanda VerificarSaidaComanda(AppDbContext db, string? valor, int minutos)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return new(false, "Saída negada: o leitor não enviou o número da comanda (campo \"valor\").", null);
        string norm;
        try { norm = PedidoServico.NormalizarIdentificador(valor); }
        catch (RegraNegocioException) { return new(false, "Saída negada: número de comanda inválido.", null); }
        if (norm.Length == 0)
            return new(false, "Saída negada: o leitor não enviou o número da comanda (campo \"valor\").", null);

        // O pedido mais recente com esse número, travado: um número reaberto pode ter mais de um pedido.
        // Cancelada não libera.
        var p = db.Pedidos.FromSqlInterpolated(
                $"SELECT * FROM pedidos WHERE tipo = {(short)TipoPedido.Comanda} AND identificador = {norm} ORDER BY id DESC LIMIT 1 FOR UPDATE")
            .AsNoTracking().AsEnumerable().FirstOrDefault();
        // The query takes the newest order with this number, ordered by id, and locks it. An older
        // order that reused the same number is never considered.
        if (p is null) return new(false, $"Saída negada: comanda {norm} não encontrada.", null);
        if (p.Status == StatusPedido.Cancelado)
            return new(false, $"Saída negada: a comanda {norm} foi cancelada.", null);
        if (p.Status != StatusPedido.Finalizado || p.FechadoEm is not { } pagaEm)
            return new(false, $"Saída negada: a comanda {norm} ainda não foi paga.", null);
        // FechadoEm is only relabelled as UTC, not converted, so the stored value must already be
        // UTC for the window to be right.
        pagaEm = DateTime.SpecifyKind(pagaEm, DateTimeKind.Utc);
        // Example: minutes = 15 and payment at 10:00 UTC. A reading at 10:16 is denied, while one
        // at 10:14 passes.
        if (DateTime.UtcNow - pagaEm > TimeSpan.FromMinutes(minutos))
            return new(false, $"Saída negada: a comanda {norm} foi paga há mais de {minutos} min. Se for o caso, libere a saída manualmente.", null);
        var marca = MarcaSaida(p.Id);
        // The search only covers events since payment. The closing bracket keeps "[saída pedido
        // #12]" from matching "[saída pedido #123]".
        if (db.EventosDispositivo.AsNoTracking()
                .Where(e => e.Tipo == "Sensor" && e.CriadoEm >= pagaEm && e.Detalhes != null && e.Detalhes.Contains(marca)).OrderBy(e => e.Id).Select(e => (DateTime?)e.CriadoEm)
                .FirstOrDefault() is { } jaAberta)
            return new(false, $"Saída negada: a comanda {norm} já liberou uma saída às {DateTime.SpecifyKind(jaAberta, DateTimeKind.Utc).ToLocalTime():HH:mm}.", null);
        return new(true, $"comanda {norm} paga (pedido #{p.Id})", p.Id);
    }

    // Dispositivos acionáveis configurados para liberar a saída ao confirmar um pagamento: os que valem para qualquer
    // venda e, quando a venda tem origem registrada, também os demais. O segundo item é a origem da venda, se houver.
    public (List<Dispositivo> Alvos, string? Origem) AlvosAoPagar(IEnumerable<Dispositivo> dispositivos, int vendaId)
    {
        // Devices with no connection cannot be driven, so they never open on payment.
        var liga = dispositivos.Where(d => d.Ativo && TiposDispositivo.Acionavel(d.Tipo) && d.Conexao != ConexaoDispositivo.Nenhuma)
            .Select(d => (Dispositivo: d, Opcao: ParametrosDispositivo.Ler(d.Parametros).LiberarAoPagarEfetivo)).Where(x => x.Opcao != LiberacaoPagamento.Nao).ToList();
        if (liga.Count == 0) return ([], null);
        var (fechouOrigem, origem) = OrigemDaVenda(vendaId);
        // QualquerVenda always fires. The other non-Nao options fire only when the sale has a
        // registered origin.
        return (liga.Where(x => x.Opcao == LiberacaoPagamento.QualquerVenda || fechouOrigem).Select(x => x.Dispositivo).ToList(), origem);
    }

    // Origem da venda como texto legível; (false, null) quando a venda não tem origem registrada.
    public (bool Recebida, string? Origem) OrigemDaVenda(int vendaId)
    {
        using var db = Banco.Criar();
        // This yields null both when the sale has no order and when the sale does not exist.
        var pedidoId = db.Vendas.AsNoTracking().Where(v => v.Id == vendaId).Select(v => v.PedidoId).FirstOrDefault();
        // O pedido ligado em Venda.PedidoId ou o que aponta para a venda; senão, um abastecimento.
        var dona = db.Pedidos.AsNoTracking()
            .Where(x => pedidoId != null && x.Id == pedidoId || x.VendaId == vendaId)
            .Select(x => new { x.Id, x.Tipo, x.Identificador }).FirstOrDefault();
        if (dona is not null)
            return (true, dona.Tipo switch { TipoPedido.Comanda => $"comanda {dona.Identificador}", TipoPedido.Mesa => $"mesa {dona.Identificador}", _ => $"pedido #{dona.Id}" });
        return db.Abastecimentos.AsNoTracking().Any(a => a.VendaId == vendaId) ? (true, "abastecimento") : (false, null);
    }

    // ------------------------------------------------------------------ eventos

    public void RegistrarEvento(int dispositivoId, string tipo, string? detalhes, bool sucesso, int? usuarioId)
    {
        using var db = Banco.Criar();
        // Tipo falls back to "Evento" and is cut to 20 characters. Detalhes is cut to 1000.
        db.EventosDispositivo.Add(new EventoDispositivo
        {
            DispositivoId = dispositivoId,
            Tipo = Limitar(string.IsNullOrWhiteSpace(tipo) ? "Evento" : tipo, 20),
            Detalhes = detalhes == null ? null : Limitar(detalhes, 1000),
            Sucesso = sucesso,
            UsuarioId = usuarioId
        });
        db.SaveChanges();
    }

    // Log de eventos do período (dias locais, inclusive), mais recentes primeiro, com o nome do aparelho e de quem
    // acionou, na hora local. Filtra por dispositivo, só falhas e texto (tipo ou detalhes); no máximo `limite` linhas.
    public List<EventoLinha> ListarEventos(DateTime de, DateTime ate, int? dispositivoId, bool somenteFalhas, string? busca, int limite)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        var q = db.EventosDispositivo.AsNoTracking().Where(e => e.CriadoEm >= ini && e.CriadoEm < fim);
        if (dispositivoId is { } id) q = q.Where(e => e.DispositivoId == id);
        if (somenteFalhas) q = q.Where(e => !e.Sucesso);
        if (!string.IsNullOrWhiteSpace(busca))
        {
            // Os curingas do LIKE digitados valem como texto.
            var t = busca.Trim();
            var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            q = q.Where(e => EF.Functions.ILike(e.Tipo, padrao) || (e.Detalhes != null && EF.Functions.ILike(e.Detalhes, padrao)));
        }
        return (from e in q.OrderByDescending(e => e.Id).Take(Math.Max(0, limite))
                join d in db.Dispositivos on e.DispositivoId equals d.Id into ds
                from d in ds.DefaultIfEmpty()
                join u in db.Usuarios on e.UsuarioId equals (int?)u.Id into us
                from u in us.DefaultIfEmpty()
                orderby e.Id descending
                select new EventoLinha(e.Id, e.CriadoEm, e.DispositivoId, d != null ? d.Nome : "#" + e.DispositivoId,
                    e.Tipo, e.Detalhes ?? "", e.Sucesso, u != null ? u.Nome : ""))
            .AsEnumerable()
            // A hora vai no fuso local: a grade e a exportação mostram como está.
            .Select(x => x with { CriadoEm = DateTime.SpecifyKind(x.CriadoEm, DateTimeKind.Utc).ToLocalTime() })
            .ToList();
    }

    // Grava o evento sem deixar a falha do registro interromper a resposta (o teste ou o acionamento já ocorreu).
    public static void TentarRegistrarEvento(int dispositivoId, string tipo, string? detalhes, bool sucesso, int? usuarioId)
    {
        if (dispositivoId <= 0) return; // sem id: nada a registrar
        try { new DispositivoServico().RegistrarEvento(dispositivoId, tipo, detalhes, sucesso, usuarioId); }
        catch { /* o registro do evento é auxiliar */ }
    }

    // Apaga o histórico de eventos mais antigo que X dias. Os eventos guardam URL/comando que podem trazer dado sensível —
    // a retenção é a forma de limitar esse risco.
    public int PurgarEventos(int dias, int usuarioId)
    {
        if (dias < 1) throw new RegraNegocioException("Informe pelo menos 1 dia.");
        if (dias > 3650) throw new RegraNegocioException("Informe no máximo 3650 dias.");
        using var db = Banco.Criar();
        ExigirAdmin(db, usuarioId);
        var limite = DateTime.UtcNow.AddDays(-dias);
        using var tx = db.Database.BeginTransaction();
        // ExecuteDelete runs in the database immediately, outside the change tracker. The audit
        // sits in the same transaction, so a failed audit rolls the deletion back.
        var apagados = db.EventosDispositivo.Where(e => e.CriadoEm < limite).ExecuteDelete();
        Auditoria.Registrar(db, usuarioId, "Eventos de dispositivos apagados", $"{apagados} evento(s) com mais de {dias} dia(s)", "Desktop");
        db.SaveChanges();
        tx.Commit();
        return apagados;
    }

    /// <summary>
    /// This cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string Limitar(string s, int max) => s.Length <= max ? s : s[..max];

    private static readonly int[] Bauds = [110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200];
}

// DispositivoResumo: a declaração usada pelos chamadores está em AutomacaoRepo.cs.

// EventoSensorAceito: a declaração usada pelos chamadores está em AutomacaoRepo.cs.
