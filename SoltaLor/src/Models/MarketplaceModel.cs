using System;

namespace SoltaLor.Models
{
    /// <summary>
    /// Sales channel (marketplace, tax or fee) kept in marketplaces.json. Taxa is a percentage as
    /// text ("20%" or "20"), and ValorVenda is the sale price already formatted as text.
    /// </summary>
    public class MarketplaceModel
    {
        public int Id { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime DataUltimaAlteracao { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        public string Loja { get; set; }
        public string Taxa { get; set; }
        public string ValorVenda { get; set; }
        /// <summary>
        /// Marks the row chosen in the list of added items; RemoveMarketplace removes it.
        /// </summary>
        public bool IsSelected { get; set; }

        public MarketplaceModel(string nome, string taxa, string valorVenda)
        {
            Nome = nome;
            Taxa = taxa;
            ValorVenda = valorVenda;
        }
    }
}
