namespace BridaRix.Domain
{
    /// <summary>Um pedaço (forma do desenho) dentro da ficha da peça.</summary>
    public class FichaDoElemento
    {
        /// <summary>Qual é o tipo de tecido (ex.: "Forro Liso"), nome da classe.</summary>
        public string Classe { get; set; }
    }
}
