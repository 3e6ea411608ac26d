/*
 * Declares raw-material operations: listing, lookup by id, by color, and by supplier, finish and
 * type, plus add, update and remove.
 */
using SoltaLor.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoltaLor.Services.Interfaces
{
    public interface IMaterialService
    {
        ObservableCollection<MateriaPrimaModel> CarregarMateriasPrimas();
        ObservableCollection<MateriaPrimaModel> BuscarTodasMateriasPrimas();
        MateriaPrimaModel BuscarMateriaPrimaPorId(int id);
        /// <summary>
        /// Takes a CorModel and returns one match.
        /// </summary>
        MateriaPrimaModel BuscarMateriaPrimaNoBancoPorCor(CorModel cor);
        /// <summary>
        /// Takes the color components as a string and may return several materials.
        /// </summary>
        List<MateriaPrimaModel> BuscarMateriasPrimasPorCor(string componentesCor);
        MateriaPrimaModel BuscarMateriaPrimaPorFornecedorAcabamentoTipo(string fornecedor, string acabamento, string tipo);
        void AdicionarMateriaPrima(MateriaPrimaModel materiaPrima);
        void AtualizarMateriaPrima(MateriaPrimaModel materiaPrima);
        void RemoverMateriaPrima(int id);
    }
}
