/*
 * A WPF dialog that renames the element of the currently selected targets through an
 * INomeacaoService. The constructor fills the combo with the service's elements, minus the
 * reserved names. It then calls LerSelecao, which refreshes the shared _analise field and updates
 * the summary, the warnings and the rename button. The rename click validates the typed name, asks
 * before using a name outside the register, runs the rename and either closes the dialog or
 * re-reads the selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    public partial class FrmRenomearElemento : Window
    {
        public bool Renomeou { get; private set; }

        /// Elementos que nunca podem virar "o elemento" — continuam de fora.
        private static readonly string[] Reservados = { "Contorno", "Tag", "TagNomeGbos", "Sentido" };

        private readonly INomeacaoService _nomeacao;
        private AnaliseDeRenomeacao _analise;

        public FrmRenomearElemento(INomeacaoService nomeacao)
        {
            InitializeComponent();
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));

            // Reserved names are filtered case-insensitively from the list only; a typed reserved
            // name still goes to ValidarNomeDeElemento.
            cmbNovoElemento.ItemsSource = _nomeacao.ObterElementos()
                .Where(e => !Reservados.Contains(e, StringComparer.OrdinalIgnoreCase))
                .OrderBy(e => e, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            LerSelecao();
        }

        private void LerSelecao()
        {
            try { _analise = _nomeacao.AnalisarRenomeacao(); }
            catch (Exception ex) { _analise = new AnaliseDeRenomeacao { Erro = "Não foi possível ler a seleção: " + ex.Message }; }

            txtAlvos.Text = _analise.Ok ? _analise.Resumo() : _analise.Erro ?? "Nada selecionado.";

            var avisos = _analise.Ok ? _analise.Avisos : Enumerable.Empty<string>();
            // At most five warnings are shown, and the block collapses when there are none.
            txtAvisos.Text = string.Join("\n", avisos.Take(5));
            txtAvisos.Visibility = txtAvisos.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            btnRenomear.IsEnabled = _analise.Ok;

            // Prefilling happens only on an empty box, so a typed name survives re-reads, and only
            // when all targets share one element: two "Pilar" targets give "Pilar", while "Pilar"
            // and "Viga" leave it blank.
            if (_analise.Ok && string.IsNullOrWhiteSpace(cmbNovoElemento.Text))
            {
                var atuais = _analise.Alvos.Select(a => a.Elemento).Distinct().ToList();
                if (atuais.Count == 1) cmbNovoElemento.Text = atuais[0];
            }
        }

        private void btnLerSelecao_Click(object sender, RoutedEventArgs e) => LerSelecao();

        private void btnRenomear_Click(object sender, RoutedEventArgs e)
        {
            var novo = (cmbNovoElemento.Text ?? "").Trim();

            var erro = _nomeacao.ValidarNomeDeElemento(novo);
            if (erro != null)
            {
                Mensagem.Show(this, erro, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The ordinal match makes "pilar" differ from "Pilar", so a case variant triggers the
            // register prompt.
            var existe = _nomeacao.ObterElementos().Any(x => string.Equals(x, novo, StringComparison.Ordinal));
            if (!existe &&
                Mensagem.Show(this, $"\"{novo}\" não está no cadastro de Elementos. Incluir no cadastro e renomear?",
                              Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            ResultadoNomeacao resultado;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                resultado = _nomeacao.RenomearElementos(novo, chkTodasNumeracoes.IsChecked == true);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível renomear os elementos.", ex, null, "BridaRix");
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            Mensagem.Show(this, resultado.Mensagem, Title, MessageBoxButton.OK,
                          resultado.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

            if (resultado.Ok)
            {
                Renomeou = true;
                // Setting DialogResult closes the dialog, and Renomeou lets the caller see that a
                // rename happened.
                DialogResult = true;
            }
            else
            {
                // deixa o usuário tentar de novo
                LerSelecao();
            }
        }
    }
}
