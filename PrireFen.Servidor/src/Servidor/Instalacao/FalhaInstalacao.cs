using System;

namespace PrireFen.Servidor.Instalacao;

/// <summary>
/// Falha da instalação ou da manutenção do servidor. A mensagem é escrita para o usuário e a
/// janela a mostra como está.
/// </summary>
public class FalhaInstalacao : Exception
{
    public FalhaInstalacao(string mensagem) : base(mensagem) { }

    public FalhaInstalacao(string mensagem, Exception? interna) : base(mensagem, interna) { }
}
