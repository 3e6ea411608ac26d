using System.Collections.Generic;
using BridaRix.Domain;
using BridaRix.Domain.Geometria;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Custom marks are stored in preferências.MarcaPersonalizada, and Salvar writes the whole
    /// list. Callers therefore pass every preset, not just the changed one, or the others are lost.
    /// </summary>
    public interface IMarcaPersonalizadaService
    {
        /// <summary>
        /// CapturarSelecaoAtual reads from the active document, so this check comes first.
        /// </summary>
        bool HasDoc();

        /// <summary>Retorna as predefinições persistidas no preferências.MarcaPersonalizada.</summary>
        List<MarcaPersonalizadaPredefinida> Listar();

        /// <summary>Persiste a lista inteira no preferências.MarcaPersonalizada.</summary>
        void Salvar(List<MarcaPersonalizadaPredefinida> marcas);

        /// <summary>
        /// Captura a marca de referência na página de Marca Personalizada: pega só a marca
        /// que o operador selecionou no documento ativo e a lê como uma onda manual —
        /// altura vertical, largura e número de ondas da primeira julgando a impressora.
        /// O tamanho não vem da marca: vem da máquina (MarcasConf), igual no simples/composto.
        /// (O Item 5.13 desenhava uma régua fantasma; o Item 5.14 leva a marca a sério.)
        /// Causa com DiagnosticoException — "nada selecionado", "marca simples, tem de ser
        /// composto" ou "o tamanho não bate com o da máquina".
        /// </summary>
        MarcaPersonalizadaPredefinida CapturarSelecaoAtual();
    }
}
