using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Servidor;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Desktop.Testes;

/// <summary>As páginas do portal do celular, embutidas no programa e servidas pelo servidor no loopback.</summary>
public class PortalTestes(ServidorRotas servidor) : IClassFixture<ServidorRotas>
{
    private static async Task<string[]> Apps(HttpClient http)
        => (await http.GetFromJsonAsync<JsonElement>("/api/apps")).EnumerateArray().Select(a => a.GetProperty("nome").GetString()!).ToArray();

    [Fact]
    public async Task Portal_serve_o_indice_o_icone_e_a_pagina_de_cada_app()
    {
        using var http = servidor.Cliente();
        var indice = await http.GetAsync("/");
        Assert.Equal("text/html; charset=utf-8", indice.Content.Headers.ContentType?.ToString());
        Assert.Contains("/api/login", await indice.Content.ReadAsStringAsync());
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await http.GetByteArrayAsync("/icone.png"))[..4]);

        foreach (var nome in new[] { "vender", "loja", "atendimento", "delivery", "cozinha", "posto", "dispositivos" })
        {
            var pagina = await http.GetAsync($"/app/{nome}");
            Assert.True(pagina.StatusCode == HttpStatusCode.OK, nome);
            Assert.Contains("/app/assets/comum.js", await pagina.Content.ReadAsStringAsync());
        }
        foreach (var arquivo in new[] { "comum.js", "pedidos.js", "comum.css" })
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"/app/assets/{arquivo}")).StatusCode);
        // Os apps sem rotas ficam sem página.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/app/vendedor")).StatusCode);
    }

    [Fact]
    public async Task Apps_listados_seguem_a_pagina_a_edicao_o_modulo_e_a_permissao()
    {
        using var admin = await servidor.Entrar();
        using var operador = await servidor.Entrar(ServidorRotas.Criar(PerfilUsuario.Operador));
        // Na edição completa não se vende pelo celular; vendedor, serviços, entregas e gestor não têm página.
        Assert.Equal(["loja", "atendimento", "delivery", "cozinha", "posto", "dispositivos"], await Apps(admin));

        var antes = RotasVendaCelular.EdicaoServida;
        RotasVendaCelular.EdicaoServida = Edicao.Free;
        try
        {
            Assert.Equal(["vender", "loja", "atendimento", "delivery", "cozinha", "posto", "dispositivos"], await Apps(admin));
            // Cancelas e relés só para o administrador.
            Assert.Equal(["vender", "loja", "atendimento", "delivery", "cozinha", "posto"], await Apps(operador));
        }
        finally { RotasVendaCelular.EdicaoServida = antes; }

        // Sem o módulo de pedidos somem os três apps dele.
        using (ModulosDoTeste.Desligar(Modulos.Pedidos))
            Assert.Equal(["loja", "posto"], await Apps(operador));
    }
}
