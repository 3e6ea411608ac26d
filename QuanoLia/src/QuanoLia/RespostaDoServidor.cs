namespace QuanoLia
{
    /// <summary>
    /// A resposta de um pedido ao servidor de licenças, já traduzida por <see cref="ClienteServidorDeLicencas"/>.
    /// </summary>
    /// <remarks>
    /// Códigos a que o <see cref="GerenciadorDeLicenca"/> reage: SemLicenca, ChaveInvalida, LicencaRevogada,
    /// PcNaoAtivado, TesteEncerrado, LicencaSuspensa e LicencaVencida. Sem conexão, o código é SemConexao.
    /// </remarks>
    public sealed class RespostaDoServidor
    {
        /// <summary>True quando o servidor aceitou o pedido.</summary>
        public bool Sucesso { get; set; }

        /// <summary>O motivo em forma de código (ChaveInvalida, TesteEncerrado...).</summary>
        public string Codigo { get; set; }

        /// <summary>A explicação em português, para mostrar como está.</summary>
        public string Mensagem { get; set; }

        /// <summary>True quando o servidor não foi alcançado: nada muda no computador.</summary>
        public bool SemConexao { get; set; }

        /// <summary>O texto da licença assinada, para gravar como veio.</summary>
        public string Licenca { get; set; }

        /// <summary>A versão mais nova do add-in, quando o servidor conhece uma.</summary>
        public string VersaoMaisNova { get; set; }

        /// <summary>Onde baixar a versão mais nova.</summary>
        public string UrlDownload { get; set; }
    }
}
