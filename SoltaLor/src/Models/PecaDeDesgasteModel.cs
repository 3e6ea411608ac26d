namespace SoltaLor.Models
{
    /// <summary>
    /// A wear part of a machine (laser tube, lens, ...): its price and how many hours it lasts.
    /// </summary>
    public class PecaDeDesgasteModel
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public double Valor { get; set; }
        public double VidaUtilHoras { get; set; }
    }
}
