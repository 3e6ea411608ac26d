/*
 * Counts the panels drawn in Aplicados and collects failure messages in Erros.
 */
using System.Collections.Generic;

namespace NorbeTra.Domain.Caixas
{
    public class ResultadoAplicacaoDeCaixa
    {
        public int Aplicados { get; set; }
        public List<string> Erros { get; } = new List<string>();
    }
}
