using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Geometria;

namespace BridaRix
{
    /// <summary>
    /// Janela de marcação de piques por número, com esquema, tipo,
    /// tamanho da marca e altura da onda.
    /// Tudo conversa com o CorelDRAW só através das interfaces da
    /// camada de aplicação (IPiquesService, IMarcaPersonalizadaService).
    /// </summary>
    public partial class FrmMarcasNumeracao : Window
    {
        private readonly IPiquesService _piquesService;
        private readonly IMarcaPersonalizadaService _marcaPersonalizadaService;
        private readonly INomeacaoService _nomeacaoService;
        private readonly IConfiguracoesDeNomeacaoService _configuracoes;
        private readonly IAplicacaoAutomaticaDeMarcasService _aplicacaoAutomaticaDeMarcasService;

        private bool _carregandoEsquemas;
        private string _ultimoDiagnostico;

        /// <summary>Nome do esquema de piques sempre disponível.</summary>
        private const string EsquemaPadraoNome = "Padrão";

        /// <summary>Altura padrão da onda, em mm.</summary>
        private const double AlturaOndaPadraoMm = 2.3745;

        /// <summary>Passo dos botões + / -, em mm.</summary>
        private const double PassoAlturaMm = 0.1; // 0,1 mm por clique

        /// <summary>
        /// Altura da onda (amplitude V), em mm. É lida/salva em
        /// ConfiguracoesDeNomeacao.AlturaDaOndaMm (0 = padrão) e usada
        /// em todo desenho de pique (manual e em lote).
        /// </summary>
        private double _alturaOndaMm = AlturaOndaPadraoMm;

        public FrmMarcasNumeracao(
            IPiquesService piquesService,
            IMarcaPersonalizadaService marcaPersonalizadaService,
            INomeacaoService nomeacaoService,
            IConfiguracoesDeNomeacaoService configuracoes,
            IAplicacaoAutomaticaDeMarcasService aplicacaoAutomaticaDeMarcasService = null)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this); // nunca sai da área de trabalho do Corel
            _piquesService = piquesService ?? throw new ArgumentNullException(nameof(piquesService));
            _marcaPersonalizadaService = marcaPersonalizadaService ?? throw new ArgumentNullException(nameof(marcaPersonalizadaService));
            _nomeacaoService = nomeacaoService ?? throw new ArgumentNullException(nameof(nomeacaoService));
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            // This service may be null. btnAplicarAutomatico_Click checks for that and shows a
            // message instead of failing.
            _aplicacaoAutomaticaDeMarcasService = aplicacaoAutomaticaDeMarcasService;
            // These calls must run after InitializeComponent, because they fill controls created
            // by it.
            CarregarEsquemas();
            CarregarTipos();
            MontarBotoesDeMarca();
            CarregarAlturaOnda();
            // The height is confirmed and saved on close, so a value typed or changed with +/-
            // that was never confirmed still persists.
            Closing += (s, e) => ConfirmarAlturaOnda();
            // Activated fires every time the window regains focus. This picks up schemes, types
            // and colors changed in other windows, such as Marcas personalizadas.
            Activated += (s, e) =>
            {
                // Ao reativar a janela, recarrega esquemas, tipos e
                // botões de marca com a configuração atual.
                CarregarEsquemas();
                CarregarTipos();
                MontarBotoesDeMarca();
            };
        }

        /// <summary>
        /// Preenche o seletor de esquema de piques e marca na tela o
        /// esquema que já estava ativo na hora de abrir. "Padrão" fica
        /// sempre disponível, mesmo sem nenhum configurado ainda.
        /// Repovoar a lista dispara SelectionChanged, coberto pelo flag
        /// _carregandoEsquemas para não gravar a configuração nem
        /// remontar os botões durante o preenchimento.
        /// </summary>
        private void CarregarEsquemas()
        {
            // The flag must be set before ItemsSource and SelectedItem are assigned, because both
            // raise SelectionChanged. It is cleared in finally, so an exception from Obter does
            // not leave the handler permanently muted.
            _carregandoEsquemas = true;
            try
            {
                // The current on-screen choice is read before ItemsSource is replaced, because
                // replacing the list clears the selection.
                string selecionadoAntes = cmbEsquemaDePiques.SelectedItem as string;

                ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
                // "Padrão" is always first, even when the configuration has no schemes. Entries
                // that are null or have an empty name are skipped.
                var nomes = new List<string> { EsquemaPadraoNome };
                if (cfg.EsquemasDePiques != null)
                {
                    foreach (EsquemaDePiques e in cfg.EsquemasDePiques)
                    {
                        if (e != null && !string.IsNullOrEmpty(e.Nome))
                        {
                            nomes.Add(e.Nome);
                        }
                    }
                }

                cmbEsquemaDePiques.ItemsSource = nomes;

                // Priority order: keep what the operator had on screen, then use the saved active
                // scheme, then fall back to "Padrão". A name that no longer exists in the
                // configuration drops to the next option.
                string selecionar = selecionadoAntes != null && nomes.Contains(selecionadoAntes)
                    ? selecionadoAntes
                    : (!string.IsNullOrEmpty(cfg.EsquemaDePiquesAtivo) && nomes.Contains(cfg.EsquemaDePiquesAtivo)
                        ? cfg.EsquemaDePiquesAtivo
                        : EsquemaPadraoNome);
                cmbEsquemaDePiques.SelectedItem = selecionar;
            }
            finally
            {
                _carregandoEsquemas = false;
            }
        }

        private void cmbEsquemaDePiques_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_carregandoEsquemas)
            {
                return; // a lista está sendo (re)preenchida por CarregarEsquemas
            }

            try
            {
                string selecionado = cmbEsquemaDePiques.SelectedItem as string
                    ?? EsquemaPadraoNome;

                ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();
                // Nothing is saved and the buttons are not rebuilt when the chosen scheme is
                // already the active one.
                if (cfg.EsquemaDePiquesAtivo == selecionado)
                {
                    return;
                }

                cfg.EsquemaDePiquesAtivo = selecionado;
                _configuracoes.Salvar(cfg);
                // The buttons are rebuilt only after saving, because MontarBotoesDeMarca reads the
                // numbers of the active scheme from the configuration.
                MontarBotoesDeMarca();
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível trocar o esquema de piques.", ex);
            }
        }

        private void MontarBotoesDeMarca()
        {
            painelMarcas.Children.Clear();

            // Números com marca no esquema ativo, agrupados por faixa de
            // progressão ativa. HashSet pra checagem rápida de
            // "este número tem marca definida" em todas as faixas.
            var numerosComMarca = new HashSet<int>(_configuracoes.ObterNumerosDoEsquemaAtivo());
            var faixas = _nomeacaoService.ObterFaixasDeProgressaoAtivas();
            bool algumaFaixaComMarcas = false;
            // A number that falls in two ranges appears under each of them. A number that falls in
            // no active range gets no button.
            foreach (FaixaDeProgressao faixa in faixas)
            {
                List<int> daFaixa = numerosComMarca
                    .Where(n => n >= faixa.NumeroMin && n <= faixa.NumeroMax)
                    .OrderBy(n => n)
                    .ToList();

                if (daFaixa.Count == 0)
                {
                    continue; // faixa sem marca definida
                }

                // A separator is added only between groups that are actually shown, never before
                // the first group.
                if (algumaFaixaComMarcas)
                {
                    painelMarcas.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
                }
                algumaFaixaComMarcas = true;

                painelMarcas.Children.Add(new TextBlock
                {
                    Text = faixa.Nome,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                var linha = new WrapPanel();
                foreach (int numero in daFaixa)
                {
                    string codigoVisual = _piquesService.ObterCodigoVisual(numero);
                    string corCmyk = _nomeacaoService.ObterCorCmyk(numero);

                    // Número e código visual centrados no botão.
                    var conteudo = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    conteudo.Children.Add(new TextBlock
                    {
                        Text = numero.ToString(),
                        FontWeight = FontWeights.Bold,
                        FontSize = 13,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                    conteudo.Children.Add(new TextBlock
                    {
                        Text = codigoVisual,
                        FontSize = 8,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });

                    var botao = new Button
                    {
                        Width = 46,
                        Height = 42,
                        Margin = new Thickness(0, 0, 6, 6),
                        Tag = numero,
                        Content = conteudo,
                        Background = new SolidColorBrush(_nomeacaoService.ObterCorPreview(numero)), // só a imagem do botão, não altera o CorelDRAW
                        ToolTip = $"Marca {numero}\nCódigo: {codigoVisual}\nCor (CMYK): {corCmyk}"
                    };
                    botao.Click += Marca_Click;
                    linha.Children.Add(botao);
                }
                painelMarcas.Children.Add(linha);
            }

            // Shown when no active range has any marked number, including when there are no active
            // ranges at all.
            if (!algumaFaixaComMarcas)
            {
                painelMarcas.Children.Add(new TextBlock
                {
                    Text = "Nenhuma faixa de progressão ativa tem marca definida ainda.\n" +
                           "Configure as faixas em Configurações de Nomeação.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }
        }

        private void CarregarTipos()
        {
            // The selection is remembered by name, because the items are recreated and the old
            // item objects will not match the new ones.
            string selecionadoAntes = null;
            if (cmbTipoDeMarca.SelectedItem is ComboBoxItem itemSelecionado
                && itemSelecionado.Tag is MarcaPersonalizadaPredefinida preDefinidaAntes)
            {
                selecionadoAntes = preDefinidaAntes.Nome;
            }

            cmbTipoDeMarca.Items.Clear();

            cmbTipoDeMarca.Items.Add(new ComboBoxItem { Content = "Onda (padrão)", Tag = null });

            var predefinidas = _marcaPersonalizadaService.Listar();
            foreach (MarcaPersonalizadaPredefinida preDefinida in predefinidas)
            {
                cmbTipoDeMarca.Items.Add(new ComboBoxItem { Content = preDefinida.Nome, Tag = preDefinida });
            }

            // Index 0 is "Onda (padrão)". It is chosen when nothing was selected before or the
            // previous custom mark no longer exists.
            int indiceParaSelecionar = 0;
            if (selecionadoAntes != null)
            {
                for (int i = 0; i < cmbTipoDeMarca.Items.Count; i++)
                {
                    var item = (ComboBoxItem)cmbTipoDeMarca.Items[i];
                    if (item.Tag is MarcaPersonalizadaPredefinida preDefinida && preDefinida.Nome == selecionadoAntes)
                    {
                        indiceParaSelecionar = i;
                        break;
                    }
                }
            }
            cmbTipoDeMarca.SelectedIndex = indiceParaSelecionar;
        }

        private void Marca_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int numero = Convert.ToInt32(((Button)sender).Tag);
                bool platoComoCorcova = chkPlatoComoCorcova.IsChecked == true;
                // Confirma o texto da caixa (caso esteja em foco sem
                // ter sido confirmado por LostFocus/Enter) antes de
                // usar o valor em qualquer desenho desta chamada.
                double alturaOndaMm = ConfirmarAlturaOnda();

                var tamanhoSelecionado = ObterTamanhoSelecionado();

                // No item, or an item whose Tag is not a custom mark (the "Onda" entry has a null
                // Tag), draws the standard wave.
                if (!(cmbTipoDeMarca.SelectedItem is ComboBoxItem itemSelecionado)
                    || !(itemSelecionado.Tag is MarcaPersonalizadaPredefinida preDefinida))
                {
                    _piquesService.DesenharPique(numero, platoComoCorcova, alturaOndaMm, tamanhoSelecionado);
                    _ultimoDiagnostico = _piquesService.UltimoDiagnosticoManual;
                    return;
                }

                // The UV points are copied into {U, V} arrays in their original order, as the
                // service overload expects.
                var pontos = new List<double[]>(preDefinida.Pontos.Count);
                foreach (PontoUV p in preDefinida.Pontos)
                {
                    pontos.Add(new[] { p.U, p.V });
                }
                _piquesService.DesenharPique(numero, pontos, platoComoCorcova, alturaOndaMm, tamanhoSelecionado);
                _ultimoDiagnostico = _piquesService.UltimoDiagnosticoManual;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(null, "Não foi possível desenhar a marcação.", ex);
            }
        }

        private void btnMarcasPersonalizadas_Click(object sender, RoutedEventArgs e)
        {
            var fr = new FrmMarcasPersonalizadas(_piquesService, _marcaPersonalizadaService);
            NavegadorDeJanelas.Abrir(fr, this);
        }

        /// <summary>
        /// Aplica as marcas em lote na seleção (ou no documento inteiro,
        /// se nada estiver selecionado) e mostra um relatório com as
        /// marcas aplicadas, as peças já marcadas e as com problema.
        /// </summary>
        private void btnAplicarAutomatico_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_aplicacaoAutomaticaDeMarcasService == null)
                {
                    Mensagem.Show(this, "Serviço não disponível.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int selecionados = _aplicacaoAutomaticaDeMarcasService.ContarSelecionados();
                // With nothing selected the batch runs over the whole document, so the operator
                // must confirm first.
                if (selecionados == 0)
                {
                    MessageBoxResult confirmar = Mensagem.Show(
                        this,
                        "Nada selecionado - isso vai varrer o DOCUMENTO INTEIRO em busca de peças (Contorno com numeração) pra marcar. Continuar?",
                        "BridaRix",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (confirmar != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                bool escolherLocalManualmente = chkEscolherLocalManualmente.IsChecked == true;
                double alturaOndaMm = ConfirmarAlturaOnda();
                ResultadoAplicacaoAutomatica resultado = _aplicacaoAutomaticaDeMarcasService.AplicarEmLote(
                    chkPlatoComoCorcova.IsChecked == true,
                    escolherLocalManualmente,
                    alturaOndaMm,
                    // tamanho da marca, aplicado no lote inteiro.
                    ObterTamanhoSelecionado());

                // A non-null Mensagem replaces the report, but the diagnostic is still stored so
                // it can be viewed.
                if (resultado.Mensagem != null)
                {
                    Mensagem.Show(this, resultado.Mensagem, "Aplicação Automática de Marcas", MessageBoxButton.OK, MessageBoxImage.Information);
                    ArmazenarDiagnostico(resultado);
                    return;
                }

                var relatorio = new StringBuilder();
                relatorio.AppendLine($"Marcas aplicadas: {resultado.MarcasAplicadas}");

                if (resultado.PecasJaMarcadas.Count > 0)
                {
                    relatorio.AppendLine();
                    relatorio.AppendLine($"Peças já marcadas, ignoradas ({resultado.PecasJaMarcadas.Count}):");
                    // Each list is capped at 15 lines so the message box stays readable. The rest
                    // is summarized as a count, for example 20 items show 15 lines plus "... e
                    // mais 5."
                    int ateJaMarcadas = Math.Min(resultado.PecasJaMarcadas.Count, 15);
                    for (int i = 0; i < ateJaMarcadas; i++)
                    {
                        relatorio.AppendLine("  • " + resultado.PecasJaMarcadas[i]);
                    }
                    if (resultado.PecasJaMarcadas.Count > ateJaMarcadas)
                    {
                        relatorio.AppendLine($"  ... e mais {resultado.PecasJaMarcadas.Count - ateJaMarcadas}.");
                    }
                }

                if (resultado.PecasComProblema.Count > 0)
                {
                    relatorio.AppendLine();
                    relatorio.AppendLine($"Peças com problema ({resultado.PecasComProblema.Count}):");
                    int ateComProblema = Math.Min(resultado.PecasComProblema.Count, 15);
                    for (int i = 0; i < ateComProblema; i++)
                    {
                        relatorio.AppendLine("  • " + resultado.PecasComProblema[i]);
                    }
                    if (resultado.PecasComProblema.Count > ateComProblema)
                    {
                        relatorio.AppendLine($"  ... e mais {resultado.PecasComProblema.Count - ateComProblema}.");
                    }
                }

                Mensagem.Show(this, relatorio.ToString(), "Aplicação Automática de Marcas", MessageBoxButton.OK, MessageBoxImage.Information);
                ArmazenarDiagnostico(resultado);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível aplicar marcas automaticamente.", ex);
            }
        }

        private void ArmazenarDiagnostico(ResultadoAplicacaoAutomatica resultado)
        {
            // An empty or null diagnostic list becomes null, so "Ver diagnóstico" reports that
            // nothing is available.
            _ultimoDiagnostico = resultado.Diagnostico != null && resultado.Diagnostico.Count > 0
                ? string.Join(Environment.NewLine, resultado.Diagnostico)
                : null;
        }

        private void btnVerDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_ultimoDiagnostico))
            {
                Mensagem.Show(this, "Nenhum diagnóstico disponível ainda - desenhe uma marca (manual ou em lote) primeiro.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var janela = new FrmDiagnosticoLote(_ultimoDiagnostico);
            NavegadorDeJanelas.Abrir(janela, this);
        }

        /// <summary>
        /// Lê o item marcado em Tamanho da Marca e converte no enum do
        /// domínio. O Tag do item guarda o nome do valor como string;
        /// sem seleção válida, vale Normal.
        /// </summary>
        private TamanhoDaMarca ObterTamanhoSelecionado()
        {
            // The Tag must match a TamanhoDaMarca name exactly. Anything else, including no
            // selection, falls back to Normal.
            if (cmbTamanhoDaMarca.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && Enum.TryParse(tag, out TamanhoDaMarca tamanho))
            {
                return tamanho;
            }
            return TamanhoDaMarca.Normal;
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Altura da onda (mm)

        /// <summary>
        /// Lê a altura da onda salva na configuração e preenche a tela.
        /// Valor 0 (nunca alterada) vira o padrão. Valor fora do
        /// intervalo seguro (0,5..10) é trazido para dentro dele.
        /// </summary>
        private void CarregarAlturaOnda()
        {
            double salvo = 0;
            try
            {
                salvo = _configuracoes.Obter().AlturaDaOndaMm;
            }
            catch
            {
                // Se a configuração não puder ser lida, segue com o
                // padrão sem travar a janela.
            }

            // A stored 0 (never changed, or the default saved as 0) and a negative value both fall
            // back to the default. Any positive value is forced into 0.5..10.
            _alturaOndaMm = (salvo > 0)
                ? Grampear(salvo)
                : AlturaOndaPadraoMm;

            ExibirAlturaOnda();
        }

        /// <summary>Trava a altura da onda em um intervalo seguro de uso.</summary>
        private static double Grampear(double alturaMm)
        {
            if (alturaMm < 0.5) return 0.5;
            if (alturaMm > 10) return 10;
            return alturaMm;
        }

        /// <summary>Exibe _alturaOndaMm na caixa, sem gravar em nada.</summary>
        private void ExibirAlturaOnda()
        {
            // The current culture is used for display, so a comma culture shows "2,3745".
            // LerNumero accepts that same text back. The format keeps at least one decimal and at
            // most four, so 2 shows as "2.0".
            txtAlturaOnda.Text = _alturaOndaMm.ToString("0.0###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Lê um número digitado aceitando ponto OU vírgula como separador
        /// decimal, em qualquer cultura. Retorna false se não for número
        /// válido (caixa vazia, só vírgula/ponto, letras etc.).
        /// </summary>
        private static bool LerNumero(string txt, out double valor)
        {
            valor = 0;
            if (string.IsNullOrWhiteSpace(txt)) return false;
            // Commas become dots and the text is parsed with the invariant culture, so "2,5" and
            // "2.5" both read as 2.5 under any Windows regional setting. "1,234" therefore reads
            // as 1.234, never as one thousand.
            string norm = txt.Trim().Replace(",", ".");
            return double.TryParse(norm, NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Confirma o texto atual da caixa como altura da onda (entra vigor
        /// na hora e é salva) e devolve o valor aplicado. Usado por
        /// Enter/LostFocus na caixa e antes de cada desenho, pra garantir
        /// que nunca se usa um valor desatualizado.
        /// </summary>
        private double ConfirmarAlturaOnda()
        {
            // Zero or negative input is treated as invalid rather than clamped. Only positive
            // numbers reach DefinirAlturaOnda, which then clamps them to 0.5..10.
            if (LerNumero(txtAlturaOnda.Text, out double v) && v > 0)
            {
                DefinirAlturaOnda(v);
            }
            else
            {
                // Texto inválido - volta a exibir o valor que realmente
                // está valendo, sem entrar em erro.
                ExibirAlturaOnda();
            }

            // The height is saved even when the text was rejected. It only writes when the
            // effective value differs from the stored one, so repeated calls are cheap.
            SalvarAlturaOnda();
            return _alturaOndaMm;
        }

        /// <summary>Aplica a altura (dentro do intervalo seguro) e atualiza a caixa em seguida.</summary>
        private void DefinirAlturaOnda(double alturaMm)
        {
            _alturaOndaMm = Grampear(alturaMm);
            ExibirAlturaOnda();
        }

        private void SalvarAlturaOnda()
        {
            try
            {
                ConfiguracoesDeNomeacaoModel cfg = _configuracoes.Obter();

                // Valor igual ao padrão é salvo como 0 (= usar o padrão).
                double paraSalvar = Math.Abs(_alturaOndaMm - AlturaOndaPadraoMm) < 1e-9
                    ? 0
                    : _alturaOndaMm;

                // This comparison is made against the already normalized value, so a stored 0 and
                // a current default height count as equal and nothing is written.
                if (Math.Abs(cfg.AlturaDaOndaMm - paraSalvar) < 1e-9)
                {
                    return; // sem mudança - evita gravar a cada clique à toa
                }

                cfg.AlturaDaOndaMm = paraSalvar;
                _configuracoes.Salvar(cfg);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar a altura da onda.", ex);
            }
        }

        /// <summary>Botão +: sobe para o próximo múltiplo do passo.</summary>
        private void btnAlturaMais_Click(object sender, RoutedEventArgs e)
        {
            LerTextoSemGravar();
            // Worked example for the step up: 2.3745 / 0.1 = 23.745, the floor is 23, plus 1 gives
            // 24, so the result is 2.4. The 1e-6 is needed because 2.3 / 0.1 evaluates to
            // 22.999999999999996 in binary floating point. Without it the floor would be 22 and
            // the step would land back on 2.3, so the button would appear stuck.
            double prox = (Math.Floor(_alturaOndaMm / PassoAlturaMm + 1e-6) + 1) * PassoAlturaMm;
            // Rounding to 4 places strips floating point noise such as 2.4000000000000004 before
            // the value is shown and saved.
            DefinirAlturaOnda(Math.Round(prox, 4));
        }

        /// <summary>Botão -: desce para o múltiplo anterior do passo.</summary>
        private void btnAlturaMenos_Click(object sender, RoutedEventArgs e)
        {
            LerTextoSemGravar();
            // Step down mirrors the step up. 2.3745 / 0.1 = 23.745, the ceiling is 24, minus 1
            // gives 23, so the result is 2.3. The -1e-6 stops an exact multiple such as 2.4
            // (23.999... or 24.000...1) from producing the same value again. At 0.5 the raw result
            // is 0.4, and Grampear brings it back to 0.5.
            double ant = (Math.Ceiling(_alturaOndaMm / PassoAlturaMm - 1e-6) - 1) * PassoAlturaMm;
            DefinirAlturaOnda(Math.Round(ant, 4));
        }

        /// <summary>Botão Padrão: volta a 2,3745 mm na hora.</summary>
        private void btnAlturaPadrao_Click(object sender, RoutedEventArgs e)
        {
            // The default is applied and saved at once. SalvarAlturaOnda stores it as 0.
            DefinirAlturaOnda(AlturaOndaPadraoMm);
            SalvarAlturaOnda();
        }

        /// <summary>
        /// +/- lê o que estiver digitado na caixa (como ponto ou vírgula)
        /// como base do passo antes de avançar. Reaproveita o valor mais
        /// recente da caixa em vez de ignorá-lo como base do cálculo.
        /// </summary>
        private void LerTextoSemGravar()
        {
            if (LerNumero(txtAlturaOnda.Text, out double v) && v > 0)
            {
                // Only the in-memory value is updated here. Saving is left to ConfirmarAlturaOnda
                // and to the Closing handler.
                _alturaOndaMm = Grampear(v);
            }
            // Não grava nada ainda - a gravação acontece ao confirmar
            // (Enter, saída da caixa, desenho ou fechamento da janela).
        }

        /// <summary>Só deixa passar dígito e vírgula/ponto decimal.</summary>
        private void txtAlturaOnda_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            string txt = e.Text;
            for (int i = 0; i < txt.Length; i++)
            {
                char c = txt[i];
                // Only digits and separators pass, so a minus sign or letters cannot be typed.
                // Pasted text is not filtered by this event, and LerNumero still rejects it.
                if (char.IsDigit(c) || c == ',' || c == '.') continue;
                e.Handled = true;
                return;
            }
        }

        /// <summary>Teclado: Enter confirma, cima/baixo igual aos botões +/-.</summary>
        private void txtAlturaOnda_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter:
                    ConfirmarAlturaOnda();
                    // The text is selected after Enter so the next value can be typed over it.
                    txtAlturaOnda.SelectAll();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Up:
                    // Up and Down reuse the +/- handlers, so keyboard steps follow the same
                    // rounding and clamping.
                    btnAlturaMais_Click(sender, e);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Down:
                    btnAlturaMenos_Click(sender, e);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Sair do campo sem Enter: confirma do mesmo jeito.</summary>
        private void txtAlturaOnda_LostFocus(object sender, RoutedEventArgs e)
        {
            ConfirmarAlturaOnda();
        }

        #endregion
    }
}
