namespace TelveLin
{
    /// <summary>
    /// Uma cor de paleta: os componentes CMYK em texto "C,M,Y,K" (inteiros de 0 a 100), que são a
    /// identidade da cor, e o nome dado a ela na paleta (pode ser vazio).
    /// </summary>
    public class CorInfo
    {
        public CorInfo(string componentes, string nome)
        {
            Componentes = componentes;
            Nome = nome ?? string.Empty;
        }

        public string Componentes { get; }
        public string Nome { get; }

        public override string ToString() => string.IsNullOrEmpty(Nome) ? Componentes : Nome + " (" + Componentes + ")";
    }
}
