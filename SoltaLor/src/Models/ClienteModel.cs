/*
 * Plain data holder for one customer record: identification, contact and address text, a
 * classification, a free note, and the ids of the budgets linked to it.
 */
using System.Collections.Generic;

namespace SoltaLor.Models
{
    public class ClienteModel
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string CNPJ { get; set; }
        public string Telefone { get; set; }
        public string Email { get; set; }
        public string Endereco { get; set; }
        public string Cidade { get; set; }
        public string Estado { get; set; }
        public string CEP { get; set; }
        public string Classificacao { get; set; }
        public string Observacao { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can read or add ids without a null check.
        /// </summary>
        public List<int> IdOrcamentos { get; set; } = new List<int>();
    }
}
