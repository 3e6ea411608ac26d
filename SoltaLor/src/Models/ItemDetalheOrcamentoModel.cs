namespace SoltaLor.Models
{
    /// <summary>
    /// One line of the quote PDF: the material and process of a colour and its quantities.
    /// </summary>
    public class ItemDetalheOrcamentoModel
    {
        public string NomeMateriaPrima { get; set; }
        public string Acabamento { get; set; }
        public string Tipo { get; set; }
        public string Processo { get; set; }
        public double Area { get; set; }
        public double Peso { get; set; }
        public double Percurso { get; set; }
        /// <summary>
        /// In seconds.
        /// </summary>
        public double Tempo { get; set; }
    }
}
