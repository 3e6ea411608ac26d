/*
 * Runs a search window for drawing elements and acts on what it finds. The constructor fills the
 * filter, shortcut and action combos from the naming service and from a measurement catalog read
 * from saved settings. btnRastrear_Click turns the fields into a search criterion through
 * MontarCriterio, runs the search, keeps the sorted result in _achados and writes a summary.
 * btnAplicar_Click validates the chosen batch action, asks for confirmation, applies it to the
 * marked rows (or to all results) and then reruns the search. The select buttons and the double
 * click pass rows back to the service to select them in the drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Elementos;

namespace BridaRix
{
    /// <summary>
    /// Localiza elementos do desenho, cada qual na sua peça ou soltos.
    /// Critério livre (diâmetro/largura/comprimento/elemento/classe/tipo de peça/numeração/situação e
    /// escopo), atalhos com os dispositivos já conhecidos e ações em lote nos achados.
    /// </summary>
    public partial class FrmRastreador : Window
    {
        /// <summary>
        /// Fixed pt-BR culture, so numbers are shown and read with a comma as the decimal separator
        /// whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        private readonly INomeacaoService _nomeacao;
        /// <summary>
        /// Built once in the constructor and never replaced. Each criterion from MontarCriterio and
        /// each shortcut list uses this same instance.
        /// </summary>
        private readonly CatalogoDeMedidas _catalogo;
        /// <summary>
        /// Results of the last search, already sorted. It is replaced on every search and is what
        /// "apply" falls back to when no row is marked, and what "select all" sends.
        /// </summary>
        private List<ElementoRastreado> _achados = new List<ElementoRastreado>();

        public FrmRastreador(INomeacaoService nomeacao, IConfiguracoesDeElementosService configuracoesDeElementos)
        {
            InitializeComponent();
            _nomeacao = nomeacao ?? throw new ArgumentNullException(nameof(nomeacao));

            // as medidas de furos e pinos vêm das configurações salvas;
            // sem elas, vazadores e pinos só são achados pelo nome (e o resumo avisa)
            try
            {
                // Any exception here leaves an empty catalog instead of failing the window. The
                // shortcuts below are then built from that empty catalog.
                _catalogo = CatalogoDeMedidas.De(configuracoesDeElementos?.Obter());
            }
            catch (Exception ex)
            {
                _catalogo = new CatalogoDeMedidas();
                // Written before any search, so the warning stays visible until the first search
                // overwrites the summary text.
                txtResumo.Text = "Configurações de furos e pinos não lidas (" + ex.Message
                               + ") - vazadores e pinos só pelo nome.";
            }

            cmbTipo.ItemsSource = Enum.GetValues(typeof(TipoDeElementoRastreado)).Cast<TipoDeElementoRastreado>()
                .Select(t => new Opcao<TipoDeElementoRastreado>
                {
                    Texto = ElementoRastreado.NomeDoTipo(t), Valor = t,
                })
                .ToList();
            // Index 0 is the first enum value, so a new window starts on the enum's first type.
            cmbTipo.SelectedIndex = 0;

            // The null/false/true values are copied straight into CriterioDeRastreio.Soltos: null
            // means no filter, true means only elements outside pieces.
            cmbSituacao.ItemsSource = new List<Opcao<bool?>>
            {
                new Opcao<bool?> { Texto = "Todos", Valor = null },
                new Opcao<bool?> { Texto = "Só dentro de peças", Valor = false },
                new Opcao<bool?> { Texto = "Só soltos (fora de peça)", Valor = true },
            };
            cmbSituacao.SelectedIndex = 0;

            cmbEscopo.ItemsSource = new List<Opcao<EscopoDoRastreio>>
            {
                new Opcao<EscopoDoRastreio> { Texto = "Página ativa", Valor = EscopoDoRastreio.PaginaAtiva },
                new Opcao<EscopoDoRastreio> { Texto = "Seleção", Valor = EscopoDoRastreio.Selecao },
                new Opcao<EscopoDoRastreio> { Texto = "Documento inteiro", Valor = EscopoDoRastreio.Documento },
            };
            cmbEscopo.SelectedIndex = 0;

            // campos opcionais: a primeira linha vazia significa "qualquer um" (nada escolhido)
            var vazio = new List<string> { "" };
            cmbElemento.ItemsSource = vazio.Concat(OrdenadosSemVazios(_nomeacao.ObterElementos())).ToList();
            // "(sem classe)" sits right after the blank entry. It is a literal choice that lets
            // the search ask for elements with no class.
            cmbClasse.ItemsSource = vazio.Concat(new[] { "(sem classe)" }).Concat(OrdenadosSemVazios(_nomeacao.ObterClasses())).ToList();
            cmbTipoPeca.ItemsSource = vazio.Concat(OrdenadosSemVazios(_nomeacao.ObterTiposPeca())).ToList();

            // The first entry has a null criterion. cmbAtalho_SelectionChanged ignores it, so
            // choosing it leaves the fields as they are.
            var atalhos = new List<Opcao<CriterioDeRastreio>>
            {
                new Opcao<CriterioDeRastreio> { Texto = "(busca personalizada)", Valor = null },
            };
            atalhos.AddRange(CriterioDeRastreio.Atalhos(_catalogo)
                .Select(a => new Opcao<CriterioDeRastreio> { Texto = a.Key, Valor = a.Value }));
            cmbAtalho.ItemsSource = atalhos;
            cmbAtalho.SelectedIndex = 0;

            // Class list for the "name in piece" action. Unlike the filter list it has no "(sem
            // classe)" entry, so a blank means no class is given.
            cmbClasseNova.ItemsSource = vazio.Concat(OrdenadosSemVazios(_nomeacao.ObterClasses())).ToList();
            cmbAcao.ItemsSource = Enum.GetValues(typeof(TipoDeAcaoNosRastreados)).Cast<TipoDeAcaoNosRastreados>()
                .Select(t => new Opcao<TipoDeAcaoNosRastreados>
                {
                    Texto = AcaoNosRastreados.NomeDaAcao(t), Valor = t,
                })
                .ToList();
            cmbAcao.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to RenomearElemento when nothing is selected, so the handlers below always
        /// get a defined action.
        /// </summary>
        private TipoDeAcaoNosRastreados AcaoEscolhida => (cmbAcao.SelectedItem as Opcao<TipoDeAcaoNosRastreados>)?.Valor
                                                         ?? TipoDeAcaoNosRastreados.RenomearElemento;

        /// <summary>
        /// Shows only the inputs the action uses. SeguirOSentido swaps the value box for the angle
        /// box, GiroLivre needs neither, and NomearNaPeca adds the new-class box and hides "all
        /// numerations". The switch only reloads the value list for actions that need a list. For
        /// the others the hidden combo keeps its old items.
        /// </summary>
        private void cmbAcao_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var acao = AcaoEscolhida;
            pnlValor.Visibility = acao == TipoDeAcaoNosRastreados.SeguirOSentido
                                  || acao == TipoDeAcaoNosRastreados.GiroLivre ? Visibility.Collapsed : Visibility.Visible;
            pnlAngulo.Visibility = acao == TipoDeAcaoNosRastreados.SeguirOSentido ? Visibility.Visible : Visibility.Collapsed;
            pnlClasseNova.Visibility = acao == TipoDeAcaoNosRastreados.NomearNaPeca ? Visibility.Visible : Visibility.Collapsed;
            pnlTodasNumeracoes.Visibility = acao == TipoDeAcaoNosRastreados.NomearNaPeca
                                            ? Visibility.Collapsed : Visibility.Visible;
            switch (acao)
            {
                case TipoDeAcaoNosRastreados.NomearNaPeca:
                    lblValor.Text = "Elemento";
                    // "Contorno" é o traçado da própria peça: fica fora da lista
                    cmbValor.ItemsSource = OrdenadosSemVazios(_nomeacao.ObterElementos())
                        .Where(el => !string.Equals(el, "Contorno", StringComparison.OrdinalIgnoreCase)).ToList();
                    cmbClasseNova.Text = "";
                    break;
                case TipoDeAcaoNosRastreados.RenomearElemento:
                    lblValor.Text = "Elemento novo";
                    cmbValor.ItemsSource = OrdenadosSemVazios(_nomeacao.ObterElementos()).ToList();
                    break;
                case TipoDeAcaoNosRastreados.Reclassificar:
                    lblValor.Text = "Classe nova";
                    cmbValor.ItemsSource = new[] { "(sem classe)" }.Concat(OrdenadosSemVazios(_nomeacao.ObterClasses())).ToList();
                    break;
                case TipoDeAcaoNosRastreados.TrocarModelo:
                    lblValor.Text = "Modelo novo";
                    cmbValor.ItemsSource = OrdenadosSemVazios(_nomeacao.ObterModelos()).ToList();
                    break;
            }
            // Cleared on every change, so a value typed for one action is never carried over to
            // another.
            cmbValor.Text = "";
        }

        /// <summary>
        /// No marked row means every result. semMarcacao remembers this so the confirmation text
        /// can say so.
        /// </summary>
        private void btnAplicar_Click(object sender, RoutedEventArgs e)
        {
            var marcados = dgAchados.SelectedItems.Cast<ElementoRastreado>().ToList();
            bool semMarcacao = marcados.Count == 0;
            if (semMarcacao)
            {
                marcados = _achados.ToList();
            }

            // Empty grid and empty results: there is nothing to do, so return without a message.
            if (marcados.Count == 0)
            {
                return;
            }

            var acao = new AcaoNosRastreados
            {
                Tipo = AcaoEscolhida,
                Valor = (cmbValor.Text ?? "").Trim(),
                Classe = (cmbClasseNova.Text ?? "").Trim(),
                PodeInverter = chkPodeInverter.IsChecked == true,
                TodasAsNumeracoes = chkTodasNumeracoes.IsChecked == true,
            };

            // This branch validates and then always turns off TodasAsNumeracoes, even when the box
            // was checked before the panel was hidden.
            if (acao.Tipo == TipoDeAcaoNosRastreados.NomearNaPeca)
            {
                // a peça vem da posição: a do grupo em que está ou a do contorno que o contém
                if (acao.Valor.Length == 0)
                {
                    Mensagem.Show(this, "Escolha o elemento com que os soltos serão nomeados (Furo, Vazador, Pique...).",
                        "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // nomear na peça não se estende às outras numerações
                acao.TodasAsNumeracoes = false;
            }

            // "(sem classe)" is a non-empty text, so choosing it passes this check and is sent as
            // the new class.
            if (acao.Tipo == TipoDeAcaoNosRastreados.Reclassificar && acao.Valor.Length == 0)
            {
                Mensagem.Show(this, "Escolha a classe nova (\"(sem classe)\" tira a classe).",
                    "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (acao.Tipo == TipoDeAcaoNosRastreados.RenomearElemento || acao.Tipo == TipoDeAcaoNosRastreados.TrocarModelo)
            {
                if (acao.Valor.Length == 0)
                {
                    Mensagem.Show(this, acao.Tipo == TipoDeAcaoNosRastreados.RenomearElemento
                                        ? "Informe o elemento novo." : "Informe o modelo novo.",
                        "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }

            if (acao.Tipo == TipoDeAcaoNosRastreados.SeguirOSentido)
            {
                // LerNumero already rejects negative numbers, and an empty field gives null, which
                // is refused here. The accepted range is 0 up to but not including 360, so 359.5
                // passes and 360 does not.
                if (!LerNumero(txtAngulo.Text, "Ângulo", out var angulo, out var erroAngulo)
                    || angulo == null || angulo.Value >= 360)
                {
                    Mensagem.Show(this, "Ângulo da seta: de 0 a 359 graus.",
                        "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                acao.AnguloGraus = angulo.Value;
            }

            // Counts distinct piece names, ignoring case, among rows inside a piece. Example: rows
            // in "A", "a" and "B" plus two loose rows give pecas = 2 and soltos = 2.
            int pecas = marcados.Where(m => !m.Solto).Select(m => m.NomePeca).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int soltos = marcados.Count(m => m.Solto);

            string pergunta;
            if (acao.Tipo == TipoDeAcaoNosRastreados.NomearNaPeca)
            {
                // Here "loose" means rows with no element name, whether or not they are inside a
                // piece. Only these are counted for the description, and the already named ones
                // are reported as left unchanged.
                int soSoltos = marcados.Count(m => string.IsNullOrEmpty(m.Elemento));
                if (soSoltos == 0)
                {
                    Mensagem.Show(this, "Os elementos marcados já têm nome da convenção - para trocar o nome use \"Renomear elemento\".",
                        "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                pergunta = acao.Descrever(soSoltos, 0)
                           + "?" + (semMarcacao ? "\n\nNenhuma linha marcada: vale para TODOS os soltos e sem nome da lista." : "")
                           + (marcados.Count > soSoltos ? $"\n\n{marcados.Count - soSoltos} já nomeado(s) ficam como estão." : "")
                           + "\n\nCada um vai para a peça do grupo em que já está ou, solto, para a peça cujo contorno o contém"
                           + " (pique na borda: o contorno mais próximo). Os que estiverem fora de qualquer contorno ficam soltos."
                           + "\n\nNo Corel, Ctrl+Z desfaz (uma vez por página).";
            }
            else
            {
                // For the other actions the description counts only the rows inside pieces. The
                // loose ones are reported as left out.
                pergunta = acao.Descrever(marcados.Count - soltos, pecas)
                           + (acao.TodasAsNumeracoes ? ", e o mesmo nas outras numerações" : "")
                           + "?" + (semMarcacao ? "\n\nNenhuma linha marcada: vale para TODOS os achados da lista." : "")
                           + (soltos > 0 ? $"\n\n{soltos} elemento(s) solto(s) fora de peça ficam de fora." : "")
                           + "\n\nNo Corel, Ctrl+Z desfaz.";
            }

            // Any answer but Yes, including closing the dialog, cancels without calling the
            // service.
            if (Mensagem.Show(this, pergunta, "Rastrear elementos", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            ResultadoNomeacao resultado;
            try
            {
                resultado = _nomeacao.AplicarNosRastreados(marcados, acao);
            }
            catch (Exception ex)
            {
                // Reset before the error dialog so it does not show a wait cursor. The finally
                // block resets it again on every path.
                Mouse.OverrideCursor = null;
                Mensagem.Erro(this, "Não foi possível aplicar a ação.", ex, null, "Rastrear elementos");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            Mensagem.Show(this, resultado.Mensagem, "Rastrear elementos",
                MessageBoxButton.OK, resultado.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Reruns the search with whatever the fields hold now. If those fields no longer
            // validate, the user sees the criterion error and the old list stays.
            btnRastrear_Click(this, new RoutedEventArgs());   // recalcula a lista
        }

        /// <summary>
        /// Null input gives an empty sequence. Blank entries are dropped, and duplicates that
        /// differ only in case keep the first one seen. The result is sorted with the current
        /// culture, ignoring case: {"Furo", "furo", " ", "Pique"} gives "Furo", "Pique".
        /// </summary>
        private static IEnumerable<string> OrdenadosSemVazios(IEnumerable<string> itens)
        {
            return (itens ?? Enumerable.Empty<string>())
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(i => i, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Copies the shortcut into the fields. It does not run the search. Piece type, numeration
        /// and scope are not touched.
        /// </summary>
        private void cmbAtalho_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var criterio = (cmbAtalho.SelectedItem as Opcao<CriterioDeRastreio>)?.Valor;
            if (criterio == null)
            {
                return;
            }

            // Picks the option whose value equals the shortcut's type. With no match,
            // FirstOrDefault gives null and clears the selection, which MontarCriterio then reads
            // as Qualquer.
            cmbTipo.SelectedItem = (cmbTipo.ItemsSource as IEnumerable<Opcao<TipoDeElementoRastreado>>)?
                .FirstOrDefault(o => o.Valor == criterio.Tipo);
            txtDiametro.Text = Numero(criterio.DiametroMm);
            txtLargura.Text = Numero(criterio.LarguraMm);
            txtComprimento.Text = Numero(criterio.ComprimentoMm);
            // Always filled, unlike the optional sizes. A tolerance of 0.1 is shown as "0,1".
            txtTolerancia.Text = criterio.ToleranciaMm.ToString("0.0#", PtBr);
            cmbElemento.Text = criterio.Elemento ?? "";
            cmbClasse.Text = criterio.Classe ?? "";
            cmbSituacao.SelectedItem = (cmbSituacao.ItemsSource as IEnumerable<Opcao<bool?>>)?
                .FirstOrDefault(o => o.Valor == criterio.Soltos);
        }

        /// <summary>
        /// Null gives an empty field, meaning no filter on that size. 2 becomes "2,0" and 1.234
        /// becomes "1,23".
        /// </summary>
        private static string Numero(double? v) => v.HasValue ? v.Value.ToString("0.0#", PtBr) : "";

        private void btnRastrear_Click(object sender, RoutedEventArgs e)
        {
            if (!MontarCriterio(out var criterio, out var erro))
            {
                Mensagem.Show(this, erro, "Rastrear elementos", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            List<string> avisos;
            try
            {
                // A null result from the service is treated as no results, so the sorting and
                // counts below never see null.
                _achados = _nomeacao.RastrearElementos(criterio, out avisos) ?? new List<ElementoRastreado>();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Mensagem.Erro(this, "Não foi possível rastrear os elementos.", ex, null, "Rastrear elementos");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Rows inside pieces come first, then loose rows. Within each group the order is piece
            // type, numeration (null counts as 0), element and name, with text compared by culture
            // and ignoring case.
            _achados = _achados
                .OrderBy(a => a.Solto ? 1 : 0)                            // dentro de peça primeiro (depois os soltos)
                .ThenBy(a => a.TipoPeca ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(a => a.Numeracao ?? 0)
                .ThenBy(a => a.Elemento ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(a => a.Nome ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            dgAchados.ItemsSource = _achados;

            // All three action buttons depend only on whether the last search found anything, not
            // on which rows are marked.
            btnSelecionarTodos.IsEnabled = btnSelecionar.IsEnabled = btnAplicar.IsEnabled = _achados.Count > 0;

            int pecas = _achados.Where(a => !a.Solto).Select(a => a.NomePeca).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int soltos = _achados.Count(a => a.Solto);
            string resumo = _achados.Count == 0
                ? "Nenhum elemento encontrado com esses critérios."
                : $"{_achados.Count.ToString("N0", PtBr)} elemento(s) em {pecas} peça(s)"
                  + (soltos > 0 ? $" e {soltos} solto(s) fora de peça" : "") + "."
                  + PorTipo(_achados);
            // The service's warnings are added after the counts on the same summary line, not
            // shown in a dialog.
            if (avisos != null && avisos.Count > 0)
            {
                resumo += "  ⚠ " + string.Join(" ", avisos);
            }
            txtResumo.Text = resumo;
        }

        /// <summary>
        /// Leaves out rows typed Qualquer. Two other types with 3 and 2 hits give "  (name: 3 ·
        /// name: 2)". With no typed rows it returns an empty string.
        /// </summary>
        private static string PorTipo(List<ElementoRastreado> achados)
        {
            var porTipo = achados.Where(a => a.Tipo != TipoDeElementoRastreado.Qualquer).GroupBy(a => a.Tipo)
                .Select(g => $"{ElementoRastreado.NomeDoTipo(g.Key)}: {g.Count()}").ToList();
            return porTipo.Count == 0 ? "" : "  (" + string.Join(" · ", porTipo) + ")";
        }

        /// <summary>
        /// Fields are read in a fixed order: diameter, width, length, tolerance, numeration. The
        /// first invalid one sets erro and stops. Empty text fields stay null or "", which the
        /// search treats as no filter.
        /// </summary>
        private bool MontarCriterio(out CriterioDeRastreio criterio, out string erro)
        {
            criterio = new CriterioDeRastreio { Catalogo = _catalogo };
            erro = null;

            criterio.Tipo = (cmbTipo.SelectedItem as Opcao<TipoDeElementoRastreado>)?.Valor ?? TipoDeElementoRastreado.Qualquer;
            criterio.Escopo = (cmbEscopo.SelectedItem as Opcao<EscopoDoRastreio>)?.Valor ?? EscopoDoRastreio.PaginaAtiva;
            criterio.Soltos = (cmbSituacao.SelectedItem as Opcao<bool?>)?.Valor;

            if (!LerNumero(txtDiametro.Text, "Diâmetro", out var diametro, out erro)) return false;
            if (!LerNumero(txtLargura.Text, "Largura", out var largura, out erro)) return false;
            if (!LerNumero(txtComprimento.Text, "Comprimento", out var comprimento, out erro)) return false;
            if (!LerNumero(txtTolerancia.Text, "Tolerância", out var tolerancia, out erro)) return false;

            criterio.DiametroMm = diametro;
            criterio.LarguraMm = largura;
            criterio.ComprimentoMm = comprimento;
            // An empty tolerance field gets a default tied to the type: 0.2 mm for Rasgo and 0.1
            // mm for every other type.
            criterio.ToleranciaMm = tolerancia ?? (criterio.Tipo == TipoDeElementoRastreado.Rasgo ? 0.2 : 0.1);

            criterio.Elemento = (cmbElemento.Text ?? "").Trim();
            criterio.Classe = (cmbClasse.Text ?? "").Trim();
            criterio.TipoPeca = (cmbTipoPeca.Text ?? "").Trim();

            var txtNum = (txtNumeracao.Text ?? "").Trim();
            if (txtNum.Length > 0)
            {
                // int.TryParse with the current culture. A decimal value or text is refused, and
                // an empty field leaves Numeracao unset.
                if (!int.TryParse(txtNum, out int n))
                {
                    erro = "Numeração: informe um número inteiro (ex.: 38) ou deixe vazio.";
                    return false;
                }
                criterio.Numeracao = n;
            }
            return true;
        }

        /// <summary>
        /// Empty text returns true with a null value, so optional fields pass. Otherwise it parses
        /// a non-negative number.
        /// </summary>
        private static bool LerNumero(string texto, string campo, out double? valor, out string erro)
        {
            valor = null;
            erro = null;
            texto = (texto ?? "").Trim();
            if (texto.Length == 0)
            {
                return true;
            }
            // A dot is turned into a comma before parsing with pt-BR, so "1.5" and "1,5" both give
            // 1.5. Negative values are rejected with the same message as text that is not a
            // number.
            if (!double.TryParse(texto.Replace('.', ','), NumberStyles.Float, PtBr, out double n) || n < 0)
            {
                erro = campo + ": informe um número em mm (ex.: 1,5) ou deixe vazio.";
                return false;
            }
            valor = n;
            return true;
        }

        /// <summary>
        /// A null or empty list returns without calling the service. On success the summary is
        /// replaced by the count of shapes selected and any warning. Errors show a dialog and leave
        /// the summary as it was.
        /// </summary>
        private void Selecionar(IList<ElementoRastreado> itens, bool zoom)
        {
            if (itens == null || itens.Count == 0)
            {
                return;
            }
            try
            {
                var selecionados = _nomeacao.SelecionarElementos(itens, zoom, out var avisos);
                txtResumo.Text = selecionados.ToString("N0", PtBr) + " forma(s) selecionada(s) no Corel."
                                 + (avisos != null ? "  ⚠ " + avisos : "");
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível selecionar no Corel.", ex, null, "Rastrear elementos");
            }
        }

        private void btnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            // With no marked rows this sends an empty list, which Selecionar ignores.
            Selecionar(dgAchados.SelectedItems.Cast<ElementoRastreado>().ToList(), true);
        }

        private void btnSelecionarTodos_Click(object sender, RoutedEventArgs e)
        {
            Selecionar(_achados, true);
        }

        private void dgAchados_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the current item, not the whole multiple selection, so a double click selects
            // and zooms to one element.
            if (dgAchados.SelectedItem is ElementoRastreado a)
            {
                Selecionar(new List<ElementoRastreado> { a }, true);
            }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // opção de combo: Texto é o que aparece, Valor o que conta
        private class Opcao<T>
        {
            public string Texto { get; set; }
            public T Valor { get; set; }
            /// <summary>
            /// Makes the option show its Texto wherever it is turned into a string.
            /// </summary>
            public override string ToString() => Texto;
        }
    }
}
