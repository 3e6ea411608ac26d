using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// ViewModel da tela de Marketplace. Controla a lista de marketplaces/impostos/produção/taxas
    /// aplicados ao orçamento e o cálculo do "Valor Total de Venda".
    /// </summary>
    public class MarketplaceViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every calculation, insertion and removal goes through this service; the view model only
        /// holds the lists and the selection.
        /// </summary>
        private readonly IMarketplaceService _marketplaceService;

        // Como o VM não conhece o OrçamentoVM (Inversão de Controle),
        // quem cria este VM passa uma expressão lambda que sabe ler o valor BASE do orçamento atual.
        private readonly Func<double> _obterValorBaseDoOrcamento;

        // Lista principal que contém tudo que o banco (CSV) disponibiliza de marketplaces/impostos/produção/taxas.
        private ObservableCollection<MarketplaceModel> dbMarketplaces;

        // Lista usada para popular o ComboBox.
        private ObservableCollection<MarketplaceModel> _listaDeMarketplaces;

        // Lista que aparece no DataGrid (Itens de Marketplace) e é incrementada conforme o usuário adiciona.
        private ObservableCollection<MarketplaceModel> _listaDeItensDeMarketplaces;

        // Item escolhido no ComboBox (o que o usuário selecionou pra adicionar na lista do DataGrid).
        private MarketplaceModel _marketplaceSelecionado;

        // --- Propriedades ---
        public ObservableCollection<MarketplaceModel> DbMarketplaces
        {
            get => dbMarketplaces;
            set
            {
                dbMarketplaces = value;
                OnPropertyChanged(nameof(DbMarketplaces));
            }
        }

        public ObservableCollection<MarketplaceModel> ListaDeMarketplaces
        {
            get => _listaDeMarketplaces;
            set
            {
                _listaDeMarketplaces = value;
                OnPropertyChanged(nameof(ListaDeMarketplaces));
            }
        }

        public ObservableCollection<MarketplaceModel> ListaDeItensDeMarketplaces
        {
            get => _listaDeItensDeMarketplaces;
            set
            {
                _listaDeItensDeMarketplaces = value;
                OnPropertyChanged(nameof(ListaDeItensDeMarketplaces));
            }
        }

        public MarketplaceModel MarketplaceSelecionado
        {
            get => _marketplaceSelecionado;
            set
            {
                // Skipping equal assignments avoids raising PropertyChanged, and the rebinding it
                // triggers, when the same item is set again.
                if (_marketplaceSelecionado != value)
                {
                    _marketplaceSelecionado = value;
                    OnPropertyChanged(nameof(MarketplaceSelecionado));
                }
            }
        }

        // --- Comandos ---
        public ICommand BtnAdicionarMarketPlaceCommand { get; }
        public ICommand BtnRemoverMarketPlaceCommand { get; }

        /// <summary>
        /// Construtor que recebe os serviços via Inversão de Controle (mesmo padrão dos outros ViewModels).
        /// </summary>
        public MarketplaceViewModel(IMarketplaceService marketplaceService, Func<double> obterValorBaseDoOrcamento)
        {
            _marketplaceService = marketplaceService ?? throw new ArgumentNullException(nameof(marketplaceService));
            // The delegate is stored rather than called here, so each click reads the base value
            // as it stands at that moment, not at construction.
            _obterValorBaseDoOrcamento = obterValorBaseDoOrcamento ?? throw new ArgumentNullException(nameof(obterValorBaseDoOrcamento));

            // Inicia a lista de itens vazia.
            ListaDeItensDeMarketplaces = new ObservableCollection<MarketplaceModel>();

            // Preenche as listas do banco e o ComboBox ANTES de montar os comandos — assim o MarketplaceSelecionado
            // já vem preenchido (primeiro item) quando o RelayCommand de "Adicionar" inicializa.
            DbMarketplaces = _marketplaceService.BuscarMarketplacesDisponiveis();
            // PopulaComboMarketplace reads DbMarketplaces, so this must come after the line above;
            // swapping them would give the combo a null list and no selection.
            ListaDeMarketplaces = PopulaComboMarketplace();

            // Envia os métodos pros RelayCommands — que ficam esperando o botão ser clicado.
            BtnAdicionarMarketPlaceCommand = new RelayCommand(ExecutarAdicionarMarketPlaceNaLista, PodeExecutarAdicionarMarketPlace);
            BtnRemoverMarketPlaceCommand = new RelayCommand(ExecutarRemoverMarketPlaceDaLista, PodeExecutarRemoverMarketPlace);
        }

        private void ExecutarRemoverMarketPlaceDaLista()
        {
            // The whole grid list is handed over, so which item is removed is decided inside the
            // service.
            _marketplaceService.RemoveMarketplace(ListaDeItensDeMarketplaces);
        }

        private bool PodeExecutarRemoverMarketPlace() // Em PodeExecutarRemoverMarketPlace vou verificar se podemos executar o RemoverMarketplace
        {
            // Always true, so the Remove button stays enabled even when the grid list is empty.
            return true;
        }

        private void ExecutarAdicionarMarketPlaceNaLista()
        {
            // The sale price is computed at click time from the current selection and base value;
            // items already added keep the price they had when inserted.
            double valorVenda = _marketplaceService.CalculaValorDeVenda(MarketplaceSelecionado, _obterValorBaseDoOrcamento());
            _marketplaceService.AdicionaMarketplace(MarketplaceSelecionado, ListaDeItensDeMarketplaces, valorVenda);
        }

        private bool PodeExecutarAdicionarMarketPlace()
        {
            // Always true, so Add stays enabled even if the service returned an empty list and
            // MarketplaceSelecionado is still null.
            return true;
        }

        // PRIVATES
        // Popula a lista que a comboBox deve mostrar a partir da lista buscada do banco

        private ObservableCollection<MarketplaceModel> PopulaComboMarketplace()
        {
            // A lista DbMarketplaces (que contém tudo: impostos, produção, taxas, marketplaces, etc)
            // vai ser populada na comboBoxMarketPlaces, já selecionando o primeiro item
            ObservableCollection<MarketplaceModel> dbMarketplaces = DbMarketplaces;

            // A null or empty source leaves MarketplaceSelecionado unset instead of letting
            // First() throw.
            if (dbMarketplaces != null && dbMarketplaces.Any())
            {
                MarketplaceSelecionado = dbMarketplaces.First();
            }

            // The same collection instance is returned, so the combo and DbMarketplaces share one
            // list and a change to one shows in the other.
            return dbMarketplaces;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
