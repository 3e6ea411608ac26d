namespace SoltaLor.Models
{
    /// <summary>
    /// The monthly operating cost of one process, part by part.
    /// </summary>
    public class ComposicaoDeCustoOperacionalModel
    {
        public string Processo { get; set; }
        public double SalarioOperadorMensal { get; set; }
        public double DespesasFixasMensal { get; set; }
        public double DepreciacaoEquipamentosMensal { get; set; }
        public double EnergiaMensal { get; set; }

        /// <summary>
        /// The part every process shares: salary plus fixed expenses.
        /// </summary>
        public double TotalCompartilhado => SalarioOperadorMensal + DespesasFixasMensal;

        /// <summary>
        /// The shared part plus this process's equipment wear and energy.
        /// </summary>
        public double Total => TotalCompartilhado + DepreciacaoEquipamentosMensal + EnergiaMensal;
    }
}
