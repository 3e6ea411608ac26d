namespace SoltaLor.Models
{
    /// <summary>
    /// The quote of one colour of the drawing: its material, the measures of its shapes and what
    /// they cost. Every figure is worked out once, in the constructor, the same way
    /// OrcamentoWorkflowViewModel.CalcularOrcamentoTotal works out its totals.
    /// </summary>
    public class OrcamentoItemModel
    {
        public MateriaPrimaModel MateriaPrima { get; }
        public string Processo { get; }
        public double MargemDeLucro { get; }

        public double AreaSelecao { get; }
        public double PesoSelecao { get; }
        public double PercursoSelecao { get; }
        /// <summary>
        /// Cutting time in seconds: the length divided by the material's cutting speed.
        /// </summary>
        public double TempoSelecao { get; }
        public double ValorPercursoSelecao { get; }
        public double ValorMateriaPrimaSelecao { get; }
        public double ValorCustoOperacional { get; }
        /// <summary>
        /// Material, cut and operating cost, plus the margin in percent. Example: 100 + 20 + 30 =
        /// 150 with a margin of 10 gives 165.
        /// </summary>
        public double ValorDoItemDoOrcamento { get; }

        public OrcamentoItemModel(MateriaPrimaModel materia, double area, double comprimento, double margem,
            double valorHora, double custoMensal, string processo)
        {
            MateriaPrima = materia;
            AreaSelecao = area;
            PercursoSelecao = comprimento;
            MargemDeLucro = margem;
            Processo = processo;

            PesoSelecao = area * materia.PesoUnitario;
            ValorMateriaPrimaSelecao = area * materia.ValorUnitarioMateriaPrima;
            TempoSelecao = comprimento / materia.VelocidaDeCorte;
            ValorPercursoSelecao = TempoSelecao * (valorHora / 3600);
            ValorCustoOperacional = TempoSelecao * custoMensal / CalcularMediaSegundosMes();

            double baseValor = ValorMateriaPrimaSelecao + ValorPercursoSelecao + ValorCustoOperacional;
            ValorDoItemDoOrcamento = baseValor + (margem * baseValor) / 100;
        }

        /// <summary>
        /// Segundos de um mês de 30 dias: 30 × 24 × 3600 = 2.592.000.
        /// </summary>
        public static double CalcularMediaSegundosMes()
        {
            return 30 * 24 * 3600;
        }
    }
}
