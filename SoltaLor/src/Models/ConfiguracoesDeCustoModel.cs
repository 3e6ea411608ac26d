using System;

namespace SoltaLor.Models
{
    /// <summary>
    /// Cost settings kept in configuracoesDeCusto.json: hourly rates per process, the monthly
    /// operating cost, the default margin and what the operating cost is made of.
    /// </summary>
    public class ConfiguracoesDeCustoModel
    {
        public DateTime DataUltimaAlteracao { get; set; }
        public double ValorHoraCorteLaser { get; set; }
        public double ValorHoraCorteRouter { get; set; }
        public double ValorHoraCorteManual { get; set; }
        public double ValorCustoOperacionalMensal { get; set; }
        public double MargemDeLucroPadrao { get; set; }
        public double HorasOperacaoPorMes { get; set; }
        public double SalarioOperador { get; set; }
        public double ValorKwh { get; set; }
    }
}
