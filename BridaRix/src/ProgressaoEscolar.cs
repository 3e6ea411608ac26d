/*
 * Plain data rows for progression ranges and their detail entries.
 */
namespace BridaRix
{
    public class LinhaFaixaDeProgressao
    {
        public string Nome { get; set; }
        public int NumeroMin { get; set; }
        public int NumeroMax { get; set; }
        public bool Ativa { get; set; }
        /// <summary>
        /// A range named A with NumeroMin 1 and NumeroMax 5 shows "A (1 a 5)".
        /// </summary>
        public string Descricao => $"{Nome} ({NumeroMin} a {NumeroMax})";
    }

    public class LinhaDetalheDeProgressao
    {
        public int Numeracao { get; set; }
        public string CorCmyk { get; set; }
        public string Codigo { get; set; }
    }
}
