using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaRix.Domain
{
    /// <summary>
    /// Como o tamanho desta peça se junta com os outros na hora de rodar a numeração:
    /// uma regra por peça; "Do projeto" ("Modo" vazio) segue o que está no projeto.
    /// </summary>
    public class AgrupamentoDaPeca
    {
        /// <summary>Sem agrupamento.</summary>
        public const string ModoNenhum = "Nenhum";
        /// <summary>De 2 em 2.</summary>
        public const string ModoDoisEmDois = "DoisEmDois";
        /// <summary>Junta com o número seguinte.</summary>
        public const string ModoComOSeguinte = "ComOSeguinte";
        /// <summary>Junta com o número anterior.</summary>
        public const string ModoComOAnterior = "ComOAnterior";
        /// <summary>Regra montada com números.</summary>
        public const string ModoPersonalizado = "Personalizado";

        /// <summary>
        /// A regra da peça, um destes: <see cref="ModoNenhum"/>, <see cref="ModoDoisEmDois"/>,
        /// <see cref="ModoPersonalizado"/>, <see cref="ModoComOSeguinte"/>, <see cref="ModoComOAnterior"/>.
        /// </summary>
        public string Modo { get; set; }

        /// <summary>Os tamanhos da regra (só os personalizados; nos outros modos a lista é ignorada).</summary>
        public List<int> Numeros { get; set; } = new List<int>();

        /// <summary>
        /// As opções da tela, na mesma ordem deste índice: 0 = do projeto, 1 = sem agrupamento,
        /// 2 = com o número seguinte, 3 = com o número anterior, 4 = personalizado, 5 = 2 em 2.
        /// </summary>
        public static readonly string[] OpcoesDaTela = new[]
        {
            "Do projeto",
            "Sem agrupamento",
            "Com o número seguinte",
            "Com o número anterior",
            "Personalizado",
            "De 2 em 2 (início do projeto)"
        };

        /// <summary>O índice em <see cref="OpcoesDaTela"/> da regra (o inverso de <see cref="ModoDaOpcao"/>).</summary>
        public static int OpcaoDoModo(AgrupamentoDaPeca regra)
        {
            // A null rule or an unknown mode maps to index 0, "Do projeto".
            switch (regra?.Modo)
            {
                case ModoNenhum: return 1;
                case ModoComOSeguinte: return 2;
                case ModoComOAnterior: return 3;
                case ModoPersonalizado: return 4;
                case ModoDoisEmDois: return 5;
                default: return 0;   // vazio = do projeto
            }
        }

        /// <summary>O modo do <paramref name="indice"/> escolhido na combo (índice de <see cref="OpcoesDaTela"/>), ou null para "Do projeto" (sem regra).</summary>
        public static string ModoDaOpcao(int indice)
        {
            // Any index outside 1..5, including -1 for no selection, gives null, which means "Do
            // projeto".
            switch (indice)
            {
                case 1: return ModoNenhum;
                case 2: return ModoComOSeguinte;
                case 3: return ModoComOAnterior;
                case 4: return ModoPersonalizado;
                case 5: return ModoDoisEmDois;
                default: return null;
            }
        }

        /// <summary>Se a regra pede os números na tela.</summary>
        public bool EhPersonalizado() => Modo == ModoPersonalizado;

        /// <summary>Frase curta da regra; "do projeto" quando a regra não manda. Os números seguem <see cref="FormatarNumeros"/>.</summary>
        public string Descrever()
        {
            switch (Modo)
            {
                case ModoNenhum: return "sem agrupamento";
                case ModoDoisEmDois: return "de 2 em 2";
                case ModoComOSeguinte: return "com o número seguinte";
                case ModoComOAnterior: return "com o número anterior";
                case ModoPersonalizado: return "personalizado: " + FormatarNumeros(Numeros);
                default: return "do projeto";
            }
        }

        /// <summary>
        /// Os números no jeito da tela: <c>37, 38, 39</c> vira <c>37-39</c>, só quando são pelo menos três seguidos
        /// (8, 9 viram "8, 9" e 36, 37, 38 viram "36-38"), com vírgula entre os grupos.
        /// </summary>
        public static string FormatarNumeros(IEnumerable<int> numeros)
        {
            // Duplicates are removed and the list sorted first, so {39, 37, 38, 38} gives "37-39".
            // A null list gives an empty string.
            List<int> ordenados = (numeros ?? Enumerable.Empty<int>()).Distinct().OrderBy(n => n).ToList();
            List<string> grupos = new List<string>();
            for (int i = 0; i < ordenados.Count; i++)
            {
                int fim = i;
                while (fim + 1 < ordenados.Count && ordenados[fim + 1] == ordenados[fim] + 1)
                {
                    fim++;
                }

                // A run of three or more becomes a range, and shorter runs are listed one by one.
                // For example 8, 9, 12, 13, 14 gives "8, 9, 12-14".
                grupos.Add(fim - i >= 2 ? $"{ordenados[i]}-{ordenados[fim]}" : string.Join(", ", ordenados.Skip(i).Take(fim - i + 1)));
                // Jumps to the end of the run, and the loop's i++ then moves to the next run.
                i = fim;
            }

            return string.Join(", ", grupos);
        }

        /// <summary>
        /// Lê os números da caixa de texto: vírgula, ponto e vírgula, barra ou espaço entre eles, faixa com hífen
        /// (<c>36-40</c>) ou com " a " / " até " ("36 a 40"). Faixa invertida ("40-36") vale igual; duplicata some.
        /// Os tamanhos vão de 10 a 60.
        /// </summary>
        public static bool TentarLerNumeros(string texto, out List<int> numeros, out string erro)
        {
            numeros = new List<int>();
            erro = null;
            if (string.IsNullOrWhiteSpace(texto))
            {
                erro = "Informe os tamanhos do agrupamento (ex.: 37, 38, 39 ou 37-39).";
                return false;
            }

            // The words become hyphens before splitting on spaces; otherwise "36 a 40" would split
            // into three parts and "a" would fail. Lowercasing first makes " A " and " ATÉ " match
            // too.
            string limpo = texto.ToLowerInvariant().Replace(" a ", "-").Replace(" até ", "-").Replace(" ate ", "-");
            // Removing spaces around the hyphen keeps "37 - 39" as one part when the text is split
            // on spaces below.
            limpo = Regex.Replace(limpo, @"\s*-\s*", "-");   // "37 - 39" é a mesma faixa
            foreach (string partePonta in limpo.Split(new[] { ',', ';', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string parte = partePonta.Trim();
                int inicio, fim;
                // Only a hyphen after the first character starts a range. "-5" is read as a single
                // number and then fails the 10..60 check.
                int hifen = parte.IndexOf('-');
                if (hifen > 0)
                {
                    // "37-38-39" fails here because "38-39" does not parse as a number.
                    if (!int.TryParse(parte.Substring(0, hifen), out inicio) || !int.TryParse(parte.Substring(hifen + 1), out fim))
                    {
                        erro = $"\"{parte}\" não é uma faixa válida (use 37-39).";
                        return false;
                    }

                    if (fim < inicio)
                    {
                        (inicio, fim) = (fim, inicio);   // quem escreve a faixa do fim para o início quis a mesma faixa
                    }
                }
                else if (!int.TryParse(parte, out inicio))
                {
                    erro = $"\"{parte}\" não é um tamanho.";
                    return false;
                }
                else
                {
                    fim = inicio;
                }

                // This runs after the swap, so inicio <= fim and checking both ends covers the
                // whole range. It also keeps the loop below to at most 51 numbers.
                if (inicio < 10 || fim > 60)
                {
                    erro = $"\"{parte}\": use tamanhos entre 10 e 60.";
                    return false;
                }

                for (int n = inicio; n <= fim; n++)
                {
                    numeros.Add(n);
                }
            }

            // Overlapping input such as "36-38, 37" ends up as 36, 37, 38.
            numeros = numeros.Distinct().OrderBy(n => n).ToList();
            // Input made only of separators, such as ",,;", yields no parts and ends here.
            if (numeros.Count == 0)
            {
                erro = "Informe ao menos um tamanho.";
                return false;
            }

            return true;
        }
    }
}
