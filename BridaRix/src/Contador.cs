using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
	/// <summary>
	/// Linha com contador: rótulo, botões − e + e uma caixa para a quantidade.
	/// Aceita digitar direto na caixa (só dígitos).
	/// </summary>
	internal class Contador : StackPanel
	{
		private readonly TextBox _caixa;

		/// <summary>Valor máximo da caixa; o que passar disso é reduzido a ele.</summary>
		public int Maximo { get; set; } = 9999;

		public Contador(string rotulo, int valor, bool grande)
		{
			Orientation = Orientation.Horizontal;
			VerticalAlignment = VerticalAlignment.Center;
			var fonte = grande ? 22.0 : 13.0;
			var tam = grande ? 54.0 : 26.0;

			Children.Add(new TextBlock { Text = rotulo, FontSize = fonte * 0.8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), MinWidth = grande ? 92 : 56 });

			// Buttons do not take focus, so clicking them does not move focus out of the box being
			// edited.
			var btnMenos = new Button { Content = "−", Width = tam, Height = tam, FontSize = fonte, Focusable = false };
			_caixa = new TextBox { Text = valor.ToString(CultureInfo.InvariantCulture), Width = grande ? 70 : 40, FontSize = fonte, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
			var btnMais = new Button { Content = "+", Width = tam, Height = tam, FontSize = fonte, Focusable = false };

			btnMenos.Click += (s, e) => Valor -= 1;
			btnMais.Click += (s, e) => Valor += 1;
			// Only blocks typed characters; pasted text is not filtered, so Valor parses leniently
			// and falls back to 0.
			_caixa.PreviewTextInput += (s, e) => { e.Handled = !e.Text.All(char.IsDigit); };
			// Reading then writing Valor rewrites the text clamped: typing 12000 with Maximo 9999
			// shows 9999, and text that does not parse shows 0.
			_caixa.LostFocus += (s, e) => { Valor = Valor; };   // reenquadra o texto digitado no intervalo válido

			Children.Add(btnMenos);
			Children.Add(_caixa);
			Children.Add(btnMais);
		}

		/// <summary>Sempre dentro de [0; Maximo].</summary>
		public int Valor
		{
			get
			{
				int v;
				// Text that does not parse, including an empty box or an int overflow, reads as 0
				// and never throws.
				return int.TryParse(_caixa.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? Math.Max(0, Math.Min(Maximo, v)) : 0;
			}
			set { _caixa.Text = Math.Max(0, Math.Min(Maximo, value)).ToString(CultureInfo.InvariantCulture); }
		}
	}
}
