/*
 * Moves the selected elements to another class or clears their class. The constructor fills the
 * combo with "(sem classe)" followed by the service's non-blank classes, sorted
 * case-insensitively. LerSelecao then asks the service to analyse the selection and shows either
 * the summary or the error, along with up to five warnings, and it enables the button only when
 * the analysis is ok. On Reclassificar the chosen or typed class is trimmed, confirmed with the
 * user if it is missing from the service's classes, and passed to the service. An ok result sets
 * Reclassificou and DialogResult to true; any other result re-reads the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;


namespace BridaRix
{
    public partial class FrmReclassificarElemento : Window
    {
        private readonly BridaRix.Application.Interfaces.INomeacaoService _nomeacao;
        /// <summary>
        /// Holds the last analysis, which each LerSelecao replaces. It is not null after the
        /// constructor, because a failure is turned into an instance carrying Erro.
        /// </summary>
        private AnaliseDeRenomeacao _analise;

        /// <summary>True depois de "Reclassificar" ter rodado direito.</summary>
        public bool Reclassificou { get; private set; }

        public FrmReclassificarElemento(INomeacaoService nomeacao)
        {
            InitializeComponent();
            _nomeacao = nomeacao ?? throw new ArgumentNullException("nomeacao");

            // The placeholder is added first so it stays at the top, and a null class list from
            // the service is treated as empty.
            var classes = new List<string> { "(sem classe)" };
            classes.AddRange((_nomeacao.ObterClasses() ?? new List<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
            cmbNovaClasse.ItemsSource = classes;

            LerSelecao();
        }

        private void LerSelecao()
        {
            try
            {
                _analise = _nomeacao.AnalisarReclassificacao();
            }
            catch (Exception ex)
            {
                _analise = new AnaliseDeRenomeacao { Erro = "Não foi possível ler a seleção: " + ex.Message };
            }

            txtAlvos.Text = _analise.Ok ? _analise.ResumoComClasses() : (_analise.Erro ?? "Nada selecionado.");
            var avisos = _analise.Ok ? _analise.Avisos : Enumerable.Empty<string>();
            // Only the first five warnings are shown, and an empty text collapses the box.
            txtAvisos.Text = string.Join("\n", avisos.Take(5));
            txtAvisos.Visibility = txtAvisos.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            btnReclassificar.IsEnabled = _analise.Ok;
        }

        private void btnLerSelecao_Click(object sender, RoutedEventArgs e)
        {
            LerSelecao();
        }

        private void btnReclassificar_Click(object sender, RoutedEventArgs e)
        {
            // Text is read instead of SelectedItem, so a class name typed by the user is accepted
            // too.
            var nova = (cmbNovaClasse.Text ?? "").Trim();
            if (nova.Length == 0)
            {
                Mensagem.Show(this, "Escolha a classe nova (ou \"(sem classe)\" para tirar a classe).",
                    this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The placeholder, matched case-insensitively, means clearing the class. It skips the
            // registration prompt, and the placeholder text itself is not passed to the service.
            var limpar = string.Equals(nova, "(sem classe)", StringComparison.OrdinalIgnoreCase);
            var jaExiste = limpar
                || (_nomeacao.ObterClasses() ?? new List<string>()).Any(c => string.Equals(c, nova, StringComparison.OrdinalIgnoreCase));
            if (!jaExiste)
            {
                var r = Mensagem.Show(this, "\"" + nova + "\" não está no cadastro de Classes. Incluir no cadastro e reclassificar?",
                    this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
            }

            ResultadoNomeacao resultado;
            try
            {
                // The wait cursor is reset in finally, so it is cleared on both success and
                // exception.
                Mouse.OverrideCursor = Cursors.Wait;
                resultado = _nomeacao.ReclassificarElementos(limpar ? "" : nova, chkTodasNumeracoes.IsChecked == true);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível reclassificar os elementos.", ex);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            Mensagem.Show(this, resultado.Mensagem, this.Title, MessageBoxButton.OK,
                resultado.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

            if (resultado.Ok)
            {
                Reclassificou = true;
                DialogResult = true;
            }
            else
            {
                // On a failed result the dialog stays open and the selection is analysed again.
                LerSelecao();
            }
        }
    }
}
