using System.Net;
using PrireFen.Desktop.Servidor;
using Xunit;

namespace PrireFen.Desktop.Testes;

public class ServidorMobileTestes
{
    [Fact]
    public async Task Sobe_no_loopback_e_pede_login()
    {
        PrireFen.Testes.BancoDeTeste.Garantir();
        ServidorMobile.IniciarLocal();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ServidorMobile.Porta}") };
            var r = await http.GetAsync("/api/me");
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
        }
        finally { ServidorMobile.Parar(); }
    }
}
