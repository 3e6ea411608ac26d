using System.Collections.Generic;

namespace BrineZo.Domain
{
    /// <summary>
    /// Chapa de um layout multi-chapas mais a lista de posicionamentos que ela recebe.
    /// A aplicação usa isto para criar uma página no Corel por chapa.
    /// </summary>
    public class ChapaParaAplicar
    {
        public RetanguloChapa Chapa { get; }

        public IReadOnlyList<PosicionamentoDePeca> Posicionamentos { get; }

        /// <summary>
        /// Both references are stored as given. The placement list is not copied.
        /// </summary>
        public ChapaParaAplicar(RetanguloChapa chapa, IReadOnlyList<PosicionamentoDePeca> posicionamentos)
        {
            Chapa = chapa;
            Posicionamentos = posicionamentos;
        }
    }
}
