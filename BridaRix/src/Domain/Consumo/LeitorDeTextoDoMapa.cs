using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Lê a tabela de cortes e a grade de pares, coladas de um editor de planilha.
    ///
    /// Na tabela de corte, a linha com TAB é separada por TAB (uma célula com "1.234,5630 M2" continua um valor só); sem TAB, por dois ou mais espaços.
    ///
    /// Tabela de corte: vários itens, um por linha, com faca embutida (peça + numeração), consumo na última coluna e unidade ao lado.
    ///
    /// Grade: numerações numa linha e pares na outra, ou um par "numeração pares" por linha.
    /// </summary>
    public static class LeitorDeTextoDoMapa
    {
        /// <summary>
        /// Result of one read: what was understood, plus the lines that were dropped, kept trimmed
        /// so the screen can show the user what did not match.
        /// </summary>
        public class Resultado<T>
        {
            public List<T> Lidos { get; } = new List<T>();
            public List<string> Ignoradas { get; } = new List<string>();
        }

        /// <summary>
        /// A coluna final do mapa traz o consumo do PCP.
        /// </summary>
        private static readonly Regex FinalComConsumo = new Regex(@"(?<valor>\d{1,3}(?:\.\d{3})*(?:,\d+)?|\d+(?:[.,]\d+)?)\s*(?<unidade>[A-Za-z]{1,2}2?|M²)\s*$");

        /// <summary>
        /// Takes a leading run of digits followed by whitespace as the item code, so "1020 Couro"
        /// gives code "1020" and leaves "Couro" as the material.
        /// </summary>
        private static readonly Regex CodigoNoInicio = new Regex(@"^\s*(?<codigo>\d+)\s+");

        /// <summary>
        /// Each non-blank line becomes either an item or an ignored entry, never both, so
        /// Lidos.Count + Ignoradas.Count equals the number of non-blank lines.
        /// </summary>
        public static Resultado<ItemDoMapa> LerItens(string texto)
        {
            Resultado<ItemDoMapa> resultado = new Resultado<ItemDoMapa>();

            foreach (string linha in Linhas(texto))
            {
                ItemDoMapa item = LerItem(linha);

                if (item != null)
                {
                    resultado.Lidos.Add(item);
                }
                else
                {
                    resultado.Ignoradas.Add(linha.Trim());
                }
            }

            return resultado;
        }

        private static ItemDoMapa LerItem(string linha)
        {
            // TAB separa de verdade, então os espaços de "Peça (130)" ficam numa célula só; sem TAB, a separação é por dois ou mais espaços.
            List<string> colunas = (linha.Contains('\t')
                ? linha.Split('\t')
                : Regex.Split(linha.Trim(), @"\s{2,}"))
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .ToList();

            if (colunas.Count == 0)
            {
                return null;
            }

            // Sem o consumo no fim não é linha de corte.
            if (!ExtrairConsumoDoFim(colunas, out double consumo, out string unidade))
            {
                return null;
            }

            string codigo = null;

            // O código pode vir numa coluna própria à esquerda ou no início da primeira célula.
            if (colunas.Count > 0)
            {
                // A first cell made only of digits is a column of its own and is removed whole;
                // otherwise the code may still sit at the start of the material text.
                if (Regex.IsMatch(colunas[0], @"^\d+$"))
                {
                    codigo = colunas[0];
                    colunas.RemoveAt(0);
                }
                else
                {
                    Match oQueSobrou = CodigoNoInicio.Match(colunas[0]);

                    if (oQueSobrou.Success)
                    {
                        codigo = oQueSobrou.Groups["codigo"].Value;
                        colunas[0] = colunas[0].Substring(oQueSobrou.Length).Trim();
                    }
                }
            }

            // After the consumption and code are taken off, the first remaining cell is the
            // material and every later cell is joined back with single spaces into the die text.
            string material = colunas.Count > 0 ? colunas[0] : null;
            string faca = colunas.Count > 1 ? string.Join(" ", colunas.Skip(1)) : null;

            // A line with neither material nor code, such as one holding only a number and a unit,
            // is dropped even though it had a consumption.
            if (string.IsNullOrWhiteSpace(material) && string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            return new ItemDoMapa
            {
                Codigo = codigo,
                Material = material,
                Faca = string.IsNullOrWhiteSpace(faca) ? null : faca,
                PecasPorPar = LeituraDeFaca.PecasPorPar(faca),
                ConsumoPcp = consumo,
                Unidade = unidade
            };
        }

        /// <summary>
        /// O consumo do fim vem de dois jeitos: valor e unidade em células separadas, ou num texto só ("2.340,50 ML").
        /// </summary>
        private static bool ExtrairConsumoDoFim(List<string> colunas, out double consumo, out string unidade)
        {
            // Both outputs are reset first because the failed TentarLerNumero call below may leave
            // consumo set to 0 on its way out.
            consumo = 0;
            unidade = null;

            // Two-cell form: the last cell must be only a unit such as "ML", "M2" or "M²", and the
            // cell before it must read as a number; both cells are then removed.
            if (colunas.Count >= 2
                && Regex.IsMatch(colunas[colunas.Count - 1], @"^([A-Za-z]{1,2}2?|M²)$")
                && TentarLerNumero(colunas[colunas.Count - 2], out consumo))
            {
                unidade = UnidadesDeConsumo.Normalizar(colunas[colunas.Count - 1]);
                colunas.RemoveRange(colunas.Count - 2, 2);
                return true;
            }

            // Safe to index: LerItem returns before calling here when the list is empty.
            string ultima = colunas[colunas.Count - 1];
            Match dentro = FinalComConsumo.Match(ultima);

            if (dentro.Success && TentarLerNumero(dentro.Groups["valor"].Value, out consumo))
            {
                unidade = UnidadesDeConsumo.Normalizar(dentro.Groups["unidade"].Value);
                // Whatever precedes the matched value stays as a cell, so "Couro 2,5 ML" in one
                // cell keeps "Couro" as the material.
                string sobrou = ultima.Substring(0, dentro.Index).Trim();

                colunas.RemoveAt(colunas.Count - 1);

                if (sobrou.Length > 0)
                {
                    colunas.Add(sobrou);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Two-line layout is tried first; if it does not fit, the same number lines are read as
        /// one "size pairs" pair per line.
        /// </summary>
        public static Resultado<ItemDaGrade> LerGrade(string texto)
        {
            Resultado<ItemDaGrade> resultado = new Resultado<ItemDaGrade>();
            List<List<int>> linhas = new List<List<int>>();

            foreach (string linha in Linhas(texto))
            {
                // Qualquer separador serve, porque o que importa é só a lista de números de cada linha.
                List<int> numeros = Regex.Matches(linha, @"\d+")
                    .Cast<Match>()
                    .Select(m => int.Parse(m.Value))
                    .ToList();

                if (numeros.Count == 0)
                {
                    resultado.Ignoradas.Add(linha.Trim());
                }
                else
                {
                    linhas.Add(numeros);
                }
            }

            // Grade em duas linhas: 1 linha de números, outra de pares.
            if (linhas.Count == 2 && linhas[0].Count >= 2)
            {
                List<int> numeros = linhas[0];
                List<int> pares = linhas[1];

                // Essa planilha põe um valor de sobra depois dos pares, então fica 1 par a mais do que há de número.
                if (pares.Count == numeros.Count + 1)
                {
                    pares = pares.Take(numeros.Count).ToList();
                }

                // Counts that still differ after the trim drop to the per-line reading below
                // instead of pairing sizes with the wrong pairs.
                if (pares.Count == numeros.Count)
                {
                    for (int i = 0; i < numeros.Count; i++)
                    {
                        resultado.Lidos.Add(new ItemDaGrade { Numeracao = numeros[i], Pares = pares[i] });
                    }

                    return resultado;
                }
            }

            // Grade colada com "numeração pares" em cada linha; linhas com outra quantidade de números caem como ignoradas.
            foreach (List<int> linha in linhas)
            {
                if (linha.Count == 2)
                {
                    resultado.Lidos.Add(new ItemDaGrade { Numeracao = linha[0], Pares = linha[1] });
                }
                else
                {
                    resultado.Ignoradas.Add(string.Join(" ", linha));
                }
            }

            return resultado;
        }

        /// <summary>
        /// CRLF, lone CR and LF are all treated as line breaks; a null text yields no lines.
        /// </summary>
        private static IEnumerable<string> Linhas(string texto)
        {
            return (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => !string.IsNullOrWhiteSpace(l));
        }

        /// <summary>
        /// Entende "1.234,5630" e "1234,56" como pt-BR e "1234.56" como invariante. "2.340" fica como milhar; separador decimal de planilha é a vírgula.
        /// </summary>
        public static bool TentarLerNumero(string texto, out double valor)
        {
            valor = 0;

            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            string limpo = texto.Trim();

            // With a comma present, every dot is a thousands mark: "1.234,5630" becomes
            // "1234.5630".
            if (limpo.Contains(","))
            {
                limpo = limpo.Replace(".", "").Replace(",", ".");
            }
            else if (Regex.IsMatch(limpo, @"^\d{1,3}(\.\d{3})+$"))
            {
                limpo = limpo.Replace(".", "");
            }

            return double.TryParse(limpo, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }
    }
}
