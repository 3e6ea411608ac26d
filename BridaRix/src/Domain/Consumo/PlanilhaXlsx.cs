/*
 * Reads an .xlsx workbook by opening it as a zip archive and parsing its XML parts, and returns
 * each sheet as a sorted map of row number to column number to cell text. Ler loads the
 * shared-string table first. It then resolves sheet names to worksheet entries through
 * workbook.xml and its relationship file, and falls back to every XML file under xl/worksheets/
 * when that yields nothing. LerAba turns each worksheet's cell references into numeric coordinates
 * with Endereco and keeps only non-blank text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Lê planilhas .xlsx (Excel 2007 ou mais novo) sem depender do Excel — só
    /// System.IO.Compression (zip) + System.Xml.Linq, que já vêm no .NET.
    ///
    /// Guarda o texto de cada célula: textos compartilhados e textos em linha
    /// vêm como estão; número/data/booleano ficam com o valor gravado no
    /// arquivo. Arquivos .xls (Excel 97-2003) não são suportados — peça pra
    /// salvar como .xlsx.
    /// </summary>
    public static class PlanilhaXlsx
    {
        /// <summary>
        /// M matches sheet, row and cell elements, R the r:id attribute on sheet, and Rel the
        /// Relationship elements of the .rels file; a lookup in the wrong namespace silently
        /// matches nothing.
        /// </summary>
        private static readonly XNamespace M   = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R   = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Coluna is 1-based (A = 1) and repeats the key the cell is stored under in its row.
        /// </summary>
        public class Celula
        {
            public int    Coluna { get; set; }
            public string Texto  { get; set; }
        }

        public class Aba
        {
            public string Nome { get; set; }

            /// <summary>Linha -> (coluna -> célula), ordenadas por número.</summary>
            public SortedDictionary<int, SortedDictionary<int, Celula>> Linhas { get; } =
                new SortedDictionary<int, SortedDictionary<int, Celula>>();
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing path and InvalidOperationException for any
        /// extension other than .xlsx, compared without case, before the file is opened.
        /// </summary>
        public static List<Aba> Ler(string caminho)
        {
            if (!File.Exists(caminho))
                throw new FileNotFoundException("Arquivo não encontrado.", caminho);

            var extensao = Path.GetExtension(caminho);
            if (!string.Equals(extensao, ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Use um arquivo .xlsx (Excel 2007 ou mais novo). Arquivos .xls antigos: abra no Excel e salve como .xlsx.");

            var abas = new List<Aba>();
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var compartilhados = LerTextosCompartilhados(zip);

                // Nome de cada aba e o arquivo em que está.
                var nomesDasAbas = new List<KeyValuePair<string, string>>();
                // Any failure here, such as a missing workbook.xml or .rels entry or a repeated
                // relationship Id in ToDictionary, clears the list so the worksheets/ fallback
                // runs instead of the whole read failing.
                try
                {
                    var workbook = XDocument.Load(zip.GetEntry("xl/workbook.xml").Open());
                    var rels     = XDocument.Load(zip.GetEntry("xl/_rels/workbook.xml.rels").Open());
                    var alvos    = rels.Root.Elements(Rel + "Relationship")
                                       .ToDictionary(r => (string)r.Attribute("Id"),
                                                     r => (string)r.Attribute("Target"));
                    foreach (var sheet in workbook.Root.Descendants(M + "sheet"))
                    {
                        var rId = (string)sheet.Attribute(R + "id");
                        if (rId != null && alvos.TryGetValue(rId, out var alvo))
                        {
                            // Targets may be relative to xl/ ("worksheets/sheet1.xml") or rooted
                            // ("/xl/worksheets/sheet1.xml"); trimming the slash and adding xl/
                            // only when absent maps both to the zip entry name.
                            alvo = alvo.TrimStart('/');
                            if (!alvo.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
                                alvo = "xl/" + alvo;
                            nomesDasAbas.Add(new KeyValuePair<string, string>((string)sheet.Attribute("name"), alvo));
                        }
                    }
                }
                catch { nomesDasAbas.Clear(); }

                // In the fallback each sheet is named after its file ("sheet1") and the order
                // follows the zip entries, not the workbook.
                if (nomesDasAbas.Count == 0)
                {
                    // Arquivo sem workbook.xml reconhecível: lê o que achar em worksheets/.
                    nomesDasAbas = zip.Entries
                        .Where(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                                    && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        .Select(e => new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(e.Name), e.FullName))
                        .ToList();
                }

                foreach (var aba in nomesDasAbas)
                {
                    var entrada = zip.GetEntry(aba.Value);
                    // A relationship pointing at an entry the archive lacks is skipped rather than
                    // failing the read.
                    if (entrada == null) continue;
                    abas.Add(LerAba(aba.Key, XDocument.Load(entrada.Open()), compartilhados));
                }
            }
            return abas;
        }

        /// <summary>
        /// Returns an empty list when there is no shared-string part; every "s" cell then keeps its
        /// raw index as text.
        /// </summary>
        private static List<string> LerTextosCompartilhados(ZipArchive zip)
        {
            var textos = new List<string>();
            var entrada = zip.GetEntry("xl/sharedStrings.xml");
            if (entrada == null) return textos;

            var doc = XDocument.Load(entrada.Open());
            // Uma <si> existe por string do shared table; texto composto vem em
            // várias <t> (rich text) — juntamos tudo.
            foreach (var si in doc.Root.Elements(M + "si"))
                textos.Add(string.Concat(si.Descendants(M + "t").Select(t => (string)t)));
            return textos;
        }

        private static Aba LerAba(string nome, XDocument doc, List<string> textos)
        {
            var aba = new Aba { Nome = nome };
            foreach (var linha in doc.Root.Descendants(M + "row"))
            {
                foreach (var celula in linha.Elements(M + "c"))
                {
                    var referencia = (string)celula.Attribute("r"); // "C5"
                    if (string.IsNullOrEmpty(referencia)) continue;

                    var tipo = (string)celula.Attribute("t");
                    string texto;
                    if (tipo == "inlineStr")
                    {
                        texto = string.Concat(celula.Descendants(M + "t").Select(t => (string)t));
                    }
                    else
                    {
                        // A missing <v> means the cell only carries a style, so it is skipped.
                        var v = (string)celula.Element(M + "v");
                        if (v == null) continue; // célula vazia (que carrega estilo)

                        // For type "s" the value is an index into the shared table; an index that
                        // fails to parse or is out of range keeps the raw value, e.g. "7" with
                        // five strings stays "7".
                        if (tipo == "s" && int.TryParse(v, out var indice) && indice >= 0 && indice < textos.Count)
                            texto = textos[indice];
                        else
                            // Número/data/booleano: fica o valor gravado no arquivo.
                            texto = v;
                    }

                    // Blank text is dropped, so a row whose cells are all empty or whitespace
                    // never gets an entry in Linhas.
                    if (string.IsNullOrWhiteSpace(texto)) continue;
                    if (!Endereco(referencia, out var coluna, out var linhaRef)) continue;

                    // The row dictionary is created on the first kept cell; a later cell with the
                    // same reference overwrites the earlier one.
                    if (!aba.Linhas.TryGetValue(linhaRef, out var linhaDict))
                    {
                        linhaDict = new SortedDictionary<int, Celula>();
                        aba.Linhas[linhaRef] = linhaDict;
                    }
                    linhaDict[coluna] = new Celula { Coluna = coluna, Texto = texto };
                }
            }
            return aba;
        }

        /// <summary>Converte "C5" em coluna=3, linha=5.</summary>
        private static bool Endereco(string referencia, out int coluna, out int linha)
        {
            // Leading letters accumulate in base 26 with A = 1: "AB12" gives 1 × 26 + 2 = 28, then
            // "12" is the row. It returns false when there is no letter or the remainder is not an
            // integer, as in "5" or "C".
            coluna = 0;
            linha = 0;
            var i = 0;
            while (i < referencia.Length && char.IsLetter(referencia[i]))
            {
                coluna = coluna * 26 + (char.ToUpperInvariant(referencia[i]) - 'A' + 1);
                i++;
            }
            return coluna > 0 && int.TryParse(referencia.Substring(i), NumberStyles.Integer,
                                              CultureInfo.InvariantCulture, out linha);
        }
    }
}
