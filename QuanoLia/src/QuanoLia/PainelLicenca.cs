/*
 * Builds, entirely in code, a panel that shows one module's license evaluation and lets the user
 * activate a key, start a trial, renew, transfer or buy. Every redraw goes through Atualizar. It
 * asks GerenciadorDeLicenca to evaluate the module and derives everything from that one result:
 * the header color, the data block, which controls show, and the trial and update notices. Button
 * actions run through ExecutarAsync, which uses the _ocupado flag to allow one server call at a
 * time, then shows the reply and redraws. While loaded, the panel listens to the manager's
 * LicencaMudou event and ties its width to an enclosing container found by walking up the tree. It
 * releases both on Unloaded.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using IS;

namespace QuanoLia
{
    /// <summary>
    /// Painel autocontido (montado em código) que mostra o estado da licença de
    /// um add-in e oferece "ativar", "teste" e aviso de atualização. Cada add-in
    /// encosta <c>new PainelLicenca("SST")</c> no seu painel.
    /// </summary>
    public class PainelLicenca : UserControl
    {
        /// <summary>
        /// Module identifier passed to the evaluation, the display-name lookup and the purchase
        /// address, so the panel only ever reflects this one module.
        /// </summary>
        private readonly string _modulo;
        /// <summary>
        /// True while ExecutarAsync has a server call pending; it refuses a second call and keeps
        /// the buttons disabled across redraws made in the meantime.
        /// </summary>
        private bool _ocupado;

        // Cabeçalho com a situação da licença.
        private readonly Border brdSituacao = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1),
        };
        private readonly TextBlock txtSituacao = Texto(0, true);

        // Dados da licença (titular, tipo, módulos, validade, computador).
        private readonly StackPanel pnlDados = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock txtTitular = Texto(0, true);
        private readonly TextBlock txtTipo = Texto(2);
        private readonly TextBlock txtModulos = Texto(2);
        private readonly TextBlock txtConcessao = Texto(2, pequeno: true);
        private readonly TextBlock txtComputador = Texto(2, pequeno: true);

        // Aviso de versão mais nova. Sempre visível quando há aviso, em qualquer
        // situação da licença (válida, expirada, de teste...).
        private readonly Border brdVersaoNova = new Border
        {
            Background = Cor(231, 241, 251),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed,
        };
        /// <summary>
        /// Text of the update notice, rewritten by Atualizar; the download link follows it inline.
        /// </summary>
        private readonly Run runVersaoNova = new Run();
        private readonly Hyperlink lnkDownload = new Hyperlink(new Run("Baixar"));

        // Ativação / teste.
        private readonly TextBlock lblChave = new TextBlock
        {
            Text = "Chave da licença",
            Margin = new Thickness(0, 4, 0, 2),
        };
        /// <summary>
        /// Upper casing is applied as the user types, so typed keys reach AtivarAsync in upper
        /// case.
        /// </summary>
        private readonly TextBox txtChave = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Padding = new Thickness(2, 3, 2, 3),
            CharacterCasing = CharacterCasing.Upper,
            ToolTip = "Ex.: ISST-7K2M-9QXA-4F8D (a chave está no seu e-mail de compra e no site, em Minha conta → Licenças)",
        };
        private readonly Button btnAtivar = Botao("Ativar neste computador", 4);
        private readonly Button btnTeste = Botao("Começar teste gratuito", 8);
        private readonly Button btnRenovar = Botao("Renovar agora", 8);
        private readonly Button btnTransferir = Botao("Transferir para outro PC", 4);

        // Aviso de teste (quantos dias faltam) e o botão para comprar.
        private readonly TextBlock txtAvisoTeste = Texto(8, semiNegrito: true);
        private readonly Button btnComprar = Botao("Comprar licença", 6);

        /// <summary>
        /// Shown only while the buttons are disabled for a pending call; HabilitarBotoes toggles it
        /// opposite to them.
        /// </summary>
        private readonly TextBlock txtOcupado = new TextBlock
        {
            Text = "Falando com o servidor de licenças…",
            Margin = new Thickness(0, 8, 0, 0),
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        private readonly TextBlock txtResultado = Texto(8);
        private readonly Hyperlink lnkMinhaConta = new Hyperlink(new Run("Minhas licenças no site"));
        private readonly TextBlock txtVersao = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 10,
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap,
        };

        public PainelLicenca(string modulo)
        {
            _modulo = modulo;
            // MinWidth is also the lower bound that AjustarLargura enforces when the container is
            // narrow.
            MinWidth = 200;
            Montar();
            lnkMinhaConta.NavigateUri = new Uri("https://licencas.example/conta/licencas");
            // Footer text combines the module's display name with the shared version number from
            // InfoDaVersao.
            txtVersao.Text = Modulos.NomeDeExibicao(modulo) + " · versão " + InfoDaVersao.Numero;

            // Subscribing on Loaded and removing on Unloaded keeps the static event from holding
            // this panel once it leaves the tree; the container lookup also needs the panel to be
            // in the visual tree, so it waits for Loaded.
            Loaded += (s, e) =>
            {
                GerenciadorDeLicenca.LicencaMudou += AoMudarLicenca;
                PrenderNaLarguraDoDocker();
            };
            Unloaded += (s, e) =>
            {
                GerenciadorDeLicenca.LicencaMudou -= AoMudarLicenca;
                SoltarDaLarguraDoDocker();
            };
            // Draws the current state right away, before the panel is shown; later changes arrive
            // through LicencaMudou.
            Atualizar();
            // Not awaited: the trial button keeps its default caption until, and unless, the
            // server replies with a day count.
            AtualizarRotuloDoTeste();
        }

        // ------------ ocupar a largura do painel que o abriga ------------

        // O painel fica dentro de um elemento do docker que não o estica. Prendemos
        // a largura do painel à do docker (descontando a posição do painel nele),
        // e o texto quebra a linha em vez de empurrar o painel para fora.
        private FrameworkElement _docker;

        private void PrenderNaLarguraDoDocker()
        {
            // Detaching first keeps a repeated Loaded from leaving a handler attached to an
            // earlier container.
            SoltarDaLarguraDoDocker();
            _docker = AcharDocker();
            // With no container found, the panel keeps its own layout width.
            if (_docker == null) return;
            _docker.SizeChanged += Docker_SizeChanged;
            // Sizes once now, since SizeChanged only fires on the container's next resize.
            AjustarLargura();
        }

        private void SoltarDaLarguraDoDocker()
        {
            // After this, container resizes no longer change Width until the next Loaded.
            if (_docker != null) _docker.SizeChanged -= Docker_SizeChanged;
            _docker = null;
        }

        private void Docker_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AjustarLargura();
        }

        // Sobe na árvore (visual, ou lógica quando o elemento não é visual) até o
        // primeiro UserControl; sem ele, fica o último FrameworkElement encontrado.
        private FrameworkElement AcharDocker()
        {
            // Remembers the highest FrameworkElement seen, used when no UserControl lies above.
            FrameworkElement ultimo = null;
            // Starts at the parent, so the panel, itself a UserControl, is never returned; when a
            // node is not a Visual, its logical parent is used to keep climbing.
            for (DependencyObject obj = VisualTreeHelper.GetParent(this); obj != null;
                obj = obj is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(obj) : LogicalTreeHelper.GetParent(obj))
            {
                var uc = obj as UserControl;
                // The nearest enclosing UserControl wins, even if larger elements sit further up.
                if (uc != null) return uc;
                var fe = obj as FrameworkElement;
                if (fe != null) ultimo = fe;
            }
            // Null when no FrameworkElement lies above the panel, which makes
            // PrenderNaLarguraDoDocker give up.
            return ultimo;
        }

        private void AjustarLargura()
        {
            try
            {
                // An unmeasured container reports zero width; sizing to it would just clamp to
                // MinWidth, so the call waits for a real size.
                if (_docker == null || _docker.ActualWidth <= 0) return;
                // Left offset of the panel inside the container, so margins or content to its left
                // are subtracted from the available width.
                var esquerda = TranslatePoint(new Point(0, 0), _docker).X;
                if (esquerda < 0) esquerda = 0;
                // Example: a container 300 wide with the panel at x = 20 gives 300 - 20 - 4 = 276;
                // a 150-wide container with x = 10 gives 136, below MinWidth, so Width becomes
                // 200.
                var meio = _docker.ActualWidth - esquerda - 4;
                Width = Math.Max(MinWidth, meio);
            }
            catch (InvalidOperationException)
            {
                // O painel ainda não entrou na tela.
            }
        }

        // --------- cores (cache de brushes congelados) ---------

        private static readonly Brush FundoOk = Cor(0xE5, 0xF4, 0xE4);
        /// <summary>
        /// Each border brush also colors message text: BordaOk for success, BordaAviso for trial
        /// notices, BordaErro for failures and the ended trial.
        /// </summary>
        private static readonly Brush BordaOk = Cor(0x2E, 0x7D, 0x32);
        private static readonly Brush FundoAviso = Cor(0xF9, 0xEE, 0xDA);
        private static readonly Brush BordaAviso = Cor(0xB2, 0x6A, 0x00);
        private static readonly Brush FundoErro = Cor(0xFB, 0xEB, 0xEB);
        private static readonly Brush BordaErro = Cor(0xB0, 0x00, 0x20);

        // ------------------------------ montagem na mão ------------------------------

        private void Montar()
        {
            // Children appear top to bottom in the order they are added below.
            var painel = new StackPanel { Margin = new Thickness(6, 4, 6, 10) };

            painel.Children.Add(new TextBlock
            {
                Text = "Licença",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // Aviso de atualização (sempre visível quando encontrado).
            var nota = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Run and link share one wrapping TextBlock so "Baixar" follows the version text on
            // the same line.
            nota.Inlines.Add(runVersaoNova);
            nota.Inlines.Add(lnkDownload);
            // Both hyperlinks share Link_RequestNavigate, which opens their address outside the
            // panel.
            lnkDownload.RequestNavigate += Link_RequestNavigate;
            brdVersaoNova.Child = nota;

            // Situação da licença + aviso de teste + dados (comum a qualquer estado).
            brdSituacao.Child = txtSituacao;
            painel.Children.Add(brdSituacao);
            // Hidden until Atualizar finds a trial in progress or an ended trial.
            txtAvisoTeste.Visibility = Visibility.Collapsed;
            painel.Children.Add(txtAvisoTeste);

            // Botão verde para comprar a licença (teste acabando / encerrado).
            btnComprar.Background = Cor(0x2E, 0x7D, 0x32);
            btnComprar.Foreground = Brushes.White;
            btnComprar.FontWeight = FontWeights.SemiBold;
            btnComprar.Visibility = Visibility.Collapsed;
            btnComprar.ToolTip = "Abre a página do add-in no site para comprar a licença";
            btnComprar.Click += btnComprar_Click;
            painel.Children.Add(btnComprar);

            pnlDados.Children.Add(txtTitular);
            pnlDados.Children.Add(txtTipo);
            pnlDados.Children.Add(txtModulos);
            pnlDados.Children.Add(txtConcessao);
            pnlDados.Children.Add(txtComputador);
            painel.Children.Add(pnlDados);
            // The update notice sits below the license data and is independent of the license
            // state.
            painel.Children.Add(brdVersaoNova);

            // Ativação / teste.
            painel.Children.Add(lblChave);
            // Pressing Return in the key box activates, same as the button.
            txtChave.KeyDown += txtChave_KeyDown;
            painel.Children.Add(txtChave);

            btnAtivar.Click += btnAtivar_Click;
            painel.Children.Add(btnAtivar);

            btnTeste.Click += btnTeste_Click;
            painel.Children.Add(btnTeste);

            btnRenovar.ToolTip = "Confirma a licença com o servidor (o add-in também faz isso sozinho, a cada poucos dias)";
            btnRenovar.Click += btnRenovar_Click;
            painel.Children.Add(btnRenovar);

            btnTransferir.ToolTip = "Libera a licença deste computador para você ativar em outro";
            btnTransferir.Click += btnTransferir_Click;
            painel.Children.Add(btnTransferir);

            // Busy note and result text come after the buttons so feedback appears beneath them.
            painel.Children.Add(txtOcupado);
            painel.Children.Add(txtResultado);

            // Rodapé.
            var rodape = new TextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
            };
            lnkMinhaConta.RequestNavigate += Link_RequestNavigate;
            rodape.Inlines.Add(lnkMinhaConta);
            painel.Children.Add(rodape);
            painel.Children.Add(txtVersao);

            Content = painel;
        }

        // ------------------------------ estado ------------------------------

        private void AoMudarLicenca(object sender, EventArgs e)
        {
            // Pode vir de outra thread (a renovação roda em background).
            try { Dispatcher.BeginInvoke(new Action(Atualizar)); } catch (Exception) { }
        }

        /// <summary>
        /// Called at construction, after each button action and on each LicencaMudou; every pass
        /// sets all visibilities afresh from the new evaluation, so nothing depends on the previous
        /// pass.
        /// </summary>
        private void Atualizar()
        {
            try
            {
                AvaliacaoDeLicenca aval = GerenciadorDeLicenca.Avaliar(_modulo);
                ConteudoLicenca c = aval.Conteudo;

                txtSituacao.Text = aval.Mensagem;
                // Header color: green for a paid license in force, amber for a trial in force or
                // no license yet, red for every other situation.
                if (aval.Liberada)
                {
                    bool emTeste = c != null && c.EhTeste;
                    Pintar(emTeste ? FundoAviso : FundoOk, emTeste ? BordaAviso : BordaOk);
                }
                else
                {
                    // Sem licença é aviso; o resto é problema a resolver.
                    if (aval.Situacao == SituacaoLicenca.SemLicenca)
                    {
                        Pintar(FundoAviso, BordaAviso);
                    }
                    else
                    {
                        Pintar(FundoErro, BordaErro);
                    }
                }

                // Content read for OutroComputador belongs to another machine, so its holder,
                // dates and buttons tied to it stay hidden.
                bool temConteudo = c != null && aval.Situacao != SituacaoLicenca.OutroComputador;
                pnlDados.Visibility = temConteudo ? Visibility.Visible : Visibility.Collapsed;
                if (temConteudo && c != null)
                {
                    txtTitular.Text = c.Titular;
                    txtTipo.Text = DescreverTipo(c);
                    txtModulos.Text = "Inclui: " + (c.Modulos.Count == 0 ? "—" : string.Join(", ", ListaDeNomes(c)));
                    // The grant end is converted to local time before formatting; PrecisaRenovar
                    // only changes the trailing sentence.
                    txtConcessao.Text = "Confirmada pela internet até " + c.ConcessaoAte.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                        + (aval.PrecisaRenovar ? " — renovando assim que houver conexão." : ".");
                    txtComputador.Text = "Computador: " + (ImpressaoDigitalDoPc.NomeDoPc ?? "—");
                }

                // Transfer is offered only when shown content carries a non-empty key.
                bool jaTemChave = temConteudo && !string.IsNullOrEmpty(c.Chave);
                // The key box appears whenever the module is not released, and also during a trial
                // so a key can be entered while it runs.
                bool pedeChave = !aval.Liberada || (c != null && c.EhTeste);
                lblChave.Visibility = pedeChave ? Visibility.Visible : Visibility.Collapsed;
                txtChave.Visibility = pedeChave ? Visibility.Visible : Visibility.Collapsed;
                btnAtivar.Visibility = pedeChave ? Visibility.Visible : Visibility.Collapsed;
                // The trial button appears only with no license at all, so an ended trial offers
                // buying rather than a new trial.
                btnTeste.Visibility = aval.Situacao == SituacaoLicenca.SemLicenca
                    ? Visibility.Visible : Visibility.Collapsed;
                btnRenovar.Visibility = temConteudo ? Visibility.Visible : Visibility.Collapsed;
                btnTransferir.Visibility = jaTemChave ? Visibility.Visible : Visibility.Collapsed;

                // Teste gratuito próximo do fim / encerrado — com botão para comprar.
                bool teste = c != null && c.EhTeste;
                bool testeEncerrado = aval.Situacao == SituacaoLicenca.TesteEncerrado;
                // Example: DiasDeConcessao 3 gives "falta(m) 3 dia(s)"; 0 or a negative count
                // gives the "termina hoje" text.
                if (teste && aval.Liberada)
                {
                    int dias = aval.DiasDeConcessao;
                    txtAvisoTeste.Text = dias <= 0
                        ? "Seu teste gratuito termina hoje. Garanta sua licença para não perder o acesso."
                        : "Teste gratuito: falta(m) " + dias + " dia(s). Garanta sua licença para não perder o acesso.";
                    txtAvisoTeste.Foreground = BordaAviso;
                    txtAvisoTeste.Visibility = Visibility.Visible;
                }
                else if (testeEncerrado)
                {
                    txtAvisoTeste.Text = "Seu teste gratuito terminou. Compre uma licença para voltar a usar.";
                    txtAvisoTeste.Foreground = BordaErro;
                    txtAvisoTeste.Visibility = Visibility.Visible;
                }
                else
                {
                    txtAvisoTeste.Visibility = Visibility.Collapsed;
                }
                // Depends only on the content being a trial or the situation being TesteEncerrado,
                // so it also shows for a trial blocked for another reason.
                btnComprar.Visibility = (teste || testeEncerrado) ? Visibility.Visible : Visibility.Collapsed;

                if (!string.IsNullOrEmpty(aval.VersaoMaisNova))
                {
                    runVersaoNova.Text = "Versão " + aval.VersaoMaisNova + " disponível. ";
                    string url = GerenciadorDeLicenca.UrlDownload;
                    // A blank download address from the manager falls back to the account page.
                    lnkDownload.NavigateUri = new Uri(string.IsNullOrWhiteSpace(url) ? "https://licencas.example/conta/licencas" : url);
                    brdVersaoNova.Visibility = Visibility.Visible;
                }
                else
                {
                    brdVersaoNova.Visibility = Visibility.Collapsed;
                }

                // Keeps the buttons disabled when a LicencaMudou redraw lands during a pending
                // call.
                HabilitarBotoes(!_ocupado);
            }
            catch (Exception ex)
            {
                // Any failure while evaluating or drawing ends up in the header in red; other
                // controls keep what the last good pass set.
                txtSituacao.Text = "Não foi possível mostrar a licença: " + ex.Message;
                Pintar(FundoErro, BordaErro);
            }
        }

        private static string[] ListaDeNomes(ConteudoLicenca c)
        {
            // Maps each module id to its display name, in the order the license lists them.
            var lista = new string[c.Modulos.Count];
            for (int i = 0; i < lista.Length; i++) lista[i] = Modulos.NomeDeExibicao(c.Modulos[i]);
            return lista;
        }

        private static string DescreverTipo(ConteudoLicenca c)
        {
            // Trial is checked before subscription, so content flagged as both reads as a trial.
            if (c.EhTeste)
            {
                return "Teste gratuito até " + c.ConcessaoAte.ToLocalTime().ToString("dd/MM/yyyy");
            }
            if (c.EhAssinatura)
            {
                // A subscription without ValidaAte is described with no date.
                return c.ValidaAte.HasValue
                    ? "Assinatura válida até " + c.ValidaAte.Value.ToString("dd/MM/yyyy")
                    : "Assinatura";
            }
            // Past both checks the license is perpetual; the update end date is added when
            // present.
            if (c.AtualizacoesAte.HasValue)
            {
                return "Licença perpétua · atualizações até " + c.AtualizacoesAte.Value.ToString("dd/MM/yyyy");
            }
            return "Licença perpétua";
        }

        private void Pintar(Brush fundo, Brush borda)
        {
            brdSituacao.Background = fundo;
            brdSituacao.BorderBrush = borda;
        }

        private void HabilitarBotoes(bool habilitar)
        {
            // btnComprar and the links are not touched, so buying and opening pages still work
            // during a pending call.
            btnAtivar.IsEnabled = habilitar;
            btnTeste.IsEnabled = habilitar;
            btnRenovar.IsEnabled = habilitar;
            btnTransferir.IsEnabled = habilitar;
            txtChave.IsEnabled = habilitar;
            txtOcupado.Visibility = habilitar ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------ ações dos botões ------------------------------

        private async void btnAtivar_Click(object sender, RoutedEventArgs e)
        {
            // Null text counts as empty and surrounding spaces are trimmed before the check.
            string chave = (txtChave.Text ?? string.Empty).Trim();
            if (chave.Length == 0)
            {
                Mostrar("Digite ou cole a chave da licença.", erro: true);
                return;
            }
            // r is null when a call was already pending or the call threw; the key stays in the
            // box then and on a failed reply, so the user can correct it.
            RespostaDoServidor r = await ExecutarAsync(() => GerenciadorDeLicenca.AtivarAsync(chave));
            if (r != null && r.Sucesso) txtChave.Clear();
        }

        private void txtChave_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return triggers activation; other keys reach the TextBox as usual.
            if (e.Key == System.Windows.Input.Key.Return) btnAtivar_Click(sender, e);
        }

        private async void btnTeste_Click(object sender, RoutedEventArgs e)
        {
            await ExecutarAsync(() => GerenciadorDeLicenca.IniciarTesteAsync());
        }

        private async void btnRenovar_Click(object sender, RoutedEventArgs e)
        {
            await ExecutarAsync(() => GerenciadorDeLicenca.RenovarAsync());
        }

        private async void btnTransferir_Click(object sender, RoutedEventArgs e)
        {
            // No is the default button, so pressing Enter on the dialog cancels the transfer.
            MessageBoxResult confirma = MessageBox.Show(
                "Liberar a licença deste computador?\n\nOs add-ins Orbe param de funcionar aqui e você poderá ativar a mesma chave em outro PC.",
                "Transferir licença",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirma == MessageBoxResult.Yes)
            {
                await ExecutarAsync(() => GerenciadorDeLicenca.TransferirAsync());
            }
        }

        private void btnComprar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the purchase address to the system's default handler;
                // launch errors are swallowed so a click never throws into the UI.
                Process.Start(new ProcessStartInfo(ConfiguracaoLicenciamento.UrlComprar(_modulo)) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        // Mostra os dias do teste que o SERVIDOR libera (fica o rótulo padrão
        // se não houver resposta).
        private async void AtualizarRotuloDoTeste()
        {
            try
            {
                // A failed or unanswered request, including any exception, leaves the default
                // caption.
                int? dias = await GerenciadorDeLicenca.ObterDiasTesteDoServidorAsync();
                if (dias.HasValue)
                {
                    btnTeste.Content = "Começar teste gratuito (" + dias.Value + " dias)";
                }
            }
            catch (Exception) { }
        }

        // Aguarda a ação, trava os botões enquanto isso e mostra o resultado.
        private async Task<RespostaDoServidor> ExecutarAsync(Func<Task<RespostaDoServidor>> acao)
        {
            // A second action while one is pending returns null at once without touching the UI.
            if (_ocupado) return null;
            _ocupado = true;
            HabilitarBotoes(false);
            // Clears the previous result so an old message is not read as the answer to this call.
            txtResultado.Text = string.Empty;
            try
            {
                // Awaiting on the UI thread resumes there, so Mostrar and Atualizar can touch
                // controls afterwards.
                RespostaDoServidor r = await acao();
                // Server text wins; without it, a generic success or failure message is chosen
                // from Sucesso.
                Mostrar(r.Mensagem ?? (r.Sucesso ? "Pronto." : "Não deu certo."), erro: !r.Sucesso);
                return r;
            }
            catch (Exception ex)
            {
                Mostrar("Erro: " + ex.Message, erro: true);
                return null;
            }
            finally
            {
                // The flag must drop before Atualizar, which enables buttons only when _ocupado is
                // false; swapping these lines would leave them disabled.
                _ocupado = false;
                Atualizar();
            }
        }

        private void Mostrar(string texto, bool erro)
        {
            txtResultado.Text = texto;
            // Result color reuses the header border brushes: green on success, red on error.
            txtResultado.Foreground = erro ? BordaErro : BordaOk;
        }

        // ------------------------------ utilidades ------------------------------

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link's absolute address with the system's default handler.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception) { }
            // Marked handled even when the launch fails, so the event stops here and goes no
            // further up the tree.
            e.Handled = true;
        }

        private static Brush Cor(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only, so the static instances can be shared by every
            // panel and used from any thread.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Wrapping TextBlock with a top margin; pequeno makes it smaller and faded for secondary
        /// lines.
        /// </summary>
        private static TextBlock Texto(double margemTopo = 0, bool semiNegrito = false, bool pequeno = false)
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, margemTopo, 0, 0),
            };
            if (semiNegrito) tb.FontWeight = FontWeights.SemiBold;
            if (pequeno)
            {
                tb.FontSize = 11;
                tb.Opacity = 0.75;
            }
            return tb;
        }

        /// <summary>
        /// Buttons differ only by caption and top spacing; handlers and colors are set in Montar.
        /// </summary>
        private static Button Botao(string texto, double margemTopo)
        {
            return new Button
            {
                Content = texto,
                Margin = new Thickness(0, margemTopo, 0, 0),
                Padding = new Thickness(6, 3, 6, 3),
            };
        }
    }
}
