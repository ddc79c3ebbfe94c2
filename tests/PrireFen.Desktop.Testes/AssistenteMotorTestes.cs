/*
 * Runs AssistenteMotor end to end against ServidorAssistente, a local substitute for the model
 * API, by pointing the base-URL environment variable at it. The question names the produtos_buscar
 * tool with a product saved just before. The test then checks that the tool read that product's
 * prices and stock from the test database, that tokens and cost were counted, and that
 * AssistenteUso recorded exactly one more question for the user.
 */
using System.Text.Json;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Assistente;
using PrireFen.Dominio;
using PrireFen.Stubs;
using PrireFen.Testes;
using Xunit;

namespace PrireFen.Desktop.Testes;

public class AssistenteMotorTestes
{
    [Fact]
    public async Task Motor_pergunta_ao_substituto_roda_a_ferramenta_no_banco_e_registra_o_uso()
    {
        BancoDeTeste.Garantir();
        var admin = BancoDeTeste.Admin.Id;
        var g = Guid.NewGuid().ToString("N")[..8];
        var p = new ProdutoServico().Salvar(new Produto { Codigo = "A" + g, Nome = "Parafuso " + g, Unidade = "UN", PrecoVenda = 0.35m, PrecoCusto = 0.12m, Ativo = true }, 250, admin);
        var cfg = AssistenteConfiguracao.Padrao with { Habilitado = true };
        // The count is read before asking, because earlier tests may already have raised today's
        // total; the later assertion expects this value plus one.
        var perguntas = AssistenteUso.Situacao(admin, cfg).PerguntasHojeUsuario;

        using var servidor = new ServidorAssistente();
        var antes = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        // The variable is process-wide, so the finally block puts back the previous value,
        // possibly null, and later code does not keep calling the substitute.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", servidor.Endereco);
        try
        {
            var r = await new AssistenteMotor().PerguntarAsync($$"""Quanto custa e quanto tem? produtos_buscar {"busca":"{{p.Nome}}"}""",
                "chave-do-substituto", cfg, admin, podeVerCustos: true, "Loja dos Testes", null, CancellationToken.None);

            Assert.True(r.Sucesso, r.Texto);
            // One tool consultation takes two requests to the substitute, and both numbers are
            // checked together as a tuple.
            Assert.Equal((1, 2), (r.Consultas, servidor.Requisicoes));
            // The answer text carries JSON after its first brace. Only the first product of
            // produtos is checked, so the random suffix in the name keeps the search from matching
            // products left by other runs.
            var produto = JsonDocument.Parse(r.Texto[r.Texto.IndexOf('{')..]).RootElement.GetProperty("produtos")[0];
            Assert.Equal((p.Codigo, 0.35m, 0.12m, 250m), (produto.GetProperty("codigo").GetString(), produto.GetProperty("preco_venda").GetDecimal(),
                produto.GetProperty("preco_custo").GetDecimal(), produto.GetProperty("estoque").GetDecimal()));
            Assert.True(r.TokensEntrada > 0 && r.CustoReais > 0);
            Assert.Equal(perguntas + 1, AssistenteUso.Situacao(admin, cfg).PerguntasHojeUsuario);
            Assert.Null(await AssistenteMotor.TestarAsync("chave-do-substituto", cfg.Modelo, CancellationToken.None));
        }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", antes); }
    }
}
