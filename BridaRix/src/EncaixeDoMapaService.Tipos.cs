using BrineZo.Domain;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;

namespace BridaRix
{
    public partial class EncaixeDoMapaService
    {
        public partial class Pedido
        {
            /// <summary>A geometria de cada peça do desenho, pelo nome da peça.</summary>
            public IDictionary<string, PecaParaEncaixe> Mestres { get; set; }
            /// <summary>Encaixa cada faca sozinha (a linha da faca na aba Encaixes).</summary>
            public bool PorFaca { get; set; }
            /// <summary>Encaixa o material inteiro (todas as facas dele juntas).</summary>
            public bool PorMaterial { get; set; }
            /// <summary>Tolerância do PCP, em %.</summary>
            public double ToleranciaPercentual { get; set; }
            /// <summary>Comprimento máximo de uma placa, em mm.</summary>
            public double LimiteDePlacaMm { get; set; }
            /// <summary>Sobra em cada ponta da placa quando o material não tem a sua, em mm.</summary>
            public double AncoragemMm { get; set; }
            /// <summary>Para o material quando o encaixe já passou do PCP mais a tolerância.</summary>
            public bool PararAcimaDoPcp { get; set; }
            public TimeSpan TempoDaBuscaOtimizada { get; set; }
            /// <summary>Quantas ordens o motor experimenta (melhor de N).</summary>
            public int Tentativas { get; set; }

            /// <summary>O agrupamento de numeração que vale para a faca: o do agrupado, senão o do pedido.</summary>
            public AgrupamentoDeNumeracao AgrupamentoDaFaca(ItemDoMapa item) =>
                AgrupamentoDe?.Invoke(item) ?? Agrupamento ?? AgrupamentoDeNumeracao.Individual;

            /// <summary>O modelo do desenho da faca: o do agrupado, senão o do pedido.</summary>
            public string ModeloDaFaca(ItemDoMapa item) => ModeloDe?.Invoke(item) ?? Modelo;
        }

        /// <summary>Material com menos rolos do que as camadas pedidas.</summary>
        private class FaltaDeRolos
        {
            public string Codigo { get; set; }
            public int Camadas { get; set; }
            public int Rolos { get; set; }
        }

        /// <summary>Quantas cópias de uma peça-mestre a faca pede, somando as numerações que caem nela.</summary>
        private class QuantidadeDaMestre
        {
            public PecaParaEncaixe Mestre { get; set; }
            public PecaDoDesenho Peca { get; set; }
            public int Normais { get; set; }
            public int Espelhadas { get; set; }
            public List<int> Numeros { get; } = new List<int>();
            public List<QuantidadePorNumero> PorNumero { get; } = new List<QuantidadePorNumero>();
        }

        /// <summary>Uma numeração da faca: pares da grade, ou os lados da reposição.</summary>
        private class EntradaDaFaca
        {
            public int Numeracao { get; set; }
            public int Pares { get; set; }
            public int? Direito { get; set; }
            public int? Esquerdo { get; set; }
        }

        /// <summary>IProgress que avisa na hora, na mesma thread (sem passar pelo contexto de sincronização).</summary>
        private class ProgressoSincrono<T> : IProgress<T>
        {
            private readonly Action<T> _acao;
            public ProgressoSincrono(Action<T> acao) { _acao = acao; }
            public void Report(T valor) => _acao?.Invoke(valor);
        }

        /// <summary>A metragem e a situação de um material, para o texto da escolha do enfesto.</summary>
        private static string Resumo(ResultadoDoMaterial m)
        {
            if (m == null) return "(sem resultado)";
            return "(" + TextoDoMl(m) + (m.Situacao == SituacaoDoEncaixe.Incompleto ? ", incompleto" : "") + ")";
        }
    }
}
