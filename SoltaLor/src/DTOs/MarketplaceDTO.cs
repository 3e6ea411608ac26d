/*
 * Plain holder of three strings, two doubles and an IsSelected flag that starts false; it has no
 * logic.
 */
namespace SoltaLor.DTOs
{
    public class MarketplaceDTO
    {
        public string Nome { get; set; }
        public string Descricao { get; set; }
        public string Loja { get; set; }
        public double Taxa { get; set; }
        public double ValorVenda { get; set; }
        public bool IsSelected { get; set; } = false;
    }
}
