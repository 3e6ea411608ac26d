using System;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Outra pessoa gravou o arquivo depois que ele foi lido: gravar agora apagaria o trabalho dela.
    /// Leva quem gravou e quando, para a janela perguntar o que fazer.
    /// </summary>
    public class ConflitoDeGravacaoException : Exception
    {
        public ConflitoDeGravacaoException(string alteradoPor, string alteradoEm)
            : base("O arquivo foi alterado por " + (string.IsNullOrEmpty(alteradoPor) ? "outra pessoa" : alteradoPor)
                   + (string.IsNullOrEmpty(alteradoEm) ? "" : " em " + alteradoEm) + " depois de ter sido lido.")
        {
            AlteradoPor = alteradoPor;
            AlteradoEm = alteradoEm;
        }

        public string AlteradoPor { get; }
        public string AlteradoEm { get; }
    }
}
