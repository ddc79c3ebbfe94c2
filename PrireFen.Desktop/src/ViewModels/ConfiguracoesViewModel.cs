using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class ConfiguracoesViewModel : PaginaViewModel
{
    public ConfiguracoesViewModel()
    {
        // The first entry stands for the Windows default printer. Loading maps a blank saved
        // printer to it and SalvarLocal maps it back to null, so it must stay at index 0.
        Impressoras = ["(impressora padrão do Windows)", .. Cupom.Impressoras()];
        ModosEtiqueta =
        [
            "Preço — os 6 dígitos são o valor em centavos (mais comum)",
            "Peso — os 6 dígitos são o peso em gramas",
        ];
        Simples = EdicaoTela.Simples;
        // In the Simples edition the cashier rules start hidden and are revealed by
        // CarregarSimplesAsync only once more than one active user is counted.
        _mostrarRegrasCaixa = !EdicaoTela.Simples;
        // Null unless this is the Simples edition and the user is an administrator;
        // CarregarSimplesAsync checks for null before loading it.
        Copias = EdicaoTela.Simples && Sessao.EhAdministrador ? new RelatoriosViewModel() : null;
        _aceitaChave = true;
    }

    [ObservableProperty] private string _empresaNome = "";
    [ObservableProperty] private string _empresaCnpj = "";
    [ObservableProperty] private string _empresaTelefone = "";
    [ObservableProperty] private string _empresaEndereco = "";
    [ObservableProperty] private string _portaMobile = "";
    [ObservableProperty] private string _origemAtualizacao = "";
    [ObservableProperty] private bool _imprimirCupom;
    [ObservableProperty] private string _impressoraCupom;
    /// <summary>Teto do desconto no caixa; números de texto pra não atropelar quem digita (ex.: "8,5").</summary>
    [ObservableProperty] private string _descontoMaxPercentual = "";
    [ObservableProperty] private bool _exigirSupervisorCancelarItem = true;
    [ObservableProperty] private string _sangriaMaxSemSupervisor = "";
    [ObservableProperty] private int _modoEtiquetaIndice;
    /// <summary>Prazo de validade do vale-troca, em dias; 0 = o vale não vence.</summary>
    [ObservableProperty] private string _validadeValeDias = "";

    /// <summary>Onde ver a versão completa.</summary>
    public const string EnderecoCompleta = "https://obveriacommerce.example";

    /// <summary>Regras do caixa: sempre fora da edição Simples; nela, só com mais de um usuário ativo.</summary>
    [ObservableProperty] private bool _mostrarRegrasCaixa;

    /// <summary>Se a tela mostra a área da chave; some quando a licença atual está sem chave de produção.</summary>
    [ObservableProperty] private bool _aceitaChave;

    public bool Simples
    {
        get;
    }

    public RelatoriosViewModel Copias
    {
        get;
    }

    public override string Titulo => "Configurações";
    public override string Descricao => "Dados da empresa, regras do caixa, sua senha e informações do sistema";

    public List<string> Impressoras { get; }

    public List<string> ModosEtiqueta { get; }

    /// <summary>Mexer na empresa e nas regras do caixa é so administrador.</summary>
    public bool EhAdministrador => Sessao.EhAdministrador;

    /// <summary>Versão exibida na tela, ex.: "Completa · versão 0.7.4".</summary>
    public string EdicaoVersao => Edicao.Atual.Nome + " · versão " + Versao;

    public string UsuarioAtual => $"{Sessao.Usuario?.Nome} ({Sessao.Usuario?.Login}) — {Sessao.Usuario?.PerfilTexto}";

    public string Terminal => Sessao.Terminal;

    /// <summary>
    /// Three parts, major.minor.build, or empty when the assembly has no version.
    /// </summary>
    public string Versao => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>Resumo de onde o banco está — só informativo, para suporte ("rodar num servidor na rede").</summary>
    public string BancoInfo
    {
        get
        {
            // An unparsable connection string still shows the database type instead of throwing in
            // the getter.
            try
            {
                var csb = new NpgsqlConnectionStringBuilder(Banco.ConnectionString);
                return $"PostgreSQL — servidor {csb.Host}:{csb.Port}, banco \"{csb.Database}\"";
            }
            catch
            {
                return "PostgreSQL";
            }
        }
    }

    /// <summary>Avisa que os dados da empresa foram salvos.</summary>
    public static event Action EmpresaAlterada;

    public override async Task CarregarAsync() => await ExecutarAsync(async () =>
    {
        // Uma consulta lê tudo o que a tela mostra em vez de uma por chave.
        var (cfg, regras) = await Task.Run(() => (
            new ConfiguracaoServico().Todas(), PdvRegras.Ler()));
        // A missing key and a stored null both come back as "".
        string Valor(string k) => cfg.TryGetValue(k, out var v) ? v ?? "" : "";

        EmpresaNome = Valor("empresa.nome");
        EmpresaCnpj = Valor("empresa.cnpj");
        EmpresaTelefone = Valor("empresa.telefone");
        EmpresaEndereco = Valor("empresa.endereco");
        OrigemAtualizacao = Valor("atualizacao.origem");
        ImprimirCupom = Banco.Config.ImprimirCupom;
        ImpressoraCupom = string.IsNullOrWhiteSpace(Banco.Config.ImpressoraCupom)
            ? Impressoras[0] : Banco.Config.ImpressoraCupom;
        // Vazia é a porta padrão.
        var porta = Valor("mobile.porta");
        // Shows the default port as a number instead of leaving the field empty.
        PortaMobile = porta.Length > 0 ? porta : ConfiguracaoServico.PortaPadrao.ToString();
        // Uses pt-BR with "0.##", so 8.5 shows as "8,5" and 10 as "10".
        DescontoMaxPercentual = regras.DescontoMaxPercentual.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
        ExigirSupervisorCancelarItem = regras.ExigirSupervisorCancelarItem;
        SangriaMaxSemSupervisor = Numero.Moeda(regras.SangriaMaxSemSupervisor);
        // Index 1 matches the "Peso" entry in ModosEtiqueta; every other mode shows as price.
        ModoEtiquetaIndice = regras.ModoEtiqueta == ModoEtiquetaBalanca.Peso ? 1 : 0;
        ValidadeValeDias = regras.ValidadeValeDias.ToString(CultureInfo.InvariantCulture);
        await CarregarSimplesAsync();
    });

    [RelayCommand]
    private void Salvar()
    {
        // Só o administrador grava os dados da empresa e o acesso mobile.
        var ok = Dialogo.Tentar(() =>
        {
            Sessao.ExigirAdministrador();
            // Rejects non-numeric text and ports outside 1024–65535. The parsed number is what
            // gets saved, so surrounding spaces are dropped.
            if (!int.TryParse(PortaMobile, out var porta) || porta is < 1024 or > 65535)
            {
                throw new RegraNegocioException("Porta do acesso mobile deve estar entre 1024 e 65535.");
            }
            new ConfiguracaoServico().Salvar(new Dictionary<string, string>
            {
                ["empresa.nome"] = EmpresaNome,
                ["empresa.cnpj"] = EmpresaCnpj,
                ["empresa.telefone"] = EmpresaTelefone,
                ["empresa.endereco"] = EmpresaEndereco,
                ["mobile.porta"] = porta.ToString(),
                ["atualizacao.origem"] = OrigemAtualizacao,
            }, Sessao.UsuarioId);
        });
        // On failure the change event does not fire and no success message is shown.
        if (!ok)
        {
            return;
        }
        EmpresaAlterada?.Invoke();
        Dialogo.Info("Configurações salvas.");
    }

    [RelayCommand]
    private void SalvarPdv()
    {
        var ok = Dialogo.Tentar(() =>
        {
            Sessao.ExigirAdministrador();
            // Every field is validated before anything is written, so one bad value saves none of
            // the rules.
            var desconto = Numero.Ler(DescontoMaxPercentual, "Desconto máximo sem supervisor");
            if (desconto is < 0 or > 100)
            {
                throw new RegraNegocioException("O desconto máximo deve ficar entre 0% e 100%.");
            }
            var retirada = Numero.Ler(SangriaMaxSemSupervisor, "Retirada máxima sem supervisor");
            if (retirada < 0)
            {
                throw new RegraNegocioException("O limite de retirada não pode ser negativo.");
            }
            // A null field counts as empty and fails. 0 means the voucher never expires, and the
            // cap is 3650 days.
            if (!int.TryParse((ValidadeValeDias ?? "").Trim(), out var diasVale) || diasVale is < 0 or > 3650)
            {
                throw new RegraNegocioException("Validade do vale-troca: de 0 (sem validade) a 3650 dias.");
            }
            new ConfiguracaoServico().Salvar(new Dictionary<string, string>
            {
                ["pdv.desconto_max_percentual"] = PdvRegras.Gravar(desconto),
                ["pdv.exigir_supervisor_cancelar_item"] = ExigirSupervisorCancelarItem ? "true" : "false",
                ["pdv.sangria_max_sem_supervisor"] = PdvRegras.Gravar(retirada),
                ["pdv.etiqueta_balanca_modo"] = ModoEtiquetaIndice == 1
                    ? "peso" : "preco",
                ["pdv.vale_validade_dias"] = diasVale.ToString(CultureInfo.InvariantCulture),
            }, Sessao.UsuarioId);
        });
        if (!ok)
        {
            return;
        }
        Dialogo.Info("Regras do caixa salvas. Valem para todos os computadores (a tela de venda aplica ao ser aberta de novo).");
    }

    [RelayCommand]
    private void SalvarLocal()
    {
        // There is no administrator check here because only this computer's local config is
        // touched.
        var ok = Dialogo.Tentar(() =>
        {
            var cfg = Banco.Config;
            cfg.ImprimirCupom = ImprimirCupom;
            cfg.ImpressoraCupom = ImpressoraCupom == Impressoras[0] ? null : ImpressoraCupom;
            Banco.SalvarConfig(cfg);
        });
        if (!ok)
        {
            return;
        }
        Dialogo.Info("Preferências deste computador salvas.");
    }

    /// <summary>"Conhecer a versão completa": abre a página do sistema no navegador.</summary>
    [RelayCommand]
    private static void ConhecerCompleta() => Abrir(EnderecoCompleta);

    /// <summary>"Mudar para a versão completa": abre o Whatsapp com o código da instalação já na mensagem.</summary>
    [RelayCommand]
    private void FalarComObveria()
    {
        string codigo;
        // If the installation code cannot be read, the message is sent without it instead of the
        // command failing.
        try
        {
            codigo = Licencas.Atual.CodigoInstalacao;
        }
        catch
        {
            codigo = "";
        }
        var loja = string.IsNullOrWhiteSpace(EmpresaNome) ? "" : " na loja " + EmpresaNome.Trim();
        var texto = "Olá! Uso o " + Edicao.Atual.Nome + loja + " e quero conhecer a versão completa."
            + (codigo.Length > 0 ? " Código da instalação: " + codigo + "." : "");
        Abrir(Licencas.LinkWhatsApp(texto));
    }

    /// <summary>"Tenho uma chave": abre a janela de licença.</summary>
    [RelayCommand]
    private static void TenhoChave() => LicencaWindow.Abrir();

    /// <summary>Logins e perfis — leva para a tela de usuários.</summary>
    [RelayCommand]
    private static Task AbrirUsuarios() => Navegacao.IrParaAsync("Usuarios");

    /// <summary>Abre o endereço no navegador; uma falha vira mensagem de erro.</summary>
    private static void Abrir(string endereco)
    {
        try
        {
            SeloObveria.Navegador(endereco);
        }
        catch (Exception e)
        {
            Dialogo.Erro(e);
        }
    }

    /// <summary>
    /// Returns whether the change succeeded. A mismatch is rejected before the current password is
    /// checked.
    /// </summary>
    public bool AlterarSenha(string atual, string nova, string confirmacao) => Dialogo.Tentar(() =>
    {
        if (nova != confirmacao)
        {
            throw new RegraNegocioException("A nova senha e a confirmação não conferem.");
        }
        new UsuarioServico().AlterarPropriaSenha(Sessao.UsuarioId, atual, nova);
        Dialogo.Info("Senha alterada.");
    });

    private async Task CarregarSimplesAsync() {
        // Both the user count and the license check apply only to the Simples edition.
        if (!Simples) {
            return;
        }
        // Conta os usuários ativos e confere se a licença atual está sem chave de produção.
        var (ativos, semChave) = await Task.Run(() => {
            var quantos = new UsuarioServico().Listar().Count(u => u.Ativo);
            bool sem;
            // A license that cannot be read counts as having a production key, so the key area
            // stays visible.
            try {
                sem = Licencas.Atual.SemChaveDeProducao;
            } catch {
                sem = false;
            }
            return (quantos, sem);
        });
        // With a single active user, the Simples edition keeps the cashier rules hidden.
        MostrarRegrasCaixa = ativos > 1;
        AceitaChave = !semChave;
        // Loaded after the flags are set, so the visibility changes show without waiting for the
        // reports.
        if (Copias is not null) {
            await Copias.CarregarAsync();
        }
    }
}
