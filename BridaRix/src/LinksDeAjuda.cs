/*
 * Holds the add-in's help addresses and opens them, or the HTML manual, through the Windows shell.
 * Any failure is reported in a message box instead of being thrown. The manual is taken from the
 * add-in folder when the file exists there. Otherwise the Manual address is used if filled;
 * otherwise the user is told the file is missing. A manual section is reached through a temporary
 * redirect page that points the browser at the anchor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace BridaRix
{
    /// <summary>Endereços de ajuda do add-in e abertura do manual local.</summary>
    internal static class LinksDeAjuda
    {
        public const string Site = "https://addins.example";
        public const string PaginaDoAddin = "https://addins.example/automacoes/is-modelagem";
        public const string Manual = "";
        public const string Videos = "";
        public const string Suporte = "";

        /// <summary>Endereço preenchido.</summary>
        public static bool Existe(string endereco)
        {
            // Blank or whitespace-only text counts as no address.
            return !string.IsNullOrWhiteSpace(endereco);
        }

        /// <summary>Abre o endereço no programa padrão do Windows; endereço vazio não faz nada.</summary>
        public static void Abrir(string endereco, Window dono = null)
        {
            // An unset address is ignored silently, with no message.
            if (!Existe(endereco))
            {
                return;
            }
            try
            {
                // Shell execution hands the address to the default Windows handler; a failure to
                // start is caught below and shown to the user.
                Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CaixaDeMensagem.Show(dono, "Não foi possível abrir o endereço:\n" + endereco + "\n\n" + ex.Message, "BridaRix",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>O manual que acompanha o add-in, na pasta de instalação.</summary>
        public static string ArquivoDoManual => Path.Combine(Constants.PastaDoAddon, "Ajuda", "manual-is-modelagem.html");

        /// <summary>
        /// True when either the local file or the fallback address is available.
        /// </summary>
        public static bool ManualDisponivel => File.Exists(ArquivoDoManual) || Existe(Manual);

        /// <summary>Abre o manual, na seção pedida quando houver.</summary>
        public static void AbrirManual(string secao = null, Window dono = null)
        {
            try
            {
                string arquivo = ArquivoDoManual;
                if (!File.Exists(arquivo))
                {
                    if (Existe(Manual))
                    {
                        // Here the section is appended as-is after "#", without the escaping used
                        // for the local file.
                        Abrir(Manual + (string.IsNullOrEmpty(secao) ? "" : "#" + secao), dono);
                        return;
                    }
                    CaixaDeMensagem.Show(dono, "O manual não foi encontrado na pasta do add-in:\n" + arquivo
                                               + "\n\nReinstale o BridaRix ou consulte " + PaginaDoAddin + ".", "BridaRix",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Without a section, the file opens directly and no redirect page is written.
                if (string.IsNullOrWhiteSpace(secao))
                {
                    Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
                    return;
                }

                // Com seção: uma página temporária redireciona para o manual já na âncora.
                string destino = new Uri(arquivo).AbsoluteUri + "#" + Uri.EscapeDataString(secao.Trim());
                // Fixed name in the temp folder, so each call overwrites the previous page.
                string pagina = Path.Combine(Path.GetTempPath(), "is-modelagem-manual.html");
                // The meta refresh, the script and the link all point to the same target, so any
                // one of them reaches the anchor. Example: section " Encaixe agrupado " becomes
                // "#Encaixe%20agrupado".
                string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"0; url=" + destino + "\">"
                              + "<script>location.replace(\"" + destino + "\");</script><title>Manual do BridaRix</title></head>"
                              + "<body><a href=\"" + destino + "\">Abrir o manual</a></body></html>";
                // Written as UTF-8 without a byte order mark, matching the page's charset
                // declaration.
                File.WriteAllText(pagina, html, new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo(pagina) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures in writing the page or starting the shell end here.
                Mensagem.Erro(dono, "Não foi possível abrir o manual.", ex, null, "BridaRix");
            }
        }
    }
}
