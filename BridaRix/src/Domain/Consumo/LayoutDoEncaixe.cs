using System.Collections.Generic;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// O layout do encaixe de um mapa: onde cada peça (por referência interna)
    /// caiu no material, nunca o desenho em si.
    /// </summary>
    public class LayoutDoEncaixe
    {
        /// <summary>
        /// Bump this when the saved shape changes, so saved layouts can be told apart by their
        /// Versao.
        /// </summary>
        public const int VersaoAtual = 1;

        public int Versao { get; set; } = VersaoAtual;
        public string Mapa { get; set; }
        public string Talao { get; set; }

        /// <summary>Qual modelo do desenho foi usado para estes mapas.</summary>
        public string ModeloNoDesenho { get; set; }
        public List<PaginaDoLayout> Paginas { get; set; } = new List<PaginaDoLayout>();
        /// <summary>
        /// Null means no alternative pages were saved, which is different from an empty list.
        /// </summary>
        public List<PaginaDoLayout> Alternativas { get; set; }
        public string CalculadoEm { get; set; }

        /// <summary>
        /// Âncoras lógicas do modelo usado no layout.
        /// </summary>
        public Dictionary<string, double[]> Referencias { get; set; } = new Dictionary<string, double[]>();

        /// <summary>
        /// Contornos do encaixe: os vértices de cada peça.
        /// </summary>
        public Dictionary<string, List<double[]>> Contornos { get; set; } = new Dictionary<string, List<double[]>>();
    }

    /// <summary>
    /// One material sheet of the layout. LarguraMm and ComprimentoMm are its size in millimetres.
    /// </summary>
    public class PaginaDoLayout
    {
        public string Codigo { get; set; }
        public string Material { get; set; }
        public double LarguraMm { get; set; }
        public double ComprimentoMm { get; set; }

        /// <summary>
        /// Página do encaixe de sobras: complementa um retalho (Retalho diz
        /// qual) em vez de pedir um rolo inteiro.
        /// </summary>
        public bool Complementar { get; set; }
        public string Retalho { get; set; }
        public string MedidasDoRetalho { get; set; }

        /// <summary>
        /// These are meaningful only when Complementar is set. They describe the remnant that this
        /// page fills.
        /// </summary>
        public double RetalhoLarguraMm { get; set; }
        public double RetalhoComprimentoMm { get; set; }
        public string RetalhoFisico { get; set; }
        public string ParteDoRetalho { get; set; }
        public double RetalhoSobraMm { get; set; }
        public string Dobra { get; set; }

        public bool Alternativa { get; set; }
        /// <summary>
        /// Defaults to 1, so a sheet saved without the field is still read as a single layer.
        /// </summary>
        public int Camadas { get; set; } = 1;
        public List<CopiaDoLayout> Copias { get; set; } = new List<CopiaDoLayout>();
    }

    /// <summary>
    /// Uma cópia de peça numa folha: P é a referência interna da peça no
    /// modelo, E marca o lado espelhado, A o ângulo em graus e X/Y a posição
    /// do ponto de apoio do modelo na folha, em milímetros.
    /// </summary>
    public class CopiaDoLayout
    {
        /// <summary>
        /// The letters P, E, A, X and Y are the saved field names. Renaming them changes the stored
        /// format.
        /// </summary>
        public string P { get; set; }
        public bool E { get; set; }
        public double A { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
