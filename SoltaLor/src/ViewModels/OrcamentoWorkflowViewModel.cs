/*
 * Drives a quote workflow over a drawing document reached through ICorelService. The Analisar
 * command prepares the document and loads its palettes and the unique outline colours of the
 * selection. It then picks the first colour that also appears in the chosen palette and builds
 * per-colour quote items through IOrcamentoService. Picking a colour in the grid selects its
 * shapes, looks up its raw material and fills the area, length, time and cost fields for that
 * colour. Supplier, finish and type choices narrow the candidate materials as linked facets, and
 * filter passes or process changes recompute the quote totals from the document. The Novo command
 * reverts the document and clears every field.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public class OrcamentoWorkflowViewModel : INotifyPropertyChanged
    {
        private readonly ICorelService _corelService;
        private readonly IMaterialService _materialService;
        private readonly IOrcamentoService _orcamentoService;
        private readonly IConfiguracoesDeCustoService _configuracoesDeCustoService;

        /// <summary>
        /// Set while this class itself rewrites the supplier, finish and type lists and choices, so
        /// the three choice setters do not start AtualizarFiltroDeMateriaPrima in the middle of
        /// that rewrite. Both writers clear it in a finally block.
        /// </summary>
        private bool _atualizandoFiltroDeMateriaPrima = false;

        /// <summary>
        /// Raw materials matching the grid colour's Componentes, loaded by ApresentarSelecao.
        /// AtualizarFiltroDeMateriaPrima only reads this list and never replaces it, so every
        /// filter pass starts from the full set.
        /// </summary>
        private List<MateriaPrimaModel> _candidatosMateriaPrimaDaSelecao = new List<MateriaPrimaModel>();

        private List<string> _listaDeAcabamentosDasMateriasPrimasDaSelecao { get; set; }
        /// <summary>
        /// This setter, like those of the supplier and type lists, raises PropertyChanged on every
        /// assignment, even when the same list is assigned again.
        /// </summary>
        public List<string> ListaDeAcabamentosDasMateriasPrimasDaSelecao
        {
            get => _listaDeAcabamentosDasMateriasPrimasDaSelecao;
            set
            {
                _listaDeAcabamentosDasMateriasPrimasDaSelecao = value;
                OnPropertyChanged(nameof(ListaDeAcabamentosDasMateriasPrimasDaSelecao));
            }
        }

        private List<string> _listaDeTiposDasMateriasPrimasDaSelecao { get; set; }
        public List<string> ListaDeTiposDasMateriasPrimasDaSelecao
        {
            get => _listaDeTiposDasMateriasPrimasDaSelecao;
            set
            {
                _listaDeTiposDasMateriasPrimasDaSelecao = value;
                OnPropertyChanged(nameof(ListaDeTiposDasMateriasPrimasDaSelecao));
            }
        }

        private List<string> _listaDeProcessos;
        /// <summary>
        /// Filled with three process names by the constructor. The setter notifies only when a
        /// different list reference is assigned.
        /// </summary>
        public List<string> ListaDeProcessos
        {
            get => _listaDeProcessos;
            set
            {
                if (_listaDeProcessos != value)
                {
                    _listaDeProcessos = value;
                    OnPropertyChanged(nameof(ListaDeProcessos));
                }
            }
        }

        private List<string> _listaDeFornecedoresDasMateriasPrimasDaSelecao { get; set; }
        public List<string> ListaDeFornecedoresDasMateriasPrimasDaSelecao
        {
            get => _listaDeFornecedoresDasMateriasPrimasDaSelecao;
            set
            {
                _listaDeFornecedoresDasMateriasPrimasDaSelecao = value;
                OnPropertyChanged(nameof(ListaDeFornecedoresDasMateriasPrimasDaSelecao));
            }
        }

        private ObservableCollection<CorModel> _listaDeCoresDaSelecao;
        /// <summary>
        /// Each colour's PropertyChanged is wired to CorModel_PropertyChanged. The old list's
        /// handlers are detached before the swap and the new list's are attached after it, so
        /// colours in a replaced list no longer trigger quote rebuilds.
        /// </summary>
        public ObservableCollection<CorModel> ListaDeCoresDaSelecao
        {
            get => _listaDeCoresDaSelecao;
            set
            {
                if (_listaDeCoresDaSelecao != null)
                {
                    foreach (var cor in _listaDeCoresDaSelecao)
                    {
                        cor.PropertyChanged -= CorModel_PropertyChanged;
                    }
                }

                _listaDeCoresDaSelecao = value;

                AssinarEventosDasCores();
                OnPropertyChanged(nameof(ListaDeCoresDaSelecao));
            }
        }

        private ObservableCollection<string> _listaDePaletasDeCoresDoDocumento;
        public ObservableCollection<string> ListaDePaletasDeCoresDoDocumento
        {
            get => _listaDePaletasDeCoresDoDocumento;
            set
            {
                _listaDePaletasDeCoresDoDocumento = value;
                OnPropertyChanged(nameof(ListaDePaletasDeCoresDoDocumento));
            }
        }

        private string _paletaDeCoresSelecionada;
        /// <summary>
        /// Set to the palette name by ProcessaClickNoBotaoAnalisar when the service returns that
        /// palette. LoadSelecao reads it to fetch ListaDeCoresDaPaleta, so it has to be set before
        /// LoadSelecao runs.
        /// </summary>
        public string PaletaDeCoresSelecionada
        {
            get => _paletaDeCoresSelecionada;
            set
            {
                _paletaDeCoresSelecionada = value;
                OnPropertyChanged(nameof(PaletaDeCoresSelecionada));
            }
        }

        private ObservableCollection<CorModel> _listaDeCoresDaPaleta;
        public ObservableCollection<CorModel> ListaDeCoresDaPaleta
        {
            get => _listaDeCoresDaPaleta;
            set
            {
                _listaDeCoresDaPaleta = value;
                OnPropertyChanged(nameof(ListaDeCoresDaPaleta));
            }
        }

        private ObservableCollection<OrcamentoItemModel> _listaDeItensDoOrcamento;
        public ObservableCollection<OrcamentoItemModel> ListaDeItensDoOrcamento
        {
            get => _listaDeItensDoOrcamento;
            set
            {
                _listaDeItensDoOrcamento = value;
                OnPropertyChanged(nameof(ListaDeItensDoOrcamento));
            }
        }

        private CorModel _corSelecionadaNaGrid;
        /// <summary>
        /// Assigning a non-null colour runs the whole grid click: shape selection, raw-material
        /// lookup and the selection figures. Any exception from that path is shown in a detailed
        /// error dialog and swallowed, so the new colour is still stored and notified. Assigning
        /// null, as UnloadSelecao does, only stores and notifies.
        /// </summary>
        public CorModel CorSelecionadaNaGrid
        {
            get
            {
                return _corSelecionadaNaGrid;
            }
            set
            {
                if (_corSelecionadaNaGrid != value)
                {
                    _corSelecionadaNaGrid = value;

                    // Reads the field assigned just above, so this tests the new value.
                    if (CorSelecionadaNaGrid != null)
                    {
                        try
                        {
                            ProcessaClickNaGrid();
                        }
                        catch (Exception ex)
                        {
                            DialogManager.ShowDetailedError("Erro ao processar a cor selecionada", ex.ToString());
                        }
                    }

                    OnPropertyChanged(nameof(CorSelecionadaNaGrid));
                }
            }
        }

        private int _idMateriaPrimaSelecionadaNaGrid;
        public int IdMateriaPrimaSelecionadaNaGrid
        {
            get
            {
                return _idMateriaPrimaSelecionadaNaGrid;
            }
            set
            {
                if (_idMateriaPrimaSelecionadaNaGrid != value)
                {
                    _idMateriaPrimaSelecionadaNaGrid = value;
                    OnPropertyChanged(nameof(IdMateriaPrimaSelecionadaNaGrid));
                }
            }
        }

        private string _materiaPrimaSelecionadaNaGrid;
        public string MateriaPrimaSelecionadaNaGrid
        {
            get { return _materiaPrimaSelecionadaNaGrid; }
            set
            {
                if (_materiaPrimaSelecionadaNaGrid != value)
                {
                    _materiaPrimaSelecionadaNaGrid = value;
                    OnPropertyChanged(nameof(MateriaPrimaSelecionadaNaGrid));
                }
            }
        }

        private string _nomeDoFornecedorSelecionado;
        /// <summary>
        /// The supplier, finish and type choices each re-run the facet filter when changed from
        /// outside. While _atualizandoFiltroDeMateriaPrima is set, the value is only stored and
        /// notified.
        /// </summary>
        public string NomeDoFornecedorSelecionado
        {
            get { return _nomeDoFornecedorSelecionado; }
            set
            {
                if (_nomeDoFornecedorSelecionado != value)
                {
                    _nomeDoFornecedorSelecionado = value;
                    OnPropertyChanged(nameof(NomeDoFornecedorSelecionado));

                    if (!_atualizandoFiltroDeMateriaPrima)
                    {
                        AtualizarFiltroDeMateriaPrima();
                    }
                }
            }
        }

        private string _nomeDoAcabamentoSelecionado;
        public string NomeDoAcabamentoSelecionado
        {
            get { return _nomeDoAcabamentoSelecionado; }
            set
            {
                if (_nomeDoAcabamentoSelecionado != value)
                {
                    _nomeDoAcabamentoSelecionado = value;
                    OnPropertyChanged(nameof(NomeDoAcabamentoSelecionado));

                    if (!_atualizandoFiltroDeMateriaPrima)
                    {
                        AtualizarFiltroDeMateriaPrima();
                    }

                }
            }
        }

        private string _nomeDoTipoSelecionado;
        public string NomeDoTipoSelecionado
        {
            get { return _nomeDoTipoSelecionado; }
            set
            {
                if (_nomeDoTipoSelecionado != value)
                {
                    _nomeDoTipoSelecionado = value;
                    OnPropertyChanged(nameof(NomeDoTipoSelecionado));

                    if (!_atualizandoFiltroDeMateriaPrima)
                    {
                        AtualizarFiltroDeMateriaPrima();
                    }

                }
            }
        }

        private MateriaPrimaModel _materiaPrimaSelecionada;
        public MateriaPrimaModel MateriaPrimaSelecionada
        {
            get { return _materiaPrimaSelecionada; }
            set
            {
                if (_materiaPrimaSelecionada != value)
                {
                    _materiaPrimaSelecionada = value;
                    OnPropertyChanged(nameof(MateriaPrimaSelecionada));
                }
            }
        }

        private double _areaSelecao;
        public double AreaSelecao
        {
            get { return _areaSelecao; }
            set
            {
                if (_areaSelecao != value)
                {
                    _areaSelecao = value;
                    OnPropertyChanged(nameof(AreaSelecao));
                }
            }
        }

        private double pesoSelecao;
        /// <summary>
        /// Weight of the grid colour's shapes, derived as area times the material's PesoUnitario.
        /// ApresentarOrcamento also uses it briefly as a running sum.
        /// </summary>
        public double PesoSelecao
        {
            get { return pesoSelecao; }
            set
            {
                if (pesoSelecao != value)
                {
                    pesoSelecao = value;
                    OnPropertyChanged(nameof(PesoSelecao));
                }
            }
        }

        private double _valorMateriaPrimaSelecao;
        public double ValorMateriaPrimaSelecao
        {
            get { return _valorMateriaPrimaSelecao; }
            set
            {
                if (_valorMateriaPrimaSelecao != value)
                {
                    _valorMateriaPrimaSelecao = value;
                    OnPropertyChanged(nameof(ValorMateriaPrimaSelecao));
                }
            }
        }

        private double _percursoSelecao;
        public double PercursoSelecao
        {
            get { return _percursoSelecao; }
            set
            {
                if (_percursoSelecao != value)
                {
                    _percursoSelecao = value;
                    OnPropertyChanged(nameof(PercursoSelecao));
                }
            }
        }

        private double _tempoSelecao;
        /// <summary>
        /// Seconds of cutting, computed as length divided by the raw material's VelocidaDeCorte.
        /// The setter also notifies TempoSelecaoFormatado, which has no setter of its own.
        /// </summary>
        public double TempoSelecao
        {
            get
            {
                return _tempoSelecao;
            }
            set
            {
                if (_tempoSelecao != value)
                {
                    _tempoSelecao = value;
                    OnPropertyChanged(nameof(TempoSelecao));
                    OnPropertyChanged(nameof(TempoSelecaoFormatado));
                }
            }
        }

        /// <summary>
        /// Total hours are cast to int rather than taken from Hours, so times over a day keep
        /// counting hours: 3725 s gives "01:02:05" and 90000 s gives "25:00:00".
        /// </summary>
        public string TempoSelecaoFormatado
        {
            get
            {
                TimeSpan time = TimeSpan.FromSeconds(this.TempoSelecao);
                return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}";
            }
        }

        private double _valorPercursoSelecao;
        public double ValorPercursoSelecao
        {
            get
            {
                return _valorPercursoSelecao;
            }
            set
            {
                if (_valorPercursoSelecao != value)
                {
                    _valorPercursoSelecao = value;
                    OnPropertyChanged(nameof(ValorPercursoSelecao));
                }
            }
        }

        private double _margemDeLucro;
        /// <summary>
        /// ApresentarOrcamento and CalcularOrcamentoTotal use this for ValorTotalOrcamento, and
        /// CorModel_PropertyChanged uses it when rebuilding items. It is separate from
        /// MargemDeLucroOrcamento and is changed only through this public setter.
        /// </summary>
        public double MargemDeLucro
        {
            get
            {
                return _margemDeLucro;
            }
            set
            {
                if (_margemDeLucro != value)
                {
                    _margemDeLucro = value;
                    OnPropertyChanged(nameof(MargemDeLucro));
                }
            }
        }

        private double _valorTotalOrcamento;
        public double ValorTotalOrcamento
        {
            get
            {
                return _valorTotalOrcamento;
            }
            set
            {
                if (_valorTotalOrcamento != value)
                {
                    _valorTotalOrcamento = value;
                    OnPropertyChanged(nameof(ValorTotalOrcamento));
                }
            }
        }

        private double _areaTotalOrcamento;
        public double AreaTotalOrcamento
        {
            get
            {
                return _areaTotalOrcamento;
            }
            set
            {
                if (_areaTotalOrcamento != value)
                {
                    _areaTotalOrcamento = value;
                    OnPropertyChanged(nameof(AreaTotalOrcamento));
                }
            }
        }

        private double _percursoTotalOrcamento;
        public double PercursoTotalOrcamento
        {
            get
            {
                return _percursoTotalOrcamento;
            }
            set
            {
                if (_percursoTotalOrcamento != value)
                {
                    _percursoTotalOrcamento = value;
                    OnPropertyChanged(nameof(PercursoTotalOrcamento));
                }
            }
        }

        private double _tempoTotalOrcamento;
        public double TempoTotalOrcamento
        {
            get
            {
                return _tempoTotalOrcamento;
            }
            set
            {
                if (_tempoTotalOrcamento != value)
                {
                    _tempoTotalOrcamento = value;
                    OnPropertyChanged(nameof(TempoTotalOrcamento));
                    OnPropertyChanged(nameof(TempoTotalOrcamentoFormatado));
                }
            }
        }

        public string TempoTotalOrcamentoFormatado
        {
            get
            {
                TimeSpan time = TimeSpan.FromSeconds(this.TempoTotalOrcamento);
                return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}";
            }
        }

        private double _valorTotalMateriaPrimaOrcamento;
        public double ValorTotalMateriaPrimaOrcamento
        {
            get
            {
                return _valorTotalMateriaPrimaOrcamento;
            }
            set
            {
                if (_valorTotalMateriaPrimaOrcamento != value)
                {
                    _valorTotalMateriaPrimaOrcamento = value;
                    OnPropertyChanged(nameof(ValorTotalMateriaPrimaOrcamento));
                }
            }
        }

        private double _valorTotalPercursoOrcamento;
        public double ValorTotalPercursoOrcamento
        {
            get
            {
                return _valorTotalPercursoOrcamento;
            }
            set
            {
                if (_valorTotalPercursoOrcamento != value)
                {
                    _valorTotalPercursoOrcamento = value;
                    OnPropertyChanged(nameof(ValorTotalPercursoOrcamento));
                }
            }
        }

        private double _valorTotalProcessos;
        public double ValorTotalProcessos
        {
            get
            {
                return _valorTotalProcessos;
            }
            set
            {
                if (_valorTotalProcessos != value)
                {
                    _valorTotalProcessos = value;
                    OnPropertyChanged(nameof(ValorTotalProcessos));
                }
            }
        }

        private double _valorTotalCustoOperacionalOrcamento;
        public double ValorTotalCustoOperacionalOrcamento
        {
            get
            {
                return _valorTotalCustoOperacionalOrcamento;
            }
            set
            {
                if (_valorTotalCustoOperacionalOrcamento != value)
                {
                    _valorTotalCustoOperacionalOrcamento = value;
                    OnPropertyChanged(nameof(ValorTotalCustoOperacionalOrcamento));
                }
            }
        }

        private double _valorTotalCustoParcial;
        public double ValorTotalCustoParcial
        {
            get
            {
                return _valorTotalCustoParcial;
            }
            set
            {
                if (_valorTotalCustoParcial != value)
                {
                    _valorTotalCustoParcial = value;
                    OnPropertyChanged(nameof(ValorTotalCustoParcial));
                }
            }
        }

        private double _margemDeLucroOrcamento;
        /// <summary>
        /// Changing the margin immediately re-derives ValorDoOrcamentoComMargemDeLucro from the
        /// current ValorTotalOrcamento, rounded to 2 places. A total of 200 with a margin of 15
        /// gives 200 + 30 = 230.00. Assigning the same margin again derives nothing.
        /// </summary>
        public double MargemDeLucroOrcamento
        {
            get
            {
                return _margemDeLucroOrcamento;
            }
            set
            {
                if (_margemDeLucroOrcamento != value)
                {
                    _margemDeLucroOrcamento = value;
                    ValorDoOrcamentoComMargemDeLucro = Math.Round(ValorTotalOrcamento + ValorTotalOrcamento * _margemDeLucroOrcamento / 100, 2);
                    OnPropertyChanged(nameof(MargemDeLucroOrcamento));
                }
            }
        }

        private double _valorDoOrcamentoComMargemDeLucro;
        public double ValorDoOrcamentoComMargemDeLucro
        {
            get { return _valorDoOrcamentoComMargemDeLucro; }
            set
            {
                if (_valorDoOrcamentoComMargemDeLucro != value)
                {
                    _valorDoOrcamentoComMargemDeLucro = value;
                    OnPropertyChanged(nameof(ValorDoOrcamentoComMargemDeLucro));
                }
            }
        }

        public ICommand BtnAnalisarDocumentoCommand { get; }
        public ICommand BtnNovoOrcamentoCommand { get; }
        public ICommand BtnSelectByColorCommand { get; }

        /// <summary>
        /// All four services are required. The margin comes from the cost settings, or 0 when
        /// BuscarConfiguracoes returns null. ValorTotalOrcamento is still 0 at that point, so the
        /// margin setter derives a ValorDoOrcamentoComMargemDeLucro of 0.
        /// </summary>
        public OrcamentoWorkflowViewModel(
            ICorelService corelService,
            IMaterialService materialService,
            IOrcamentoService orcamentoService,
            IConfiguracoesDeCustoService configuracoesDeCustoService)
        {
            _corelService = corelService ?? throw new ArgumentNullException(nameof(corelService));
            _materialService = materialService ?? throw new ArgumentNullException(nameof(materialService));
            _orcamentoService = orcamentoService ?? throw new ArgumentNullException(nameof(orcamentoService));
            _configuracoesDeCustoService = configuracoesDeCustoService ?? throw new ArgumentNullException(nameof(configuracoesDeCustoService));
            ListaDeItensDoOrcamento = new ObservableCollection<OrcamentoItemModel>();

            ListaDeProcessos = new List<string>
            {
                "Laser",
                "Router",
                "Manual"
            };

            this.MargemDeLucroOrcamento = _configuracoesDeCustoService.BuscarConfiguracoes()?.MargemDeLucroPadrao ?? 0;

            BtnAnalisarDocumentoCommand = new RelayCommand(ExecutarAnalisarDocumento, PodeExecutarAnalisarDocumento);
            // OnSelectByColorClicked receives the command parameter, and no can-execute check is
            // given.
            BtnSelectByColorCommand = new RelayCommand(OnSelectByColorClicked);
            BtnNovoOrcamentoCommand = new RelayCommand(ExecutarNovoOrcamento, PodeExecutarNovoOrcamento);
        }

        /// <summary>
        /// Reverts the document before clearing the view model. If the revert throws, the fields
        /// are left as they were and only the error message is shown.
        /// </summary>
        private void ExecutarNovoOrcamento()
        {
            try
            {
                _corelService.ReverterDocumento();
                UnloadSelecao();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError("Problema ao reveter documento:\n" + ex.Message, "IS Studio");
                return;
            }
        }

        private bool PodeExecutarNovoOrcamento()
        {
            return true;
        }

        private void ExecutarAnalisarDocumento()
        {
            ProcessaClickNoBotaoAnalisar();
        }

        private bool PodeExecutarAnalisarDocumento()
        {
            return true;
        }

        /// <summary>
        /// The parameter is named CorModel and hides the type name, so the pattern names the fully
        /// qualified type. A parameter that is not a CorModel, null included, is ignored.
        /// </summary>
        private void OnSelectByColorClicked(object CorModel)
        {
            if (CorModel is SoltaLor.Models.CorModel cor)
            {
                _corelService.SelectShapesByOutlineColor(cor);
            }
        }

        /// <summary>
        /// The palette name is set before PrepararDocumento and LoadSelecao, which reads it. If
        /// QuanoLia.GerenciadorDeLicenca.Conferir("Orcamento") returns false, nothing else runs and
        /// no message is shown. A null result from TornarPaletaPadrao leaves
        /// PaletaDeCoresSelecionada unchanged. An exception from any of these steps, LoadSelecao
        /// included, ends in one error dialog.
        /// </summary>
        private void ProcessaClickNoBotaoAnalisar()
        {
            try
            {
                if (!QuanoLia.GerenciadorDeLicenca.Conferir("Orcamento")) { return; }

                var paletaCorteLaser = _corelService.TornarPaletaPadrao("CorteLaser");

                if (paletaCorteLaser != null)
                {
                    PaletaDeCoresSelecionada = "CorteLaser";
                }
                
                _corelService.PrepararDocumento();  
                LoadSelecao();
            }
            catch (System.Exception ex)
            {
                DialogManager.ShowError("Problema ao preparar o documento:\n" + ex.Message, "IS Studio");
                return;
            }
        }

        /// <summary>
        /// The material found for the colour feeds both the header fields and the selection
        /// figures. With a null result the header is cleared and the selection figures stay at 0:
        /// ApresentarSelecao clears them and the value calculation returns early.
        /// </summary>
        private void ProcessaClickNaGrid()
        {
            _corelService.SelectShapesByOutlineColor(CorSelecionadaNaGrid);
            var materiaPrima = _materialService.BuscarMateriaPrimaNoBancoPorCor(CorSelecionadaNaGrid);
            ApresentarMateriaPrima(materiaPrima);
            ApresentarSelecao(materiaPrima);
        }

        /// <summary>
        /// Rebuilds the whole quote view from the document. ListaDeCoresDaSelecao's setter already
        /// attaches handlers. AssinarEventosDasCores detaches before attaching, so the second call
        /// still leaves one handler per colour.
        /// </summary>
        private void LoadSelecao()
        {
            ListaDePaletasDeCoresDoDocumento = _corelService.BuscarPaletasDeCores();
            ListaDeCoresDaPaleta = _corelService.BuscarCoresDaPaleta(PaletaDeCoresSelecionada);
            ListaDeCoresDaSelecao = _corelService.GetUniqueColorListOfSelection();

            AssinarEventosDasCores();

            // The grid colour becomes the first selection colour whose Componentes equal those of
            // some palette colour, ignoring case, and that assignment starts the grid click path.
            // If none matches, null is assigned.
            CorSelecionadaNaGrid = ListaDeCoresDaSelecao.FirstOrDefault(cor => ListaDeCoresDaPaleta.Any(paletaCor =>
                                                    paletaCor.Componentes.Equals(cor.Componentes, StringComparison.OrdinalIgnoreCase)));

            // Per-colour items are built with the quote's margin (from the settings or typed), which
            // ApresentarOrcamento takes back from them.
            ListaDeItensDoOrcamento = _orcamentoService.BuscarItensDeOrcamento(ListaDeCoresDaSelecao, MargemDeLucroOrcamento);

            // This runs after the grid colour is chosen, so PesoSelecao already holds that
            // colour's weight when ApresentarOrcamento saves and restores it.
            ApresentarOrcamento(ListaDeItensDoOrcamento);
        }

        /// <summary>
        /// Collections are emptied in place rather than replaced, so bound views keep the same
        /// instances. The grid colour is cleared last and, being null, starts no grid click.
        /// </summary>
        private void UnloadSelecao()
        {
            if (ListaDePaletasDeCoresDoDocumento != null && ListaDePaletasDeCoresDoDocumento.Any())
            {
                ListaDePaletasDeCoresDoDocumento.Clear();
            }

            if (ListaDeCoresDaPaleta != null && ListaDeCoresDaPaleta.Any())
            {
                ListaDeCoresDaPaleta.Clear();
            }

            if (ListaDeCoresDaSelecao != null && ListaDeCoresDaSelecao.Any())
            {
                ListaDeCoresDaSelecao.Clear();
            }

            LimparCamposDeMateriaPrima();
            LimparCamposDeSelecao();
            LimparCamposDeOrcamento();

            CorSelecionadaNaGrid = null;
        }

        /// <summary>
        /// The display text joins the name and thickness: Nome "A" with MedidaZ 3 gives "A_3mm". A
        /// null material leaves the three fields cleared.
        /// </summary>
        public void ApresentarMateriaPrima(MateriaPrimaModel materiaPrima)
        {
            LimparCamposDeMateriaPrima();

            if (materiaPrima != null)
            {
                IdMateriaPrimaSelecionadaNaGrid = materiaPrima.Id;
                MateriaPrimaSelecionada = materiaPrima;
                MateriaPrimaSelecionadaNaGrid = $"{materiaPrima.Nome}_{materiaPrima.MedidaZ}mm";
            }
            else
            {
                LimparCamposDeMateriaPrima();
            }
        }

        /// <summary>
        /// Candidates come from the grid colour's Componentes, not from the material passed in, so
        /// the lists show every material for that colour. The lists and the preselected supplier,
        /// finish and type are written with the guard flag set, so the three setters do not filter
        /// in between. The figures are then computed from the passed material.
        /// </summary>
        private void ApresentarSelecao(MateriaPrimaModel materiaPrima)
        {
            LimparCamposDeSelecao();

            _candidatosMateriaPrimaDaSelecao = CorSelecionadaNaGrid != null
                ? _materialService.BuscarMateriasPrimasPorCor(CorSelecionadaNaGrid.Componentes)
                : new List<MateriaPrimaModel>();

            _atualizandoFiltroDeMateriaPrima = true;

            try
            {
                ListaDeFornecedoresDasMateriasPrimasDaSelecao = ObterValoresDistintos(_candidatosMateriaPrimaDaSelecao, mp => mp.Fornecedor);
                ListaDeAcabamentosDasMateriasPrimasDaSelecao = ObterValoresDistintos(_candidatosMateriaPrimaDaSelecao, mp => mp.Acabamento);
                ListaDeTiposDasMateriasPrimasDaSelecao = ObterValoresDistintos(_candidatosMateriaPrimaDaSelecao, mp => mp.Tipo);

                NomeDoFornecedorSelecionado = materiaPrima?.Fornecedor;
                NomeDoAcabamentoSelecionado = materiaPrima?.Acabamento;
                NomeDoTipoSelecionado = materiaPrima?.Tipo;
            }
            finally
            {
                _atualizandoFiltroDeMateriaPrima = false;
            }

            AtualizarValoresDaSelecaoComMateriaPrima(materiaPrima, CorSelecionadaNaGrid);
        }

        /// <summary>
        /// Keeps the first occurrence of each non-empty value, in candidate order, with ordinal
        /// case-sensitive equality. For example "A", "", "B", "A", null gives ["A", "B"].
        /// </summary>
        private static List<string> ObterValoresDistintos(List<MateriaPrimaModel> materiasPrimas, Func<MateriaPrimaModel, string> seletor)
        {
            return materiasPrimas
                .Select(seletor)
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The colour defaults to the grid colour. With no material or no colour nothing changes,
        /// and the fields keep whatever the caller left. Area and length come from the document's
        /// shapes of that colour, and weight and material value scale the area by the unit figures.
        /// Example: a length of 3000 at VelocidaDeCorte 50 gives 60 s, and an hourly rate of 120
        /// gives 60 × 120 / 3600 = 2.00.
        /// </summary>
        private void AtualizarValoresDaSelecaoComMateriaPrima(MateriaPrimaModel materiaPrima, CorModel cor = null)
        {
            cor = cor ?? CorSelecionadaNaGrid;

            if (materiaPrima == null || cor == null)
            {
                return;
            }

            AreaSelecao = _corelService.GetShapesAreaByColor(cor);
            PesoSelecao = AreaSelecao * materiaPrima.PesoUnitario;
            ValorMateriaPrimaSelecao = AreaSelecao * materiaPrima.ValorUnitarioMateriaPrima;
            PercursoSelecao = _corelService.GetShapesLengthByColor(cor);
            TempoSelecao = PercursoSelecao / materiaPrima.VelocidaDeCorte;

            // The rate depends on the process chosen for this colour in TipoSelecionado, so
            // changing the process changes ValorPercursoSelecao.
            double valorHoraDoProcesso = _configuracoesDeCustoService.ObterValorHoraPorProcesso(cor?.TipoSelecionado);
            ValorPercursoSelecao = TempoSelecao * (valorHoraDoProcesso / 3600);
        }

        /// <summary>
        /// Implements linked facets. candidatosFiltrados applies all three choices, while each
        /// option list is rebuilt from candidates filtered only by the other two, so a facet keeps
        /// offering its alternatives. An empty or null choice matches everything. With candidates
        /// (S1, F1, T1), (S1, F2, T1) and (S2, F1, T2), choosing S1 leaves two candidates and
        /// finishes F1 and F2, while suppliers stay S1 and S2. Then choosing F2 leaves one
        /// candidate, which is adopted.
        /// </summary>
        private void AtualizarFiltroDeMateriaPrima()
        {
            if (CorSelecionadaNaGrid == null)
            {
                return;
            }

            var candidatosFiltrados = _candidatosMateriaPrimaDaSelecao
                .Where(mp =>
                    (string.IsNullOrEmpty(NomeDoFornecedorSelecionado) || mp.Fornecedor == NomeDoFornecedorSelecionado) &&
                    (string.IsNullOrEmpty(NomeDoAcabamentoSelecionado) || mp.Acabamento == NomeDoAcabamentoSelecionado) &&
                    (string.IsNullOrEmpty(NomeDoTipoSelecionado) || mp.Tipo == NomeDoTipoSelecionado))
                .ToList();

            _atualizandoFiltroDeMateriaPrima = true;

            try
            {
                ListaDeFornecedoresDasMateriasPrimasDaSelecao = ObterValoresDistintos(
                    _candidatosMateriaPrimaDaSelecao
                        .Where(mp =>
                            (string.IsNullOrEmpty(NomeDoAcabamentoSelecionado) || mp.Acabamento == NomeDoAcabamentoSelecionado) &&
                            (string.IsNullOrEmpty(NomeDoTipoSelecionado) || mp.Tipo == NomeDoTipoSelecionado))
                        .ToList(),
                    mp => mp.Fornecedor);

                ListaDeAcabamentosDasMateriasPrimasDaSelecao = ObterValoresDistintos(
                    _candidatosMateriaPrimaDaSelecao
                        .Where(mp =>
                            (string.IsNullOrEmpty(NomeDoFornecedorSelecionado) || mp.Fornecedor == NomeDoFornecedorSelecionado) &&
                            (string.IsNullOrEmpty(NomeDoTipoSelecionado) || mp.Tipo == NomeDoTipoSelecionado))
                        .ToList(),
                    mp => mp.Acabamento);

                ListaDeTiposDasMateriasPrimasDaSelecao = ObterValoresDistintos(
                    _candidatosMateriaPrimaDaSelecao
                        .Where(mp =>
                            (string.IsNullOrEmpty(NomeDoFornecedorSelecionado) || mp.Fornecedor == NomeDoFornecedorSelecionado) &&
                            (string.IsNullOrEmpty(NomeDoAcabamentoSelecionado) || mp.Acabamento == NomeDoAcabamentoSelecionado))
                        .ToList(),
                    mp => mp.Tipo);
            }
            finally
            {
                _atualizandoFiltroDeMateriaPrima = false;
            }

            // Only an unambiguous match is adopted for the colour. With zero or several matches
            // the colour's chosen id is cleared, while MateriaPrimaSelecionada and the selection
            // figures keep their previous values.
            if (candidatosFiltrados.Count == 1)
            {
                var materiaPrimaSelecionada = candidatosFiltrados[0];

                CorSelecionadaNaGrid.MateriaPrimaIdSelecionada = materiaPrimaSelecionada.Id;
                MateriaPrimaSelecionada = materiaPrimaSelecionada;
                AtualizarValoresDaSelecaoComMateriaPrima(materiaPrimaSelecionada);
            }
            else
            {
                CorSelecionadaNaGrid.MateriaPrimaIdSelecionada = null;
            }

            // Totals are recomputed on every filter pass, whether or not a material was adopted.
            CalcularOrcamentoTotal();
        }

        /// <summary>
        /// Sums the items from the quote service. PesoSelecao is restored to the selected
        /// colour's weight after the items are summed. The margin
        /// setter runs on every item, and the last item's margin overwrites the derived value
        /// before the item values are added.
        /// </summary>
        private void ApresentarOrcamento(ObservableCollection<OrcamentoItemModel> ListaDeItens)
        {
            LimparCamposDeOrcamento();
            // The item weights are summed in PesoSelecao itself, which raises PropertyChanged for
            // each item. No total-weight field keeps that sum.
            double pesoDaSelecao = PesoSelecao;

            foreach (var item in ListaDeItens)
            {
                PercursoTotalOrcamento += item.PercursoSelecao;
                TempoTotalOrcamento += item.TempoSelecao;
                ValorTotalPercursoOrcamento += item.ValorPercursoSelecao;
                AreaTotalOrcamento += item.AreaSelecao;
                PesoSelecao += item.PesoSelecao;
                ValorTotalMateriaPrimaOrcamento += item.ValorMateriaPrimaSelecao;
                ValorTotalCustoOperacionalOrcamento += item.ValorCustoOperacional;
                MargemDeLucroOrcamento = item.MargemDeLucro;
                ValorDoOrcamentoComMargemDeLucro += item.ValorDoItemDoOrcamento;
            }

            PesoSelecao = pesoDaSelecao;

            // ValorTotalProcessos is cutting plus material, and ValorTotalCustoParcial adds
            // operating cost. ValorTotalOrcamento applies MargemDeLucro to that same base, so a
            // base of 100 with MargemDeLucro 20 gives 120.
            ValorTotalProcessos = ValorTotalPercursoOrcamento + ValorTotalMateriaPrimaOrcamento;
            ValorTotalCustoParcial = ValorTotalProcessos + ValorTotalCustoOperacionalOrcamento;
            double baseValor = ValorTotalMateriaPrimaOrcamento + ValorTotalPercursoOrcamento + ValorTotalCustoOperacionalOrcamento;
            ValorTotalOrcamento = baseValor + (MargemDeLucro * baseValor) / 100;
        }       

        /// <summary>
        /// Only replaces ListaDeItensDoOrcamento. None of the displayed totals are recomputed from
        /// the new items.
        /// </summary>
        public void CalcularOrcamento(ObservableCollection<CorModel> listaDeCores, double margemDeLucro)
        {
            ListaDeItensDoOrcamento = _orcamentoService.BuscarItensDeOrcamento(listaDeCores, margemDeLucro);
        }

        /// <summary>
        /// Clears the material, selection and quote fields in the same order as UnloadSelecao,
        /// without touching the colour lists or the grid colour.
        /// </summary>
        private void LimparFormulario()
        {
            LimparCamposDeMateriaPrima();
            LimparCamposDeSelecao();
            LimparCamposDeOrcamento();
        }

        private void LimparCamposDeMateriaPrima()
        {
            MateriaPrimaSelecionada = null;
            MateriaPrimaSelecionadaNaGrid = null;
            IdMateriaPrimaSelecionadaNaGrid = 0;
        }

        private void LimparCamposDeSelecao()
        {
            AreaSelecao = 0.00;
            PercursoSelecao = 0.00;
            PesoSelecao = 0.00;
            TempoSelecao = 0.00;
            ValorPercursoSelecao = 0.00;
            ValorMateriaPrimaSelecao = 0.00;
        }

        /// <summary>
        /// ValorTotalOrcamento is zeroed before the margin is reset. If the margin changes, its
        /// setter therefore derives a ValorDoOrcamentoComMargemDeLucro of 0, which is then zeroed
        /// explicitly as well.
        /// </summary>
        private void LimparCamposDeOrcamento()
        {
            AreaTotalOrcamento = 0.00;
            PercursoTotalOrcamento = 0.00;
            TempoTotalOrcamento = 0.00;
            ValorTotalMateriaPrimaOrcamento = 0.00;
            ValorTotalPercursoOrcamento = 0.00;
            ValorTotalProcessos = 0.00;
            ValorTotalCustoOperacionalOrcamento = 0.00;
            ValorTotalCustoParcial = 0.00;
            ValorTotalOrcamento = 0.00;
            // The margin goes back to the settings' default, as in the constructor.
            MargemDeLucroOrcamento = _configuracoesDeCustoService.BuscarConfiguracoes()?.MargemDeLucroPadrao ?? 0;
            ValorDoOrcamentoComMargemDeLucro = 0.00;
        }

        /// <summary>
        /// _listaDeCoresDaSelecao and ListaDeCoresDaSelecao are the same list, so each colour first
        /// loses one handler and then gains one. Repeated calls therefore do not stack handlers.
        /// </summary>
        private void AssinarEventosDasCores()
        {
            if (_listaDeCoresDaSelecao != null)
            {
                foreach (var cor in _listaDeCoresDaSelecao)
                {
                    cor.PropertyChanged -= CorModel_PropertyChanged;
                }
            }

            if (ListaDeCoresDaSelecao != null)
            {
                foreach (var cor in ListaDeCoresDaSelecao)
                {
                    cor.PropertyChanged += CorModel_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Reacts only to a change of TipoSelecionado, the process used for rate lookups. The items
        /// are rebuilt for all colours with MargemDeLucro, not MargemDeLucroOrcamento, and their
        /// totals are not re-summed here. When the changed colour is the grid colour, its selection
        /// is redisplayed at the new process's rate and the totals are recomputed from the
        /// document.
        /// </summary>
        private void CorModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CorModel.TipoSelecionado))
            {
                var corModificada = sender as CorModel;
                ListaDeItensDoOrcamento = _orcamentoService.BuscarItensDeOrcamento(ListaDeCoresDaSelecao, MargemDeLucro);

                // Reference comparison: the sender has to be the very instance held as the grid
                // colour.
                if (corModificada == CorSelecionadaNaGrid)
                {
                    var materiaPrima = _materialService.BuscarMateriaPrimaNoBancoPorCor(CorSelecionadaNaGrid);
                    ApresentarSelecao(materiaPrima);
                    CalcularOrcamentoTotal();
                }
            }
        }

        /// <summary>
        /// Recomputes the totals from the document instead of from ListaDeItensDoOrcamento, using
        /// each colour's material from BuscarMateriaPrimaNoBancoPorCor; colours without one add
        /// nothing. Operating cost spreads the process's monthly cost over the average seconds in a
        /// month from OrcamentoItemModel.CalcularMediaSegundosMes and charges it for the cutting
        /// time.
        /// </summary>
        private void CalcularOrcamentoTotal()
        {
            AreaTotalOrcamento = 0.00;
            PercursoTotalOrcamento = 0.00;
            TempoTotalOrcamento = 0.00;
            ValorTotalMateriaPrimaOrcamento = 0.00;
            ValorTotalPercursoOrcamento = 0.00;
            ValorTotalCustoOperacionalOrcamento = 0.00;
            ValorDoOrcamentoComMargemDeLucro = 0.00;

            foreach (CorModel cor in ListaDeCoresDaSelecao)
            {
                MateriaPrimaModel materiaPrima = _materialService.BuscarMateriaPrimaNoBancoPorCor(cor);

                if (materiaPrima != null)
                {
                    double areaDaSelecao = _corelService.GetShapesAreaByColor(cor);
                    double percursoDaSelecao = _corelService.GetShapesLengthByColor(cor);
                    double TempoDaSelecao = percursoDaSelecao / materiaPrima.VelocidaDeCorte;
                    double valorHoraDoProcesso = _configuracoesDeCustoService.ObterValorHoraPorProcesso(cor.TipoSelecionado);
                    double custoMensalOperacionalDoProcesso = _configuracoesDeCustoService.ObterCustoOperacionalMensalPorProcesso(cor.TipoSelecionado);
                    double valorPercursoDaSelecao = TempoDaSelecao * (valorHoraDoProcesso / 3600);
                    double valorMateriaPrimaDaSelecao = areaDaSelecao * materiaPrima.ValorUnitarioMateriaPrima;
                    double custoOperacionalMateriaPrima = TempoDaSelecao * custoMensalOperacionalDoProcesso / OrcamentoItemModel.CalcularMediaSegundosMes();

                    AreaTotalOrcamento += areaDaSelecao;
                    PercursoTotalOrcamento += percursoDaSelecao;
                    TempoTotalOrcamento += TempoDaSelecao;
                    ValorTotalMateriaPrimaOrcamento += valorMateriaPrimaDaSelecao;
                    ValorTotalPercursoOrcamento += valorPercursoDaSelecao;
                    ValorTotalCustoOperacionalOrcamento += custoOperacionalMateriaPrima;
                }
            }

            // These two are not reset at the start but are overwritten here.
            ValorTotalProcessos = ValorTotalPercursoOrcamento + ValorTotalMateriaPrimaOrcamento;
            ValorTotalCustoParcial = ValorTotalProcessos + ValorTotalCustoOperacionalOrcamento;
            double baseValor = ValorTotalMateriaPrimaOrcamento + ValorTotalPercursoOrcamento + ValorTotalCustoOperacionalOrcamento;
            // ValorTotalOrcamento uses MargemDeLucro. ValorDoOrcamentoComMargemDeLucro below uses
            // MargemDeLucroOrcamento and is rounded to 2 places, so a base of 250 with
            // MargemDeLucroOrcamento 30 gives 325.00.
            ValorTotalOrcamento = baseValor + (MargemDeLucro * baseValor) / 100;
            ValorDoOrcamentoComMargemDeLucro = Math.Round(baseValor + (baseValor * MargemDeLucroOrcamento / 100), 2);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass names with nameof; with no argument the calling member's name is used.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
