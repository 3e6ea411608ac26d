/*
 * Starts the WPF terminal as a single instance and keeps its per-user settings. Main claims a
 * named mutex and either reports that the program is already running, or sets up the application
 * and runs the terminal window. The icon is taken from the entry executable once and cached. The
 * terminal settings are read from and written to a JSON file under the roaming application data
 * folder, and any failure there is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using BridaRix;

namespace IS_Corte
{
    public static class Programa
    {
        private static ImageSource _icone;
        public static ImageSource Icone
        {
            get
            {
                // If extraction failed earlier, _icone is still null, so the next access tries
                // again.
                if (_icone != null) return _icone;
                try
                {
                    using (System.Drawing.Icon icone = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location))
                    {
                        // The WPF bitmap is built from the handle inside the using block because
                        // the icon is disposed at its end.
                        _icone = Imaging.CreateBitmapSourceFromHIcon(icone.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                }
                catch { }
                return _icone;
            }
        }

        [STAThread]
        public static void Main()
        {
            bool criado;
            // criado comes back false when another process already created a mutex with this name.
            Mutex instancia = new Mutex(true, "JalraRel_IS_Corte_Terminal", out criado);
            try
            {
                if (!criado)
                {
                    MessageBox.Show("O IS Corte já está aberto neste computador.", "IS Corte", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The application ends when the terminal window closes, even if other windows are
                // still open.
                Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                OrdemAlfabeticaDosCombos.Registrar();
                app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
                {
                    MessageBox.Show("Erro inesperado:\n" + e.Exception.Message, "IS Corte", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Marking the exception handled keeps the application running after the
                    // message.
                    e.Handled = true;
                };
                app.Run(new JanelaDoTerminal());
            }
            finally
            {
                // This runs on every path out of Main, including the early return.
                if (instancia != null) instancia.Dispose();
            }
        }
    }

    // O modo do terminal e o programa de uso de cada máquina ficam fora da pasta de instalação.
    public class ConfiguracaoDoTerminal
    {
        public bool TelaCheia { get; set; } = true;
        public Dictionary<string, string> Programas { get; set; } = new Dictionary<string, string>();
        public string Maquina { get; set; }
        // O programa de uso desta máquina, conforme a máquina estiver escolhida.
        public string ProgramaDa(string maquina)
        {
            string programa;
            // Gives null when the machine is null, the map is null after loading, the key is
            // missing, or the value is blank. For example, with {"M1": " "}, asking for "M1" gives
            // null.
            return maquina != null && Programas != null && Programas.TryGetValue(maquina, out programa) && !string.IsNullOrWhiteSpace(programa) ? programa : null;
        }

        private static string Arquivo { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IS Studio", "Corte", "terminal.json"); } }

        public static ConfiguracaoDoTerminal Ler()
        {
            try
            {
                // A file that deserializes to null still yields defaults, and properties absent
                // from the JSON keep their initializers, such as TelaCheia true.
                if (File.Exists(Arquivo)) return new JavaScriptSerializer().Deserialize<ConfiguracaoDoTerminal>(File.ReadAllText(Arquivo, System.Text.Encoding.UTF8)) ?? new ConfiguracaoDoTerminal();
            }
            catch { }
            // A missing file, unreadable text or invalid JSON all end here with default settings.
            return new ConfiguracaoDoTerminal();
        }
        public void Gravar()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                // The file is written as UTF-8 without a byte order mark, and any failure is
                // swallowed without notice.
                File.WriteAllText(Arquivo, new JavaScriptSerializer().Serialize(this), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }
}
