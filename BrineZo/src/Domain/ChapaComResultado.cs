namespace BrineZo.Domain
{
    /// <summary>
    /// Par (chapa, resultado) produzido pelo nesting para uma chapa específica.
    /// Existe para que a aplicação acesse as coordenadas de cada peça posicionada ao criar as
    /// páginas no Corel — sem precisar de um lookup peça→chapa ou de recalcular posições.
    /// </summary>
    public class ChapaComResultado
    {
        public RetanguloChapa Chapa { get; }

        public ResultadoNesting Resultado { get; }

        /// <summary>
        /// Both references are stored as given, with no null check.
        /// </summary>
        public ChapaComResultado(RetanguloChapa chapa, ResultadoNesting resultado)
        {
            Chapa = chapa;
            Resultado = resultado;
        }
    }
}
