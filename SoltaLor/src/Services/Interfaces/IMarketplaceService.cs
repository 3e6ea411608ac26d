/*
 * Declares two groups of marketplace operations. One group prices a product and edits a
 * caller-supplied list. The other group edits the marketplace catalog by integer id.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IMarketplaceService
    {
        ObservableCollection<MarketplaceModel> CarregarMarketplaces();
        ObservableCollection<MarketplaceModel> BuscarMarketplacesDisponiveis();
        double CalculaValorDeVenda(MarketplaceModel marketplace, double custoDoProduto);
        /// <summary>
        /// The fee arrives as a string, not a number.
        /// </summary>
        double AplicaTaxaAoProduto(double custoProduto, string taxa);
        void AdicionaMarketplace(MarketplaceModel marketplace, ObservableCollection<MarketplaceModel> listaDeMarketplaces, double valorDeVenda);
        void RemoveMarketplace(ObservableCollection<MarketplaceModel> listaDeMarketplaces);
        
        /// <summary>
        /// The members from here on act on the catalog by id, not on a list passed in.
        /// </summary>
        MarketplaceModel BuscarMarketplacePorId(int id);
        void AdicionarMarketplaceAoCatalogo(MarketplaceModel marketplace);
        void AtualizarMarketplaceNoCatalogo(MarketplaceModel marketplace);
        void RemoverMarketplaceDoCatalogo(int id);
    }
}
