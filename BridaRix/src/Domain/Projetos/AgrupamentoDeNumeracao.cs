using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Agrupamento de numeração: os números da grade andam em grupos de um TAMANHO. O tamanho é
    /// 1 (individual) ou 2, 3 ou 4 números juntos, contados a partir de um INÍCIO. Uma peça
    /// desenhada para um número atende também os demais números do seu grupo.
    /// </summary>
    public class AgrupamentoDeNumeracao
    {
        /// <summary>Máximo de números por grupo.</summary>
        public const int TamanhoMaximo = 4;

        /// <summary>Sem agrupamento: cada número com a sua peça.</summary>
        public static readonly AgrupamentoDeNumeracao Individual = new AgrupamentoDeNumeracao(1, 0);

        /// <summary>Quantos números formam um grupo: 1 (individual) ou 2..4.</summary>
        public int Tamanho { get; }

        /// <summary>De qual número a contagem dos grupos começa.</summary>
        public int Inicio { get; }

        /// <summary>Um grupo reúne 'tamanho' números a partir de 'inicio'.</summary>
        public AgrupamentoDeNumeracao(int tamanho, int inicio)
        {
            // Clamps to 1..4, so 0, negatives or 7 become 1, 1 or 4; Inicio is kept as given, even
            // negative.
            Tamanho = Math.Max(1, Math.Min(TamanhoMaximo, tamanho));
            Inicio = inicio;
        }

        public bool Agrupado => Tamanho > 1;

        /// <summary>
        /// Lê o agrupamento do projeto. Sem projeto → Individual. Sem início de agrupamento, vale
        /// o início da numeração (ou 34).
        /// </summary>
        public static AgrupamentoDeNumeracao DoProjeto(Projeto projeto)
        {
            if (projeto == null) return Individual;
            int tamanho = projeto.AgrupamentoDaNumeracao.GetValueOrDefault(1);
            if (tamanho <= 1) tamanho = 1;
            // An explicit InicioDoAgrupamento wins over NumeracaoInicial; 34 is the last fallback.
            int inicio = projeto.InicioDoAgrupamento ?? projeto.NumeracaoInicial.GetValueOrDefault(34);
            return new AgrupamentoDeNumeracao(tamanho, inicio);
        }

        /// <summary>
        /// Lê o agrupamento do mapa (que pode levar o seu). Sem ele, herda o do projeto. Nunca
        /// devolve nulo.
        /// </summary>
        public static AgrupamentoDeNumeracao DoMapa(MapaDeCorte mapa, Projeto projeto)
        {
            var doProjeto = DoProjeto(projeto);
            if (mapa == null) return doProjeto;
            int tamanho = mapa.AgrupamentoDaNumeracao ?? doProjeto.Tamanho;
            // Only the size falls back to the project; the start falls back to the grid first, so
            // a map can start its groups elsewhere than the project.
            int inicio = mapa.InicioDoAgrupamento ?? InicioPadrao(mapa, projeto);
            return new AgrupamentoDeNumeracao(tamanho, inicio);
        }

        /// <summary>
        /// Início padrão quando o mapa não declara o seu: o menor número da grade com pares;
        /// senão o do projeto; senão o menor número da grade; por fim 34.
        /// </summary>
        public static int InicioPadrao(MapaDeCorte mapa, Projeto projeto)
        {
            var daGrade = InicioDaGrade(mapa);
            if (daGrade != null) return daGrade.Value;
            // Reached only when no grid number has pairs; a project then wins over the map's plain
            // grid numbers.
            if (projeto != null) return DoProjeto(projeto).Inicio;
            var numeros = mapa?.Grade?
                .Where(g => g.Numeracao > 0)
                .Select(g => g.Numeracao)
                .ToList();
            return numeros != null && numeros.Count > 0 ? numeros.Min() : 34;
        }

        /// <summary>O menor número da grade que tem pares, ou null quando nenhum tem.</summary>
        public static int? InicioDaGrade(MapaDeCorte mapa)
        {
            var comPares = mapa?.Grade?
                .Where(g => g.Numeracao > 0 && g.Pares > 0)
                .Select(g => g.Numeracao)
                .ToList();
            return comPares != null && comPares.Count > 0 ? comPares.Min() : (int?)null;
        }

        /// <summary>Descrição curta do agrupamento.</summary>
        public string Descrever()
        {
            if (!Agrupado) return "individual";
            return $"de {Tamanho} em {Tamanho} (início {Inicio})";
        }

        /// <summary>
        /// Se a peça desenhada para 'numeroDaPeca' atende 'numero'. A regra da própria peça,
        /// quando existe, vale antes do agrupamento.
        /// </summary>
        public bool Atende(int numeroDaPeca, int numero, AgrupamentoDaPeca regra)
        {
            // The piece's own number always counts, even under "Nenhum".
            if (numeroDaPeca == numero) return true;
            switch (regra?.Modo)
            {
                case "Nenhum":
                    return false;
                case "DoisEmDois":
                    // "DoisEmDois" pairs from this agrupamento's Inicio, whatever Tamanho is set
                    // here.
                    return new AgrupamentoDeNumeracao(2, Inicio).MesmoGrupo(numeroDaPeca, numero);
                case "ComOSeguinte":
                    return numero == numeroDaPeca + 1;
                case "ComOAnterior":
                    return numero == numeroDaPeca - 1;
                case "Personalizado":
                    // "Personalizado" with no list of numbers serves only the piece's own number.
                    return regra.Numeros != null && regra.Numeros.Contains(numero);
                default:
                    // An unknown or null mode falls back to the grouping, and with Tamanho 1
                    // serves nothing else.
                    return Agrupado && MesmoGrupo(numeroDaPeca, numero);
            }
        }

        /// <summary>O primeiro número do grupo a que 'numero' pertence.</summary>
        public int InicioDoGrupo(int numero)
        {
            if (!Agrupado) return numero;
            // The double modulo keeps the offset in 0..Tamanho-1 for numbers below Inicio.
            // Example: Tamanho 3, Inicio 34, numero 32: (-2 % 3 + 3) % 3 = 1, so the group starts
            // at 31.
            int deslocamento = ((numero - Inicio) % Tamanho + Tamanho) % Tamanho;
            return numero - deslocamento;
        }

        public bool MesmoGrupo(int a, int b)
        {
            return InicioDoGrupo(a) == InicioDoGrupo(b);
        }

        /// <summary>O rótulo do grupo de 'numero', ex.: "34-35".</summary>
        public string Rotulo(int numero)
        {
            if (!Agrupado) return numero.ToString();
            int inicioDoGrupo = InicioDoGrupo(numero);
            return $"{inicioDoGrupo}-{inicioDoGrupo + Tamanho - 1}";
        }

        /// <summary>Os grupos da faixa (no máximo 12). Sem 'de', mostra os quatro primeiros e reticências.</summary>
        public string DescreverFaixa(int? de, int? ate)
        {
            if (!Agrupado) return "Individual (cada número com a sua peça)";
            int primeiro = de ?? Inicio;
            // With no end, shows four groups: Inicio 34, Tamanho 2 gives up to 41.
            int ultimo = ate ?? Inicio + Tamanho * 4 - 1;
            var grupos = new List<string>();
            // Starts at the group holding 'primeiro', so the first label can begin below 'de'; the
            // 12-group cap stops very wide ranges.
            for (int n = InicioDoGrupo(primeiro); n <= ultimo && grupos.Count < 12; n += Tamanho)
                grupos.Add($"{n}-{n + Tamanho - 1}");
            return string.Join(" · ", grupos) + (de.HasValue ? "" : " ...");
        }

        /// <summary>
        /// A peça que serve a 'numero': a do próprio número; senão a que o atende, preferindo as
        /// que têm regra própria e, entre elas, o menor número.
        /// </summary>
        public T Resolver<T>(IEnumerable<T> pecas, Func<T, int> numeroDa, int numero,
                             Func<T, AgrupamentoDaPeca> regraDa = null) where T : class
        {
            // Materialised once, because numeroDa and regraDa are called several times for each
            // piece.
            var lista = (pecas ?? Enumerable.Empty<T>()).ToList();
            var exata = lista.FirstOrDefault(p => numeroDa(p) == numero);
            if (exata != null) return exata;
            if (regraDa == null) regraDa = p => null;
            // Pieces with their own rule come first (0 before 1); ties go to the lowest number.
            // Null when nothing serves.
            return lista.Where(p => Atende(numeroDa(p), numero, regraDa(p)))
                        .OrderBy(p => regraDa(p) == null ? 1 : 0)
                        .ThenBy(numeroDa)
                        .FirstOrDefault();
        }
    }
}
