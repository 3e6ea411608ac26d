using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelveLin;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public partial class FrmRebuild : System.Windows.Window
    {
        private readonly IRebuildService _rebuildService;
        /// <summary>
        /// Set while the code writes to the slider or the TextBox, so their change handlers do not
        /// react to those writes.
        /// </summary>
        private bool _atualizando;
        /// <summary>
        /// True only between a successful Analisar and the next reset; the live preview, slider
        /// sync and Reconstruir depend on it.
        /// </summary>
        private bool _analisado;
        /// <summary>
        /// True while an analysis or preview is running, so handlers reached from the nested
        /// message loop return without calling the service.
        /// </summary>
        private bool _processando;

        public FrmRebuild(IRebuildService rebuildService)
        {
            InitializeComponent();
            // Keeps this window inside the Corel window area.
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _rebuildService = rebuildService;

            // Slider comeca na posicao 50, limitada ao intervalo do controle.
            _atualizando = true;
            int posIni = 50;
            if (posIni < (int)trackDensidade.Minimum) posIni = (int)trackDensidade.Minimum;
            if (posIni > (int)trackDensidade.Maximum) posIni = (int)trackDensidade.Maximum;
            trackDensidade.Value = posIni;
            lblDensidade.Text = TextoDensidade();
            _atualizando = false;
        }

        /// <summary>
        /// Calcula a densidade em milimetros a partir da posicao do slider:
        /// linear de 50.00 mm (posicao minima) ate 0.50 mm (posicao maxima),
        /// com piso de 0.1 mm.
        /// </summary>
        private double DensidadeDoSlider()
        {
            double posMin = trackDensidade.Minimum;
            double posMax = trackDensidade.Maximum;
            double posAtual = trackDensidade.Value;

            // Position is mapped to u in 0..1. Example: 50 on 0..100 gives u = 0.5, so 50 + (0.5 -
            // 50) * 0.5 = 25.25 mm.
            double u = (posAtual - posMin) / (posMax - posMin);
            if (u < 0) u = 0;
            if (u > 1) u = 1;
            // Curva linear de 50.00 mm (u = 0) ate 0.50 mm (u = 1).
            double valorMm = 50.0 + (0.50 - 50.0) * u;
            // With the linear range shown this floor never applies, since the smallest value is
            // 0.50 mm; it only matters if the end points change.
            if (valorMm < 0.1) valorMm = 0.1;
            return valorMm;
        }

        /// <summary>
        /// Texto exibido sob o slider: a densidade com uma casa decimal
        /// e o sufixo " mm".
        /// </summary>
        private string TextoDensidade()
        {
            // InvariantCulture keeps the point as the decimal separator whatever the system
            // locale, e.g. "25.3 mm".
            return DensidadeDoSlider().ToString("0.0", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// Bombeia a fila de mensagens do Dispatcher ate esvaziar, sem
        /// usar DoEvents. Usado dentro dos callbacks de progresso
        /// para que a ProgressBar redesenhe em tempo real enquanto o trabalho
        /// continua em andamento.
        /// </summary>
        private static void BombearFilaDeMensagens()
        {
            var frame = new DispatcherFrame();
            // The callback is queued at Background priority, so every pending higher-priority job,
            // including render and input, runs before the nested frame ends.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                (DispatcherOperationCallback)delegate(object f) {
                    ((DispatcherFrame)f).Continue = false;
                    return null;
                },
                frame);
            // This nested loop also handles input, so clicks can reach handlers while Analisar or
            // AtualizarPreview is still running.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Atualiza o valor da ProgressBar e bombeia a fila de mensagens, para
        /// que a mudanca visual aconteca durante a analise/preview.
        /// </summary>
        private void AtualizarProgresso(int percentual)
        {
            progressBarAnalise.Value = percentual;
            BombearFilaDeMensagens();
        }

        /// <summary>
        /// Torna a ProgressBar visivel e a zera, pronta para uma nova execucao.
        /// </summary>
        private void MostrarProgresso()
        {
            progressBarAnalise.Value = 0;
            progressBarAnalise.Visibility = Visibility.Visible;
            _processando = true;
        }

        /// <summary>
        /// Esconde a ProgressBar ao final do trabalho.
        /// </summary>
        private void EsconderProgresso()
        {
            progressBarAnalise.Value = 0;
            progressBarAnalise.Visibility = Visibility.Hidden;
            _processando = false;
        }

        // ===================== handlers =====================

        /// <summary>
        /// Botao "Analisar": chama o IRebuildService, preenche os labels
        /// informativos e o TextBox, e marca o estado como analisado.
        /// </summary>
        private void btnAnalisar_Click(object sender, RoutedEventArgs e)
        {
            if (_processando) return;
            double densidadeMm = DensidadeDoSlider();
            string nome;
            int nosAtuais, countAntes, segmentsAntes, novosNos;

            MostrarProgresso();
            // Runs synchronously on the UI thread; progress is drawn only because
            // AtualizarProgresso pumps messages.
            bool ok = _rebuildService.Analisar(
                densidadeMm, AtualizarProgresso,
                out nome, out nosAtuais, out countAntes, out segmentsAntes, out novosNos);
            EsconderProgresso();

            if (!ok)
            {
                _analisado = false;
                Mensagem.Show("Selecione uma curva (não um grupo) para analisar.",
                    "Rebuild",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ResetarFormulario();
                return;
            }

            // An unnamed curve is shown as "Curva" instead of an empty label.
            lblNome.Text = string.IsNullOrEmpty(nome) ? "Curva" : nome;
            lblNumNosAtual.Text = nosAtuais.ToString();
            lblNumSubPaths.Text = countAntes.ToString();
            lblNumSegments.Text = segmentsAntes.ToString();

            // Pinta de vermelho o rotulo e o numero de subpaths quando a
            // curva tem mais de um subpath.
            if (countAntes > 1)
            {
                lblRotuloSubPaths.Foreground = Brushes.Red;
                lblNumSubPaths.Foreground = Brushes.Red;
            }
            else
            {
                lblRotuloSubPaths.ClearValue(TextBlock.ForegroundProperty);
                lblNumSubPaths.ClearValue(TextBlock.ForegroundProperty);
            }

            _atualizando = true;
            // Set under the guard so the suggested node count does not start a preview by itself.
            txtNumNos.Text = novosNos.ToString(CultureInfo.InvariantCulture);
            _atualizando = false;
            _analisado = true;
        }

        /// <summary>
        /// Restaura o estado inicial do formulario (labels zerados, slider em 50, TextBox em 2).
        /// Chamado ao cancelar/erro.
        /// </summary>
        private void ResetarFormulario()
        {
            lblNome.Text = "-";
            lblNumNosAtual.Text = "0";
            lblNumSubPaths.Text = "0";
            lblNumSegments.Text = "0";
            lblRotuloSubPaths.ClearValue(TextBlock.ForegroundProperty);
            lblNumSubPaths.ClearValue(TextBlock.ForegroundProperty);
            // Slider and TextBox are reset under the guard so that neither handler calls the
            // service during the reset.
            _atualizando = true;
            int posReset = 50;
            if (posReset < (int)trackDensidade.Minimum) posReset = (int)trackDensidade.Minimum;
            if (posReset > (int)trackDensidade.Maximum) posReset = (int)trackDensidade.Maximum;
            trackDensidade.Value = posReset;
            lblDensidade.Text = TextoDensidade();
            txtNumNos.Text = "2";
            _atualizando = false;
            _analisado = false;
        }

        /// <summary>
        /// Handler do <c>Slider.ValueChanged</c>: atualiza o label de
        /// densidade e pede ao servico o novo número de nós,
        /// preenchendo o TextBox sem disparar o preview
        /// (guard <c>_atualizando</c> não é ligado aqui, mas o texto só muda
        /// quando difere). Restrito a <c>_analisado=true</c>.
        /// </summary>
        private void trackDensidade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The guard is checked first; during a reset even the label is left to the reset code.
            if (_atualizando) return;
            lblDensidade.Text = TextoDensidade();
            if (!_analisado || _processando) return;

            double densidadeMm = DensidadeDoSlider();
            int novosNos = _rebuildService.NosParaDensidade(densidadeMm);
            string novoTexto = novosNos.ToString(CultureInfo.InvariantCulture);
            // Writing the text only when it differs avoids running TextChanged, and so a full
            // preview, when the count is unchanged.
            if (txtNumNos.Text != novoTexto) txtNumNos.Text = novoTexto;
        }

        /// <summary>
        /// Bloqueia qualquer caractere não-dígito no PreviewTextInput.
        /// Ctrl+V ignora (não vai para este evento) - validação extra do
        /// TextChanged cobre o caso.
        /// </summary>
        private void txtNumNos_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string input = e.Text;
            for (int i = 0; i < input.Length; i++)
            {
                // Only digits get through, so a minus sign cannot be typed; pasted text still
                // reaches TextChanged, which validates it.
                if (!char.IsDigit(input[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Quando o usuário digita um inteiro válido (>= 2), atualiza o
        /// preview na curva. Clamp em 100000 para evitar
        /// estouro de memória. No-op se ainda não foi analisado.
        /// </summary>
        private void txtNumNos_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_atualizando) return;
            if (!_analisado || _processando) return;

            int n;
            // Text that does not parse, and any value below 2, is ignored and the last preview is
            // kept.
            if (!int.TryParse(txtNumNos.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return;
            if (n < 2) return;

            // Very large values are clamped, e.g. 250000 becomes 100000 nodes.
            if (n > 100000) n = 100000;

            // Anima a barra enquanto o preview e atualizado.
            string pedido = txtNumNos.Text;
            MostrarProgresso();
            _rebuildService.AtualizarPreview(n, AtualizarProgresso);
            EsconderProgresso();
            // Text typed during the preview was not previewed, so the preview runs again for it.
            if (txtNumNos.Text != pedido) txtNumNos_TextChanged(sender, e);
        }

        /// <summary>
        /// Clique em "Reconstruir": grava o resultado final. Depois limpa o formulario para
        /// permitir processar outra curva, mantendo a janela aberta.
        /// </summary>
        private void btnReconstruir_Click(object sender, RoutedEventArgs e)
        {
            if (_processando) return;
            if (!_analisado)
            {
                Mensagem.Show("Clique em Analisar primeiro.", "Rebuild", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The form is reset afterwards so the next curve has to be analysed again; the window
            // stays open.
            _rebuildService.Finalizar();
            ResetarFormulario();
        }

        /// <summary>
        /// Clique em "Sair": se ha preview pendente, desfaz; fecha a janela.
        /// </summary>
        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            if (_processando) return;
            // A preview is cleared only after a successful analysis, because before that there is
            // none to clear.
            if (_analisado)
                _rebuildService.LimparPreview();
            this.Close();
        }
    }
}
