/*
 * Turns the box tab's text fields into a drawn box. The constructor fills the preset list, seeds
 * the thickness from the persisted configuration service and syncs which panels are enabled with
 * the selected lid radio. The preset, tooth-button and lid-type handlers only edit fields. The
 * generate click reads and validates every field and overlays the values onto a configuration
 * taken from the same service. It then asks the generator for the body and at most one lid, merges
 * their panels for the Corel applier, and writes a summary of pieces, dimensions and errors into
 * the result box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorbeTra.Application.Caixas;
using QuanoLia;
using NorbeTra.Domain.Caixas;

namespace NorbeTra
{
    /// <summary>
    /// Code-behind da aba "Caixa".
    /// Coleta as dimensões internas e a espessura informadas, gera o corpo da
    /// caixa (e a tampa escolhida) e desenha as peças no documento ativo do
    /// Corel, na camada "Caixas".
    /// </summary>
    public partial class CaixaView : UserControl
    {
        // Teto de segurança pra evitar coisa absurda (ex.: "9999999" por erro
        // de digitação). Não é um limite físico de corte de ninguém — se
        // alguém tiver uma máquina grande que aceite painéis maiores, é só
        // subir estas constantes ou expor como configuração depois.
        private const double DimensaoMinimaMm = 5.0;
        private const double DimensaoMaximaMm = 2000.0;
        private const double EspessuraMinimaMm = 0.5;
        private const double EspessuraMaximaMm = 50.0;

        // Presets de tamanho. O índice 0 do combobox é a opção
        // "Personalizado"; preencher um campo manualmente depois de
        // escolher o preset não reseta a escolha.
        private static readonly (string Nome, double ComprimentoMm, double LarguraMm, double AlturaMm)[] Presets =
        {
            ("Pequena (60 × 40 × 30 mm)", 60, 40, 30),
            ("Média (100 × 60 × 40 mm)", 100, 60, 40),
            ("Grande (150 × 100 × 60 mm)", 150, 100, 60),
            ("Caixa de presente (200 × 150 × 80 mm)", 200, 150, 80),
        };

        /// <summary>
        /// One instance serves both the constructor, which reads the default thickness from it, and
        /// every generate click, which starts from its Obter result and overwrites fields with the
        /// screen values.
        /// </summary>
        private readonly IConfiguracaoDeCaixaPersistidaService _configuracaoService =
            new ConfiguracaoDeCaixaPersistidaService();

        public CaixaView()
        {
            try
            {
                InitializeComponent();
                // Item 0 is the custom option, so combobox index i maps to Presets[i - 1]. The
                // selection handler relies on this order, and adding an item before the loop would
                // shift every preset.
                cmbPreset.Items.Add("Personalizado");
                foreach (var preset in Presets)
                    cmbPreset.Items.Add(preset.Nome);
                // Index 0 leaves the size fields untouched, because the selection handler returns
                // for any index of 0 or less.
                cmbPreset.SelectedIndex = 0;

                // Carrega a espessura da configuração persistida em vez de
                // um .Text fixo no XAML.
                txtEspessura.Text = _configuracaoService.Obter().EspessuraPadraoMm.ToString("0.####", CultureInfo.InvariantCulture);

                // Ajusta a habilitação dos painéis conforme o tipo de tampa
                // selecionado.
                TipoDeTampa_Changed(this, new RoutedEventArgs());
            }
            catch (Exception ex)
            {
                // Any exception during setup is shown and swallowed, so the control still loads,
                // possibly with a partial preset list or a blank thickness.
                MessageBox.Show(
                    "Erro ao inicializar a aba Caixa:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Preenche comprimento/largura/altura com o preset escolhido no
        /// combobox.
        /// </summary>
        private void cmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var indice = cmbPreset.SelectedIndex;
            // A SelectedIndex of -1 (nothing selected) also returns here.
            if (indice <= 0)
                return; // "Personalizado" (índice 0) — não mexe nos campos.

            // Example: index 2 picks Presets[1] and writes 100, 60 and 40. These are written in
            // invariant format, so LerNumero reads them back unchanged.
            var preset = Presets[indice - 1];
            txtComprimento.Text = preset.ComprimentoMm.ToString(CultureInfo.InvariantCulture);
            txtLargura.Text = preset.LarguraMm.ToString(CultureInfo.InvariantCulture);
            txtAltura.Text = preset.AlturaMm.ToString(CultureInfo.InvariantCulture);
        }

        private static bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            // Null or empty text fails with valor left at 0. Whitespace-only text reaches
            // TryParse, which also rejects it.
            if (string.IsNullOrEmpty(txt)) return false;
            // A comma is treated as the decimal mark, so "2,5" becomes "2.5" and parses as 2.5.
            // Since every comma is replaced, the invariant parse never sees a group separator.
            var normalizado = txt.Replace(",", ".");
            return double.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        // Dentes de painel do CORPO e da TAMPA: vazio/em branco significa
        // "deixar o gerador calcular automaticamente". Quando informado,
        // precisa ser inteiro ímpar maior ou igual a 1 — sem teto máximo.
        private static bool LerQuantidadeDeDentesOpcional(string txt, out int? valor)
        {
            valor = null;

            // Blank means automatic: this returns true with null, unlike LerNumero, which fails on
            // empty text.
            if (string.IsNullOrWhiteSpace(txt))
                return true;

            // The last clause only stores n in valor and is always true, so valor is set only when
            // every check passes. "4" and "0" return false with valor still null; "5" returns true
            // with 5.
            return int.TryParse(txt.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                && n >= 1
                && n % 2 == 1
                && (valor = n).HasValue;
        }

        // Sem limite máximo de dentes; os passos de 2 mantêm a quantidade
        // ímpar.
        private static void IncrementarDentes(TextBox txt)
        {
            // Non-numeric, empty or below-1 text restarts at 1, the smallest odd count. Otherwise
            // the value steps by 2, so 3 becomes 5. Parity is kept, so an even value typed by hand
            // stays even and is rejected at generation.
            if (!int.TryParse(txt.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 1)
            {
                txt.Text = "1";
                return;
            }

            txt.Text = (n + 2).ToString(CultureInfo.InvariantCulture);
        }

        private static void DecrementarDentes(TextBox txt)
        {
            // Text that is not an integer is left as it is.
            if (!int.TryParse(txt.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return;

            // At 1 or below the field is cleared, which returns it to automatic: 5 becomes 3, 3
            // becomes 1, and 1 becomes empty.
            txt.Text = n <= 1 ? string.Empty : (n - 2).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each minus/plus pair edits only its own text box; the counts are validated only when the
        /// box is generated.
        /// </summary>
        private void btnDentesCantoMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesCanto);
        private void btnDentesCantoMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesCanto);
        private void btnDentesBaseFTMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesBaseFT);
        private void btnDentesBaseFTMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesBaseFT);
        private void btnDentesBaseLDMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesBaseLD);
        private void btnDentesBaseLDMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesBaseLD);

        /// <summary>
        /// These lid tooth fields are read only for the loose and integrated-hinge lids, the same
        /// cases in which TipoDeTampa_Changed enables their panel.
        /// </summary>
        private void btnDentesTampaCantoMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesTampaCanto);
        private void btnDentesTampaCantoMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesTampaCanto);
        private void btnDentesTampaBaseFTMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesTampaBaseFT);
        private void btnDentesTampaBaseFTMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesTampaBaseFT);
        private void btnDentesTampaBaseLDMenos_Click(object sender, RoutedEventArgs e) => DecrementarDentes(txtDentesTampaBaseLD);
        private void btnDentesTampaBaseLDMais_Click(object sender, RoutedEventArgs e) => IncrementarDentes(txtDentesTampaBaseLD);

        /// <summary>
        /// Each group's enabled state follows its own radio: tooth fields for the loose and
        /// integrated-hinge lids, pin fields for the articulated lid, disc fields for the
        /// integrated hinge. When none of these three radios is checked, all three groups are
        /// disabled.
        /// </summary>
        private void TipoDeTampa_Changed(object sender, RoutedEventArgs e)
        {
            // Também é disparado durante o carregamento do XAML (RadioButton
            // marcado por padrão), quando os painéis abaixo dele ainda não
            // foram conectados — daí o guard de null em cada campo.
            if (pnlDentesTampa != null)
                pnlDentesTampa.IsEnabled = radTampaSolta.IsChecked == true || radTampaComDobradicaIntegrada.IsChecked == true;
            if (pnlDobradica != null)
                pnlDobradica.IsEnabled = radTampaArticulada.IsChecked == true;
            if (pnlDobradicaIntegrada != null)
                pnlDobradicaIntegrada.IsEnabled = radTampaComDobradicaIntegrada.IsChecked == true;
        }

        /// <summary>
        /// Validation runs in a fixed order and returns after the first failing group with that
        /// group's own warning, so nothing is drawn unless every read succeeds.
        /// </summary>
        private void btnGerarCaixa_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns without a message of its own when Conferir("Caixas") returns false.
                if (!GerenciadorDeLicenca.Conferir("Caixas"))
                    return;

                // The application object is checked before any field is read, so a missing
                // connection is reported even when the input is also invalid.
                var app = DockerUI.CorelApp;
                if (app == null)
                {
                    MessageBox.Show(
                        "Não foi possível conectar ao CorelDRAW.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // The chain stops at the first bad field. Example: a width of "-2" or "abc" fails
                // here, while a width of "3" passes here and is caught by the range check below.
                if (!LerNumero(txtComprimento.Text, out var comprimento) || comprimento <= 0
                    || !LerNumero(txtLargura.Text, out var largura) || largura <= 0
                    || !LerNumero(txtAltura.Text, out var altura) || altura <= 0
                    || !LerNumero(txtEspessura.Text, out var espessura) || espessura <= 0)
                {
                    MessageBox.Show(
                        "Informe comprimento, largura, altura e espessura válidos (maiores que zero).",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The bounds are inclusive: 5 and 2000 are accepted, while 4.9 and 2000.1 are
                // rejected.
                if (comprimento < DimensaoMinimaMm || comprimento > DimensaoMaximaMm
                    || largura < DimensaoMinimaMm || largura > DimensaoMaximaMm
                    || altura < DimensaoMinimaMm || altura > DimensaoMaximaMm)
                {
                    MessageBox.Show(
                        $"Comprimento, largura e altura precisam estar entre {DimensaoMinimaMm:0.#}mm e {DimensaoMaximaMm:0.#}mm.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Thickness has its own range, checked after the dimensions. For example, 0.3
                // passes the greater-than-zero test above but is rejected here.
                if (espessura < EspessuraMinimaMm || espessura > EspessuraMaximaMm)
                {
                    MessageBox.Show(
                        $"A espessura do material precisa estar entre {EspessuraMinimaMm:0.#}mm e {EspessuraMaximaMm:0.#}mm.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Body tooth counts are always read; a blank field yields null, which leaves the
                // count to the generator.
                if (!LerQuantidadeDeDentesOpcional(txtDentesCanto.Text, out var qtdDentesCanto)
                    || !LerQuantidadeDeDentesOpcional(txtDentesBaseFT.Text, out var qtdDentesBaseFT)
                    || !LerQuantidadeDeDentesOpcional(txtDentesBaseLD.Text, out var qtdDentesBaseLD))
                {
                    MessageBox.Show(
                        "A quantidade de dentes do CORPO (quando informada) precisa ser um número inteiro ÍMPAR maior ou igual a 1. Deixe o campo vazio pra calcular automaticamente.",
                        "IS Caixas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Dentes da TAMPA só são lidos quando a tampa usa o painel de
                // dentes (solta ou com dobradiça integrada); nos demais casos
                // ficam nulos e o que sobrou preenchido é ignorado.
                int? qtdDentesTampaCanto = null;
                int? qtdDentesTampaBaseFT = null;
                int? qtdDentesTampaBaseLD = null;
                // This is the same radio test as in TipoDeTampa_Changed, so only the fields that
                // were enabled get validated.
                if (radTampaSolta.IsChecked == true || radTampaComDobradicaIntegrada.IsChecked == true)
                {
                    if (!LerQuantidadeDeDentesOpcional(txtDentesTampaCanto.Text, out qtdDentesTampaCanto)
                        || !LerQuantidadeDeDentesOpcional(txtDentesTampaBaseFT.Text, out qtdDentesTampaBaseFT)
                        || !LerQuantidadeDeDentesOpcional(txtDentesTampaBaseLD.Text, out qtdDentesTampaBaseLD))
                    {
                        MessageBox.Show(
                            "A quantidade de dentes da TAMPA (quando informada) precisa ser um número inteiro ÍMPAR maior ou igual a 1. Deixe o campo vazio pra calcular automaticamente.",
                            "IS Caixas",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Pin values stay 0 unless the articulated lid is chosen. Those zeros are still
                // written into the configuration for the other lid types.
                double diametroPino = 0;
                double folgaPino = 0;
                if (radTampaArticulada.IsChecked == true)
                {
                    // The diameter must be positive but the clearance may be 0; for example,
                    // diameter 3 with clearance 0 is accepted.
                    if (!LerNumero(txtDiametroPino.Text, out diametroPino) || diametroPino <= 0
                        || !LerNumero(txtFolgaPino.Text, out folgaPino) || folgaPino < 0)
                    {
                        MessageBox.Show(
                            "Informe um diâmetro de pino válido (maior que zero) e uma folga do furo válida (zero ou maior).",
                            "IS Caixas",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Disc values follow the same rule as the pin values: they stay 0 unless the
                // integrated-hinge lid is chosen.
                double diametroDisco = 0;
                double folgaDisco = 0;
                // Null means an automatic lid wall height; a value is set only when the field
                // holds a positive number.
                double? alturaTampaDobradicaIntegrada = null;
                if (radTampaComDobradicaIntegrada.IsChecked == true)
                {
                    if (!LerNumero(txtDiametroDisco.Text, out diametroDisco) || diametroDisco <= 0
                        || !LerNumero(txtFolgaDisco.Text, out folgaDisco) || folgaDisco < 0)
                    {
                        MessageBox.Show(
                            "Informe um diâmetro de disco válido (maior que zero) e uma folga do bolso válida (zero ou maior).",
                            "IS Caixas",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // A altura das paredes da tampa é opcional: vazio/em
                    // branco deixa o gerador calcular automaticamente.
                    if (!string.IsNullOrWhiteSpace(txtAlturaTampaDobradicaIntegrada.Text))
                    {
                        if (!LerNumero(txtAlturaTampaDobradicaIntegrada.Text, out var alturaInformada) || alturaInformada <= 0)
                        {
                            MessageBox.Show(
                                "A altura das paredes da tampa (quando informada) precisa ser maior que zero. Deixe o campo vazio pra calcular automaticamente.",
                                "IS Caixas",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        alturaTampaDobradicaIntegrada = alturaInformada;
                    }
                }

                var dimensoesInternas = new DimensoesInternasDaCaixa(comprimento, largura, altura);

                // Parte da configuração persistida e sobrescreve com os
                // valores informados na tela.
                var configuracao = _configuracaoService.Obter();
                // Only the fields assigned below replace stored values; every other setting keeps
                // what Obter returned.
                configuracao.EspessuraPadraoMm = espessura;
                configuracao.QuantidadeDeDentesCantoManual = qtdDentesCanto;
                configuracao.QuantidadeDeDentesBaseFrenteTrasManual = qtdDentesBaseFT;
                configuracao.QuantidadeDeDentesBaseLateralManual = qtdDentesBaseLD;
                configuracao.QuantidadeDeDentesTampaCantoManual = qtdDentesTampaCanto;
                configuracao.QuantidadeDeDentesTampaBaseFrenteTrasManual = qtdDentesTampaBaseFT;
                configuracao.QuantidadeDeDentesTampaBaseLateralManual = qtdDentesTampaBaseLD;
                // Both hinge flags come straight from the radios, so at most one of them is true
                // when the radios form a single group.
                configuracao.ComTampaArticulada = radTampaArticulada.IsChecked == true;
                configuracao.DiametroDoPinoDaDobradicaMm = diametroPino;
                configuracao.FolgaDoPinoDaDobradicaMm = folgaPino;
                configuracao.ComDobradicaIntegrada = radTampaComDobradicaIntegrada.IsChecked == true;
                configuracao.DiametroDoDiscoDaDobradicaIntegradaMm = diametroDisco;
                configuracao.FolgaDaDobradicaIntegradaMm = folgaDisco;
                configuracao.AlturaDaTampaComDobradicaIntegradaMm = alturaTampaDobradicaIntegrada;

                // The lid generators take the body result as input, so the body must be generated
                // first.
                IGeradorDeCaixaSimplesService servico = new GeradorDeCaixaSimplesService();
                var resultadoCorpo = servico.GerarCorpo(dimensoesInternas, configuracao);
                // A new list is built so that lid panels can be appended without changing
                // resultadoCorpo.Paineis, whose count is still reported on its own in the message.
                var paineis = new System.Collections.Generic.List<PainelDaCaixa>(resultadoCorpo.Paineis);

                ResultadoGeracaoDeCorpo resultadoTampa = null;
                string rotuloTampa = null;
                // At most one lid is generated. With none of these radios checked, only body
                // panels are drawn and resultadoTampa stays null.
                if (radTampaSolta.IsChecked == true)
                {
                    resultadoTampa = servico.GerarTampa(resultadoCorpo, configuracao);
                    rotuloTampa = "solta";
                    paineis.AddRange(resultadoTampa.Paineis);
                }
                else if (radTampaArticulada.IsChecked == true)
                {
                    resultadoTampa = servico.GerarTampaArticulada(resultadoCorpo, configuracao);
                    rotuloTampa = "articulada";
                    paineis.AddRange(resultadoTampa.Paineis);
                }
                else if (radTampaComDobradicaIntegrada.IsChecked == true)
                {
                    resultadoTampa = servico.GerarTampaComDobradicaIntegrada(resultadoCorpo, configuracao);
                    rotuloTampa = "com dobradiça integrada";
                    paineis.AddRange(resultadoTampa.Paineis);
                }

                // The merged result carries the body's external dimensions for every lid type,
                // never the lid's.
                var resultado = new ResultadoGeracaoDeCorpo(
                    paineis,
                    resultadoCorpo.ComprimentoExternoMm,
                    resultadoCorpo.LarguraExternaMm,
                    resultadoCorpo.AlturaExternaMm);

                IAplicadorDeCaixaCorel aplicador = new AplicadorDeCaixaCorel();
                // Aplicar returns the number of pieces drawn and a list of errors; both are used
                // in the summary below.
                var aplicacao = aplicador.Aplicar(resultado, app, configuracao);

                // The drawn count is compared with the merged panel count, e.g. "9 de 10" when one
                // piece was not applied.
                string mensagem =
                    $"{aplicacao.Aplicados} de {paineis.Count} peça(s) desenhada(s) na camada \"Caixas\"";

                if (resultadoTampa != null)
                    mensagem += $" ({resultadoCorpo.Paineis.Count} do corpo + {resultadoTampa.Paineis.Count} da tampa {rotuloTampa}).";
                else
                    mensagem += " (só o corpo).";

                mensagem += $"\n\nCorpo externo: {resultadoCorpo.ComprimentoExternoMm:0.##} × {resultadoCorpo.LarguraExternaMm:0.##} × {resultadoCorpo.AlturaExternaMm:0.##} mm.";
                // The label strings double as switches. The loose lid shows three external
                // measures, the articulated lid only length and width, and the integrated lid
                // three measures plus the disc note. Changing a label in the branches above
                // silently drops its lines here.
                if (resultadoTampa != null && rotuloTampa == "solta")
                    mensagem += $"\nTampa externa: {resultadoTampa.ComprimentoExternoMm:0.##} × {resultadoTampa.LarguraExternaMm:0.##} × {resultadoTampa.AlturaExternaMm:0.##} mm.";

                if (rotuloTampa == "articulada")
                {
                    // Tampa articulada é um painel chato: só comprimento e
                    // largura.
                    mensagem += $"\nTampa articulada (painel chato): {resultadoTampa.ComprimentoExternoMm:0.##} × {resultadoTampa.LarguraExternaMm:0.##} mm.";
                    mensagem += $"\n\nLembrete: a tampa articulada precisa de um pino/vareta externo (diâmetro {diametroPino:0.##}mm) " +
                                "passado pelos furos da dobradiça - o addon não corta o pino em si.";
                }

                if (rotuloTampa == "com dobradiça integrada")
                {
                    // Tampa com dobradiça integrada é uma caixa, e inclui os
                    // 2 discos soltos (um por Lateral).
                    mensagem += $"\nTampa com dobradiça integrada: {resultadoTampa.ComprimentoExternoMm:0.##} × {resultadoTampa.LarguraExternaMm:0.##} × {resultadoTampa.AlturaExternaMm:0.##} mm " +
                                "(inclui 2 discos soltos, um por Lateral).";
                    mensagem += $"\n\nLembrete: encaixe cada disco solto (diâmetro {diametroDisco:0.##}mm) no recorte em " +
                                "meia-lua de cada Lateral do CORPO antes de baixar a tampa no lugar - a meia-lua da Lateral da tampa fecha o bolso por cima, capturando o disco por sanduíche entre as duas paredes (sem cola, sem pino/vareta externo).";
                }

                // Errors are appended last, one per line.
                if (aplicacao.Erros.Count > 0)
                    mensagem += $"\n\n{aplicacao.Erros.Count} erro(s):\n" + string.Join("\n", aplicacao.Erros);

                // The summary goes into the text box rather than a dialog, so it stays visible
                // after the click.
                txtResultado.Text = mensagem;
            }
            catch (Exception ex)
            {
                // Any unexpected exception from generation or drawing shows its message and stack
                // trace. Nothing drawn before the exception is undone here.
                MessageBox.Show(
                    "Erro ao gerar a caixa:\n" + ex.Message + "\n\n" + ex.StackTrace,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
