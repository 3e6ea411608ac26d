/*
 * Turns a computed cutting layout into outputs and keeps the window's steps in sync with it. It
 * builds a check-only cut document from `_resultado` and stores a new layout result on the open
 * map, weighing it against the active one and the history. It also repaints the four step cards,
 * resolves output folders and export filters, and recomputes one material with a chosen earlier
 * attempt. `btnOutraTentativa_Click` fills `_tentativaForcada` and `_tentativasAnteriores` before
 * awaiting `CalcularAsync` and clears them afterwards. While they are set, `GravarResultadoNoMapa`
 * reads them to keep the earlier attempt list and to skip the "which one to keep" comparison.
 */
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// Calcula o consumo de cada material num mapa aberto no Corel, gera o documento de corte
    /// para conferência e os arquivos de corte do encaixe ativo.
    /// </summary>
    public partial class FrmEncaixeDoMapa : Window
    {
        /// <summary>
        /// Builds the pages, asks for confirmation, creates the document and reports the result.
        /// `_paginasGeradas` and the generate-files button change only after creation succeeds.
        /// </summary>
        private void btnGerarDocumento_Click(object sender, RoutedEventArgs e)
        {
            // O documento de corte é só para conferência do encaixe (folhas × peças por
            // tamanho). Os arquivos de corte saem de "Gerar arquivos": basta o encaixe já calculado.
            if (_resultado == null) return;
            // Pages come from the screen's result plus the map name; with no pages there is
            // nothing to create, so the click ends silently.
            var paginas = EncaixeDoMapaService.MontarPaginas(_resultado, _mapa.Mapa);
            if (paginas.Count == 0) return;
            // The total counts copies over all pages, e.g. pages with 40 and 25 copies give 65. It
            // is used both in the confirmation text and as the denominator of "applied of total".
            int total = paginas.Sum(p => p.Copias.Count);

            var conf = new System.Text.StringBuilder();
            conf.AppendLine("Criar um documento NOVO no CorelDRAW com:");
            foreach (var p in paginas) conf.AppendLine(string.Format("  • {0}: {1} peça(s), {2:0} × {3:0} mm", p.Nome, p.Copias.Count, p.LarguraMm, p.ComprimentoMm));
            conf.AppendLine();
            conf.AppendLine("São " + total.ToString("N0", PtBr) + " cópias - pode levar alguns minutos, e o Corel fica ocupado até terminar.");
            conf.AppendLine("\nO documento é só para CONFERIR o encaixe: os arquivos de corte saem de \"Gerar arquivos\" (não precisam dele).");
            conf.Append("O desenho original não é alterado. Continuar?");
            // Only OK proceeds; Cancel or closing the dialog leaves everything untouched.
            if (Mensagem.Show(this, conf.ToString(), "Documento de corte", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            // The stopwatch starts before the page description is logged, so the reported time
            // includes that logging as well as the creation.
            var cronometro = System.Diagnostics.Stopwatch.StartNew();
            DiagnosticoDoEncaixe.DescreverPaginas(Registro, paginas);
            BrineZo.Domain.ResultadoAplicacao resultado;
            try
            {
                // The wait cursor is set inside the try, so the finally restores it whether
                // creation succeeds, fails or throws.
                Mouse.OverrideCursor = Cursors.Wait;
                txtProgresso.Text = "Criando o documento de corte...";
                resultado = _corel.CriarDocumentoDeCorte(paginas, Registro);
                // `Aplicadas` can be lower than `total`; the gap is explained by the individual
                // errors logged on the next line.
                Registro.Linha(string.Format("documento de corte: {0}/{1} cópias aplicadas em {2:0.0}s, {3} erro(s)", resultado.Aplicadas, total, cronometro.Elapsed.TotalSeconds, resultado.Erros.Count));
                foreach (var erro in resultado.Erros) Registro.Linha("    erro: " + erro);
            }
            catch (Exception erro)
            {
                // On any exception the progress text is cleared and the method returns, so
                // `_paginasGeradas` keeps its previous value.
                Registro.Erro("criar o documento de corte", erro);
                txtProgresso.Text = "";
                Mensagem.Erro(this, "Não foi possível criar o documento de corte no Corel.", erro);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            _paginasGeradas = paginas;
            // The button depends on outputs being configured and a layout being available, not on
            // this document existing.
            btnGerarArquivos.IsEnabled = SaidasDisponiveis && LayoutDisponivel;
            txtProgresso.Text = string.Format("Documento de corte criado: {0} peça(s) em {1} página(s), {2}.", resultado.Aplicadas.ToString("N0", PtBr), paginas.Count, Duracao(cronometro.Elapsed.TotalSeconds));
            const string lembrete = "Ele é só para conferência (não é salvo). Os arquivos de corte saem de \"Gerar arquivos\" - agora ou depois, sem precisar deste documento.";
            string final = "Documento de corte criado com " + resultado.Aplicadas.ToString("N0", PtBr) + " de " + total.ToString("N0", PtBr) + " peça(s), " +
                           string.Format("em {0} página(s).\n\n", paginas.Count) + lembrete;
            // At most the first 12 errors go into the dialog; all of them were already written to
            // the log above.
            if (resultado.Erros.Count > 0) final += "\n\nAvisos:\n" + string.Join("\n", resultado.Erros.Take(12));
            Registro.Linha("mostrando a mensagem final ao usuário");
            // The dialog icon is a warning as soon as there is at least one error, even when most
            // copies were applied.
            Mensagem.Show(this, final, "Documento de corte", MessageBoxButton.OK, resultado.Erros.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Registro.Memoria("mensagem final fechada - documento de corte entregue");
        }

        /// <summary>
        /// The step states derive from two flags. "Calculated" is true when the map holds a result
        /// or either output button is enabled; "generated" is true when that result lists at least
        /// one cut file. Steps 1 and 2 always share a state. Calculated without files gives done,
        /// done, current, pending; with files it gives done, done, done, current.
        /// </summary>
        private void AtualizarPassos()
        {
            // Rebate a marcação dos passos: feito (verde com ✓), atual (destaque) ou ainda falta.
            // Blindado: qualquer falha aqui não pode derrubar o resto do trabalho.
            try
            {
                // `cartao1` is null until the window's controls exist, so an early call just
                // returns.
                if (cartao1 == null) return; // janela ainda não montada por completo
                bool calculado = _mapa?.Resultado != null || btnGerarDocumento.IsEnabled || btnGerarArquivos.IsEnabled;
                bool gerado = _mapa?.Resultado?.ArquivosDeCorte != null && _mapa.Resultado.ArquivosDeCorte.Count > 0;
                PintarPasso(cartao1, circ1, num1, tit1, "1", calculado ? EstadoDoPasso.Feito : EstadoDoPasso.Atual);
                PintarPasso(cartao2, circ2, num2, tit2, "2", calculado ? EstadoDoPasso.Feito : EstadoDoPasso.Atual);
                PintarPasso(cartao3, circ3, num3, tit3, "3", gerado ? EstadoDoPasso.Feito : (calculado ? EstadoDoPasso.Atual : EstadoDoPasso.Pendente));
                PintarPasso(cartao4, circ4, num4, tit4, "4", gerado ? EstadoDoPasso.Atual : EstadoDoPasso.Pendente);

                // With no recorded time the label reads just "Calculado"; otherwise " em " and the
                // time are appended.
                string quando = _mapa?.Resultado?.CalculadoEm ?? "";
                lblEstado2.Text = calculado ? ("Calculado" + (string.IsNullOrWhiteSpace(quando) ? "" : " em " + quando)) : "";
                lblEstado2.Visibility = calculado ? Visibility.Visible : Visibility.Collapsed;
                // `gerado` already guarantees `_mapa.Resultado.ArquivosDeCorte` is non-null with
                // entries, so the count read here cannot fail.
                lblEstado3.Text = gerado ? string.Format("{0} arquivo(s) de corte gerado(s)", _mapa.Resultado.ArquivosDeCorte.Count) : "";
                lblEstado3.Visibility = gerado ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { /* apresentação: nunca derruba o restante */ }
        }

        // Pincel congelado de uma cor RGB fixa.
        private static System.Windows.Media.Brush Pincel(byte r, byte g, byte b) { var p = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)); p.Freeze(); return p; }

        // Pincel do tema pela chave; sem o recurso, usa a cor reserva.
        private System.Windows.Media.Brush Cor(string chave, System.Windows.Media.Brush reserva)
        {
            // A missing resource, or one that is not a `Brush`, falls back to `reserva`, so the
            // step colours work even without the theme dictionary.
            return (TryFindResource(chave) as System.Windows.Media.Brush) ?? reserva;
        }

        /// <summary>
        /// Paints one step card in one of three looks, always taking the theme colour first and the
        /// hard-coded colour second. In the done state the number is replaced by a check mark, so
        /// `texto` only shows for the current and pending states.
        /// </summary>
        private void PintarPasso(Border cartao, Border circulo, TextBlock numero, TextBlock titulo, string texto, EstadoDoPasso estado)
        {
            if (estado == EstadoDoPasso.Atual) // atual - destaque do passo em andamento
            {
                circulo.Background = Cor("IsAcento", CorAcento); circulo.BorderBrush = Cor("IsAcento", CorAcento);
                numero.Text = texto; numero.Foreground = System.Windows.Media.Brushes.White;
                cartao.BorderBrush = Cor("IsAcento", CorAcento); cartao.Background = Cor("IsFundoDestaque", CorFundoAtual);
                titulo.Foreground = Cor("IsTexto", System.Windows.Media.Brushes.Black);
            }
            else if (estado == EstadoDoPasso.Feito) // feito - verde com ✓
            {
                circulo.Background = Cor("IsSucesso", CorFeito); circulo.BorderBrush = Cor("IsSucesso", CorFeito);
                numero.Text = "✓"; numero.Foreground = System.Windows.Media.Brushes.White;
                cartao.BorderBrush = Cor("IsDivisoria", CorBordaCartao); cartao.Background = System.Windows.Media.Brushes.White;
                titulo.Foreground = Cor("IsTexto", System.Windows.Media.Brushes.Black);
            }
            else // ainda falta - apagado
            {
                circulo.Background = System.Windows.Media.Brushes.Transparent; circulo.BorderBrush = Cor("IsBordaControle", CorCinza);
                numero.Text = texto; numero.Foreground = Cor("IsTextoApagado", CorTextoApagado);
                cartao.BorderBrush = Cor("IsDivisoria", CorBordaCartao); cartao.Background = System.Windows.Media.Brushes.White;
                titulo.Foreground = Cor("IsTextoApagado", CorTextoApagado);
            }
        }

        /// <summary>
        /// Output is possible only when `_saidas` is complete and there is either a project or a
        /// grouped map with production configured. So whenever this holds and `Producao` is null,
        /// `_projeto` is non-null.
        /// </summary>
        private bool SaidasDisponiveis { get { return _saidas != null && _saidas.Completo && (_projeto != null || (_agrupado != null && _saidas.Producao != null)); } }

        /// <summary>
        /// Relies on `SaidasDisponiveis`: without production it dereferences `_projeto.Pasta`,
        /// which that property guarantees to exist in this case.
        /// </summary>
        private string PastaDeCortesPara(string maquina)
        {
            // Com a produção configurada os arquivos vão para os cortes pendentes da máquina;
            // sem ela, para a pasta de cortes do projeto.
            return _saidas.Producao != null ? _saidas.Producao.CortesPendentesDaMaquina(maquina) : _saidas.Projetos.ObterPastaDeCortes(_projeto.Pasta);
        }
        private string PastaDosCortesPendentes()
        {
            // Same rule as `PastaDeCortesPara`, but returns the general pending-cuts folder
            // instead of one for a given machine.
            return _saidas.Producao != null ? _saidas.Producao.CortesPendentes : _saidas.Projetos.ObterPastaDeCortes(_projeto.Pasta);
        }
        private string PastaDeRelatorios()
        {
            return _saidas.Producao != null ? _saidas.Producao.RelatoriosPdf : _saidas.Projetos.ObterPastaDeRelatorios(_projeto.Pasta);
        }
        private string PastaDosLayouts()
        {
            // Without production, layouts share the project's cuts folder instead of having a
            // folder of their own.
            return _saidas.Producao != null ? _saidas.Producao.DoSistema : _saidas.Projetos.ObterPastaDeCortes(_projeto.Pasta);
        }

        private void PreencherFiltrosDeCorte()
        {
            // Without usable outputs the filter combo is disabled and neither list is filled.
            if (!SaidasDisponiveis) { cmbFiltroDeCorte.IsEnabled = false; return; }
            try
            {
                var config = _saidas.Filtros.Obter();
                // A null filter list becomes an empty one, and a filter without a format is
                // labelled "DXF", e.g. "Laser (DXF)".
                var opcoes = (config.Filtros ?? new List<FiltroDeExportacao>())
                    .Select(f => new OpcaoDeFiltro { Filtro = f, Texto = f.Nome + " (" + (f.Formato ?? "DXF") + ")" }).ToList();
                cmbMaquinaDeCorte.ItemsSource = MaquinasDeCorte.Todas;
                cmbFiltroDeCorte.ItemsSource = opcoes;
                // Selects the active filter by case-insensitive name; failing that, the first
                // option; with no options, the selection is null.
                cmbFiltroDeCorte.SelectedItem = opcoes.FirstOrDefault(o => string.Equals(o.Filtro.Nome, config.FiltroAtivo, StringComparison.OrdinalIgnoreCase)) ?? opcoes.FirstOrDefault();
            }
            catch (Exception erro)
            {
                // A failure reading the filters disables the combo and shows the message in the
                // footer instead of raising an error.
                cmbFiltroDeCorte.IsEnabled = false;
                txtRodape.Text = "Filtros de exportação indisponíveis: " + erro.Message;
            }
        }

        private void cmbFiltroDeCorte_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var filtro = (cmbFiltroDeCorte.SelectedItem as OpcaoDeFiltro)?.Filtro;
            // A máquina de corte acompanha o filtro escolhido
            if (filtro == null || cmbMaquinaDeCorte == null) return;
            // Passes null as the user's choice, so the machine is derived only from the filter's
            // machine and format.
            cmbMaquinaDeCorte.SelectedItem = MaquinasDeCorte.Escolher(null, filtro.Maquina, filtro.Formato);
        }

        private string MaquinaEscolhida(FiltroDeExportacao filtro, string formato)
        {
            // The current machine selection, the filter's machine (null when no filter) and the
            // format are handed together to `Escolher`.
            return MaquinasDeCorte.Escolher(cmbMaquinaDeCorte.SelectedItem as string, filtro?.Maquina, formato);
        }

        // Grava o resultado do encaixe no mapa aberto e no histórico de encaixes.
        private void GravarResultadoNoMapa(ResultadoDoEncaixeDoMapa resultado, bool automatico = false)
        {
            // A result without materials is never stored, so the map and history keep what they
            // had.
            if (resultado.Materiais.Count == 0) return;
            var anterior = _mapa.Resultado;
            // The stored record carries the model, the tolerance, the current user name and the
            // current time alongside the result.
            var novo = ResultadoGravadoDoMapa.De(resultado, _modelo, _toleranciaPercentual, Environment.UserName, DateTime.Now);
            // Only during an "other attempt" recalculation are both dictionaries set.
            if (_tentativasAnteriores != null && _tentativaForcada != null)
            {
                // Em "Usar outra tentativa" o material recalculado conserva a lista de tentativas
                // anterior, com o marcador na tentativa escolhida.
                foreach (var m in novo.Materiais)
                {
                    List<TentativaFeita> anteriores;
                    // Codes are trimmed before lookup, and both dictionaries were built
                    // case-insensitive, so "ab12 " matches "AB12".
                    if (!_tentativasAnteriores.TryGetValue((m.Codigo ?? "").Trim(), out anteriores)) continue;
                    string escolhida;
                    if (!_tentativaForcada.TryGetValue((m.Codigo ?? "").Trim(), out escolhida)) continue;
                    // Exactly the attempts whose name equals the chosen one, by ordinal
                    // comparison, end up marked as used; all others are cleared.
                    foreach (var t in anteriores) t.Usada = string.Equals(t.Nome, escolhida, StringComparison.Ordinal);
                    m.Tentativas = anteriores;
                }
            }
            // guarda o encaixe que SAIU (o anterior) antes de sobrescrever o ativo
            var store = Historico();
            // No mapa agrupado: mostra o intervalo no corte todo
            // e quantas numerações a peça única abrange.
            if (Agrupamento.Agrupado)
            {
                // Only sizes with pairs above zero count, and the range spans their minimum to
                // their maximum. With none, the range is described from nulls.
                var numeracoes = (_mapa.Grade ?? new List<ItemDaGrade>()).Where(g => g.Pares > 0).Select(g => g.Numeracao).ToList();
                novo.NumeracaoAgrupada = string.Format("de {0} em {1} (", Agrupamento.Tamanho, Agrupamento.Tamanho) +
                    (numeracoes.Count > 0 ? Agrupamento.DescreverFaixa(numeracoes.Min(), numeracoes.Max()) : Agrupamento.DescreverFaixa(null, null)) + ")";
            }
            // A previous result not yet in the history (empty id) is saved there first. A failure
            // is only logged, so the new result is still processed.
            if (store != null && anterior != null && string.IsNullOrEmpty(anterior.IdDoHistorico))
            {
                try { store.Gravar(_mapa, anterior, LayoutDoArquivo(anterior.ArquivoDoEncaixe), null, true, "Anterior ao histórico"); }
                catch (Exception erroHistorico) { Registro.Erro("guardar o encaixe anterior no histórico", erroHistorico); }
            }

            // Mescla o que este cálculo produziu com o encaixe anterior do mapa.
            _ultimaMescla = MesclarComOAnterior(anterior, novo);
            // Runs for every new result, before the keep-or-replace decision is made.
            PreservarCompletosComoAlternativa(anterior, novo);

            // Se o novo gasta mais ML do que o ativo (ou foi cancelado), pergunta se troca o ativo
            // ou mantém o anterior (o novo fica no histórico).
            bool novoFicaAtivo = true;
            // The comparison is skipped in forced-attempt mode and when the previous result is
            // missing, cancelled, empty or not comparable; the new result then becomes active
            // directly.
            if (_tentativaForcada == null && anterior != null && !anterior.Cancelado && anterior.Materiais.Count > 0 && RegistroDeEncaixe.Comparaveis(anterior, novo))
            {
                double dePcp = RegistroDeEncaixe.Total(anterior), paraPcp = RegistroDeEncaixe.Total(novo);
                // The 0.00005 margin ignores differences below the 4-decimal display. For example,
                // 12.3456 against 12.34564 is not worse, but against 12.3457 it is.
                bool piorou = paraPcp > dePcp + 0.00005;
                if (piorou || novo.Cancelado)
                {
                    string aviso = novo.Cancelado ? "O novo encaixe foi CANCELADO no meio (resultado parcial: " + paraPcp.ToString("0.0000", PtBr) + " ML)."
                                                  : "O novo encaixe gastou " + paraPcp.ToString("0.0000", PtBr) + " ML - " + (paraPcp - dePcp).ToString("0.0000", PtBr) + " ML (" + ((paraPcp - dePcp) / Math.Max(dePcp, 1e-9)).ToString("0.0%", PtBr) + ") A MAIS que o encaixe ativo.";
                    // In automatic mode there is no question, and the previous result stays active
                    // whenever the new one is worse or cancelled.
                    novoFicaAtivo = !automatico && Mensagem.Show(this,
                        aviso + "\n\nEncaixe ativo: " + dePcp.ToString("0.0000", PtBr) + " ML, calculado em " + anterior.CalculadoEm + " por " + anterior.CalculadoPor +
                        ".\n\nSim - usar o NOVO como ativo (arquivos de corte e relatório passam a usar ele)\nNão - manter o ATIVO anterior (o novo fica guardado no histórico)",
                        "Encaixe - qual manter?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
            }
            // Keeping the previous result stores the new one in history as not active and drops
            // `_layout`, so files cannot be generated from the rejected layout. The map save is
            // attempted with any error swallowed.
            if (!novoFicaAtivo)
            {
                if (store != null) { try { store.Gravar(_mapa, novo, _layout, _parametros, false, "Cálculo"); } catch (Exception erroHistorico) { Registro.Erro("guardar o encaixe no histórico", erroHistorico); } }
                _layout = null;
                btnGerarArquivos.IsEnabled = SaidasDisponiveis && LayoutDisponivel;
                try { var g = _gravarMapa; if (g != null) g(); } catch { }
                RegistrarEvento("EncaixeCalculado", "Mapa " + _mapa.Mapa + " - encaixe calculado e guardado no histórico; mantido o ativo de " + anterior.CalculadoEm);
                txtRodape.Text = "Mantido o encaixe ativo de " + anterior.CalculadoEm + ". O novo ficou guardado no histórico (\"Histórico de encaixes...\").";
                if (_lote != null) _avisosDoLote.Add("mantido o encaixe anterior de " + anterior.CalculadoEm + " (o novo gastou mais; ficou no histórico)");
                return;
            }
            _novoFicouAtivo = true;
            // Leftover reservation and the layout file happen only for a result that becomes
            // active. The file name is set before the history write, so the record includes it.
            ReservarSobras(novo);
            novo.ArquivoDoEncaixe = GravarLayout(_layout);
            if (store != null)
            {
                // After saving as active, `Limpar` receives the new record's `IdDoHistorico`; a
                // failure in either call is only logged.
                try { store.Gravar(_mapa, novo, _layout, _parametros, true, "Cálculo"); store.Limpar(_mapa, novo.IdDoHistorico); }
                catch (Exception erroHistorico) { Registro.Erro("guardar o encaixe no histórico", erroHistorico); }
            }
            // The active result is replaced before the map save, so the save writes the new
            // result.
            _mapa.Resultado = novo;

            var legivel = novo.Materiais.Where(m => m.MlCalculado.HasValue).Select(m => m.Codigo + ": " + m.MlCalculado.Value.ToString("0.0000", PtBr) + " ML (PCP " + m.MlPcp.ToString("0.0000", PtBr) + ")");
            bool gravou = false;
            // The delegate's return value says whether the map was saved; a missing delegate
            // leaves `gravou` false.
            try { var g = _gravarMapa; gravou = g != null && g(); }
            catch (Exception erro) { txtRodape.Text = "Resultado não gravado no mapa: " + erro.Message; }
            if (!gravou && _gravarMapa != null) txtRodape.Text = "⚠ O resultado NÃO foi gravado no mapa (conflito ou erro ao salvar) - o relatório usa o resultado desta tela.";
            else if (gravou) txtRodape.Text = "Resultado gravado no mapa. " + txtRodape.Text;

            // The event lists each material with a computed ML, e.g. "AB12: 3,2500 ML (PCP
            // 3,4000)", in pt-BR number format.
            RegistrarEvento("EncaixeCalculado", "Mapa " + _mapa.Mapa + (resultado.Cancelado ? " (cancelado, parcial)" : "") + " - " + string.Join("; ", legivel));
            btnRelatorio.IsEnabled = SaidasDisponiveis;
            // Cut files from the replaced result stay on disk, so the footer warns that they
            // belong to the old layout.
            if (anterior != null && anterior.ArquivosDeCorte != null && anterior.ArquivosDeCorte.Count > 0)
                txtRodape.Text += " Os arquivos de corte anteriores continuam na pasta, mas são do encaixe antigo - gere de novo.";
        }

        private void btnGerarArquivos_Click(object sender, RoutedEventArgs e)
        {
            GerarArquivosDeCorte(false, null);
        }

        /// <summary>
        /// Attempts from this screen's result win only when there is more than one. Otherwise the
        /// map's stored list is returned, which may be null. Codes are compared trimmed and
        /// case-insensitive.
        /// </summary>
        private List<TentativaFeita> TentativasDo(string codigo)
        {
            Func<string, bool> doMaterial = c => string.Equals((c ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase);
            // Primeiro as tentativas do resultado desta tela (se houver mais de uma);
            // senão, as do resultado gravado no mapa.
            var ematerial = _resultado?.Materiais?.FirstOrDefault(m => doMaterial(m.Codigo))?.Tentativas;
            if (ematerial != null && ematerial.Count > 1) return ematerial;
            return _mapa?.Resultado?.Materiais?.FirstOrDefault(m => doMaterial(m.Codigo))?.Tentativas;
        }

        private async void btnOutraTentativa_Click(object sender, RoutedEventArgs e)
        {
            var linha = dgResultado.SelectedItem as LinhaDoResultado;
            string codigo = (linha?.Codigo ?? "").Trim();
            if (codigo.Length == 0)
            {
                Mensagem.Show(this, "Selecione na tabela a linha do material.", "Usar outra tentativa", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Nothing happens while `_cancelamento` is set.
            if (_cancelamento != null) return;
            var tentativas = TentativasDo(codigo);
            // Choosing needs at least two attempts, whether the list came from this screen or from
            // the map.
            if (tentativas == null || tentativas.Count < 2)
            {
                Mensagem.Show(this, "O material " + codigo + " foi encaixado com uma tentativa só (ou com estratégia por grupo de peças, ou antes de 18/11). Calcule com mais tentativas para poder escolher uma.", "Usar outra tentativa", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var escolhida = EscolherTentativa(codigo, tentativas);
            if (escolhida == null) return;
            if (escolhida.Usada)
            {
                Mensagem.Show(this, "\"" + escolhida.Nome + "\" já é a tentativa do encaixe ativo.", "Usar outra tentativa", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The current ticks are recorded so they can be restored after the single-material
            // recalculation.
            var opcoes = (lstMateriais.ItemsSource as IEnumerable<OpcaoDeMaterial> ?? Enumerable.Empty<OpcaoDeMaterial>()).ToList();
            var marcados = new HashSet<string>(opcoes.Where(o => o.Marcado).Select(o => o.Codigo), StringComparer.OrdinalIgnoreCase);
            // Both dictionaries hold only the selected material, keyed case-insensitive, so
            // `GravarResultadoNoMapa` affects only that code.
            _tentativaForcada = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [codigo] = escolhida.Nome };
            _tentativasAnteriores = new Dictionary<string, List<TentativaFeita>>(StringComparer.OrdinalIgnoreCase) { [codigo] = tentativas };
            // Only the chosen material stays ticked, so the recalculation covers just that one.
            foreach (var o in opcoes) o.Marcado = string.Equals((o.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase);
            lstMateriais.Items.Refresh();
            txtRodape.Text = "Recalculando o material " + codigo + " com a tentativa \"" + escolhida.Nome + "\"...";
            try
            {
                await CalcularAsync();
            }
            finally
            {
                // The finally clears forced mode and restores the original ticks even if the
                // calculation throws, so a later normal calculation is not affected.
                _tentativaForcada = null;
                _tentativasAnteriores = null;
                foreach (var o in opcoes) o.Marcado = marcados.Contains(o.Codigo ?? "");
                lstMateriais.Items.Refresh();
            }
        }
    }
}
