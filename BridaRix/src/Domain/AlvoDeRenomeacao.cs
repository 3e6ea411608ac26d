using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain
{
    /// <summary>
    /// Um desenho que a operação "Renomear" mexe: em qual pedaço (forma) e a classe
    /// que o pedaço tem hoje (null = sem classe).
    /// </summary>
    public class AlvoDeRenomeacao
    {
        public string NomePeca;
        public string TipoPeca;
        public string Modelo;
        public int Numeracao;

        /// <summary>Pedaço do desenho (forma) de onde o tecido sai ("Forro_1", "Detalhe_2"...).</summary>
        public string Elemento;
        /// <summary>Sufixo do nome do pedaço; null = todas as instâncias do elemento.</summary>
        public string Sufixo;
        /// <summary>
        /// Null means the piece has no class, and ResumoComClasses then adds nothing for it.
        /// </summary>
        public string ClasseAtual;

        /// <summary>
        /// Only null means all instances; an empty suffix shows the bare element name. For example,
        /// "Forro_1" with a null suffix gives "Forro_1 (todas as instâncias)".
        /// </summary>
        public string Descricao => Sufixo == null ? Elemento + " (todas as instâncias)" : Elemento + Sufixo;
        }

    /// <summary>
    /// Análise de uma operação "Renomear": os desenhos que serão mexidos e os avisos.
    /// Os avisos não impedem aplicar.
    /// </summary>
    public class AnaliseDeRenomeacao
    {
        /// <summary>Problema que impede aplicar; null quando deu certo.</summary>
        public string Erro { get; set; }
        /// <summary>Pronta para aplicar: sem erro e com pelo menos um desenho a mexer.</summary>
        public bool Ok => Erro == null && Alvos.Count > 0;
        /// <summary>
        /// Get-only lists created here are never null, and callers fill them.
        /// </summary>
        public List<AlvoDeRenomeacao> Alvos { get; } = new List<AlvoDeRenomeacao>();
        public List<string> Avisos { get; } = new List<string>();

        /// <summary>Resumo dos desenhos para um caixa de diálogo: uma linha por desenho (nome + o que vai mudar).</summary>
        public string Resumo() => string.Join("\n", Alvos.Select(a => a.NomePeca + ": " + a.Descricao));

        /// <summary>Como <see cref="Resumo"/>, indicando para cada desenho a classe que ele tem hoje.</summary>
        public string ResumoComClasses() => string.Join("\n", Alvos.Select(
            a => a.NomePeca + ": " + a.Descricao + (a.ClasseAtual != null ? " - classe atual: " + a.ClasseAtual : "")));
    }
}
