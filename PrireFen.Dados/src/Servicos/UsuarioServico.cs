/*
 * Manages system users in the database: first-run setup, sign-in, administration of accounts,
 * password changes and badge codes. Most public methods open their own context through
 * Banco.Criar, validate through Montar and Senha, record an audit entry through Auditoria and
 * save. Operations that depend on the current set of users run inside a transaction that is
 * committed only after the last save. If one of them throws a RegraNegocioException, disposing the
 * uncommitted transaction discards its writes. Logins are trimmed and lowercased before every
 * lookup or write, so stored and typed logins match.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Usuários do sistema: quem pode entrar e com que perfil.

public class UsuarioServico
{
    // Tamanho mínimo do código do crachá.
    public const int CrachaMinimo = 6;

    // Chave da configuração dos menus fixos.
    public const string ChaveMenuFixos = "menu.fixos";

    // Há algum usuário? Se não há, a tela mostra a criação do primeiro administrador.
    public bool ExisteAlgumUsuario()
    {
        using var db = Banco.Criar();
        return db.Usuarios.Any();
    }

    // Cria o primeiro usuário do sistema, obrigatoriamente administrador. Em edição gratuita, já
    // prepara a loja (nome, módulos, estoque, menu e item avulso).
    public Usuario CriarPrimeiroAdministrador(string login, string nome, string senha, string? nomeLoja = null, Edicao? edicao = null)
    {
        // A null edition falls back to Edicao.Atual; callers pass one only to override it.
        edicao ??= Edicao.Atual;
        using var db = Banco.Criar();
        // Serializable isolation makes the empty-table check and the insert behave as one step, so
        // concurrent first-run setups do not both pass the check.
        using var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

        if (db.Usuarios.Any())
            throw new RegraNegocioException("O administrador já foi criado.");

        // Montar runs before the strength check, so a bad login or an empty name is reported
        // before a weak password.
        var u = Montar(new Usuario { Login = login, Nome = nome, Perfil = PerfilUsuario.Administrador, AcessoMobile = true });
        Senha.ValidarForca(senha);
        u.SenhaHash = Senha.GerarHash(senha);
        db.Usuarios.Add(u);
        // This first save assigns u.Id, which the audit entry and the store setup below both use.
        db.SaveChanges();
        Auditoria.Registrar(db, u.Id, "Administrador inicial criado", $"Login {u.Login}", "Desktop");
        db.SaveChanges();

        // The free-edition setup runs inside the same transaction, so a failure there also undoes
        // the new administrator.
        if (edicao.Gratuita) PrepararLojaGratuita(db, u.Id, nomeLoja);

        tx.Commit();

        return u;
    }

    private static void PrepararLojaGratuita(AppDbContext db, int usuarioId, string? nomeLoja)
    {
        // Upserts one configuration entry by key. Find also sees entries already tracked, so
        // writing the same key twice updates it instead of adding a duplicate.
        void Gravar(string chave, string valor)
        {
            var c = db.Configuracoes.Find(chave);
            if (c == null) db.Configuracoes.Add(new Configuracao { Chave = chave, Valor = valor });
            else c.Valor = valor;
        }

        // A blank name is skipped. Otherwise the name is trimmed and cut to 100 characters, so a
        // 130-character name keeps its first 100.
        var nome = string.IsNullOrWhiteSpace(nomeLoja) ? null : nomeLoja.Trim();
        if (nome != null && nome.Length > 100) nome = nome[..100];
        if (nome != null) Gravar("empresa.nome", nome);

        Gravar("modulos.ativos", "");
        Gravar("estoque.permitir_negativo", "sim");
        Gravar(ChaveMenuFixos, "AcessoMobile");
        db.SaveChanges();

        ItemAvulso.Garantir(db, usuarioId);

        Auditoria.Registrar(db, usuarioId, "Loja preparada",
            $"Edição gratuita: {nome ?? "sem nome da loja"} · item avulso ligado · Celular no menu", "Desktop");
        db.SaveChanges();
    }

    // Confere login e senha; pelo celular exige também o acesso mobile liberado. Toda tentativa
    // recusada fica na auditoria.
    public Usuario? Autenticar(string login, string senha, bool mobile)
    {
        // A null login becomes empty, then is trimmed and lowercased to match the form Montar
        // stores.
        var l = (login ?? "").Trim().ToLowerInvariant();

        using var db = Banco.Criar();
        var u = db.Usuarios.FirstOrDefault(x => x.Login == l);
        var desc = mobile ? "Mobile" : "Desktop";

        string? motivo = null;
        // An unknown login and a wrong password share one message. The inactive and mobile checks
        // run only after the password has matched.
        if (u == null || !Senha.Verificar(senha ?? "", u.SenhaHash)) motivo = "Usuário ou senha inválidos.";
        else if (!u.Ativo) motivo = "Usuário desativado. Fale com o administrador.";
        else if (mobile && !u.AcessoMobile) motivo = "Este usuário não tem permissão de acesso pelo celular.";

        if (motivo != null)
        {
            // Records u?.Id, which is null for an unknown login, and at most 40 characters of the
            // typed login. It is saved before the throw because no transaction wraps this method.
            Auditoria.Registrar(db, u?.Id, "Login recusado",
                $"Login informado: {(l.Length > 40 ? l[..40] : l)} — {motivo}", desc);
            db.SaveChanges();

            throw new RegraNegocioException(motivo);
        }

        // u is non-null here, because a null user always sets motivo. The access time is stored in
        // UTC.
        u!.UltimoAcesso = System.DateTime.UtcNow;
        Auditoria.Registrar(db, u.Id, "Login", null, desc);
        db.SaveChanges();
        return u;
    }

    public Usuario? Obter(int id)
    {
        using var db = Banco.Criar();
        // Returns an untracked entity, because the context is disposed on return; returns null for
        // an unknown id.
        return db.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == id);
    }

    // ===== Administração (somente administradores) =====

    // Todos os usuários, ativos ou não (para a tela de gerenciamento).
    public List<Usuario> Listar()
    {
        using var db = Banco.Criar();
        return db.Usuarios.AsNoTracking().OrderBy(u => u.Nome).ToList();
    }

    // Cria (Id = 0) ou altera um usuário. Apenas administradores. A senha é redefinida somente
    // quando `novaSenha` vem preenchida.
    public Usuario Salvar(Usuario dados, string? novaSenha, int idQuemAltera)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);

        var quem = db.Usuarios.Find(idQuemAltera);
        // The acting user is read inside the transaction and must be active and an administrator
        // at this moment.
        if (quem == null || !quem.Ativo || !quem.EhAdministrador)
            throw new RegraNegocioException("Somente administradores podem gerenciar usuários.");

        var login = (dados.Login ?? "").Trim().ToLowerInvariant();
        // The duplicate check skips the record being edited, so resaving a user under the same
        // login passes. For a new user (Id 0), every existing login counts.
        if (db.Usuarios.Any(u => u.Login == login && u.Id != dados.Id))
            throw new RegraNegocioException($"O login \"{login}\" já está em uso.");

        Usuario u;
        if (dados.Id == 0)
        {
            // New users always go through the strength check; edits check only when a new password
            // was typed.
            Senha.ValidarForca(novaSenha);
            u = new Usuario();
            db.Usuarios.Add(u);
        }
        else
        {
            u = db.Usuarios.Find(dados.Id) ?? throw new RegraNegocioException("Usuário não encontrado.");
            // Atualização parcial: a senha só é trocada se foi digitada nova.
            if (!string.IsNullOrEmpty(novaSenha))
                Senha.ValidarForca(novaSenha!);
        }

        // Evita ficar sem nenhum administrador ativo.
        var eraAdmin = u.EhAdministrador && u.Ativo;
        var continuaAdmin = dados.Perfil == PerfilUsuario.Administrador && dados.Ativo;
        // Refuses to demote or deactivate the last active administrator. With A active and B
        // inactive, saving A as a non-administrator fails, because no other active administrator
        // exists.
        if (eraAdmin && !continuaAdmin && !db.Usuarios.Any(x => x.Id != u.Id && x.Ativo && x.Perfil == PerfilUsuario.Administrador))
            throw new RegraNegocioException("É preciso manter pelo menos um administrador ativo.");

        dados.Login = login;
        // Montar normalizes and validates dados itself, so the comparison and the copy below use
        // the normalized login and the trimmed name.
        Montar(dados);

        string? fichaAntiga = null;
        // Old and new values are compared only on edits; a new user has nothing to compare
        // against.
        if (dados.Id != 0)
            fichaAntiga = Auditoria.Mudancas(
                ("Login", u.Login, dados.Login), ("Nome", u.Nome, dados.Nome),
                ("Perfil", u.PerfilTexto, dados.PerfilTexto), ("Celular", u.AcessoMobile, dados.AcessoMobile),
                ("Ativo", u.Ativo, dados.Ativo), ("Supervisor (pode autorizar)", u.PodeAutorizar, dados.PodeAutorizar));

        // Fields are copied one by one onto the tracked entity. Properties not listed, such as
        // CrachaHash, keep their stored values.
        u.Login = dados.Login;
        u.Nome = dados.Nome;
        u.Perfil = dados.Perfil;
        u.AcessoMobile = dados.AcessoMobile;
        u.Ativo = dados.Ativo;
        u.PodeAutorizar = dados.PodeAutorizar;
        if (!string.IsNullOrEmpty(novaSenha))
            u.SenhaHash = Senha.GerarHash(novaSenha!);

        if (dados.Id == 0)
            Auditoria.Registrar(db, idQuemAltera, "Usuário criado",
                $"{u.Login} ({u.Nome}) · {u.PerfilTexto} · celular: {(u.AcessoMobile ? "sim" : "não")}" + (u.PodeAutorizar ? " · supervisor" : ""), "Desktop");
        else
        {
            // Joins the change summary and the password note with "; " and drops empty parts. If
            // neither part has text, no audit entry is written.
            var extra = string.Join("; ", new[] { fichaAntiga, string.IsNullOrEmpty(novaSenha) ? null : "senha redefinida" }.Where(s => !string.IsNullOrEmpty(s)));
            if (extra.Length > 0)
                Auditoria.Registrar(db, idQuemAltera, "Usuário alterado", $"{u.Login} — {extra}", "Desktop");
        }
        db.SaveChanges();
        tx.Commit();
        return u;
    }

    // Redefinição pelo instalador, rodando como administrador do Windows: cria o login se não
    // existir, grava a senha nova e garante que ele esteja ativo e como administrador.
    public void RedefinirAdministrador(string login, string novaSenha)
    {
        // The password strength is checked before the database is opened.
        Senha.ValidarForca(novaSenha);
        var l = (login ?? "").Trim().ToLowerInvariant();

        using var db = Banco.Criar();
        var u = db.Usuarios.FirstOrDefault(x => x.Login == l);
        if (u == null)
        {
            // A missing login is created with the name "Administrador". Montar still rejects
            // logins that are too short or contain disallowed characters.
            u = Montar(new Usuario { Login = l, Nome = "Administrador" });
            db.Usuarios.Add(u);
        }

        u.SenhaHash = Senha.GerarHash(novaSenha);
        u.Ativo = true;
        u.Perfil = PerfilUsuario.Administrador;
        // The user is saved first, then the audit entry, which records no acting user.
        db.SaveChanges();
        Auditoria.Registrar(db, null, "Acesso de administrador redefinido",
            $"Login {u.Login} (pelo instalador, como administrador do Windows)", "Desktop");
        db.SaveChanges();
    }

    // Troca feita pelo próprio usuário logado (Minha área): exige a senha atual.
    public void AlterarPropriaSenha(int id, string? senhaAtual, string novaSenha)
    {
        using var db = Banco.Criar();
        var u = db.Usuarios.Find(id) ?? throw new RegraNegocioException("Usuário não encontrado.");
        // The current password is verified before the new one's strength is checked.
        if (!Senha.Verificar(senhaAtual ?? "", u.SenhaHash))
            throw new RegraNegocioException("Senha atual incorreta.");
        Senha.ValidarForca(novaSenha);
        u.SenhaHash = Senha.GerarHash(novaSenha);
        Auditoria.Registrar(db, id, "Senha alterada pelo próprio usuário", null, "Desktop");
        db.SaveChanges();
    }

    // Mexe no código do crachá do PDV. Em branco tira; com código troca.
    public void DefinirCracha(int usuarioId, string? codigo, int idQuemAltera)
    {
        var cod = (codigo ?? "").Trim();
        // The length rule applies after trimming. Empty removes the badge; otherwise the code must
        // have 6 to 64 characters, so "12345" fails and a generated 12-digit code passes.
        if (cod.Length > 0 && cod.Length < CrachaMinimo)
            throw new RegraNegocioException($"O código do crachá deve ter pelo menos {CrachaMinimo} caracteres.");
        if (cod.Length > 64)
            throw new RegraNegocioException("O código do crachá deve ter no máximo 64 caracteres.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        var quem = db.Usuarios.Find(idQuemAltera);
        if (quem == null || !quem.Ativo || !quem.EhAdministrador)
            throw new RegraNegocioException("Somente administradores podem cadastrar crachás.");

        // Trava a linha do usuário até o fim da transação.
        var u = db.Usuarios.FromSqlInterpolated(
                $"SELECT * FROM usuarios WHERE id = {usuarioId} FOR UPDATE").SingleOrDefault()
            ?? throw new RegraNegocioException("Usuário não encontrado.");

        // Removing a badge that was never set returns early, with no audit entry and no commit.
        if (cod.Length == 0)
        {
            if (u.CrachaHash == null) return;
            u.CrachaHash = null;
            Auditoria.Registrar(db, idQuemAltera, "Crachá removido", $"{u.Login} ({u.Nome})", "Desktop");
        }
        else
        {
            // The badge code may not equal the login (ignoring case) or the user's current
            // password.
            if (cod.Equals(u.Login, StringComparison.OrdinalIgnoreCase))
                throw new RegraNegocioException("O código do crachá não pode ser igual ao login.");
            if (AutorizacaoServico.VerificarHash(cod, u.SenhaHash))
                throw new RegraNegocioException("O código do crachá não pode ser igual à senha do usuário.");

            // Os crachás são guardados como hash, então cada um é conferido contra o código,
            // em paralelo.
            var igual = db.Usuarios.AsNoTracking()
                .Where(x => x.Id != usuarioId && x.CrachaHash != null)
                .ToList().AsParallel()
                .Any(x => AutorizacaoServico.VerificarHash(cod, x.CrachaHash));
            // igual is true when any other user's stored badge hash verifies against this code.
            // Each hash must be checked one by one, because hashes cannot be matched in a query.
            if (igual)
                throw new RegraNegocioException("Este código de crachá já pertence a outro usuário.");

            var substituiu = u.CrachaHash != null;
            // The badge is stored only as a hash, like the password. The audit entry below notes
            // when the user cannot yet authorize.
            u.CrachaHash = Senha.GerarHash(cod);
            Auditoria.Registrar(db, idQuemAltera, substituiu ? "Crachá substituído" : "Crachá cadastrado",
                $"{u.Login} ({u.Nome})" + (u.PodeAutorizar || u.EhAdministrador ? "" : " · atenção: usuário ainda não pode autorizar"), "Desktop");
        }

        db.SaveChanges();
        tx.Commit();
    }

    // Código sorteado para o administrador entregar ao operador.
    public static string GerarCodigoCracha()
    {
        // The first digit is drawn from 1 to 9, so the code never starts with zero.
        var prefixo = RandomNumberGenerator.GetInt32(1, 10);
        // The remaining 11 digits combine two draws in a long. For example, 123 × 100 + 7 = 12307.
        var resto = RandomNumberGenerator.GetInt32(0, 1_000_000_000) * 100L + RandomNumberGenerator.GetInt32(0, 100);
        // The example above is padded to "00000012307", and prefix 4 gives "400000012307": always
        // 12 digits.
        return $"{prefixo}{resto:D11}";
    }

    private static Usuario Montar(Usuario u)
    {
        // Logins are trimmed and lowercased; names are only trimmed.
        u.Login = (u.Login ?? "").Trim().ToLowerInvariant();
        u.Nome = (u.Nome ?? "").Trim();
        // A login needs at least 3 characters, using only letters, digits, '-', '.' or '_'. "
        // Ana.Lu " becomes "ana.lu" and passes, while "a b" fails.
        if (u.Login.Length < 3 || !u.Login.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
            throw new RegraNegocioException("Login deve ter ao menos 3 caracteres (letras, números, ponto, _ ou -), sem espaços.");
        if (u.Nome.Length == 0)
            throw new RegraNegocioException("Informe o nome do usuário.");
        return u;
    }
}
