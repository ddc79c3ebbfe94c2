using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Views;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Quem pode entrar no sistema pelo computador e pelo celular. Só o administrador cria e
/// edita usuários.
/// </summary>
public partial class UsuariosViewModel : PaginaViewModel
{
    public override string Titulo => "Usuários";
    public override string Descricao => "Quem pode entrar no sistema, no celular e liberar operações no caixa";

    public ObservableCollection<Usuario> Itens { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemCracha), nameof(TextoCracha))]
    private Usuario? _selecionado;
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _nome = "";
    /// <summary>
    /// Index 1 is Operador. The indices follow the order of Perfis and must match both switches
    /// that convert between index and PerfilUsuario.
    /// </summary>
    [ObservableProperty] private int _perfilIndice = 1;        // operador
    [ObservableProperty] private bool _acessoMobile;
    [ObservableProperty] private bool _ativo = true;
    [ObservableProperty] private bool _podeAutorizar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloFormulario), nameof(RotuloSenha), nameof(TextoCracha))]
    private bool _editando;

    [ObservableProperty] private bool _ocupado;

    /// <summary>Os três níveis, na ordem do seletor.</summary>
    public List<string> Perfis { get; } =
    [
        "Administrador — tudo: usuários, relatórios, backup, cancelar vendas",
        "Operador — vende, caixa, produtos e estoque",
        "Caixa (balcão) — só vende, caixa e clientes; não vê custos",
    ];

    public string TituloFormulario => Editando ? "Editar usuário" : "Novo usuário";
    public string RotuloSenha => Editando ? "NOVA SENHA (DEIXE VAZIO PARA MANTER)" : "SENHA (MÍN. 6 CARACTERES) *";

    /// <summary>Se o selecionado tem crachá cadastrado.</summary>
    public bool TemCracha => Selecionado?.CrachaHash != null;

    /// <summary>O que mostrar no lugar do código do crachá (este texto aparece na tela).</summary>
    public string TextoCracha => !Editando
        ? "Salve o usuário para cadastrar o crachá."
        : TemCracha ? "Crachá cadastrado" : "Sem crachá cadastrado";

    public override async Task CarregarAsync() => await ExecutarAsync(async () =>
    {
        // Reloading brings new objects, so the selection is matched again by Id, not by reference.
        int? id = Selecionado?.Id;
        // The list is read off the UI thread. Itens is only changed after the await returns.
        var lista = await Task.Run(() => new UsuarioServico().Listar());
        Itens.Clear();
        foreach (var u in lista) Itens.Add(u);
        if (id.HasValue && Itens.FirstOrDefault(u => u.Id == id.Value) is { } lembrado) Selecionado = lembrado;
    });

    [RelayCommand]
    public void Novo()
    {
        Selecionado = null;
        // The setter skips the change hook when the selection is already null, so the form is
        // cleared here as well.
        OnSelecionadoChanged(null);
    }

    /// <summary>
    /// Grava o usuário. Se <paramref name="senha"/> vem preenchida, é um usuário novo ou troca
    /// de senha; nunca é voltada ao campo. Deu certo: limpa o formulário e recarrega a lista.
    /// </summary>
    public async Task<bool> Salvar(string? senha, string? confirmacao)
    {
        var ok = Dialogo.Tentar(() =>
        {
            Sessao.ExigirAdministrador();       // gestão de usuários é só do ADMIN
            // If both are null, as when editing without a new password, this check passes.
            if (senha != confirmacao) throw new RegraNegocioException("As senhas não conferem.");
            var u = new Usuario
            {
                Id = Selecionado?.Id ?? 0,
                Login = Login,
                Nome = Nome,
                Perfil = PerfilIndice switch { 0 => PerfilUsuario.Administrador, 2 => PerfilUsuario.Caixa, _ => PerfilUsuario.Operador },
                AcessoMobile = AcessoMobile,
                Ativo = Ativo,
                PodeAutorizar = PodeAutorizar,
            };
            var salvo = new UsuarioServico().Salvar(u, senha, Sessao.UsuarioId);
            // When admins edit their own login, the session copy is refreshed so it carries the
            // new profile and rights.
            if (salvo.Id == Sessao.UsuarioId) Sessao.Usuario = new UsuarioServico().Obter(salvo.Id);
        });
        if (ok)
        {
            // This clears the selection and resets the form before reloading. The reload then
            // finds no Id and selects nothing.
            Novo();
            await CarregarAsync();
        }
        return ok;
    }

    [RelayCommand]
    private async Task CadastrarCracha()
    {
        // Só faz sentido gravado — sem Id, ainda não existe usuário.
        if (Selecionado is not { } u || !Dialogo.Tentar(Sessao.ExigirAdministrador)) return;
        var codigo = PdvCrachaWindow.Pedir(u.Nome);
        if (codigo == null) return;                            // desistiu
        if (await GravarCracha(u, codigo))
            Dialogo.Info($"Crachá de {u.Nome} cadastrado." +
                         (u.PodeAutorizar || u.EhAdministrador ? "" : "\n\nAtenção: marque \"Pode autorizar (supervisor)\" e salve para que o crachá libere operações."));
    }

    /// <summary>
    /// Sugere um código pronto pra imprimir. O sistema não sabe dirigir impressora de etiquetas, então
    /// gera o código e MOSTRA UMA ÚNICA VEZ — depois disso só vira hash criptografado. Se o código for
    /// perdido, gera-se outro (o anterior deixa de funcionar). Copia para a área de transferência.
    /// </summary>
    [RelayCommand]
    private async Task GerarCracha()
    {
        if (Selecionado is not { } u || !Dialogo.Tentar(Sessao.ExigirAdministrador)) return;
        // Confirmation is asked only when a badge already exists.
        if (TemCracha && !Dialogo.Confirmar($"{u.Nome} já tem crachá. Gerar um código novo? O crachá antigo deixa de funcionar.")) return;
        var codigo = UsuarioServico.GerarCodigoCracha();
        // The code is shown only after it has been saved. If saving fails, it is thrown away
        // unseen.
        if (!await GravarCracha(u, codigo)) return;
        var copiou = false;
        // If the clipboard fails, nothing breaks. The dialog still shows the code, and only the
        // message changes.
        try { Clipboard.SetText(codigo); copiou = true; } catch { }
        Dialogo.Info($"Código do crachá de {u.Nome}:\n\n{codigo}\n\n" +
                     "Imprima este código como código de barras (Code 128) em qualquer programa de etiquetas. " +
                     "Ele NÃO será mostrado de novo — o sistema guarda só uma versão criptografada." +
                     (copiou ? "\n\nO código foi copiado para a área de transferência." : ""));
    }

    [RelayCommand]
    private async Task RemoverCracha()
    {
        if (Selecionado is not { } u || !TemCracha || !Dialogo.Tentar(Sessao.ExigirAdministrador)) return;
        if (!Dialogo.Confirmar($"Remover o crachá de {u.Nome}? Ele deixa de liberar operações pelo crachá (a senha continua valendo)."))
            return;
        // A null code removes the badge.
        await GravarCracha(u, null);
    }

    /// <summary>Grava o crachá fora da thread da tela e recarrega a lista para mostrar o estado novo.</summary>
    private async Task<bool> GravarCracha(Usuario u, string? codigo)
    {
        // The user id is read on the UI thread before the work moves to the pool.
        var quem = Sessao.UsuarioId;
        var ok = false;
        Ocupado = true;
        try
        {
            await ExecutarAsync(async () =>
            {
                await Task.Run(() => new UsuarioServico().DefinirCracha(u.Id, codigo, quem));
                // This becomes true only after DefinirCracha returns without throwing.
                ok = true;
            });
        }
        finally { Ocupado = false; }
        // The reload picks up the new badge state, and TemCracha then reflects it.
        if (ok) await CarregarAsync();
        return ok;
    }

    /// <summary>Carrega os campos do usuário clicado. Nunca toca na senha.</summary>
    partial void OnSelecionadoChanged(Usuario? value)
    {
        // No selection means the form is for a new user. The defaults are operator, active, and no
        // supervisor rights.
        Editando = value != null;
        Login = value?.Login ?? "";
        Nome = value?.Nome ?? "";
        PerfilIndice = value?.Perfil switch { PerfilUsuario.Administrador => 0, PerfilUsuario.Caixa => 2, _ => 1 };
        AcessoMobile = value?.AcessoMobile ?? false;
        Ativo = value?.Ativo ?? true;
        PodeAutorizar = value?.PodeAutorizar ?? false;
    }
}
