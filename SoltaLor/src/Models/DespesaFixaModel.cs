using System;

namespace SoltaLor.Models
{
    /// <summary>
    /// A fixed monthly expense of the shop (rent, internet, ...), kept in despesasFixas.json.
    /// </summary>
    public class DespesaFixaModel
    {
        public int Id { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime DataUltimaAlteracao { get; set; }
        public string Nome { get; set; }
        public string Categoria { get; set; }
        public double ValorMensal { get; set; }
    }
}
