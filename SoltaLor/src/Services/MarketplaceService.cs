/*
 * Keeps the marketplace catalogue in memory, loaded from marketplaces.json when the service is
 * built and written back after each catalogue add, update or remove. Loading renumbers missing or
 * repeated ids so that id lookups are unique. A separate set of methods works on a caller-owned
 * list of chosen marketplaces: it prices a product per marketplace and adds or removes entries
 * without touching the catalogue. User feedback goes through INotificador. Catalogue edits rethrow
 * after notifying, while load errors are only reported.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace SoltaLor.Services
{
    public class MarketplaceService : IMarketplaceService
    {
        private readonly IMaterialService _materialService;
        private readonly ICorelService _corelService;
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;

        /// <summary>
        /// The only catalogue store. Every lookup and save reads it, and a load replaces the whole
        /// instance rather than editing it.
        /// </summary>
        private ObservableCollection<MarketplaceModel> DbMarketplaces { get; set; } = new ObservableCollection<MarketplaceModel>();

        public MarketplaceService(
            IMaterialService materialService,
            ICorelService corelService,
            IJsonHelper jsonHelper,
            INotificador notificador)
        {
            // These two are checked before the load below, because CarregarMarketplaces uses both.
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
            _materialService = materialService;
            _corelService = corelService;

            // A failed load shows an error and leaves the catalogue empty, so the service is still
            // built.
            CarregarMarketplaces();
        }

        public ObservableCollection<MarketplaceModel> CarregarMarketplaces()
        {
            const string fileName = "marketplaces.json";

            try
            {
                var marketplaces = _jsonHelper.LoadMarketPlacesFromJson(fileName);
                // Replaced only after a successful load; on an exception the previous collection
                // is returned unchanged.
                DbMarketplaces = new ObservableCollection<MarketplaceModel>(marketplaces);
                // The renumbering stays in memory; the file keeps its old ids until the next
                // catalogue save.
                CorrigirIdsDuplicados(DbMarketplaces);
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao carregar DB de marketplaces:\n{ex.Message}");
            }

            return DbMarketplaces;
        }

        /// <summary>
        /// Walks the items in order. The first holder of a positive id keeps it, and the others get
        /// the lowest free number. For ids [3, 0, 3, 1], 3 is kept, 0 becomes 1, the second 3
        /// becomes 2, and the last 1, now taken, becomes 4, giving [3, 1, 2, 4]. An earlier item
        /// with an invalid id can therefore take a number that a later item had in the file.
        /// </summary>
        private void CorrigirIdsDuplicados(ObservableCollection<MarketplaceModel> marketplaces)
        {
            if (marketplaces == null || marketplaces.Count == 0) return;

            var idsUtilizados = new HashSet<int>();
            // Only moves forward, so a number it skips because it is in use is never handed out
            // later in the same pass.
            int proximoIdDisponivel = 1;

            foreach (var marketplace in marketplaces)
            {
                if (marketplace.Id > 0 && idsUtilizados.Add(marketplace.Id))
                    continue; // Id válido e único, mantém o id

                // Id inválido ou repetido, gera novo id
                while (idsUtilizados.Contains(proximoIdDisponivel))
                {
                    proximoIdDisponivel++;
                }

                marketplace.Id = proximoIdDisponivel;
                idsUtilizados.Add(proximoIdDisponivel);
                proximoIdDisponivel++;
            }
        }

        public ObservableCollection<MarketplaceModel> BuscarMarketplacesDisponiveis()
        {
            // A new collection holding the same model instances. Adding or removing in it leaves
            // the catalogue alone, but editing an item changes the catalogue entry.
            return new ObservableCollection<MarketplaceModel>(DbMarketplaces);
        }

        public double CalculaValorDeVenda(MarketplaceModel marketplace, double custoDoProduto)
        {
            // The percentage fee is applied first and any fixed fee after it. Cost 100 at "20%"
            // gives 120, and on Shopee 124.
            double valorDeVenda = AplicaTaxaAoProduto(custoDoProduto, marketplace.Taxa);

            // Matches the name exactly, case included. Any other name gets only the percentage.
            switch (marketplace.Nome)
            {
                case "Shopee":
                    valorDeVenda += 4; // Tarifa fixa para Shopee
                    break;

                case "Mercado Livre":
                    break;

                case "Amazon":
                    break;
            }

            return valorDeVenda;
        }

        public double AplicaTaxaAoProduto(double custoProduto, string taxa)
        {
            // The "%" sign is optional and parsing follows the current culture. Text that will not
            // parse leaves the cost unchanged, so "abc" returns the cost as it was.
            if (double.TryParse(taxa.Replace("%", ""), out double taxaPercentual))
            {
                return custoProduto + (custoProduto * (taxaPercentual / 100));
            }
            return custoProduto;
        }

        /// <summary>
        /// Works on the caller's list, not the catalogue. A null marketplace is ignored without any
        /// message.
        /// </summary>
        public void AdicionaMarketplace(MarketplaceModel marketplace, ObservableCollection<MarketplaceModel> listaDeMarketplaces, double valorDeVenda)
        {
            if (marketplace != null)
            {
                // Names are compared ignoring case, so "amazon" counts as already present when
                // "Amazon" is in the list.
                bool existe = listaDeMarketplaces.Any(item =>
                    item.Nome.Equals(marketplace.Nome, StringComparison.OrdinalIgnoreCase));

                if (existe)
                {
                    _notificador.Aviso($"O item '{marketplace.Nome}' já está na lista.");
                    return;
                }

                // Adds a new instance rather than the catalogue one. The price is stored as text
                // formatted as currency in the current culture.
                var novoItem = new MarketplaceModel(marketplace.Nome, marketplace.Taxa, valorDeVenda.ToString("C2"));
                listaDeMarketplaces.Add(novoItem);
            }
        }

        public void RemoveMarketplace(ObservableCollection<MarketplaceModel> listaDeMarketplaces)
        {
            // Removes only the first selected item; if none is selected the list is left as it is.
            var itemSelecionado = listaDeMarketplaces.FirstOrDefault(item => item.IsSelected);

            if (itemSelecionado != null)
            {
                listaDeMarketplaces.Remove(itemSelecionado);
            }
        }
        public MarketplaceModel BuscarMarketplacePorId(int id)
        {
            // Returns null when no catalogue entry has the id.
            return DbMarketplaces.FirstOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// Adiciona um novo marketplace ao catálogo
        /// </summary>
        public void AdicionarMarketplaceAoCatalogo(MarketplaceModel marketplace)
        {
            try
            {
                if (marketplace == null)
                {
                    _notificador.Aviso("Não é possível adicionar um marketplace nulo.");
                    return;
                }

                // Gera novo ID único
                int novoId = DbMarketplaces.Any() ? DbMarketplaces.Max(m => m.Id) + 1 : 1;
                marketplace.Id = novoId;

                // Preenche as datas
                marketplace.DataCadastro = DateTime.Now;
                marketplace.DataUltimaAlteracao = DateTime.Now;

                // Adiciona à coleção
                DbMarketplaces.Add(marketplace);

                // Salva no JSON
                SalvarMarketplacesNoJson();

                _notificador.Mensagem(
                    $"Marketplace '{marketplace.Nome}' adicionado com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao adicionar marketplace:\n{ex.Message}");
                // Rethrown after the user is notified, so the caller also sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Atualiza um marketplace existente no catálogo
        /// </summary>
        public void AtualizarMarketplaceNoCatalogo(MarketplaceModel marketplace)
        {
            try
            {
                if (marketplace == null)
                {
                    _notificador.Aviso("Não é possível atualizar um marketplace nulo.");
                    return;
                }

                if (marketplace.Id <= 0)
                {
                    _notificador.Aviso("ID inválido para atualização.");
                    return;
                }

                // Finds the stored instance by id and edits it in place, so every holder of that
                // instance sees the new values.
                var marketplaceExistente = DbMarketplaces.FirstOrDefault(m => m.Id == marketplace.Id);

                if (marketplaceExistente == null)
                {
                    _notificador.Aviso($"Marketplace com ID {marketplace.Id} não encontrado.");
                    return;
                }

                // Atualiza os campos
                marketplaceExistente.Nome = marketplace.Nome;
                marketplaceExistente.Descricao = marketplace.Descricao;
                marketplaceExistente.Loja = marketplace.Loja;
                marketplaceExistente.Taxa = marketplace.Taxa;

                // Atualiza data de modificação
                marketplaceExistente.DataUltimaAlteracao = DateTime.Now;

                SalvarMarketplacesNoJson();


                _notificador.Mensagem(
                    $"Marketplace '{marketplaceExistente.Nome}' atualizado com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao atualizar marketplace:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Remove um marketplace do catálogo
        /// </summary>
        public void RemoverMarketplaceDoCatalogo(int id)
        {
            try
            {
                // Ids below 1 are rejected up front, because loading and adding never produce
                // them.
                if (id <= 0)
                {
                    _notificador.Aviso("ID inválido para remoção.");
                    return;
                }

                var marketplace = DbMarketplaces.FirstOrDefault(m => m.Id == id);

                if (marketplace == null)
                {
                    _notificador.Aviso($"Marketplace com ID {id} não encontrado.");
                    return;
                }

                DbMarketplaces.Remove(marketplace);

                // Atualiza no JSON
                SalvarMarketplacesNoJson();

                _notificador.Mensagem(
                    $"Marketplace '{marketplace.Nome}' removido com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao remover marketplace:\n{ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Salva os dados atuais no arquivo JSON
        /// </summary>
        private void SalvarMarketplacesNoJson()
        {
            try
            {
                // Writes a list snapshot of the whole catalogue to the same file name the loader
                // reads.
                _jsonHelper.SaveMarketplacesToJson("marketplaces.json",
                    DbMarketplaces.ToList());
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar no JSON:\n{ex.Message}");
                // Rethrown so that the calling catalogue method reports its own error and rethrows
                // too.
                throw;
            }
        }
    }
}
