/*
 * Declares the file persistence contract for the app's data. Every load method takes a file name
 * and returns one model type, and every save method takes a file name plus the data to write.
 * Loads and saves come in pairs per entity. Raw materials travel as an ObservableCollection, cost
 * settings as a single object, and the other entities as List.
 */
using SoltaLor.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoltaLor.Helpers
{
    public interface IJsonHelper
    {
        ObservableCollection<MateriaPrimaModel> LoadMateriasPrimasFromJson(string fileName);
        List<MarketplaceModel> LoadMarketPlacesFromJson(string fileName);
        List<FornecedorModel> LoadFornecedoresFromJson(string fileName);
        void SaveMateriasPrimasToJson(string fileName, ObservableCollection<MateriaPrimaModel> materiasPrimas);
        void SaveFornecedoresToJson(string fileName, List<FornecedorModel> fornecedores);
        void SaveMarketplacesToJson(string fileName, List<MarketplaceModel> marketplaces);
        ConfiguracoesDeCustoModel LoadConfiguracoesDeCustoFromJson(string fileName);
        void SaveConfiguracoesDeCustoToJson(string fileName, ConfiguracoesDeCustoModel configuracoes);
        List<DespesaFixaModel> LoadDespesasFixasFromJson(string fileName);
        void SaveDespesasFixasToJson(string fileName, List<DespesaFixaModel> despesasFixas);
        List<EquipamentoModel> LoadEquipamentosFromJson(string fileName);
        void SaveEquipamentosToJson(string fileName, List<EquipamentoModel> equipamentos);
        List<ClienteModel> LoadClientesFromJson(string fileName);
        void SaveClientesToJson(string fileName, List<ClienteModel> clientes);
        /// <summary>
        /// Unlike the other loads, returns the file's content as a plain string instead of a typed
        /// model.
        /// </summary>
        string ReadRawJson(string fileName);
    }
}
