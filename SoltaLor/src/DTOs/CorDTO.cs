/*
 * Plain data holder pairing a name with a CMYK components string; no logic.
 */
namespace SoltaLor.DTOs
{
    public class CorDTO
    {
        public string Nome { get; set; }
        public string ComponentesCMYK { get; set; }
    }
}
