using System.Collections.Generic;
using NorbeTra.Domain.Geometria;

namespace NorbeTra.Domain.Caixas
{
    /// <summary>
    /// Painel do corpo da caixa, com o contorno ja considerando os dentes das bordas.
    /// LarguraNominalMm/AlturaNominalMm sao as dimensoes nominais do painel.
    /// </summary>
    public class PainelDaCaixa
    {
        public string Nome { get; }
        public IReadOnlyList<Ponto2D> Contorno { get; }
        public double LarguraNominalMm { get; }
        public double AlturaNominalMm { get; }

        /// <summary>
        /// Sub-paths dos entalhes (uma entrada por buraco). Vazio se nao informado.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Ponto2D>> Furos { get; }

        /// <summary>
        /// Contorno is stored as passed, with no check here. DesenharPainel rejects null or fewer
        /// than three points.
        /// </summary>
        public PainelDaCaixa(string nome, IReadOnlyList<Ponto2D> contorno, double larguraNominalMm, double alturaNominalMm, IReadOnlyList<IReadOnlyList<Ponto2D>> furos = null)
        {
            Nome = nome;
            Contorno = contorno;
            LarguraNominalMm = larguraNominalMm;
            AlturaNominalMm = alturaNominalMm;
            // A null furos becomes an empty list, so Furos is never null for panels built here.
            Furos = furos ?? new List<IReadOnlyList<Ponto2D>>();
        }
    }
}
