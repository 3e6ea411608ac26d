using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BridaRix.Application;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>
    /// Encaixe do mapa: lê as peças do desenho, calcula o encaixe numa linha contínua por rolo, devolve as coordernadas usadas
    /// e grava o mapa - separado ou unindo os pedidos de vários modelos num único mapa, se forem do mesmo desenho.
    /// </summary>
    public partial class FrmEncaixeDoMapa : Window
    {
        private enum EstadoDoPasso { Pendente, Atual, Feito }

        private async Task CalcularAsync()
        {
            // The same button doubles as Cancel while a run is in progress. A non-null
            // _cancelamento means a run is active. The button stays disabled until the finally
            // block below clears _cancelamento and re-enables it, so a second click cannot start a
            // new run before the first one unwinds.
            if (_cancelamento != null) { _cancelamento.Cancel(); btnCalcular.IsEnabled = false; txtProgresso.Text = "Cancelando..."; return; }
            // os materiais são os ativos nos ajustes. Todos desativados é contradição
            HashSet<string> codigos = new HashSet<string>(((lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>) ?? Enumerable.Empty<OpcaoDeMaterial>())
                .Where(o => o.Marcado).Select(o => o.Codigo), StringComparer.OrdinalIgnoreCase);
            if (codigos.Count == 0)
            {
                // When Lote returns true, the message is recorded for the batch and the dialog is
                // skipped. Only interactive use shows the box.
                if (!Lote("nenhum material para encaixar (facas sem vínculo com o desenho?)"))
                    Mensagem.Show(this, "Marque pelo menos um material.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // os materiais cortados em encaixe agrupado com o modelo-mãe vivem no desenho do mestre: aqui ficariam cortados
            // duas vezes. Desmarcá-los na tela perde o vínculo na hora de gerar: não, ficam só fora deste encaixe
            List<OpcaoDeMaterial> emAgrupado = ((lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>) ?? Enumerable.Empty<OpcaoDeMaterial>())
                .Where(o => o.Marcado && o.EmAgrupado != null).ToList();
            // In batch mode nobody can answer the question, so grouped materials are dropped from
            // codigos and only noted in the batch warnings. Interactively, the user is asked
            // instead (else branch).
            if (emAgrupado.Count > 0 && _lote != null)
            {
                foreach (OpcaoDeMaterial o in emAgrupado) codigos.Remove(o.Codigo);
                _avisosDoLote.Add("fora do lote (cortado em encaixe agrupado): "
                    + string.Join(", ", emAgrupado.Select(o => o.Codigo + " → " + o.EmAgrupado)));
                // Every checked material was grouped, so there is nothing left to nest in this
                // batch item.
                if (codigos.Count == 0) { Lote("todos os materiais são cortados em encaixe agrupado"); return; }
            }
            else if (emAgrupado.Count > 0 && Mensagem.Show(this,
                $"Estes materiais são cortados num encaixe agrupado:\n\n{string.Join("\n", emAgrupado.Select(o => "  " + o.Codigo + " → " + o.EmAgrupado))}" +
                "\n\nEncaixar aqui também? (O material seria cortado duas vezes; para tirar do agrupado, exclua o agrupado na Central.)",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // This runs after the grouped removal, so any code it adds is not filtered by that
            // check.
            IncluirMateriaisComOutraGrade(codigos);
            if (chkPorFaca.IsChecked != true && chkPorMaterial.IsChecked != true)
            { Mensagem.Show(this, "Marque o encaixe por faca e/ou por material.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            int tentativas = TentativasEscolhidas();
            if (tentativas <= 0)
            {
                Mensagem.Show(this, $"Informe o número de tentativas da otimização: um número de 1 a {MaximoDeTentativas}.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                txtTentativas.Focus();
                txtTentativas.SelectAll();
                return;
            }
            // The typed value is persisted only when the custom option is selected. Preset choices
            // leave the saved custom value untouched.
            if (cmbTentativas.SelectedItem == itemTentativasPersonalizadas) PreferenciasDeJanela.Gravar("Encaixe.TentativasPersonalizadas", tentativas.ToString(CultureInfo.InvariantCulture));
            bool buscaDoGravado = chkBuscaOtimizada.IsChecked == true && chkBuscaDoGravado.IsChecked == true;
            // Starting from the saved layout needs a saved result. With none, the search would
            // have no starting point.
            if (buscaDoGravado && _mapa?.Resultado == null)
            {
                Mensagem.Show(this, "Este mapa ainda não tem encaixe gravado. Desmarque \"a partir do encaixe gravado\" para calcular o melhor de N e a busca.",
                    "Encaixe otimizado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (chkBuscaOtimizada.IsChecked == true && MinutosDaBusca() <= 0)
            {
                Mensagem.Show(this, $"Informe o tempo do encaixe otimizado: um número de 1 a {MaximoDeMinutosDaBusca} minutos.", "Encaixe otimizado", MessageBoxButton.OK, MessageBoxImage.Information);
                txtTempoDaBusca.Focus(); txtTempoDaBusca.SelectAll();
                return;
            }
            // o encaixe é a estratégia escolhida na tela: o que o campo Ordem do nest mostra sozinho é o que roda, e o mapa guarda o mesmo
            EstrategiaDeMontagem estrategia = EstrategiaDaTela();
            if (estrategia == null) return;
            // The strategy is written to the map before the PCP, stock and ride-along checks. If
            // one of them cancels, the map still holds the on-screen strategy.
            _mapa.Estrategia = estrategia;

            // Each of these checks may ask the user. A false result aborts the click before
            // anything is read or computed.
            if (!DadosConferemComOPcp(codigos, "calcular o encaixe")) return;
            if (!PerguntarEstoqueDeSobras(codigos)) return;
            if (!PrepararCarona(codigos)) return;

            List<string> avisos = new List<string>();
            List<string> nomesDesenho = new List<string>();
            Dictionary<string, BrineZo.Domain.PecaParaEncaixe> pecas;
            if (_agrupado != null)
            {
                // agrupado: as peças-mãe já são os documentos do mestre, lidos na hora de abrir a grade
                pecas = new Dictionary<string, BrineZo.Domain.PecaParaEncaixe>(_agrupado.Mestres, StringComparer.OrdinalIgnoreCase);
                avisos.AddRange(_agrupado.Avisos);
                Registro.Secao("CALCULAR ENCAIXE (agrupado)");
                Registro.Linha($"{pecas.Count} peça(s)-mestre de {_agrupado.Descricao}");
            }
            else
            {
                // o Corel só fala com o COM na thread em que o aplicativo abriu: os dados das peças são lidos na hora do clique
                try
                {
                    // relógio de areia para a leitura do desenho
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                    txtProgresso.Text = "Lendo as peças do desenho...";
                    // só as peças dos materiais escolhidos vão ao nest (escolha 13/09)
                    nomesDesenho = NomesDasPecasNecessarias(codigos);
                    Registro.Secao("CALCULAR ENCAIXE");
                    Registro.Linha($"lendo {nomesDesenho.Count} peça(s)-mestre do desenho: {string.Join(", ", nomesDesenho)}");
                    // This runs on the UI thread on purpose; see the COM note above. The read
                    // fills avisos, which is later merged into the result warnings.
                    pecas = _corel.ExtrairPecasPorNome(nomesDesenho, 0.5, avisos);
                    Registro.Linha($"lidas {pecas.Count}");
                }
                catch (Exception ex)
                {
                    Registro.Erro("ler as peças do desenho", ex);
                    txtProgresso.Text = "";
                    if (Lote($"não foi possível ler as peças do desenho: {ex.Message}")) return;
                    Mensagem.Erro(this, "Não foi possível ler as peças do desenho aberto.", ex,
                        "Confira se o desenho do modelo está aberto no Corel e tente de novo.");
                    return;
                }
                finally
                {
                    // The wait cursor is reset even when the read throws, so the catch's early
                    // return never leaves the app showing a busy cursor.
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }

            // An empty dictionary is returned rather than thrown. Only the first 40 warnings are
            // shown, to keep the box readable.
            if (pecas.Count == 0)
            {
                txtProgresso.Text = "";
                txtAvisos.Text = string.Join(Environment.NewLine, avisos.Take(40));
                if (Lote("nenhuma peça dos materiais foi encontrada no desenho do modelo")) return;
                Mensagem.Show(this, "Nenhuma peça dos materiais escolhidos foi encontrada no desenho aberto.\n\nConfira se o desenho do modelo está aberto e se as facas estão vinculadas às peças na Conferência.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information); return;
            }

            Dictionary<string, MaterialDeCorte> materiais = new Dictionary<string, MaterialDeCorte>(StringComparer.OrdinalIgnoreCase);
            // só os materiais distintos: a conferência usa a mesma conta
            foreach (ItemDoMapa item in _mapa.ItensDeCorte().Where(i => codigos.Contains(i.Codigo ?? "")))
            {
                // The first cut item per code wins. Later items with the same code (compared
                // case-insensitively) reuse that material, so layers and warnings are reported
                // once per code.
                if (materiais.ContainsKey(item.Codigo ?? "")) continue;
                MaterialDeCorte cadastrado = _materiais.ObterOuPadrao(item.Codigo, item.Material, out bool existe);
                if (!existe) avisos.Add($"Material {item.Codigo} não cadastrado - usados os valores padrão (largura, espaçamento 2 mm, rotações 0°/180°).");
                else if (cadastrado.PendenteDeConfiguracao)
                    avisos.Add($"Material {item.Codigo} importado do PCP e ainda não conferido - usados os valores padrão do cadastro " +
                               $"(largura {cadastrado.LarguraMm:0} mm, espaçamento {cadastrado.EspacamentoMm:0.##} mm). Confira em Mapas de Corte → Materiais.");
                OpcaoDeMaterial marcado = ((lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial>) ?? Enumerable.Empty<OpcaoDeMaterial>())
                    .FirstOrDefault(o => string.Equals(o.Codigo, item.Codigo ?? "", StringComparison.OrdinalIgnoreCase));
                materiais[item.Codigo ?? ""] = new MaterialDeCorte
                {
                    Codigo = cadastrado.Codigo, Descricao = cadastrado.Descricao, LarguraMm = cadastrado.LarguraMm, EspacamentoMm = cadastrado.EspacamentoMm,
                    // as camadas desta entrada valem para o mapa: a otimização usa a mesma leitura que o nest usa no vão do espate
                    Camadas = Math.Max(1, Math.Min(50, marcado?.Camadas ?? cadastrado.Camadas)),
                    RotacoesGraus = cadastrado.RotacoesGraus, Observacao = cadastrado.Observacao,
                    AncoragemMm = cadastrado.AncoragemMm ?? _ancoragemMm, RolosDisponiveis = cadastrado.RolosDisponiveis
                };
            }

            EncaixeDoMapaService.Pedido pedido = new EncaixeDoMapaService.Pedido
            {
                Mapa = _mapa, Modelo = _modelo, Pecas = _agrupado != null ? _agrupado.Pecas : _pecas, Mestres = pecas,
                // agrupado: o motor cobra dente, dano e espaçamento pelo modelo-mãe, e a camada pelo agrupamento
                ModeloDe = _agrupado?.ModeloDe, AgrupamentoDe = _agrupado?.AgrupamentoDe,
                MaterialDe = item => materiais.TryGetValue(item.Codigo ?? "", out MaterialDeCorte m) ? m : new MaterialDeCorte { LarguraMm = PadraoMm },
                Codigos = codigos, TentativaEscolhida = _tentativaForcada,
                PorFaca = chkPorFaca.IsChecked == true, PorMaterial = chkPorMaterial.IsChecked == true,
                QuantidadeExata = rbQuantidadeExata.IsChecked == true,
                ToleranciaPercentual = _toleranciaPercentual, LimiteDePlacaMm = _limiteDePlacaMm, AncoragemMm = _ancoragemMm, Agrupamento = Agrupamento, Registro = Registro,
                // clone: o mapa mantém um retrato do que está na tela, e o nest não mexe no que o corpo do mapa entregou
                Estrategia = estrategia.Clonar(), Tentativas = tentativas,
                PararAcimaDoPcp = chkPararAcimaDoPcp.IsChecked == true,
                BuscaOtimizada = chkBuscaOtimizada.IsChecked == true, TempoDaBuscaOtimizada = TimeSpan.FromMinutes(MinutosDaBusca()),
                BuscaAPartirDoGravado = buscaDoGravado, PartidasGravadas = buscaDoGravado ? PartidasDoEncaixeGravado() : null, // no grupo o gravado é a soma dos membros
                // estoque de sobras: os doadores deste clique, e a pré-visualização dos doadores aplicados em tela
                DoEstoque = _doEstoque,
                // mapa de conferência: o escopo de cada coluna no cálculo automático (parecer único da tela e gravação):
                // false em todo mapa que não é de conferência, então os mapas normais calculam exatamente como sempre
                Conferencia = MapaDeConferencia.Eh(_mapa)
            };
            // as escolhas deste clique, para o JSON do encaixe gravado
            _parametros = new ParametrosDoEncaixe
            {
                Estrategia = estrategia.Clonar(), PorFaca = pedido.PorFaca, PorMaterial = pedido.PorMaterial, QuantidadeExata = pedido.QuantidadeExata,
                Tentativas = pedido.Tentativas, BuscaOtimizadaMinutos = pedido.BuscaOtimizada ? (int)Math.Round(pedido.TempoDaBuscaOtimizada.TotalMinutes) : 0,
                ToleranciaPercentual = _toleranciaPercentual, LimiteDePlacaMm = _limiteDePlacaMm, Agrupamento = Agrupamento.Descrever(), ModeloNoDesenho = _modelo,
                Materiais = materiais.Values.Where(m => m != null).GroupBy(m => m.Codigo ?? "").Select(g => ParametrosDoMaterial.De(g.First())).ToList()
            };

            // Comparison and preview are reset before the engine starts, so nothing from the
            // previous run is shown as progress of this one.
            PrepararComparacao(codigos, pedido);
            previa.Limpar();
            // a pré-visualização do motor: o clique de Parar corta a etapa em andamento
            pedido.Previa = previa.CriarProgresso();
            // o registro técnico da execução: entradas usadas e saídas do cálculo, para conferir o que rodou no computador do cliente
            DiagnosticoDoEncaixe.DescreverPedido(Registro, pedido, nomesDesenho, avisos);
            DiagnosticoDoEncaixe.GravarPedidoJson(Registro, pedido);
            Registro.Memoria("antes do encaixe");
            // The token is taken now. The lambda below captures it, not the field, which finally
            // sets to null.
            _cancelamento = new CancellationTokenSource();
            CancellationToken token = _cancelamento.Token;
            // The old result is cleared and generation is disabled for the whole run, so files
            // cannot be produced from a result the new run replaces.
            _resultado = null; btnGerarDocumento.IsEnabled = false;
            btnCalcular.Content = "Cancelar"; barraProgresso.Visibility = Visibility.Visible; barraProgresso.IsIndeterminate = true;
            MostrarResultadoGravado(); // o encaixe que está gravado continua à vista até o novo chegar
            // Progress<T> captures the UI SynchronizationContext when constructed here, so the
            // engine's reports from the worker thread update the text on the UI thread.
            var progresso = new Progress<string>(t => txtProgresso.Text = t);
            IniciarTempoDecorrido();
            ResultadoDoEncaixeDoMapa r;
            // The engine runs off the UI thread so the Cancel click and progress can still be
            // processed.
            try { r = await Task.Run(() => new EncaixeDoMapaService().Calcular(pedido, progresso, token)); }
            catch (Exception ex)
            {
                Registro.Erro("encaixe", ex);
                txtProgresso.Text = "";
                if (!Lote($"o cálculo do encaixe parou por um erro: {ex.Message}"))
                    Mensagem.Erro(this, "O cálculo do encaixe parou por um erro.", ex);
                // On error, _resultado stays null and nothing is written to the map. The finally
                // block still restores the button and progress bar.
                return;
            }
            finally
            {
                _cancelamento = null; btnCalcular.Content = "Calcular encaixe"; btnCalcular.IsEnabled = true;
                barraProgresso.IsIndeterminate = false; barraProgresso.Visibility = Visibility.Collapsed;
                PararTempoDecorrido();
                // a pré-visualização é provisória: o resultado real e os layouts caem no lugar dela
                previa.Concluir();
            }
            // The reading warnings go first, ahead of the engine's own, in the order they
            // happened.
            r.Avisos.InsertRange(0, avisos); // os avisos de ler as peças também
            // o que o cálculo devolveu, para conferir no computador do cliente
            DiagnosticoDoEncaixe.DescreverResultado(Registro, r);
            _resultado = r; _paginasGeradas = null;
            // A cancelled run yields no layout, which keeps the file-generation button disabled
            // below.
            _layout = r.Cancelado ? null : EncaixeDoMapaService.MontarLayout(r, _mapa, _modelo, DateTime.Now);
            btnGerarArquivos.IsEnabled = SaidasDisponiveis && _layout != null && _layout.Paginas.Count > 0;

            MostrarResultado(r);
            // e tudo mais sai sozinho: SVG/CSV/rolos, as conferências de números e quantidades, a imagem, e no fim este fecha
            bool geraAoTerminar = (chkGerarAoTerminar.IsChecked == true || _lote != null) && !r.Cancelado;
            if (_lote != null && r.Cancelado) Lote("cálculo cancelado - nada gravado");
            // a gravação não corta quem ela deixou de lado: o que reduziu e o que ficou ativo seguem no fim
            _ultimaMescla = null;
            _novoFicouAtivo = false;
            GravarResultadoNoMapa(r, geraAoTerminar);
            ProcurarSugestoesDeEstrategia();
            ProcurarEncaixesProntos();
            // o encaixe que ficou ativo não pode sumir da área dele: abre o que está gravado
            if (_ultimaMescla != null || (!_novoFicouAtivo && _mapa.Resultado != null)) MostrarResultadoGravado();
            // o encaixe reduzido, quando houve, escreve-se no aviso: nada de abrir janela para isso
            if (_ultimaMescla != null) txtRodape.Text = _ultimaMescla + "  " + txtRodape.Text;
            // o cálculo acabou: o comparativo fecha e o "Estou de acordo" entra no lugar
            FecharComparacao(r.Cancelado);
            // Generation starts last, after the map is saved and the screen is settled, so it
            // works from the recorded result.
            if (geraAoTerminar) GerarTudoAoTerminar();
        }
    }
}
