/*
 * Fills this window's material list and assembly-strategy panel from the current map, reads the
 * chosen strategy back from the controls, and drives the unattended batch run. PreencherMateriais
 * and PreencherEstrategia fill the controls. AtualizarPainelDeEstrategia keeps the strategy panel
 * consistent with the chosen mode and is muted by _preenchendoEstrategia while the combos are set
 * in code. IniciarEmLote defers the batch work to the Loaded event, and Lote records problems into
 * the shared fields _falhouNoLote and _avisosDoLote. ConcluidoNoLote, AvisosDoLote and
 * ResumoDoLote then report that state to the caller after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    public partial class FrmEncaixeDoMapa : Window
    {
        /// <summary>
        /// Builds one checkable option per material code from the cutting items whose normalized
        /// unit is a cutting unit. Codes are grouped case-insensitively, and a null code joins the
        /// "" group.
        /// </summary>
        private void PreencherMateriais()
        {
            int pares = _mapa.TotalDePares();
            bool ehConferencia = MapaDeConferencia.Eh(_mapa);
            bool ehReposicao = MapaDeReposicao.Eh(_mapa);
            List<OpcaoDeMaterial> opcoes = _mapa.ItensDeCorte()
                .Where(i => UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(i.Unidade)))
                .GroupBy(i => i.Codigo ?? "", StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Counts knives without a linked piece type; the option starts unchecked when
                    // every knife in the group lacks one, e.g. semPeca 3 of 3.
                    int semPeca = g.Count(i => string.IsNullOrWhiteSpace(i.TipoDePeca));
                    // Without Reposicao an item contributes pairs × pieces per pair, with null
                    // counting as 0 (12 pairs × 2 = 24). With Reposicao only the requested right
                    // and left pieces count, negatives clamped to 0: entries (3,-1) and (2,2) give
                    // 3 + 0 + 4 = 7.
                    int pecas = g.Sum(i => i.Reposicao == null
                        ? pares * i.PecasPorPar.GetValueOrDefault()
                        : i.Reposicao.Sum(r => Math.Max(0, r.Direito) + Math.Max(0, r.Esquerdo)));
                    int camadas = 1;
                    bool aConfigurar = false, naoCadastrado = false;
                    // Any exception from the material lookup is swallowed, leaving 1 layer and
                    // neither warning flag set.
                    try
                    {
                        bool cadastrado;
                        MaterialDeCorte material = _materiais.ObterOuPadrao(g.Key, g.First().Material, out cadastrado);
                        // Clamps the registered layer count so that 0 or a negative value becomes
                        // 1.
                        camadas = Math.Max(1, material.Camadas);
                        if (ehConferencia || ehReposicao) camadas = 1;   // conferência e reposição: sempre 1 camada
                        // The two warnings are exclusive: "to configure" needs a registered
                        // material that is pending, and "not registered" needs cadastrado false.
                        aConfigurar = cadastrado && material.PendenteDeConfiguracao;
                        naoCadastrado = !cadastrado;
                    }
                    catch { }
                    // A non-null result means the material belongs to a grouped nesting; such
                    // options start unchecked and the text names that grouped map.
                    MaterialEmAgrupado emAgrupado = MapaAgrupado.EmAgrupado(_mapa, g.Key);
                    return new OpcaoDeMaterial
                    {
                        Codigo = g.Key,
                        Camadas = camadas,
                        Marcado = semPeca < g.Count() && emAgrupado == null,
                        EmAgrupado = emAgrupado?.MapaAgrupado,
                        Texto = string.Format("{0}  {1}  ·  {2} faca(s)  ·  {3} peças", g.Key, g.First().Material, g.Count(), pecas.ToString("N0", PtBr))
                            + (emAgrupado != null ? "  ·  ⧉ no encaixe agrupado " + emAgrupado.MapaAgrupado : "")
                            + (semPeca > 0 ? string.Format("  ·  ⚠ {0} sem peça vinculada", semPeca) : "")
                            + (aConfigurar ? "  ·  ⚠ material a configurar (valores padrão)" : naoCadastrado ? "  ·  ⚠ material não cadastrado" : "")
                    };
                }).ToList();
            lstMateriais.ItemsSource = opcoes;
            // Counts M2 knives from the raw unit over all cutting items, without the normalization
            // and cutting-unit filter used for the options.
            int emM2 = _mapa.ItensDeCorte().Count(i => UnidadesDeConsumo.EhMetroQuadrado(i.Unidade));
            txtRodape.Text = opcoes.Count == 0
                ? "O mapa não tem facas em ML ou M2 para encaixar."
                : "Escolha os materiais e clique em \"Calcular encaixe\"."
                    + (emM2 > 0 ? string.Format(" ({0} faca(s) em M2: o consumo é o comprimento da faixa × a largura do material.)", emM2) : "")
                    + (ehReposicao ? " Mapa de reposição: 1 camada, só as peças pedidas (número e lado de cada uma)." : "")
                    + (_agrupado != null ? " Encaixe agrupado: as peças de todos os mapas num encaixe só; o nome de cada faca traz o mapa de origem." : "")
                    + (ehConferencia ? " Mapa de conferência: material único (CONF), 1 camada - o modelo inteiro num encaixe, com a contagem das peças por faca." : "");
        }

        /// <summary>
        /// Lists the piece groups in the saved strategy's order, or in the default order when the
        /// map has none, and sets the mode, in-group order and block gap controls.
        /// </summary>
        private void PreencherEstrategia()
        {
            // Setting the combos below raises SelectionChanged; the flag keeps
            // AtualizarPainelDeEstrategia from running on half-filled controls, and finally clears
            // it even on failure.
            _preenchendoEstrategia = true;
            try
            {
                EstrategiaDeMontagem estrategia = _mapa.Estrategia ?? EstrategiaDeMontagem.Padrao();
                List<ItemDoMapa> itens = _mapa.ItensDeCorte()
                    .Where(i => UnidadesDeConsumo.EhDeCorte(UnidadesDeConsumo.Normalizar(i.Unidade))).ToList();
                _grupos.Clear();
                // Ordenar receives one group name per item, blanks excluded; each name it returns
                // becomes one entry in _grupos.
                foreach (string nome in estrategia.Ordenar(itens.Select(i => EstrategiaDeMontagem.GrupoDe(i)).Where(g => g.Length > 0)))
                {
                    List<ItemDoMapa> doGrupo = itens.Where(i => string.Equals(EstrategiaDeMontagem.GrupoDe(i), nome, StringComparison.OrdinalIgnoreCase)).ToList();
                    // The "in N materials" suffix appears only when the group spans more than one
                    // distinct code, compared case-insensitively.
                    int qtdMateriais = doGrupo.Select(i => i.Codigo ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    _grupos.Add(new OpcaoDeGrupo
                    {
                        Nome = nome,
                        Texto = string.Format("{0}  ·  {1} faca(s)", nome, doGrupo.Count) + (qtdMateriais > 1 ? string.Format(" em {0} materiais", qtdMateriais) : "")
                    });
                }
                lstGrupos.ItemsSource = _grupos;
                SelecionarPorTag(cmbModoDeMontagem, estrategia.Modo.ToString());
                SelecionarPorTag(cmbOrdemDentroDoGrupo, estrategia.OrdemDentroDoGrupo.ToString());
                txtFolgaEntreBlocos.Text = estrategia.FolgaEntreBlocosMm.ToString("0.#", PtBr);
            }
            finally
            {
                _preenchendoEstrategia = false;
            }
            // One refresh after the flag is cleared brings the panel in line with the values just
            // loaded.
            AtualizarPainelDeEstrategia();
        }

        /// <summary>
        /// Selects the ComboBoxItem whose string Tag matches exactly (case-sensitive); otherwise it
        /// falls back to the first item, or to null when the combo has none.
        /// </summary>
        private static void SelecionarPorTag(ComboBox combo, string tag)
        {
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.Ordinal))
                ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        /// <summary>
        /// Reads the selected item's Tag as an enum name; no selection, a non-string tag or an
        /// unparseable one yields padrao.
        /// </summary>
        private static T Escolhido<T>(ComboBox combo, T padrao) where T : struct
        {
            T valor;
            string tag = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (tag == null || !Enum.TryParse(tag, out valor)) return padrao;
            return valor;
        }

        private void cmbModoDeMontagem_SelectionChanged(object sender, SelectionChangedEventArgs e) { AtualizarPainelDeEstrategia(); }

        private void cmbOrdemDentroDoGrupo_SelectionChanged(object sender, SelectionChangedEventArgs e) { AtualizarPainelDeEstrategia(); }

        private void AtualizarPainelDeEstrategia()
        {
            // Skips work while PreencherEstrategia is loading values, and also when any of the
            // named panels is still null.
            if (_preenchendoEstrategia || pnlFolga == null || pnlOpcoesDeGrupo == null || pnlOrdemDosGrupos == null || txtExplicacaoDoModo == null) return;
            ModoDeMontagem modo = Escolhido(cmbModoDeMontagem, ModoDeMontagem.MelhorAproveitamento);
            // Any mode other than best use is treated as by-group and enables the group options;
            // the gap field is shown only for blocks mode.
            bool porGrupo = modo != ModoDeMontagem.MelhorAproveitamento;
            pnlOpcoesDeGrupo.IsEnabled = porGrupo;
            pnlOrdemDosGrupos.IsEnabled = porGrupo;
            pnlFolga.Visibility = modo == ModoDeMontagem.GruposEmBlocos ? Visibility.Visible : Visibility.Collapsed;
            switch (modo)
            {
                case ModoDeMontagem.GruposEmSequencia:
                    txtExplicacaoDoModo.Text = "Os grupos entram na ordem da lista, um depois do outro; perto da divisa, peças de um grupo podem ocupar vãos do anterior. Consumo quase igual ao melhor aproveitamento.";
                    break;
                case ModoDeMontagem.GruposEmBlocos:
                    txtExplicacaoDoModo.Text = "Cada grupo num bloco próprio ao longo do comprimento, sem misturar com os outros - o recolhimento mais fácil. Consome um pouco mais (compare o ML na tabela).";
                    break;
                default:
                    txtExplicacaoDoModo.Text = "Todas as peças do material juntas, as maiores primeiro - o menor consumo, com os grupos misturados.";
                    break;
            }
            // In a by-group mode with no groups, the explanation gains a note that there is
            // nothing to order.
            if (porGrupo && _grupos.Count == 0)
                txtExplicacaoDoModo.Text += " (Nenhuma faca em ML com peça definida neste mapa.)";
        }

        private void btnSubirGrupo_Click(object sender, RoutedEventArgs e) { MoverGrupo(-1); }

        private void btnDescerGrupo_Click(object sender, RoutedEventArgs e) { MoverGrupo(1); }

        /// <summary>
        /// passo -1 moves the selected group up and +1 moves it down. With no selection or a target
        /// outside the list, nothing happens; the moved group stays selected so repeated clicks
        /// keep moving it.
        /// </summary>
        private void MoverGrupo(int passo)
        {
            int atual = lstGrupos.SelectedIndex;
            int destino = atual + passo;
            if (atual < 0 || destino < 0 || destino >= _grupos.Count) return;
            _grupos.Move(atual, destino);
            lstGrupos.SelectedIndex = destino;
            lstGrupos.ScrollIntoView(lstGrupos.SelectedItem);
        }

        /// <summary>Monta a estratégia escolhida na tela; null se a folga entre blocos for inválida.</summary>
        private EstrategiaDeMontagem EstrategiaDaTela()
        {
            // The gap starts from the map's saved strategy, or 10 mm, and is replaced by the text
            // box only in blocks mode; in other modes the typed value is ignored.
            EstrategiaDeMontagem estrategia = new EstrategiaDeMontagem
            {
                Modo = Escolhido(cmbModoDeMontagem, ModoDeMontagem.MelhorAproveitamento),
                OrdemDentroDoGrupo = Escolhido(cmbOrdemDentroDoGrupo, OrdemDentroDoGrupo.MaioresPrimeiro),
                OrdemDosGrupos = _grupos.Select(g => g.Nome).ToList(),
                FolgaEntreBlocosMm = _mapa.Estrategia?.FolgaEntreBlocosMm ?? 10d
            };
            if (estrategia.Modo == ModoDeMontagem.GruposEmBlocos)
            {
                double folga;
                string texto = (txtFolgaEntreBlocos.Text ?? "").Trim();
                // Tries the PtBr culture first and then the invariant culture. The bounds are
                // inclusive, so 0 and 1000 pass and -1 or 1000.5 are rejected.
                if ((!double.TryParse(texto, NumberStyles.Float, PtBr, out folga) && !double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out folga))
                    || folga < 0 || folga > 1000)
                {
                    Mensagem.Show(this, "Folga entre blocos inválida - use um valor de 0 a 1000 mm (ex.: 10).", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    txtFolgaEntreBlocos.Focus();
                    return null;
                }
                estrategia.FolgaEntreBlocosMm = folga;
            }
            return estrategia;
        }

        /// <summary>
        /// True only after the Loaded handler finished, no problem was recorded through Lote, and
        /// GerarTudoAoTerminar stored at least one generated file.
        /// </summary>
        public bool ConcluidoNoLote { get { return _loteTerminado && !_falhouNoLote && _arquivosDoLote > 0; } }
        public bool PararLote { get; private set; }            // o usuário mandou parar o lote (cancelou o cálculo)
        public IReadOnlyList<string> AvisosDoLote { get { return _avisosDoLote; } }

        public string ResumoDoLote
        {
            get
            {
                // A missing result or material list counts as zero materials.
                List<ResultadoGravadoDoMaterial> m = (_mapa.Resultado != null ? _mapa.Resultado.Materiais : null) ?? new List<ResultadoGravadoDoMaterial>();
                // The calculated total sums only materials that have a value, while the PCP total
                // sums all of them. Values 1.2 and null against PCP 1.5 and 2.0 give 1.200 × PCP
                // 3.500.
                double ml = m.Where(x => x.MlCalculado.HasValue).Sum(x => x.MlCalculado.Value);
                double pcp = m.Sum(x => x.MlPcp);
                // The comparison is shown only when there are materials and the PCP total is
                // positive; otherwise just the count appears.
                string txt = m.Count > 0 && pcp > 0
                    ? string.Format("{0} material(is), {1} × PCP {2}", m.Count, ml.ToString("0.000", PtBr), pcp.ToString("0.000", PtBr))
                    : string.Format("{0} material(is)", m.Count);
                return string.Format("{0} · {1} arquivo(s)", txt, _arquivosDoLote) + (_relatorioDoLote != null ? " · relatório" : "");
            }
        }

        /// <summary>
        /// Prepares the window to run one map of a batch by itself, with null options replaced by
        /// defaults. The work runs once the window has loaded and ends by closing the window.
        /// </summary>
        public void IniciarEmLote(OpcoesDoLote opcoes)
        {
            _lote = opcoes ?? new OpcoesDoLote();
            Title = "Encaixe em lote" + (string.IsNullOrEmpty(_lote.Posicao) ? "" : " (" + _lote.Posicao + ")") + " - mapa " + _mapa.Mapa;
            Loaded += async (s, e) =>
            {
                // Deixa a tela pintar antes do cálculo.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                // Forces per-material nesting; a named filter is matched case-insensitively, and
                // when none matches the combo keeps its current selection.
                chkPorMaterial.IsChecked = true;
                if (!string.IsNullOrWhiteSpace(_lote.Filtro) && cmbFiltroDeCorte.ItemsSource is IEnumerable<OpcaoDeFiltro> filtros)
                {
                    OpcaoDeFiltro escolhido = filtros.FirstOrDefault(o => string.Equals(o.Filtro != null ? o.Filtro.Nome : null, _lote.Filtro, StringComparison.OrdinalIgnoreCase));
                    if (escolhido != null) cmbFiltroDeCorte.SelectedItem = escolhido;
                }
                try
                {
                    // Calculates when some checked material outside a grouped nesting is left, or
                    // when nothing was reused; only when everything came from ready nestings are
                    // files generated directly.
                    int aproveitados = await AproveitarProntosNoLote();
                    bool restaCalcular = ((lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>) ?? Enumerable.Empty<OpcaoDeMaterial>())
                        .Any(o => o.Marcado && o.EmAgrupado == null);
                    if (restaCalcular || aproveitados == 0) await CalcularAsync();
                    else
                    {
                        // Todos os materiais vieram dos encaixes prontos: não há cálculo - gera os arquivos.
                        txtRodape.Text = "Todos os materiais vieram de encaixes prontos - sem calcular. " + txtRodape.Text;
                        GerarTudoAoTerminar();
                    }
                }
                catch (Exception ex) { Registro.Erro("encaixe em lote", ex); Lote("erro: " + ex.Message); }
                // After a cancelled calculation the user chooses whether the whole batch stops;
                // the question is skipped once PararLote is already true.
                bool cancelado = _resultado != null && _resultado.Cancelado;
                if (cancelado && !PararLote)
                {
                    MessageBoxResult o = Mensagem.Show(this, "O cálculo deste mapa foi cancelado.\n\nParar o encaixe em lote? (Não = seguir para o próximo mapa)",
                        "Encaixe em lote", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    PararLote = o == MessageBoxResult.Yes;
                }
                // Must be set before Close so the caller reading ConcluidoNoLote sees the run as
                // finished.
                _loteTerminado = true;
                Close();
            };
        }

        /// <summary>Anota um problema do lote e marca a falha. Retorna true se está em lote (pra quem chama pular o modal).</summary>
        private bool Lote(string problema)
        {
            // Outside a batch nothing is recorded and false tells the caller to show its own
            // message.
            if (_lote == null) return false;
            _falhouNoLote = true;
            _avisosDoLote.Add(problema);
            Registro.Linha("LOTE: " + problema);
            return true;
        }

        /// <summary>
        /// Materiais que o encaixe gravado calculou com outra grade: entram na seleção, marcados, e os
        /// códigos vão para o conjunto recebido. Em lote o aviso vai para os avisos do lote; fora dele,
        /// é mostrado ao usuário.
        /// </summary>
        private void IncluirMateriaisComOutraGrade(HashSet<string> codigos)
        {
            // Does nothing for grouped nestings or when the map has no saved result.
            if (_agrupado != null || _mapa == null || _mapa.Resultado == null) return;
            var materiais = _mapa.Resultado.MateriaisComOutraGrade(_mapa);
            HashSet<string> outraGrade = new HashSet<string>(materiais, StringComparer.OrdinalIgnoreCase);
            // Takes only unchecked options outside grouped nestings whose trimmed code is in the
            // stale-grid set; their Codigo values are added to the caller's set as they stand.
            List<OpcaoDeMaterial> reforco = ((lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>) ?? Enumerable.Empty<OpcaoDeMaterial>())
                .Where(o => o.EmAgrupado == null && !o.Marcado && outraGrade.Contains((o.Codigo ?? "").Trim())).ToList();
            if (reforco.Count == 0) return;
            foreach (OpcaoDeMaterial o in reforco) { o.Marcado = true; codigos.Add(o.Codigo); }
            // Refresca a lista para mostrar os materiais recém-marcados.
            lstMateriais.Items.Refresh();
            string aviso = "A grade do mapa mudou depois do encaixe gravado. Estes materiais foram calculados com a grade antiga e entram no cálculo também: "
                + string.Join(", ", reforco.Select(o => o.Codigo)) + ".";
            Registro.Linha(aviso);
            if (_lote != null) _avisosDoLote.Add(aviso);    // em lote vai para os avisos do lote
            else Mensagem.Show(this, aviso, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private async void btnCalcular_Click(object sender, RoutedEventArgs e) { await CalcularAsync(); }

        /// <summary>Com a pasta disponível, gera os arquivos de corte ao terminar o encaixe - no mesmo
        /// filtro de exportação escolhido na tela. Sem pasta ou sem filtro: avisa e segue sem gerar.</summary>
        private void GerarTudoAoTerminar()
        {
            // Without an output folder or per-material layout, the problem is only noted in the
            // footer and batch warnings, with no dialog in either mode.
            if (!SaidasDisponiveis || !LayoutDisponivel)
            {
                txtRodape.Text = "Gravação automática: sem pasta de cortes ou sem encaixe por material - gere os arquivos pelo passo 3.";
                Lote("encaixe gravado, mas sem pasta de cortes ou sem encaixe por material - arquivos não gerados"); return;
            }
            OpcaoDeFiltro f = cmbFiltroDeCorte.SelectedItem as OpcaoDeFiltro;
            if (f == null)
            {
                txtRodape.Text = "Gravação automática: escolha a máquina (filtro de exportação) no passo 3 - os arquivos não foram gerados.";
                // In a batch the problem is recorded and the dialog below is skipped.
                if (Lote("encaixe gravado, mas sem máquina (filtro de exportação) - arquivos não gerados")) return;
                Mensagem.Show(this, "O encaixe foi gravado, mas os arquivos de corte não foram gerados: escolha a máquina (filtro de exportação) no passo 3.",
                    "Gravação automática", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            int gerados = GerarArquivosDeCorte(true, null);
            // Zero or fewer files counts as a batch failure, and _arquivosDoLote stays unset, so
            // ConcluidoNoLote remains false.
            if (gerados <= 0) { Lote("nenhum arquivo de corte foi gerado"); return; }
            // A null report path leaves the footer and the batch summary without a report mention.
            string relatorio = GerarRelatorio(true);
            _arquivosDoLote = gerados;
            _relatorioDoLote = relatorio;
            txtRodape.Text = string.Format("Gravação automática: {0} arquivo(s) de corte", gerados) + (relatorio != null ? " e o relatório (" + Path.GetFileName(relatorio) + ")" : "") + " gravados.";
        }

        /// <summary>Registra a economia de chapa dos materiais do mapa (os que estão num encaixe agrupado ficam de fora).</summary>
        private void RegistrarEconomiaDeChapa(string formato)
        {
            try
            {
                // Returns without recording when there is no system folder or no saved result.
                if (_saidas == null || string.IsNullOrEmpty(_saidas.PastaDoSistema) || _mapa.Resultado == null) return;
                // Leaves out materials that belong to a grouped nesting.
                List<MaterialEconomizado> economizados = (_mapa.Resultado.Materiais ?? new List<ResultadoGravadoDoMaterial>())
                    .Where(m => MapaAgrupado.EmAgrupado(_mapa, m.Codigo) == null)
                    .Select(m => new MaterialEconomizado { Material = m.Material, LarguraMm = m.LarguraMm, MlPcp = m.MlPcp, MlCalculado = m.MlCalculado })
                    .ToList();
                // "PLT", compared case-insensitively, maps to "mesa"; any other format, including
                // null, maps to "laser".
                string maquina = string.Equals(formato, "PLT", StringComparison.OrdinalIgnoreCase) ? "mesa" : "laser";
                // The model name comes from the project, otherwise from the grouped nesting, and
                // may be null when neither exists.
                new EconomiaDeChapaService().Registrar(_saidas.PastaDoSistema, _mapa.Guid, _mapa.Mapa,
                    _projeto != null ? _projeto.Modelo : _agrupado?.Nome, maquina, DateTime.Now, economizados);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure to record savings never
                // interrupts the caller.
                Registro.Erro("registrar a economia de chapa", ex);
            }
        }
    }
}
