/*
 * Runs a batch nesting job over the cutting maps selected in the list, and marks maps as cut. The
 * batch first sorts out the maps that cannot be nested, asks which machine filter to use, and
 * reads the nesting settings. It then opens each map's model drawing in Corel, reads that
 * drawing's pieces once, rereads the map and shows FrmEncaixeDoMapa in batch mode with a save
 * callback. Each outcome is tallied. At the end it closes only the drawings the batch opened
 * itself, restores the grouped nesting that was active before, reloads the list and shows a
 * summary. Marking as cut handles grouped maps before their inner maps.
 */
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BridaRix
{
	public partial class FrmMapasDeCorte : Window
	{
		/// <summary>
		/// Returns early with a message when a required service, the working directory or a
		/// selection is missing; a null selection is treated as an empty one.
		/// </summary>
		private void EncaixarEmLote(List<MapaEncontrado> selecionados, string introducao)
		{
			if (_saidas?.Documentos == null || _saidas.Projetos == null || _pecasDoDesenho == null || _encaixeNoCorel == null || _diretorio == null)
			{
				Mensagem.Show(this, "O encaixe em lote precisa do diretório de trabalho e do CorelDRAW (abra pela faixa do BridaRix).", "Encaixe em lote", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			selecionados = selecionados ?? new List<MapaEncontrado>();
			if (selecionados.Count == 0)
			{
				Mensagem.Show(this, "Selecione na lista os mapas para encaixar (Ctrl ou Shift + clique para vários).", "Encaixe em lote", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// triagem: entram os mapas que dá para encaixar de uma vez
			var entram = new List<MapaEncontrado>();
			var foraDoLote = new List<string>();
			// The first reason that matches wins, so a map that is both cut and grouped is listed
			// as "já cortado". Only maps with no reason go into the batch.
			foreach (var m in selecionados)
			{
				string motivo = null;
				if (m.Cortado) motivo = "já cortado (reabra antes)";
				else if (MapaAgrupado.Eh(m.Mapa)) motivo = "encaixe agrupado (use \"Encaixe agrupado...\")";
				else if (MapaDeConferencia.Eh(m.Mapa)) motivo = "mapa de conferência (encaixe pela conferência)";
				else if (!m.Mapa.ItensDeCorte().Any(i => !string.IsNullOrWhiteSpace(i.TipoDePeca))) motivo = "facas sem vínculo com as peças do desenho (Conferir e encaixar)";
				else if (ProjetoDo(m) == null) motivo = string.IsNullOrWhiteSpace(m.Mapa.Modelo) ? "sem modelo (Definir modelo...)" : "projeto do modelo \"" + m.Mapa.Modelo + "\" não encontrado";
				if (motivo == null) entram.Add(m);
				else foraDoLote.Add(m.Numero + ": " + motivo);
			}
			if (entram.Count == 0)
			{
				// Only the first 15 exclusion reasons are shown here and in the final summary.
				Mensagem.Show(this, "Nenhum dos mapas selecionados pode entrar no lote:\n\n" + string.Join("\n", foraDoLote.Take(15)), "Encaixe em lote", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// filtros de exportação (máquinas) e o ativo
			List<string> filtros; string filtroAtivo;
			// Blank filter names are dropped. A failure while reading the filters aborts the whole
			// batch instead of going on without a machine.
			try { var conf = _saidas.Filtros.Obter(); filtros = conf.Filtros == null ? new List<string>() : conf.Filtros.Select(f => f.Nome).Where(n => !string.IsNullOrWhiteSpace(n)).ToList(); filtroAtivo = conf.FiltroAtivo; }
			catch (Exception ex) { Mensagem.Erro(this, "Não foi possível ler os filtros de exportação (máquinas).", ex, null, "Encaixe em lote"); return; }
			if (filtros.Count == 0)
			{
				Mensagem.Show(this, "Crie um filtro de exportação (Exportar Peças) antes - é ele que diz a máquina e o formato dos arquivos de corte.", "Encaixe em lote", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// A null return means the user cancelled, so nothing has been opened or changed yet.
			var filtro = PerguntarLote(entram, foraDoLote, filtros, filtroAtivo, introducao);
			if (filtro == null) return;

			// parâmetros do encaixe (os mesmos da tela "Encaixe...")
			double toleranciaConsumo = 3, limiteMm = 4500, ancoragem = 25;
			int tentativas = 10;
			bool porFacaPadrao = false;
			try
			{
				var conf = _diretorio.ObterConfiguracaoCompartilhada(out _);
				if (conf != null) { toleranciaConsumo = conf.ToleranciaDeConsumoPercentual; limiteMm = conf.LimiteDePlacaMm; ancoragem = conf.AncoragemMm; tentativas = conf.TentativasDoEncaixe; porFacaPadrao = conf.EncaixePorFacaPadrao; }
			}
			catch { /* padrões */ }

			// processa um a um
			var resultados = new List<string>();
			int concluidos = 0, comAvisos = 0, comProblema = 0;
			var pararLote = false;
			// Remembers the active grouped nesting so the finally block can reactivate it after
			// the drawings have been switched.
			var agrupadoAntes = EncaixeAgrupado.CaminhoDoAtivo(_saidas.Documentos);
			// Caches pieces per drawing path, ignoring case, so several maps of the same model
			// read the drawing only once.
			var pecasPorDesenho = new Dictionary<string, List<PecaDoDesenho>>(StringComparer.OrdinalIgnoreCase);
			// Holds only drawings that were not open before the batch; the user's own open
			// documents are left open at the end.
			var arquivosAbertos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				for (int i = 0; i < entram.Count; i++)
				{
					var m = entram[i];
					var posicao = string.Format("{0} de {1}", i + 1, entram.Count);
					try
					{
						var projeto = ProjetoDo(m);
						var desenho = EncaixeAgrupado.LocalizarDesenho(projeto, _saidas.Projetos, _diretorio);
						if (desenho == null) { comProblema++; resultados.Add("✖ " + m.Numero + ": desenho principal do modelo " + projeto.Modelo + " não encontrado (Projetos → \"Desenho principal...\")."); continue; }

						Mouse.OverrideCursor = Cursors.Wait;
						List<PecaDoDesenho> pecas;
						try
						{
							// The Contains test comes first, so the open state is checked only the
							// first time a drawing is met, before the batch itself opens it.
							if (!arquivosAbertos.Contains(desenho) && _saidas.Documentos.EstaAberto(desenho) == false)
								arquivosAbertos.Add(desenho);	// aberto pelo lote: é fechado ao fim
							_saidas.Documentos.AbrirDocumento(desenho);
							if (!pecasPorDesenho.TryGetValue(desenho, out pecas))
							{
								_saidas.Documentos.LimparSelecao();
								pecas = _pecasDoDesenho.LerPecas(out _) ?? new List<PecaDoDesenho>();
								pecasPorDesenho[desenho] = pecas;
							}
						}
						finally { Mouse.OverrideCursor = null; }

						// modelo do desenho: o do projeto, depois o mais citado nas peças
						var modelosNoDesenho = pecas.GroupBy(p => p.Modelo ?? "", StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
						var modeloDoDesenho = modelosNoDesenho.FirstOrDefault(mod => SugestaoDeVinculo.Normalizar(mod) == SugestaoDeVinculo.Normalizar(projeto.Modelo)) ?? modelosNoDesenho.FirstOrDefault();
						// modeloDoDesenho is null only when the drawing yielded no pieces.
						if (modeloDoDesenho == null) { comProblema++; resultados.Add("✖ " + m.Numero + ": nenhuma peça nomeada no desenho " + Path.GetFileName(desenho) + "."); continue; }

						// relê o mapa (pode ter mudado) e encaixa
						var leitura = _mapas.LerMapa(m.Arquivo, out var carimbo);
						if (leitura.Mapa == null) { comProblema++; resultados.Add("✖ " + m.Numero + ": " + leitura.Erro); continue; }
						var mapa = leitura.Mapa;
						var arquivo = m.Arquivo;
						string erroDeGravacao = null;
						// The window calls this save callback. On success it keeps the returned
						// file path and rereads the file to refresh carimbo, so a later save in
						// the same window uses the new stamp. On failure it records the message in
						// erroDeGravacao and returns false.
						Func<bool> grava = () =>
						{
							try { arquivo = _mapas.SalvarMapa(projeto.Pasta, mapa, arquivo, carimbo, false); _mapas.LerMapa(arquivo, out carimbo); return true; }
							catch (ConflitoDeGravacaoException cex) { erroDeGravacao = "alterado por " + (string.IsNullOrEmpty(cex.AlteradoPor) ? "outra pessoa" : cex.AlteradoPor) + " durante o lote - não gravado"; return false; }
							catch (Exception ex) { erroDeGravacao = "não gravado: " + ex.Message; return false; }
						};

						// Owner is set so the dialog stays modal over this form; ShowDialog blocks
						// until the user closes the nesting window.
						var janela = new FrmEncaixeDoMapa(mapa, modeloDoDesenho, pecas, Materiais(), _encaixeNoCorel, toleranciaConsumo, limiteMm, projeto, _saidas, grava, null, ancoragem, tentativas, porFacaPadrao) { Owner = this };
						janela.IniciarEmLote(new FrmEncaixeDoMapa.OpcoesDoLote { Filtro = filtro, Posicao = posicao });
						janela.ShowDialog();

						var avisos = janela.AvisosDoLote.ToList();
						// A save error goes first, so it appears among the four warnings shown.
						if (erroDeGravacao != null) avisos.Insert(0, erroDeGravacao);
						// Success needs the window to report completion and no save error. The map
						// counts as fully done when every warning starts with one of the three
						// informational prefixes, which also holds when there are no warnings;
						// otherwise it counts as done with warnings.
						if (janela.ConcluidoNoLote && erroDeGravacao == null)
						{
							var soFora = avisos.All(a => a.StartsWith("estoque de sobras:") || a.StartsWith("fora do lote") || a.StartsWith("mantido o encaixe"));
							if (soFora) concluidos++; else comAvisos++;
							resultados.Add("✔ " + m.Numero + ": " + janela.ResumoDoLote + (avisos.Count > 0 ? "\n      " + string.Join("\n      ", avisos.Take(4)) : ""));
						}
						else { comProblema++; resultados.Add("✖ " + m.Numero + ": " + (avisos.Count > 0 ? string.Join("\n      ", avisos.Take(4)) : "não concluído")); }

						// Example: stopping on i = 1 of 5 maps reports 5 - 1 - 1 = 3 maps not
						// processed.
						if (janela.PararLote) { pararLote = true; resultados.Add("■ Lote interrompido pelo usuário (" + (entram.Count - i - 1) + " mapa(s) não processados)."); break; }
					}
					catch (Exception ex) { comProblema++; resultados.Add("✖ " + m.Numero + ": " + ex.Message); }
				}
			}
			finally
			{
				// a sessão do Corel e os documentos abertos pelo lote ficam como estavam
				Mouse.OverrideCursor = null;
				// FecharDocumento returning false leaves the drawing open, and a note is added to
				// the results.
				foreach (var arq in arquivosAbertos)
					if (!_saidas.Documentos.FecharDocumento(arq))
						resultados.Add("• o desenho " + Path.GetFileName(arq) + " ficou aberto no Corel (alterações não salvas).");
				EncaixeAgrupado.Reativar(_saidas.Documentos, agrupadoAntes);
			}

			// Reloads the list so the states and files saved by the batch show up.
			Carregar(null, null);
			// Maps with and without warnings both count as producing cutting files and a report.
			var resumo = string.Format("Encaixe em lote: {0} de {1} mapa(s) com arquivos de corte e relatório", concluidos + comAvisos, entram.Count)
				+ (comAvisos > 0 ? string.Format(" ({0} com avisos)", comAvisos) : "")
				+ (comProblema > 0 ? string.Format(" · {0} com problema", comProblema) : "")
				+ (pararLote ? " · interrompido" : "") + ".";
			var mensagem = resumo + "\n\n" + string.Join("\n", resultados)
				+ (foraDoLote.Count > 0 ? "\n\nFicaram de fora:\n" + string.Join("\n", foraDoLote.Take(15)) : "")
				+ "\n\nOs relatórios estão na pasta de relatórios (não foram abertos nem impressos).";
			// The warning icon is used when any map had a problem or warnings.
			Mensagem.Show(this, mensagem, "Encaixe em lote", MessageBoxButton.OK, comProblema > 0 || comAvisos > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
		}

		/// <summary>Confirma o lote (e qual filtro de máquina usar); devolve o filtro escolhido ou null se cancelar.</summary>
		private string PerguntarLote(List<MapaEncontrado> entram, List<string> foraDoLote, List<string> filtros, string filtroAtivo, string introducao = null)
		{
			// The dialog is built in code and sizes its height to the content.
			var janela = new Window { Title = "Encaixe em lote", Owner = this, Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
			var raiz = new StackPanel { Margin = new Thickness(16) };
			if (!string.IsNullOrWhiteSpace(introducao))
				raiz.Children.Add(new TextBlock { Text = introducao, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
			raiz.Children.Add(new TextBlock { Text = string.Format("Encaixar {0} mapa(s), um depois do outro:", entram.Count), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
			// Lists at most 12 maps, then shows how many more there are.
			raiz.Children.Add(new TextBlock { Text = string.Join("\n", entram.Take(12).Select(m => "•  " + m.Numero + "  ·  " + m.Mapa.Modelo + "  ·  " + m.Mapa.DescreverQuantidade())) + (entram.Count > 12 ? string.Format("\n   ... e mais {0}", entram.Count - 12) : ""), Margin = new Thickness(8, 0, 0, 10), TextWrapping = TextWrapping.Wrap });
			if (foraDoLote.Count > 0)
				raiz.Children.Add(new TextBlock { Text = "Ficam de fora:\n" + string.Join("\n", foraDoLote.Take(8)) + (foraDoLote.Count > 8 ? string.Format("\n... e mais {0}", foraDoLote.Count - 8) : ""), Foreground = Brushes.DarkOrange, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap });
			raiz.Children.Add(new TextBlock { Text = "Máquina (filtro de exportação):", Margin = new Thickness(0, 0, 0, 3) });
			var cbFiltro = new ComboBox { ItemsSource = filtros, Margin = new Thickness(0, 0, 0, 10) };
			// Preselects the active filter, matched ignoring case, or else the first one. The
			// caller ensures filtros is not empty, so index 0 exists.
			cbFiltro.SelectedItem = filtros.FirstOrDefault(f => string.Equals(f, filtroAtivo, StringComparison.OrdinalIgnoreCase)) ?? filtros[0];
			raiz.Children.Add(cbFiltro);
			raiz.Children.Add(new TextBlock { Text = "Cada mapa: o desenho do modelo é aberto no Corel, o encaixe é calculado com as opções da tela do encaixe (tentativas, estratégia), fica o de melhor desempenho, as peças do estoque de sobras entram sozinhas, e são gravados os arquivos de corte e o relatório em PDF (sem abrir nem imprimir). Fechar a janela do encaixe para o lote.", TextWrapping = TextWrapping.Wrap, Opacity = .75, Margin = new Thickness(0, 0, 0, 12) });
			var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			var btnOk = new Button { Content = "Iniciar", MinWidth = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
			var btnCancelar = new Button { Content = "Cancelar", MinWidth = 90, Height = 28, IsCancel = true };
			// Cancel needs no handler, because IsCancel closes the window with a false result.
			btnOk.Click += (s, e) => { janela.DialogResult = true; };
			botoes.Children.Add(btnOk); botoes.Children.Add(btnCancelar);
			raiz.Children.Add(botoes);
			janela.Content = raiz;
			// Returns the filter picked in the combo box, even if it differs from the active one.
			return janela.ShowDialog() == true ? cbFiltro.SelectedItem as string : null;
		}

		private void btnCortado_Click(object sender, RoutedEventArgs e)
		{
			var selecionados = Selecionados;
			// Maps already marked as cut are skipped. The message tells apart an empty selection
			// from one where every map is already cut.
			var itens = selecionados.Where(m => !m.Cortado).ToList();
			if (itens.Count == 0) { Mensagem.Show(this, selecionados.Count == 0 ? "Selecione na lista os mapas que já foram cortados (Ctrl ou Shift + clique para vários)." : "Os mapas selecionados já estão marcados como cortados.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information); return; }
			// A year-month folder name (yyyy-MM) from the local clock, used only in the
			// confirmation text.
			var hoje = DateTime.Now.ToString("yyyy-MM");
			// Any map whose EstadoDoCorte is not "ArquivosGerados" is named in the warning and
			// switches the icon to Warning.
			var semArquivos = itens.Where(m => m.EstadoDoCorte != "ArquivosGerados").Select(m => m.Numero).ToList();
			var msg = itens.Count == 1 ? "Marcar o mapa " + itens[0].Numero + " como cortado?" : string.Format("Marcar {0} mapas como cortados?\n\n  ", itens.Count) + string.Join(", ", itens.Select(m => m.Numero));
			msg += "\n\nO mapa vai para Producao\\Mapas\\Cortados\\" + hoje + " e os arquivos de corte saem de Cortes\\Pendentes para Cortes\\Cortados\\" + hoje + " (o operador deixa de vê-los como \"a cortar\"). Dá para desfazer com \"Reabrir\".";
			if (semArquivos.Count > 0) msg += "\n\nAtenção: " + (semArquivos.Count == 1 ? "o mapa" : "os mapas") + " " + string.Join(", ", semArquivos) + " ainda não tem arquivos de corte gerados pelo add-in.";
			// Lists the grouped-nesting materials that have no CortadoEm yet; up to 10 are shown.
			var agrupadoPendente = itens.Where(m => m.Mapa.MateriaisEmAgrupado != null).SelectMany(m => m.Mapa.MateriaisEmAgrupado.Where(x => string.IsNullOrEmpty(x.CortadoEm)).Select(x => m.Numero + ": " + x.Codigo + " no " + x.MapaAgrupado)).ToList();
			if (agrupadoPendente.Count > 0) msg += "\n\nAtenção: estes materiais estão em encaixe agrupado ainda não marcado como cortado:\n  " + string.Join("\n  ", agrupadoPendente.Take(10));
			if (Mensagem.Show(this, msg, "Marcar como cortado", MessageBoxButton.YesNo, semArquivos.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes) return;
			// agrupado antes: alterar o agrupado depois dos mapas internos mudaria a assinatura dos internos ainda não processados
			itens = itens.OrderBy(m => MapaAgrupado.Eh(m.Mapa) ? 0 : 1).ToList();
			// MudarSituacao receives one action per map together with the label for its result;
			// each action returns the result from MarcarComoCortado.
			MudarSituacao(itens, m =>
			{
				var resultado = _mapas.MarcarComoCortado(ProjetoDo(m)?.Pasta, m.Arquivo);	// a pasta do projeto atualiza o histórico (a base de conhecimento dela)
				if (MapaAgrupado.Eh(m.Mapa)) resultado.Avisos.AddRange(AtualizarOrigens(m.Mapa, false, true));	// origens dos mapas internos no painel, sem mexer no arquivo
				return resultado;
			}, "marcado(s) como cortado(s)");
		}
	}
}
