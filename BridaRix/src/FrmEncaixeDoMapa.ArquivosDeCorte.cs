/*
 * Finds the nesting layout for the current map and turns each of its pages into a cutting file for
 * the export filter chosen in the window. The layout is cached in _layout, or read from the JSON
 * file whose path the map result holds. GerarArquivosDeCorte builds the page list, checks it
 * against the PCP data, confirms with the user and reads piece geometry once for all pages. It
 * then writes one cutting file plus a QR label per page. Finally it replaces the matching entries
 * in _mapa.Resultado.ArquivosDeCorte and saves the map. A failing page becomes a warning instead
 * of stopping the run, and batch mode (_lote) collects warnings instead of showing dialogs.
 */
using Corel.Interop.VGCore;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BridaRix
{
    public partial class FrmEncaixeDoMapa : System.Windows.Window
    {
        /// <summary>
        /// O layout do encaixe nesta sessão: o que já está carregado ou o que reabriu o arquivo no disco.
        /// </summary>
        private LayoutDoEncaixe LayoutAtual()
        {
            // A cached layout is returned at once, so the file is parsed at most once per session
            // unless a read fails and leaves the cache null.
            if (_layout != null)
            {
                return _layout;
            }
            // With no result or no recorded file name, the path is null and the method returns
            // null, the same as when the file is missing.
            string arquivo = _mapa.Resultado?.ArquivoDoEncaixe;
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
            {
                return null;
            }
            try
            {
                // The length limit is raised to int.MaxValue so large layouts are not rejected by
                // the serializer's default maximum JSON length.
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                _layout = js.Deserialize<LayoutDoEncaixe>(File.ReadAllText(arquivo, System.Text.Encoding.UTF8));
                // If the JSON has no Paginas, this log line throws on Paginas.Count. The catch
                // below then clears the cache and the caller gets null.
                Registro.Linha("layout lido de " + arquivo + ": " + (_layout?.Paginas.Count) + " página(s), " + _layout?.Paginas.Sum(pg => pg.Copias.Count) + " cópia(s)");
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and turned into a null layout, which callers
                // treat as "no nesting calculated".
                Registro.Erro("ler o layout do encaixe", ex);
                _layout = null;
            }
            return _layout;
        }

        #region Gerar os arquivos de corte no próprio

        /// <summary>
        /// Gera os arquivos de corte direto do encaixe. O filtro dá o formato e a máquina.
        /// </summary>
        /// <param name="automatico">Sem o "Tem certeza que quer…?" antes.</param>
        private int GerarArquivosDeCorte(bool automatico, string soCodigo = null)
        {
            // The selected filter supplies the output format and, through MaquinaEscolhida, the
            // machine. Without one nothing can be generated.
            OpcaoDeFiltro opcao = cmbFiltroDeCorte.SelectedItem as OpcaoDeFiltro;
            if (opcao == null)
            {
                // When Lote returns true the method quits with 0 and no dialog. Otherwise the user
                // is told to pick a filter.
                if (Lote("sem filtro de exportação"))
                {
                    return 0;
                }
                Mensagem.Show(this, "Escolha o filtro de exportação (crie um em Exportar Peças, se ainda não houver).",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return 0;
            }

            LayoutDoEncaixe layout = LayoutAtual();
            // Alternative pages are appended after the main pages in a new layout object, so the
            // cached _layout list is not changed. Page indices, and therefore file names, continue
            // past the main pages.
            if (layout?.Alternativas?.Count > 0)
            {
                layout = new LayoutDoEncaixe
                {
                    Versao = layout.Versao,
                    Mapa = layout.Mapa,
                    Talao = layout.Talao,
                    ModeloNoDesenho = layout.ModeloNoDesenho,
                    CalculadoEm = layout.CalculadoEm,
                    Paginas = layout.Paginas.Concat(layout.Alternativas).ToList(),
                    Referencias = layout.Referencias,
                    Contornos = layout.Contornos
                };
            }

            // Limits the run to the pages of one material code, compared without case. If no page
            // matches, the user is informed and 0 is returned.
            if (layout != null && !string.IsNullOrWhiteSpace(soCodigo))
            {
                List<PaginaDoLayout> soMaterial = layout.Paginas.Where(pg =>
                    string.Equals(pg.Codigo, soCodigo, StringComparison.OrdinalIgnoreCase)).ToList();
                if (soMaterial.Count == 0)
                {
                    Mensagem.Show(this,
                        "O encaixe gravado não tem montagem do material " + soCodigo
                        + " (calculado só por faca, ou fora do encaixe ativo).",
                        "Arquivo do encaixe", MessageBoxButton.OK, MessageBoxImage.Information);
                    return 0;
                }
                layout = new LayoutDoEncaixe
                {
                    Versao = layout.Versao,
                    Mapa = layout.Mapa,
                    Talao = layout.Talao,
                    ModeloNoDesenho = layout.ModeloNoDesenho,
                    CalculadoEm = layout.CalculadoEm,
                    Paginas = soMaterial,
                    Referencias = layout.Referencias,
                    Contornos = layout.Contornos
                };
            }
            // The generate button is disabled while there is nothing to generate, whether the
            // layout is missing or has no pages.
            if (layout == null || layout.Paginas.Count == 0)
            {
                btnGerarArquivos.IsEnabled = false;
                if (Lote("sem encaixe por material para gerar arquivos"))
                {
                    return 0;
                }
                Mensagem.Show(this, "Não há encaixe calculado para este mapa (com \"Encaixe por material\"). Calcule o encaixe.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return 0;
            }

            // The distinct material codes of the pages (case-insensitive) are checked against the
            // PCP data. A false result aborts with 0.
            if (!DadosConferemComOPcp(new HashSet<string>(layout.Paginas.Select(pg => pg.Codigo), StringComparer.OrdinalIgnoreCase), "gerar os arquivos de corte"))
            {
                return 0;
            }

            Domain.FiltroDeExportacao filtro = opcao.Filtro;
            // An empty format in the filter defaults to DXF.
            string formato = string.IsNullOrEmpty(filtro.Formato) ? "DXF" : filtro.Formato;
            string maquina = MaquinaEscolhida(filtro, formato);
            string extensao, pasta;
            // Looking up the extension and the machine's folder may throw. Either failure ends the
            // run before any file is touched.
            try
            {
                extensao = _saidas.Exportacao.ExtensaoDoFormato(formato);
                pasta = PastaDeCortesPara(maquina);
            }
            catch (Exception ex)
            {
                if (Lote("não foi possível preparar os arquivos de corte: " + ex.Message)) return 0;
                Mensagem.Erro(this, "Não foi possível preparar os arquivos de corte.", ex);
                return 0;
            }

            string baseDoNome = Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(_mapa.Mapa));

            // Paths line up with layout.Paginas by index, and the generation loop below relies on
            // caminhos[i] belonging to Paginas[i]. For example, base "M10", code "X" and extension
            // "dxf" give "<pasta>\M10-X.dxf".
            List<string> caminhos = layout.Paginas.Select((pg, i) =>
                Path.Combine(pasta, baseDoNome + "-" + CodigoDaPagina(pg.Codigo, i) + "." + extensao)).ToList();
            // Files that already exist are only counted for the prompt; they are overwritten
            // without a further question.
            List<string> jaExistem = caminhos.Where(File.Exists).ToList();

            // The confirmation text gains a section for alternatives, stock remnants, fold options
            // and complementary cuts only when at least one page has that property. It ends with a
            // note on existing files.
            string pergunta = string.Format("Gerar {0} arquivo(s) {1} com o filtro \"{2}\" para a máquina {3}, em:\n{4}\n\n",
                    caminhos.Count, formato, filtro.Nome, maquina, pasta)
                + string.Join("\n", caminhos.Select(Path.GetFileName))
                + (layout.Paginas.Any(pg => pg.Alternativa) ? "\n\nEnfesto: " + string.Join(", ", layout.Paginas.Where(pg => pg.Alternativa).Select(pg => pg.Codigo)) + " - o arquivo tem as peças de UMA placa; a máquina corta todas de uma vez." : "")
                + (layout.Paginas.Any(pg => pg.Retalho != null) ? "\n\nRetalhos do almoxarifado: " + string.Join(", ", layout.Paginas.Where(pg => pg.Retalho != null).Select(pg => pg.Codigo)) + " - separe os retalhos no almoxarifado e corte-os no tamanho das placas (o arquivo tem o tamanho da placa)." : "")
                + (layout.Paginas.Any(pg => pg.Dobra != null) ? "\n\nDuas opções de corte: " + string.Join(", ", layout.Paginas.Where(pg => pg.Dobra != null).Select(pg => pg.Codigo).Distinct(StringComparer.OrdinalIgnoreCase)) + " - \"_completo\" = tudo no rolo; os outros = placas de retalho + rolo do restante. A mesa corta UMA opção." : "")
                + (layout.Paginas.Any(pg => pg.Complementar) ? "\n\nCorte complementar (1 camada, quantidade exata): " + string.Join(", ", layout.Paginas.Where(pg => pg.Complementar).Select(pg => pg.Codigo)) + " - cortar DEPOIS do enfesto, com uma placa só." : "")
                + "\n\nEncaixe calculado em " + layout.CalculadoEm + ". "
                + (_agrupado != null
                    ? "As peças são lidas do desenho de cada modelo (o add-in abre os desenhos no Corel)."
                    : "As peças são lidas do desenho do modelo (ele precisa estar aberto).")
                + (jaExistem.Count > 0 ? string.Format("\n\n{0} arquivo(s) já existe(m) e será(ão) substituído(s).", jaExistem.Count) : "");

            // In automatic mode the prompt is skipped. Otherwise anything but OK returns 0.
            if (!automatico && Mensagem.Show(this, pergunta, "Arquivos de corte", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return 0;
            }

            Registro.Secao(string.Format("GERAR ARQUIVOS DE CORTE (próprio): filtro '{0}' · {1} · textos '{2}' · {3} arquivo(s)",
                filtro.Nome, formato, filtro.TextosComo, caminhos.Count));
            Registro.Memoria("antes de gerar");

            var gerados = new List<ArquivoDeCorteGerado>();
            var avisos = new List<string>();
            // The elapsed time feeds the final progress text.
            var sw = Stopwatch.StartNew();
            try
            {
                // The wait cursor is always reset in the finally block, even when reading geometry
                // throws.
                Mouse.OverrideCursor = Cursors.Wait;
                txtProgresso.Text = "Lendo as peças do desenho do modelo...";

                // Geometry is read once for the distinct piece codes (c.P) of every copy on every
                // page, compared without case, and then shared by all pages.
                List<string> codigosDoLayout = layout.Paginas.SelectMany(pg => pg.Copias).Select(c => c.P)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // With _agrupado set, pieces come from each model's drawing; otherwise they come
                // from the drawing open in Corel. Both readers classify shapes with the same
                // filter and tolerance and append to the same warning list.
                Dictionary<string, GeometriaDaPeca> geometria = _agrupado != null
                    ? _agrupado.LerGeometria(codigosDoLayout, shapes => _saidas.Exportacao.ClassificarFormas(shapes, filtro), ToleranciaDoArquivoMm, avisos, Registro)
                    : _corel.LerGeometriaParaCorte(codigosDoLayout, shapes => _saidas.Exportacao.ClassificarFormas(shapes, filtro), ToleranciaDoArquivoMm, avisos, Registro);
                Registro.Memoria(string.Format("{0} peça(s) lida(s)", geometria.Count));

                // As miniaturas das peças na pasta de produção. Falha aqui nunca impede o corte.
                if (_saidas?.Producao != null)
                {
                    try
                    {
                        int gravadas = new MiniaturasDasPecasService(_saidas.Producao)
                            .Gravar(geometria, _agrupado != null ? _agrupado.Pecas : _pecas);
                        Registro.Linha(string.Format("miniaturas das peças: {0} gravada(s)", gravadas));
                    }
                    catch (Exception ex)
                    {
                        Registro.Erro("gravar as miniaturas das peças", ex);
                    }
                }

                // The flag is handed to the writer for every page.
                bool converterTextos = string.Equals(filtro.TextosComo, "Manter como texto", StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < layout.Paginas.Count; i++)
                {
                    PaginaDoLayout pagina = layout.Paginas[i];
                    string codigoDaPagina = CodigoDaPagina(pagina.Codigo, i);
                    // Each page has its own try, so one failing page only adds a warning and is
                    // left out of gerados while the others continue.
                    try
                    {
                        txtProgresso.Text = "Gerando " + Path.GetFileName(caminhos[i]) + "...";
                        // The file is written first, and its size is read from disk afterwards for
                        // the log.
                        ResumoDoArquivoDeCorte resumo = EscritorDeArquivoDeCorte.Gerar(pagina, geometria,
                            formato, converterTextos, caminhos[i], layout.Referencias);
                        Registro.Linha(string.Format("{0}: {1} cópia(s), {2} sem geometria, {3} linha(s), ",
                            codigoDaPagina, resumo.Copias, resumo.CopiasSemGeometria, resumo.Linhas)
                            + string.Format("{0} texto(s), {1} ponto(s), {2} KB", resumo.Textos, resumo.Pontos, new FileInfo(caminhos[i]).Length / 1024)
                            + (resumo.Canetas.Count > 0
                                ? " · canetas " + string.Join(" ", resumo.Canetas.Select(c => c.Key + "=" + c.Value))
                                : ""));
                        avisos.AddRange(resumo.Avisos.Select(aviso => codigoDaPagina + ": " + aviso));
                        // More than one pen entry means the PLT colours map to several pens, which
                        // is reported as a warning for that page.
                        if (resumo.Canetas.Count > 1)
                        {
                            avisos.Add(codigoDaPagina + ": canetas do PLT por cor - " + string.Join(", ", resumo.Canetas.Select(c => c.Key + "=" + c.Value)));
                        }

                        // Um QR code por arquivo, ao lado do que vai para a máquina.
                        string qrCode = null;
                        // A QR failure is logged and warned. The page still counts as generated,
                        // with QrCode left null.
                        try
                        {
                            string destinoAoLado = EtiquetaQr.CaminhoAoLado(caminhos[i]);
                            string materialNome = caminhos[i];
                            List<string> qrLinhas = new List<string>();
                            qrLinhas.Add(ModeloParaArquivos + " · mapa " + _mapa.Mapa + " · talão " + _mapa.Talao);
                            qrLinhas.Add("Material " + pagina.Codigo + " " + pagina.Material);
                            // The third label line starts with the alternative prefix, then takes
                            // the first case that applies: remnant, complementary cut, fold, or
                            // plain multi-layer spread. For example, remnant "R7", part "1/2" and
                            // 3 layers give "RETALHO R7 (almoxarifado, parte 1 de 2 do retalho …,
                            // ENFESTO 3 camadas) · placa …".
                            qrLinhas.Add((pagina.Alternativa ? "OPÇÃO COMPLETA NO ROLO (ou as placas) · " : "")
                                + (pagina.Retalho != null
                                    ? "RETALHO " + pagina.Retalho + " (almoxarifado"
                                      + (pagina.ParteDoRetalho != null
                                          ? ", parte " + pagina.ParteDoRetalho.Replace("/", " de ")
                                            + " do retalho " + pagina.MedidasDoRetalho
                                          : "")
                                      + (pagina.Camadas > 1 ? $", ENFESTO {pagina.Camadas} camadas" : "")
                                      + ") · "
                                    : pagina.Complementar ? "CORTE COMPLEMENTAR · 1 camada · "
                                    : pagina.Dobra != null ? $"ENFESTO EM DOBRA {pagina.Camadas} camadas · PLACA {pagina.Dobra.Replace("/", " DE ")} · "
                                    : pagina.Camadas > 1 ? $"ENFESTO {pagina.Camadas} camadas · " : "")
                                + "placa " + pagina.LarguraMm.ToString("0", PtBr) + " × " + pagina.ComprimentoMm.ToString("0", PtBr) + " mm");
                            qrLinhas.Add(resumo.Copias.ToString("N0", PtBr) + " peça(s) por placa · " + formato + " · " + maquina + " · filtro " + filtro.Nome);
                            qrLinhas.Add(Path.GetFileName(caminhos[i]));
                            // The label stamp uses local time and the Windows user name.
                            qrLinhas.Add("gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " por " + Environment.UserName);
                            qrCode = EtiquetaQr.Gravar(destinoAoLado, materialNome, qrLinhas);
                            Registro.Linha(codigoDaPagina + ": QR code gravado em " + qrCode);
                        }
                        catch (Exception ex)
                        {
                            Registro.Erro("gravar o QR code de " + codigoDaPagina, ex);
                            avisos.Add(codigoDaPagina + ": QR code não gravado (" + ex.Message + ").");
                        }

                        // Remnant width and length fall back to the plate size when they are not
                        // positive. Remnant layers are at least 1, and non-remnant pages get 0 for
                        // every remnant number. Cut metrics are rounded to 0.1 mm and stay null
                        // when the writer returned none.
                        gerados.Add(new ArquivoDeCorteGerado { Codigo = codigoDaPagina, Formato = formato, Maquina = maquina, Caminho = caminhos[i],
                            Complementar = pagina.Complementar,
                            Retalho = pagina.Retalho,
                            RetalhoLarguraMm = pagina.Retalho == null ? 0 : (pagina.RetalhoLarguraMm > 0 ? pagina.RetalhoLarguraMm : pagina.LarguraMm),
                            RetalhoComprimentoMm = pagina.Retalho == null ? 0 : (pagina.RetalhoComprimentoMm > 0 ? pagina.RetalhoComprimentoMm : pagina.ComprimentoMm),
                            RetalhoFisico = pagina.RetalhoFisico,
                            RetalhoParte = pagina.ParteDoRetalho,
                            RetalhoCamadas = pagina.Retalho != null ? Math.Max(1, pagina.Camadas) : 0,
                            RetalhoSobraMm = pagina.Retalho != null ? pagina.RetalhoSobraMm : 0,
                            Dobra = pagina.Dobra,
                            Alternativa = pagina.Alternativa,
                            QrCode = qrCode,
                            GeradoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            CorteMm = resumo.Metricas == null ? (double?)null : Math.Round(resumo.Metricas.CorteMm, 1),
                            DeslocamentoMm = resumo.Metricas == null ? (double?)null : Math.Round(resumo.Metricas.DeslocamentoMm, 1),
                            Inicios = resumo.Metricas?.Inicios });
                    }
                    catch (Exception ex)
                    {
                        Registro.Erro("gerar o arquivo de " + codigoDaPagina, ex);
                        avisos.Add(codigoDaPagina + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // An outer failure, such as reading geometry, stops all remaining pages. Files
                // already in gerados are still recorded below.
                Registro.Erro("gerar os arquivos de corte", ex);
                avisos.Add(ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // The map result is only updated when at least one file was produced, so earlier
            // entries survive a run where every page failed.
            if (gerados.Count > 0)
            {
                if (_mapa.Resultado != null)
                {
                    foreach (ArquivoDeCorteGerado novo in gerados)
                    {
                        // For each new file, older entries with the same code whose full path
                        // matches no new file of that code have their file deleted. The deletion
                        // helper returns a warning text or null. ToList snapshots the matches
                        // before the list is changed below.
                        foreach (ArquivoDeCorteGerado antigo in _mapa.Resultado.ArquivosDeCorte.Where(a => string.Equals(a.Codigo, novo.Codigo, StringComparison.OrdinalIgnoreCase)).ToList())
                        {
                            if (!gerados.Any(g => string.Equals(g.Codigo, antigo.Codigo, StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFullPath(g.Caminho), Path.GetFullPath(antigo.Caminho), StringComparison.OrdinalIgnoreCase)))
                            {
                                string avisoApagar = FilaDeCorteService.ApagarArquivoSubstituido(antigo, novo.Caminho);
                                if (avisoApagar != null)
                                {
                                    avisos.Add(avisoApagar);
                                }
                            }
                        }
                        // Every entry with the code is dropped before the new one is added, so
                        // re-generating a code replaces its record instead of duplicating it.
                        _mapa.Resultado.ArquivosDeCorte.RemoveAll(a => string.Equals(a.Codigo, novo.Codigo, StringComparison.OrdinalIgnoreCase));
                        _mapa.Resultado.ArquivosDeCorte.Add(novo);
                    }
                    // The updated result is saved with the map.
                    TentarGravarMapa();
                }
                RegistrarEvento("ArquivosDeCorteGerados", string.Format("Mapa {0} - {1} arquivo(s) {2} para a máquina {3}: ", _mapa.Mapa, gerados.Count, formato, maquina)
                    + string.Join(", ", gerados.Select(g => g.Caminho)));

                RegistrarEconomiaDeChapa(formato);
            }

            // The step indicators are refreshed even when nothing was generated.
            AtualizarPassos();
            txtProgresso.Text = string.Format("{0} arquivo(s) de corte gerado(s) em {1}.", gerados.Count,
                Duracao(sw.Elapsed.TotalSeconds));

            string texto = gerados.Count > 0
                ? string.Format("{0} arquivo(s) gerado(s) em:\n{1}\n\n", gerados.Count, pasta)
                  + string.Join("\n", gerados.Select(g => Path.GetFileName(g.Caminho)))
                : "Nenhum arquivo foi gerado.";
            if (avisos.Count > 0)
            {
                // The dialog lists at most 12 warnings. With 15 warnings it shows 12 and "... e
                // mais 3.", while the log below still gets all 15.
                texto += "\n\nAvisos:\n" + string.Join("\n", avisos.Take(12))
                    + (avisos.Count > 12 ? string.Format("\n... e mais {0}.", avisos.Count - 12) : "");
            }
            Registro.Linha(string.Format("arquivos de corte: {0} gerado(s), {1} aviso(s)", gerados.Count, avisos.Count));
            foreach (string aviso in avisos)
            {
                Registro.Linha("    aviso: " + aviso);
            }
            // In a batch, only the first 8 warnings join the batch list and no dialog appears. In
            // automatic mode outside a batch, the dialog only appears for warnings or when nothing
            // was generated.
            if (_lote != null)
            {
                _avisosDoLote.AddRange(avisos.Take(8));
            }
            else if (!automatico || avisos.Count > 0 || gerados.Count == 0)
            {
                Mensagem.Show(this, texto, "Arquivos de corte", MessageBoxButton.OK,
                    avisos.Count > 0 || gerados.Count == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            // Returns the number of files produced; every early exit above returns 0.
            return gerados.Count;
        }

        #endregion
    }
}
