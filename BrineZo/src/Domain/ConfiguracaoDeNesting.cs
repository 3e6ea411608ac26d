using System.Collections.Generic;

namespace BrineZo.Domain
{
    public class ConfiguracaoDeNesting
    {
        public double ChapaLarguraPadraoMm { get; set; } = 1000.0;

        public double ChapaAlturaPadraoMm { get; set; } = 1000.0;

        public double EspacamentoMinimoMm { get; set; }

        /// <summary>
        /// The default list holds only 0°.
        /// </summary>
        public List<double> RotacoesPermitidasGraus { get; set; } = new List<double> { 0.0 };

        public bool RotacaoLivre { get; set; }

        /// <summary>
        /// RegraDeRotacao.AngulosDaPeca falls back to 15 when this is zero or negative.
        /// </summary>
        public double PassoRotacaoLivreGraus { get; set; } = 15.0;

        public double ToleranciaSimplificacaoMm { get; set; } = 0.05;

        public bool EncaixarEmCavidades { get; set; }

        /// <summary>
        /// Depois do encaixe, move cada peça para o ponto mais à esquerda e depois mais acima que
        /// não bate em outra peça nem no espaçamento mínimo.
        /// </summary>
        public bool BuscaEmJanela { get; set; }

        /// <summary>
        /// AngulosDaPeca turns each piece so its arrow lines up with this angle. It also uses 90
        /// when there is no config.
        /// </summary>
        public double SentidoDoMaterialGraus { get; set; } = 90.0;

        /// <summary>
        /// Coloca as peças na ordem em que vieram.
        /// </summary>
        public bool ManterOrdemDasPecas { get; set; }

        public int CriterioEntreAngulos { get; set; }

        public ConfiguracaoDeNesting Clonar()
        {
            // MemberwiseClone shares reference fields, so the rotation list is copied. That way
            // clone and original can be edited independently.
            var clone = (ConfiguracaoDeNesting)MemberwiseClone();
            clone.RotacoesPermitidasGraus = RotacoesPermitidasGraus != null ? new List<double>(RotacoesPermitidasGraus) : null;
            return clone;
        }
    }
}
