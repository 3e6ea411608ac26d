/*
 * A piece to nest: a polygon outline with holes, optionally linked to the Corel shapes it came
 * from, plus a rotation rule and point-count diagnostics.
 */
using System.Collections.Generic;
using BrineZo.Domain.Geometria;

namespace BrineZo.Domain
{
    public class PecaParaEncaixe
    {
        /// <summary>
        /// Both Corel shapes can be null, as when pieces are rebuilt from a stored benchmark case.
        /// </summary>
        public global::Corel.Interop.VGCore.Shape GrupoOriginal { get; }

        public global::Corel.Interop.VGCore.Shape ContornoOriginal { get; }

        public AnelPoligonal Contorno { get; }

        public IReadOnlyList<AnelPoligonal> Furos { get; }

        public string NomeParaLog { get; }

        /// <summary>
        /// Área do contorno em mm², sem sinal.
        /// </summary>
        public double AreaMilimetrosQuadrados => Contorno.AreaAbsoluta();

        /// <summary>
        /// These three counters start at -1 and keep that value until something sets them.
        /// </summary>
        public int NosNaCurvaDoCorel { get; set; } = -1;

        public int PontosAchatadosContorno { get; set; } = -1;

        public int PontosAchatadosFuros { get; set; } = -1;

        public RegraDeRotacao Regra { get; set; }

        public PecaParaEncaixe(global::Corel.Interop.VGCore.Shape grupoOriginal, global::Corel.Interop.VGCore.Shape contornoOriginal, AnelPoligonal contorno, IReadOnlyList<AnelPoligonal> furos, string nomeParaLog)
        {
            GrupoOriginal = grupoOriginal;
            ContornoOriginal = contornoOriginal;
            Contorno = contorno;
            Furos = furos;
            NomeParaLog = nomeParaLog;
        }
    }
}
