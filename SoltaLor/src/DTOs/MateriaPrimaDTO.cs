/*
 * Plain holder of six strings and five doubles (the three Medida values, Peso and
 * ValorMateriaPrima) with no validation, so units and ranges are whatever the code filling it
 * supplies.
 */
namespace SoltaLor.DTOs
{
    public class MateriaPrimaDTO
    {
        public string Cor { get; set; }
        public string Nome { get; set; }
        public string Acabamento { get; set; }
        public string Tipo { get; set; }
        public string Marca { get; set; }
        public string Fornecedor { get; set; }
        public double MedidaX { get; set; }
        public double MedidaY { get; set; }
        public double MedidaZ { get; set; }
        public double Peso { get; set; }
        public double ValorMateriaPrima { get; set; }
    }
}
