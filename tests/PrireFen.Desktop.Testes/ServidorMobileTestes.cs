using System.Net;
using System.Net.Sockets;
using PrireFen.Desktop.Servidor;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Desktop.Testes;

public class ServidorMobileTestes
{
    [Fact]
    public void Porta_ocupada_avisa_ou_passa_para_a_seguinte()
    {
        PrireFen.Testes.BancoDeTeste.Garantir();
        // Uma porta ocupada por outro programa, com a seguinte livre.
        TcpListener ocupada;
        int porta;
        while (true)
        {
            ocupada = new TcpListener(IPAddress.Loopback, 0);
            ocupada.Start();
            porta = ((IPEndPoint)ocupada.LocalEndpoint).Port;
            var seguinte = new TcpListener(IPAddress.Loopback, porta + 1);
            try { seguinte.Start(); seguinte.Stop(); break; }
            catch (SocketException) { ocupada.Stop(); }
        }
        try
        {
            var erro = Assert.Throws<RegraNegocioException>(() => ServidorMobile.IniciarLocal(porta, 1));
            Assert.Contains($"A porta {porta} já está em uso", erro.Message);
            Assert.False(ServidorMobile.Ativo);

            ServidorMobile.IniciarLocal(porta, 2);
            try { Assert.Equal(porta + 1, ServidorMobile.Porta); }
            finally { ServidorMobile.Parar(); }
        }
        finally { ocupada.Stop(); }
    }
}
