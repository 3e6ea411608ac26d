/*
 * Part of the nesting-map window: it checks the map against the PCP before computing, offers lost
 * pieces from other maps as "carona" cutting items, asks about the leftover stock before the
 * nesting and reserves what was used afterwards, restores an earlier nesting from the history, and
 * reads and writes the search-time and attempt controls. The methods share the window's _mapa,
 * _agrupado, _layout, _doEstoque and _estoqueConsultado. PerguntarEstoqueDeSobras must run before
 * the nesting so that ReservarSobras, which runs after it, knows the stock was consulted. When
 * _lote is set (batch mode), dialogs are skipped and choices are accepted automatically, and
 * warnings go to _avisosDoLote or Lote.
 */
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace BridaRix
{
    public partial class FrmEncaixeDoMapa : Window
    {
        private bool LayoutDisponivel
        {
            // True when a layout is in memory, or when the saved result names a layout file that
            // still exists on disk; this gates the button that generates the cutting files.
            get { return _layout != null || (!string.IsNullOrEmpty(_mapa.Resultado?.ArquivoDoEncaixe) && File.Exists(_mapa.Resultado.ArquivoDoEncaixe)); }
        }

        private HistoricoDeEncaixesService Historico()
        {
            // Returns null when the production folder is unreachable, and every caller stops on
            // null. A new service is built on each call.
            if (_saidas?.Producao == null) return null;
            return new HistoricoDeEncaixesService(_saidas.Producao);
        }

        /// <summary>
        /// Lê o layout gravado, se o arquivo ainda existir e estiver legível - arquivo sumido
        /// ou corrompido vira "sem layout" em vez de derrubar a tela.
        /// </summary>
        private LayoutDoEncaixe LayoutDoArquivo(string arquivo)
        {
            // An empty path, a missing file, or any read or deserialization error gives null. The
            // length limit is raised to int.MaxValue so large layouts are not rejected by the
            // serializer's default JSON length limit.
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) return null;
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<LayoutDoEncaixe>(File.ReadAllText(arquivo, Encoding.UTF8)); }
            catch (Exception) { return null; }
        }

        // -------------------------------------------------------------------
        // VERIFICAÇÃO CONTRA O PCP ANTES DE CALCULAR
        // O mapa de corte é a ordem da peça real: grade, faca e agrupamento da
        // numeração têm de conferir com o PCP - senão é corte trocado.
        // -------------------------------------------------------------------
        private bool DadosConferemComOPcp(ICollection<string> codigos, string acao)
        {
            List<VerificacaoDoMapa.Divergencia> divergencias;
            try
            {
                // With a grouped nesting, its pieces and per-item model and grouping delegates are
                // used. Otherwise, or when a delegate is missing or returns null, the window's own
                // _pecas, _modelo and Agrupamento are used.
                divergencias = VerificacaoDoMapa.Verificar(
                    _mapa, _agrupado != null ? _agrupado.Pecas : _pecas, codigos,
                    item => _agrupado?.ModeloDe?.Invoke(item) ?? _modelo,
                    item => _agrupado?.AgrupamentoDe?.Invoke(item) ?? Agrupamento);
            }
            catch (Exception erro)
            {
                // If the check itself fails, the action is blocked (false) rather than run
                // unchecked.
                Registro.Erro("verificar os dados contra o PCP", erro);
                Mensagem.Erro(this, "Não foi possível conferir os dados do mapa com o PCP - por segurança, a ação foi interrompida.", erro, null, "BridaRix");
                return false;
            }

            // Only for actions whose text starts with "gerar" and outside a grouped nesting: a
            // nesting made with another numbering grouping is added as an extra "Agrupamento"
            // divergence.
            if (acao.StartsWith("gerar") && _agrupado == null)
            {
                string outroAgrupamento = VerificacaoDoMapa.EncaixeComOutroAgrupamento(_mapa, Agrupamento);
                if (outroAgrupamento != null)
                    divergencias.Add(new VerificacaoDoMapa.Divergencia { Assunto = "Agrupamento", Texto = outroAgrupamento });
            }

            // Every divergence is logged, whatever the outcome.
            Registro.Secao("VERIFICAÇÃO CONTRA O PCP (" + acao + "): " + divergencias.Count + " divergência(s)");
            foreach (VerificacaoDoMapa.Divergencia d in divergencias) Registro.Linha("    " + d);

            if (divergencias.Count == 0) return true;

            txtProgresso.Text = $"{divergencias.Count} divergência(s) com o PCP - corrija antes de {acao}.";
            // In batch mode the first four divergences are passed to Lote; when it returns true,
            // no dialog is shown. The result is false either way.
            if (Lote("não confere com o PCP (" + acao + "): " + string.Join(" · ", divergencias.Take(4).Select(d => d.ToString()))))
                return false;
            Mensagem.Show(this,
                "Não é possível " + acao + ": os dados não conferem com o PCP.\n\n" +
                VerificacaoDoMapa.Descrever(divergencias, 25) +
                "\n\nCorrija o mapa (grade, faca, agrupamento da numeração) ou o desenho/ficha das peças e tente de novo.",
                "Verificação contra o PCP", MessageBoxButton.OK, MessageBoxImage.Hand);
            return false;
        }

        // -------------------------------------------------------------------
        // CARONA DAS PEÇAS PERDIDAS: peças perdidas de outros mapas que
        // aguardam reposição podem ser cortadas junto com o encaixe deste
        // mapa, com quase nenhum consumo a mais.
        // -------------------------------------------------------------------
        // Estoque de sobras e carona: só com a produção acessível, fora do
        // encaixe agrupado e fora do mapa de conferência.
        private bool _estoqueAtivo
        {
            // Leftover stock and carona need the production folder, and are off for grouped
            // nestings and for conference maps.
            get { return _saidas?.Producao != null && _agrupado == null && !MapaDeConferencia.Eh(_mapa); }
        }

        /// <summary>
        /// Every path returns true: failures only log, update the footer or show a message, so
        /// carona never blocks the nesting. Earlier carona items are rebuilt from the current
        /// pending losses on each call.
        /// </summary>
        private bool PrepararCarona(ICollection<string> codigos)
        {
            // Reposition maps and maps with no items get no carona.
            if (!_estoqueAtivo || MapaDeReposicao.Eh(_mapa) || _mapa.Itens == null) return true;
            PerdasDePecasService perdas;
            List<PerdaDePeca> pendentes;
            // Existing carona items are captured first so their losses can be released and the
            // items removed before anything is offered again.
            List<ItemDoMapa> jaCarona = _mapa.Itens.Where(i => i.EhDeCarona()).ToList();
            try
            {
                perdas = new PerdasDePecasService(_saidas.Producao);
                // Carona antiga: as perdas dela voltam a ficar livres antes de
                // oferecer de novo.
                if (jaCarona.Count > 0)
                    perdas.LiberarCarona(jaCarona.SelectMany(i => i.PerdasDaCarona));
                // Keeps only losses whose code is among the codes of this nesting.
                pendentes = perdas.ParaCarona(_mapa).Where(p => codigos.Contains(p.Codigo)).ToList();
            }
            catch (Exception erro)
            {
                // The nesting continues without new carona; the removal below does not run on this
                // path.
                Registro.Erro("ler as perdas para a carona", erro);
                txtRodape.Text = "Perdas de peças não consultadas para a carona: " + erro.Message;
                return true;
            }

            // Old carona items leave the map here and are recreated only if the operator accepts
            // again.
            foreach (ItemDoMapa item in jaCarona) _mapa.Itens.Remove(item);

            // Só entram as perdas que têm no mapa um item de corte da mesma faca e código.
            pendentes = pendentes.Where(p => _mapa.ItensDeCorte().Any(i => !i.EhDeCarona() && MesmoTexto(i.Faca, p.Faca) && MesmoTexto(i.Codigo, p.Codigo))).ToList();
            if (pendentes.Count == 0)
            {
                // Old carona items were removed, so the map is saved to persist that removal.
                if (jaCarona.Count > 0) TentarGravarMapa();
                return true;
            }

            // Defaults to 3 days if reading the deadline fails; the deadline only feeds the
            // summary text.
            int prazo = 3;
            try { prazo = perdas.Ler().PrazoEmDias; } catch (Exception erro) { Registro.Erro("ler o prazo da reposição", erro); }

            bool incluir;
            if (_lote != null)
            {
                // Batch mode includes the carona without asking and records the total piece count
                // as a warning.
                incluir = true;
                _avisosDoLote.Add("carona: " + pendentes.Sum(p => p.Total) + " peça(s) perdida(s) de outros mapas incluída(s)");
            }
            else
            {
                DateTime hoje = DateTime.Today;
                // At most 14 lines are shown; for example, 20 pending losses give 14 lines plus
                // "... e mais 6".
                string numeros = string.Join("\n", pendentes.Take(14).Select(p => p.Resumo(prazo, hoje))) + (pendentes.Count > 14 ? $"\n  ... e mais {pendentes.Count - 14}" : "");
                incluir = Mensagem.Show(this,
                    $"{pendentes.Sum(p => p.Total)} peça(s) PERDIDA(S) de outros mapas deste modelo aguardam reposição nos materiais deste encaixe:\n\n" + numeros +
                    "\n\nIncluir de CARONA neste encaixe? Elas são cortadas junto (quase sem consumo a mais) e o relatório separa por mapa de origem. Cortado este mapa, ficam repostas.",
                    "Reposição de carona", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            if (!incluir)
            {
                if (jaCarona.Count > 0) TentarGravarMapa();
                return true;
            }

            // Um item de carona por mapa de origem, faca e código, com a
            // reposição somada por numeração.
            List<ItemDoMapa> novos = new List<ItemDoMapa>();
            // The key trims the origin map (case kept) and trims and upper-cases knife and code,
            // matching MesmoTexto's case-insensitive comparison.
            foreach (var grupo in pendentes.GroupBy(p => new
            {
                Mapa = (p.Mapa ?? "").Trim(),
                Faca = (p.Faca ?? "").Trim().ToUpperInvariant(),
                Codigo = (p.Codigo ?? "").Trim().ToUpperInvariant()
            }))
            {
                PerdaDePeca primeira = grupo.First();
                // Cannot fail: the filter above kept only losses with a matching non-carona
                // cutting item.
                ItemDoMapa original = _mapa.ItensDeCorte().First(i => !i.EhDeCarona() && MesmoTexto(i.Faca, primeira.Faca) && MesmoTexto(i.Codigo, primeira.Codigo));
                // The copy takes the original's material, type and unit, gets a knife prefixed
                // with the origin map so it is distinct, and has zero PCP consumption. Reposition
                // is summed per size with negatives clamped to 0: two losses of size 38 with
                // Direito 2 and 1 give Direito 3.
                novos.Add(new ItemDoMapa
                {
                    Codigo = original.Codigo,
                    Material = original.Material,
                    Faca = ItemDoMapa.PrefixoDaCarona(grupo.Key.Mapa) + original.Faca,
                    TipoDePeca = original.TipoDePeca,
                    PecasPorPar = original.PecasPorPar,
                    Unidade = original.Unidade,
                    ConsumoPcp = 0d,
                    Corte = true,
                    MapaDeOrigem = grupo.Key.Mapa,
                    Reposicao = grupo
                        .GroupBy(p => p.Numeracao)
                        .OrderBy(n => n.Key)
                        .Select(n => new QuantidadeDeReposicao
                        {
                            Numeracao = n.Key,
                            Direito = n.Sum(p => Math.Max(0, p.Direito)),
                            Esquerdo = n.Sum(p => Math.Max(0, p.Esquerdo))
                        })
                        .ToList(),
                    PerdasDaCarona = grupo.Select(p => p.Id).ToList()
                });
            }

            try
            {
                // Reservation comes before the items are added, so a failed reservation leaves no
                // carona items behind.
                perdas.ReservarCarona(_mapa, pendentes.Select(p => p.Id));
            }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "As perdas não puderam ser reservadas para a carona - o encaixe segue sem elas.", erro, null, "BridaRix");
                if (jaCarona.Count > 0) TentarGravarMapa();
                return true;
            }

            // Items are added and the map is saved only after a successful reservation.
            _mapa.Itens.AddRange(novos);
            TentarGravarMapa();
            // The map count uses the distinct raw origin-map values of the losses.
            txtRodape.Text = $"Carona: {pendentes.Sum(p => p.Total)} peça(s) perdida(s) de {pendentes.Select(p => p.Mapa).Distinct().Count()} mapa(s) no encaixe.";
            return true;
        }

        private static bool MesmoTexto(string a, string b)
        {
            // Null counts as empty; both sides are trimmed and compared ordinally, ignoring case.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // -------------------------------------------------------------------
        // ESTOQUE DE SOBRAS (FrmUsarSobras / EstoqueDeSobras)
        // A confirmação vem antes do encaixe e as sobras usadas são
        // reservadas depois, em ReservarSobras.
        // -------------------------------------------------------------------
        private bool PerguntarEstoqueDeSobras(ICollection<string> codigos)
        {
            // Resets both fields on each call so an earlier run's choice cannot leak into this
            // nesting.
            _doEstoque = null;
            _estoqueConsultado = false;
            if (!_estoqueAtivo) return true;

            List<SugestaoDeSobra> sugestoes;
            try
            {
                EstoqueDeSobras estoque = new EstoqueDeSobrasService(_saidas.Producao).Ler();
                sugestoes = estoque.Sugerir(_mapa, codigos);
                // Set only after Sugerir succeeds. With no suggestions it stays true and
                // _doEstoque stays null, so ReservarSobras still runs later.
                _estoqueConsultado = true;
            }
            catch (Exception erro)
            {
                Registro.Erro("ler o estoque de sobras", erro);
                txtRodape.Text = "Estoque de sobras não consultado: " + erro.Message;
                return true;
            }
            if (sugestoes.Count == 0) return true;

            // Batch mode answers yes. Otherwise the dialog returns null for cancel, false for no
            // stock, and true to use the checked suggestions.
            bool? usar = _lote != null
                ? (bool?)true
                : FrmUsarSobras.Perguntar(this, sugestoes);
            // The batch warning sums right and left pieces of the suggestions marked Usar.
            if (_lote != null)
                _avisosDoLote.Add("estoque de sobras: " + sugestoes.Where(s => s.Usar).Sum(s => s.UsarDireito + s.UsarEsquerdo) + " peça(s) usadas");
            if (usar == null)
            {
                // Cancel aborts the nesting and clears the flag so nothing is reserved afterwards.
                _estoqueConsultado = false;                 // o operador cancelou o encaixe
                return false;
            }
            if (usar == true)
            {
                // Keyed by EstoqueDeSobras.Chave of knife, code and size with ordinal comparison.
                // ToDictionary throws if two chosen suggestions give the same key.
                _doEstoque = sugestoes
                    .Where(s => s.Usar)
                    .ToDictionary(
                        s => EstoqueDeSobras.Chave(s.Item.Faca, s.Item.Codigo, s.Numeracao),
                        s => new QuantidadeDeReposicao { Numeracao = s.Numeracao, Direito = s.UsarDireito, Esquerdo = s.UsarEsquerdo },
                        StringComparer.Ordinal);
                Registro.Linha("estoque de sobras: " + _doEstoque.Count + " faca×número confirmados");
            }
            return true;
        }

        /// <summary>
        /// Runs after the nesting and does nothing unless the stock was consulted. It asks the
        /// stock to reserve the pieces the result used for this map's Guid and name under the
        /// current user, then writes back only what was actually reserved.
        /// </summary>
        private void ReservarSobras(ResultadoGravadoDoMapa resultado)
        {
            if (!_estoqueAtivo || !_estoqueConsultado || resultado == null) return;
            var pedidas = resultado.SobrasUsadas ?? new List<SobraUsada>();
            try
            {
                List<SobraUsada> realmente = new EstoqueDeSobrasService(_saidas.Producao)
                    .Alterar(est => est.ReservarParaMapa(_mapa.Guid, _mapa.Mapa, pedidas, Environment.UserName));
                // Null when nothing could be reserved.
                resultado.SobrasUsadas = realmente.Count > 0 ? realmente : null;
                // For example, 10 pieces requested and 7 reserved gives 3, which triggers the
                // warning.
                int naoReservadas = pedidas.Sum(p => p.Direito + p.Esquerdo) - realmente.Sum(r => r.Direito + r.Esquerdo);
                if (naoReservadas > 0)
                {
                    string aviso = "⚠ Estoque de sobras: " + naoReservadas + " peça(s) usadas no encaixe já não estavam no estoque (outro mapa reservou antes) - recalcule o encaixe.";
                    resultado.Avisos.Add(aviso);
                    // The warning is also kept in the result's Avisos; in batch mode Lote may
                    // replace the dialog.
                    if (Lote(aviso)) return;
                    Mensagem.Show(this, aviso, "Estoque de sobras", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception erro)
            {
                // On failure the result keeps the requested SobrasUsadas unchanged.
                Registro.Erro("reservar as sobras", erro);
                if (Lote("reserva das sobras não gravada: " + erro.Message)) return;
                Mensagem.Show(this,
                    "O encaixe usa peças do estoque de sobras, mas a reserva não foi gravada no estoque:\n" + erro.Message +
                    "\n\nConfira o estoque (Central de Produção → Estoque de sobras).",
                    "Estoque de sobras", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // -------------------------------------------------------------------
        // ENCAIXE ANTERIOR DO MAPA: o mapa guarda cada encaixe calculado.
        // O operador pode usar um dos anteriores no lugar do atual (o relatório
        // e os arquivos de corte passam a ser os dele e ele vira o ativo).
        // -------------------------------------------------------------------
        private void btnHistorico_Click(object sender, RoutedEventArgs e)
        {
            // Without the production folder the button does nothing. The history window receives
            // two callbacks: one to use a stored nesting and one to use its parameters.
            HistoricoDeEncaixesService historico = Historico();
            if (historico == null) return;
            FrmHistoricoDeEncaixes janela = new FrmHistoricoDeEncaixes(
                historico, _mapa, UsarEncaixeDoHistorico, UsarParametrosDoHistorico);
            NavegadorDeJanelas.Abrir(janela, this);
        }

        /// <summary>
        /// Um encaixe anterior (encaixe guardado em disco) vira o ativo: as
        /// contas passam a ser as dele e o layout guardado (um mapa antigo, sem
        /// layout gravado, pede o recalculo para gerar os arquivos).
        /// </summary>
        private bool UsarEncaixeDoHistorico(RegistroDeEncaixe registro)
        {
            HistoricoDeEncaixesService historico = Historico();
            // False leaves the current nesting untouched.
            if (historico == null || registro?.Resultado == null) return false;
            try
            {
                // The layout is read only when the record says it has one; older records give
                // null.
                LayoutDoEncaixe layout = registro.TemLayout ? historico.LerLayout(_mapa, registro.Id) : null;
                ResultadoGravadoDoMapa resultado = registro.Resultado;
                // Files, report and cutting document belonged to the previous active nesting, so
                // they are cleared and must be generated again.
                resultado.ArquivosDeCorte = new List<ArquivoDeCorteGerado>();
                resultado.Relatorio = null;
                resultado.DocumentoDeCorte = null;
                resultado.IdDoHistorico = registro.Id;              // o histórico continua nele
                // O layout do histórico é regravado como o arquivo do encaixe.
                _layout = layout;
                // The layout is written out as the nesting file so LayoutDisponivel finds it;
                // without a layout the path is null and file generation stays disabled.
                resultado.ArquivoDoEncaixe = layout != null ? GravarLayout(layout) : null;
                if (_estoqueAtivo)
                {
                    // Forced true so ReservarSobras reserves the stock used by the restored
                    // result.
                    _estoqueConsultado = true;
                    ReservarSobras(resultado);
                }
                _mapa.Resultado = resultado;
                // The in-memory result and generated pages are dropped so only the restored saved
                // result is shown.
                _resultado = null;
                _paginasGeradas = null;
                MostrarResultadoGravado();
                // False when there is no save callback or it fails; the record is still marked
                // active and the footer shows the warning.
                bool gravado = _gravarMapa != null && _gravarMapa.Invoke();
                historico.MarcarAtivo(_mapa, registro.Id);
                RegistrarEvento("EncaixeCalculado",
                    "Mapa " + _mapa.Mapa + " - encaixe de " + resultado.CalculadoEm + " voltou a ser o ativo (histórico)");
                // Generating files needs both the outputs and a layout; the report needs only the
                // outputs.
                btnGerarArquivos.IsEnabled = SaidasDisponiveis && LayoutDisponivel;
                btnRelatorio.IsEnabled = SaidasDisponiveis;
                // The total uses four decimals in pt-BR format, e.g. "12,3456 ML".
                txtRodape.Text = "Encaixe de " + resultado.CalculadoEm + " (" + RegistroDeEncaixe.Total(resultado).ToString("0.0000", PtBr) + " ML) é o ativo de novo" +
                    (gravado ? "" : " - ⚠ o mapa NÃO foi gravado") +
                    (layout != null ? ". Gere os arquivos de corte de novo." : ". Este encaixe não tem layout guardado: recalcule para gerar os arquivos.");
                return true;
            }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "Não foi possível usar este encaixe do histórico.", erro, null, "BridaRix");
                return false;
            }
        }

        /// <summary>
        /// Pontos de partida da busca guardados no encaixe gravado, por código
        /// de material.
        /// </summary>
        private Dictionary<string, PartidaDaBusca> PartidasDoEncaixeGravado()
        {
            // Keys are trimmed material codes compared case-insensitively, and a later material
            // with the same code overwrites an earlier one. Materials without a starting point are
            // skipped, and with no saved result the dictionary is empty.
            var partidas = new Dictionary<string, PartidaDaBusca>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<ResultadoGravadoDoMaterial> materiais = _mapa?.Resultado?.Materiais;
            foreach (ResultadoGravadoDoMaterial material in materiais ?? Enumerable.Empty<ResultadoGravadoDoMaterial>())
            {
                PartidaDaBusca partida = PartidaDaBusca.De(material);
                if (partida != null) partidas[(material.Codigo ?? "").Trim()] = partida;
            }
            return partidas;
        }

        /// <summary>
        /// O tempo da busca digitado, em minutos - fora da faixa vale 0
        /// (como não digitado).
        /// </summary>
        private int MinutosDaBusca()
        {
            int minutos;
            // " 5 " gives 5; "0", text above MaximoDeMinutosDaBusca, or text that is not a number
            // gives 0.
            return (int.TryParse((txtTempoDaBusca?.Text ?? "").Trim(), out minutos)
                && minutos >= 1 && minutos <= MaximoDeMinutosDaBusca)
                ? minutos
                : 0;
        }

        private void SelecionarTempoDaBusca(string minutos)
        {
            int valor;
            // Invalid or out-of-range input falls back to MinutosPadraoDaBusca and is written with
            // invariant digits.
            txtTempoDaBusca.Text = (int.TryParse((minutos ?? "").Trim(), out valor) && valor >= 1 && valor <= MaximoDeMinutosDaBusca
                ? valor
                : MinutosPadraoDaBusca).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As tentativas escolhidas na caixa: a personalizada vem do texto
        /// digitado (0 = valor inválido → o encaixe não inicia); sem escolha
        /// válida vale 1.
        /// </summary>
        private int TentativasEscolhidas()
        {
            int valor;
            ComboBoxItem item = cmbTentativas.SelectedItem as ComboBoxItem;
            // The custom entry reads the text box; an invalid value returns 0 rather than a
            // fallback.
            if (ReferenceEquals(item, itemTentativasPersonalizadas))
                return int.TryParse((txtTentativas.Text ?? "").Trim(), out valor) && valor >= 1 && valor <= MaximoDeTentativas
                    ? valor : 0;
            // Preset items carry their count in Tag; with no selection or an unparsable Tag, 1 is
            // used.
            return item != null && int.TryParse(item.Tag as string, out valor) && valor > 0 ? valor : 1;
        }

        private void SelecionarTentativas(int tentativas)
        {
            // The value is clamped to 1..MaximoDeTentativas, so 0 becomes 1. A preset with the
            // same Tag is chosen; otherwise the custom entry is selected with the value in its
            // box.
            tentativas = Math.Max(1, Math.Min(MaximoDeTentativas, tentativas));
            foreach (ComboBoxItem item in cmbTentativas.Items)
            {
                int valor;
                if (int.TryParse(item.Tag as string, out valor) && valor == tentativas)
                {
                    cmbTentativas.SelectedItem = item;
                    return;
                }
            }
            txtTentativas.Text = tentativas.ToString(CultureInfo.InvariantCulture);
            cmbTentativas.SelectedItem = itemTentativasPersonalizadas;
        }

        private void cmbTentativas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the named controls are still null, before the window's controls
            // are fully built.
            if (pnlTentativasPersonalizadas == null || txtTentativas == null) return;
            bool personalizado = ReferenceEquals(cmbTentativas.SelectedItem, itemTentativasPersonalizadas);
            pnlTentativasPersonalizadas.Visibility = personalizado ? Visibility.Visible : Visibility.Collapsed;
            if (!personalizado) return;
            // An empty custom box gets the last saved preference if it is in range, otherwise 20.
            if (string.IsNullOrWhiteSpace(txtTentativas.Text))
            {
                string ultima = PreferenciasDeJanela.Ler("Encaixe.TentativasPersonalizadas");
                int tentativas;
                txtTentativas.Text = int.TryParse(ultima, out tentativas) && tentativas >= 1 && tentativas <= MaximoDeTentativas
                    ? tentativas.ToString(CultureInfo.InvariantCulture)
                    : "20";
            }
            // Deferred to Input priority so focus and selection happen after the panel becomes
            // visible, and only once the window is loaded.
            if (IsLoaded) Dispatcher.BeginInvoke(new Action(() => { txtTentativas.Focus(); txtTentativas.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void txtTentativas_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed character that is not a digit; the range is still checked in
            // TentativasEscolhidas.
            e.Handled = !e.Text.All(char.IsDigit);
        }
    }
}
