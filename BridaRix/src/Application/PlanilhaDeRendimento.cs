/*
 * Reads and edits an Excel .xlsx workbook directly as a zip of XML parts. It treats the first
 * worksheet as a yield table whose header row must hold Mapa, Material and Consumo Mapa columns.
 * Every public call reopens the file and builds a fresh Leitura through Ler; all other helpers
 * read from and change that snapshot, so no state carries between calls. Existentes and JaLancados
 * match entries against existing rows by a number-based key. Lancar works on an in-memory copy and
 * appends the entries after the last filled row. When the entries would reach a TOTAL row, it
 * first inserts rows and shifts everything below them. It then forces a full recalculation on open
 * and copies the result over the original. LocalizarPasta and LocalizarArquivo pick the folder and
 * the newest file whose content passes the header check.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BridaRix.Application
{
    /// <summary>
    /// Holds no state of its own.
    /// </summary>
    public static class PlanilhaDeRendimento
    {
        /// <summary>
        /// Onde a planilha de rendimento mora.
        /// </summary>
        public const string PastaRelativa = @"_Assets\Material Maquina";

        /// <summary>Primeiro a pasta de relatórios da produção (<see cref="PastasDaProducao"/>),
        /// depois a pasta relativa no diretório de trabalho e no pai dele. Vale a primeira que tem
        /// a planilha; se nenhuma tem, a primeira que existe.</summary>
        public static string LocalizarPasta(string diretorioDeTrabalho)
        {
            // Blank input returns null before any disk access.
            if (string.IsNullOrWhiteSpace(diretorioDeTrabalho)) return null;
            var candidatas = new List<string>();
            try
            {
                // The candidates are kept in priority order. First comes the production's
                // RelatoriosExcel folder, when DoCaminho returns one. Then comes the relative
                // folder under the working directory, then the one under its parent.
                var producao = PastasDaProducao.DoCaminho(diretorioDeTrabalho);
                if (producao != null) candidatas.Add(producao.Caminho("RelatoriosExcel"));
                // TrimEnd stops a trailing separator from making GetDirectoryName return the same
                // folder: "C:\obra\" becomes "C:\obra", whose parent is "C:\". At a drive root the
                // parent is null and is skipped by the IsNullOrEmpty check.
                foreach (var raiz in new[] {
                    diretorioDeTrabalho,
                    Path.GetDirectoryName(diretorioDeTrabalho.TrimEnd('\\', '/')) })
                    if (!string.IsNullOrEmpty(raiz)) candidatas.Add(Path.Combine(raiz, PastaRelativa));
                // Only existing folders count. A folder that holds a valid spreadsheet wins;
                // otherwise the first existing one is returned, so the caller still gets a place
                // to look.
                var pastas = candidatas.Where(Directory.Exists).ToList();
                return pastas.FirstOrDefault(p => LocalizarArquivo(p) != null)
                    ?? pastas.FirstOrDefault();
            }
            catch (System.Exception)
            {
            }
            // Reached only when an exception was swallowed above.
            return null;
        }

        /// <summary>
        /// Skips "~$" lock files that Excel leaves beside open workbooks. It orders the rest newest
        /// first by last write time and returns the first whose content passes
        /// EhPlanilhaDeRendimento, or null when none does.
        /// </summary>
        public static string LocalizarArquivo(string pasta)
        {
            // A null, empty or missing folder gives null rather than an exception from GetFiles.
            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return null;

            // Pode haver mais de uma planilha na pasta (rendimentos_teste.xlsx): o app confirma o que
            // é antes de usar.
            return Directory.GetFiles(pasta, "*.xlsx")
                .Where(f => !Path.GetFileName(f).StartsWith("~$", System.StringComparison.Ordinal))
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .FirstOrDefault(EhPlanilhaDeRendimento);
        }

        /// <summary>
        /// A planilha, de verdade: tem na primeira aba o cabeçalho com o Mapa, o
        /// Material e o Consumo Mapa. Olha o conteúdo, não o
        /// nome do arquivo: a cópia de teste (rendimentos_teste.xlsx) serve desde que tenha a mesma
        /// estrutura.
        /// </summary>
        public static bool EhPlanilhaDeRendimento(string arquivo)
        {
            // Any failure counts as "not the spreadsheet": a locked file, a non-zip file, or a
            // missing workbook part that makes Ler's First or GetEntry throw.
            try
            {
                // FileShare.ReadWrite lets this read a file that another process, such as Excel,
                // holds open for writing.
                using (var s = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                    return Ler(zip).Colunas != null;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Probes for a lock by asking for exclusive read-write access. If any other handle is
        /// open, the OS refuses with an IOException, which is reported as open.
        /// </summary>
        public static bool EstaAberta(string arquivo)
        {
            try
            {
                // The stream is opened and immediately closed; only whether the open succeeds
                // matters.
                using (new FileStream(arquivo, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Quais já estão lançados — mesmo mapa, talão e material. Os valores são comparados
        /// por número e não por texto: "1" e "001" são o mesmo mapa.
        /// </summary>
        public static List<Lancamento> JaLancados(string arquivo, IEnumerable<Lancamento> lancamentos)
        {
            // One entry can match several rows, so Distinct keeps each Lancamento once. Lancamento
            // does not override Equals here, so duplicates are judged by reference.
            return Existentes(arquivo, lancamentos).Select(e => e.Lancamento).Distinct().ToList();
        }

        /// <summary>
        /// Os lançamentos que já estão na planilha, com a linha e o consumo que ela tem lá.
        /// </summary>
        public static List<LancamentoExistente> Existentes(string arquivo, IEnumerable<Lancamento> lancamentos)
        {
            // Each pair of a matching row and a matching entry produces one result. Two identical
            // entries therefore both appear for the same row.
            var encontrados = new List<LancamentoExistente>();
            // A null entry list is treated as empty, so the result is empty but the file is still
            // opened.
            var alvos = (lancamentos ?? Enumerable.Empty<Lancamento>()).ToList();

            using (var s = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                var leitura = Ler(zip);
                // Without the header, no row can be read as data, so the result is empty rather
                // than an exception.
                if (leitura.Colunas == null) return encontrados;
                var col = leitura.Colunas;

                // Only rows below the header are compared; Linhas is sorted, so results come in
                // row order.
                foreach (var linha in leitura.Linhas.Where(l => l.Key > leitura.LinhaDoCabecalho))
                {
                    var mapa = leitura.Texto(linha.Value, col.Mapa);
                    var talao = leitura.Texto(linha.Value, col.Talao);
                    var material = leitura.Texto(linha.Value, col.Material);
                    // Rows with neither Mapa nor Material, such as blank or TOTAL rows, are
                    // skipped.
                    if (mapa.Length == 0 && material.Length == 0) continue;
                    var chave = Chave(mapa, talao, material);

                    // The key is recomputed per entry per row. Cost grows with rows times entries.
                    foreach (var alvo in alvos.Where(p => Chave(p.Mapa, p.Talao, p.Material) == chave))
                    {
                        double v;
                        // Consumo is the cell's stored value, which for a formula is the value
                        // cached at the last save. Text that does not parse with invariant culture
                        // becomes null.
                        encontrados.Add(new LancamentoExistente
                        {
                            Lancamento = alvo,
                            Linha = linha.Key,
                            Data = DataComoTexto(leitura.Texto(linha.Value, col.Data)),
                            Mapa = mapa,
                            Talao = talao,
                            Material = material,
                            Consumo = double.TryParse(leitura.Texto(linha.Value, col.ConsumoMapa),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (double?)null
                        });
                    }
                }
            }
            return encontrados;
        }

        /// <summary>Compara pelos números e não pelo texto: o número aparece
        /// com e sem zero à esquerda ("1" e "01" são o mesmo mapa).</summary>
        private static string Chave(string mapa, string talao, string material)
        {
            // Example: mapa "001", talao "T-07" and material " Couro Preto" give "1|7|couro
            // preto". A row with mapa "1", talao "7" and material "couro preto" gives the same
            // key.
            return Numeros(mapa) + "|" + Numeros(talao) + "|" + Normalizar(material);
        }

        /// <summary>
        /// Trace for "0-12-005": the digit groups are "0", "12" and "005". Stripping leading zeros
        /// gives "0", "12" and "5", and the leading "0" groups are dropped, giving "12-5". Text
        /// with no digits falls back to Normalizar. So does text whose only groups are zeros, such
        /// as "000", which stays "000".
        /// </summary>
        private static string Numeros(string texto)
        {
            // Os grupos de dígitos, por inteiro e sem zero à esquerda.
            var grupos = Regex.Matches(texto ?? "", @"\d+")
                .Cast<Match>()
                .Select(m => m.Value.TrimStart('0'))
                .Select(g => g.Length == 0 ? "0" : g)
                .SkipWhile(g => g == "0")
                .ToList();
            return grupos.Count > 0 ? string.Join("-", grupos) : Normalizar(texto);
        }

        /// <summary>
        /// A date cell stores an OLE Automation serial day number. Only values between 20000 and
        /// 80000 are read as dates and shown as dd/MM/yyyy. Anything else, including text already
        /// typed as a date, is returned unchanged.
        /// </summary>
        private static string DataComoTexto(string valor)
        {
            double serial;
            if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out serial)
                && serial > 20000 && serial < 80000)
                return System.DateTime.FromOADate(serial).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return valor;
        }

        /// <summary>
        /// Entries are written in list order into consecutive rows after the last filled row. The
        /// returned Resultado holds the first and last row written and how many rows were inserted.
        /// </summary>
        public static Resultado Lancar(string arquivo, IList<Lancamento> lancamentos)
        {
            // An empty or null list throws before the file is touched.
            if (lancamentos == null || lancamentos.Count == 0)
                throw new System.ArgumentException("Nada para lançar.");

            // Em memória: o arquivo pode estar aberto no Excel, e travado não dá para gravar nele.
            var buffer = new MemoryStream();
            // The whole file is copied into memory with FileShare.ReadWrite, so a workbook open in
            // Excel can still be read.
            using (var s = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                s.CopyTo(buffer);

            var relatorio = new Resultado { Arquivo = arquivo };
            // leaveOpen is true because Update mode writes the zip into buffer when the archive is
            // disposed. buffer.ToArray below must run after this using block ends, and it needs
            // the stream still open.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, true))
            {
                var leitura = Ler(zip);
                if (leitura.Colunas == null)
                    throw new System.InvalidOperationException(
                        "Não achei o cabeçalho da planilha de rendimento (colunas Mapa, Material e Consumo Mapa).");
                var col = leitura.Colunas;

                // A última linha já lançada (com Mapa ou Material). Ela não é necessariamente o fim da
                // tabela: abaixo dela pode vir a linha de TOTAL.
                int ultimaLancada = leitura.Linhas.Keys
                    .Where(r => r > leitura.LinhaDoCabecalho)
                    .Where(r => leitura.Texto(leitura.Linhas[r], col.Mapa).Length > 0
                             || leitura.Texto(leitura.Linhas[r], col.Material).Length > 0)
                    .DefaultIfEmpty(leitura.LinhaDoCabecalho).Max();

                // With 3 entries and last filled row 10, rows 11 to 13 are written.
                int primeira = ultimaLancada + 1;
                int ultima = primeira + lancamentos.Count - 1;

                // O espaço livre termina onde começa o que já está lá: o TOTAL que já tem fórmula.
                int? linhaDeTotal = leitura.Linhas.Keys
                    .Where(r => r >= primeira)
                    .Where(r => EhLinhaDeTotal(leitura, leitura.Linhas[r]))
                    .Cast<int?>().FirstOrDefault();

                // This is the model row whose formulas and styles new rows copy. With no data yet,
                // it is the row just under the header, which may be a blank template row.
                int ultimaPreenchida = ultimaLancada > leitura.LinhaDoCabecalho ? ultimaLancada : leitura.LinhaDoCabecalho + 1;

                // Example: rows 11 to 13 reach TOTAL on row 12, so 13 - 12 + 1 = 2 rows are
                // inserted at 12. TOTAL moves to row 14, and rows 11 to 13 are free.
                if (linhaDeTotal.HasValue && ultima >= linhaDeTotal.Value)
                {
                    int quantas = ultima - linhaDeTotal.Value + 1;
                    // The model row is above the inserted block, so it keeps its number. Reading
                    // it after the insertion below is still correct.
                    InserirLinhas(zip, leitura, linhaDeTotal.Value, quantas, ultimaPreenchida);
                    relatorio.LinhasCriadas = quantas;
                }

                XElement linhaModelo;
                // linhaModelo stays null when the model row has no XML element. In that case no
                // formulas are completed.
                leitura.Linhas.TryGetValue(ultimaPreenchida, out linhaModelo);
                // The style is taken from an existing date cell so the serial written below shows
                // as a date.
                string estiloData = EstiloDeData(leitura, col.Data);

                for (int i = 0; i < lancamentos.Count; i++)
                {
                    var p = lancamentos[i];
                    // ObterLinha returns the existing row element, or creates one in row order.
                    // Rows just inserted already exist in the XML.
                    var linha = ObterLinha(leitura.SheetData, primeira + i);
                    // The check skips the case where the entry lands in the model row itself. That
                    // happens when no data exists yet and the first entry goes into the template
                    // row.
                    if (linhaModelo != null && linhaModelo != linha) CompletarFormulas(leitura, linhaModelo, linha);

                    if (col.Data != null) Numero(linha, col.Data, p.Data.ToOADate(), estiloData);
                    if (col.Mapa != null) Texto(linha, col.Mapa, p.Mapa);
                    if (col.Talao != null)
                    {
                        long talao;
                        // NumberStyles.None accepts digits only. "0012" is stored as the number
                        // 12; "12A", "-5" or " 7 " after trimming succeed only if they are pure
                        // digits, and anything else is written as text.
                        if (long.TryParse((p.Talao ?? "").Trim(), System.Globalization.NumberStyles.None,
                            CultureInfo.InvariantCulture, out talao)) Numero(linha, col.Talao, talao, null);
                        else Texto(linha, col.Talao, p.Talao);
                    }
                    if (col.Material != null) Texto(linha, col.Material, p.Material);
                    // Camadas is written as at least 1, even when the entry holds 0 or a negative
                    // number.
                    if (col.Camadas != null) Numero(linha, col.Camadas, System.Math.Max(1, p.Camadas), null);
                    if (col.ConsumoMapa != null) Consumo(linha, col.ConsumoMapa, p.Consumos);
                }

                // This must run after the rows are written, so the sheet's used range covers the
                // new last row.
                AtualizarDimensao(leitura, ultima);
                // The sheet part is saved before RecalcularAoAbrir rewrites workbook.xml. Both are
                // inside the using block so that disposal writes the archive to buffer.
                leitura.Salvar(zip);
                RecalcularAoAbrir(zip);
                relatorio.PrimeiraLinha = primeira;
                relatorio.UltimaLinha = ultima;
            }

            // Grava numa cópia temporária ao lado e copia por cima do original.
            var temporario = arquivo + ".is-tmp";
            // A failure while writing the temp file leaves the original untouched.
            File.WriteAllBytes(temporario, buffer.ToArray());
            // When the copy fails, for example because the original is locked, the exception
            // propagates. The temp file is still removed on a best-effort basis.
            try { File.Copy(temporario, arquivo, true); }
            finally { try { File.Delete(temporario); } catch (System.Exception) { } }
            return relatorio;
        }

        /// <summary>A primeira aba do arquivo, com os textos compartilhados e o cabeçalho
        /// procurado nas 20 primeiras linhas: vale a linha que tem Mapa, Material e Consumo Mapa.</summary>
        private static Leitura Ler(ZipArchive zip)
        {
            // Uses the first sheet listed in workbook.xml. Its relationship id is resolved through
            // workbook.xml.rels to the part path.
            var leitura = new Leitura();
            var workbook = Carregar(zip, "xl/workbook.xml");
            var rels = Carregar(zip, "xl/_rels/workbook.xml.rels");
            // A workbook with no sheet element throws here, as do missing workbook or rels parts
            // in Carregar.
            var primeiraAba = workbook.Descendants(Ns + "sheet").First();
            string id = (string)primeiraAba.Attribute(NsRel + "id");
            string alvo = (string)rels.Descendants(NsPkg + "Relationship")
                .First(r => (string)r.Attribute("Id") == id).Attribute("Target");
            // An absolute Target ("/xl/worksheets/sheet1.xml") loses its slash. A relative one
            // ("worksheets/sheet1.xml") is resolved under "xl/".
            leitura.ParteDaAba = alvo.StartsWith("/") ? alvo.TrimStart('/') : "xl/" + alvo;
            leitura.NomeDaAba = (string)primeiraAba.Attribute("name");

            // Cells of type "s" index into this list by position. Rich-text entries are flattened
            // by joining all their text runs.
            var compartilhados = zip.GetEntry("xl/sharedStrings.xml");
            if (compartilhados != null)
                foreach (var si in Carregar(zip, compartilhados.FullName).Root.Elements(Ns + "si"))
                    leitura.Textos.Add(string.Concat(si.Descendants(Ns + "t").Select(t => t.Value)));

            using (var s = zip.GetEntry(leitura.ParteDaAba).Open()) leitura.Aba = XDocument.Load(s);
            leitura.SheetData = leitura.Aba.Root.Element(Ns + "sheetData");
            foreach (var linha in leitura.SheetData.Elements(Ns + "row"))
                leitura.Linhas[(int)linha.Attribute("r")] = linha;

            // Linhas is sorted, so rows are tried top down. The first row within the first 20 that
            // has Mapa, Material and Consumo Mapa becomes the header.
            foreach (var par in leitura.Linhas.Where(p => p.Key <= 20))
            {
                var col = new Colunas();
                foreach (var celula in par.Value.Elements(Ns + "c"))
                {
                    // Normalizar makes "Talão" match "talao" and "Consumo Mapa (kg)" match by
                    // prefix. If a title repeats within the row, only its first column is kept.
                    string titulo = Normalizar(leitura.ValorComoTexto(celula));
                    string coluna = ColunaDe((string)celula.Attribute("r"));
                    if (titulo == "data" && col.Data == null) col.Data = coluna;
                    else if (titulo == "mapa" && col.Mapa == null) col.Mapa = coluna;
                    else if ((titulo == "talao" || titulo == "talo") && col.Talao == null) col.Talao = coluna;
                    else if (titulo == "material" && col.Material == null) col.Material = coluna;
                    else if (titulo == "camadas" && col.Camadas == null) col.Camadas = coluna;
                    else if (titulo.StartsWith("consumo mapa") && col.ConsumoMapa == null) col.ConsumoMapa = coluna;
                }
                // Data, Talao and Camadas are optional. They stay null when absent, and their
                // writes are skipped.
                if (col.Mapa != null && col.Material != null && col.ConsumoMapa != null)
                {
                    leitura.LinhaDoCabecalho = par.Key;
                    leitura.Colunas = col;
                    break;
                }
            }
            return leitura;
        }

        /// <summary>
        /// A row counts as a total row if any cell's text starts with "total" after normalization,
        /// or any cell holds a formula containing "SUM(".
        /// </summary>
        private static bool EhLinhaDeTotal(Leitura leitura, XElement linha)
        {
            foreach (var celula in linha.Elements(Ns + "c"))
            {
                if (Normalizar(leitura.ValorComoTexto(celula)).StartsWith("total")) return true;
                var formula = (string)celula.Element(Ns + "f");
                if (formula != null && formula.IndexOf("SUM(", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>A célula não guarda o
        /// formato: guarda o estilo (s="24"), que aponta para o formato numérico guardado no
        /// styles.xml. Então o estilo a copiar é o de qualquer linha já preenchida.</summary>
        private static string EstiloDeData(Leitura leitura, string colunaData)
        {
            // Scans data rows top down. It returns the style of the first date cell that is a
            // plain number (no t attribute) with a value and a style. It returns null when none
            // qualifies, and Numero then leaves the style alone.
            if (colunaData == null) return null;
            foreach (var linha in leitura.Linhas.Where(p => p.Key > leitura.LinhaDoCabecalho).Select(p => p.Value))
            {
                var celula = linha.Elements(Ns + "c")
                    .FirstOrDefault(c => ColunaDe((string)c.Attribute("r")) == colunaData);
                if (celula != null && celula.Attribute("t") == null && celula.Element(Ns + "v") != null
                    && celula.Attribute("s") != null) return (string)celula.Attribute("s");
            }
            return null;
        }

        // ---------- inserção de linhas + deslocamento do que vem depois ----------------------------

        private static void InserirLinhas(ZipArchive zip, Leitura leitura, int antesDe, int quantas, int linhaModelo)
        {
            string aba = leitura.NomeDaAba;
            // 1) fórmulas: o que aponta para a região deslocada anda junto.
            foreach (var f in leitura.SheetData.Descendants(Ns + "f").ToList())
            {
                if (!string.IsNullOrEmpty(f.Value))
                {
                    // Only references to this sheet move. Ranges ending just above the insertion
                    // point grow to cover the new rows.
                    var nova = DeslocarFormulaDaAba(f.Value, aba, antesDe, quantas);
                    if (nova != f.Value)
                    {
                        f.Value = nova;
                        // O valor guardado era da fórmula antiga: removido, o Excel recalcula.
                        f.Parent.Element(Ns + "v")?.Remove();
                    }
                }
                var refAtributo = f.Attribute("ref");
                // A shared formula's ref range only moves, never grows.
                if (refAtributo != null) refAtributo.Value = DeslocarFormula(refAtributo.Value, antesDe, quantas, false);
            }

            // 2) linhas e células, de baixo para cima para não sobrescrever quem ainda não andou.
            foreach (int r in leitura.Linhas.Keys.Where(k => k >= antesDe).OrderByDescending(k => k).ToList())
            {
                var linha = leitura.Linhas[r];
                linha.SetAttributeValue("r", r + quantas);
                foreach (var celula in linha.Elements(Ns + "c"))
                    celula.SetAttributeValue("r", ColunaDe((string)celula.Attribute("r")) + (r + quantas));
                leitura.Linhas.Remove(r);
                leitura.Linhas[r + quantas] = linha;
            }

            // 3) as referências que apontam para a aba inteira.
            foreach (var e in leitura.Aba.Root.Elements()
                .Where(e => e.Name.LocalName == "autoFilter" || e.Name.LocalName == "dimension"))
                e.SetAttributeValue("ref", DeslocarFormula((string)e.Attribute("ref"), antesDe, quantas, false));
            foreach (var e in leitura.Aba.Root.Descendants(Ns + "mergeCell"))
                e.SetAttributeValue("ref", DeslocarFormula((string)e.Attribute("ref"), antesDe, quantas, false));
            foreach (var e in leitura.Aba.Root.Elements(Ns + "conditionalFormatting")
                .Concat(leitura.Aba.Root.Descendants(Ns + "dataValidation")))
                e.SetAttributeValue("sqref", DeslocarFormula((string)e.Attribute("sqref"), antesDe, quantas, false));
            foreach (var e in leitura.Aba.Root.Elements(Ns + "conditionalFormatting").Descendants(Ns + "formula")
                .Concat(leitura.Aba.Root.Descendants(Ns + "formula1")).Concat(leitura.Aba.Root.Descendants(Ns + "formula2")))
                e.Value = DeslocarFormulaDaAba(e.Value, aba, antesDe, quantas);

            // Defined names live in workbook.xml, and comments live in their own parts, so both
            // are adjusted in the zip directly.
            AjustarNomes(zip, aba, antesDe, quantas);
            AjustarComentarios(zip, leitura, antesDe, quantas);

            // 4) as linhas novas copiam o desenho da última linha de verdade da tabela
            // (a modelo), que é onde estão as fórmulas e os formatos.
            XElement modelo;
            // The requested model row is used only when it exists and lies above the insertion
            // point. Otherwise the last row above the insertion point is used.
            if (!leitura.Linhas.TryGetValue(linhaModelo, out modelo) || linhaModelo >= antesDe)
                modelo = leitura.Linhas.Where(p => p.Key < antesDe).Select(p => p.Value).LastOrDefault();
            // New rows go after the last row element above the insertion point, so sheetData stays
            // in ascending row order.
            XElement ancora = leitura.Linhas.Where(p => p.Key < antesDe).Select(p => p.Value).LastOrDefault();

            for (int i = 0; i < quantas; i++)
            {
                int numero = antesDe + i;
                // Row-level attributes such as height or style come from the model, except r.
                var nova = new XElement(Ns + "row", modelo == null ? null
                    : modelo.Attributes().Where(a => a.Name.LocalName != "r"));
                nova.SetAttributeValue("r", numero);
                if (modelo != null)
                {
                    int linhaDoModelo = (int)modelo.Attribute("r");
                    foreach (var celula in modelo.Elements(Ns + "c"))
                    {
                        string coluna = ColunaDe((string)celula.Attribute("r"));
                        var copia = new XElement(Ns + "c", new XAttribute("r", coluna + numero));
                        if (celula.Attribute("s") != null) copia.SetAttributeValue("s", (string)celula.Attribute("s"));
                        // Formulas are copied with their relative rows moved to the new row.
                        // Shared formulas are expanded through their master first.
                        string formula = FormulaDaCelula(leitura, celula, linhaDoModelo);
                        if (formula != null) copia.Add(new XElement(Ns + "f", DeslocarLinhaDaFormula(formula, linhaDoModelo, numero)));
                        else if (celula.Attribute("t") == null && (string)celula.Element(Ns + "v") == "0"
                            && LinhaDeConstante(coluna, leitura)) copia.Add(new XElement(Ns + "v", "0"));
                        nova.Add(copia);
                    }
                }
                ancora.AddAfterSelf(nova);
                ancora = nova;
                // The new row is registered so later lookups in Lancar see it.
                leitura.Linhas[numero] = nova;
            }
        }

        // ---------- fórmulas: completar e cópia com deslocamento ----------------------------------

        /// <summary>A linha lançada recebe as fórmulas da linha modelo nas colunas que o lançamento
        /// não escreve (fora Camadas): só nas células vazias ou com 0 — uma célula que já tem fórmula
        /// não é tocada.</summary>
        private static void CompletarFormulas(Leitura leitura, XElement modelo, XElement linha)
        {
            // Example: the model is row 10 with =C10*D10 in E; target row 11 gets =C11*D11.
            int linhaModelo = (int)modelo.Attribute("r");
            int linhaAlvo = (int)linha.Attribute("r");
            foreach (var celula in modelo.Elements(Ns + "c"))
            {
                string coluna = ColunaDe((string)celula.Attribute("r"));
                // Entry columns and Camadas are skipped because Lancar writes them itself.
                if (!LinhaDeConstante(coluna, leitura) || coluna == leitura.Colunas.Camadas) continue;
                string formula = FormulaDaCelula(leitura, celula, linhaModelo);
                if (formula == null) continue;
                var destino = ObterCelula(linha, coluna);
                // A cell that already has a formula is left as it is.
                if (destino.Element(Ns + "f") != null) continue;
                string texto = leitura.ValorComoTexto(destino);
                // Only empty cells or cells holding exactly "0" are replaced. Any other value
                // stays.
                if (texto.Length > 0 && texto != "0") continue;
                // The type and content are removed so the cell holds only the formula. An existing
                // style is kept; otherwise the model's style is copied.
                destino.Attribute("t")?.Remove();
                destino.Elements().Remove();
                if (destino.Attribute("s") == null && celula.Attribute("s") != null)
                    destino.SetAttributeValue("s", (string)celula.Attribute("s"));
                destino.Add(new XElement(Ns + "f", DeslocarLinhaDaFormula(formula, linhaModelo, linhaAlvo)));
            }
        }

        /// <summary>As colunas que não são de lançamento (Data, Mapa, Talão, Material e
        /// Consumo Mapa).</summary>
        private static bool LinhaDeConstante(string coluna, Leitura leitura)
        {
            // A null column on either side never equals a real column letter. Missing optional
            // columns therefore do not exclude anything.
            var col = leitura.Colunas;
            return coluna != col.Data && coluna != col.Mapa && coluna != col.Talao && coluna != col.Material && coluna != col.ConsumoMapa;
        }

        /// <summary>A fórmula de uma célula: ela mesma, ou a da célula mestre do compartilhamento
        /// (que no arquivo vem sem a fórmula, que o Excel recalcula a partir da mestre).</summary>
        private static string FormulaDaCelula(Leitura leitura, XElement celula, int linhaDaCelula)
        {
            // A cell without an f element has no formula.
            var f = celula.Element(Ns + "f");
            if (f == null) return null;
            if (!string.IsNullOrEmpty(f.Value)) return f.Value;
            // A non-master shared cell has an empty f with t="shared" and a si group id. Any other
            // empty f has no text to return.
            if ((string)f.Attribute("t") != "shared") return null;
            string si = (string)f.Attribute("si");
            // The master is the cell in the same si group whose f carries the text.
            var mestre = leitura.SheetData.Descendants(Ns + "f")
                .FirstOrDefault(x => (string)x.Attribute("t") == "shared"
                    && (string)x.Attribute("si") == si && !string.IsNullOrEmpty(x.Value));
            if (mestre == null) return null;
            int linhaDaMestre = LinhaDe((string)mestre.Parent.Attribute("r"));
            // Example: master in E5 with "C5*D5", cell on row 8: the result is "C8*D8".
            return DeslocarLinhaDaFormula(mestre.Value, linhaDaMestre, linhaDaCelula);
        }

        /// <summary>Desloca as referências de linha relativa; as com a linha fixa ($) não se
        /// mexem.</summary>
        private static string DeslocarLinhaDaFormula(string formula, int de, int para)
        {
            // Example: moving "A5+$B$5+C$5" from row 5 to row 8 gives "A8+$B$5+C$5". A $ on the
            // column alone does not stop the row from moving.
            return Referencia.Replace(formula, m =>
            {
                int linha = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                if (m.Groups[3].Value == "$") return m.Value;
                return m.Groups[1].Value + m.Groups[2].Value + (linha + (para - de)).ToString(CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Desloca as referências que apontam para a região que andou (linha <paramref name="antesDe"/>
        /// em diante). Com <paramref name="estenderFaixas"/>, uma faixa que termina logo antes da
        /// região cresce junto, fora a horizontal de uma linha só. Os nomes definidos, o autoFilter, a dimensão, os comentários e o ref
        /// das fórmulas compartilhadas usam estenderFaixas=false: ali a faixa só anda, não cresce.
        /// </summary>
        private static string DeslocarFormula(string formula, int antesDe, int quantas, bool estenderFaixas = true)
        {
            // Empty or null formulas are returned as they are.
            if (string.IsNullOrEmpty(formula)) return formula;

            // Uma faixa que termina logo antes da região cresce junto, fora a horizontal de uma linha só. "§" protege a ponta
            // de baixo da passada seguinte, que desloca qualquer referência da região.
            formula = Regex.Replace(formula, @"(\$?[A-Z]{1,3}\$?\d+):(\$?)([A-Z]{1,3})(\$?)(\d+)(?!\d)", m =>
            {
                int fim = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                int inicio = int.Parse(Regex.Match(m.Groups[1].Value, @"\d+$").Value, CultureInfo.InvariantCulture);
                bool horizontal = inicio == fim && Regex.Match(m.Groups[1].Value, "[A-Z]+").Value != m.Groups[3].Value;
                if (estenderFaixas && fim == antesDe - 1 && !horizontal)
                    return m.Groups[1].Value + ":" + m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value + "§" + (fim + quantas).ToString(CultureInfo.InvariantCulture);
                return m.Value;
            });

            // Every remaining reference at or below antesDe moves down by quantas: E12 becomes
            // E14, while E4 stays. The "§13" end is skipped because no column letter touches its
            // digits.
            formula = Referencia.Replace(formula, m =>
            {
                int linha = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                if (linha < antesDe) return m.Value;
                return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + (linha + quantas).ToString(CultureInfo.InvariantCulture);
            });
            // Removing the marker gives the final "SUM(E4:E13)".
            return formula.Replace("§", "");
        }

        /// <summary>Como DeslocarFormula, mas as referências a outras abas ficam como estão.</summary>
        private static string DeslocarFormulaDaAba(string formula, string aba, int antesDe, int quantas, bool estenderFaixas = true)
        {
            // References qualified with another sheet's name are not moved. A bare reference or
            // one naming this sheet is treated as this sheet's.
            if (string.IsNullOrEmpty(formula)) return formula;
            var guardadas = new List<string>();
            // Matches Name!A1 or 'Quoted name'!A1:B2, with doubled quotes inside quoted names.
            string protegida = Regex.Replace(formula,
                @"(?:'(?:[^']|'')+'|[^\W\d][\w\.]*)!\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?", m =>
                {
                    string nome = m.Value.Substring(0, m.Value.LastIndexOf('!'));
                    if (nome.StartsWith("'")) nome = nome.Substring(1, nome.Length - 2).Replace("''", "'");
                    if (nome == aba) return m.Value;
                    guardadas.Add(m.Value);
                    // Example with aba "Dados": "Resumo!B12+C12" becomes "¤0¤+C12", then
                    // "¤0¤+C14", then "Resumo!B12+C14".
                    return "¤" + (guardadas.Count - 1).ToString(CultureInfo.InvariantCulture) + "¤";
                });
            string deslocada = DeslocarFormula(protegida, antesDe, quantas, estenderFaixas);
            return Regex.Replace(deslocada, @"¤(\d+)¤",
                m => guardadas[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
        }

        /// <summary>Os nomes definidos do workbook guardam as faixas também.</summary>
        private static void AjustarNomes(ZipArchive zip, string aba, int antesDe, int quantas)
        {
            // workbook.xml is read again here because Ler keeps only the sheet part. It is
            // rewritten only when a name actually changed.
            var entrada = zip.GetEntry("xl/workbook.xml");
            XDocument doc;
            using (var s = entrada.Open()) doc = XDocument.Load(s);
            bool mudou = false;
            foreach (var nome in doc.Descendants(Ns + "definedName"))
            {
                // Names use estenderFaixas=false, so a named range ending just above the insertion
                // point keeps its size.
                var novo = DeslocarFormulaDaAba(nome.Value, aba, antesDe, quantas, false);
                if (novo != nome.Value) { nome.Value = novo; mudou = true; }
            }
            if (mudou) Gravar(zip, "xl/workbook.xml", doc);
        }

        /// <summary>
        /// Os comentários e o desenho dos comentários (xl/comments*.xml, xl/drawings/*.vml)
        /// são por linha: os da região deslocada andam junto.
        /// </summary>
        private static void AjustarComentarios(ZipArchive zip, Leitura leitura, int antesDe, int quantas)
        {
            // Only parts named like "xl/comments1.xml" are touched. A comment whose row is at or
            // after antesDe moves down by quantas.
            foreach (var entrada in zip.Entries.Where(e =>
                Regex.IsMatch(e.FullName, @"^xl/comments\d*\.xml$")).ToList())
            {
                XDocument doc;
                using (var s = entrada.Open()) doc = XDocument.Load(s);
                bool mudou = false;
                foreach (var comentario in doc.Descendants(Ns + "comment"))
                {
                    string referencia = (string)comentario.Attribute("ref");
                    int linha = LinhaDe(referencia);
                    if (linha < antesDe) continue;
                    comentario.SetAttributeValue("ref", ColunaDe(referencia) + (linha + quantas));
                    mudou = true;
                }
                if (mudou) Gravar(zip, entrada.FullName, doc);
            }

            // The VML shapes that draw comment boxes are edited as plain text.
            foreach (var entrada in zip.Entries.Where(e =>
                e.FullName.StartsWith("xl/drawings/") && e.FullName.EndsWith(".vml")).ToList())
            {
                string texto;
                using (var r = new StreamReader(entrada.Open())) texto = r.ReadToEnd();
                // O marcador de cada balão (x:Row começa em 0, por isso o passo: a linha N é o N-1).
                string novo = Regex.Replace(texto, @"<x:Row>(\d+)</x:Row>", m =>
                {
                    // Example with antesDe 12 and quantas 2: x:Row 11 is row 12, so it becomes 12
                    // + 2 - 1 = 13, which is zero-based row 14.
                    int linha = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
                    return linha >= antesDe ? string.Format("<x:Row>{0}</x:Row>", linha + quantas - 1) : m.Value;
                });
                if (novo == texto) continue;
                string parte = entrada.FullName;
                // ZipArchive in Update mode is rewritten here by deleting the entry and creating a
                // new one with the same name.
                entrada.Delete();
                using (var w = new StreamWriter(zip.CreateEntry(parte).Open(), new UTF8Encoding(false)))
                    w.Write(novo);
            }
        }

        // ---------- células -----------------------------------------------------------------------

        private static XElement ObterLinha(XElement sheetData, int r)
        {
            // A linear scan for the row element. A row created here is not added to
            // Leitura.Linhas.
            var linha = sheetData.Elements(Ns + "row").FirstOrDefault(x => (int)x.Attribute("r") == r);
            if (linha != null) return linha;
            linha = new XElement(Ns + "row", new XAttribute("r", r));
            var proxima = sheetData.Elements(Ns + "row").FirstOrDefault(x => (int)x.Attribute("r") > r);
            // The new row goes before the first higher-numbered row, because SpreadsheetML expects
            // rows in ascending order.
            if (proxima != null) proxima.AddBeforeSelf(linha);
            else sheetData.Add(linha);
            return linha;
        }

        /// <summary>
        /// A new cell takes the row's r attribute. It is placed before the first cell whose column
        /// index is higher: inserting C into a row holding A and D puts it before D.
        /// </summary>
        private static XElement ObterCelula(XElement linha, string coluna)
        {
            int r = (int)linha.Attribute("r");
            var celula = linha.Elements(Ns + "c").FirstOrDefault(x => ColunaDe((string)x.Attribute("r")) == coluna);
            if (celula != null) return celula;
            // As células dentro da linha têm que ficar na ordem das colunas.
            celula = new XElement(Ns + "c", new XAttribute("r", coluna + r));
            var depois = linha.Elements(Ns + "c")
                .FirstOrDefault(x => IndiceDaColuna(ColunaDe((string)x.Attribute("r"))) > IndiceDaColuna(coluna));
            if (depois != null) depois.AddBeforeSelf(celula);
            else linha.Add(celula);
            return celula;
        }

        /// <summary>
        /// The cell's type and content are removed, but its style attribute is kept.
        /// </summary>
        private static XElement Limpar(XElement linha, string coluna)
        {
            var celula = ObterCelula(linha, coluna);
            celula.Attribute("t")?.Remove();
            celula.Elements().Remove();
            return celula;
        }

        /// <summary>
        /// Text is stored inline rather than in sharedStrings.xml, so the shared list never needs
        /// updating. Null or empty text leaves a blank cell.
        /// </summary>
        private static void Texto(XElement linha, string coluna, string texto)
        {
            var celula = Limpar(linha, coluna);
            if (string.IsNullOrEmpty(texto)) return;
            celula.SetAttributeValue("t", "inlineStr");
            celula.Add(new XElement(Ns + "is", new XElement(Ns + "t", texto)));
        }

        /// <summary>
        /// "R" with invariant culture writes a round-trippable number with a dot as the decimal
        /// separator.
        /// </summary>
        private static void Numero(XElement linha, string coluna, double valor, string estilo)
        {
            var celula = Limpar(linha, coluna);
            if (estilo != null) celula.SetAttributeValue("s", estilo);
            celula.Add(new XElement(Ns + "v", valor.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Example: [0.5, 0, 1.23456] keeps only the positives and rounds them to [0.5, 1.2346]. It
        /// writes the formula "0.5+1.2346" with cached value 1.7346. One value is written plainly.
        /// None writes 0.
        /// </summary>
        private static void Consumo(XElement linha, string coluna, List<double> consumos)
        {
            var lista = (consumos ?? new List<double>()).Where(v => v > 0).Select(v => System.Math.Round(v, 4)).ToList();
            var celula = Limpar(linha, coluna);
            if (lista.Count <= 1)
            {
                celula.Add(new XElement(Ns + "v", (lista.Count == 0 ? 0 : lista[0]).ToString("R", CultureInfo.InvariantCulture)));
                return;
            }
            celula.Add(new XElement(Ns + "f", string.Join("+", lista.Select(v => v.ToString("0.####", CultureInfo.InvariantCulture)))));
            celula.Add(new XElement(Ns + "v", System.Math.Round(lista.Sum(), 4).ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Only a ref of the form "A1:H40" is changed, and only to grow it: with a last row of 45
        /// it becomes "A1:H45". A larger or differently shaped ref is left alone.
        /// </summary>
        private static void AtualizarDimensao(Leitura leitura, int ultimaLancada)
        {
            var dim = leitura.Aba.Root.Element(Ns + "dimension");
            if (dim == null) return;
            var m = Regex.Match((string)dim.Attribute("ref") ?? "", @"^([A-Z]+\d+):([A-Z]+)(\d+)$");
            if (m.Success && int.Parse(m.Groups[3].Value) < ultimaLancada)
                dim.SetAttributeValue("ref", string.Format("{0}:{1}{2}", m.Groups[1].Value, m.Groups[2].Value, ultimaLancada));
        }

        /// <summary>As fórmulas guardam os valores que tinham na hora. Sem a cadeia de
        /// cálculo e com fullCalcOnLoad o Excel recalcula o arquivo inteiro ao abrir.</summary>
        private static void RecalcularAoAbrir(ZipArchive zip)
        {
            // When calcChain.xml is deleted, its content-type override and workbook relationship
            // are removed too, so the package does not point to a missing part.
            var calcChain = zip.GetEntry("xl/calcChain.xml");
            if (calcChain != null)
            {
                calcChain.Delete();
                var tipos = Carregar(zip, "[Content_Types].xml");
                tipos.Root.Elements(NsTipos + "Override")
                    .Where(o => (string)o.Attribute("PartName") == "/xl/calcChain.xml").Remove();
                Gravar(zip, "[Content_Types].xml", tipos);
                var rels = Carregar(zip, "xl/_rels/workbook.xml.rels");
                rels.Root.Elements(NsPkg + "Relationship")
                    .Where(r => ((string)r.Attribute("Target") ?? "").EndsWith("calcChain.xml")).Remove();
                Gravar(zip, "xl/_rels/workbook.xml.rels", rels);
            }
            XDocument wb;
            using (var s = zip.GetEntry("xl/workbook.xml").Open()) wb = XDocument.Load(s);
            var calcPr = wb.Root.Element(Ns + "calcPr");
            if (calcPr == null)
            {
                calcPr = new XElement(Ns + "calcPr");
                // A new calcPr goes after the last of these elements present, as the workbook
                // schema orders children. Without any of them it is appended.
                var depois = wb.Root.Elements().LastOrDefault(e => new[] { "definedNames", "externalReferences",
                    "functionGroups", "sheets", "bookViews" }.Contains(e.Name.LocalName));
                if (depois != null) depois.AddAfterSelf(calcPr);
                else wb.Root.Add(calcPr);
            }
            calcPr.SetAttributeValue("fullCalcOnLoad", "1");
            Gravar(zip, "xl/workbook.xml", wb);
        }

        // ---------- pacote -------------------------------------------------------------------------

        private static XDocument Carregar(ZipArchive zip, string parte)
        {
            // A missing part makes GetEntry return null, and Open then throws.
            using (var s = zip.GetEntry(parte).Open()) return XDocument.Load(s);
        }

        private static void Gravar(ZipArchive zip, string parte, XDocument doc)
        {
            // A part is replaced by deleting and recreating its entry. It is written as UTF-8
            // without BOM and without added whitespace.
            zip.GetEntry(parte)?.Delete();
            using (var w = new StreamWriter(zip.CreateEntry(parte).Open(), new UTF8Encoding(false)))
                doc.Save(w, SaveOptions.DisableFormatting);
        }

        private static string ColunaDe(string referencia)
        {
            // "AB12" gives "AB". A reference with a $ before the column gives "".
            return new string((referencia ?? "").TakeWhile(char.IsLetter).ToArray());
        }

        private static int LinhaDe(string referencia)
        {
            int linha;
            // "AB12" gives 12. Text with no number after the letters gives 0.
            return int.TryParse(new string((referencia ?? "").SkipWhile(char.IsLetter).ToArray()), out linha) ? linha : 0;
        }

        private static int IndiceDaColuna(string coluna)
        {
            int indice = 0;
            // Base-26 with A = 1: "C" is 3 and "AB" is 1 × 26 + 2 = 28. Only ordering uses it.
            foreach (char c in coluna ?? "") indice = indice * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            return indice;
        }

        private static string Normalizar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            // Lowercasing and canonical decomposition split accents from letters, and the loop
            // then drops those marks: "Talão" becomes "talao".
            var decomposto = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var semAcento = new StringBuilder();
            foreach (char c in decomposto)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) semAcento.Append(c);
            // Runs of whitespace collapse to one space, so "Consumo  Mapa" matches "consumo mapa".
            return Regex.Replace(semAcento.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>
        /// The SpreadsheetML main namespace. Rows, cells, formulas and workbook elements are looked
        /// up through it.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// The namespace of the r:id attribute that links a sheet element to its relationship.
        /// </summary>
        private static readonly XNamespace NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// The namespace of the Relationship elements in .rels parts.
        /// </summary>
        private static readonly XNamespace NsPkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// The namespace of [Content_Types].xml.
        /// </summary>
        private static readonly XNamespace NsTipos = "http://schemas.openxmlformats.org/package/2006/content-types";

        /// <summary>Uma referência de célula: $ da coluna, coluna, $ da linha e linha.</summary>
        private static readonly Regex Referencia = new Regex(@"(?<![A-Za-z_\d\.])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![\d\(])");

        // ---------- tipos --------------------------------------------------------------------------

        public class Lancamento
        {
            public System.DateTime Data { get; set; }
            public string Mapa { get; set; }
            public string Talao { get; set; }
            public string Material { get; set; }
            /// <summary>
            /// Computed on each read from Consumos; it is not written to the sheet.
            /// </summary>
            public double ConsumoTotal { get { return Consumos.Sum(); } }
            /// <summary>
            /// Defaults to 1. Lancar writes at least 1 anyway.
            /// </summary>
            public int Camadas { get; set; } = 1;
            /// <summary>
            /// Each positive value becomes one term of the Consumo Mapa formula.
            /// </summary>
            public List<double> Consumos { get; set; } = new List<double>();
        }

        /// <summary>
        /// The row range written by Lancar, plus the file path.
        /// </summary>
        public class Resultado
        {
            public string Arquivo { get; set; }
            public int PrimeiraLinha { get; set; }
            public int UltimaLinha { get; set; }
            /// <summary>
            /// Stays 0 when the entries fit above the TOTAL row without inserting.
            /// </summary>
            public int LinhasCriadas { get; set; }
        }

        /// <summary>
        /// Pairs one entry with one spreadsheet row that has the same key, holding the values as
        /// they are in the sheet.
        /// </summary>
        public class LancamentoExistente
        {
            public Lancamento Lancamento { get; set; }
            /// <summary>
            /// The 1-based worksheet row number.
            /// </summary>
            public int Linha { get; set; }
            /// <summary>
            /// A dd/MM/yyyy text when the cell held a date serial; otherwise the cell's own text.
            /// </summary>
            public string Data { get; set; }
            public string Mapa { get; set; }
            public string Talao { get; set; }
            public string Material { get; set; }
            /// <summary>
            /// Null when the stored value is not a number in invariant culture.
            /// </summary>
            public double? Consumo { get; set; }
        }

        /// <summary>
        /// Column letters found in the header row; a field is null when its title was not found.
        /// </summary>
        private class Colunas
        {
            public string Data;
            public string Mapa;
            public string Talao;
            public string Material;
            public string Camadas;
            public string ConsumoMapa;
        }

        /// <summary>
        /// A snapshot of the first sheet that all readers and editors share during one call.
        /// </summary>
        private class Leitura
        {
            /// <summary>
            /// The zip path of the sheet part, used again by Salvar.
            /// </summary>
            public string ParteDaAba;
            public string NomeDaAba;
            public XDocument Aba;
            public XElement SheetData;
            /// <summary>
            /// Data rows are those numbered above this one.
            /// </summary>
            public int LinhaDoCabecalho;
            public Colunas Colunas;
            public List<string> Textos = new List<string>();
            /// <summary>
            /// Rows keyed by row number in ascending order. InserirLinhas renumbers it to keep it
            /// matched with the XML.
            /// </summary>
            public SortedDictionary<int, XElement> Linhas = new SortedDictionary<int, XElement>();

            /// <summary>
            /// Returns "" when the column is unknown, the row is null, or the row has no cell in
            /// that column.
            /// </summary>
            public string Texto(XElement linha, string coluna)
            {
                if (coluna == null || linha == null) return "";
                var celula = linha.Elements(Ns + "c")
                    .FirstOrDefault(x => ColunaDe((string)x.Attribute("r")) == coluna);
                return ValorComoTexto(celula);
            }

            /// <summary>
            /// Inline strings are joined from their runs; type "s" reads the shared-string list by
            /// index. Any other type returns the raw stored value, such as a number or a formula's
            /// cached result. An out-of-range index gives "".
            /// </summary>
            public string ValorComoTexto(XElement celula)
            {
                if (celula == null) return "";
                string tipo = (string)celula.Attribute("t");
                if (tipo == "inlineStr")
                    return string.Concat(celula.Descendants(Ns + "t").Select(t => t.Value)).Trim();
                string valor = (string)celula.Element(Ns + "v");
                if (valor == null) return "";
                if (tipo == "s")
                {
                    int indice;
                    if (!int.TryParse(valor, out indice) || indice < 0 || indice >= Textos.Count) return "";
                    return Textos[indice].Trim();
                }
                return valor.Trim();
            }

            /// <summary>
            /// Replaces the sheet part with the edited Aba, in the same way Gravar does for other
            /// parts.
            /// </summary>
            public void Salvar(ZipArchive zip)
            {
                zip.GetEntry(ParteDaAba)?.Delete();
                using (var w = new StreamWriter(zip.CreateEntry(ParteDaAba).Open(), new UTF8Encoding(false)))
                    Aba.Save(w, SaveOptions.DisableFormatting);
            }
        }
    }
}
