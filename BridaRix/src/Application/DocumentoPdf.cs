/*
 * Builds a PDF 1.4 file in memory from the pages created through NovaPagina and writes it to disk
 * in one step. Salvar numbers the objects in a fixed order: catalog, page tree, the two fonts and
 * info, then a page object and its content stream for each sheet. It records each object's byte
 * offset and ends with the cross-reference table and trailer that point at those offsets. Text is
 * single-byte: Codigo maps each character to a WinAnsi code, TextoPdf escapes it, and Largura
 * measures it with the built-in width tables, so LarguraDoTexto and Quebrar can lay out lines
 * before anything is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BridaRix.Application
{
    /// <summary>
    /// Escritor de PDF pequeno, sem dependencias: paginas A4 com os content streams das
    /// <see cref="PaginaPdf"/>, fontes Helvetica (/F1) e Helvetica-Bold (/F2) com WinAnsi.
    /// </summary>
    public class DocumentoPdf
    {
        // Folha A4 em pontos.
        private const double LarguraA4 = 595.28;
        private const double AlturaA4 = 841.89;

        public string Titulo { get; set; }
        public string Autor { get; set; }
        /// <summary>
        /// Salvar writes these pages in list order, each with its own Largura and Altura. A page
        /// added straight to the list is written too.
        /// </summary>
        public List<PaginaPdf> Paginas { get; } = new List<PaginaPdf>();

        /// <summary>
        /// Every page gets the A4 size and is appended, so the order of calls is the order of pages
        /// in the file. Salvar reads each page's content only when it runs, so all drawing must
        /// happen before that.
        /// </summary>
        public PaginaPdf NovaPagina()
        {
            var pagina = new PaginaPdf(LarguraA4, AlturaA4);
            Paginas.Add(pagina);
            return pagina;
        }

        /// <summary>
        /// The file is written only at the very end. If building fails, nothing is written to the
        /// path. Each offset must be taken before its object's bytes go out, and objects must go
        /// out in number order, because the xref table lists offsets by position.
        /// </summary>
        public void Salvar(string caminho)
        {
            var saida = new MemoryStream();
            var deslocamentos = new List<long>();
            // Every string passes through Latin1, one byte per character, so Position counts bytes
            // and matches the offsets and lengths the format needs.
            void Escrever(string texto)
            {
                var bytes = Latin1(texto);
                saida.Write(bytes, 0, bytes.Length);
            }
            // The object number is the count of offsets after this one is added, so the first call
            // writes object 1, the second object 2, and so on.
            void Objeto(string corpo)
            {
                deslocamentos.Add(saida.Position);
                Escrever(deslocamentos.Count + " 0 obj\n" + corpo + "\nendobj\n");
            }

            Escrever("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            // 1 catalogo, 2 paginas, 3 e 4 fontes, 5 info; depois, pagina e conteudo de cada folha.
            var primeiraPagina = 6;
            // Page i is object 6 + 2i and its content stream is 7 + 2i. With two pages the kids
            // are 6 0 R and 8 0 R and the contents are 7 and 9. With no pages the array is empty
            // and /Count is 0.
            var filhos = string.Join(" ", Paginas.Select((p, i) => (primeiraPagina + 2 * i) + " 0 R"));
            Objeto("<< /Type /Catalog /Pages 2 0 R >>");
            Objeto("<< /Type /Pages /Kids [" + filhos + "] /Count " + Paginas.Count + " >>");
            Objeto("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            Objeto("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            // Title and author go through TextoPdf, so parentheses and backslashes are escaped and
            // null becomes an empty string. The creation date uses the local clock.
            Objeto("<< /Title " + TextoPdf(Titulo ?? "") + " /Author " + TextoPdf(Autor ?? "") +
                   " /Producer (BridaRix) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>");
            for (var i = 0; i < Paginas.Count; i++)
            {
                var pagina = Paginas[i];
                Objeto("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pagina.Largura) + " " + N(pagina.Altura) + "]" +
                       " /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (primeiraPagina + 2 * i + 1) + " 0 R >>");
                // The stream is written here rather than through Objeto because its bytes are
                // copied as they come from the page, and /Length must be their exact count.
                var conteudo = pagina.Conteudo();
                deslocamentos.Add(saida.Position);
                Escrever(deslocamentos.Count + " 0 obj\n<< /Length " + conteudo.Length + " >>\nstream\n");
                saida.Write(conteudo, 0, conteudo.Length);
                Escrever("\nendstream\nendobj\n");
            }
            // startxref needs the byte offset of the xref keyword, so it is taken before the table
            // is written.
            var xref = saida.Position;
            // There is one entry per object plus the required free entry 0. Offsets are padded to
            // ten digits, which makes every entry a fixed 20 bytes.
            var tabela = new StringBuilder("xref\n0 " + (deslocamentos.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var d in deslocamentos)
                tabela.Append(d.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
            // /Size counts entry 0 too, so one page (seven objects) gives 8. /Root and /Info refer
            // to objects 1 and 5 from the fixed order.
            tabela.Append("trailer\n<< /Size " + (deslocamentos.Count + 1) + " /Root 1 0 R /Info 5 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Escrever(tabela.ToString());
            // Replaces any existing file at the path with the whole buffer.
            File.WriteAllBytes(caminho, saida.ToArray());
        }

        /// <summary>
        /// Keeps exactly one byte per character, which the offsets in Salvar rely on. Characters
        /// above 255 become '?'.
        /// </summary>
        private static byte[] Latin1(string texto) =>
            texto.Select(ch => (byte)(ch < 256 ? ch : '?')).ToArray();

        /// <summary>Numero no formato do PDF: ponto decimal, ate 3 casas, sem zeros sobrando.</summary>
        public static string N(double valor)
        {
            // Rounding first and then formatting without trailing zeros turns 595.28 into
            // "595.28", 12.0 into "12" and 1.23456 into "1.235". The invariant culture keeps the
            // decimal point whatever the machine's culture.
            var texto = Math.Round(valor, 3).ToString("0.###", CultureInfo.InvariantCulture);
            // A tiny negative value such as -0.0004 rounds to zero but can format as "-0", so it
            // is replaced by "0".
            return texto == "-0" ? "0" : texto;
        }

        // Caracteres fora do Latin-1 que a WinAnsiEncoding tem entre 128 e 159.
        private static readonly Dictionary<char, int> WinAnsi = new Dictionary<char, int>
        {
            ['€'] = 0x80, ['‚'] = 0x82, ['ƒ'] = 0x83, ['„'] = 0x84, ['…'] = 0x85, ['†'] = 0x86, ['‡'] = 0x87,
            ['ˆ'] = 0x88, ['‰'] = 0x89, ['Š'] = 0x8A, ['‹'] = 0x8B, ['Œ'] = 0x8C, ['Ž'] = 0x8E,
            ['‘'] = 0x91, ['’'] = 0x92, ['“'] = 0x93, ['”'] = 0x94, ['•'] = 0x95, ['–'] = 0x96, ['—'] = 0x97,
            ['˜'] = 0x98, ['™'] = 0x99, ['š'] = 0x9A, ['›'] = 0x9B, ['œ'] = 0x9C, ['ž'] = 0x9E, ['Ÿ'] = 0x9F,
        };

        /// <summary>Codigo WinAnsi do caractere ('?' quando a fonte nao tem).</summary>
        private static int Codigo(char ch)
        {
            // The table is checked first because those characters have no Latin-1 code of the same
            // value. Controls below 32 become a space, ASCII and 160 to 255 keep their own code,
            // and anything else, including raw 128 to 159, becomes '?'.
            if (WinAnsi.TryGetValue(ch, out var codigo)) return codigo;
            if (ch < 32) return ' ';
            if (ch < 128 || (ch >= 160 && ch < 256)) return ch;
            return '?';
        }

        /// <summary>String do PDF entre parenteses, com escapes e bytes WinAnsi em octal.</summary>
        public static string TextoPdf(string texto)
        {
            var sb = new StringBuilder("(");
            foreach (var ch in texto ?? "")
            {
                var codigo = Codigo(ch);
                // Parentheses and backslash are escaped with a backslash. Codes from 128 up become
                // three octal digits: 'ç' (231) is written as \347 and '€' (0x80) as \200, so the
                // result is plain ASCII. Null text gives "()".
                if (codigo == '(' || codigo == ')' || codigo == '\\') sb.Append('\\').Append((char)codigo);
                else if (codigo >= 128) sb.Append('\\').Append(Convert.ToString(codigo, 8).PadLeft(3, '0'));
                else sb.Append((char)codigo);
            }
            return sb.Append(')').ToString();
        }

        // Larguras das fontes padrao (milesimos do corpo), caracteres 32 a 126.
        private static readonly short[] Helvetica =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        /// <summary>
        /// Same layout as Helvetica: the index is the code minus 32, giving 95 entries for codes 32
        /// to 126.
        /// </summary>
        private static readonly short[] HelveticaNegrito =
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584
        };

        // Letras acentuadas do Latin-1 (192 a 255) medem como a letra sem acento.
        private const string BaseDosAcentuados =
            "AAAAAAACEEEEIIII" + "DNOOOOO*OUUUUYPs" + "aaaaaaaceeeeiiii" + "dnooooo/ouuuuypy";

        /// <summary>
        /// The three codes 0x97, 0x85 and 0x89 count as a full 1000. Printable ASCII comes from the
        /// table. Any other code (127, or 128 to 191, which includes the other WinAnsi extras) is
        /// measured as 556.
        /// </summary>
        private static double Largura(char ch, bool negrito)
        {
            var tabela = negrito ? HelveticaNegrito : Helvetica;
            var codigo = Codigo(ch);
            // 'é' is code 233, which picks position 41 of BaseDosAcentuados, an 'e', so it takes
            // the width of 'e'.
            if (codigo >= 192) codigo = BaseDosAcentuados[codigo - 192];
            if (codigo == 0x97 || codigo == 0x85 || codigo == 0x89) return 1000;
            if (codigo >= 32 && codigo <= 126) return tabela[codigo - 32];
            return 556;
        }

        /// <summary>Largura do texto em pontos no corpo dado.</summary>
        public static double LarguraDoTexto(string texto, double corpo, bool negrito)
        {
            if (string.IsNullOrEmpty(texto)) return 0;
            // Widths are in thousandths of the font size, so a 556-unit character at size 10
            // measures 5.56 points.
            return texto.Sum(ch => Largura(ch, negrito)) * corpo / 1000.0;
        }

        /// <summary>
        /// Quebra o texto em linhas que cabem na largura (em pontos): por palavra e, na palavra
        /// maior que a linha, por caractere. Quebras de linha do texto sao mantidas. Texto vazio
        /// da uma linha vazia.
        /// </summary>
        public static List<string> Quebrar(string texto, double largura, double corpo, bool negrito = false)
        {
            var linhas = new List<string>();
            // CRLF is turned into LF first so no stray CR stays in a line. Each paragraph, even an
            // empty one, yields at least one line.
            foreach (var paragrafo in (texto ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var atual = "";
                // Runs of spaces are dropped, so words are rejoined with single spaces and leading
                // or trailing spaces disappear.
                foreach (var palavra in paragrafo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var tentativa = atual.Length == 0 ? palavra : atual + " " + palavra;
                    // The word joins the current line while the joined text fits. Otherwise the
                    // current line is closed and the word starts a new one.
                    if (LarguraDoTexto(tentativa, corpo, negrito) <= largura) { atual = tentativa; continue; }
                    if (atual.Length > 0) linhas.Add(atual);
                    atual = palavra;
                    // A word wider than the line is cut into the longest prefixes that fit, each
                    // at least one character, so even a width narrower than one character still
                    // makes progress. The remainder stays in atual and can take the next words.
                    while (atual.Length > 1 && LarguraDoTexto(atual, corpo, negrito) > largura)
                    {
                        // Tries shorter prefixes from one character less downwards. For example, a
                        // 10-letter word where only 6 letters fit gives a 6-letter line and a
                        // 4-letter remainder.
                        var n = atual.Length - 1;
                        while (n > 1 && LarguraDoTexto(atual.Substring(0, n), corpo, negrito) > largura) n--;
                        linhas.Add(atual.Substring(0, n));
                        atual = atual.Substring(n);
                    }
                }
                // The last piece of each paragraph is always added, which is how an empty
                // paragraph becomes an empty line.
                linhas.Add(atual);
            }
            return linhas;
        }
    }
}
