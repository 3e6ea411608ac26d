using System.Collections.Generic;

namespace BrineZo.Domain
{
    /// <summary>
    /// Resultado do nesting em FAIXA: encaixa todas as peças numa faixa de altura fixa, descobrindo
    /// o comprimento necessário.
    ///
    /// O comprimento da faixa é o do bounding box das peças posicionadas — então o orçamento
    /// de consumo da peça (em metros lineares) sai daqui. Diferente do nesting em chapa, onde o
    /// resultado é um conjunto de chapas.
    /// </summary>
    public class ResultadoEncaixeEmFaixa
    {
        /// <summary>
        /// Holds the placements and the pieces that did not fit.
        /// </summary>
        public ResultadoNesting Resultado { get; set; }

        public RetanguloChapa Faixa { get; set; }

        /// <summary>
        /// Largura efetivamente usada.
        /// </summary>
        public double LarguraMm { get; set; }

        /// <summary>
        /// Comprimento usado na faixa = bounding box horizontal das peças posicionadas.
        /// É o número que entra no orçamento de consumo em metros lineares.
        /// </summary>
        public double ComprimentoUsadoMm { get; set; }

        /// <summary>
        /// Consumo do material em metros lineares (<see cref="ComprimentoUsadoMm"/> / 1000).
        /// </summary>
        public double ConsumoEmMetrosLineares => ComprimentoUsadoMm / 1000.0;

        /// <summary>Área de todas as peças posicionadas, em mm².</summary>
        public double AreaDasPecasMm2 { get; set; }

        /// <summary>
        /// Aproveitamento da faixa = área total das peças / (largura × comprimento usado).
        /// </summary>
        public double Aproveitamento { get; set; }

        /// <summary>
        /// Warnings gathered during the run. The list is created empty and never replaced.
        /// </summary>
        public List<string> Avisos { get; } = new List<string>();

        /// <summary>
        /// Limite de comprimento (consumo) apurado pelo PCP. Null quando não há limite.
        /// </summary>
        public double? LimiteDeComprimentoMm { get; set; }

        /// <summary>
        /// Encerrou porque o <see cref="LimiteDeComprimentoMm"/> foi alcançado.
        /// </summary>
        public bool InterrompidaNoLimite { get; set; }

        /// <summary>
        /// Encerrou aceitando esta como a melhor, sem testar as demais.
        /// </summary>
        public bool InterrompidaPelaMelhor { get; set; }

        /// <summary>Estratégias de <see cref="InterrompidaNoLimite"/> entre as rodadas em paralelo.</summary>
        public int InterrompidasNoLimitePcp { get; set; }

        /// <summary>Estratégias de <see cref="InterrompidaPelaMelhor"/> entre as rodadas em paralelo.</summary>
        public int InterrompidasPelaMelhor { get; set; }

        /// <summary>
        /// Nenhuma estratégia encaixou dentro do comprimento pedido.
        /// </summary>
        public bool NenhumaDentroDoLimite { get; set; }

        /// <summary>
        /// A ordem em que <see cref="Resultado"/> foi encaixado.
        /// </summary>
        public IReadOnlyList<PecaParaEncaixe> OrdemUsada { get; set; }

        /// <summary>
        /// O critério pelo qual <see cref="OrdemUsada"/> foi encaixada.
        /// </summary>
        public int CriterioUsado { get; set; }

        public int Tentativas { get; set; }

        /// <summary>
        /// Defaults to 1, so a single order counts as one attempt.
        /// </summary>
        public int TentativasDeOrdem { get; set; } = 1;

        public string OrdemEscolhida { get; set; }
    }
}
