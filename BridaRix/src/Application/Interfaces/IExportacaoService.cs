using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using BridaRix.Domain;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Exporting needs an active document, checked with HasDoc. The file name, the extension and
    /// the block on BLOQUEANTE items all come from the filter passed in. An example slug: arquivo
    /// "Bolsa Ana" with versao "v2" becomes "bolsa-ana-v2". Each term is cut to 25 characters.
    /// </summary>
    public interface IExportacaoService
    {
        /// <summary>
        /// GerarPrevia and Exportar both work on the active document, so this check comes before
        /// them.
        /// </summary>
        bool HasDoc();

        /// <summary>
        /// The preview lets the operator see blocking items and duplicates before Exportar, which
        /// would otherwise refuse with DiagnosticoException.
        /// </summary>
        PreviaDeExportacao GerarPrevia(FiltroDeExportacao filtro);

        /// <summary>
        /// Nome final do arquivo gerado por TaskItem — para o operador rever antes de exportar.
        /// Extensão vem do formato de saída configurado no filtro ativo.
        /// </summary>
        string NomeDoArquivo(ItemDeExportacao item, string modo, FiltroDeExportacao filtro);

        /// <summary>
        /// Exporta os itens indicados, respeitando o modo informado.
        /// Bloqueia com DiagnosticoException enquanto houver item <c>aviso=BLOQUEANTE</c>
        /// ou <c>duplicata_bloqueante=True</c> na lista.
        /// </summary>
        ResultadoExportacao Exportar(
            IList<ItemDeExportacao> itens,
            FiltroDeExportacao filtro,
            string modo,
            string destino,
            int handleJanelaDona);

        /// <summary>Usa o filtro ativo (ou o informado) para decidir peça/detalhe/texto.</summary>
        IList<ItemDeExportacao> ClassificarFormas(IList<Shape> formas, FiltroDeExportacao filtro);

        /// <summary>
        /// Callback opcional para a ExportacaoWindow exibir cada registro operacional
        /// do service na aba Sistema. null silencia logs.
        /// </summary>
        Action<string> Registrar { get; set; }

        /// <summary>Mapeia <c>True_EPS_8_0_CMYK</c> → <c>eps</c>, etc. Default ".cdr".</summary>
        string ExtensaoDoFormato(string formato);

        /// <summary>
        /// Slug sugerido para o input "Salvar como..." dos botões Salvar /
        /// Salvar todos do Painel NC. Combina Encaixes.Arquivo (obrigatório)
        /// com Encaixes.ChapaVersao (opcional) no formato
        /// <c>{arquivo}[-{versao}]</c>, normalizado para o padrão do mestre:
        /// lowercase + apóstrofos viram traço + espaços viram traço + cada
        /// termo truncado a 25 chars.
        /// </summary>
        string NomeSugerido(FiltroDeExportacao filtro);
    }
}
