/*
 * Drives the main window by exposing the budgeting workflow and marketplace child view models, the
 * client list used to pick a client, and the commands behind the window's buttons. The constructor
 * builds Workflow and gives Marketplace a delegate that reads Workflow's value with margin each
 * time it is called. The client list is a snapshot from the client service, and the refresh
 * command replaces it instead of updating it. The budget PDF command reads the workflow totals,
 * asks for a destination in a save dialog and passes everything to the PDF service.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.Generic; // Para IEnumerable
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public class PrincipalViewModel : INotifyPropertyChanged
    {
        //ViewModels Filhos
        public MarketplaceViewModel Marketplace { get; }
        public OrcamentoWorkflowViewModel Workflow { get; }

        //Commands
        public ICommand BtnExibirCalculadoraCommand { get; }
        public ICommand BtnExibirBaseDeDadosCommand { get; }
        public ICommand BtnCarregarPaletaDeCoresCommand { get; }
        public ICommand BtnCriarTagOrcamento { get; }
        public ICommand BtnEcutCommand { get; }
        public ICommand BtnAtualizarListaDeClientesCommand { get; }

        private readonly ICorelService _corelService;
        private readonly IClienteService _clienteService;

        private readonly IPdfOrcamentoService _pdfOrcamentoService;

        //INotifiable
        private System.Collections.ObjectModel.ObservableCollection<ClienteModel> _listaDeClientes;

        private ClienteModel _clienteSelecionadoParaOrcamento;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, and that notification is how a
        /// refresh that swaps in a new collection reaches bindings.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ClienteModel> ListaDeClientes
        {
            get => _listaDeClientes;
            set
            {
                _listaDeClientes = value;
                OnPropertyChanged(nameof(ListaDeClientes));
            }
        }

        /// <summary>
        /// This can stay null. In that case ExecutarCriarTagOrcamento leaves the name out of the
        /// file name and passes null to the PDF service.
        /// </summary>
        public ClienteModel ClienteSelecionadoParaOrcamento
        {
            get => _clienteSelecionadoParaOrcamento;
            set
            {
                _clienteSelecionadoParaOrcamento = value;
                OnPropertyChanged(nameof(ClienteSelecionadoParaOrcamento));
            }
        }


        // =================================================================
        // CONSTRUTOR
        // =================================================================

        public PrincipalViewModel(
            ICorelService corelService,
            IMarketplaceService marketplaceService,
            IMaterialService materialService,
            IOrcamentoService orcamentoService,
            IConfiguracoesDeCustoService configuracoesDeCustoService,
            IClienteService clienteService,
            IPdfOrcamentoService pdfOrcamentoService
        )
        {
            _corelService = corelService;
            _clienteService = clienteService ?? throw new ArgumentNullException(nameof(clienteService));
            _pdfOrcamentoService = pdfOrcamentoService ?? throw new ArgumentNullException(nameof(pdfOrcamentoService));
            Workflow = new OrcamentoWorkflowViewModel(corelService, materialService, orcamentoService, configuracoesDeCustoService);
            // The lambda reads Workflow.ValorDoOrcamentoComMargemDeLucro when it is invoked, so
            // Marketplace gets the current value instead of one fixed at construction.
            Marketplace = new MarketplaceViewModel(marketplaceService, () => Workflow.ValorDoOrcamentoComMargemDeLucro);
            // BuscarTodosClientes returns a copy, so clients added or removed later appear only
            // after BtnAtualizarListaDeClientesCommand runs.
            ListaDeClientes = _clienteService.BuscarTodosClientes();
            // Comandos da PrincipalView
            BtnExibirCalculadoraCommand = new RelayCommand(ExecutarExibirCalculadora, PodeExecutarExibirCalculadora);
            BtnExibirBaseDeDadosCommand = new RelayCommand(ExecutarExibirBaseDeDados, PodeExecutarExibirBaseDeDados);
            BtnCarregarPaletaDeCoresCommand = new RelayCommand(ExecutarCarregarPaletaDeCores, PodeExecutarCarregarPaletaDeCores);
            BtnCriarTagOrcamento = new RelayCommand(ExecutarCriarTagOrcamento, PodeExecutarCriarTagOrcamento);
            BtnEcutCommand = new RelayCommand(ExecutarEcut, PodeExecutarEcut);
            BtnAtualizarListaDeClientesCommand = new RelayCommand(
                execute: () => ExecutarAtualizarListaDeClientes()
            // canExecute não precisa ser definido, pois o padrão é sempre 'true'.
            );
        }

        /// <summary>
        /// Failures are caught and shown with the full exception text, stack trace included,
        /// instead of propagating out of the command.
        /// </summary>
        private void ExecutarEcut()
        {
            try
            {
                // Usa o launcher nativo
                EcutLauncherNativo.Chamar("eCutLauncher");
            }
            catch (Exception ex)
            {
                // Qualquer erro será mostrado no DialogManager com detalhes completos
                DialogManager.ShowDetailedError(
                    "Erro ao chamar eCutLauncher (eCut25x64.dll)",
                    ex.ToString()
                );
            }
        }

        /// <summary>
        /// Like the other can-execute methods here, it returns true unconditionally, so it never
        /// blocks execution.
        /// </summary>
        private bool PodeExecutarEcut()
        {
            return true;
        }


        private void ExecutarExibirCalculadora()
        {
            System.Diagnostics.Process.Start("calc.exe");
        }
        // usado no ComandoExibirCalculadora
        private bool PodeExecutarExibirCalculadora()
        {
            return true;
        }

        private void ExecutarExibirBaseDeDados()
        {
            DialogManager.AbrirGerenciamentoMateriasPrimas();
        }
        // usado no ComandoExibirBaseDeDados
        private bool PodeExecutarExibirBaseDeDados()
        {
            return true;
        }



        private void ExecutarCarregarPaletaDeCores()
        {
            _corelService.OpenColorPalette("CorteLaser");
        }
        private bool PodeExecutarCarregarPaletaDeCores()
        {
            return true;
        }

        private void ExecutarAtualizarListaDeClientes()
        {
            // Replaces the whole collection with a fresh snapshot, and the setter's notification
            // makes bound controls switch to it.
            ListaDeClientes = _clienteService.BuscarTodosClientes();
        }

        /// <summary>
        /// Runs in order: validate, build the summary from Workflow, choose the path, generate,
        /// then offer to open. The total weight is summed from the item weights, while every other
        /// total is read straight from Workflow. Cancelling the dialog ends the method before the
        /// PDF service is called.
        /// </summary>
        private void ExecutarCriarTagOrcamento()
        {
            // 1) Validação
            if (Workflow.AreaTotalOrcamento <= 0 && Workflow.ValorDoOrcamentoComMargemDeLucro <= 0)
            {
                // The warning appears only when both the area and the value with margin are zero
                // or less. For example, area 0 with value 150 still goes on to build the PDF.
                DialogManager.ShowWarning("Não há dados de orçamento pra gerar o PDF ainda. Analise um desenho primeiro.", "IS Studio");
                return;
            }

            // 2) Monta o resumo com base no estado atual do Workflow
            var resumo = new ResumoOrcamentoModel
            {
                AreaTotal = Workflow.AreaTotalOrcamento,
                PercursoTotal = Workflow.PercursoTotalOrcamento,
                PesoTotal = Workflow.ListaDeItensDoOrcamento.Sum(item => item.PesoSelecao),
                TempoTotal = Workflow.TempoTotalOrcamento,

                ValorMateriaPrima = Workflow.ValorTotalMateriaPrimaOrcamento,
                ValorPercurso = Workflow.ValorTotalPercursoOrcamento,
                ValorCustoOperacional = Workflow.ValorTotalCustoOperacionalOrcamento,

                ValorSubtotal = Workflow.ValorTotalCustoParcial,
                MargemDeLucro = Workflow.MargemDeLucroOrcamento,
                ValorTotal = Workflow.ValorDoOrcamentoComMargemDeLucro,

                NomeDoArquivoCorel = _corelService.ObterNomeEDiretorioDoDocumentoAtivo(),

                Itens = Workflow.ListaDeItensDoOrcamento
                    .Select(item => new ItemDetalheOrcamentoModel
                    {
                        NomeMateriaPrima = item.MateriaPrima?.Nome,
                        Acabamento = item.MateriaPrima?.Acabamento,
                        Tipo = item.MateriaPrima?.Tipo,
                        Processo = item.Processo,

                        Area = item.AreaSelecao,
                        Peso = item.PesoSelecao,
                        Percurso = item.PercursoSelecao,
                        Tempo = item.TempoSelecao
                    })
                    .ToList()
            };

            // 3) Escolher onde salvar o PDF
            using (var sfd = new System.Windows.Forms.SaveFileDialog())
            {
                sfd.Title = "Salvar PDF do orçamento";
                sfd.Filter = "Arquivo PDF (*.pdf)|*.pdf";

                // Tenta usar o diretório do documento ativo do CorelDRAW
                var pastaDocumento = _corelService.ObterDiretorioDoDocumentoAtivo();
                // The Corel document folder becomes the starting folder only when it is non-blank
                // and exists on disk; otherwise the dialog uses its own default.
                if (!string.IsNullOrWhiteSpace(pastaDocumento) && System.IO.Directory.Exists(pastaDocumento))
                {
                    sfd.InitialDirectory = pastaDocumento;
                }


                // Se tiver cliente selecionado, entra o nome dele no arquivo
                string sufixoCliente = ClienteSelecionadoParaOrcamento != null
                    && !string.IsNullOrWhiteSpace(ClienteSelecionadoParaOrcamento.Nome)
                        ? "_" + string.Join("", ClienteSelecionadoParaOrcamento.Nome.Split(System.IO.Path.GetInvalidFileNameChars()))
                        : "";

                // Invalid file-name characters are removed from the client name by splitting on
                // them and joining the pieces. For example, "A/B: Ltda" becomes "_AB Ltda", giving
                // Orcamento_AB Ltda_ followed by today's date in yyyy-MM-dd form.
                sfd.FileName = $"Orcamento{sufixoCliente}_{DateTime.Now:yyyy-MM-dd}.pdf";

                // Any result other than OK returns before the PDF service is called.
                if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    // Usuário cancelou
                    return;
                }

                // 4) Gerar o PDF usando o service
                bool sucesso = _pdfOrcamentoService.GerarPdfOrcamento(sfd.FileName, ClienteSelecionadoParaOrcamento, resumo);

                // 5) (Opcional) Perguntar se quer abrir o arquivo
                if (sucesso)
                {
                    // Only a true result from GerarPdfOrcamento leads to this question; on false
                    // nothing further happens here.
                    var result = DialogManager.ShowQuestion("PDF gerado com sucesso! Deseja abrir agora?", "IS Studio");
                    if (result == MessageBoxResult.Yes)
                    {
                        // The saved path is started only after the user answers Yes.
                        System.Diagnostics.Process.Start(sfd.FileName);
                    }
                }
            }
        }

        private bool PodeExecutarCriarTagOrcamento()
        {
            return true;
        }

        //========================================================================================================
        // INotiyfiable
        //========================================================================================================

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
