/*
 * Turns a layout page of placed piece copies into a cutting file, either a DXF text file with
 * layers and optional TEXT entities or an HPGL plot file with one pen per colour. Gerar looks up
 * each copy's geometry and applies Correcoes' position fixes and the copy's Transformacao to every
 * point. It then writes a temporary file, measures the path in cutting order, and moves the result
 * into place. Layer names come from CamadasPorCor, and colours are mapped to the DXF palette by
 * Aci. RgbDeCmyk and AchatarBezier are public helpers for building colours and flattened curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrineZo.Domain.Geometria;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>Escreve o arquivo de corte (DXF ou HPGL) da disposição. No DXF, os textos podem sair como texto.
    /// Cada elemento do desenho vira uma "camada" (ou uma caneta, no HPGL).
    ///
    /// As coordenadas de cada cópia são giradas, espelhadas quando pedido e deslocadas; depois giram 90° e são
    /// refletidas sobre a largura da chapa.</summary>
    public static class EscritorDeArquivoDeCorte
    {
        /// <summary>Tolerância (mm) para a variação de tamanho e o deslocamento de uma peça no desenho desde o cálculo.
        /// Mudança de tamanho acima dela é avisada; deslocamento acima dela é compensado e avisado.</summary>
        public const double LimiteDeDeslocamentoMm = 2.0;

        /// <summary>Gera o arquivo e diz o que foi escrito. <paramref name="formato"/>: DXF ou HPGL (PLT).</summary>
        public static ResumoDoArquivoDeCorte Gerar(PaginaDoLayout pagina, IDictionary<string, GeometriaDaPeca> geometrias, string formato, bool textoComoTexto, string caminho, IDictionary<string, double[]> referencias = null)
        {
            // This call runs before the null check on the page, so it happens even when the
            // arguments are invalid.
            QuanoLia.GerenciadorDeLicenca.Exigir("Modelagem");
            if (pagina == null) throw new ArgumentNullException("pagina");
            ResumoDoArquivoDeCorte resumo = new ResumoDoArquivoDeCorte { Caminho = caminho };
            List<LinhaTransformada> linhas = new List<LinhaTransformada>();
            List<TextoTransformado> textos = new List<TextoTransformado>();
            bool hpgl = string.Equals(formato, "PLT", StringComparison.OrdinalIgnoreCase);
            HashSet<string> semGeometria = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds the names of the pieces that appear on this page, with null names as "", so
            // corrections and their warnings are only produced for pieces that are actually used.
            HashSet<string> usadas = new HashSet<string>(pagina.Copias.Select(c => c.P ?? ""), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Ponto2D> correcoesDePosicao = Correcoes(geometrias.Where(g => usadas.Contains(g.Key)), referencias, resumo);

            foreach (CopiaDoLayout copia in pagina.Copias)
            {
                GeometriaDaPeca geometria;
                // A copy is skipped when it has no piece name, the name is not in the geometry
                // map, or the geometry has no elements. The set reports each missing piece once
                // however many copies it has.
                if (copia.P == null || !geometrias.TryGetValue(copia.P, out geometria) || geometria.Elementos.Count == 0)
                {
                    resumo.CopiasSemGeometria++;
                    semGeometria.Add(copia.P ?? "(sem nome)");
                    continue;
                }
                resumo.Copias++;
                Ponto2D correcao;
                correcoesDePosicao.TryGetValue(copia.P, out correcao);
                Transformacao transformacao = new Transformacao(copia, correcao, pagina.LarguraMm);
                foreach (ElementoDeCorte elemento in geometria.Elementos)
                {
                    // Text is kept as a DXF TEXT entity only in DXF, when requested, when the
                    // element has text, and when the copy is not mirrored. A TEXT angle cannot
                    // express a mirrored copy, so in every other case the text's strokes are
                    // emitted instead.
                    bool comoTexto = !hpgl && textoComoTexto && elemento.Texto != null && !copia.E;
                    if (comoTexto)
                    {
                        textos.Add(new TextoTransformado {
                            Camada = elemento.Elemento,
                            Rgb = elemento.Rgb,
                            Texto = elemento.Texto.Texto,
                            Insercao = transformacao.Aplicar(elemento.Texto.Insercao),
                            AlturaMm = elemento.Texto.AlturaMm,
                            AnguloGraus = Normalizar(elemento.Texto.AnguloGraus + copia.A + Transformacao.GiroDaSaidaGraus)
                        });
                        continue;
                    }
                    foreach (TracoDeCorte traco in elemento.Tracos)
                    {
                        // A stroke with fewer than two points cannot form a segment, and the HPGL
                        // writer needs a first point plus at least one more.
                        if (traco.Pontos.Count < 2) continue;
                        linhas.Add(new LinhaTransformada {
                            Camada = elemento.Elemento,
                            Rgb = elemento.Rgb,
                            Fechada = traco.Fechado,
                            Pontos = traco.Pontos.Select(transformacao.Aplicar).ToList()
                        });
                    }
                }
            }
            foreach (string peca in semGeometria)
            {
                resumo.Avisos.Add("Peça '" + peca + "' sem geometria (não encontrada no desenho ou nada a exportar pelo filtro) - cópias de fora.");
            }
            resumo.Linhas = linhas.Count;
            resumo.Textos = textos.Count;
            resumo.Pontos = linhas.Sum(l => l.Pontos.Count);
            // The target folder is created first so that the temporary file can be written next to
            // the final path.
            string pasta = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            string temporario = caminho + ".tmp";
            // Writing to "<caminho>.tmp" first means an existing file at the target is only
            // replaced once the whole new file has been written.
            if (hpgl) EscreverHpgl(temporario, linhas, resumo); else EscreverDxf(temporario, linhas, textos, pagina, resumo);

            MedidorDeCorte medidor = new MedidorDeCorte();
            // For HPGL the lines are regrouped by colour in first-appearance order, which is the
            // same GroupBy the HPGL writer uses. This way the metrics follow the order the plotter
            // will actually cut. DXF keeps the list order.
            IEnumerable<LinhaTransformada> naOrdemDeCorte = hpgl ? linhas.GroupBy(x => x.Rgb).SelectMany(g => g) : linhas;
            foreach (LinhaTransformada linha in naOrdemDeCorte)
            {
                medidor.Caminho(linha.Pontos.Select(p => p.X).ToList(), linha.Pontos.Select(p => p.Y).ToList(), linha.Fechada);
            }
            resumo.Metricas = medidor.Metricas;

            // File.Move fails if the destination exists, so the old file is deleted just before
            // the rename.
            if (File.Exists(caminho)) File.Delete(caminho);
            File.Move(temporario, caminho);
            return resumo;
        }

        /// <summary>
        /// Compares each used piece's current outline box with the reference box recorded at
        /// calculation time. Index 0 and 1 are the minimum corner and 2 and 3 the maximum. The
        /// method returns the offset to add to that piece's points. Without references, the result
        /// is an empty map and no warnings are added.
        /// </summary>
        private static Dictionary<string, Ponto2D> Correcoes(IEnumerable<KeyValuePair<string, GeometriaDaPeca>> geometrias, IDictionary<string, double[]> referencias, ResumoDoArquivoDeCorte resumo)
        {
            Dictionary<string, Ponto2D> correcoes = new Dictionary<string, Ponto2D>(StringComparer.OrdinalIgnoreCase);
            if (referencias == null) return correcoes;
            foreach (KeyValuePair<string, GeometriaDaPeca> par in geometrias)
            {
                double[] caixa = par.Value.CaixaDoContorno;
                double[] referencia;
                if (caixa == null || !referencias.TryGetValue(par.Key, out referencia) || referencia == null || referencia.Length < 4) continue;
                // The width and height are compared first. If either changed by more than 2 mm,
                // the piece is only warned about and gets no correction, because a shift cannot
                // fix a resized or rotated outline.
                double variacaoL = Math.Abs((caixa[2] - caixa[0]) - (referencia[2] - referencia[0]));
                double variacaoA = Math.Abs((caixa[3] - caixa[1]) - (referencia[3] - referencia[1]));
                if (variacaoL > LimiteDeDeslocamentoMm || variacaoA > LimiteDeDeslocamentoMm)
                {
                    resumo.Avisos.Add("'" + par.Key + "' mudou de tamanho/rotação no desenho depois do cálculo - calcule o encaixe de novo.");
                    continue;
                }
                // The offset moves the current drawing back to where it was at calculation time.
                // For example, a box min X of 15 now against 10 in the reference gives −5 and a
                // correction, while a shift of 1.5 mm is ignored.
                double deslocX = referencia[0] - caixa[0];
                double deslocY = referencia[1] - caixa[1];
                if (Math.Abs(deslocX) > LimiteDeDeslocamentoMm || Math.Abs(deslocY) > LimiteDeDeslocamentoMm)
                {
                    correcoes[par.Key] = new Ponto2D(deslocX, deslocY);
                    // The warning prints the negated offset, which is how far the piece moved in
                    // the drawing (+5 in the example).
                    resumo.Avisos.Add("'" + par.Key + "' foi movida no desenho depois do cálculo (" + (-deslocX).ToString("0.#", Inv) + "; " + (-deslocY).ToString("0.#", Inv) + " mm) - posição compensada.");
                }
            }
            return correcoes;
        }

        /// <summary>
        /// Maps a piece point to sheet coordinates. It applies the correction, the optional mirror
        /// in X, the copy's rotation A and the translation (X, Y), then sends (x, y) to (y, W − x).
        /// For example, with A = 90, X = 100, Y = 50 and W = 1600, the point (10, 0) becomes (100,
        /// 60) and then (60, 1500).
        /// </summary>
        private struct Transformacao
        {
            /// <summary>
            /// The final mapping (x, y) → (y, W − x) is a −90° turn plus a shift of W, so text
            /// angles also get this −90 added.
            /// </summary>
            public const double GiroDaSaidaGraus = -90.0;
            private readonly double _cos, _sin, _dx, _dy, _cx, _cy, _largura;
            private readonly bool _espelhar;
            public Transformacao(CopiaDoLayout copia, Ponto2D correcao, double larguraMm)
            {
                double radianos = copia.A * Math.PI / 180.0;
                _cos = Math.Cos(radianos); _sin = Math.Sin(radianos);
                _dx = copia.X; _dy = copia.Y; _espelhar = copia.E;
                _cx = correcao.X; _cy = correcao.Y; _largura = larguraMm;
            }
            public Ponto2D Aplicar(Ponto2D p)
            {
                // The correction is added before mirroring and rotation, so it acts in the piece's
                // own drawing coordinates, where it was measured.
                double ex = p.X + _cx;
                double x1 = _espelhar ? -ex : ex;
                double y1 = p.Y + _cy;
                double x = x1 * _cos - y1 * _sin + _dx;
                double y = x1 * _sin + y1 * _cos + _dy;
                return new Ponto2D(y, _largura - x);
            }
        }

        /// <summary>
        /// The C# % operator keeps the sign, so negative results are moved up into 0 to 360. For
        /// example, −450 % 360 = −90, which becomes 270.
        /// </summary>
        private static double Normalizar(double a) { a %= 360.0; return a < 0 ? a + 360.0 : a; }

        private class LinhaTransformada { public string Camada; public int Rgb; public bool Fechada; public List<Ponto2D> Pontos; }
        private class TextoTransformado { public string Camada; public int Rgb; public string Texto; public Ponto2D Insercao; public double AlturaMm; public double AnguloGraus; }

        // ---------- DXF (AC1009) ----------
        private static void EscreverDxf(string caminho, List<LinhaTransformada> linhas, List<TextoTransformado> textos, PaginaDoLayout pagina, ResumoDoArquivoDeCorte resumo)
        {
            // Layer names are computed from both the polylines and the texts, so an element that
            // appears in both gets one consistent name per colour.
            Dictionary<string, string> nomesDasCamadas = CamadasPorCor(
                linhas.Select(l => new KeyValuePair<string, int>(l.Camada, l.Rgb)).Concat(textos.Select(t => new KeyValuePair<string, int>(t.Camada, t.Rgb))), resumo);
            // The lookup key is built the same way as in CamadasPorCor (the cleaned upper-case
            // name, "|", and the ACI number), so every line and text finds its layer.
            string CamadaDe(string elemento, int rgb) { return nomesDasCamadas[ChaveDaCamada(elemento, Aci(rgb))]; }
            // The ACI is read back from the key's suffix after the last '|'. Duplicate layer names
            // are dropped so that the LAYER table declares each name once.
            var tabelaDeCamadas = nomesDasCamadas
                .Select(p => new { Nome = p.Value, Aci = int.Parse(p.Key.Substring(p.Key.LastIndexOf('|') + 1), Inv) })
                .GroupBy(c => c.Nome, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // A DXF layer table with no entries is avoided by declaring layer "0" with ACI 7 when
            // nothing was drawn.
            if (tabelaDeCamadas.Count == 0) tabelaDeCamadas.Add(new { Nome = "0", Aci = 7 });
            // The extents cover the whole page and grow if any point falls beyond it.
            double comprimento = Math.Max(pagina.ComprimentoMm, linhas.SelectMany(l => l.Pontos).Select(p => p.X).DefaultIfEmpty(0).Max());
            double largura = Math.Max(pagina.LarguraMm, linhas.SelectMany(l => l.Pontos).Select(p => p.Y).DefaultIfEmpty(0).Max());
            using (StreamWriter w = new StreamWriter(caminho, false, new UTF8Encoding(false)))
            {
                w.NewLine = "\r\n";
                // G writes one DXF group, which is the code right-aligned in three characters on
                // one line and the value on the next. N writes numbers with up to six decimals and
                // a '.' separator whatever the machine culture is.
                Action<int, string> G = (codigo, valor) => { w.WriteLine(codigo.ToString(Inv).PadLeft(3)); w.WriteLine(valor); };
                Action<int, double> N = (codigo, valor) => G(codigo, valor.ToString("0.######", Inv));

                // Group 999 is a comment line carrying the page code, material and size, plus a
                // note when the page is a complementary cut or a spread of several stacked layers.
                G(999, string.Format("BridaRix - material {0} {1} - placa {2:0} (comprimento, horizontal) x {3:0} mm (largura, vertical)", pagina.Codigo, pagina.Material, pagina.ComprimentoMm, pagina.LarguraMm)
                    + (pagina.Complementar ? " - CORTE COMPLEMENTAR (1 camada, completa a quantidade exata do mapa)" : pagina.Camadas > 1
                    ? string.Format(" - ENFESTO {0} camadas (cortar {1} placas empilhadas)", pagina.Camadas, pagina.Camadas) : ""));
                G(0, "SECTION"); G(2, "HEADER");
                G(9, "$ACADVER"); G(1, "AC1009");
                G(9, "$INSUNITS"); G(70, "4");
                G(9, "$MEASUREMENT"); G(70, "1");
                G(9, "$EXTMIN"); N(10, 0); N(20, 0); N(30, 0);
                G(9, "$EXTMAX"); N(10, comprimento); N(20, largura); N(30, 0);
                G(0, "ENDSEC");

                G(0, "SECTION"); G(2, "TABLES");
                G(0, "TABLE"); G(2, "LTYPE"); G(70, "1");
                G(0, "LTYPE"); G(2, "CONTINUOUS"); G(70, "0"); G(3, "Solid line"); G(72, "65"); G(73, "0"); N(40, 0);
                G(0, "ENDTAB");
                // The table's entry count must match the number of LAYER records written below,
                // which is why it uses the de-duplicated list.
                G(0, "TABLE"); G(2, "LAYER"); G(70, tabelaDeCamadas.Count.ToString(Inv));
                foreach (var camada in tabelaDeCamadas)
                {
                    G(0, "LAYER"); G(2, camada.Nome); G(70, "0"); G(62, camada.Aci.ToString(Inv)); G(6, "CONTINUOUS");
                }
                G(0, "ENDTAB");
                G(0, "TABLE"); G(2, "STYLE"); G(70, "1");
                G(0, "STYLE"); G(2, "STANDARD"); G(70, "0"); N(40, 0); N(41, 1); N(50, 0); G(71, "0"); N(42, 2.5); G(3, "txt"); G(4, "");
                G(0, "ENDTAB");
                G(0, "ENDSEC");

                G(0, "SECTION"); G(2, "ENTITIES");
                foreach (LinhaTransformada linha in linhas)
                {
                    string camada = CamadaDe(linha.Camada, linha.Rgb);
                    // The POLYLINE carries its own colour as well as its layer's. Group 66
                    // announces that VERTEX records follow until SEQEND.
                    G(0, "POLYLINE"); G(8, camada); G(62, Aci(linha.Rgb).ToString(Inv)); G(66, "1");
                    N(10, 0); N(20, 0); N(30, 0);
                    G(70, linha.Fechada ? "1" : "0");
                    List<Ponto2D> pontos = linha.Pontos;
                    int fim = pontos.Count;
                    // A closed polyline is closed by flag 70 = 1, so a final vertex repeating the
                    // first is dropped. For example, a square given as 5 points with the last
                    // equal to the first is written as 4 vertices. Two-point lines are left
                    // untouched.
                    if (linha.Fechada && fim > 2 && Distancia(pontos[0], pontos[fim - 1]) < 1e-6) fim--;
                    for (int i = 0; i < fim; i++)
                    {
                        G(0, "VERTEX"); G(8, camada); N(10, pontos[i].X); N(20, pontos[i].Y); N(30, 0);
                    }
                    G(0, "SEQEND"); G(8, camada);
                }
                foreach (TextoTransformado txt in textos)
                {
                    G(0, "TEXT"); G(8, CamadaDe(txt.Camada, txt.Rgb)); G(62, Aci(txt.Rgb).ToString(Inv));
                    N(10, txt.Insercao.X); N(20, txt.Insercao.Y); N(30, 0);
                    // Line breaks are replaced by spaces because a TEXT value must fit on the
                    // single line that follows its group code.
                    N(40, txt.AlturaMm); G(1, LimparTexto(txt.Texto)); N(50, txt.AnguloGraus);
                    G(7, "STANDARD");
                }
                G(0, "ENDSEC");
                G(0, "EOF");
            }
        }

        private static string ChaveDaCamada(string elemento, int aci) { return NomeDeCamada(elemento).ToUpperInvariant() + "|" + aci.ToString(Inv); }

        /// <summary>
        /// Builds the map from "NAME|ACI" keys to layer names. An element used in a single colour
        /// keeps its cleaned name. An element used in several colours gets one layer per colour,
        /// with a warning. For example, "Corte" in ACI 1 and 5 becomes "Corte_Vermelho" and
        /// "Corte_Azul".
        /// </summary>
        private static Dictionary<string, string> CamadasPorCor(IEnumerable<KeyValuePair<string, int>> elementosECores, ResumoDoArquivoDeCorte resumo)
        {
            Dictionary<string, string> nomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cores = elementosECores
                .GroupBy(p => NomeDeCamada(p.Key), StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Nome = g.Key, Acis = g.Select(p => Aci(p.Value)).Distinct().OrderBy(a => a).ToList() });
            HashSet<string> camadasUsadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var elemento in cores)
            {
                if (elemento.Acis.Count == 1)
                {
                    nomes[elemento.Nome.ToUpperInvariant() + "|" + elemento.Acis[0].ToString(Inv)] = elemento.Nome;
                    camadasUsadas.Add(elemento.Nome);
                    continue;
                }
                foreach (int aci in elemento.Acis)
                {
                    string nome = elemento.Nome + "_" + NomeDaCor(aci);
                    int contador = 2;
                    // If a generated name is already taken by an earlier element, a counter
                    // starting at 2 is appended ("Corte_Azul2", "Corte_Azul3", …) until the name
                    // is free.
                    while (camadasUsadas.Contains(nome)) { nome = elemento.Nome + "_" + NomeDaCor(aci) + contador.ToString(Inv); contador++; }
                    camadasUsadas.Add(nome);
                    nomes[elemento.Nome.ToUpperInvariant() + "|" + aci.ToString(Inv)] = nome;
                }
                // resumo may be null here, in which case the warning is simply not recorded.
                resumo?.Avisos.Add(string.Format("O elemento '{0}' saiu em {1} cores ({2}) - ", elemento.Nome, elemento.Acis.Count,
                    string.Join(", ", elemento.Acis.Select(NomeDaCor))) + "separado em uma camada por cor. Confira se era o esperado (a cor da classe vence a do elemento).");
            }
            return nomes;
        }

        private static string NomeDaCor(int aci)
        {
            switch (aci)
            {
                case 1: return "Vermelho";
                case 2: return "Amarelo";
                case 3: return "Verde";
                case 4: return "Ciano";
                case 5: return "Azul";
                case 6: return "Magenta";
                case 7: return "Preto";
                // Colours outside 1 to 7 are named by their number, for example "ACI30".
                default: return "ACI" + aci.ToString(Inv);
            }
        }

        /// <summary>
        /// Reduces an element name to letters, digits, '-' and '_', replacing every other character
        /// with '_'. For example, "Furo 3mm" becomes "Furo_3mm". A null or blank name maps to layer
        /// "0".
        /// </summary>
        private static string NomeDeCamada(string elemento)
        {
            if (string.IsNullOrWhiteSpace(elemento)) return "0";
            StringBuilder sb = new StringBuilder();
            string bruto = elemento.Trim();
            for (int i = 0; i < bruto.Length; i++)
            {
                char c = bruto[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return sb.Length == 0 ? "0" : sb.ToString();
        }

        private static string LimparTexto(string texto) { return (texto ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '); }

        private static double Distancia(Ponto2D a, Ponto2D b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

        // ---------- HPGL (PLT) ----------
        // Unidade HPGL: 0,025 mm. As linhas saem agrupadas por caneta (cor).
        private const double UnidadesHpglPorMm = 40.0; // 1 mm = 40 unidades de 0,025 mm

        private static void EscreverHpgl(string caminho, List<LinhaTransformada> linhas, ResumoDoArquivoDeCorte resumo)
        {
            using (StreamWriter w = new StreamWriter(caminho, false, Encoding.ASCII))
            {
                // The file is written in ASCII with bare LF endings. The commands are IN; at the
                // start, one SPn; per colour, PU/PD pairs per line, and PU;SP0; at the end.
                w.NewLine = "\n";
                w.WriteLine("IN;");
                foreach (IGrouping<int, LinhaTransformada> grupo in linhas.GroupBy(l => l.Rgb))
                {
                    // Pens are numbered 1, 2, … in the order each RGB first appears, and
                    // resumo.Canetas records which pen each colour got.
                    int caneta = resumo.Canetas.Count + 1; // define a caneta na ordem de aparição; caneta 0 = nenhuma (fim do plot)
                    resumo.Canetas[grupo.Key] = caneta;
                    w.WriteLine(string.Format("SP{0};", caneta));
                    foreach (LinhaTransformada linha in grupo)
                    {
                        // Millimetres are scaled by 40 and rounded. For example, (12.34, 5)
                        // becomes "494,200".
                        List<string> pares = linha.Pontos.Select(p => Math.Round(p.X * UnidadesHpglPorMm).ToString(Inv) + "," + Math.Round(p.Y * UnidadesHpglPorMm).ToString(Inv)).ToList();
                        if (linha.Fechada && Distancia(linha.Pontos[0], linha.Pontos[linha.Pontos.Count - 1]) > 1e-6) pares.Add(pares[0]); // fecha repetindo o ponto (PEN DOWN)
                        // The pen moves up to the first point and then draws through the rest in
                        // one PD command.
                        w.WriteLine("PU" + pares[0] + ";");
                        w.WriteLine("PD" + string.Join(",", pares.Skip(1)) + ";");
                    }
                }
                w.WriteLine("PU;SP0;");
            }
        }

        // ---------- cor CMYK (0-100) e paleta ACI do DXF ----------
        /// <summary>RGB (0x00RRGGBB) a partir do CMYK de 0 a 100 ("C,M,Y,K").</summary>
        public static int RgbDeCmyk(string cmyk)
        {
            // Each of the four comma-separated parts is read with a '.' decimal separator and
            // clamped to 0 to 100, then divided by 100. Unparsable parts become 0, and fewer than
            // four parts give black (0).
            double[] v = (cmyk ?? "").Split(',').Select(s => { double d; return double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, Inv, out d) ? Math.Max(0, Math.Min(100, d)) / 100.0 : 0; }).ToArray();
            if (v.Length < 4) return 0;
            double c = v[0], m = v[1], y = v[2], k = v[3];
            // Each channel is 255 × (1 − ink) × (1 − K). For example, "0,100,100,0" gives r = 255,
            // g = 0 and b = 0, so 0xFF0000.
            int r = (int)Math.Round(255 * (1 - c) * (1 - k));
            int g = (int)Math.Round(255 * (1 - m) * (1 - k));
            int b = (int)Math.Round(255 * (1 - y) * (1 - k));
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>Número da cor mais parecida na paleta ACI do AutoCAD (1 a 255). Preto e cinza-escuro caem no 7.</summary>
        public static int Aci(int rgb)
        {
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            if (r < 30 && g < 30 && b < 30) return 7; // preto / cinza-escuro
            // The search keeps the palette entry with the smallest weighted squared RGB distance.
            // Because the comparison is strict, ties go to the lower index. Pure red 0xFF0000
            // gives distance 0 at entry 1.
            int melhor = 7;
            double melhorDist = double.MaxValue;
            for (int aci = 1; aci <= 255; aci++)
            {
                int c = PaletaAci[aci];
                double dr = r - ((c >> 16) & 0xFF), dg = g - ((c >> 8) & 0xFF), db = b - (c & 0xFF);
                double d = dr * dr * 0.3 + dg * dg * 0.59 + db * db * 0.11; // ponderada pela percepção
                if (d < melhorDist) { melhorDist = d; melhor = aci; }
            }
            return melhor;
        }

        /// <summary>Paleta ACI (índice 1-255) em RGB: de 1 a 9 as cores básicas (1 vermelho, 2 amarelo, 3 verde,
        /// 4 ciano, 5 azul, 6 magenta, 7 branco, 8 e 9 cinzas), de 10 a 249 uma amostragem em HSV e cinzas no 250-255.</summary>
        private static int[] MontarPaletaAci()
        {
            // Index 0 is left unset because the search only uses 1 to 255.
            int[] p = new int[256];
            int[] basicas = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            for (int i = 1; i <= 9; i++) p[i] = basicas[i];
            double[] saturacoes = { 1.0, 0.65, 0.50, 0.30, 0.15 };
            for (int aci = 10; aci <= 249; aci++)
            {
                // The ten entries of each block share one hue, which rises by 15° per block
                // through integer division. Inside a block, pairs of entries step down the value
                // from saturacoes, and odd entries halve the saturation through dobra. For
                // example, entry 23 gives hue 15, value 0.65 and saturation 0.5.
                double hue = ((aci - 10) / 10) * 15.0;
                int v = (aci - 10) % 10;
                double value = saturacoes[v / 2];
                double [] dobra = { 1.0, 0.5 };
                double sat = dobra[v % 2];
                p[aci] = Hsv(hue, sat, value);
            }
            int[] cinzas = { 0x333333, 0x505050, 0x696969, 0x828282, 0xBEBEBE, 0xFFFFFF };
            for (int i = 250; i <= 255; i++) p[i] = cinzas[i - 250];
            return p;
        }

        /// <summary>HSV (hue 0-360, sat e val 0-1) para um RGB 0x00RRGGBB.</summary>
        private static int Hsv(double h, double s, double v)
        {
            // This is the standard chroma, secondary and offset conversion. For example, Hsv(15,
            // 0.5, 0.65) gives c = 0.325, x = 0.08125 and m = 0.325, so RGB (166, 104, 83).
            double c = v * s;
            double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            int ri = (int)Math.Round((r + m) * 255), gi = (int)Math.Round((g + m) * 255), bi = (int)Math.Round((b + m) * 255);
            return (ri << 16) | (gi << 8) | bi;
        }
        /// <summary>
        /// This is built once when the class is initialised. It is read by Aci for every colour
        /// conversion.
        /// </summary>
        private static readonly int[] PaletaAci = MontarPaletaAci();

        /// <summary>Achata uma curva de Bézier cúbica (p0-p3 com controles c1-c2) em pontos, por bisseção.</summary>
        /// <param name="toleranciaMm">Erro máximo (mm) entre a curva e o poliline.</param>
        public static void AchatarBezier(Ponto2D p0, Ponto2D c1, Ponto2D c2, Ponto2D p3, double toleranciaMm, List<Ponto2D> saida, int profundidade = 0)
        {
            // The flatness test is the distance of both control points from the chord p0–p3. Once
            // both are within tolerance, the segment is replaced by its end point.
            double d1 = DistanciaAteReta(c1, p0, p3);
            double d2 = DistanciaAteReta(c2, p0, p3);
            // Only p3 is appended, so the caller must add p0 before the first call. Depth 16 caps
            // a single curve at 65,536 output points.
            if (profundidade >= 16 || Math.Max(d1, d2) <= toleranciaMm) { saida.Add(p3); return; }
            // This is a de Casteljau split at t = 0.5. The left half is recursed first, so the
            // points come out in curve order.
            Ponto2D a = Meio(p0, c1), b = Meio(c1, c2), c = Meio(c2, p3);
            Ponto2D ab = Meio(a, b), bc = Meio(b, c), meio = Meio(ab, bc);
            AchatarBezier(p0, a, ab, meio, toleranciaMm, saida, profundidade + 1);
            AchatarBezier(meio, bc, c, p3, toleranciaMm, saida, profundidade + 1);
        }

        private static Ponto2D Meio(Ponto2D a, Ponto2D b) { return new Ponto2D((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0); }

        /// <summary>
        /// The perpendicular distance from p to the line a–b is the cross product divided by the
        /// chord length. When a and b coincide, the distance to a is used instead.
        /// </summary>
        private static double DistanciaAteReta(Ponto2D p, Ponto2D a, Ponto2D b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return Distancia(p, a);
            return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / len;
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator in DXF, HPGL, warnings and CMYK
        /// parsing.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
