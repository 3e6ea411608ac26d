/*
 * Plain holder of five doubles with no logic, so nothing here keeps ValorTotal consistent with the
 * other values.
 */
namespace SoltaLor.DTOs
{
    public class CorteDTO
    {
        public double ComprimentoDoCorte { get; set; }
        public double VelocidadeCorte { get; set; }
        public double TempoCorte { get; set; }
        public double ValorUnitarioCorte { get; set; }
        public double ValorTotal { get; set; }
    }
}
