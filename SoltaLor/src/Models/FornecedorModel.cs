using System;
using System.Collections.Generic;

namespace SoltaLor.Models
{
    public class FornecedorModel
    {
        public int Id { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime DataUltimaAlteracao { get; set; }
        public string Nome { get; set; }
        public bool IsDefault { get; set; }
        public string CNPJ { get; set; }
        public string Telefone { get; set; }
        public string Email { get; set; }
        public string Endereco { get; set; }
        public string Cidade { get; set; }
        public string Estado { get; set; }
        public string CEP { get; set; }
        public string Observacao { get; set; }
        /// <summary>
        /// Names of the products the supplier sells. Starts as an empty list so it is never null
        /// for new instances.
        /// </summary>
        public List<string> Produtos { get; set; } = new List<string>();
    }
}
