/*
 * Tests the production services against a working directory set up in a temporary folder. It
 * covers the PCP spreadsheet and pasted-text importers, the yield sheet writer, and the map
 * lifecycle from pending to cut and back. It also covers the cutting queue with start, write-off
 * and undo, the offcut and leftover-piece stocks, losses covered from those stocks, the panel
 * page, the material register, personalized grids and the sheet savings history. The constructor
 * configures DiretorioDeTrabalhoService and builds its folders before the map service and the
 * production folders are derived from it. Planilha writes minimal .xlsx files by hand, and Mapa
 * and ArquivoDeCorte build the fixtures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using Xunit;

namespace BridaRix.Tests
{
    // A Produção (e a sequência do terminal de corte): importação do PCP, ciclo do mapa, fila de corte, estoques, perdas e
    // painel, numa pasta de produção temporária com o config.json do diretório de trabalho.
    [Collection(PastaDeDadosTemporaria.Colecao)]
    public class ProducaoTests : IDisposable
    {
        readonly string _trabalho = PastaDeDadosTemporaria.NovaPasta("producao");
        readonly DiretorioDeTrabalhoService _diretorio = new DiretorioDeTrabalhoService();
        readonly MapasDeCorteService _mapas;
        readonly PastasDaProducao _producao;

        public ProducaoTests()
        {
            // The path is set and the structure created first, because the map service and
            // PastasDaProducao.Do are both built from the configured directory.
            _diretorio.DefinirCaminho(_trabalho);
            _diretorio.InicializarEstrutura();
            _mapas = new MapasDeCorteService(null, _diretorio);
            _producao = PastasDaProducao.Do(_diretorio);
        }

        public void Dispose() => PastaDeDadosTemporaria.Apagar(_trabalho);

        // Uma planilha .xlsx mínima, com as células como texto em linha (números como valor, "=..." como fórmula).
        static void Planilha(string caminho, params string[][] linhas)
        {
            // An .xlsx file is a zip of XML parts; only the workbook, its relationships and one
            // sheet are written.
            using (var zip = ZipFile.Open(caminho, ZipArchiveMode.Create))
            {
                void Entrada(string nome, string xml)
                {
                    // Writes UTF-8 without a byte order mark.
                    using (var w = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false))) w.Write(xml);
                }
                const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                // Declares one sheet named Mapas, linked through rId1 to worksheets/sheet1.xml.
                Entrada("xl/workbook.xml", "<workbook xmlns=\"" + ns + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Mapas\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Entrada("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                var dados = new StringBuilder();
                for (var l = 0; l < linhas.Length; l++)
                {
                    dados.Append("<row r=\"" + (l + 1) + "\">");
                    for (var c = 0; c < linhas[l].Length; c++)
                    {
                        var texto = linhas[l][c];
                        // Empty cells are left out but still advance the column, so {"Tamanho",
                        // "", "36"} puts 36 in column C.
                        if (string.IsNullOrEmpty(texto)) continue;
                        // The cell reference uses a single letter, A for the first column; the
                        // sheets written here use at most six columns.
                        var r = (char)('A' + c) + (l + 1).ToString();
                        // A leading "=" marks a formula, which is written without it. Text that
                        // parses as an invariant number becomes a value, so "0.5" is numeric while
                        // "1,25" stays an inline string. Anything else is escaped inline text.
                        dados.Append(texto.StartsWith("=") ? "<c r=\"" + r + "\"><f>" + texto.Substring(1) + "</f></c>"
                            : double.TryParse(texto, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                            ? "<c r=\"" + r + "\"><v>" + texto + "</v></c>"
                            : "<c r=\"" + r + "\" t=\"inlineStr\"><is><t>" + System.Security.SecurityElement.Escape(texto) + "</t></is></c>");
                    }
                    dados.Append("</row>");
                }
                Entrada("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + ns + "\"><sheetData>" + dados + "</sheetData></worksheet>");
            }
        }

        [Fact]
        public void Importacao_LeAPlanilhaDoPcpEOTextoColado()
        {
            var caminho = Path.Combine(_trabalho, "pcp.xlsx");
            // Dates are spreadsheet serial numbers, and the last value in the pairs row (60) is
            // the total of pairs.
            Planilha(caminho,
                new[] { "Costura", "Data Corte -", "46000", "Marca -", "Bria" },
                new[] { "Produto -", "Sandália AJ1" },
                new[] { "Mapa -", "613689", "28" },
                new[] { "Talão Nº -", "600011" },
                new[] { "Tamanho", "36", "37", "38" },
                new[] { "Pares", "10", "20", "30", "60" },
                new[] { "Código", "Material", "Faca", "Consumo" },
                new[] { "CV01", "Couro vaqueta", "GASPEA 2X1", "1,25", "ML" },
                new[] { "FO02", "Forro", "FORRO", "0.5", "M2" },
                new[] { "Data de Emissão -", "46001" });

            var importado = Assert.Single(ImportacaoDeMapaExcel.Ler(caminho));

            var mapa = importado.Mapa;
            // Map 613689 with sheet 28 becomes "613.689/28", and the talão gets the same thousands
            // dot.
            Assert.Equal(("613.689/28", "600.011", "Costura", "Bria"), (mapa.Mapa, mapa.Talao, mapa.Setor, mapa.Marca));
            Assert.Equal(new[] { "36:10", "37:20", "38:30" }, mapa.Grade.Select(g => g.Numeracao + ":" + g.Pares));
            Assert.Equal(60, mapa.TotalDeParesDoPcp);
            // "GASPEA 2X1" gives 2 pieces per pair.
            Assert.Equal(2, mapa.Itens[0].PecasPorPar);
            Assert.Equal((1.25, "ML"), (mapa.Itens[0].ConsumoPcp, mapa.Itens[0].Unidade));
            // At least one import warning mentions NX1.
            Assert.Contains(importado.Avisos, a => a.Contains("NX1"));

            // Pares uma coluna à esquerda dos tamanhos, o primeiro sem tamanho acima: lidos na coluna seguinte.
            var deslocada = Path.Combine(_trabalho, "deslocada.xlsx");
            // Here the pairs row starts one column to the left of the sizes.
            Planilha(deslocada, new[] { "Costura", "Data Corte -", "46000" }, new[] { "Tamanho", "", "36", "37", "38" }, new[] { "Pares", "10", "20", "30", "60" });
            var corrigido = Assert.Single(ImportacaoDeMapaExcel.Ler(deslocada)).Mapa;
            Assert.Equal(new[] { "36:10", "37:20", "38:30" }, corrigido.Grade.Select(g => g.Numeracao + ":" + g.Pares));

            var xls = Path.Combine(_trabalho, "antigo.xls");
            File.WriteAllText(xls, "");
            // The old .xls format is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ImportacaoDeMapaExcel.Ler(xls));

            // The item line yields the code, the material, 2 pieces per pair from 2X1 and a
            // consumption of 1.25, while the header line is ignored.
            var itens = LeitorDeTextoDoMapa.LerItens("1020  Couro vaqueta  GASPEA 2X1  1,250 ML\ncabeçalho qualquer");
            var item = Assert.Single(itens.Lidos);
            Assert.Equal(("1020", "Couro vaqueta", 2, 1.25), (item.Codigo, item.Material, item.PecasPorPar.Value, item.ConsumoPcp));
            Assert.Single(itens.Ignoradas);
            // The first line holds sizes and the second holds pairs; the trailing 30 is the total
            // 10 + 12 + 8 and is not read as pairs.
            var grade = LeitorDeTextoDoMapa.LerGrade("34 35 36\n10 12 8 30");
            Assert.Equal(new[] { 10, 12, 8 }, grade.Lidos.Select(g => g.Pares));
        }

        [Fact]
        public void Rendimento_LancarInsereLinhasSemMexerNaOutraAba()
        {
            var caminho = Path.Combine(_trabalho, "rendimento.xlsx");
            // Row 2 has a formula over its own row, and row 3 is a TOTAL row that refers to the
            // Dados sheet.
            Planilha(caminho,
                new[] { "Obs", "Mapa", "Material", "Consumo Mapa", "Real", "Soma" },
                new[] { "", "1", "Couro", "5", "4", "=SUM(B2:E2)" },
                new[] { "TOTAL", "", "", "", "=Dados!B5" });
            // A aba Dados, um nome nela e a mesclagem na linha do TOTAL.
            using (var zip = ZipFile.Open(caminho, ZipArchiveMode.Update))
                foreach (var (parte, de, para) in new[] {
                    ("xl/workbook.xml", "</sheets>", "<sheet name=\"Dados\" sheetId=\"2\" r:id=\"rId2\"/></sheets><definedNames><definedName name=\"Lista\">Dados!$A$5:$A$9</definedName></definedNames>"),
                    ("xl/worksheets/sheet1.xml", "</sheetData>", "</sheetData><mergeCells count=\"1\"><mergeCell ref=\"A3:B3\"/></mergeCells>") })
                {
                    // Each part is read, deleted and written again with the edited XML.
                    string xml;
                    using (var r = new StreamReader(zip.GetEntry(parte).Open())) xml = r.ReadToEnd();
                    zip.GetEntry(parte).Delete();
                    using (var w = new StreamWriter(zip.CreateEntry(parte).Open())) w.Write(xml.Replace(de, para));
                }

            var lancamentos = new[] { "2", "3" }.Select(m => new PlanilhaDeRendimento.Lancamento { Mapa = m, Material = "Couro" }).ToList();
            // Two launches each create one new row.
            Assert.Equal(2, PlanilhaDeRendimento.Lancar(caminho, lancamentos).LinhasCriadas);

            string Parte(string nome)
            {
                using (var zip = ZipFile.OpenRead(caminho))
                using (var r = new StreamReader(zip.GetEntry(nome).Open())) return r.ReadToEnd();
            }
            var aba = Parte("xl/worksheets/sheet1.xml");
            // The existing formula on row 2 is left unchanged.
            Assert.Contains(">SUM(B2:E2)<", aba);
            Assert.Contains(">Dados!B5<", aba);
            // The TOTAL row's merge moved from A3:B3 to A5:B5, two rows down, because the new rows
            // go in before the total.
            Assert.Contains("\"A5:B5\"", aba);
            // The defined name pointing at the other sheet is left as it was.
            Assert.Contains(">Dados!$A$5:$A$9<", Parte("xl/workbook.xml"));
        }

        /// <summary>
        /// Builds knife F1 2X1 with 2 pieces per pair and 12 pairs of size 38.
        /// </summary>
        MapaDeCorte Mapa(string numero) => new MapaDeCorte
        {
            Mapa = numero, Talao = "T" + numero, Modelo = "AJ1",
            Grade = new List<ItemDaGrade> { new ItemDaGrade { Numeracao = 38, Pares = 12 } },
            Itens = new List<ItemDoMapa> { new ItemDoMapa { Codigo = "CV01", Material = "Couro", Faca = "F1 2X1", PecasPorPar = 2, Unidade = "ML", ConsumoPcp = 1.2 } }
        };

        // Um arquivo de corte gerado na pasta da máquina, com as métricas gravadas.
        ArquivoDeCorteGerado ArquivoDeCorte(string nome, string maquina)
        {
            // The cut file goes into the pending folder of its machine, Mesa or Laser. Its cut
            // length, travel and start count drive the time estimates.
            var pasta = maquina == "Mesa" ? _producao.CortesPendentesMesa : _producao.CortesPendentesLaser;
            var caminho = Path.Combine(pasta, nome);
            File.WriteAllText(caminho, "0\nSECTION\n0\nEOF\n");
            return new ArquivoDeCorteGerado { Codigo = "CV01", Formato = "DXF", Maquina = maquina, Caminho = caminho, CorteMm = 3000, DeslocamentoMm = 600, Inicios = 10, GeradoEm = "2026-03-04 09:00:00" };
        }

        [Fact]
        public void Mapas_GravaLeMarcaCortadoReabreEExclui()
        {
            // A null path saves a new map into the pending maps folder; a second new map with the
            // same number is refused.
            var arquivo = _mapas.SalvarMapa(null, Mapa("810"), null, DateTime.MinValue, false);
            Assert.Equal(_producao.CaminhoMapasPendentes, Path.GetDirectoryName(arquivo));
            Assert.Throws<InvalidOperationException>(() => _mapas.SalvarMapa(null, Mapa("810"), null, DateTime.MinValue, false));

            // The read returns the file's write stamp, which a later save must present.
            var lido = _mapas.LerMapa(arquivo, out var carimbo);
            Assert.Equal("T810", lido.Mapa.Talao);
            lido.Mapa.Resultado = new ResultadoGravadoDoMapa { ArquivosDeCorte = { ArquivoDeCorte("Mapa-810-CV01.dxf", "Laser") } };
            // Saving with the stamp from the read succeeds.
            _mapas.SalvarMapa(null, lido.Mapa, arquivo, carimbo, false);
            // Outro computador gravou depois desta leitura: a gravação com o carimbo velho é recusada.
            File.SetLastWriteTimeUtc(arquivo, carimbo.AddSeconds(30));
            Assert.Throws<ConflitoDeGravacaoException>(() => _mapas.SalvarMapa(null, lido.Mapa, arquivo, carimbo, false));
            // Because the save was refused, there is still one pending, uncut map 810.
            Assert.Single(_mapas.ListarMapasDaProducao(), m => m.Numero == "810" && !m.Cortado);

            // Marking the map as cut moves it to the cut maps folder, moves its cut files to the
            // cut cuts folder, and sets CortadoEm.
            var cortado = _mapas.MarcarComoCortado(null, arquivo);
            Assert.False(File.Exists(arquivo));
            Assert.StartsWith(_producao.CaminhoMapasCortados, cortado.Arquivo);
            var mapaCortado = _mapas.LerMapa(cortado.Arquivo, out _).Mapa;
            Assert.NotNull(mapaCortado.CortadoEm);
            Assert.StartsWith(_producao.CaminhoCortesCortados, mapaCortado.Resultado.ArquivosDeCorte[0].Caminho);
            Assert.True(File.Exists(mapaCortado.Resultado.ArquivosDeCorte[0].Caminho));

            // Reopening returns the map to its pending path, clears CortadoEm and puts the cut
            // file back in the Laser folder.
            var reaberto = _mapas.Reabrir(null, cortado.Arquivo);
            Assert.Equal(arquivo, reaberto.Arquivo);
            var mapaReaberto = _mapas.LerMapa(arquivo, out _).Mapa;
            Assert.Null(mapaReaberto.CortadoEm);
            Assert.True(File.Exists(Path.Combine(_producao.CaminhoCortesLaser, "Mapa-810-CV01.dxf")));

            _mapas.ExcluirMapa(null, arquivo);
            Assert.DoesNotContain(_mapas.ListarMapasDaProducao(), m => m.Numero == "810");
        }

        [Fact]
        public void FilaDeCorte_MontaEstimaIniciaBaixaEDesfaz()
        {
            var mapa = Mapa("820");
            mapa.Resultado = new ResultadoGravadoDoMapa
            {
                Materiais = { new ResultadoGravadoDoMaterial { Codigo = "CV01", Material = "Couro", Camadas = 2 } },
                ArquivosDeCorte = { ArquivoDeCorte("Mapa-820-CV01.dxf", "Laser"), ArquivoDeCorte("Mapa-820-CV01-b.dxf", "Mesa") }
            };
            var arquivo = _mapas.SalvarMapa(null, mapa, null, DateTime.MinValue, false);
            var fila = new FilaDeCorteService(_diretorio);

            // A null machine lists every pending cut file, here one per machine.
            var itens = fila.Montar(null, out var avisos);
            Assert.Empty(avisos);
            Assert.Equal(2, itens.Count);
            var laser = Assert.Single(fila.Montar("Laser", out _));
            // O QR lido na máquina: o caminho gravado (com aspas) ou só o nome, sem separadores.
            Assert.Equal(laser.NomeDoArquivo, FilaDeCorteService.AcharPeloQr(itens, "\"C:\\Producao\\Cortes\\Laser\\Mapa-820-CV01.dxf\"").NomeDoArquivo);
            // Matching ignores case and accepts spaces where the name has dashes, so "mapa 820
            // cv01 b.DXF" finds Mapa-820-CV01-b.dxf, while a bare "dxf" matches nothing.
            Assert.Equal("Mapa-820-CV01-b.dxf", FilaDeCorteService.AcharPeloQr(itens, "mapa 820 cv01 b.DXF").NomeDoArquivo);
            Assert.Null(FilaDeCorteService.AcharPeloQr(itens, "dxf"));
            // The layers and the material come from the map's stored result for CV01.
            Assert.Equal((2, "Couro"), (laser.Camadas, laser.Material));
            // 3000 mm a 30 mm/s + 600 mm a 300 mm/s + 10 inícios × 0,3 s + 60 s de placa.
            Assert.Equal(165, laser.SegundosEstimados.Value, 6);
            // The estimate covers both files of the map: 271 seconds in all, 165 of them for the
            // Laser file.
            var estimativa = TemposDeCorteService.Estimar(new TemposDeCorteService(_diretorio).ObterOuPadrao(out _), mapa, _producao);
            Assert.Equal((2, 165 + 10 + 1 + 5 + 90), (estimativa.Arquivos, estimativa.Segundos));

            // The first start records the time and returns true; a second start on the same file
            // returns false along with the first time.
            Assert.True(fila.IniciarCorte(laser.ArquivoDoMapa, laser.NomeDoArquivo, out var iniciadoEm));
            Assert.False(fila.IniciarCorte(arquivo, laser.NomeDoArquivo, out var deNovo));
            Assert.Equal(iniciadoEm, deNovo);
            // Cancelling clears the start, so the file is listed again without IniciadoEm.
            fila.CancelarInicio(laser.ArquivoDoMapa, laser.NomeDoArquivo);
            Assert.Null(Assert.Single(fila.Montar("Laser", out _)).IniciadoEm);

            // The write-off stores the estimate passed in on the cut file, and one of the map's
            // two files is now done.
            var baixa = fila.Baixar(laser.ArquivoDoMapa, laser.NomeDoArquivo, laser.SegundosEstimados);
            Assert.Equal((2, 1, false), (baixa.ArquivosDoMapa, baixa.CortadosDoMapa, baixa.MapaCompleto));
            // The cut file leaves the Laser folder, and the queue is left with the Mesa file only.
            Assert.False(File.Exists(Path.Combine(_producao.CaminhoCortesLaser, laser.NomeDoArquivo)));
            Assert.Single(fila.Montar(null, out _));
            var baixado = _mapas.LerMapa(arquivo, out _).Mapa.Resultado.ArquivosDeCorte[0];
            Assert.Equal((true, 165d), (baixado.CortadoEm != null, baixado.SegundosEstimados.Value));

            // Undoing the write-off clears CortadoEm and brings the file back into the queue.
            fila.DesfazerBaixa(laser.ArquivoDoMapa, laser.NomeDoArquivo);
            Assert.Null(_mapas.LerMapa(arquivo, out _).Mapa.Resultado.ArquivosDeCorte[0].CortadoEm);
            Assert.True(File.Exists(Path.Combine(_producao.CaminhoCortesLaser, laser.NomeDoArquivo)));
            Assert.Equal(2, fila.Montar(null, out _).Count);

            fila.Baixar(arquivo, laser.NomeDoArquivo);
            // Once the last file is cut the map is complete, and its pending file is gone.
            Assert.True(fila.Baixar(arquivo, "Mapa-820-CV01-b.dxf").MapaCompleto);
            Assert.False(File.Exists(arquivo));
            Assert.Empty(fila.Montar(null, out _));

            // "Começar do mapa" 613689, as the Produção window saves it; the importer writes "613.689".
            var cfg = _diretorio.ObterConfiguracaoCompartilhada(out var atualizadoEm);
            (cfg.Producao ?? (cfg.Producao = new ConfiguracaoDaProducao())).MapaInicial = 613689;
            // Saves with the stamp just read.
            _diretorio.SalvarConfiguracaoCompartilhada(cfg, atualizadoEm, true);
            // The two imported maps straddle the starting number, and only 613.689 is at or after
            // 613689.
            foreach (var numero in new[] { "613.688", "613.689" })
            {
                var importado = Mapa(numero);
                importado.Resultado = new ResultadoGravadoDoMapa { ArquivosDeCorte = { ArquivoDeCorte("Mapa-" + numero + "-CV01.dxf", "Laser") } };
                _mapas.SalvarMapa(null, importado, null, DateTime.MinValue, false);
            }
            Assert.Equal("613.689", Assert.Single(fila.Montar(null, out _)).Mapa);
        }

        [Fact]
        public void Estoques_SobrasReservamEDevolvemERetalhosEntramESaem()
        {
            // Adds three right and two left leftovers of F1/CV01 in size 38.
            var sobras = new EstoqueDeSobrasService(_producao);
            sobras.Alterar(e => e.Somar("F1", "CV01", "Couro", "AJ1", "Gaspea", 38, 3, 2, "A1"));
            // Knife and code match despite case and spaces. The request is for 5 right and 1 left,
            // but only 3 right exist, so 3 right and 1 left are reserved.
            var reservadas = sobras.Alterar(e => e.ReservarParaMapa("g-1", "830",
                new[] { new SobraUsada { Faca = " f1 ", Codigo = "cv01", Numeracao = 38, Direito = 5, Esquerdo = 1 } }, "Ana"));
            Assert.Equal((3, 1), (reservadas[0].Direito, reservadas[0].Esquerdo));
            // What stays in stock is 0 right and 1 left.
            Assert.Equal((0, 1), (sobras.Ler().Achar("F1", "CV01", 38).Direito, sobras.Ler().Achar("F1", "CV01", 38).Esquerdo));
            // Returning the reservation puts back 3 + 1 = 4, bringing the total back to 5, and
            // both movements are recorded.
            Assert.Equal(4, sobras.Alterar(e => e.Devolver("g-1", "830", "Ana")));
            var estoque = sobras.Ler();
            Assert.Equal(5, estoque.Achar("F1", "CV01", 38).Total);
            Assert.Empty(estoque.Usos);
            Assert.Equal(new[] { "Reserva", "Devolução" }, estoque.Movimentos.Select(m => m.Tipo));

            var retalhos = new EstoqueDeRetalhosService(_producao);
            // With one 500 × 800 mm plate in stock, using it once succeeds and a second use finds
            // none left.
            retalhos.Substituir(new List<PlacaDeRetalho> { new PlacaDeRetalho { Codigo = "CV01", LarguraMm = 500, ComprimentoMm = 800, Quantidade = 1 } });
            Assert.True(retalhos.Usar("CV01", 500, 800, "830"));
            Assert.False(retalhos.Usar("CV01", 500, 800, "830"));
            // A 300 × 400 mm offcut comes in, and it becomes the only plate left.
            retalhos.EntrarSobra("CV01", 300, 400, "830");
            var placa = Assert.Single(retalhos.Ler().Placas);
            Assert.Equal((300d, 1), (placa.LarguraMm, placa.Quantidade));

            // Estoque de retalhos ilegível: o arquivo não passa a baixado, nem deixa de ser na devolução.
            File.WriteAllText(retalhos.Caminho, "{ x");
            var arquivo = new ArquivoDeCorteGerado { Codigo = "CV01", Retalho = "R1", RetalhoLarguraMm = 500, RetalhoComprimentoMm = 800 };
            // With the stock unreadable, using returns messages and leaves RetalhoBaixadoDoEstoque
            // false, and returning also gives messages and leaves it true.
            Assert.NotEmpty(EstoqueDeRetalhosService.UsarDosArquivos(_producao, new MapaDeCorte { Mapa = "830" }, new[] { arquivo }));
            Assert.False(arquivo.RetalhoBaixadoDoEstoque);
            arquivo.RetalhoBaixadoDoEstoque = true;
            Assert.NotEmpty(EstoqueDeRetalhosService.DevolverDosArquivos(_producao, new MapaDeCorte { Mapa = "830" }, new[] { arquivo }));
            Assert.True(arquivo.RetalhoBaixadoDoEstoque);
        }

        [Fact]
        public void Perdas_CobertasPeloEstoqueDeSobras()
        {
            var perdas = new PerdasDePecasService(_producao);
            var sobras = new EstoqueDeSobrasService(_producao);
            // Adds one right and one left leftover.
            sobras.Alterar(e => e.Somar("F1", "CV01", "Couro", "AJ1", "Gaspea", 38, 1, 1, "A1"));
            var inteira = new PerdaDePeca { Mapa = "840", Modelo = "AJ1", Faca = "F1", Codigo = "CV01", Numeracao = 38, Direito = 1, Quando = "2026-03-01 08:00:00" };
            var parcial = new PerdaDePeca { Mapa = "841", Modelo = "AJ1", Faca = "F1", Codigo = "CV01", Numeracao = 38, Direito = 1, Esquerdo = 2, Quando = "2026-03-02 08:00:00" };
            var semSobra = new PerdaDePeca { Mapa = "841", Modelo = "AJ1", Faca = "F9", Codigo = "CV01", Numeracao = 38, Direito = 1, Quando = "2026-03-02 08:00:00" };
            // Registers three losses: one right piece; one right and two left pieces; and one
            // piece on knife F9, which has no leftovers.
            perdas.Registrar(new[] { inteira, parcial, semSobra });

            // Coverage is handed out in order. The first loss takes the only right piece and is
            // complete, the second gets only the left piece and is partial, and F9 gets no entry.
            var coberturas = PerdasDePecasService.Coberturas(perdas.Pendentes(), sobras.Ler());
            Assert.Equal(new[] { "840:1/0:True", "841:0/1:False" }, coberturas.Select(c => c.Perda.Mapa + ":" + c.Direito + "/" + c.Esquerdo + ":" + c.Completa));
            // The loss is dated 1 March with a 3-day term, so it is due on 4 March; on 6 March it
            // is 2 days late, hence -2.
            Assert.Equal(-2, inteira.DiasParaOPrazo(3, new DateTime(2026, 3, 6)));

            // Replacing from stock closes the first loss and leaves the second with one right and
            // one left still pending, and the stock entry is used up.
            perdas.ReporDoEstoque(sobras, new[] { inteira.Id, parcial.Id }, "Ana");
            var depois = perdas.Ler().Perdas;
            Assert.Equal(PerdasDePecasService.Reposta, depois.Single(p => p.Id == inteira.Id).Situacao);
            Assert.Equal((1, 1, PerdasDePecasService.Pendente), depois.Where(p => p.Id == parcial.Id).Select(p => (p.Direito, p.Esquerdo, p.Situacao)).Single());
            Assert.Null(sobras.Ler().Achar("F1", "CV01", 38));
            // The partial loss and the F9 loss remain pending.
            Assert.Equal(2, perdas.Pendentes().Count);
        }

        [Fact]
        public void Painel_GravaAPaginaComOsDadosDaProducao()
        {
            var mapa = Mapa("850");
            mapa.Resultado = new ResultadoGravadoDoMapa { CalculadoEm = "2026-03-04 09:00:00", Materiais = { new ResultadoGravadoDoMaterial { Codigo = "CV01", LarguraMm = 1500, MlPcp = 1.2, MlCalculado = 1.1 } } };
            var lista = new List<MapaEncontrado> { new MapaEncontrado { Arquivo = "Mapa-850.json", Mapa = mapa }, new MapaEncontrado { Arquivo = "Mapa-851.json", Erro = "JSON inválido" } };

            // One computed map and one unreadable map file; the second is listed with state Erro.
            var dados = PainelDaProducaoService.MontarDados(lista, "Calçados Bria", 3, new DateTime(2026, 3, 4, 10, 0, 0));
            var caminho = PainelDaProducaoService.Gravar(dados, _producao);

            var html = File.ReadAllText(caminho);
            // Gravar replaces the data placeholder in the page with the JSON of the data.
            Assert.DoesNotContain("/*DADOS*/null/*FIM*/", html);
            Assert.Contains("\"empresa\":\"Calçados Bria\"", html);
            Assert.Contains("\"n\":\"850\"", html);
            Assert.Contains("\"calc\":1.1", html);
            Assert.Contains("\"est\":\"Erro\"", html);
            // The signature comes out the same for the same maps on a different date.
            Assert.Equal(dados.Assinatura, PainelDaProducaoService.MontarDados(lista, "Calçados Bria", 3, new DateTime(2026, 3, 5)).Assinatura);
        }
        [Fact]
        public void Materiais_IncorporaOsDosMapasERecusaGravacaoSobreOutra()
        {
            var materiais = new MateriaisService(_diretorio);
            // Both maps use CV01, so one new material comes in, flagged for configuration and
            // described by the item's material.
            var novos = materiais.IncorporarDosMapas(new[] { Mapa("860"), Mapa("861") });
            var novo = Assert.Single(novos);
            Assert.True(novo.PendenteDeConfiguracao);
            Assert.Equal("Couro", novo.Descricao);
            // A map whose materials are all registered already adds nothing.
            Assert.Empty(materiais.IncorporarDosMapas(new[] { Mapa("862") }));

            // Lookups ignore case, and an unknown code gives a default with a positive width and
            // cadastrado set to false.
            Assert.Equal("CV01", materiais.ObterOuPadrao("cv01", null, out var cadastrado).Codigo);
            Assert.True(cadastrado);
            Assert.True(materiais.ObterOuPadrao("ZZ9", "Outro", out cadastrado).LarguraMm > 0);
            Assert.False(cadastrado);

            var cadastro = materiais.Obter(out var carimbo);
            cadastro.Materiais[0].LarguraMm = 1400;
            // Salvar returns the new stamp; a save with an older stamp is refused, and the stored
            // width stays at 1400.
            var novoCarimbo = materiais.Salvar(cadastro, carimbo, false);
            Assert.Throws<ConflitoDeGravacaoException>(() => materiais.Salvar(cadastro, novoCarimbo.AddSeconds(-30), false));
            Assert.Equal(1400, materiais.Obter(out _).Buscar("CV01").LarguraMm);
        }

        [Fact]
        public void GradePersonalizada_PuxaDoEstoqueReservaEDevolve()
        {
            var sobras = new EstoqueDeSobrasService(_producao);
            // Adds two right and three left leftovers on the map's knife, with no piece type.
            sobras.Alterar(e => e.Somar("F1 2X1", "CV01", "Couro", "AJ1", null, 38, 2, 3));
            var servico = GradePersonalizadaService.Criar(_mapas, _producao);
            var baseDoPcp = Mapa("870");

            var linhas = servico.MontarTabela(baseDoPcp, null);
            var linha = Assert.Single(linhas);
            // 12 pairs give 12 right and 12 left pieces on the PCP side.
            Assert.Equal((12, 12), (linha.PcpDireito, linha.PcpEsquerdo));
            // All 2 + 3 = 5 leftovers are pulled from stock.
            Assert.Equal(5, servico.PuxarDoEstoque(baseDoPcp, linhas));

            // In Descontar mode, saving reserves the 5 pulled leftovers and empties the stock.
            var gravado = servico.Gravar(baseDoPcp, linhas, ModoDaGradePersonalizada.Descontar, servico.NumeroSugerido(baseDoPcp), "sobras da semana", null, "Ana");

            Assert.True(File.Exists(gravado.Arquivo));
            Assert.True(GradePersonalizada.Eh(gravado.Mapa));
            Assert.Equal(5, gravado.Reservadas.Sum(r => r.Direito + r.Esquerdo));
            Assert.Empty(sobras.Ler().Sobras);
            // Returning gives the 5 leftovers back, and a personalized grid cannot be the base of
            // another table.
            Assert.Equal(5, servico.DevolverSobras(gravado.Mapa, "Ana"));
            Assert.Equal(5, sobras.Ler().Achar("F1 2X1", "CV01", 38).Total);
            Assert.Throws<InvalidOperationException>(() => servico.MontarTabela(gravado.Mapa, null));
        }

        [Fact]
        public void EconomiaDeChapa_RegistraPorMapaESomaNoResumo()
        {
            var sistema = EconomiaDeChapaService.PastaDoSistemaDe(_trabalho);
            var economia = new EconomiaDeChapaService();
            MaterialEconomizado Material(double pcp, double? calculado) => new MaterialEconomizado { Material = "Couro", LarguraMm = 1500, MlPcp = pcp, MlCalculado = calculado };

            economia.Registrar(sistema, "g-1", "880", "AJ1", "Laser", new DateTime(2026, 3, 4), new[] { Material(10, 9), Material(5, null) });
            // A second record for g-1 replaces the first, so only its 10 → 8.5 ML counts, and the
            // 5 ML material without a calculation drops out.
            economia.Registrar(sistema, "g-1", "880", "AJ1", "Laser", new DateTime(2026, 3, 4), new[] { Material(10, 8.5) });
            economia.Registrar(sistema, "g-2", "881", "AJ1", "Mesa", new DateTime(2026, 4, 1), new[] { Material(4, 4.5) });

            var resumo = economia.Resumo(sistema);
            // There are two maps. PCP ML is 10 + 4 = 14, the saving is (10 − 8.5) + (4 − 4.5) =
            // 1.5 − 0.5 = 1, and 1 ML × 1.5 m width = 1.5 m².
            Assert.Equal((2, 14d, 1d, 1.5), (resumo.Mapas, resumo.MlPcp, resumo.EconomiaMl, resumo.M2));
            // Months are listed newest first.
            Assert.Equal(new[] { "2026-04", "2026-03" }, resumo.Meses.Select(m => m.Mes));
            // March alone holds only g-1's saving of 1.5 ML.
            Assert.Equal(1.5, economia.Resumo(sistema, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31)).EconomiaMl);

            // Histórico aberto por outro (ilegível): o registro não apaga o que já havia.
            using (new FileStream(EconomiaDeChapaService.Caminho(sistema), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                economia.Registrar(sistema, "g-3", "882", "AJ1", "Mesa", new DateTime(2026, 4, 2), new[] { Material(4, 3) });
            // Registrar ran under the exclusive lock without throwing, and the earlier g-1 entry
            // is still there.
            Assert.Contains(economia.Ler(sistema), l => l.MapaChave == "g-1");
        }
    }
}
