using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public partial class FrmElementos
    {
        private readonly IPinosDeGabaritacaoService _pinosDeGabaritacaoService;
        private readonly IPinoMolaService _pinoMolaService;
        private readonly IVazadoresService _vazadoresService;
        private readonly IPiqueEmNoService _piqueEmNoService;
        private readonly IConfiguracoesDeElementosService _configuracoesDeElementos;

        // Altura do pique: numero direto, com passo de 0,1 mm pelos botoes + e -.
        // O usuario tambem pode digitar um valor que nao seja multiplo de 0,1,
        // pra qualquer ajuste.
        private const double PassoAlturaMm = 0.1;

        // Altura do pique em uso na janela. O valor gravado nas configuracoes
        // so e atualizado quando a altura e salva, nunca por ExibirAlturaPique().
        private double _alturaPiqueMm = Domain.Geometria.CalculadoraDeOndaDePique.BumpHeight;

        public FrmElementos(
            IPinosDeGabaritacaoService pinosDeGabaritacaoService,
            IPinoMolaService pinoMolaService,
            IVazadoresService vazadoresService,
            IConfiguracoesDeElementosService configuracoesDeElementosService,
            IPiqueEmNoService piqueEmNoService)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _pinosDeGabaritacaoService =
                pinosDeGabaritacaoService ?? throw new ArgumentNullException(nameof(pinosDeGabaritacaoService));
            _pinoMolaService =
                pinoMolaService ?? throw new ArgumentNullException(nameof(pinoMolaService));
            _vazadoresService =
                vazadoresService ?? throw new ArgumentNullException(nameof(vazadoresService));
            _configuracoesDeElementos =
                configuracoesDeElementosService ?? throw new ArgumentNullException(nameof(configuracoesDeElementosService));
            _piqueEmNoService =
                piqueEmNoService ?? throw new ArgumentNullException(nameof(piqueEmNoService));

            var config = configuracoesDeElementosService.Obter();

            // Diameters are listed in ascending order. The label uses a decimal comma, but Tag
            // keeps invariant text so the parse in btnInserirVazador does not depend on the
            // machine culture. For example, 2.5 shows as "2,5 mm" with tag "2.5".
            foreach (var diametro in config.VazadoresDiametrosMm.OrderBy(d => d))
            {
                cmbDiametroVazador.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = diametro.ToString(CultureInfo.InvariantCulture).Replace(".", ",") + " mm",
                    Tag = diametro.ToString(CultureInfo.InvariantCulture)
                });
            }

            // With no configured diameters nothing is selected, and Inserir then shows the
            // warning.
            if (cmbDiametroVazador.Items.Count > 0)
                cmbDiametroVazador.SelectedIndex = 0;

            // A stored 0 is treated as unset and falls back to the default. Any other value is
            // clamped, for example 12 becomes 10 and -0.2 becomes -0.5.
            _alturaPiqueMm = config.PiqueAlturaMm != 0
                ? Grampear(config.PiqueAlturaMm)
                : Domain.Geometria.CalculadoraDeOndaDePique.BumpHeight;
            ExibirAlturaPique();

            // Caso o usuario troque o valor e depois feche a janela sem confirmar,
            // a alteracao digitada ainda e salva.
            Closing += (s, e) => ConfirmarAlturaPique();
        }

        private void btnPinoDeGabaritacao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _pinosDeGabaritacaoService.DesenharPinoDeGabaritacao();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível desenhar o pino de gabaritação.", ex, null, "BridaRix");
            }
        }

        private void btnPinoMola_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _pinoMolaService.DesenharPinoMola();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível desenhar o pino-mola.", ex, null, "BridaRix");
            }
        }

        private void btnInserirVazador_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(cmbDiametroVazador.SelectedItem is System.Windows.Controls.ComboBoxItem item))
                {
                    Mensagem.Show("Escolha um diâmetro antes de inserir.", "BridaRix",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var tag = item.Tag.ToString();
                var diametroMm = double.Parse(tag, CultureInfo.InvariantCulture);
                _vazadoresService.DesenharVazador(diametroMm);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível desenhar o vazador.", ex, null, "BridaRix");
            }
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnInserirPique_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var alturaMm = ConfirmarAlturaPique();
                _piqueEmNoService.InserirPique(alturaMm);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível inserir o pique.", ex, null, "BridaRix");
            }
        }

        // Limita a altura entre 0,5 e 10 mm em valor absoluto, preservando o sinal.
        private static double Grampear(double alturaMm)
        {
            // Zero counts as positive here, so 0 becomes +0.5.
            var sinal = alturaMm < 0 ? -1 : 1;
            var magnitude = Math.Abs(alturaMm);
            if (magnitude < 0.5) magnitude = 0.5;
            if (magnitude > 10) magnitude = 10;
            return sinal * magnitude;
        }

        // So atualiza o campo visual a partir do valor em memoria, sem ler
        // nada das configuracoes.
        private void ExibirAlturaPique()
        {
            // The format shows at least one and at most four decimals with the current culture's
            // separator. For example, 2.3745 is shown in full and 3 shows as 3.0 (or 3,0).
            // LerNumero reads either separator back.
            txtAlturaPique.Text = _alturaPiqueMm.ToString("0.0###", CultureInfo.CurrentCulture);
        }

        // Tenta ler qualquer texto como numero - inteiro, decimal ou com virgula,
        // sem se restringir a multiplos exatos do passo de 0,1. Aceita a virgula
        // e tambem o ponto, independente do CurrentCulture da maquina.
        private static bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            if (string.IsNullOrWhiteSpace(txt)) return false;
            // A comma becomes a dot before parsing with the invariant culture, so "2,5" and "2.5"
            // both give 2.5.
            return double.TryParse(txt.Trim().Replace(",", "."),
                NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        // Le o texto atual e aplica na memoria, sem gravar nada - usado pelos
        // botoes + e - para trabalhar sobre o valor que esta na tela. Campo
        // invalido, vazio ou zero mantem o ultimo valor valido como esta.
        private void LerTextoSemGravar()
        {
            // Zero is rejected rather than clamped, because Grampear would turn it into 0.5.
            if (LerNumero(txtAlturaPique.Text, out var digitado) && digitado != 0)
                _alturaPiqueMm = Grampear(digitado);
        }

        // Efetiva a alteracao: aplica o texto atual, exibe e persiste.
        private double ConfirmarAlturaPique()
        {
            // The order matters. The text is applied first, then the clamped value is shown, then
            // saved, and the value that was saved is returned.
            LerTextoSemGravar();
            ExibirAlturaPique();
            SalvarAlturaPique();
            return _alturaPiqueMm;
        }

        private void SalvarAlturaPique()
        {
            try
            {
                var config = _configuracoesDeElementos.Obter();

                // So regrava se de fato mudou em relacao ao que ja estava
                // salvo - chamado tambem no Closing da janela, nao so nas acoes do
                // usuario.
                if (Math.Abs(config.PiqueAlturaMm - _alturaPiqueMm) < 1e-9) return;

                config.PiqueAlturaMm = _alturaPiqueMm;
                _configuracoesDeElementos.Salvar(config);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar a altura do pique.", ex, null, "BridaRix");
            }
        }

        private void btnAlturaPiqueMais_Click(object sender, RoutedEventArgs e)
        {
            // + usa Floor(valor/passo)+1. Ex.: -0,7 -> -0,6 (sobe, mais perto de zero).
            // Abaixo de 0,5 em valor absoluto vai para +0,5.
            LerTextoSemGravar();
            // The 1e-6 keeps a value already on the 0.1 grid from flooring one step low through
            // float error. For example, 2.3/0.1 is about 22.9999999, which would floor to 22 and
            // give 2.3 again. From 2.3745, 23.745 floors to 23, and adding 1 gives 2.4. Rounding
            // to 4 places removes drift such as 2.4000000000000004.
            var alvo = (Math.Floor(_alturaPiqueMm / PassoAlturaMm + 1e-6) + 1) * PassoAlturaMm;
            // Stepping up from -0.5 gives -0.4, which is inside the band, so the value jumps
            // straight to +0.5.
            if (Math.Abs(alvo) < 0.5 - 1e-9)
                alvo = 0.5;
            _alturaPiqueMm = Grampear(Math.Round(alvo, 4));
            ExibirAlturaPique();
        }

        private void btnAlturaPiqueMenos_Click(object sender, RoutedEventArgs e)
        {
            // Espelho do +: Ceiling(valor/passo)-1. Ex.: 0,8 -> 0,7 (desce).
            // Abaixo de 0,5 em valor absoluto vai para -0,5.
            LerTextoSemGravar();
            // Mirror case: stepping down from 0.5 gives 0.4, so the value jumps to -0.5.
            var alvo = (Math.Ceiling(_alturaPiqueMm / PassoAlturaMm - 1e-6) - 1) * PassoAlturaMm;
            if (Math.Abs(alvo) < 0.5 - 1e-9)
                alvo = -0.5;
            _alturaPiqueMm = Grampear(Math.Round(alvo, 4));
            ExibirAlturaPique();
        }

        private void btnAlturaPiquePadrao_Click(object sender, RoutedEventArgs e)
        {
            // This is the same default the constructor uses when 0 is stored. It is saved
            // immediately, not only on close.
            _alturaPiqueMm = 2.3745;
            ExibirAlturaPique();
            SalvarAlturaPique();
        }

        private void txtAlturaPique_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // So deixa digitar coisa que pode fazer parte de um numero em
            // formacao (digito, virgula, ponto, sinal de menos para valor negativo)
            // - o valor completo so e validado em ConfirmarAlturaPique().
            foreach (var c in e.Text)
            {
                // Each typed chunk is checked only character by character, so text like "1-2" can
                // still be entered. LerNumero then rejects it and the last valid value stays.
                if (!char.IsDigit(c) && c != ',' && c != '.' && c != '-')
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void txtAlturaPique_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Aplica + persiste na hora e deixa o numero selecionado pra
                // poder digitar/+/- em seguida.
                ConfirmarAlturaPique();
                txtAlturaPique.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Seta pra cima = + (mesmo passo do botao).
                // Seta pra baixo = - (mesmo passo do botao).
                btnAlturaPiqueMais_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                btnAlturaPiqueMenos_Click(sender, e);
                e.Handled = true;
            }
        }

        private void txtAlturaPique_LostFocus(object sender, RoutedEventArgs e)
        {
            // Every focus loss applies and persists the field. SalvarAlturaPique skips the write
            // when the value is unchanged.
            ConfirmarAlturaPique();
        }
    }
}
