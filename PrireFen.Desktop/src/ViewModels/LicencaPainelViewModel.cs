using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Lógica do selo de licença. A situação lida vira tudo o que se vê: o motivo e o prazo,
/// os avisos de renovação, a ação de falar com a Obveria.
/// </summary>
public partial class LicencaPainelViewModel : ObservableObject
{
    // As saídas que só existem de verdade na máquina cliente (área de transferência e
    // janela de digitar a chave). Podem ser trocadas nos testes.
    internal static Action<string> Copiar { get; set; } = texto => System.Windows.Clipboard.SetText(texto);

    /// <summary>
    /// Returns true only when the key window closed with a new licence in place; only then is
    /// LicencaAlterada raised.
    /// </summary>
    internal static Func<bool> PedirChave { get; set; } = Views.LicencaWindow.Abrir;

    public SituacaoLicenca? Situacao { get; private set; }

    /// <summary>Nome da loja. Entra na mensagem de renovação.</summary>
    public string Loja { get; private set; }

    /// <summary>Licença trocada pela digitação da chave.</summary>
    public event Func<Task>? LicencaAlterada;

    /// <summary>Chamado antes de abrir a janela da chave; <c>false</c> cancela.</summary>
    public Func<bool>? AntesDeInserir { get; set; }

    [ObservableProperty]
    private bool _visivel;

    [ObservableProperty]
    private string _titulo = "";

    [ObservableProperty]
    private string _texto = "";

    /// <summary>Tom do aviso; começa em <c>neutro</c>.</summary>
    [ObservableProperty]
    private string _tom = "neutro";

    [ObservableProperty]
    private IReadOnlyList<DetalheLicenca> _detalhes = Array.Empty<DetalheLicenca>();

    /// <summary>Os avisos do painel — uma linha cada.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _avisos = Array.Empty<string>();

    /// <summary>O código desta instalação.</summary>
    [ObservableProperty]
    private string _codigoInstalacao = "";

    [ObservableProperty]
    private string _suporte = "";

    [ObservableProperty]
    private string _botaoObveria = "Falar com a Obveria";

    /// <summary>
    /// Empty until Atualizar has run. Conversa.Abrir ignores a blank message, so the button does
    /// nothing until then.
    /// </summary>
    public string MensagemObveria => Situacao is { } s ? Licencas.MensagemRenovacao(Loja, s) : "";

    /// <summary>A chave só entra pelo administrador, e só onde há chave de produção.</summary>
    [ObservableProperty]
    private bool _podeInserir;

    /// <summary>
    /// O QR do link que abre a conversa da Obveria com o texto já pronto. Vazio quando o
    /// painel não pede contato.
    /// </summary>
    [ObservableProperty]
    private BitmapImage? _qr;

    [ObservableProperty]
    private string _retorno = "";

    /// <summary>
    /// A loja vem como parâmetro: entra na mensagem e no QR.
    /// </summary>
    public void Atualizar(SituacaoLicenca s, string loja, BitmapImage? qr)
    {
        Situacao = s;
        Loja = loja;
        // Situacao and Loja are stored before the early return, so the renewal message follows the
        // latest situation even while the panel is hidden.
        Visivel = s.Disponivel;
        if (!s.Disponivel)
            return;

        var painel = LicencaTextos.Montar(s);

        Titulo = painel.Titulo;
        Texto = painel.Texto;
        Tom = painel.Tom;
        Detalhes = painel.Detalhes;
        Avisos = painel.Avisos;
        Suporte = painel.Suporte;
        BotaoObveria = painel.BotaoObveria;
        CodigoInstalacao = s.CodigoInstalacao;
        // Both conditions must hold: a non-administrator, or an install without a production key,
        // never gets key entry.
        PodeInserir = Sessao.EhAdministrador && !s.SemChaveDeProducao;
        // The caller builds the QR (see GerarQr); it is shown only when the panel asks for
        // contact.
        Qr = painel.PedirContato ? qr : null;
        // Clears the copy feedback left from the previous situation.
        Retorno = "";
    }

    /// <summary>
    /// O QR aponta para a mesma mensagem do botão.
    /// </summary>
    public static BitmapImage? GerarQr(SituacaoLicenca s, string loja)
    {
        if (!s.Disponivel)
            return null;

        try
        {
            using var gerador = new QRCodeGenerator();
            // Level L keeps the symbol as small as possible for a long link that carries the whole
            // text.
            using var dados = gerador.CreateQrCode(
                Licencas.LinkWhatsApp(Licencas.MensagemRenovacao(loja, s)),
                QRCodeGenerator.ECCLevel.L);

            // Tinta escura sobre papel branco.
            var grafico = new PngByteQRCode(dados);
            // Six pixels per module, and the quiet zone gives scanners the margin they need.
            var png = grafico.GetGraphic(6, [17, 24, 39], [255, 255, 255], drawQuietZones: true);

            var imagem = new BitmapImage();
            imagem.BeginInit();
            // OnLoad decodes at EndInit, so the image no longer depends on the stream.
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            imagem.StreamSource = new MemoryStream(png);
            imagem.EndInit();
            // A frozen image can be built off the UI thread and still be used on it.
            imagem.Freeze();
            return imagem;
        }
        catch
        {
            // Any failure means no QR. Atualizar accepts null.
            return null;
        }
    }

    [RelayCommand]
    private void CopiarCodigo()
    {
        if (CodigoInstalacao.Length == 0)
            return;

        try
        {
            Copiar(CodigoInstalacao);
            Retorno = "Código copiado. Cole na conversa com a Obveria.";
        }
        catch
        {
            // The clipboard can fail, for example when another program holds it. The code goes
            // into the message so it can be written down.
            Retorno = $"Não foi possível copiar agora. Anote o código: {CodigoInstalacao}";
        }
    }

    [RelayCommand]
    private void FalarComObveria() => Conversa.Abrir(MensagemObveria);

    [RelayCommand]
    private async Task InserirChave()
    {
        // Sessão: antes de apanhar a chave que libera o sistema, quem é.
        if (!Dialogo.Tentar(Sessao.ExigirAdministrador))
            return;

        // Comparing to false means no handler lets the entry go ahead.
        if (AntesDeInserir?.Invoke() == false)
            return;

        // A janela é modal: o retorno já chega com a licença na mão, e o resto do sistema
        // se arruma a partir dela.
        if (PedirChave())
        {
            // With no subscriber there is nothing to await.
            await (LicencaAlterada?.Invoke() ?? Task.CompletedTask);
        }
    }
}
