namespace QuanoLia
{
    /// <summary>
    /// O resultado de conferir a licença de um módulo: a situação, a mensagem pronta para a tela e o conteúdo lido.
    /// </summary>
    /// <remarks>
    /// Feita por <see cref="AvaliadorDeLicenca.Avaliar"/>. Um objeto criado vazio não está liberado: só o avaliador
    /// liga <see cref="Liberada"/>, mesmo que <see cref="SituacaoLicenca.Liberada"/> seja o valor padrão da situação.
    /// </remarks>
    public sealed class AvaliacaoDeLicenca
    {
        /// <summary>Id do módulo conferido (Caixas, Montagens, Modelagem, Orcamento).</summary>
        public string Modulo { get; set; }

        /// <summary>Por que a licença está (ou não) liberada.</summary>
        public SituacaoLicenca Situacao { get; set; }

        /// <summary>A explicação em português, mostrada como está.</summary>
        public string Mensagem { get; set; }

        /// <summary>True só quando a avaliação achou a licença boa para o módulo.</summary>
        public bool Liberada { get; set; }

        /// <summary>O que a licença diz, quando a assinatura confere; senão, <c>null</c>.</summary>
        public ConteudoLicenca Conteudo { get; set; }

        /// <summary>Pede uma renovação em segundo plano: a licença já tem alguns dias, ou está bloqueada, vencida ou fora da concessão.</summary>
        public bool PrecisaRenovar { get; set; }

        /// <summary>Dias inteiros que faltam até o fim da concessão (zero ou menos no último dia e depois dele).</summary>
        public int DiasDeConcessao { get; set; }

        /// <summary>A versão mais nova que o servidor anunciou, quando há; senão, <c>null</c>.</summary>
        public string VersaoMaisNova { get; set; }
    }
}
