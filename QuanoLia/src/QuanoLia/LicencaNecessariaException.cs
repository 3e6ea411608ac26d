using System;

namespace QuanoLia
{
    /// <summary>
    /// A porta de uma operação importante quando a licença não libera.
    /// </summary>
    /// <remarks>
    /// Quem desenha o botão e a mensagem na tela deve usar <see cref="GerenciadorDeLicenca.Conferir"/>;
    /// <see cref="GerenciadorDeLicenca.Exigir"/> lança esta exceção.
    /// A mensagem traz sempre o caminho a seguir (abrir a aba Licença).
    /// </remarks>
    public sealed class LicencaNecessariaException : InvalidOperationException
    {
        /// <summary>Qual módulo ficou bloqueado.</summary>
        public string Modulo { get; }

        /// <param name="modulo">Id do módulo que ficou bloqueado.</param>
        /// <param name="detalhe">O detalhe pronto de <see cref="AvaliacaoDeLicenca.Mensagem"/>.</param>
        public LicencaNecessariaException(string modulo, string detalhe)
            : base(Texto(modulo, detalhe))
        {
            Modulo = modulo;
        }

        /// <summary>A mensagem que aparece quando a licença não libera: um cabeçalho fixo, o detalhe do motivo e a instrução de ativar.</summary>
        public static string Texto(string modulo, string detalhe)
        {
            // The display name comes from Modulos, so the id passed in is never shown raw.
            string texto = "Esta função precisa de uma licença válida do " + Modulos.NomeDeExibicao(modulo) + " neste computador.";
            if (!string.IsNullOrWhiteSpace(detalhe))
            {
                // A blank detail is left out, so the message never has an empty paragraph.
                texto = texto + "\n\n" + detalhe;
            }
            // Always the last line, whatever the reason, so every block message points the person
            // to the same place.
            return texto + "\n\nO que fazer: abra a aba Licença do add-in.";
        }
    }
}
