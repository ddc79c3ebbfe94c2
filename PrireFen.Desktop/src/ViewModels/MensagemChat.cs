/*
 * One chat message: EhUsuario separates user and assistant messages, Copiado is the only property
 * raising change notifications, and PodeRepetir allows a retry only for errors that kept their
 * original question.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

public partial class MensagemChat : ObservableObject
{
    [ObservableProperty] private bool _copiado;

    public bool EhUsuario { get; init; }
    public bool EhAssistente => !EhUsuario;
    public bool EhErro { get; init; }
    public string Texto { get; init; } = "";
    public string? Rodape { get; init; }
    public DateTime Hora { get; init; } = DateTime.Now;
    public string? PerguntaOriginal { get; init; }
    public bool PodeRepetir => EhErro && !string.IsNullOrEmpty(PerguntaOriginal);
}
