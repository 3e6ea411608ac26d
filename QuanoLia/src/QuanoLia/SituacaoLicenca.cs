namespace QuanoLia
{
    /// <summary>
    /// Por que a licença está (ou não) liberada. Usado pela avaliação de cada
    /// add-in e para o painel da UI mostrar a mensagem certa.
    /// </summary>
    public enum SituacaoLicenca
    {
        /// <summary>Válida e dentro do prazo.</summary>
        Liberada,
        /// <summary>Nenhuma licença ainda.</summary>
        SemLicenca,
        /// <summary>Arquivo corrompido, editado ou criado artesanalmente — assinatura não bate.</summary>
        Invalida,
        /// <summary>Pertence a outro computador.</summary>
        OutroComputador,
        /// <summary>O relógio do Windows foi movido para trás.</summary>
        RelogioAtrasado,
        /// <summary>A internet não confirmou dentro da concessão (rodou offline por muito tempo).</summary>
        ConcessaoExpirada,
        /// <summary>A assinatura não foi renovada.</summary>
        Vencida,
        /// <summary>O período de teste acabou.</summary>
        TesteEncerrado,
        /// <summary>Atualizações da versão comprada acabaram.</summary>
        AtualizacoesEncerradas,
        /// <summary>A licença é de outro módulo do kit.</summary>
        ModuloNaoIncluido,
        /// <summary>O servidor disse que esta licença não vale mais.</summary>
        BloqueadaPeloServidor,
    }
}
