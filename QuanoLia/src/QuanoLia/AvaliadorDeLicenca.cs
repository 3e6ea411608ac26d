using System;

namespace QuanoLia
{
    /// <summary>
    /// A conta da licença: dado o texto do arquivo e o que foi lembrado, diz se o módulo está liberado e por quê.
    /// </summary>
    /// <remarks>
    /// Não lê arquivo, relógio nem rede: tudo chega pelos parâmetros (o <see cref="GerenciadorDeLicenca"/> junta).
    /// A ordem das checagens decide a mensagem quando há mais de um problema.
    /// </remarks>
    public static class AvaliadorDeLicenca
    {
        /// <summary>Depois deste tempo desde a emissão, a licença é renovada em segundo plano.</summary>
        private static readonly TimeSpan IntervaloDeRenovacao = TimeSpan.FromDays(3);

        /// <summary>Avalia a licença do módulo.</summary>
        /// <param name="modulo">Id do módulo (Caixas, Montagens, Modelagem, Orcamento).</param>
        /// <param name="texto">O texto do arquivo de licença; <c>null</c> se não houver.</param>
        /// <param name="hashPc">A impressão digital deste computador.</param>
        /// <param name="agoraUtc">O instante atual, em UTC.</param>
        /// <param name="ultimaHoraVista">O "agora" mais novo já visto neste computador (UTC).</param>
        /// <param name="bloqueio">O motivo do último bloqueio dado pelo servidor; <c>null</c> sem bloqueio.</param>
        /// <param name="dataDaVersao">A data desta versão (UTC).</param>
        /// <param name="chave1">Chave pública Ed25519 (Base64).</param>
        /// <param name="chave2">A outra chave pública aceita (Base64).</param>
        public static AvaliacaoDeLicenca Avaliar(string modulo, string texto, string hashPc, DateTime agoraUtc,
            DateTime? ultimaHoraVista, string bloqueio, DateTime dataDaVersao, string chave1, string chave2)
        {
            var avaliacao = new AvaliacaoDeLicenca { Modulo = modulo };

            if (string.IsNullOrWhiteSpace(texto))
            {
                return Com(avaliacao, SituacaoLicenca.SemLicenca,
                    "Nenhuma licença neste computador. Ative sua chave ou comece o teste gratuito.");
            }

            // The clock turned back is told before anything else in the file, since a valid
            // licence is no help until the clock is right again.
            if (ultimaHoraVista.HasValue && agoraUtc < ultimaHoraVista.Value)
            {
                return Com(avaliacao, SituacaoLicenca.RelogioAtrasado, RelogioAtrasado(ultimaHoraVista.Value));
            }

            ConteudoLicenca licenca = ArquivoDeLicenca.LerVerificado(texto, chave1, chave2);
            if (licenca == null)
            {
                return Com(avaliacao, SituacaoLicenca.Invalida,
                    "O arquivo de licença está danificado ou não é autêntico. Ative a chave de novo.");
            }

            avaliacao.Conteudo = licenca;
            avaliacao.DiasDeConcessao = (int)Math.Floor((licenca.ConcessaoAte - agoraUtc).TotalDays);
            avaliacao.PrecisaRenovar = agoraUtc - licenca.EmitidaEm > IntervaloDeRenovacao;

            if (!string.Equals(licenca.Pc, hashPc, StringComparison.OrdinalIgnoreCase))
            {
                return Com(avaliacao, SituacaoLicenca.OutroComputador,
                    "Esta licença pertence a outro computador. Ative a chave neste computador.");
            }

            if (agoraUtc < licenca.EmitidaEm)
            {
                return Com(avaliacao, SituacaoLicenca.RelogioAtrasado, RelogioAtrasado(licenca.EmitidaEm));
            }

            if (!string.IsNullOrWhiteSpace(bloqueio))
            {
                avaliacao.PrecisaRenovar = true;
                return Com(avaliacao, SituacaoLicenca.BloqueadaPeloServidor, bloqueio);
            }

            if (licenca.EhTeste && agoraUtc > licenca.ConcessaoAte)
            {
                return Com(avaliacao, SituacaoLicenca.TesteEncerrado,
                    "O teste gratuito terminou em " + Data(licenca.ConcessaoAte) + ".");
            }

            if (licenca.ValidaAte.HasValue && agoraUtc > licenca.ValidaAte.Value)
            {
                avaliacao.PrecisaRenovar = true;
                return Com(avaliacao, SituacaoLicenca.Vencida,
                    "A assinatura venceu em " + Data(licenca.ValidaAte.Value) + ". Renove a assinatura para continuar.");
            }

            if (agoraUtc > licenca.ConcessaoAte)
            {
                avaliacao.PrecisaRenovar = true;
                return Com(avaliacao, SituacaoLicenca.ConcessaoExpirada,
                    "A licença precisa ser confirmada pela internet desde " + Data(licenca.ConcessaoAte)
                    + ". Conecte o computador à internet e clique em Renovar agora.");
            }

            if (!licenca.EhAssinatura && licenca.AtualizacoesAte.HasValue && licenca.AtualizacoesAte.Value < dataDaVersao)
            {
                return Com(avaliacao, SituacaoLicenca.AtualizacoesEncerradas,
                    "Sua licença inclui as versões lançadas até " + Data(licenca.AtualizacoesAte.Value)
                    + ", e esta é de " + Data(dataDaVersao) + ". Renove as atualizações ou use uma versão anterior.");
            }

            if (!licenca.Modulos.Contains(modulo))
            {
                return Com(avaliacao, SituacaoLicenca.ModuloNaoIncluido,
                    "Sua licença não inclui o " + Modulos.NomeDeExibicao(modulo) + ".");
            }

            avaliacao.Liberada = true;
            return Com(avaliacao, SituacaoLicenca.Liberada,
                licenca.EhTeste ? "Teste gratuito em andamento." : "Licença ativa neste computador.");
        }

        private static AvaliacaoDeLicenca Com(AvaliacaoDeLicenca avaliacao, SituacaoLicenca situacao, string mensagem)
        {
            avaliacao.Situacao = situacao;
            avaliacao.Mensagem = mensagem;
            return avaliacao;
        }

        private static string RelogioAtrasado(DateTime referencia)
        {
            return "O relógio do Windows está atrasado: já passou de " + referencia.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                + " neste computador. Acerte a data e a hora.";
        }

        private static string Data(DateTime instante)
        {
            return instante.ToLocalTime().ToString("dd/MM/yyyy");
        }
    }
}
