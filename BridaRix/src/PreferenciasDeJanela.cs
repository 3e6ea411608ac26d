/*
 * Keeps screen preferences as string pairs in a JSON file in the assets folder, with window bounds
 * and list column widths. Ler and Gravar load the file at most once into the _valores cache. After
 * that, every changed value rewrites the whole file. LembrarTamanhoEPosicao and LembrarColunas
 * apply what was saved when they are called, then hook the window's Closing event to save the
 * current values. Window bounds are stored as "left;top;width;height", with ";max" added when
 * maximized. Column widths are stored as one number per column, separated by ";".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
    /// <summary>
    /// Guarda (e devolve ao abrir) o tamanho e a posição das janelas, além da largura das colunas das
    /// listas. Fica em um arquivo da pasta de recursos, e qualquer falha ao ler ou gravar é ignorada:
    /// na falta do arquivo, a janela abre com o que diz o XAML.
    /// </summary>
    internal static class PreferenciasDeJanela
    {
        private const string NomeDoArquivo = "preferencias-de-tela.json";

        private static string Arquivo =>
            Path.Combine(Constants.ResolvedAssetsPath, NomeDoArquivo);

        /// <summary>
        /// Null until the first Carregar; from then on the file is never read again, so changes
        /// made to it by others are not seen.
        /// </summary>
        private static Dictionary<string, string> _valores;

        // ------------------------------------------------------------------
        // Leitura e gravação
        // ------------------------------------------------------------------
        public static string Ler(string chave)
        {
            // After Carregar, _valores is never null; a missing key and any failure both return
            // null.
            try { Carregar(); return _valores.TryGetValue(chave, out var v) ? v : null; }
            catch (Exception) { return null; }
        }

        public static int LerInteiro(string chave, int padrao)
        {
            // A missing or non-numeric value returns the default. Parsing uses the invariant
            // culture, matching how Gravar(int) writes numbers.
            return int.TryParse(Ler(chave), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : padrao;
        }

        public static void Gravar(string chave, string valor)
        {
            try
            {
                Carregar();
                // An unchanged value does not rewrite the file; windows closing with the same size
                // cost no disk access.
                if (_valores.TryGetValue(chave, out var atual) && atual == valor) return;
                _valores[chave] = valor;

                // Creates the folder when it does not exist yet, such as on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                File.WriteAllText(Arquivo, new JavaScriptSerializer().Serialize(_valores));
            }
            catch (Exception) { }
        }

        public static void Gravar(string chave, int valor)
        {
            Gravar(chave, valor.ToString(CultureInfo.InvariantCulture));
        }

        private static void Carregar()
        {
            if (_valores != null) return;
            // The empty dictionary is created before the read, so a missing or unreadable file
            // leaves empty preferences and is not tried again.
            _valores = new Dictionary<string, string>(StringComparer.Ordinal);

            try
            {
                if (!File.Exists(Arquivo)) return;
                var dados = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(Arquivo));
                // A file holding only "null" deserializes to null and leaves the empty dictionary.
                if (dados != null) _valores = new Dictionary<string, string>(dados, StringComparer.Ordinal);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // Janela
        // ------------------------------------------------------------------
        /// <summary>
        /// Faz a janela abrir no tamanho e no lugar em que o usuário a deixou. Janelas que se ajustam ao
        /// conteúdo, que não crescem ou não podem ser maximizadas não participam — e, em qualquer caso,
        /// um valor guardado que não couber na última tela conhecida é descartado.
        /// </summary>
        public static void LembrarTamanhoEPosicao(Window janela)
        {
            try
            {
                if (janela == null) return;
                // Only windows the user can resize have a size worth remembering.
                if (janela.ResizeMode == ResizeMode.NoResize || janela.ResizeMode == ResizeMode.CanMinimize) return;
                if (janela.SizeToContent != SizeToContent.Manual) return;

                // The key uses the type name, so all instances of the same window class share a
                // single record.
                string chave = "Janela." + janela.GetType().Name;
                Restaurar(janela, Ler(chave));

                janela.Closing += (s, e) =>
                {
                    try
                    {
                        // Maximized or minimized, the current bounds are not the normal ones;
                        // RestoreBounds holds the size to return to.
                        Rect limites = janela.WindowState == WindowState.Normal
                            ? new Rect(janela.Left, janela.Top, janela.ActualWidth, janela.ActualHeight)
                            : janela.RestoreBounds;

                        // Tiny or empty bounds are not saved, and the previous record stays.
                        if (limites.IsEmpty || limites.Width < 100 || limites.Height < 80) return;

                        bool maximizada = janela.WindowState == WindowState.Maximized;
                        // Example: a maximized window whose normal bounds are 120,80 at 1024x700.4
                        // is saved as "120;80;1024;700;max".
                        Gravar(chave,
                            string.Join(";", new[] { limites.Left, limites.Top, limites.Width, limites.Height }
                                .Select(v => Math.Round(v).ToString(CultureInfo.InvariantCulture))) +
                            (maximizada ? ";max" : ""));
                    }
                    catch (Exception) { }
                };
            }
            catch (Exception) { }
        }

        private static void Restaurar(Window janela, string salvo)
        {
            if (string.IsNullOrWhiteSpace(salvo)) return;
            var partes = salvo.Split(';');
            // Fewer than four parts, or any part that is not a number, leaves the window as the
            // XAML defines it.
            if (partes.Length < 4) return;

            var valores = new double[4];
            for (int i = 0; i < 4; i++)
                if (!double.TryParse(partes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out valores[i])) return;

            var toda = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var salvo2 = new Rect(valores[0], valores[1], valores[2], valores[3]);

            Rect visivel = Rect.Intersect(toda, salvo2);
            // The saved rectangle must overlap the virtual screen by at least 200x120. A window
            // saved on a monitor that has been disconnected gives an empty intersection and is
            // ignored.
            if (visivel.IsEmpty || visivel.Width < 200 || visivel.Height < 120) return;

            var area = SystemParameters.WorkArea;
            // The size is capped at the larger of the work area and the virtual screen, and never
            // goes below MinWidth/MinHeight. Example: 5000 saved with a 3840-wide virtual screen
            // becomes 3840.
            double largura = Math.Max(janela.MinWidth, Math.Min(valores[2], Math.Max(area.Width, toda.Width)));
            double altura  = Math.Max(janela.MinHeight, Math.Min(valores[3], Math.Max(area.Height, toda.Height)));

            // Manual placement is required; without it, WindowStartupLocation would override Left
            // and Top.
            janela.WindowStartupLocation = WindowStartupLocation.Manual;
            janela.Left = valores[0];
            janela.Top = valores[1];
            janela.Width = largura;
            janela.Height = altura;

            if (partes.Length > 4 && partes[4] == "max")
                janela.Loaded += (s, e) => janela.WindowState = WindowState.Maximized;
        }

        /// <summary>Devolve a largura que cada coluna da lista ficou ao abrir de novo.</summary>
        public static void LembrarColunas(Window janela, ListView lista, string chave)
        {
            try
            {
                // Only lists displayed as a GridView have columns to remember.
                if (janela == null || !(lista?.View is GridView grade)) return;

                string salvo = Ler("Colunas." + chave);
                if (!string.IsNullOrWhiteSpace(salvo))
                {
                    var larguras = salvo.Split(';');
                    // A count that differs from the current columns means the record is stale, and
                    // it is ignored entirely.
                    if (larguras.Length == grade.Columns.Count)
                    {
                        for (int i = 0; i < larguras.Length; i++)
                        {
                            // Widths outside 20–2000 are skipped, and that column keeps its XAML
                            // width.
                            if (double.TryParse(larguras[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) &&
                                w >= 20 && w <= 2000)
                                grade.Columns[i].Width = w;
                        }
                    }
                }

                janela.Closing += (s, e) =>
                {
                    try
                    {
                        Gravar("Colunas." + chave,
                            string.Join(";", grade.Columns.Select(c =>
                                Math.Round(double.IsNaN(c.Width) ? c.ActualWidth : c.Width)
                                    .ToString(CultureInfo.InvariantCulture))));
                    }
                    catch (Exception) { }
                };
            }
            catch (Exception) { }
        }
    }
}
