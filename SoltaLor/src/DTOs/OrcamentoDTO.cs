/*
 * Plain holder of an Id, a list of OrcamentoItemDTO and a ValorTotal; the list starts null.
 */
using System.Collections.Generic;

namespace SoltaLor.DTOs
{
    public class OrcamentoDTO
    {
        public int Id { get; set; }
        public List<OrcamentoItemDTO> ItensDoOrcamento { get; set; }
        public double ValorTotal { get; set; }
    }
}
