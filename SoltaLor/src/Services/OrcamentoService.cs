/*
 * Builds budget lines from the colours found in a drawing and adds up their values. For each
 * colour it fetches the matching raw material. It measures the shapes of that colour through the
 * Corel service and reads the hourly and monthly operating costs for the colour's chosen process.
 * The item model then computes each line's value from these inputs.
 */
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using System;
using System.Collections.ObjectModel;

namespace SoltaLor.Services
{

    public class OrcamentoService : IOrcamentoService
    {
        private readonly IMaterialService _materialService;
        private readonly ICorelService _corelService;
        private readonly IConfiguracoesDeCustoService _configuracoesDeCustoService;

        public OrcamentoService(
            IMaterialService materialService,
            ICorelService corelService,
            IConfiguracoesDeCustoService configuracoesDeCustoService)
        {
            _materialService = materialService ?? throw new ArgumentNullException(nameof(materialService));
            _corelService = corelService ?? throw new ArgumentNullException(nameof(corelService));
            _configuracoesDeCustoService = configuracoesDeCustoService ?? throw new ArgumentNullException(nameof(configuracoesDeCustoService));
        }

        /// <summary>
        /// Output keeps the order of listaDeCores. Colours with no material are skipped, and the
        /// material service has already warned about them.
        /// </summary>
        public ObservableCollection<OrcamentoItemModel> BuscarItensDeOrcamento(ObservableCollection<CorModel> listaDeCores, double margemDeLucro)
        {
            ObservableCollection<OrcamentoItemModel> listaDeItensDeOrcamento = new ObservableCollection<OrcamentoItemModel>();

            foreach (CorModel cor in listaDeCores)
            {
                MateriaPrimaModel materiaPrima = _materialService.BuscarMateriaPrimaNoBancoPorCor(cor);

                if (materiaPrima != null)
                {
                    // Area and length are both measured for the same colour so that one item holds
                    // both.
                    double areaDoObjeto = _corelService.GetShapesAreaByColor(cor);
                    double comprimento = _corelService.GetShapesLengthByColor(cor);
                    // Both cost values are looked up by the colour's process name, which defaults
                    // to "Laser" on a new CorModel.
                    double valorHora = _configuracoesDeCustoService.ObterValorHoraPorProcesso(cor.TipoSelecionado);
                    double custoOperacionalMensal = _configuracoesDeCustoService.ObterCustoOperacionalMensalPorProcesso(cor.TipoSelecionado);

                    listaDeItensDeOrcamento.Add(new OrcamentoItemModel(materiaPrima, areaDoObjeto, comprimento,
                        margemDeLucro, valorHora, custoOperacionalMensal, cor.TipoSelecionado));
                }
            }

            return listaDeItensDeOrcamento;
        }

        /// <summary>
        /// Plain sum of the item values. An empty list gives 0.
        /// </summary>
        public double CalcularValorTotalOrcamento(ObservableCollection<OrcamentoItemModel> ListaDeItensDeOrcamento)
        {
            double valorTotalOrcamento = 0;

            foreach (OrcamentoItemModel cor in ListaDeItensDeOrcamento)
            {
                valorTotalOrcamento += cor.ValorDoItemDoOrcamento;
            }

            return valorTotalOrcamento;
        }

    }
}
