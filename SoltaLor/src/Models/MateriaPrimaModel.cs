using System;

namespace SoltaLor.Models
{
    /// <summary>
    /// Raw material (one sheet) kept in materiasPrimas.json. Cor holds the CMYK text "C,M,Y,K" that
    /// links the material to an outline colour of the drawing.
    /// </summary>
    public class MateriaPrimaModel
    {
        public int Id { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime DataUltimaAlteracao { get; set; }
        public string Nome { get; set; }
        public string Cor { get; set; }
        public string Acabamento { get; set; }
        public string Tipo { get; set; }
        public string Marca { get; set; }
        public string Fornecedor { get; set; }
        public string CodFornecedor { get; set; }
        public string Imagem { get; set; }
        /// <summary>
        /// Sheet width, height and thickness in millimetres.
        /// </summary>
        public double MedidaX { get; set; }
        public double MedidaY { get; set; }
        public double MedidaZ { get; set; }
        /// <summary>
        /// Weight of the whole sheet, in grams.
        /// </summary>
        public double Peso { get; set; }
        /// <summary>
        /// Price of the whole sheet.
        /// </summary>
        public double ValorMateriaPrima { get; set; }
        public double VelocidaDeCorte { get; set; }
        public double PotenciaCorte { get; set; }
        public double VelocidaDeGravacao { get; set; }
        public double PotenciaGravacao { get; set; }

        /// <summary>
        /// Área da chapa em mm², a mesma unidade da área que o CorelService mede no desenho (o
        /// documento fica em milímetros).
        /// </summary>
        private double AreaDaChapa => MedidaX * MedidaY;

        /// <summary>
        /// Weight per mm² of the sheet, so area × PesoUnitario is the weight of the cut parts. 0 when
        /// the sheet has no area.
        /// </summary>
        public double PesoUnitario => AreaDaChapa > 0 ? Peso / AreaDaChapa : 0;

        /// <summary>
        /// Price per mm² of the sheet, so area × ValorUnitarioMateriaPrima is the cost of the
        /// material used. 0 when the sheet has no area.
        /// </summary>
        public double ValorUnitarioMateriaPrima => AreaDaChapa > 0 ? ValorMateriaPrima / AreaDaChapa : 0;
    }
}
