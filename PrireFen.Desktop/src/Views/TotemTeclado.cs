using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DMedia = System.Windows.Media;
using Size = System.Windows.Size;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Teclado virtual do Totem. A tecla Shift alterna mai\u00fasculas/min\u00fasculas; com a
/// mai\u00fascula autom\u00e1tica, a inicial de cada palavra sai mai\u00fascula.
/// </summary>
public class TotemTeclado : Border
{
	private static readonly string[] LinhasLetras =
		new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKLÇ", "ZXCVBNM,.-" };

	/// <summary>Mesmas alturas, com teclas acentuadas e s\u00edmbolos no lugar das letras.</summary>
	private static readonly string[] LinhasAcentos =
		new[] { "1234567890", "ÁÀÂÃÉÊÍÓÔÕ", "ÚÜ'!?()/&@", "+*:;\"#%=_" };

	private const string Fluent = "Segoe Fluent Icons, Segoe MDL2 Assets";

	/// <summary>
	/// Parsed once and shared by every keyboard. The style makes keys non-focusable, so tapping
	/// them leaves focus on Alvo.
	/// </summary>
	private static Style? _estiloTecla;

	private readonly StackPanel _linhas = new();
	private bool _acentos;
	private bool _maiusculas = true;
	private Button? _botaoShift;

	/// <summary>Campo preenchido com o que se digita. Quem abre o teclado define.</summary>
	public Control? Alvo { get; set; }

	/// <summary>Disparado na tecla OK.</summary>
	public event Action? Confirmado;

	/// <summary>Com falso, a mai\u00fascula n\u00e3o volta a acender no in\u00edcio de cada palavra.</summary>
	public bool CapitalizarPalavras { get; set; } = true;

	/// <summary>
	/// Acende a mai\u00fascula ao reiniciar com o campo vazio e, junto de CapitalizarPalavras,
	/// no in\u00edcio de cada palavra.
	/// </summary>
	public bool IniciarMaiuscula { get; set; } = true;

	public TotemTeclado()
	{
		// Fundo suave e canto arredondado.
		Background = new SolidColorBrush(DMedia.Color.FromRgb(0xE9, 0xED, 0xF1));
		CornerRadius = new CornerRadius(16);
		Padding = new Thickness(10);

		Child = _linhas;
		Montar();
	}

	/// <summary>Volta ao teclado de letras; com a mai\u00fascula autom\u00e1tica e o campo vazio, parte de mai\u00fascula.</summary>
	public void Reiniciar()
	{
		_acentos = false;
		// Starts in capitals only on an empty field; existing text resumes in lowercase.
		_maiusculas = IniciarMaiuscula && TextoAtual().Length == 0;
		Montar();
	}

	/// <summary>Estilo das teclas do teclado virtual: alvo de toque grande e sem foco.</summary>
	private static Style EstiloTecla() => _estiloTecla ??= (Style)XamlReader.Parse("""
		<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
		  <Setter Property="Focusable" Value="False"/>
		  <Setter Property="IsTabStop" Value="False"/>
		  <Setter Property="Cursor" Value="Hand"/>
		  <Setter Property="FontSize" Value="24"/>
		  <Setter Property="FontWeight" Value="SemiBold"/>
		  <Setter Property="Foreground" Value="#1F2428"/>
		  <Setter Property="Background" Value="White"/>
		  <Setter Property="Height" Value="64"/>
		  <Setter Property="MinWidth" Value="64"/>
		  <Setter Property="Margin" Value="4"/>
		  <Setter Property="Template">
		    <Setter.Value>
		      <ControlTemplate TargetType="Button">
		        <Border x:Name="b" Background="{TemplateBinding Background}"
		                CornerRadius="12" BorderBrush="#D3D9DF" BorderThickness="0,0,0,2">
		          <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
		        </Border>
		        <ControlTemplate.Triggers>
		          <Trigger Property="IsPressed" Value="True">
		            <Setter TargetName="b" Property="Background" Value="#CDE9D5"/>
		            <Setter TargetName="b" Property="BorderThickness" Value="0"/>
		          </Trigger>
		        </ControlTemplate.Triggers>
		      </ControlTemplate>
		    </Setter.Value>
		  </Setter>
		</Style>
		""");

	private Button Tecla(object conteudo, Action acao, double largura = 64, Brush? fundo = null,
		Brush? frente = null, string? fonte = null)
	{
		var b = new Button { Content = conteudo, Style = EstiloTecla(), Width = largura };
		if (fundo is not null) b.Background = fundo;
		if (frente is not null) b.Foreground = frente;
		if (fonte is not null) b.FontFamily = new FontFamily(fonte);
		b.Click += (_, _) => acao();
		return b;
	}

	private void Montar()
	{
		// Every key is rebuilt, including _botaoShift, whose colour reflects _maiusculas.
		_linhas.Children.Clear();
		// Both layouts share the first row "1234567890", and the delete-key check below compares
		// strings, so delete appears in either layout.
		foreach (var linha in _acentos ? LinhasAcentos : LinhasLetras)
		{
			var fila = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
			foreach (var c in linha)
			{
				// Each key captures its already-cased text, so changing case needs a full rebuild
				// through Montar.
				var texto = Caso(c.ToString());
				fila.Children.Add(Tecla(texto, () => Digitar(texto)));
			}

			// Tecla de apagar no fim da 1\u00aa linha.
			if (linha == LinhasLetras[0])
				fila.Children.Add(Tecla("\uE750", Apagar, 96, new SolidColorBrush(DMedia.Color.FromRgb(0xD5, 0xDB, 0xE1)), null, Fluent));
			_linhas.Children.Add(fila);
		}

		var inferior = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
		var fundoAlt = new SolidColorBrush(DMedia.Color.FromRgb(0xD5, 0xDB, 0xE1));
		_botaoShift = Tecla("\uE74A", () => { _maiusculas = !_maiusculas; Montar(); }, 96,
			_maiusculas ? new SolidColorBrush(DMedia.Color.FromRgb(0xCD, 0xE9, 0xD5)) : fundoAlt, null, Fluent);
		inferior.Children.Add(_botaoShift);
		inferior.Children.Add(Tecla(_acentos ? "ABC" : "ÁÉ?", () => { _acentos = !_acentos; Montar(); }, 96, fundoAlt));
		inferior.Children.Add(Tecla("espaço", () => Digitar(" "), 400));
		inferior.Children.Add(Tecla("OK", () => Confirmado?.Invoke(), 136,
			new SolidColorBrush(DMedia.Color.FromRgb(0x15, 0x80, 0x3D)), Brushes.White));
		_linhas.Children.Add(inferior);
	}

	private string Caso(string s) => _maiusculas ? s.ToUpperInvariant() : s.ToLowerInvariant();

	private string TextoAtual() => Alvo switch
	{
		TextBox tb => tb.Text,
		PasswordBox ps => ps.Password,
		_ => "",
	};

	private void Digitar(string s)
	{
		switch (Alvo)
		{
			case TextBox tb:
				// The selected text is replaced, so it doesn't count toward the limit. With
				// MaxLength 10, 10 chars and 2 selected, typing 1 gives 10 - 2 + 1 = 9, which is
				// allowed.
				if (tb.MaxLength > 0 && tb.Text.Length - tb.SelectionLength + s.Length > tb.MaxLength)
					return;
				// The start is read before the replacement so the caret can land right after the
				// inserted text. Start 3 plus " " puts it at 4.
				var pos = tb.SelectionStart;
				tb.SelectedText = s;
				tb.SelectionLength = 0;
				tb.CaretIndex = pos + s.Length;
				break;
			case PasswordBox ps:
				// A PasswordBox has no usable caret or selection here, so typing always appends at
				// the end.
				if (ps.MaxLength > 0 && ps.Password.Length + s.Length > ps.MaxLength)
					return;
				ps.Password += s;
				break;
			default:
				// With no supported target, nothing is typed and the case stays as it is.
				return;
		}

		AjustarCaso(s);
	}

	private void Apagar()
	{
		switch (Alvo)
		{
			case TextBox tb:
				if (tb.SelectionLength > 0)
					tb.SelectedText = "";
				else if (tb.CaretIndex > 0)
				{
					var pos = tb.CaretIndex;
					tb.Text = tb.Text.Remove(pos - 1, 1);
					tb.CaretIndex = pos - 1;
				}
				break;
			case PasswordBox ps when ps.Password.Length > 0:
				// Always drops the last character; an empty password falls through untouched.
				ps.Password = ps.Password[..^1];
				break;
		}

		// Voltou ao in\u00edcio de uma palavra \u2013 a pr\u00f3xima letra sai mai\u00fascula.
		if (IniciarMaiuscula && CapitalizarPalavras)
		{
			var atual = TextoAtual();
			// An empty field or trailing space counts as a word start, so the next letter comes
			// out capitalised.
			if (atual.Length == 0 || atual.EndsWith(' '))
				if (!_maiusculas)
				{
					_maiusculas = true;
					Montar();
				}
		}
	}

	/// <summary>
	/// Com a maiúscula automática, acende após espaço e apaga após qualquer outra tecla;
	/// sem ela, apaga após a primeira letra digitada em maiúscula.
	/// </summary>
	private void AjustarCaso(string digitado)
	{
		bool alvo;
		// Automatic capitals need both flags. Space turns capitals on and any other key turns them
		// off.
		if (CapitalizarPalavras && IniciarMaiuscula)
			alvo = digitado == " ";
		else if (_maiusculas && char.IsLetter(digitado[0]))
			alvo = false;
		else
			return;

		if (alvo != _maiusculas)
		{
			_maiusculas = alvo;
			Montar();
		}
	}

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
		base.OnPreviewMouseDown(e);
		// Tocar fora do campo n\u00e3o pode tirar o foco (e o cursor) do que est\u00e1 sendo digitado.
		if (Alvo is { } alvo && !alvo.IsKeyboardFocusWithin)
			alvo.Focus();
	}
}
