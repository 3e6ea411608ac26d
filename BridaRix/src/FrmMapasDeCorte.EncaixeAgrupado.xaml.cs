/*
 * Manages grouped cutting maps in the cutting-maps window. It checks the nesting prerequisites and
 * model drawings, reopens a grouped map already marked as cut, prepares its pieces and opens the
 * nesting window. When that window saves, the grouped map is written against the timestamp read
 * when it was opened. AtualizarOrigens then writes each material's share into every source map and
 * stores the saved file names back into the grouped map's Origens. The batch button passes the
 * current selection to EncaixarEmLote.
 */
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Geometria;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BridaRix {
	public partial class FrmMapasDeCorte : Window {

		/// <summary>
		/// Marca ou desmarca o agrupado em cada mapa de origem – em memória e no arquivo do mapa – e grava os mapas
		/// alterados. Os nomes dos arquivos gravados atualizam-se nas Origens de <paramref name="agrupado"/>, então as
		/// tentativas seguintes – e o salvamento do agrupado – já apontam para o caminho certo. Devolve os avisos.
		/// </summary>
		private List<string> AtualizarOrigens(MapaDeCorte agrupado, bool remover, bool? cortado = null) {
			var aviso = new List<string>();
			// With a null grouped map or no Origens, no file is touched and an empty warning list
			// is returned.
			if (agrupado?.Origens == null) { return aviso; }
			var materiais = MapaAgrupado.CodigosDosMateriais(agrupado);
			var larguras = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
			var rateios = new Dictionary<string, Dictionary<string, RateioDoAgrupado>>(StringComparer.OrdinalIgnoreCase);
			var mats = Materiais();
			// Widths and shares are computed once per trimmed material code, before the loop over
			// source maps, so every source is marked from the same split.
			foreach (var codigo in materiais) {
				// Width stays 0 when no catalog is available or the lookup throws. First also
				// throws when no cutting item has the code, and that is caught here too.
				double largura = 0;
				try {
					var item = agrupado.ItensDeCorte().First(i => string.Equals((i.Codigo ?? "").Trim(), codigo,
						StringComparison.OrdinalIgnoreCase));
					if (mats != null) {
						largura = mats.ObterOuPadrao(codigo, item.Material, out _).LarguraMm;
					}
				} catch (Exception ex) {
					aviso.Add("Material " + codigo + ": largura do cadastro não lida (" + ex.Message.Split('\n')[0] + ") - o rateio usa a largura do encaixe.");
				}
				larguras[codigo] = largura;
				// Shares are keyed by source map number, with a null number stored as empty
				// string, matching the origem.Mapa ?? "" lookup further down.
				rateios[codigo] = MapaAgrupado.Ratear(agrupado, codigo, largura).ToDictionary(r => r.Mapa ?? "", StringComparer.OrdinalIgnoreCase);
			}
			var emLista = lstMapas.ItemsSource as IEnumerable<MapaEncontrado> ?? Enumerable.Empty<MapaEncontrado>();
			var agora = DateTime.Now;
			foreach (var origem in agrupado.Origens) {
				// o caminho salvo pode ser o de quando o mapa foi aberto – se o arquivo sumiu, procura na lista
				// dos mapas da área de trabalho e, por último, na da produção inteira.
				var arquivo = origem.Arquivo;
				// The file is looked up in order: the stored path, then the maps listed in this
				// window, then all production maps. The first path that exists on disk wins.
				if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) {
					arquivo = emLista.FirstOrDefault(m => string.Equals(m.Numero, origem.Mapa, StringComparison.OrdinalIgnoreCase))?.Arquivo;
				}
				if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) {
					try {
						// A failure while listing production maps counts as not found.
						arquivo = _mapas.ListarMapasDaProducao().FirstOrDefault(m => string.Equals(m.Numero, origem.Mapa, StringComparison.OrdinalIgnoreCase))?.Arquivo;
					} catch { arquivo = null; }
				}
				if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) {
					aviso.Add("Mapa " + origem.Mapa + ": arquivo não encontrado (excluído?).");
					continue;
				}
				// Up to two attempts. A write conflict on the first attempt rereads the file,
				// which gives a fresh timestamp, and tries again. Only a second conflict is
				// reported. Any other error records its first message line and moves on to the
				// next source.
				for (int tent = 0; tent < 2; tent++) {
					try {
						var encontrado = _mapas.LerMapa(arquivo, out var carimbo);
						// A failed read is rethrown with its error text, so the general catch
						// reports it as a warning.
						if (encontrado.Mapa == null) { throw new InvalidOperationException(encontrado.Erro); }
						var alterado = false;
						if (remover) {
							// Removing only unmarks the grouped map. The cortado argument is
							// ignored on this path.
							alterado = MapaAgrupado.Desmarcar(encontrado.Mapa, agrupado.Mapa);
						} else {
							// Only materials from items whose MapaDeOrigem is this source are
							// marked, each code once, case-insensitively.
							var itens = agrupado.ItensDeCorte().Where(i => string.Equals(i.MapaDeOrigem, origem.Mapa, StringComparison.OrdinalIgnoreCase))
								.Select(i => (i.Codigo ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
							foreach (var codigoMaterial in itens) {
								RateioDoAgrupado rateio = null;
								if (rateios.TryGetValue(codigoMaterial, out var porMapa)) { porMapa.TryGetValue(origem.Mapa ?? "", out rateio); }
								double largura = larguras.TryGetValue(codigoMaterial, out var l) ? l : 0;
								// When Marcar returns false, the warning names the grouped map
								// already holding the material, and that material is left
								// unchanged in this source.
								if (MapaAgrupado.Marcar(encontrado.Mapa, agrupado, codigoMaterial, rateio, largura, agora)) {
									alterado = true;
								} else {
									aviso.Add("Mapa " + origem.Mapa + ": o material " + codigoMaterial + " já está no agrupado " + MapaAgrupado.EmAgrupado(encontrado.Mapa, codigoMaterial)?.MapaAgrupado + " - não foi alterado.");
								}
							}
							// The cut state is written only when something changed and cortado was
							// given. True stamps the shared time and the current user; false
							// passes null.
							if (alterado && cortado.HasValue) {
								MapaAgrupado.MarcarCortado(encontrado.Mapa, agrupado.Mapa, cortado.Value ? (DateTime?)agora : null, Environment.UserName);
							}
						}
						// Source maps with no change are not saved again.
						if (alterado) {
							var doProjeto = new MapaEncontrado { Arquivo = arquivo, Mapa = encontrado.Mapa };
							var novoArquivo = _mapas.SalvarMapa(ProjetoDo(doProjeto)?.Pasta, encontrado.Mapa, arquivo, carimbo, false);
							origem.Arquivo = novoArquivo; // o mapa pode ter sido salvo com outro nome
						}
						break;
					} catch (ConflitoDeGravacaoException) {
						if (tent == 1) {
							aviso.Add("Mapa " + origem.Mapa + ": alterado por outra pessoa ao mesmo tempo - tente de novo.");
						}
					} catch (Exception ex) {
						aviso.Add("Mapa " + origem.Mapa + ": " + ex.Message.Split('\n')[0]);
						break;
					}
				}
			}
			return aviso;
		}

		/// <summary>
		/// All five dependencies must be set; otherwise an information box is shown and false is
		/// returned.
		/// </summary>
		private bool PodeEncaixarAgrupado() {
			if (_saidas?.Documentos != null && _saidas.Projetos != null && _pecasDoDesenho != null
				&& _encaixeNoCorel != null && _diretorio != null) {
				return true;
			}
			Mensagem.Show(this, "O encaixe agrupado precisa do CorelDRAW e do diretório de trabalho configurado (Config → Configurar Projetos).", "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Information);
			return false;
		}

		private bool ConferirDesenhosDoAgrupado(MapaDeCorte agrupado, out Dictionary<string, string> desenhos) {
			// Each model is resolved to the first project that MesmoModelo matches. Every problem
			// returned is listed in one message.
			var faltando = EncaixeAgrupado.ConferirDesenhos(agrupado, modelo => _projetos.FirstOrDefault(p => MapasDeCorteService.MesmoModelo(p.Modelo, modelo)), _saidas.Projetos, _diretorio, out desenhos);
			if (faltando.Count == 0) { return true; }

			Mensagem.Show(this, "Não dá para montar o encaixe agrupado ainda:\n\n  " + string.Join("\n  ", faltando) + "\n\nAcerte esses pontos e tente de novo.", "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Warning);
			return false;
		}

		private void AbrirEncaixeAgrupado(MapaEncontrado encontrado) {
			if (!PodeEncaixarAgrupado()) { return; }
			var alvo = encontrado;
			// A grouped map marked as cut is reopened first. The reread result replaces alvo, so
			// the drawing check and nesting use the reopened file.
			if (alvo.Cortado) {
				if (Mensagem.Show(this, "O encaixe agrupado " + alvo.Numero + " já foi marcado como cortado.\n\nPara recalcular ou gerar arquivos de novo, ele precisa voltar para Pendentes. Reabrir agora?",
					"Encaixe agrupado", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
				try {
					var mudanca = _mapas.Reabrir(null, alvo.Arquivo);
					alvo = _mapas.LerMapa(mudanca.Arquivo, out _);
				} catch (Exception ex) { Mensagem.Erro(this, "Não foi possível reabrir o mapa agrupado.", ex); return; }
			}
			if (!ConferirDesenhosDoAgrupado(alvo.Mapa, out var desenhos)) { return; }
			AbrirEncaixeAgrupado(alvo.Mapa, alvo.Arquivo, desenhos);
		}

		/// <summary>
		/// Encaixa as peças do agrupado com o desenho de cada modelo e grava o resultado pelo mesmo caminho da janela
		/// de encaixe do mapa, atualizando o consumo nos mapas de origem.
		/// </summary>
		private void AbrirEncaixeAgrupado(MapaDeCorte agrupado, string arquivo, Dictionary<string, string> desenhos, Action aoTerminar = null) {
			DateTime carimbo; // para detectar se o mapa do agrupado foi alterado por outra pessoa
			Mouse.OverrideCursor = Cursors.Wait;
			FonteDoAgrupado fonte;
			try {
				fonte = EncaixeAgrupado.Preparar(agrupado, desenhos, _saidas.Documentos, _pecasDoDesenho, _encaixeNoCorel);
			} catch (Exception ex) { Mouse.OverrideCursor = null; Mensagem.Erro(this, "Não foi possível ler as peças dos desenhos do agrupado.", ex, "Confira se os desenhos dos modelos abrem no CorelDRAW e se as peças estão nomeadas.", "Encaixe agrupado"); return; } finally { Mouse.OverrideCursor = null; }
			// For example, with no shared configuration the window opens with 3.0 percent
			// tolerance, a 4500 mm plate limit, 25 mm anchoring and 10 attempts.
			var tolerancia = 3.0; var limitePlaca = 4500.0; var ancoragem = 25.0; var tentativas = 10; var facaPadrao = false; // padrões, substituídos pela configuração compartilhada
			// Any failure while reading the shared configuration keeps the defaults above.
			try { var cfg = _diretorio.ObterConfiguracaoCompartilhada(out _); if (cfg != null) { tolerancia = cfg.ToleranciaDeConsumoPercentual; limitePlaca = cfg.LimiteDePlacaMm; ancoragem = cfg.AncoragemMm; tentativas = cfg.TentativasDoEncaixe; facaPadrao = cfg.EncaixePorFacaPadrao; } } catch { }
			// If the read fails, the timestamp falls back to DateTime.MinValue.
			try { _mapas.LerMapa(arquivo, out carimbo); } catch { carimbo = DateTime.MinValue; }
			// Declared as null before assignment so the lambda can call itself for the forced save
			// after a conflict.
			Func<bool, bool> salvar = null;
			salvar = forcar => {
				try {
					// arquivo is reassigned because the save may change the name. The reread
					// refreshes the timestamp, so a later save from the same window does not clash
					// with this one.
					arquivo = _mapas.SalvarMapa(null, agrupado, arquivo, carimbo, forcar);
					_mapas.LerMapa(arquivo, out carimbo);
					// Source maps are updated only after the grouped map is saved and only when it
					// has a Resultado. Their warnings are shown, but the save still returns true.
					if (agrupado.Resultado != null) { var aviso = AtualizarOrigens(agrupado, remover: false); if (aviso.Count > 0) { Mensagem.Show(this, "O consumo não foi gravado em todos os mapas de origem:\n\n" + string.Join("\n", aviso), "Encaixe agrupado", MessageBoxButton.OK, MessageBoxImage.Warning); } }
					return true;
				} catch (ConflitoDeGravacaoException conflito) {
					var quem = string.IsNullOrEmpty(conflito.AlteradoPor) ? "outra pessoa" : conflito.AlteradoPor;
					// Yes retries with forcar set to true and returns its result; No returns false
					// without saving.
					return Mensagem.Show(this, "O mapa agrupado foi alterado por " + quem + " depois de aberto.\n\nGravar mesmo assim? (as alterações da outra pessoa serão perdidas)", "BridaRix - Conflito", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes && salvar(true);
				} catch (Exception ex) { Mensagem.Erro(this, "Não foi possível gravar o mapa agrupado.", ex, null, "Encaixe agrupado"); return false; }
			};
			var janela = new FrmEncaixeDoMapa(agrupado, "Agrupado", fonte.Pecas, Materiais(), _encaixeNoCorel, tolerancia, limitePlaca, null, _saidas, () => salvar(false), fonte, ancoragem, tentativas, facaPadrao);
			// The callback reads the captured arquivo variable, so the reload uses the path from
			// the latest save.
			NavegadorDeJanelas.Abrir(janela, this, () => Carregar(arquivo, aoTerminar)); // ao voltar, recarrega o mapa
		}

		private void btnEncaixeEmLote_Click(object sender, RoutedEventArgs e) {
			// The second argument is passed as null.
			EncaixarEmLote(Selecionados, null);
		}
	}
}
