/*
 * Backs the mobile access page, which shows and switches the server that lets phones reach this
 * computer. CarregarAsync reads the registered computer and the users allowed on mobile off the UI
 * thread. It then rebuilds the address list, the QR code for the first address and the status
 * text. Ativar and Desativar start or stop ServidorMobile, write or clear the "mobile.computador"
 * setting, and then always reload, so the view is rebuilt from the server and settings after every
 * change. AnotarEndereco records the last address shown, so the page can flag when it changed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using PrireFen.Desktop.Servidor;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class AcessoMobileViewModel : PaginaViewModel
{
    /// <summary>
    /// Setting key under which AnotarEndereco keeps the last primary address it recorded.
    /// </summary>
    public const string ChaveUltimoEndereco = "mobile.ultimo_endereco";

    public override string Titulo => "Acesso mobile";
    public override string Descricao => "Use o celular na mesma rede Wi-Fi para consultar e movimentar o estoque";
    public bool EhAdministrador => Sessao.EhAdministrador;

    public ObservableCollection<string> Enderecos { get; } = [];
    public ObservableCollection<Usuario> UsuariosMobile { get; } = [];

    [ObservableProperty] private bool _ativoAqui;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string? _enderecoPrincipal;
    [ObservableProperty] private BitmapImage? _qrCode;
    /// <summary>
    /// Name of another terminal registered in "mobile.computador", or empty when none is registered
    /// or it is this terminal.
    /// </summary>
    [ObservableProperty] private string _outroComputador = "";
    [ObservableProperty] private bool _enderecoMudou;

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // The settings read and the user listing run together on a pool thread, so the UI thread
        // only fills collections; only users both active and flagged for mobile access are kept.
        var (registrado, usuarios) = await Task.Run(() => (
            new ConfiguracaoServico().Obter("mobile.computador"),
            new UsuarioServico().Listar().Where(u => u.Ativo && u.AcessoMobile).ToList()));

        UsuariosMobile.Clear();
        foreach (var u in usuarios) UsuariosMobile.Add(u);

        Enderecos.Clear();
        AtivoAqui = ServidorMobile.Ativo;
        // The comparison ignores case, so "CAIXA1" and "caixa1" count as this terminal.
        OutroComputador = !string.IsNullOrEmpty(registrado) && !string.Equals(registrado, Sessao.Terminal, StringComparison.OrdinalIgnoreCase)
            ? registrado
            : "";
        // Addresses are listed only while the server runs here; otherwise the list stays empty and
        // no QR code is built.
        if (AtivoAqui)
            foreach (var ip in ServidorMobile.Enderecos()) Enderecos.Add(ip);

        EnderecoPrincipal = Enderecos.FirstOrDefault();
        QrCode = EnderecoPrincipal != null ? GerarQr(EnderecoPrincipal) : null;
        // The address is recorded only in the Simples edition; elsewhere EnderecoMudou stays
        // false.
        var atual = EdicaoTela.Simples ? EnderecoPrincipal : null;
        EnderecoMudou = atual != null && await Task.Run(() => AnotarEndereco(atual, Sessao.UsuarioId));
        Status = AtivoAqui
            ? (Enderecos.Count > 0 ? "Ativo neste computador" : "Ativo, mas este computador não está conectado a uma rede local")
            : OutroComputador.Length > 0 ? $"Ativo no computador \"{OutroComputador}\"" : ServidorMobile.UltimoErro is { } erro ? $"Desligado — {erro}" : "Desligado";
    });

    /// <summary>
    /// Returns true only when a different, non-empty address was stored before: stored "A" and
    /// current "B" saves "B" and returns true, stored "B" returns false without saving, and the
    /// first address ever saved returns false. Any exception yields false.
    /// </summary>
    internal static bool AnotarEndereco(string atual, int usuarioId)
    {
        try
        {
            var configuracoes = new ConfiguracaoServico();
            var anterior = configuracoes.Obter(ChaveUltimoEndereco);
            if (anterior == atual) return false;
            configuracoes.Salvar(new Dictionary<string, string?> { [ChaveUltimoEndereco] = atual }, usuarioId);
            return !string.IsNullOrEmpty(anterior);
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    private async Task Ativar()
    {
        var ok = Dialogo.Tentar(() =>
        {
            Sessao.ExigirAdministrador();
            var configuracoes = new ConfiguracaoServico();
            // When another terminal holds the access, declining the takeover returns before the
            // server is started.
            if (OutroComputador.Length > 0 && !Dialogo.Confirmar(
                    $"O acesso mobile está configurado no computador \"{OutroComputador}\".\nPassar para este computador?"))
                return;

            ServidorMobile.Iniciar(configuracoes.PortaMobile());
            // Saved only after Iniciar returns, so a start that throws leaves the registration as
            // it was.
            configuracoes.Salvar(new Dictionary<string, string?> { ["mobile.computador"] = Sessao.Terminal }, Sessao.UsuarioId);
        });
        // Reload runs even after a failure, so the page reflects the server's real state.
        await CarregarAsync();
        // The firewall hint appears only when Tentar reports success, the server is running and
        // the edition is not Simples.
        if (ok && AtivoAqui && !EdicaoTela.Simples)
            Dialogo.Info("Acesso mobile ativado.\n\nSe o Windows perguntar sobre o Firewall, clique em \"Permitir\" para redes privadas — senão o celular não consegue conectar.");
    }

    [RelayCommand]
    private async Task Desativar()
    {
        Dialogo.Tentar(() =>
        {
            Sessao.ExigirAdministrador();
            ServidorMobile.Parar();
            new ConfiguracaoServico().Salvar(new Dictionary<string, string?> { ["mobile.computador"] = null }, Sessao.UsuarioId);
        });
        await CarregarAsync();
    }

    [RelayCommand]
    private void Copiar(string? url)
    {
        // Null or empty links are ignored.
        if (string.IsNullOrEmpty(url)) return;
        Clipboard.SetText(url);
        Status = $"Link copiado: {url}";
    }

    [RelayCommand]
    private void AbrirNoNavegador(string? url)
    {
        if (!string.IsNullOrEmpty(url))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Renders a PNG QR code with medium error correction, 10 pixels per module, dark 17,24,39 on
    /// white; OnLoad reads the stream fully at EndInit, and Freeze makes the image usable from
    /// other threads.
    /// </summary>
    private static BitmapImage GerarQr(string url)
    {
        using var gerador = new QRCodeGenerator();
        using var dados = gerador.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(dados).GetGraphic(10, [17, 24, 39], [255, 255, 255]);
        var imagem = new BitmapImage();
        imagem.BeginInit();
        imagem.CacheOption = BitmapCacheOption.OnLoad;
        imagem.StreamSource = new MemoryStream(png);
        imagem.EndInit();
        imagem.Freeze();
        return imagem;
    }
}
