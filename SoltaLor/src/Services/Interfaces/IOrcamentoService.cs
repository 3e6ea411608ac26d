/*
 * Declares building quote line items from a color list and a profit margin.
 */
using SoltaLor.Models;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IOrcamentoService
    {
        ObservableCollection<OrcamentoItemModel> BuscarItensDeOrcamento(ObservableCollection<CorModel> listaDeCores, double margemDeLucro);
    }
}
