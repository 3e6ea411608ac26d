/*
 * Plain holder of seven doubles for one entry of OrcamentoDTO; nothing here computes or relates
 * them, so ValorCusto and ValorDoItemDoOrcamento stay as set.
 */
namespace SoltaLor.DTOs
{
    public class OrcamentoItemDTO
    {
        public double PesoSelecao { get; set; }
        public double ValorMateriaPrimaSelecao { get; set; }
        public double TempoSelecao { get; set; }
        public double ValorPercursoSelecao { get; set; }
        public double ValorCustoOperacional { get; set; }
        public double ValorCusto { get; set; }
        public double ValorDoItemDoOrcamento { get; set; }
    }
}
