using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// Edits a detached copy of the cost settings and shows the hourly cost composition for Laser,
    /// Router and Manual computed from that copy.
    /// </summary>
    public class ConfiguracoesDeCustoViewModel : INotifyPropertyChanged
    {
        private readonly IConfiguracoesDeCustoService _service;
        private ConfiguracoesDeCustoModel _configuracoes;
        private ObservableCollection<ComposicaoDeCustoOperacionalModel> _composicoesPorProcesso;
        private string _statusMessage;

        /// <summary>
        /// Copia de trabalho das configuracoes (o que o usuario edita na tela). So
        /// e persistida quando o usuario clica em Salvar -- editar campos nao grava direto.
        /// </summary>
        public ConfiguracoesDeCustoModel Configuracoes
        {
            get => _configuracoes;
            set { _configuracoes = value; OnPropertyChanged(nameof(Configuracoes)); }
        }

        /// <summary>
        /// O custo da hora recalculado pra cada tipo de processo, a
        /// partir de Configuracoes atual (inclusive valores ainda nao salvos).
        /// </summary>
        public ObservableCollection<ComposicaoDeCustoOperacionalModel> ComposicoesPorProcesso
        {
            get => _composicoesPorProcesso;
            set { _composicoesPorProcesso = value; OnPropertyChanged(nameof(ComposicoesPorProcesso)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public ICommand BtnSalvarCommand { get; }
        public ICommand BtnRestaurarCommand { get; }
        public ICommand BtnRecalcularCommand { get; }

        public ConfiguracoesDeCustoViewModel(IConfiguracoesDeCustoService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));

            BtnSalvarCommand = new RelayCommand(ExecutarSalvar);
            BtnRestaurarCommand = new RelayCommand(ExecutarRestaurar);
            BtnRecalcularCommand = new RelayCommand(ExecutarRecalcular);

            CarregarDados();
        }

        private void CarregarDados()
        {
            var doBanco = _service.BuscarConfiguracoes();
            // Works on a clone so edits never touch the instance returned by the service until
            // Save; a null result becomes an empty model.
            Configuracoes = Clonar(doBanco);
            RecalcularComposicoes();

            StatusMessage = doBanco != null
                ? $"Última atualização: {doBanco.DataUltimaAlteracao:dd/MM/yyyy HH:mm}"
                : "Configurações ainda não carregadas.";
        }

        /// <summary>
        /// Recalcula a composicao de cada processo usando as configuracoes atualmente
        /// editadas na tela (Configuracoes) -- reflete a mudanca de Horas de Operacao
        /// Por Mes sem precisar salvar.
        /// </summary>
        private void RecalcularComposicoes()
        {
            // Order matters: index 0 is Laser, and Recalcular and Salvar read TotalCompartilhado
            // from that first entry.
            ComposicoesPorProcesso = new ObservableCollection<ComposicaoDeCustoOperacionalModel>
            {
                _service.CalcularComposicaoDeCustoOperacional(Configuracoes, "Laser"),
                _service.CalcularComposicaoDeCustoOperacional(Configuracoes, "Router"),
                _service.CalcularComposicaoDeCustoOperacional(Configuracoes, "Manual"),
            };
        }

        private void ExecutarRecalcular()
        {
            if (Configuracoes == null) return;

            RecalcularComposicoes();

            // Empurra o Total Compartilhado recalculado pra dentro de
            // ValorCustoOperacionalMensal (campo editavel na UI).
            Configuracoes.ValorCustoOperacionalMensal = ComposicoesPorProcesso[0].TotalCompartilhado;

            // Reatribui pra forcar a tela a reler os campos.
            var clone = Configuracoes;
            // Going through null forces a change notification, since reassigning the same
            // reference would not make bindings reread the edited fields.
            Configuracoes = null;
            Configuracoes = clone;

            StatusMessage = $"Recalculado às {DateTime.Now:HH:mm:ss}.";
        }

        private void ExecutarSalvar()
        {
            if (Configuracoes == null) return;

            // Validacao basica -- nenhum valor pode ser negativo.
            if (Configuracoes.ValorHoraCorteLaser < 0
                || Configuracoes.ValorHoraCorteRouter < 0
                || Configuracoes.ValorHoraCorteManual < 0
                || Configuracoes.MargemDeLucroPadrao < 0
                || Configuracoes.HorasOperacaoPorMes < 0
                || Configuracoes.SalarioOperador < 0
                || Configuracoes.ValorKwh < 0)
            {
                DialogManager.ShowWarning("Nenhum valor pode ser negativo.", "IS Studio");
                return;
            }

            try
            {
                // Recalcula antes de gravar, pra que ValorCustoOperacionalMensal acompanhe
                // os parametros que o usuario acabou de editar (igual ao botao Recalcular,
                // mas forcado -- o usuario nao precisa lembrar de clicar os dois).
                RecalcularComposicoes();
                // Without this step the saved monthly operating cost could lag behind the
                // parameters just edited.
                Configuracoes.ValorCustoOperacionalMensal = ComposicoesPorProcesso[0].TotalCompartilhado;

                _service.SalvarConfiguracoes(Configuracoes);

                // Recarrega do banco pra confirmar o que ficou gravado e atualizar DataUltimaAlteracao.
                CarregarDados();

                // Set after CarregarDados so it replaces the last-update message that reload
                // writes.
                StatusMessage = $"Salvo às {DateTime.Now:HH:mm:ss}.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erro ao salvar: {ex.Message}";
                DialogManager.ShowError($"Erro ao salvar configurações de custo:\n{ex.Message}", "IS Studio");
            }
        }

        private void ExecutarRestaurar()
        {
            // Descarta o que foi editado na tela e volta ao que esta gravado no banco.
            CarregarDados();
            StatusMessage = "Alterações não salvas descartadas.";
        }

        /// <summary>
        /// Cria uma copia de trabalho separada (nao a mesma instancia do banco) pra que
        /// editar a tela nao altere o objeto carregado antes de clicar Salvar.
        /// </summary>
        private ConfiguracoesDeCustoModel Clonar(ConfiguracoesDeCustoModel original)
        {
            // A null source yields a default model, so the screen always has an object to bind and
            // edit.
            if (original == null) return new ConfiguracoesDeCustoModel();

            return new ConfiguracoesDeCustoModel
            {
                DataUltimaAlteracao = original.DataUltimaAlteracao,
                ValorHoraCorteLaser = original.ValorHoraCorteLaser,
                ValorHoraCorteRouter = original.ValorHoraCorteRouter,
                ValorHoraCorteManual = original.ValorHoraCorteManual,
                ValorCustoOperacionalMensal = original.ValorCustoOperacionalMensal,
                MargemDeLucroPadrao = original.MargemDeLucroPadrao,
                HorasOperacaoPorMes = original.HorasOperacaoPorMes,
                SalarioOperador = original.SalarioOperador,
                ValorKwh = original.ValorKwh,
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
