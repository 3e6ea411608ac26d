using System.Collections.Generic;

namespace SoltaLor.Models
{
    /// <summary>
    /// Everything the quote PDF prints, taken from the workflow at the moment the PDF is asked for.
    /// </summary>
    public class ResumoOrcamentoModel
    {
        public double AreaTotal { get; set; }
        public double PercursoTotal { get; set; }
        public double PesoTotal { get; set; }
        /// <summary>
        /// In seconds.
        /// </summary>
        public double TempoTotal { get; set; }
        public double ValorMateriaPrima { get; set; }
        public double ValorPercurso { get; set; }
        public double ValorCustoOperacional { get; set; }
        public double ValorSubtotal { get; set; }
        public double MargemDeLucro { get; set; }
        public double ValorTotal { get; set; }
        public string NomeDoArquivoCorel { get; set; }
        public List<ItemDetalheOrcamentoModel> Itens { get; set; } = new List<ItemDetalheOrcamentoModel>();
    }
}
