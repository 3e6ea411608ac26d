using System.Threading;
using BrineZo.Domain.Geometria;

namespace BrineZo.Domain
{
    /// <summary>
    /// Estado do otimizador no meio do nesting, para a janela mostrar a peça ao vivo.
    /// Os campos são opcionais; cada etapa acrescenta os seus.
    /// </summary>
    public class ProgressoNesting
    {
        public int PecaAtual { get; private set; }

        public int Total { get; private set; }

        public string NomeDaPecaAtual { get; private set; }

        public EtapaDoNesting Etapa { get; private set; }

        /// <summary>
        /// Número da chapa sendo encaixada, começando em 1.
        /// </summary>
        public int NumeroDaChapa { get; private set; } = 1;

        /// <summary>
        /// Shared by the whole process and only changed through Interlocked, so parallel runs get
        /// distinct numbers.
        /// </summary>
        private static long _ultimaRodada;

        /// <summary>
        /// Identifica a tentativa. A janela grava a rodada em cada linha para o log mostrar onde
        /// começa cada uma.
        /// </summary>
        public long Rodada { get; private set; }

        /// <summary>
        /// Quantas peças o otimizador está tentando encaixar na chapa deste progresso.
        /// </summary>
        public int PecasDaRodada { get; private set; }

        /// <summary>
        /// Etapa starts as Calculando. Rodada stays 0 and NumeroDaChapa stays 1 until a With-style
        /// copy or DoOtimizador sets them.
        /// </summary>
        public ProgressoNesting(int pecaAtual, int total, string nomeDaPecaAtual)
        {
            PecaAtual = pecaAtual;
            Total = total;
            NomeDaPecaAtual = nomeDaPecaAtual;
            Etapa = EtapaDoNesting.Calculando;
        }

        /// <summary>
        /// Returns 1, 2, 3 and so on across the process. It is safe to call from several threads at
        /// once.
        /// </summary>
        public static long NovaRodada()
        {
            return Interlocked.Increment(ref _ultimaRodada);
        }

        /// <summary>
        /// PecasDaRodada gets the same value as total.
        /// </summary>
        public static ProgressoNesting DoOtimizador(EtapaDoNesting etapa, long rodada, RetanguloChapa chapa, int pecaAtual, int total, string nome, AnelPoligonal contornoFinal)
        {
            return new ProgressoNesting(pecaAtual, total, nome)
            {
                Etapa = etapa,
                Rodada = rodada,
                Chapa = chapa,
                PecasDaRodada = total,
                ContornoFinal = contornoFinal,
            };
        }

        public RetanguloChapa Chapa { get; private set; }

        /// <summary>
        /// A peça que acabou de entrar, no sistema da chapa. A janela desenha ela em destaque.
        /// <see langword="null"/> nos passos onde nada entra.
        /// </summary>
        public AnelPoligonal ContornoFinal { get; private set; }

        /// <summary>
        /// Indica que o nesting está em FAIXA (comprimento variável), não numa chapa.
        /// A janela usa isto para chamar a chapa de "comprimento máximo" em vez de "chapa".
        /// </summary>
        public bool EmFaixa { get; private set; }

        /// <summary>
        /// Returns a changed copy and leaves this instance as it was. A window holding an earlier
        /// report therefore keeps seeing its values.
        /// </summary>
        public ProgressoNesting ComContagem(int pecaAtual, int total, string nome)
        {
            var copia = Copiar();
            copia.PecaAtual = pecaAtual;
            copia.Total = total;
            copia.NomeDaPecaAtual = nome;
            return copia;
        }

        /// <summary>
        /// Returns a copy. The original keeps its sheet number.
        /// </summary>
        public ProgressoNesting ComNumeroDaChapa(int numero)
        {
            var copia = Copiar();
            copia.NumeroDaChapa = numero;
            return copia;
        }

        /// <summary>
        /// Marca o progresso como sendo do nesting em faixa (comprimento variável).
        /// A janela mostra "comprimento máximo" no lugar de "chapa" para o usuário
        /// não confundir com uma chapa de tamanho fixo.
        /// </summary>
        public ProgressoNesting ComoFaixa()
        {
            // Returns a copy. EmFaixa can only be turned on, never back off.
            var copia = Copiar();
            copia.EmFaixa = true;
            return copia;
        }

        public string Rotulo { get; private set; }

        /// <summary>
        /// Rótulo curto para o item do Histórico. Quando vazio, a janela usa o <see cref="Rotulo"/>.
        /// </summary>
        public string RotuloCurto { get; private set; }

        /// <summary>
        /// Returns a copy. Leaving rotuloCurto null makes the window fall back to Rotulo.
        /// </summary>
        public ProgressoNesting ComRotulo(string rotulo, string rotuloCurto = null)
        {
            var copia = Copiar();
            copia.Rotulo = rotulo;
            copia.RotuloCurto = rotuloCurto;
            return copia;
        }

        /// <summary>
        /// Shallow copy: Chapa and ContornoFinal are shared with the original.
        /// </summary>
        private ProgressoNesting Copiar()
        {
            return (ProgressoNesting)MemberwiseClone();
        }
    }
}
