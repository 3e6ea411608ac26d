/*
 * Builds a printed materials survey for a set of cutting maps. Levantar walks the cutting items of
 * each map and folds them into one row per material key, and it fills each new row from a lookup
 * the caller supplies. Gerar turns those rows and the maps into a PDF: summary boxes, a materials
 * table with blank fields to fill in by hand, legend notes, a material-to-maps table, the list of
 * maps, signature lines and a footer on every page. All flowing layout goes through Contexto,
 * whose current page and top-down Y cursor are shared by every drawing helper.
 */
using BridaRix.Domain.Consumo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix.Application
{
    /// <summary>
    /// O levantamento de materiais de corte de uma seleção de mapas.
    /// <see cref="Levantar"/> agrega as facas por material e <see cref="Gerar"/>
    /// escreve o PDF a partir disso.
    /// </summary>
    public static class RelatorioDeMateriaisPdf
    {
        /// <summary>
        /// Every number and date in the report is formatted with this culture, so "N0" prints 1234
        /// as "1.234" and "0.000" uses a decimal comma.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        // Folha A4 em pontos.
        private const double Margem = 36;
        /// <summary>
        /// 559.28 is already the page width less the right margin, so taking Margem off again
        /// leaves the usable width, 523.28. Content runs from x = Margem to Margem + Largura.
        /// </summary>
        private static double Largura => 559.28 - Margem;   // 523,28
        /// <summary>
        /// Lowest Y that body content may reach, 795.89. The footer drawn at 809.89 and 819.89 sits
        /// below it, so the two never overlap.
        /// </summary>
        private static double Limite => 831.89 - Margem;    // rodapé fora da área útil
        /// <summary>
        /// Minimum height of a table row or header, and the offset of the summary box values below
        /// the box top.
        /// </summary>
        private const double AlturaDaLinha = 18;
        private const double CorpoDaTabela = 7.5;

        // ---------------------------------------------------------------
        // Levantamento
        // ---------------------------------------------------------------

        /// <summary>Uma linha por material de corte, somando as facas de todos os mapas.</summary>
        public class LinhaDeMaterial
        {
            public string Codigo;
            public string Material;
            public string Unidade;
            /// <summary>
            /// Stays null when the lookup returned no material record, which prints as "—".
            /// </summary>
            public double? LarguraMm;
            /// <summary>
            /// A fourth value, "não cadastrado (padrão)", is set when the lookup returns a default
            /// record.
            /// </summary>
            public string Cadastro;  // "ok" | "a configurar" | "não cadastrado"
            /// <summary>
            /// True for default or still-unconfigured materials. It drives the bold rows in the
            /// table and the "a conferir" count in the summary.
            /// </summary>
            public bool Pendente;
            /// <summary>
            /// Counts cutting items, not distinct maps, so two items of one material in one map add
            /// 2.
            /// </summary>
            public int Facas;
            /// <summary>
            /// Summed as raw numbers even when the row mixes units such as "ML/M2".
            /// </summary>
            public double ConsumoPcp;
            /// <summary>
            /// Distinct trimmed map numbers in first-seen order. The Contains check is
            /// case-sensitive.
            /// </summary>
            public List<string> Mapas = new List<string>();
            public string Observacao;
            public int? RolosNoCadastro;
            /// <summary>Camadas do enfesto = rolos por talão: define a compra de rolos do material.</summary>
            public int Camadas = 1;
        }

        /// <summary>
        /// Soma as facas de cada mapa por material.
        /// Material pelo código (ou pelo nome, quando não há código) e unidade — o mesmo
        /// material entra uma vez só, com as facas de todos os mapas somadas e os mapas listados.
        /// </summary>
        public static List<LinhaDeMaterial> Levantar(
            IEnumerable<MapaDeCorte> mapas,
            Func<string, string, Tuple<MaterialDeCorte, bool>> materialDe)
        {
            // Keys compare case-insensitively, so "ab1" and "AB1" merge into one row, and the
            // casing of the first item seen is the one printed.
            var linhas = new Dictionary<string, LinhaDeMaterial>(StringComparer.OrdinalIgnoreCase);

            // Null maps are skipped.
            foreach (MapaDeCorte mapa in mapas.Where(m => m != null))
            {
                foreach (ItemDoMapa faca in mapa.ItensDeCorte())
                {
                    string codigo = (faca.Codigo ?? "").Trim();
                    // Items without a code are keyed by "?" plus the trimmed material name, so
                    // they group by name and cannot collide with a real code. For example, an item
                    // with no code and material "Couro" gets the key "?Couro".
                    string chave = codigo.Length > 0 ? codigo : "?" + (faca.Material ?? "").Trim();

                    LinhaDeMaterial linha;
                    // The row is created and enriched from the lookup only on the first item with
                    // a given key. Later items only add counts, maps and units.
                    if (!linhas.TryGetValue(chave, out linha))
                    {
                        linha = new LinhaDeMaterial
                        {
                            Codigo = codigo.Length > 0 ? codigo : "—",
                            Material = (faca.Material ?? "").Trim(),
                            Unidade = UnidadesDeConsumo.Normalizar(faca.Unidade) ?? "",
                            Cadastro = "não cadastrado",
                        };

                        // If the lookup throws, the row keeps whatever was set before the failure,
                        // at least the initial "não cadastrado" state, and the survey carries on.
                        try
                        {
                            // The lookup receives the trimmed code and the untrimmed material
                            // name. Item1 is the material record, and Item2 tells a registered
                            // record (true) from a default one (false).
                            Tuple<MaterialDeCorte, bool> cadastrado =
                                materialDe != null ? materialDe(codigo, faca.Material) : null;
                            if (cadastrado != null && cadastrado.Item1 != null)
                            {
                                linha.LarguraMm = cadastrado.Item1.LarguraMm;
                                linha.Observacao = cadastrado.Item1.Observacao;
                                // Layers are clamped to at least 1, so 0 or a negative count
                                // becomes 1.
                                linha.Camadas = Math.Max(1, cadastrado.Item1.Camadas);
                                linha.RolosNoCadastro = cadastrado.Item1.RolosDisponiveis;
                                if (cadastrado.Item2)
                                {
                                    linha.Pendente = cadastrado.Item1.PendenteDeConfiguracao;
                                    linha.Cadastro = linha.Pendente ? "a configurar" : "ok";
                                }
                                else
                                {
                                    linha.Pendente = true;
                                    linha.Cadastro = "não cadastrado (padrão)";
                                }
                            }
                        }
                        catch { /* tabela de materiais indisponível */ }

                        linhas[chave] = linha;
                    }

                    // A map with a blank number still adds its knives and consumption but is not
                    // listed.
                    string numero = (mapa.Mapa ?? "").Trim();
                    if (numero.Length > 0 && !linha.Mapas.Contains(numero)) linha.Mapas.Add(numero);
                    linha.Facas++;
                    linha.ConsumoPcp += faca.ConsumoPcp;

                    string unidade = UnidadesDeConsumo.Normalizar(faca.Unidade) ?? "";
                    // Units are merged by exact match against the slash-separated list. For
                    // example, a row started as "ML" that meets an "M2" item becomes "ML/M2". The
                    // first item's unit is already present, so it is not repeated.
                    if (unidade.Length > 0 && !linha.Unidade.Split('/').Contains(unidade))
                        linha.Unidade = linha.Unidade.Length == 0 ? unidade : linha.Unidade + "/" + unidade;
                }
            }

            // Codeless rows ("—") go last, then rows sort by code ignoring case.
            return linhas.Values
                .OrderBy(l => l.Codigo == "—" ? 1 : 0)
                .ThenBy(l => l.Codigo, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // ---------------------------------------------------------------
        // PDF
        // ---------------------------------------------------------------

        public static void Gerar(
            IList<MapaDeCorte> mapas,
            List<LinhaDeMaterial> materiais,
            string geradoPor,
            DateTime geradoEm,
            string caminhoPdf)
        {
            var doc = new DocumentoPdf { Titulo = "Levantamento de materiais", Autor = geradoPor };
            // Contexto starts with no page, so NovaPagina must run before any drawing.
            var c = new Contexto(doc);

            c.NovaPagina();
            // The title and summary boxes use fixed coordinates on the first page and bypass
            // Contexto's cursor. c.Y is set only once they are done.
            PaginaPdf pagina = c.Pagina;

            // ---------------- Cabeçalho ----------------
            pagina.Texto(Margem, 50, "LEVANTAMENTO DE MATERIAIS", 15, negrito: true);
            pagina.Texto(Margem, 67, "Conferir a largura de cada material antes de calcular os encaixes",
                10, negrito: true, cinza: 0.15);

            // Distinct non-blank model names, compared case-insensitively and sorted.
            var modelos = mapas.Select(m => (m.Modelo ?? "").Trim())
                               .Where(m => m.Length > 0)
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(m => m)
                               .ToList();

            // Par turns blank values into "—". The materials entry reads, for example, "12 (3 a
            // conferir no cadastro)" when 3 rows are pending.
            var resumo = new List<KeyValuePair<string, string>>
            {
                Par("Mapas", mapas.Count.ToString(PtBr)),
                Par("Pares", mapas.Sum(m => m.TotalDePares()).ToString("N0", PtBr)),
                Par("Materiais", materiais.Count.ToString(PtBr)
                    + (materiais.Any(m => m.Pendente)
                        ? $" ({materiais.Count(m => m.Pendente)} a conferir no cadastro)"
                        : "")),
                Par("Gerado em", geradoEm.ToString("dd/MM/yyyy HH:mm", PtBr) + " por " + geradoPor),
                Par("Modelos", modelos.Count == 0 ? "—" : string.Join(", ", modelos)),
            };

            // Duas colunas de caixinhas.
            double y = 78;
            double meia = Largura / 2;
            for (int i = 0; i < resumo.Count; i += 2)
            {
                // With an odd count, the last box stands alone across the full width. The five
                // entries here give rows (0,1), (2,3) and (4), so "Modelos" spans the page.
                bool soSe = i + 1 >= resumo.Count;
                var valores = new List<List<string>>();
                for (int j = 0; j < 2 && i + j < resumo.Count; j++)
                    valores.Add(DocumentoPdf.Quebrar(
                        resumo[i + j].Value ?? "—", (soSe ? Largura : meia) - 8, 8.5));

                // Both boxes in a row share the height of the taller value: 22 for one wrapped
                // line plus 10 for each extra line, so a 3-line value gives 42.
                double alt = 22 + (valores.Max(v => v.Count) - 1) * 10;
                for (int j = 0; j < valores.Count; j++)
                {
                    double x = Margem + j * meia;
                    double w = soSe ? Largura : meia;
                    // Box rows alternate between light grey and white shading.
                    pagina.Retangulo(x, y, w, alt, (i / 2) % 2 == 0 ? 0.965 : 1, 0.3, 0.8);
                    pagina.Texto(x + 4, y + 8, resumo[i + j].Key.ToUpper(PtBr), 5.8,
                        negrito: true, cinza: 0.45);
                    double linhaY = y + AlturaDaLinha;
                    foreach (string trecho in valores[j])
                    {
                        pagina.Texto(x + 4, linhaY, trecho, 8.5);
                        linhaY += 10;
                    }
                }
                y += alt;
            }

            c.Y = y + 12;

            // ---------------- Materiais de corte ----------------
            c.Secao("MATERIAIS DE CORTE  (facas em ML e M2 dos mapas)");
            // Twelve columns. Each row array must list its cells in column order, and the last
            // three are left empty to be written on paper.
            c.Tabela(
                new[]
                {
                    Col("Cód.", 0.7),
                    Col("Material", 2.9),
                    Col("Unid.", 0.5, Alinhamento.Centro),
                    Col("Larg. cad. mm", 1.0, Alinhamento.Direita),
                    Col("Cadastro", 1.05),
                    Col("Mapas", 0.55, Alinhamento.Centro),
                    Col("Facas", 0.5, Alinhamento.Centro),
                    Col("Consumo PCP", 1.0, Alinhamento.Direita),
                    Col("Cam./rolos", 0.8, Alinhamento.Centro),
                    Col("Larg. medida", 0.95),
                    Col("Rolos estoque", 0.95),
                    Col("OK", 0.4, Alinhamento.Centro),
                },
                materiais.Select(m => new[]
                {
                    m.Codigo,
                    m.Material,
                    m.Unidade,
                    m.LarguraMm.HasValue ? m.LarguraMm.Value.ToString("0", PtBr) : "—",
                    m.Cadastro,
                    m.Mapas.Count.ToString(PtBr),
                    m.Facas.ToString(PtBr),
                    m.ConsumoPcp.ToString("0.000", PtBr) + (m.Unidade.Length > 0 && !m.Unidade.Contains("/") ? " " + m.Unidade : ""),
                    $"{m.Camadas} / " + (m.RolosNoCadastro.HasValue ? m.RolosNoCadastro.Value.ToString(PtBr) : "—"),
                    "", "", "",
                }).ToList(),
                // Destaca as linhas que o encaixador ainda trata como padrão.
                destaque: i => materiais[i].Pendente,
                // Ao lado do consumo o encaixista anota a largura medida do material,
                // os rolos no almoxarifado e a conferência.
                campos: new[] { 9, 10, 11 });

            c.Nota("Larg. cad. = largura útil no cadastro de materiais (é a que o encaixe vai usar). Em negrito: material \"a configurar\" ou sem cadastro (valores padrão).");
            c.Nota("Anote a largura medida; se for diferente, corrija em Produção → Materiais antes de calcular os encaixes.");
            // The conversion notes that follow cover only rows whose unit is exactly "M2" (not
            // mixed) and that have a positive width. ML = m² ÷ (mm / 1000), so 12.5 m² at 1250 mm
            // gives 10.000 ML.
            c.Nota("Cam./rolos = camadas do enfesto / rolos informados no cadastro (— = não informado). Rolos estoque: conte os rolos do material no almoxarifado e atualize a coluna Rolos em Produção → Materiais. Com menos rolos que camadas, o encaixe compara o enfesto em dobra (placas até o limite da mesa) com o de uma camada por rolo, e fica o de menor consumo.");

            // Conversão m² -> ML do que o corte consome em m².
            foreach (LinhaDeMaterial x in materiais.Where(x => x.Unidade == "M2" && x.LarguraMm > 0))
                c.Nota($"{x.Codigo} {x.Material}: {x.ConsumoPcp.ToString("0.000", PtBr)} m² = "
                    + $"{(x.ConsumoPcp / (x.LarguraMm.Value / 1000.0)).ToString("0.000", PtBr)} ML na largura de "
                    + $"{x.LarguraMm.Value.ToString("0", PtBr)} mm (se a largura medida for outra, o ML muda: ML = m² ÷ largura).");

            // ---------------- Materiais por mapa ----------------
            c.Secao("MATERIAIS POR MAPA");
            // The Mapas column takes most of the width, and its comma-joined list wraps over as
            // many lines as it needs.
            c.Tabela(
                new[]
                {
                    Col("Cód.", 0.75),
                    Col("Material", 3.3),
                    Col("Mapas", 5.8),
                },
                materiais.Select(m => new[]
                {
                    m.Codigo,
                    m.Material,
                    string.Join(", ", m.Mapas),
                }).ToList(),
                null, null, true);

            // ---------------- Mapas usados ----------------
            c.Secao("MAPAS INCLUÍDOS");
            // Maps are listed in the order given. The knife count enumerates each map's cutting
            // items again.
            c.Tabela(
                new[]
                {
                    Col("Mapa", 1.3),
                    Col("Talão", 1.0),
                    Col("Modelo", 2.2),
                    Col("Setor", 2.0),
                    Col("Data corte", 1.0, Alinhamento.Centro),
                    Col("Pares", 0.7, Alinhamento.Direita),
                    Col("Facas", 0.7, Alinhamento.Direita),
                },
                mapas.Select(m => new[]
                {
                    m.Mapa, m.Talao, m.Modelo, m.Setor, m.DataCorte,
                    m.TotalDePares().ToString("N0", PtBr),
                    m.ItensDeCorte().Count().ToString(PtBr),
                }).ToList());

            // Three signature lines of equal width, placed after all tables.
            c.Assinaturas("Conferido por", "Data", "Liberado para encaixe");

            // ---------------- Rodapé ----------------
            for (int i = 0; i < doc.Paginas.Count; i++)
            {
                // The footer runs after all content so that the total page count in "página i de
                // n" is known.
                PaginaPdf p = doc.Paginas[i];
                p.Linha(Margem, 809.89, Margem + Largura, 809.89, 0.4, 0.6);
                p.Texto(Margem, 819.89,
                    $"BridaRix · levantamento de materiais · {mapas.Count} mapa(s) · gerado em {geradoEm.ToString("dd/MM/yyyy HH:mm", PtBr)} por {geradoPor}",
                    6.5, cinza: 0.35);
                p.Texto(Margem + Largura, 819.89, $"página {i + 1} de {doc.Paginas.Count}",
                    6.5, alinhamento: Alinhamento.Direita, cinza: 0.35);
            }

            doc.Salvar(caminhoPdf);
        }

        public static string NomeDoArquivo(DateTime quando)
        {
            // The invariant culture and hyphens in the time keep the name stable across locales
            // and free of ':', which Windows file names reject.
            return "Levantamento de materiais " + quando.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture) + ".pdf";
        }

        // ---------------------------------------------------------------
        // Layout
        // ---------------------------------------------------------------

        private class Coluna
        {
            public string Titulo;
            /// <summary>
            /// Relative weight. Tabela divides the usable width in proportion to the sum of the
            /// weights.
            /// </summary>
            public double Peso;
            public Alinhamento Alinhamento;
        }

        private static Coluna Col(string titulo, double peso, Alinhamento alinhamento = Alinhamento.Esquerda)
        {
            return new Coluna { Titulo = titulo, Peso = peso, Alinhamento = alinhamento };
        }

        private static KeyValuePair<string, string> Par(string rotulo, string valor)
        {
            return new KeyValuePair<string, string>(rotulo, string.IsNullOrWhiteSpace(valor) ? "—" : valor);
        }

        /// <summary>Posição vertical corrente dentro da página, em pontos a partir do topo.</summary>
        private class Contexto
        {
            private readonly DocumentoPdf _doc;

            public PaginaPdf Pagina;
            public double Y;

            /// <summary>
            /// Y is measured in points from the top of the page and only grows as blocks are drawn.
            /// </summary>
            public Contexto(DocumentoPdf doc) { _doc = doc; }

            public void NovaPagina()
            {
                Pagina = _doc.NovaPagina();
                // Every page starts its cursor at the top margin.
                Y = Margem;
            }

            /// <summary>
            /// The caller passes the full height of the block it is about to draw. If that block
            /// would pass Limite, a new page is opened with a "(continuação)" mark, and drawing
            /// resumes 16 points lower.
            /// </summary>
            private void Garantir(double altura)
            {
                if (Y + altura <= Limite) return;
                NovaPagina();
                Pagina.Texto(Margem, Y + 8, "(continuação)", 7, cinza: 0.5);
                Y += 16;
            }

            public void Secao(string titulo)
            {
                // Asks for 54 points so a heading is not left at the page bottom without room for
                // the table below it.
                Garantir(54);
                Y += 6;
                Pagina.Texto(Margem, Y + 9, titulo, 9, negrito: true);
                Pagina.Linha(Margem, Y + 12, Margem + Largura, Y + 12, 0.8, 0.2);
                // Together with the 6 above, the section advances 23 points: title baseline at +9
                // and a rule at +12.
                Y += 17;
            }

            /// <summary>
            /// Texto corrido abaixo de uma tabela (aviso ou legenda).
            /// </summary>
            public void Nota(string texto)
            {
                // Each wrapped line is checked on its own, so a long note can split across pages.
                // Lines are 9 points apart with 2 extra after the note.
                foreach (string linha in DocumentoPdf.Quebrar(texto, Largura, 6.5))
                {
                    Garantir(10);
                    Pagina.Texto(Margem, Y + 7, linha, 6.5, cinza: 0.4);
                    Y += 9;
                }
                Y += 2;
            }

            public void Tabela(Coluna[] colunas, List<string[]> linhas, Func<int, bool> destaque = null,
                int[] campos = null, bool quebrarUltima = false)
            {
                double soma = colunas.Sum(c => c.Peso);

                double Altura(List<string>[] partes)
                {
                    // Body rows are 7 plus 9.5 per line of the tallest cell, never below 18. One
                    // line gives 16.5, raised to 18; two lines give 26; three give 35.5.
                    return Math.Max(AlturaDaLinha, 7 + partes.Max(p => p.Count) * 9.5);
                }

                // Widths are proportional to the weights. In the maps table the weights sum to
                // 8.3, so Mapas gets 5.8 / 8.3 × 523.28 ≈ 365.7 points.
                double[] larguras = colunas.Select(c => c.Peso / soma * Largura).ToArray();
                var camposNaTabela = new HashSet<int>(campos ?? new int[0]);

                List<string>[] ParteDe(IList<string> textos, bool negrito)
                {
                    // Rows shorter than the column list get empty cells, and null text becomes "".
                    // Text wraps to the cell width less 4 points on each side. Highlighted rows
                    // are wrapped in bold, since bold text is wider.
                    return colunas.Select((col, c) => DocumentoPdf.Quebrar(
                        c >= textos.Count ? "" : textos[c] ?? "", larguras[c] - 8, CorpoDaTabela, negrito)).ToArray();
                }

                var partesDoCabecalho = ParteDe(colunas.Select(col => col.Titulo).ToList(), negrito: true);
                // The header uses 5 instead of 7 as its base, so a two-line header is 24 points
                // high.
                double alturaDoCabecalho = Math.Max(AlturaDaLinha, 5 + partesDoCabecalho.Max(p => p.Count) * 9.5);

                // Reserves the header plus one minimum row so a header never sits alone at the
                // page bottom.
                Garantir(alturaDoCabecalho + AlturaDaLinha);
                DesenharCabecalho();

                for (int r = 0; r < linhas.Count; r++)
                {
                    bool destacar = destaque != null && destaque(r);
                    List<string>[] partes = ParteDe(linhas[r], negrito: destacar);
                    double alt = Altura(partes);

                    // The table checks the page break itself instead of calling Garantir because
                    // the header must be redrawn on the new page. Rows are never split.
                    if (Y + alt > Limite)
                    {
                        NovaPagina();
                        Pagina.Texto(Margem, Y + 8, "(continuação)", 7, cinza: 0.5);
                        Y += 14;
                        DesenharCabecalho();
                    }

                    // Highlighted rows get a darker fill; the others alternate white and light
                    // grey.
                    Pagina.Retangulo(Margem, Y, Largura, alt,
                        destacar ? 0.93 : (r % 2 == 0 ? 1 : 0.975), 0.25, 0.75);

                    double x = Margem;
                    for (int c = 0; c < colunas.Length; c++)
                    {
                        // Campo para preencher no papel: quadradinho branco dentro da célula.
                        if (camposNaTabela.Contains(c))
                            Pagina.Retangulo(x + 2, Y + 2, larguras[c] - 4, alt - 4, 1, 0.5, 0.45);

                        Celula(x, larguras[c], partes[c], colunas[c].Alinhamento, destacar, Y + 11.5);
                        x += larguras[c];
                    }

                    Y += alt;
                }
                Y += 6;

                // A local function that reads the current Pagina and Y at each call, so after a
                // page break it draws at the top of the new page.
                void DesenharCabecalho()
                {
                    double x = Margem;
                    Pagina.Retangulo(Margem, Y, Largura, alturaDoCabecalho, 0.82, 0.4, 0.55);
                    for (int c = 0; c < colunas.Length; c++)
                    {
                        // O cabeçalho acompanha o alinhamento da própria coluna.
                        Celula(x, larguras[c], partesDoCabecalho[c], colunas[c].Alinhamento,
                            negrito: true, yBase: Y + 12);
                        x += larguras[c];
                    }
                    Y += alturaDoCabecalho;
                }
            }

            private void Celula(double x, double largura, List<string> linhas,
                Alinhamento alinhamento, bool negrito, double yBase)
            {
                // The anchor x is the cell centre, the left edge plus 4 or the right edge minus 4.
                // Texto receives the same alignment, so it sets the text against that point.
                double centro = alinhamento == Alinhamento.Centro ? x + largura / 2 :
                    alinhamento == Alinhamento.Esquerda ? x + 4 : x + largura - 4;

                foreach (string trecho in linhas)
                {
                    Pagina.Texto(centro, yBase, trecho, CorpoDaTabela, negrito: negrito, alinhamento: alinhamento);
                    // The 9.5 step matches the per-line height used by Altura, so wrapped lines
                    // fill the row exactly.
                    yBase += 9.5;
                }
            }

            public void Assinaturas(params string[] campos)
            {
                // Moves to a new page if there is not room for the 26-point gap plus the labels.
                Garantir(50);
                Y += 26;
                double largura = Largura / campos.Length;
                for (int i = 0; i < campos.Length; i++)
                {
                    double x = Margem + i * largura;
                    // Each line spans its share of the width, inset 6 on the left and 12 on the
                    // right, so neighbouring lines stay apart. The label is printed below the
                    // line.
                    Pagina.Linha(x + 6, Y, x + largura - 12, Y, 0.6, 0.2);
                    Pagina.Texto(x + 6, Y + 10, campos[i], 7, cinza: 0.35);
                }
                Y += AlturaDaLinha;
            }
        }
    }
}
