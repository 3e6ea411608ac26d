/*
 * Backs a client maintenance screen: it loads the client list from IClienteService when
 * constructed and lets the user add, edit, delete, cancel and refresh. Two flags, _modoEdicao and
 * _modoInclusao, hold the screen's state, and the Pode* properties derived from them and from the
 * selection are the can-execute checks of the RelayCommands. Novo adds a placeholder row and sets
 * both flags. Editar snapshots the selected client, Salvar persists and reloads, and Cancelar
 * either removes the placeholder or copies the snapshot back. Every action catches exceptions and
 * reports them in StatusMessage and through DialogManager.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;

namespace SoltaLor.ViewModels
{
    public class ClienteViewModel : INotifyPropertyChanged
    {
        private readonly IClienteService _clienteService;
        private ObservableCollection<ClienteModel> _listaDeClientes;
        private ClienteModel _clienteSelecionado;
        /// <summary>
        /// Snapshot copy taken by ExecutarEditar. It stays null during an inclusion and outside
        /// edit mode, and ExecutarCancelar uses it to restore the edited object's fields.
        /// </summary>
        private ClienteModel _clienteOriginal;
        private string _statusMessage;
        private bool _modoEdicao;
        /// <summary>
        /// _modoInclusao is only set together with _modoEdicao, in ExecutarNovo, and Salvar and
        /// Cancelar always clear both together.
        /// </summary>
        private bool _modoInclusao;

        public ObservableCollection<ClienteModel> ListaDeClientes
        {
            get => _listaDeClientes;
            set
            {
                _listaDeClientes = value;
                OnPropertyChanged();
                // TotalRegistros is derived from the collection, so replacing the collection
                // raises that name as well.
                OnPropertyChanged(nameof(TotalRegistros));
            }
        }

        public ClienteModel ClienteSelecionado
        {
            get => _clienteSelecionado;
            set
            {
                _clienteSelecionado = value;
                OnPropertyChanged();
                // Every Pode* flag except PodeNovo reads ClienteSelecionado, so a selection change
                // re-raises those four. PodeNovo depends only on the mode flags.
                OnPropertyChanged(nameof(PodeEditar));
                OnPropertyChanged(nameof(PodeExcluir));
                OnPropertyChanged(nameof(PodeSalvar));
                OnPropertyChanged(nameof(PodeCancelar));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        public int TotalRegistros => ListaDeClientes?.Count ?? 0;

        /// <summary>
        /// Example: with a row selected and no mode set, Editar, Excluir and Novo are true while
        /// Salvar and Cancelar are false. After Novo both flags are true, so only Salvar and
        /// Cancelar are true.
        /// </summary>
        public bool PodeEditar => ClienteSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeExcluir => ClienteSelecionado != null && !_modoEdicao && !_modoInclusao;
        public bool PodeSalvar => _modoEdicao && ClienteSelecionado != null;
        public bool PodeCancelar => _modoEdicao || _modoInclusao;
        public bool PodeNovo => !_modoEdicao && !_modoInclusao;

        public ICommand BtnNovoCommand { get; }
        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnEditarCommand { get; }
        public ICommand BtnExcluirCommand { get; }
        public ICommand BtnCancelarCommand { get; }
        public ICommand BtnAtualizarListaCommand { get; }

        public ClienteViewModel(IClienteService clienteService)
        {
            _clienteService = clienteService ?? throw new ArgumentNullException(nameof(clienteService));

            BtnNovoCommand = new RelayCommand(ExecutarNovo, () => PodeNovo);
            BtnSalvarCommand = new RelayCommand(ExecutarSalvar, () => PodeSalvar);
            BtnEditarCommand = new RelayCommand(ExecutarEditar, () => PodeEditar);
            BtnExcluirCommand = new RelayCommand(ExecutarExcluir, () => PodeExcluir);
            BtnCancelarCommand = new RelayCommand(ExecutarCancelar, () => PodeCancelar);
            // No can-execute check is given, so refreshing stays possible even in the middle of an
            // edit or an inclusion.
            BtnAtualizarListaCommand = new RelayCommand(ExecutarAtualizarLista);

            // The list is loaded during construction. If the service throws, the field stays null
            // and an error dialog is shown from inside the constructor.
            CarregarDados();
        }

        private void CarregarDados()
        {
            try
            {
                // Replaces the whole collection, so the setter raises ListaDeClientes and
                // TotalRegistros before the status text reads the count.
                ListaDeClientes = _clienteService.BuscarTodosClientes();
                StatusMessage = $"Total de registros: {TotalRegistros}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao carregar dados: {ex.Message}";
                DialogManager.ShowError($"Erro ao carregar clientes:\n{ex.Message}");
            }
        }

        private void ExecutarAtualizarLista()
        {
            CarregarDados();
            // Overwrites whatever status CarregarDados just set.
            StatusMessage = "Lista atualizada com sucesso!";
        }

        private void ExecutarNovo()
        {
            try
            {
                // Id 0 marks an unsaved record, and ExecutarSalvar treats it as an insert.
                var novoCliente = new ClienteModel
                {
                    Id = 0,
                    Nome = "Novo Cliente"
                };

                // The placeholder goes into the displayed list before it is saved. Cancelling an
                // inclusion removes it again.
                ListaDeClientes.Add(novoCliente);
                ClienteSelecionado = novoCliente;
                // No snapshot is kept, because cancelling an inclusion drops the row instead of
                // restoring values.
                _clienteOriginal = null;
                _modoInclusao = true;
                _modoEdicao = true;

                StatusMessage = "Novo registro criado. Preencha os dados e clique em Salvar.";
                // The selection setter above raised the flags while the modes were still off. They
                // are raised again now that the modes have changed.
                NotificarEstado();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao criar novo registro: {ex.Message}";
                DialogManager.ShowError($"Erro ao criar novo cliente:\n{ex.Message}");
            }
        }

        private void ExecutarSalvar()
        {
            if (ClienteSelecionado == null)
            {
                StatusMessage = "Nenhum registro selecionado para salvar.";
                return;
            }

            // The only validation is a non-blank Nome.
            if (string.IsNullOrWhiteSpace(ClienteSelecionado.Nome))
            {
                DialogManager.ShowWarning("O campo 'Nome' é obrigatório.");
                StatusMessage = "Erro de validação: Nome é obrigatório.";
                return;
            }

            try
            {
                // Inserts when in inclusion mode or when Id is 0. For example, a client with Id 5
                // being edited goes to AtualizarCliente.
                if (_modoInclusao || ClienteSelecionado.Id == 0)
                {
                    _clienteService.AdicionarCliente(ClienteSelecionado);
                    StatusMessage = "Registro adicionado com sucesso!";
                }
                else
                {
                    _clienteService.AtualizarCliente(ClienteSelecionado);
                    StatusMessage = "Registro atualizado com sucesso!";
                }

                // The reload replaces the collection, so the locally added placeholder object is
                // discarded in favour of the service's list. The modes are cleared only after the
                // service call succeeds.
                CarregarDados();
                _modoEdicao = false;
                _modoInclusao = false;
                ClienteSelecionado = null;
                _clienteOriginal = null;
                NotificarEstado();
            }
            catch (Exception ex)
            {
                // On failure the mode flags and selection are kept, so the user can retry with
                // Salvar or give up with Cancelar.
                StatusMessage = $"Erro ao salvar: {ex.Message}";
                DialogManager.ShowError($"Erro ao salvar cliente:\n{ex.Message}");
            }
        }

        private void ExecutarEditar()
        {
            if (ClienteSelecionado == null)
            {
                StatusMessage = "Selecione um registro para editar.";
                return;
            }

            try
            {
                // The copy holds the pre-edit values that RestaurarValoresOriginais writes back
                // onto this same object if the edit is cancelled.
                _clienteOriginal = Clone(ClienteSelecionado);
                _modoEdicao = true;
                _modoInclusao = false;
                StatusMessage = $"Modo de edição ativado para '{ClienteSelecionado.Nome}'. Altere os dados e clique em Salvar ou Cancelar.";
                NotificarEstado();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao preparar edição: {ex.Message}";
                DialogManager.ShowError($"Erro ao editar cliente:\n{ex.Message}");
            }
        }

        private void ExecutarExcluir()
        {
            if (ClienteSelecionado == null)
            {
                StatusMessage = "Selecione um registro para excluir.";
                return;
            }

            try
            {
                // Only an explicit Yes deletes. Any other answer falls through to the cancelled
                // message.
                var result = DialogManager.ShowQuestion(
                    $"Deseja realmente excluir o cliente '{ClienteSelecionado.Nome}'?\n\nEsta ação não pode ser desfeita!");

                if (result == MessageBoxResult.Yes)
                {
                    // Deletion is by Id, then the list is reloaded from the service.
                    _clienteService.RemoverCliente(ClienteSelecionado.Id);
                    CarregarDados();
                    ClienteSelecionado = null;
                    _clienteOriginal = null;
                    StatusMessage = "Registro excluído com sucesso!";
                    NotificarEstado();
                }
                else
                {
                    StatusMessage = "Exclusão cancelada.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao excluir: {ex.Message}";
                DialogManager.ShowError($"Erro ao excluir cliente:\n{ex.Message}");
            }
        }

        private void ExecutarCancelar()
        {
            try
            {
                // In an inclusion the placeholder row is removed. In an edit the snapshot is
                // restored. If neither applies, only the state below is reset.
                if (_modoInclusao && ClienteSelecionado != null)
                {
                    ListaDeClientes.Remove(ClienteSelecionado);
                    ClienteSelecionado = null;
                    StatusMessage = "Inclusão cancelada.";
                }
                else if (_clienteOriginal != null && ClienteSelecionado != null)
                {
                    RestaurarValoresOriginais();
                    StatusMessage = "Edição cancelada. Valores originais restaurados.";
                }

                // Runs in every branch, so the screen always returns to the idle state.
                _modoEdicao = false;
                _modoInclusao = false;
                _clienteOriginal = null;
                NotificarEstado();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao cancelar: {ex.Message}";
                DialogManager.ShowError($"Erro ao cancelar operação:\n{ex.Message}");
            }
        }

        private void RestaurarValoresOriginais()
        {
            if (_clienteOriginal == null || ClienteSelecionado == null)
                return;

            // Copies every field except Id back onto the same instance, which keeps its position
            // in the list.
            ClienteSelecionado.Nome = _clienteOriginal.Nome;
            ClienteSelecionado.CNPJ = _clienteOriginal.CNPJ;
            ClienteSelecionado.Telefone = _clienteOriginal.Telefone;
            ClienteSelecionado.Email = _clienteOriginal.Email;
            ClienteSelecionado.Endereco = _clienteOriginal.Endereco;
            ClienteSelecionado.Cidade = _clienteOriginal.Cidade;
            ClienteSelecionado.Estado = _clienteOriginal.Estado;
            ClienteSelecionado.CEP = _clienteOriginal.CEP;
            ClienteSelecionado.Classificacao = _clienteOriginal.Classificacao;
            ClienteSelecionado.Observacao = _clienteOriginal.Observacao;

            // Setting the selection to null and back raises ClienteSelecionado twice, so anything
            // bound to it re-reads the restored values.
            var temp = ClienteSelecionado;
            ClienteSelecionado = null;
            ClienteSelecionado = temp;
        }

        /// <summary>
        /// Builds a new ClienteModel by assigning each property, Id included. A null input yields
        /// null.
        /// </summary>
        private ClienteModel Clone(ClienteModel original)
        {
            if (original == null) return null;
            
            return new ClienteModel
            {
                Id = original.Id,
                Nome = original.Nome,
                CNPJ = original.CNPJ,
                Telefone = original.Telefone,
                Email = original.Email,
                Endereco = original.Endereco,
                Cidade = original.Cidade,
                Estado = original.Estado,
                CEP = original.CEP,
                Classificacao = original.Classificacao,
                Observacao = original.Observacao
            };
        }

        /// <summary>
        /// Raises all five flags, including PodeNovo, which the ClienteSelecionado setter does not
        /// raise.
        /// </summary>
        private void NotificarEstado()
        {
            OnPropertyChanged(nameof(PodeEditar));
            OnPropertyChanged(nameof(PodeExcluir));
            OnPropertyChanged(nameof(PodeSalvar));
            OnPropertyChanged(nameof(PodeCancelar));
            OnPropertyChanged(nameof(PodeNovo));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called without an argument, CallerMemberName supplies the name of the calling
        /// property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
