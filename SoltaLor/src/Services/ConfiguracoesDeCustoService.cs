/*
 * Keeps one cached set of cost settings, loaded from a JSON file, and derives operating cost
 * figures from it. The constructor loads the settings. If the loader returns null, it creates
 * defaults and saves them. Later reads go through the cached DbConfiguracoes, and a save replaces
 * the cache only after the file write returns. The monthly operating cost of a process combines
 * the operator salary, hours and tariff from these settings with two inputs from other services:
 * the fixed-expense total from IDespesaFixaService and that process's equipment from
 * IEquipamentoService.
 */
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;

namespace SoltaLor.Services
{
    public class ConfiguracoesDeCustoService : IConfiguracoesDeCustoService
    {
        /// <summary>
        /// Cached settings returned by every read. Both the load path and its catch assign it, so
        /// it stays null only until the first load completes.
        /// </summary>
        private ConfiguracoesDeCustoModel DbConfiguracoes { get; set; }
        private readonly string _fileName = "configuracoesDeCusto.json";
        private readonly IJsonHelper _jsonHelper;
        private readonly INotificador _notificador;
        private readonly IDespesaFixaService _despesaFixaService;
        private readonly IEquipamentoService _equipamentoService;

        public ConfiguracoesDeCustoService(
            IJsonHelper jsonHelper,
            INotificador notificador,
            IDespesaFixaService despesaFixaService,
            IEquipamentoService equipamentoService)
        {
            _jsonHelper = jsonHelper ?? throw new ArgumentNullException(nameof(jsonHelper));
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
            _despesaFixaService = despesaFixaService ?? throw new ArgumentNullException(nameof(despesaFixaService));
            _equipamentoService = equipamentoService ?? throw new ArgumentNullException(nameof(equipamentoService));
            // Runs last because the default-creation path calls the fixed-expense service, so
            // every dependency must already be assigned.
            CarregarConfiguracoes();
        }

        public ConfiguracoesDeCustoModel CarregarConfiguracoes()
        {
            try
            {
                var conf = _jsonHelper.LoadConfiguracoesDeCustoFromJson(_fileName);

                if (conf == null)
                {
                    conf = CriarConfiguracoesPadrao();
                    // New defaults replace the 7500 placeholder with salary plus current fixed
                    // expenses (for example 1450 + 600 = 2050) before the write, so the file
                    // starts with that figure.
                    conf.ValorCustoOperacionalMensal = CalcularParteCompartilhada(conf);
                    _jsonHelper.SaveConfiguracoesDeCustoToJson(_fileName, conf);
                }

                DbConfiguracoes = conf;
            }
            catch (Exception ex)
            {
                // A load failure is reported and falls back to defaults held in memory only.
                // Nothing is written, and the monthly cost keeps the 7500 placeholder.
                _notificador.Erro($"Erro ao carregar configurações de custo:\n{ex.Message}");
                DbConfiguracoes = CriarConfiguracoesPadrao();
            }

            return DbConfiguracoes;
        }

        public ConfiguracoesDeCustoModel BuscarConfiguracoes()
        {
            // Returns the cached instance itself, so edits a caller makes to it are seen by other
            // reads even before SalvarConfiguracoes runs.
            return DbConfiguracoes;
        }

        public void SalvarConfiguracoes(ConfiguracoesDeCustoModel configuracoes)
        {
            try
            {
                if (configuracoes == null)
                {
                    _notificador.Aviso("Não é possível salvar configurações nulas.");
                    return;
                }

                // The timestamp is set before writing so that it is persisted. DbConfiguracoes is
                // swapped only after the write returns, so a failed save leaves the previous
                // settings cached and rethrows after notifying.
                configuracoes.DataUltimaAlteracao = DateTime.Now;
                _jsonHelper.SaveConfiguracoesDeCustoToJson(_fileName, configuracoes);
                DbConfiguracoes = configuracoes;

                _notificador.Mensagem("Configurações de custo salvas com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                _notificador.Erro($"Erro ao salvar configurações de custo:\n{ex.Message}");
                throw;
            }
        }

        public double ObterValorHoraPorProcesso(string tipoProcesso)
        {
            if (DbConfiguracoes == null)
                CarregarConfiguracoes();

            // Matching is exact and case-sensitive. Any other value, including null or "laser",
            // gets the laser rate.
            return tipoProcesso switch
            {
                "Router" => DbConfiguracoes.ValorHoraCorteRouter,
                "Manual" => DbConfiguracoes.ValorHoraCorteManual,
                _ => DbConfiguracoes.ValorHoraCorteLaser
            };
        }

        public double ObterCustoOperacionalMensalPorProcesso(string tipoProcesso)
        {
            if (DbConfiguracoes == null)
                CarregarConfiguracoes();

            return CalcularComposicaoDeCustoOperacional(DbConfiguracoes, tipoProcesso).Total;
        }

        public ComposicaoDeCustoOperacionalModel CalcularComposicaoDeCustoOperacional(
            ConfiguracoesDeCustoModel configuracoes,
            string processo)
        {
            // Without settings there is nothing to multiply, so the composition carries only the
            // process name.
            if (configuracoes == null)
                return new ComposicaoDeCustoOperacionalModel { Processo = processo };

            double salario = configuracoes.SalarioOperador;
            // Salary and fixed expenses are not split by process, so every process's composition
            // includes the full totals.
            double despesas = _despesaFixaService.CalcularTotalDespesasFixas();
            double horas = configuracoes.HorasOperacaoPorMes;

            var equipamentos = _equipamentoService.BuscarEquipamentosPorProcesso(processo);

            // Each part is charged for the month's operating hours: a part worth 800 with a
            // 400-hour life over 220 hours adds 800 / 400 * 220 = 440. Parts with zero or negative
            // life are skipped, which avoids dividing by zero.
            double depreciacao = 0.0;
            double energia = 0.0;
            foreach (var equipamento in equipamentos)
            {
                foreach (var peca in equipamento.Pecas)
                {
                    if (peca.VidaUtilHoras > 0)
                        depreciacao += (peca.Valor / peca.VidaUtilHoras) * horas;
                }

                // Watts become kW and are multiplied by hours and tariff: 1500 W over 220 hours at
                // 1.00 per kWh gives 1.5 * 220 * 1.00 = 330.
                energia += (equipamento.ConsumoWatts / 1000.0) * horas * configuracoes.ValorKwh;
            }

            return new ComposicaoDeCustoOperacionalModel
            {
                Processo = processo,
                SalarioOperadorMensal = salario,
                DespesasFixasMensal = despesas,
                DepreciacaoEquipamentosMensal = depreciacao,
                EnergiaMensal = energia
            };
        }

        /// <summary>
        /// Salary plus the current fixed-expense total, used only to seed the monthly cost of newly
        /// created defaults.
        /// </summary>
        private double CalcularParteCompartilhada(ConfiguracoesDeCustoModel configuracoes)
        {
            return configuracoes.SalarioOperador + _despesaFixaService.CalcularTotalDespesasFixas();
        }

        private ConfiguracoesDeCustoModel CriarConfiguracoesPadrao()
        {
            return new ConfiguracoesDeCustoModel
            {
                ValorHoraCorteLaser = 110.0,
                ValorHoraCorteRouter = 150.0,
                ValorHoraCorteManual = 110.0,
                ValorCustoOperacionalMensal = 7500.0,
                MargemDeLucroPadrao = 100.0,
                HorasOperacaoPorMes = 220,
                SalarioOperador = 1450.00,
                ValorKwh = 1.00
            };
        }
    }
}
